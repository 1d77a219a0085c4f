using System;
using System.Linq;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Typed;

namespace ManageabilityStack
{
    /// <summary>
    /// Remote access (CIRA) administration of one managed machine: the user initiated connection
    /// interfaces, the remote access policies and the management presence servers.
    /// </summary>
    public class AmtRemoteAccessAdmin
    {
        // EnabledState of the user initiated connection service: 32768 plus one bit per
        // interface (bit 0 BIOS, bit 1 OS).
        private const ushort AllInterfacesDisabled = 32768;

        private readonly WsManCore WsMan;

        /// <summary>
        /// Which servers a remote access policy lets the machine connect to.
        /// </summary>
        public enum MpsPolicyType
        {
            Anyone,
            SpecifiedServer
        }

        /// <summary>
        /// A remote access policy rule of the firmware.
        /// </summary>
        public class AmtRemoteAccessPolicy
        {
            internal CimReference Reference { get; private set; }

            internal AmtRemoteAccessPolicy(AMT_RemoteAccessPolicyRule rule)
            {
                Reference = rule.Reference;
            }
        }

        /// <summary>
        /// A management presence server the firmware knows.
        /// </summary>
        public class AmtRemoteAccessServer
        {
            internal CimReference Reference { get; private set; }

            internal AmtRemoteAccessServer(AMT_ManagementPresenceRemoteSAP server)
            {
                Reference = server.Reference;
            }
        }

        /// <param name="securityAdmin">The security helper of the same connection, which must
        /// exist before remote access is administered.</param>
        public AmtRemoteAccessAdmin(WsManCore wsman, AmtSecurityAdmin securityAdmin)
        {
            WsMan = wsman ?? throw new NullReferenceException("wsman");
            if (securityAdmin == null)
            {
                throw new NullReferenceException("securityAdmin");
            }
        }

        /// <summary>
        /// Whether the user initiated connection interface is enabled; source 0 is the BIOS and
        /// 1 the OS.
        /// </summary>
        public AmtCallStatus GetUserInitiatedInterfaceConfiguration(uint source, out bool enabled)
        {
            var service = new AMT_UserInitiatedConnectionService(WsMan.Client);
            service.Get();
            enabled = ((service.EnabledState - AllInterfacesDisabled) & (1 << (int)source)) != 0;
            return AmtCallStatus.SUCCESS;
        }

        public AmtCallStatus EnableUserInitiatedInterface(uint source, bool enabled)
        {
            var service = new AMT_UserInitiatedConnectionService(WsMan.Client);
            service.Get();
            int interfaces = service.EnabledState - AllInterfacesDisabled;
            interfaces = enabled ? interfaces | (1 << (int)source) : interfaces & ~(1 << (int)source);
            return (AmtCallStatus)service.RequestStateChange((ushort)(AllInterfacesDisabled + interfaces), null, out _);
        }

        public AmtCallStatus GetRemoteAccessPolicies(out AmtRemoteAccessPolicy[] policies)
        {
            policies = AMT_RemoteAccessPolicyRule.Enumerate(WsMan.Client).Select(rule => new AmtRemoteAccessPolicy(rule)).ToArray();
            return AmtCallStatus.SUCCESS;
        }

        public AmtCallStatus RemoveRemoteAccessPolicy(AmtRemoteAccessPolicy policy)
        {
            CimBase.Delete(WsMan.Client, policy.Reference);
            return AmtCallStatus.SUCCESS;
        }

        public AmtCallStatus GetRemoteServers(out AmtRemoteAccessServer[] servers)
        {
            servers = AMT_ManagementPresenceRemoteSAP.Enumerate(WsMan.Client).Select(server => new AmtRemoteAccessServer(server)).ToArray();
            return AmtCallStatus.SUCCESS;
        }

        public AmtCallStatus RemoveRemoteServer(AmtRemoteAccessServer server)
        {
            CimBase.Delete(WsMan.Client, server.Reference);
            return AmtCallStatus.SUCCESS;
        }
    }
}
