/*
 * The four parts of a SQL connection string (server, database, user and password) kept as separate
 * fields.
 */
namespace MeshServersCommon.code.DB.Wrappers
{
    public struct ConnectionStringValues
    {
        public string DataSource;
        public string InitialCatalog;
        public string UserId;
        public string Password;
    }
}
