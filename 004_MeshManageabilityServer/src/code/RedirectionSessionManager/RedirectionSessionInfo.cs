/*
 * Holds one redirection session's data: its id, endpoint, tenant and user, start mode, ISO and IMG
 * image ids and file names, and the Task running it with a CancellationTokenSource.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using static ManageabilityStack.code.AmtRedirect.AmtImrSdkTypes;

namespace MeshManageabilityServer.code.RedirectionSessionManager
{
	public class RedirectionSessionInfo
	{
        public Guid UsbrSessionId { get; set; }

        public byte[] EndpointId { get; set; }

        public Guid TenantId { get; set; }

        public Guid UserId { get; set; }

        public string UserName { get; set; }

        public SetOption StartMode { get; set; }

        public int UsbrImageIsoId { get; set; }

        public int UsbrImageImgId { get; set; }

        public string UsbrImageIsoFileName { get; set; }

        public string UsbrImageImgFileName { get; set; }

	    public Task RedirectionTask { get; set; }

	    public CancellationTokenSource TokenSource { get; set; }
    }
}
