/*
 * Database entity mappers that also supply their own lookup settings.
 */
namespace MeshServersCommon {
    using MeshServersCommon.code;

    public interface IDBLookupCapable : IDbEntityMapper {
        DBLookupSettings GetLookupSettings();
    }
}
