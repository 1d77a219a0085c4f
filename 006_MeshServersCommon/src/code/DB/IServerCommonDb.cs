/*
 * Two connection checks: one that a connection string is set, one that the database responds.
 */
namespace MeshServersCommon.code.DB
{
    public interface IServerCommonDb
    {
        void CheckDbConnectionStringIsSet();
        void TestDbConnection();
    }
}
