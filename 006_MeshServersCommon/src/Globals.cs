/*
 * Shared constants: a numeric category for settings, and stored procedure names grouped by
 * database. Each name is a bracket-quoted, schema-qualified SQL Server object name held in a const
 * string. Callers read them directly, because consts are static.
 */
namespace MeshServersCommon
{
    /// <summary>
    /// Values are explicit and skip 2, so casting an arbitrary integer to this enum does not always
    /// give a named member.
    /// </summary>
    public enum SettingType
    {
        ServerSetting = 1,
        Certificate = 3,
        MasterKey = 4
    }

    /// <summary>
    /// A struct used only as a holder for const strings, so it never needs to be created to read a
    /// name.
    /// </summary>
    public struct StoredProcedures
    {
        #region History_dbo Stored Procedures

        public const string 
            AddNodeLog = "[dbo].[USP_EndpointHistory_Add]",
            AddNodesLog = "[dbo].[USP_EndpointsHistory_Add]";

        #endregion History_dbo Stored Procedures

        #region TelemetryLog_dbo Stored Procedures

        public const string InsertServerEventsSpName = "[dbo].[ServerEvents_Insert]";

        #endregion TelemetryLog_dbo Stored Procedures

        #region Databases

        public const string UpdateIntelAmt = "[dbo].[USP_UpdateIntelAmt]";
        public const string GetExtraIntelAmtInfo = "[dbo].[IntelAmt_SelectMore]";

        #endregion Databases

        #region Security schema Stored Procedures

        public const string 
            GetUserAspAndInternalInfoByName = "[Security].[Users_GetUserASPInfoByName]",
            SetUserLoginInfoLoginStatusByUserIdSpName = "[dbo].[UserLoginInfo_SetLoginStatusByUserId]",
            UpdateUserAspAndInternalAndLogin = "[Security].[Users_UpdateUserASPAndInternalAndLogin]",
            UpdateProfileAndMebxPasswordState = "[dbo].[USP_UpdateProfileAndMebxPassStateByEndpointId]";

        #endregion Security schema Stored Procedures
    }
}
