/*
 * Holds shared constants for the web core: two password-policy regular expressions, the names of
 * SQL stored procedures, and EmaAuthType. EmaAuthType reads the authentication mode from the
 * application settings on every access and falls back to NormalAuthentication whenever the setting
 * cannot be used.
 */
using MeshServersCommon.code;
using System;
using System.Configuration;

namespace MeshWebCore 
{
	public static class Globals
	{
		/// <summary>
		/// Every lookahead must hold for the whole input. The length must be 8 to 255, with the ^
		/// and $ inside the lookahead pinning it to the full string. There must also be at least
		/// one digit, one lowercase letter, one uppercase letter and one character from the listed
		/// symbol set. For example, Abcdef1! passes, while Abcdefg1 fails for lack of a symbol.
		/// </summary>
		public const string PasswordRegex =
			@".*(?=^.{8,255}$)(?=.*\d)(?=.*[a-z])(?=.*[A-Z])(?=.*[&""'(\-_)=~#{[|`\\^@\]}^$*¨£µ%,;:!?./§+]).*";

		public static MeshServersCommon.code.ServerSettings.AuthType EmaAuthType
		{
			get
			{
				// Nothing is cached here; each get looks up the key authtype, which is the
				// lowercased literal, and a missing or blank value returns NormalAuthentication.
				var authTypeStr = ConfigurationManager.AppSettings["AuthType".ToLower()];
				if (string.IsNullOrWhiteSpace(authTypeStr)) return MeshServersCommon.code.ServerSettings.AuthType.NormalAuthentication;
				MeshServersCommon.code.ServerSettings.AuthType authType;
				// An unrecognised name falls back to NormalAuthentication just as a missing one
				// does. This Enum.TryParse overload matches member names case-sensitively and also
				// accepts numeric strings.
				if (!Enum.TryParse(authTypeStr, out authType))
				{
					return MeshServersCommon.code.ServerSettings.AuthType.NormalAuthentication;
				}
				return authType;
			}
		}

		/// <summary>
		/// Same rules as PasswordRegex, except the length must be 12 to 255.
		/// </summary>
		public static readonly string PasswordRegexClientCredentials = @".*(?=^.{12,255}$)(?=.*\d)(?=.*[a-z])(?=.*[A-Z])(?=.*[&""'(\-_)=~#{[|`\\^@\]}^$*¨£µ%,;:!?./§+]).*";

		/// <summary>
		/// Stored-procedure names in [dbo].[...] form, used as command text by data-access code.
		/// </summary>
		public struct StoredProcedures
		{
			public const string SelectAmtLinksTopCertHashSpName = "[dbo].[AmtLinks_SelectTopCertHash]";
			public const string SelectAmtInfoByNodeIdSpName = "[dbo].[IntelAmt_SelectMore]";
			public const string SelectIntelAmtSetupByNodeIdAndStateSpName = "[dbo].[IntelAmtSetup_SelectByNodeIdAndState]";
			public const string UpdateIntelAmtSetupSpName = "[dbo].[IntelAmtSetup_Update]";
			public const string DeleteIntelAmtSetupByNodeIdSpName = "[dbo].[IntelAmtSetup_DeleteByNodeId]";
			public const string SelectIntelAmtSetupByNodeIdSpName = "[dbo].[Nodes_SelectIntelAmtSetupByNodeId]";
			public const string SelectServerEventsNodeLogSpName = "[dbo].[ServerEvents_SelectNodeLog]";
			public const string DeleteMeshsByMeshIdSpName = "[dbo].[Meshs_DeleteByMeshId]";
			public const string SelectServerSettingsByNameAndTypeSpName = "[dbo].[ServerSettings_SelectByNameAndType]";
			public const string DeleteServerSettingsByNameAndTypeSpName = "[dbo].[ServerSettings_DeleteByNameAndType]";
			public const string InsertServerSettingsSpName = "[dbo].[ServerSettings_Insert]";
			public const string DeleteNodeInformationFromSystemSpName = "[dbo].[Node_DeleteInformationFromSystem]";
			public const string SelectNodeBasicInformationSpName = "[dbo].[Node_SelectBasicInformation]";
			public const string SelectNodeBasicInformationByNodeIdSpName = "[dbo].[Nodes_SelectBasicInformationByNodeId]";
			public const string SelectIntelAmtSetupProvisioningRecordSpName = "[dbo].[IntelAmtSetup_SelectProvisioningRecord]";
			public const string SelectNodesName = "[dbo].[Nodes_SelectName]";
			public const string GetAuditEventLog = "[dbo].[USP_GetAuditEvents]";
			public const string RemoveEndpointConnectInfoSpName = "[dbo].[usp_EndpointConnectInfo_DropConnectInfo]";
			public const string SelectEndpointsDetailedInfoByDomain = "[dbo].[Nodes_SelectDetailedInformationByDomain]";
			public const string GetEndpointListByIdSp = "[dbo].[USP_GetEndpointListById]";
		}
	}
}
