using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using System;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager
{
	/// <summary>
	/// ClearErase covers both kinds of erase; isPlatformErase chooses between requests from
	/// StartPlatformErase and StartSecureErase.
	/// </summary>
	public interface IRemoteEraseManager
	{
		Tuple<RemoteEraseStatus, BiosBootStatus> GetBiosBootStatus(Guid userId, string userName, string endpointId);
		RemoteEraseStatus StartPlatformErase(CallerUserInfo callerInfo, string endpointId, PlatformErase platformErase);
		RemoteEraseStatus StartSecureErase(CallerUserInfo callerInfo, string endpointId, string rsePassword);

		/// <summary>
		/// Clears an "Erase on Next Boot" request from a device.
		/// </summary>
		/// <param name="userId"></param>
		/// <param name="userName"></param>
		/// <param name="endpointId"></param>
		/// <returns></returns>
		RemoteEraseStatus ClearErase(Guid userId, string userName, string endpointId, bool isPlatformErase);
	}
}
