/*
 * Hands out new SqlConnection objects and is itself IDisposable.
 */
using System;
using System.Data.SqlClient;

namespace MeshServersCommon.code.AppCache
{
    public interface ISqlServerExecutionHandler: IDisposable
    {
        SqlConnection GetNewConnection();
    }
}
