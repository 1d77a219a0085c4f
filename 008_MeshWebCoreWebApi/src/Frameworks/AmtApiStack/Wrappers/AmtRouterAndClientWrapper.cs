/*
 * Prepares and opens the network path to an endpoint's AMT firmware. Init collects the AMT admin
 * credential, the routing key and server list, the mutual TLS client and root certificates, and
 * whether the endpoint is CIRA connected, storing each in instance fields. It logs and returns
 * false at the first missing item. StartMiniRouter then starts a local mini router from that
 * stored state, and GetDotNetWsManClient builds a WS-Man client aimed at the loopback address and
 * the router's local port. Both later calls read fields that only Init assigns, so Init must
 * succeed on the same instance first.
 */
using MeshInterface;
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Intel.Manageability.WSManagement;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.ServerSettings;
using MeshServersCommon.code.TcpStack;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers
{
    public class AmtRouterAndClientWrapper : IAmtRouterAndClientWrapper
    {
        private const int AmtRouterSleepTimeInMilliseconds = 200;
        private const string WsManTargetAddress = "127.0.0.1";
        private readonly SharedServerSettings _sharedServerSettings = new SharedServerSettings();
        /// <summary>
        /// The machine-store certificate is looked up by the manageability component's certificate
        /// prefix followed by this machine's name.
        /// </summary>
        private readonly string _webCommonName = EmaServerComponentType.CertificateName[EmaServerComponentType.Type.Manageability] + Environment.MachineName;

        private readonly IEmaSettings _meshSettings = new MeshSettings();

        private readonly IAmtHelper _amtHelper;

        // These items should've been assigned in Init method only
        private NetworkCredential _adminCredential;
        private string _routingKey;
        private Hashtable _swarmServers;
        private X509Certificate2 _mtlsClientCertificate;
        private X509Certificate2 _mtlsRootCertificate;
        private bool _isCiraConnected;

        /// <summary>
        /// The revocation list is read from the global configuration when the instance is created
        /// and is passed to every mini router it starts.
        /// </summary>
        private readonly byte[] _crl = WebApiGlobalConfiguration.Singleton.CRL;

        public AmtRouterAndClientWrapper(IAmtHelper amtHelper) => _amtHelper = amtHelper;

        public bool Init(Guid userId, byte[] endpointIdBytes)
        {
            // The hex form of the id is used only in the log messages written by the helper
            // methods.
            var endpointId = new EmaUtils().ByteArrayToHex(endpointIdBytes);

            if (!GetAmtAdminCredential(userId, endpointId, endpointIdBytes))
            {
                return false;
            }

            if (!GetMeshSettings(userId, endpointId))
            {
                return false;
            }

            if (!GetMtlsCertificates(userId, endpointId))
            {
                return false;
            }

            var endpointRepository = new MeshServersCommon.code.DB.Repositories.EndpointRepository();
            // The CIRA flag chooses the AMT port used by both StartMiniRouter and
            // GetDotNetWsManClient, and also sets a flag passed to the WS-Man client.
            _isCiraConnected = endpointRepository.IsCiraConnected(endpointIdBytes);
            return true;
        }

        public MeshServersCommon.code.MiniRouter.IMiniRouter StartMiniRouter(string userName, Guid userId,
            byte[] endpointIdBytes)
        {
            MeshServersCommon.code.MiniRouter.IMiniRouter localMiniRouter = null;

            try
            {
                // This assigns the protocol list on the static ServicePointManager, which affects
                // the whole process and not just this router.
                ServicePointManager.SecurityProtocol = MeshUtils.GetSupportedSecurityProtocolType(false);

                // A CIRA-connected endpoint is reached on Amt16992Port and any other endpoint on
                // Amt16993Port. GetDotNetWsManClient repeats the same choice, so the router and
                // the client agree.
                var destinationPort = !_isCiraConnected ? AmtHelper.Amt16993Port : AmtHelper.Amt16992Port;

                localMiniRouter = new MeshServersCommon.code.MiniRouter.MiniRouter(endpointIdBytes, destinationPort, userName, userId, true,
                    _routingKey, _swarmServers, _mtlsClientCertificate, _mtlsRootCertificate, _crl);

                var miniRouterStatus = localMiniRouter.Start();

                // A return value of 0 from Start counts as failure. The exception reaches the
                // catch block, which disposes the router before the error is rethrown.
                if (miniRouterStatus == 0)
                {
                    throw new InvalidOperationException("Unable to start MiniRouter");
                }

                // Every successful start adds this fixed 200 ms pause before the caller gets the
                // router back and can create the WS-Man client.
                Thread.Sleep(AmtRouterSleepTimeInMilliseconds);
            }
            catch (Exception)
            {
                // should not dispose if method is successful and returns MiniRouter to caller
                localMiniRouter?.Dispose();
                // throw; rethrows the original exception with its stack trace intact.
                throw;
            }

            return localMiniRouter; // the caller is responsible for disposing the returned MiniRouter
        }

        /// <summary>
        /// The client connects to the loopback address on the mini router's local port and is given
        /// the endpoint's AMT port, the admin user name and password, the negated CIRA flag and the
        /// client certificate. It reads _adminCredential, which stays null until Init has
        /// succeeded.
        /// </summary>
        public IWSManClient GetDotNetWsManClient(byte[] endpointIdBytes, int amtRouterLocalPort) =>
            new DotNetWSManClient(WsManTargetAddress, amtRouterLocalPort,
                !_isCiraConnected ? AmtHelper.Amt16993Port : AmtHelper.Amt16992Port, 
                _adminCredential.UserName, _adminCredential.Password, !_isCiraConnected,
                false, null, _mtlsClientCertificate, null, endpointIdBytes);

        private bool GetAmtAdminCredential(Guid userId, string endpointId, byte[] endpointIdBytes)
        {
            var amtCredentialsRepository = new AmtCredentialsRepository();
            var amtSetupRecord = amtCredentialsRepository.GetAmtSetupRecord(endpointIdBytes);

            if (amtSetupRecord == null)
            {
                _amtHelper.LogError(userId, "Unable to get provisioning record for endpoint " + endpointId + ".");
                return false;
            }

            // The parsed credentials are disposed at the end of this block, so their user name and
            // password go into a NetworkCredential before the block ends.
            using (var amtCredentials = amtCredentialsRepository.ParseAmtCredentials(amtSetupRecord))
            {
                if (amtCredentials == null)
                {
                    _amtHelper.LogError(userId, "Invalid credentials.");
                    return false;
                }

                _adminCredential = new NetworkCredential(amtCredentials.UserName, amtCredentials.Password);
            }

            return true;
        }

        private bool GetMeshSettings(Guid userId, string endpointId)
        {
            // Get Routing Key and Swarm Servers/Managability Servers list
            _sharedServerSettings.GetServerSettings();
            
            // RoutingKey is read only after GetServerSettings has loaded the shared settings.
            _routingKey = _sharedServerSettings.RoutingKey;

            if (_routingKey == null)
            {
                _amtHelper.LogError(userId, "Unable to get routingKey for endpoint " + endpointId + ".");
                return false;
            }

            // The server list for ManageabilityServer comes back through the out parameter
            // straight into the field, and a null list stops Init.
            MeshSettings.GetSettingsForAutoScaling("ManageabilityServer", false, out _swarmServers);

            if (_swarmServers == null)
            {
                _amtHelper.LogError(userId, "Unable to get Swarm server list for endpoint " + endpointId + ".");
                return false;
            }

            return true;
        }

        private bool GetMtlsCertificates(Guid userId, string endpointId)
        {
            // Get client TLS certificate containing device identifier.
            _mtlsClientCertificate = CertificateOperations.GetCertificateFromMachineStore(_webCommonName).cert;

            // Check if the TLS certificate has a private key.
            if (_mtlsClientCertificate != null && !_mtlsClientCertificate.HasPrivateKey)
            {
                // A certificate without a private key cannot authenticate the client in the mutual
                // TLS handshake, so it is treated the same as a missing one.
                _mtlsClientCertificate = null;
            }

            if (_mtlsClientCertificate == null)
            {
                _amtHelper.LogError(userId,
                    "Unable to get TLS client certificate for endpoint " + endpointId + ".");
                return false;
            }

            // Get root certificate used by the mesh
            _mtlsRootCertificate = _meshSettings.GetEmaRootCert(false);

            if (_mtlsRootCertificate == null)
            {
                _amtHelper.LogError(userId, "Unable to get root certificate.");
                return false;
            }

            return true;
        }
    }
}
