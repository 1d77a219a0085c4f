/*
 * Startup checks for the database: one confirms a connection string is configured, the other
 * blocks until the database answers. TestDbConnection loops on IsDbConnectionReady and treats any
 * exception as not ready. After each failure it may raise the shared kill-switch counter, logs,
 * and sleeps five seconds. There is no retry limit, so the calling thread waits for as long as the
 * database stays unreachable.
 */
using System;
using System.Threading;
using MeshServersCommon.code.DB.Wrappers;

namespace MeshServersCommon.code.DB
{
    public class ServerCommonDb : IServerCommonDb
    {
        private const int MaxKillSwitchCounter = 10;
        /// <summary>
        /// Used as the pause between retries in TestDbConnection, not as a timeout passed to the
        /// connection.
        /// </summary>
        private const int DbConnectionTimeoutInMs = 5000;

        private readonly IDBCoreWrapper _dbCoreWrapper;

        public ServerCommonDb(IDBCoreWrapper dbCoreWrapper)
        {
            _dbCoreWrapper = dbCoreWrapper;
        }

        public void CheckDbConnectionStringIsSet()
        {
            if (!_dbCoreWrapper.IsDbSet())
            {
                throw new Exception("Database connection string not set, unable to run.");
            }
        }

        public void TestDbConnection()
        {
            var dbReady = false;
            while (!dbReady)
            {
                try
                {
                    dbReady = IsDbConnectionReady();
                }
                catch (Exception)
                {
                    dbReady = false;
                }

                if (!dbReady)
                {
                    SetDbKillSwitchCounter();
                    MeshLogger.Log(MeshLogger.Message.DbError, "Unable to open database");
                    Thread.Sleep(DbConnectionTimeoutInMs);
                }
            }

            MeshLogger.Log(MeshLogger.Message.Information, "Database ok");
        }

        private bool IsDbConnectionReady()
        {
            // The && short-circuits: a ResetServerId result of 0 counts as not ready and the
            // connection test is not attempted.
            return _dbCoreWrapper.ResetServerId() != 0 &&
                   _dbCoreWrapper.TestDatabaseConnection(false, false);
        }

        private void SetDbKillSwitchCounter()
        {
            if (_dbCoreWrapper.GetKillSwitch() != 0)
            {
                // Any nonzero kill-switch value sets the shared DBCore counter to 10; a zero value
                // leaves the counter as it was.
                DBCore.KillSwitchCounter = MaxKillSwitchCounter;
            }
        }
    }
}
