/*
 * Sets up the Web API pipeline at startup and also decides, for a described action, whether it
 * belongs to a requested API version. Register chooses authentication filters from the configured
 * auth type, maps attribute routes, fills a Unity container with interface-to-class mappings for
 * the unversioned, V13 and V12 namespaces, and makes that container Web API's dependency resolver.
 * It then loads server-wide values such as the CRL, log path and token lifetime into the
 * WebApiGlobalConfiguration singleton, starts the message manager, requires the manageability
 * server setting, sets cookie names and, for Azure AD or SAML, calls the site service's Web.config
 * routine. The CRL must be on the singleton before the message manager is built, because both the
 * revocation check and the manager read it from there.
 */
using System;
using System.Globalization;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using System.Web.Http;
using System.Web.Http.Description;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.code.AccessRight.Repository;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.DoSMitigation;
using MeshServersCommon.code.Endpoint;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.code.SiteService;
using MeshServersCommon.code.TcpStack;
using MeshWebCore.Common;
using MeshWebCore.WebApi.Factory;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Helpers;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;
using MeshWebCore.WebApi.Frameworks.MicrosoftGraph.Wrapper;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Resolver;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi.WebToolsWrappers;
using Unity;
using Unity.Lifetime;

namespace MeshWebCore.WebApi
{
    /// <summary>
    /// Static holder for startup wiring with no fields of its own; everything it computes goes into
    /// the HttpConfiguration passed to Register or onto the WebApiGlobalConfiguration singleton.
    /// </summary>
    public static class WebApiConfig
    {
        /// <summary>
        /// Runs the startup steps in a fixed order: filters and routes, container and resolver,
        /// global settings, message manager, manageability check, cookie settings, Web.config step.
        /// An exception from the settings try block, a missing manageability setting or a failure
        /// in the site service stops Register. Steps that already ran stay applied, such as the
        /// filters, the resolver and any singleton values set so far, and the later steps never
        /// run.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            //
            // Web API configuration and services
            //

            //Configure web API to use one of Saml2/WsFed or MeshWeb Auth
            var authenticationTools = new AuthenticationTools(null, null, null, null);
            // AuthenticationTools is built by hand with four null dependencies because the Unity
            // container does not exist yet at this point, and only GetAuthType is called on it.
            // The result is kept in authtype and passed to CheckWebConfig at the end of Register,
            // so filter selection and the Web.config step both work from this single reading of
            // the auth type.
            MeshServersCommon.code.ServerSettings.AuthType authtype = authenticationTools.GetAuthType();
            // Every value other than NormalAuthentication takes this branch, so Azure AD, SAML and
            // any other non-normal type all suppress host authentication and get no
            // OAuthBearerFilter. CheckWebConfig, at the end of Register, acts only for Azure AD
            // and SAML.
            if (authtype != MeshServersCommon.code.ServerSettings.AuthType.NormalAuthentication)
            {
                // we are using WSFed or Saml2 AUTH type, we do not want to use the OWIN HOST authenticaion
                // as we do this validaion via the custom handlers "HostAuthenticationCustomFilter"  to avoid infinite loops
                config.SuppressDefaultHostAuthentication();
            }
            else
            {
                // we are using MeshAuth so we want to use OAuthBearerFilter
                config.Filters.Add(new OAuthBearerFilter());
            }

            // Add whilelist token validator
            config.Filters.Add(new HostAuthenticationCustomFilter("Bearer"));

            //Add Auth and Authz
            config.Filters.Add(new JWTValidFilter());
            // Entries in config.Filters apply to every controller and action in the API. Adding,
            // removing or reordering one here changes request handling for all routes, not for a
            // single controller.
            config.Filters.Add(new MfaValidateAttribute());



            // Web API routes
            config.MapHttpAttributeRoutes(new RouteMultiPrefixProvider());

            // EnsureInitialized finalizes the configuration, including the attribute routes just
            // mapped through RouteMultiPrefixProvider. The dependency resolver is assigned only
            // later, after every container registration has been added.
            config.EnsureInitialized();

            // A single container holds every mapping below. It reaches Web API only through the
            // UnityResolver assigned after the last registration, so a type a controller needs has
            // to be registered in this method before that assignment.
            var unityContainer = new UnityContainer();
            //By default the lifetime of the following object clearly is as its being defined at this moment.
            //when object is decalred in this manner, when we need an instant we can specify this either in constructor or in member variable
            //the new instant is given to us by the container and it is managed by the container as well, so the container will dispose the new instant for us
            //if the constructor has more than one dependable, it will use the one with the most number of parameters. we can force it to use the constructor we want by specifying InjectionConstructor
            //TypeLifetimeManager = TransientLifetimeManager, when we need an instance we actually get a new instant from the container all the time.

            //we want to set it to HierarchicalLifetimeManager lifetime manager: the lifetime of these type of objects are controlled by their parent container so that's why it is hierarchical, in this specific case, they live as long as the unity container lives, so when unity container is disposed it will dispose every instant it has created.
            unityContainer.RegisterType<IEmaSettings, MeshSettings>(new HierarchicalLifetimeManager());
            // Types resolved through the container receive this wrapper. The startup code further
            // down calls MeshDatabase statically for the CRL, so that call does not go through
            // this registration.
            unityContainer.RegisterType<IMeshDatabaseWrapper, MeshDatabaseWrapper>(new HierarchicalLifetimeManager());
            // A CertificateOperations built by the container gets its constructor arguments from
            // these registrations. The instance used for the startup revocation check is created
            // by hand with two null arguments instead.
            unityContainer.RegisterType<ICertificateOperations, CertificateOperations>(new HierarchicalLifetimeManager());


            // Unity resolves dependencies when a type is requested, not when it is registered. The
            // order of these lines therefore does not matter, as long as every interface a
            // constructor needs is registered somewhere in this method before resolution.
            unityContainer.RegisterType<IUserRepository, UserRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IServerSettingRepository, ServerSettingRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IUserManagerWrapper, UserManagerWrapper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IGroupManagerWrapper, GroupManagerWrapper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IRoleManagerWrapper, RoleManagerWrapper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IWebToolsWrapper, WebToolsWrapper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IUserGroupManagerWrapper, UserGroupManagerWrapper>(new HierarchicalLifetimeManager());


            unityContainer.RegisterType<I802_1Repository, _802_1SetupRepository>(new HierarchicalLifetimeManager());
            // The UserRoleSystem types are written with full namespaces because a using directive
            // for MeshServersCommon does not bring its nested UserRoleSystem namespaces into
            // scope.
            unityContainer.RegisterType<MeshServersCommon.UserRoleSystem.Repositories.IUsersRepository, MeshServersCommon.UserRoleSystem.Repositories.UsersRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshServersCommon.UserRoleSystem.Managers.ICertificateManager, MeshServersCommon.UserRoleSystem.Managers.CertificateManager>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshServersCommon.UserRoleSystem.Repositories.ICertificatesRepository, MeshServersCommon.UserRoleSystem.Repositories.CertificatesRepository>(new HierarchicalLifetimeManager());
            // The container's IEmaAuditLogger is a different instance from the EmaAuditLogger that
            // InitializeMessageManager constructs directly for DoS mitigation.
            unityContainer.RegisterType<IEmaAuditLogger, EmaAuditLogger>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IEmaUtils, EmaUtils>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IServerSettingManager, ServerSettingManager>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IAmtCertificateOperation, AmtCertificateOperation>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IServerCertificateOperation, ServerCertificateOperation>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IUsbrSessionRepository, UsbrSessionRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshServersCommon.UserRoleSystem.Repositories.IRolesRepository, MeshServersCommon.UserRoleSystem.Repositories.RolesRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshServersCommon.code.FileManagement.IFileSystemUtils, MeshServersCommon.code.FileManagement.FileSystemUtils>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshServersCommon.UserRoleSystem.Managers.ITenantManager, MeshServersCommon.UserRoleSystem.Managers.TenantManager>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IEndpointData, EndpointData>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IDBCoreWrapper, DBCoreWrapper>(new HierarchicalLifetimeManager());
            // This is the shared-library IEndpointGroupRepository. The web-API interface with the
            // same simple name, registered under MeshWebCore.WebApi.Models.Repositories, is a
            // distinct type, so the two mappings coexist and neither replaces the other.
            unityContainer.RegisterType<MeshServersCommon.code.AccessRight.Repository.IEndpointGroupRepository, MeshServersCommon.code.AccessRight.Repository.EndpointGroupRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IEndpointGroupManager, EndpointGroupManager>(new HierarchicalLifetimeManager());
            // The same holds for IEndpointRepository. This mapping and the Models.Repositories one
            // below are different interfaces, so a class asking for one never receives the other's
            // implementation.
            unityContainer.RegisterType<MeshServersCommon.code.DB.Repositories.IEndpointRepository, MeshServersCommon.code.DB.Repositories.EndpointRepository>(new HierarchicalLifetimeManager());

            unityContainer.RegisterType<IAmtHelper, AmtHelper>(new HierarchicalLifetimeManager());

            // The WS-Man wrappers for user consent, power actions, hardware info, routing and
            // platform capabilities are registered next to the higher-level AMT classes. An
            // interface parameter in any constructor resolves only if its interface is mapped in
            // this container.
            unityContainer.RegisterType<IAmtUserConsentWsManWrapper, AmtUserConsentWsManWrapper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IAmtPowerActionWsManWrapper, AmtPowerActionWsManWrapper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IAmtHwInfoWsManWrapper, AmtHwInfoWsManWrapper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IAmtRouterAndClientWrapper, AmtRouterAndClientWrapper>(new HierarchicalLifetimeManager());


            unityContainer.RegisterType<IAmtPowerAction, AmtPowerAction>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IAmtHwInfo, AmtHwInfo>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IAmtRemoteErase, AmtRemoteErase>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IAmtPlatformCapabilities, AmtPlatformCapabilities>(new HierarchicalLifetimeManager());

            unityContainer.RegisterType<IAmtPlatformCapabilitiesWsManWrapper, AmtPlatformCapabilitiesWsManWrapper>(new HierarchicalLifetimeManager());

            unityContainer.RegisterType<IThreadWrapper, ThreadWrapper>(new HierarchicalLifetimeManager());

            unityContainer.RegisterType<IParameterTypeTlvSerializer, ParameterTypeTlvSerializer>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IAmtUserConsent, AmtUserConsent>(new HierarchicalLifetimeManager());

            unityContainer.RegisterType<ICallerInfoHelper, CallerInfoHelper>(new HierarchicalLifetimeManager());

            unityContainer.RegisterType<IAmtOneClickRecovery, AmtOneClickRecovery>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IRandomGenerator, RandomGenerator>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IStringGenerator, StringGenerator>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshServersCommon.code.SecretPolicy.ISecretPolicyEnforcer, MeshServersCommon.code.SecretPolicy.SecretPolicyEnforcer>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshServersCommon.code.SecretPolicy.ISecretPolicyGetter, MeshServersCommon.code.SecretPolicy.SecretPolicyGetter>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers.IAmtAlarmClockWsManWrapper, MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers.AmtAlarmClockWsManWrapper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Frameworks.AmtApiStack.IAmtAlarmClock,MeshWebCore.WebApi.Frameworks.AmtApiStack.AmtAlarmClock>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<IMicrosoftGraphApi, MicrosoftGraphApi>(new HierarchicalLifetimeManager());
            // The container's AuthenticationTools is built by Unity with injected dependencies. It
            // is a separate object from the null-argument instance created at the top of Register
            // just to read the auth type.
            unityContainer.RegisterType<IAuthenticationTools, AuthenticationTools>(new HierarchicalLifetimeManager());



            unityContainer.RegisterType<MeshServersCommon.code.IAesGcmEncryption, MeshServersCommon.code.AesGcmEncryption>(new HierarchicalLifetimeManager());
            // These are the AMT stack managers. Under hierarchical lifetime, all resolutions made
            // from the same container share one instance of each mapped type, so a manager and the
            // other types resolved alongside it see the same dependency objects.
            unityContainer.RegisterType<MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager.IAlarmClockManager, MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager.AlarmClockManager>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager.IPowerManager, MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager.PowerManager>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager.IUserConsentManager, MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager.UserConsentManager>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager.IEndpointInfoManager, MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager.EndpointInfoManager>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager.IRemoteEraseManager, MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager.RemoteEraseManager>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager.IOcrManager, MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager.OcrManager>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Helpers.IAdGroupsAuthenticationHelper, MeshWebCore.WebApi.Helpers.AdGroupsAuthenticationHelper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshServersCommon.code.AD.IActiveDirectoryService, MeshServersCommon.code.AD.ActiveDirectoryService>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Factory.IAdServiceFactory, MeshWebCore.WebApi.Factory.AdServiceFactory>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Factory.IGraphServiceClientWrapper,MeshWebCore.WebApi.Factory.GraphServiceClientWrapper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager.IKvmManager, MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager.KvmManager>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Frameworks.AmtApiStack.IWsManBrowser, MeshWebCore.WebApi.Frameworks.AmtApiStack.WsManBrowser>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers.IWsManBrowserWrapper, MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers.WsManBrowserWrapper>(new HierarchicalLifetimeManager());


            // This starts the unversioned web-API model registrations. The V13 and V12 blocks
            // below repeat most of these interface names in their own namespaces. Since the
            // namespace is part of a type's identity, all three sets coexist in one container, and
            // a constructor asking for the V13 IEndpointRepository gets the V13 class, not this
            // one.
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IAMTProfileRepository, MeshWebCore.WebApi.Models.Repositories.AMTProfileRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IAccessTokenRepository, MeshWebCore.WebApi.Models.Repositories.AccessTokenRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IAgentRepository, MeshWebCore.WebApi.Models.Repositories.AgentRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IAjaxCookiesRepository, MeshWebCore.WebApi.Models.Repositories.AjaxCookiesRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IAmtCredentialsRepository, MeshWebCore.WebApi.Models.Repositories.AmtCredentialsRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IAmtProvisioningCertificatesRepository, MeshWebCore.WebApi.Models.Repositories.AmtCertificatesRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IAmtSetupRepository, MeshWebCore.WebApi.Models.Repositories.AmtSetupRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.ICertificateAuthorityRepository, MeshWebCore.WebApi.Models.Repositories.CertificateAuthorityRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IClaimsIdentityCreator, MeshWebCore.WebApi.Models.Repositories.ClaimsIdentityCreator>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.ICRLRepository, MeshWebCore.WebApi.Models.Repositories.CRLRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IEndpointGroupRepository, MeshWebCore.WebApi.Models.Repositories.EndpointGroupRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IEndpointIBOperationsRepository, MeshWebCore.WebApi.Models.Repositories.EndpointIBOperationsRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IEndpointOOBOperationsRepository, MeshWebCore.WebApi.Models.Repositories.EndpointOOBOperationsRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IEndpointRepository, MeshWebCore.WebApi.Models.Repositories.EndpointRepository>(new HierarchicalLifetimeManager());

            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IRoleRepository, MeshWebCore.WebApi.Models.Repositories.RoleRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.ITenantsRepository, MeshWebCore.WebApi.Models.Repositories.TenantsRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IUserGroupMembershipRepository, MeshWebCore.WebApi.Models.Repositories.UserGroupMembershipRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IUserGroupRepository, MeshWebCore.WebApi.Models.Repositories.UserGroupRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IUserGroupToEndpointGroupAssignmentRepository, MeshWebCore.WebApi.Models.Repositories.UserGroupToEndpointGroupAssignmentRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IUsersProvider, MeshWebCore.WebApi.Models.Repositories.UsersProvider>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IWebApiAuditLogEntriesRepository, MeshWebCore.WebApi.Models.Repositories.WebApiAuditLogEntriesRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IWifiSetupRepository, MeshWebCore.WebApi.Models.Repositories.WifiSetupRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.PermissionsValidators.IEndpointOperationsPermissionsValidator, MeshWebCore.WebApi.PermissionsValidators.EndpointOperationsPermissionsValidator>(new HierarchicalLifetimeManager());
            // IServerFactory is mapped only in this unversioned block. Neither the V13 nor the V12
            // block has a server factory entry.
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.IServerFactory, MeshWebCore.WebApi.Models.ServerFactory>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IAuditEventsRepository, MeshWebCore.WebApi.Models.Repositories.AuditEventsRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IServerCertificatesRepository, MeshWebCore.WebApi.Models.Repositories.ServerCertificatesRepository>(new HierarchicalLifetimeManager());
            // ICurrentIdentityHelper is written without a namespace, so it binds through the
            // enclosing MeshWebCore.WebApi namespace and the using directives. The V13 and V12
            // identity helpers are qualified explicitly further down so that each binds to its own
            // CurrentIdentityInfo.
            unityContainer.RegisterType<ICurrentIdentityHelper, CurrentIdentityInfo>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IClientCredentialsRepository, MeshWebCore.WebApi.Models.Repositories.ClientCredentialsRepository>(new HierarchicalLifetimeManager());

            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IFileUploadsRepository, MeshWebCore.WebApi.Models.Repositories.FileUploadsRepository>(new HierarchicalLifetimeManager());
            // The upload size wrapper is a container service. It is separate from the certificate
            // upload limit, which Register reads once through FileUploading and stores on the
            // singleton.
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Wrappers.IFileUploadMaxSizeWrapper, MeshWebCore.WebApi.Models.Wrappers.FileUploadMaxSizeWrapper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IUsbrManagementRepository, MeshWebCore.WebApi.Models.Repositories.UsbrManagementRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IResumableUploadRepository, MeshWebCore.WebApi.Models.Repositories.ResumableUploadRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IUsbrSessionWebApiRepository, MeshWebCore.WebApi.Models.Repositories.UsbrSessionWebApiRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Managers.IUsbrFileManager, MeshWebCore.WebApi.Models.Managers.UsbrFileManager>(new HierarchicalLifetimeManager());

            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IRemoteEraseRepository, MeshWebCore.WebApi.Models.Repositories.RemoteEraseRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IUserConsentRepository, MeshWebCore.WebApi.Models.Repositories.UserConsentRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.Mappers.IEndpointOpStatusToSecureEraseStatusMapper, MeshWebCore.WebApi.Models.Repositories.Mappers.EndpointOpStatusToSecureEraseStatusMapper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IPlatformEraseRepository, MeshWebCore.WebApi.Models.Repositories.PlatformEraseRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IOneClickRecoveryRepository, MeshWebCore.WebApi.Models.Repositories.OneClickRecoveryRepository>(new HierarchicalLifetimeManager());
            // This gets the same hierarchical lifetime as every other mapping. How often a new
            // instance is made per request depends on the child containers the resolver creates,
            // not on this registration.
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Wrappers.IHttpContextWrapper, MeshWebCore.WebApi.Models.Wrappers.HttpContextWrapper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IAlarmClockRepository, MeshWebCore.WebApi.Models.Repositories.AlarmClockRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.ITotpRepository, MeshWebCore.WebApi.Models.Repositories.TotpRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Managers.ITotpManager, MeshWebCore.WebApi.Models.Managers.TotpManager>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IAdGroupRepository, MeshWebCore.WebApi.Models.Repositories.AdGroupRepository>(new HierarchicalLifetimeManager());
            // The KVM and WS-Man browser repositories appear only in this unversioned block. The
            // V13 and V12 blocks have no counterparts for them.
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IAmtKvmRepository, MeshWebCore.WebApi.Models.Repositories.AmtKvmRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.Models.Repositories.IWsManBrowserRepository, MeshWebCore.WebApi.Models.Repositories.WsManBrowserRepository>(new HierarchicalLifetimeManager());

            // These are the V13 counterparts of the model repositories, managers, wrappers and
            // permissions validator. The block mirrors the unversioned one except for
            // ServerFactory, KVM and WS-Man browser. A new V13 service needs its own line here,
            // because an interface with no mapping cannot be resolved, and the unversioned mapping
            // does not cover the V13 type.
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IAMTProfileRepository, MeshWebCore.WebApi.V13.Models.Repositories.AMTProfileRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IAccessTokenRepository, MeshWebCore.WebApi.V13.Models.Repositories.AccessTokenRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IAgentRepository, MeshWebCore.WebApi.V13.Models.Repositories.AgentRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IAjaxCookiesRepository, MeshWebCore.WebApi.V13.Models.Repositories.AjaxCookiesRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IAmtCredentialsRepository, MeshWebCore.WebApi.V13.Models.Repositories.AmtCredentialsRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IAmtProvisioningCertificatesRepository, MeshWebCore.WebApi.V13.Models.Repositories.AmtCertificatesRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IAmtSetupRepository, MeshWebCore.WebApi.V13.Models.Repositories.AmtSetupRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.ICertificateAuthorityRepository, MeshWebCore.WebApi.V13.Models.Repositories.CertificateAuthorityRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IClaimsIdentityCreator, MeshWebCore.WebApi.V13.Models.Repositories.ClaimsIdentityCreator>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.ICRLRepository, MeshWebCore.WebApi.V13.Models.Repositories.CRLRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IEndpointGroupRepository, MeshWebCore.WebApi.V13.Models.Repositories.EndpointGroupRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IEndpointIBOperationsRepository, MeshWebCore.WebApi.V13.Models.Repositories.EndpointIBOperationsRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IEndpointOOBOperationsRepository, MeshWebCore.WebApi.V13.Models.Repositories.EndpointOOBOperationsRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IEndpointRepository, MeshWebCore.WebApi.V13.Models.Repositories.EndpointRepository>(new HierarchicalLifetimeManager());

            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IRoleRepository, MeshWebCore.WebApi.V13.Models.Repositories.RoleRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.ITenantsRepository, MeshWebCore.WebApi.V13.Models.Repositories.TenantsRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IUserGroupMembershipRepository, MeshWebCore.WebApi.V13.Models.Repositories.UserGroupMembershipRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IUserGroupRepository, MeshWebCore.WebApi.V13.Models.Repositories.UserGroupRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IUserGroupToEndpointGroupAssignmentRepository, MeshWebCore.WebApi.V13.Models.Repositories.UserGroupToEndpointGroupAssignmentRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IUsersProvider, MeshWebCore.WebApi.V13.Models.Repositories.UsersProvider>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IWebApiAuditLogEntriesRepository, MeshWebCore.WebApi.V13.Models.Repositories.WebApiAuditLogEntriesRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IWifiSetupRepository, MeshWebCore.WebApi.V13.Models.Repositories.WifiSetupRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.PermissionsValidators.IEndpointOperationsPermissionsValidator, MeshWebCore.WebApi.V13.PermissionsValidators.EndpointOperationsPermissionsValidator>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IAuditEventsRepository, MeshWebCore.WebApi.V13.Models.Repositories.AuditEventsRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IServerCertificatesRepository, MeshWebCore.WebApi.V13.Models.Repositories.ServerCertificatesRepository>(new HierarchicalLifetimeManager());
            // This is qualified explicitly so that the V13 identity helper interface maps to the
            // V13 CurrentIdentityInfo rather than to the unversioned class.
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.ICurrentIdentityHelper, MeshWebCore.WebApi.V13.CurrentIdentityInfo>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IClientCredentialsRepository, MeshWebCore.WebApi.V13.Models.Repositories.ClientCredentialsRepository>(new HierarchicalLifetimeManager());

            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IFileUploadsRepository, MeshWebCore.WebApi.V13.Models.Repositories.FileUploadsRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Wrappers.IFileUploadMaxSizeWrapper, MeshWebCore.WebApi.V13.Models.Wrappers.FileUploadMaxSizeWrapper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IUsbrManagementRepository, MeshWebCore.WebApi.V13.Models.Repositories.UsbrManagementRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IResumableUploadRepository, MeshWebCore.WebApi.V13.Models.Repositories.ResumableUploadRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IUsbrSessionWebApiRepository, MeshWebCore.WebApi.V13.Models.Repositories.UsbrSessionWebApiRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Managers.IUsbrFileManager, MeshWebCore.WebApi.V13.Models.Managers.UsbrFileManager>(new HierarchicalLifetimeManager());

            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IRemoteEraseRepository, MeshWebCore.WebApi.V13.Models.Repositories.RemoteEraseRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IUserConsentRepository, MeshWebCore.WebApi.V13.Models.Repositories.UserConsentRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.Mappers.IEndpointOpStatusToSecureEraseStatusMapper, MeshWebCore.WebApi.V13.Models.Repositories.Mappers.EndpointOpStatusToSecureEraseStatusMapper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IPlatformEraseRepository, MeshWebCore.WebApi.V13.Models.Repositories.PlatformEraseRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IOneClickRecoveryRepository, MeshWebCore.WebApi.V13.Models.Repositories.OneClickRecoveryRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Wrappers.IHttpContextWrapper, MeshWebCore.WebApi.V13.Models.Wrappers.HttpContextWrapper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IAlarmClockRepository, MeshWebCore.WebApi.V13.Models.Repositories.AlarmClockRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.ITotpRepository, MeshWebCore.WebApi.V13.Models.Repositories.TotpRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Managers.ITotpManager, MeshWebCore.WebApi.V13.Models.Managers.TotpManager>(new HierarchicalLifetimeManager());
            // This is the last V13 mapping. TOTP and AD group entries exist in the unversioned and
            // V13 sets but not in the V12 block that follows.
            unityContainer.RegisterType<MeshWebCore.WebApi.V13.Models.Repositories.IAdGroupRepository, MeshWebCore.WebApi.V13.Models.Repositories.AdGroupRepository>(new HierarchicalLifetimeManager());

            // These are the V12 counterparts. This set ends with the alarm clock repository.
            // Beyond the types V13 also omits, it has no TOTP repository, TOTP manager or AD group
            // repository. A V12 constructor asking for one of those V12 interfaces has no mapping
            // in this method.
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IAMTProfileRepository, MeshWebCore.WebApi.V12.Models.Repositories.AMTProfileRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IAccessTokenRepository, MeshWebCore.WebApi.V12.Models.Repositories.AccessTokenRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IAgentRepository, MeshWebCore.WebApi.V12.Models.Repositories.AgentRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IAjaxCookiesRepository, MeshWebCore.WebApi.V12.Models.Repositories.AjaxCookiesRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IAmtCredentialsRepository, MeshWebCore.WebApi.V12.Models.Repositories.AmtCredentialsRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IAmtProvisioningCertificatesRepository, MeshWebCore.WebApi.V12.Models.Repositories.AmtCertificatesRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IAmtSetupRepository, MeshWebCore.WebApi.V12.Models.Repositories.AmtSetupRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.ICertificateAuthorityRepository, MeshWebCore.WebApi.V12.Models.Repositories.CertificateAuthorityRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IClaimsIdentityCreator, MeshWebCore.WebApi.V12.Models.Repositories.ClaimsIdentityCreator>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.ICRLRepository, MeshWebCore.WebApi.V12.Models.Repositories.CRLRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IEndpointGroupRepository, MeshWebCore.WebApi.V12.Models.Repositories.EndpointGroupRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IEndpointIBOperationsRepository, MeshWebCore.WebApi.V12.Models.Repositories.EndpointIBOperationsRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IEndpointOOBOperationsRepository, MeshWebCore.WebApi.V12.Models.Repositories.EndpointOOBOperationsRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IEndpointRepository, MeshWebCore.WebApi.V12.Models.Repositories.EndpointRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IRoleRepository, MeshWebCore.WebApi.V12.Models.Repositories.RoleRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.ITenantsRepository, MeshWebCore.WebApi.V12.Models.Repositories.TenantsRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IUserGroupMembershipRepository, MeshWebCore.WebApi.V12.Models.Repositories.UserGroupMembershipRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IUserGroupRepository, MeshWebCore.WebApi.V12.Models.Repositories.UserGroupRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IUserGroupToEndpointGroupAssignmentRepository, MeshWebCore.WebApi.V12.Models.Repositories.UserGroupToEndpointGroupAssignmentRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IUsersProvider, MeshWebCore.WebApi.V12.Models.Repositories.UsersProvider>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IWebApiAuditLogEntriesRepository, MeshWebCore.WebApi.V12.Models.Repositories.WebApiAuditLogEntriesRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IWifiSetupRepository, MeshWebCore.WebApi.V12.Models.Repositories.WifiSetupRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.PermissionsValidators.IEndpointOperationsPermissionsValidator, MeshWebCore.WebApi.V12.PermissionsValidators.EndpointOperationsPermissionsValidator>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IAuditEventsRepository, MeshWebCore.WebApi.V12.Models.Repositories.AuditEventsRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IServerCertificatesRepository, MeshWebCore.WebApi.V12.Models.Repositories.ServerCertificatesRepository>(new HierarchicalLifetimeManager());
            // This is qualified explicitly so that the V12 identity helper interface binds to the
            // V12 CurrentIdentityInfo, keeping the three identity helper mappings separate.
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.ICurrentIdentityHelper, MeshWebCore.WebApi.V12.CurrentIdentityInfo>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IClientCredentialsRepository, MeshWebCore.WebApi.V12.Models.Repositories.ClientCredentialsRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IFileUploadsRepository, MeshWebCore.WebApi.V12.Models.Repositories.FileUploadsRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Wrappers.IFileUploadMaxSizeWrapper, MeshWebCore.WebApi.V12.Models.Wrappers.FileUploadMaxSizeWrapper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IUsbrManagementRepository, MeshWebCore.WebApi.V12.Models.Repositories.UsbrManagementRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IResumableUploadRepository, MeshWebCore.WebApi.V12.Models.Repositories.ResumableUploadRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IUsbrSessionWebApiRepository, MeshWebCore.WebApi.V12.Models.Repositories.UsbrSessionWebApiRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Managers.IUsbrFileManager, MeshWebCore.WebApi.V12.Models.Managers.UsbrFileManager>(new HierarchicalLifetimeManager());

            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IRemoteEraseRepository, MeshWebCore.WebApi.V12.Models.Repositories.RemoteEraseRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IUserConsentRepository, MeshWebCore.WebApi.V12.Models.Repositories.UserConsentRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.Mappers.IEndpointOpStatusToSecureEraseStatusMapper, MeshWebCore.WebApi.V12.Models.Repositories.Mappers.EndpointOpStatusToSecureEraseStatusMapper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IPlatformEraseRepository, MeshWebCore.WebApi.V12.Models.Repositories.PlatformEraseRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IOneClickRecoveryRepository, MeshWebCore.WebApi.V12.Models.Repositories.OneClickRecoveryRepository>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Wrappers.IHttpContextWrapper, MeshWebCore.WebApi.V12.Models.Wrappers.HttpContextWrapper>(new HierarchicalLifetimeManager());
            unityContainer.RegisterType<MeshWebCore.WebApi.V12.Models.Repositories.IAlarmClockRepository, MeshWebCore.WebApi.V12.Models.Repositories.AlarmClockRepository>(new HierarchicalLifetimeManager());

            // From this point Web API obtains controllers and their dependencies through
            // UnityResolver over the container filled above. Every mapping made in Register is
            // added before this assignment.
            config.DependencyResolver = new UnityResolver(unityContainer);


            // Initialize WebApiGlobalConfiguration

            try
            {
                // AppSettings returns null when the Name2 key is absent. WebServerName is then
                // null, because no check is made here.
                WebApiGlobalConfiguration.Singleton.WebServerName = System.Configuration.ConfigurationManager.AppSettings["Name2"];
                WebApiGlobalConfiguration.Singleton.SchemaVersion = WebTools.GetDbSchemaVersion();
                WebApiGlobalConfiguration.Singleton.MacAddress = string.Empty;
                // The CRL is stored on the singleton before anything else reads it. The revocation
                // test below and InitializeMessageManager both take it from there. If the
                // assignment moved after the message manager call, MessageManager would receive
                // whatever the singleton held before.
                WebApiGlobalConfiguration.Singleton.CRL = MeshDatabase.GetCrl();
                WebApiLogger.GetNLogger().Debug("Obtained the Current CRL");
                // MeshSettings is created here directly rather than resolved from the container,
                // so this check does not depend on the IEmaSettings registration.
                X509Certificate2 settingsCert = new MeshSettings().GetSettingsCertificate();
                CertificateOperations certOps = new CertificateOperations(null, null);
                // If the settings certificate is on the freshly read CRL, startup stops. The
                // exception below is caught by the surrounding handler, logged with the general
                // failure message and rethrown.
                if (certOps.IsRevoked(WebApiGlobalConfiguration.Singleton.CRL, settingsCert))
                {
                    throw new Exception("Settings Certificate is revoked");
                }

                // Check config for a value to set the DB connection pool max size
                if (ConfigurationManager.AppSettings["maxdbconnections"] != null)
                {
                    // A missing maxdbconnections key skips the whole block, leaving the pool limit
                    // as DBCore already has it.
                    int dBMaxConnectionsConfigValue = 0;
                    int.TryParse(ConfigurationManager.AppSettings["maxdbconnections"], out dBMaxConnectionsConfigValue);
                    // For example, "50" sets the limit to 50. Non-numeric text such as "abc", or a
                    // number too large for int, makes TryParse fail and leave 0. A value of "0",
                    // or a negative value such as "-5", also fails this test, so
                    // DbMaxConnectionCount keeps its existing value in every one of those cases.
                    if (dBMaxConnectionsConfigValue > 0)
                    {
                        // DbMaxConnectionCount is reached through the DBCore type name, so it is a
                        // static value shared by everything in the process that uses DBCore.
                        DBCore.DbMaxConnectionCount = dBMaxConnectionsConfigValue;
                    }
                }

            }
            catch (Exception exception)
            {
                // Every exception from the try block, including the revoked-certificate one, is
                // logged with the same message. It is then rethrown with a bare throw, which keeps
                // the original stack trace and ends Register.
                WebApiLogger.GetNLogger().Error(exception, "Unexpected failure getting general server settings information.");
                throw;
            }

            // These assignments come after the try block, so exceptions from here on are not
            // logged by that handler. The audit log and Web API log flags are set to true without
            // consulting any setting.
            WebApiGlobalConfiguration.Singleton.AuditLogEnabled = true;
            WebApiGlobalConfiguration.Singleton.WebApiLogEnabled = true;
            // LogFilePath is read from BackendLogger before SetupBackendLogger is called. The path
            // comes from the static getter, not from the setup call that follows.
            WebApiGlobalConfiguration.Singleton.LogFilePath = BackendLogger.GetLogFilePath();
            WebApiGlobalConfiguration.Singleton.UserAccessFailedMaxCount = WebTools.UserAccessFailedMaxCount();
            //Setting up backend logger for agent logs
            BackendLogger.SetupBackendLogger();
            // The access token lifetime and the failed-access limit above are copied onto the
            // singleton once, during Register.
            WebApiGlobalConfiguration.Singleton.AccessTokenTimeToLive = WebTools.AccessTokenTimeToLive();

            // Only the certificate-file upload limit is cached here. No other upload type's limit
            // is read in this method.
            WebApiGlobalConfiguration.Singleton.CertFileUploadMaxSizeBytes = FileUploading.GetMaxSizeForFileUpload(FileUploading.UploadFileType.CertificateFile);

            // GlobalCatalogTcpPort
            WebApiGlobalConfiguration.Singleton.GlobalCatalogPort = WebTools.GetGlobalCatalogPort();

            // message manager
            InitializeMessageManager();

            // Use the current settings
            string manageabilityServerIP;
            // The port is fetched together with the address. It is only checked as part of the
            // call's success and is not stored on the singleton.
            int manageabilityServerPort;
            // Startup requires GetSecureSetting to return true and the address to be non-null. An
            // empty address string still passes this test.
            if (!ServerSettings.GetSecureSetting("ManageabilityServer", 1, out manageabilityServerIP, out manageabilityServerPort) || manageabilityServerIP == null)
            {
                // This check sits outside the settings try block, so the failure is logged here
                // with its own message rather than by that catch. The throw then stops Register
                // before the cookie settings and the Web.config step.
                WebApiLogger.GetNLogger().Error("Unexpected failure getting Manageability Server Settings.");
                throw new Exception("Unexpected failure getting Manageability Server Settings.");
            }

            //update cookie settings to include CSRF Cookie and source Domain
            //REF: https://docs.microsoft.com/en-us/aspnet/web-api/overview/web-api-routing-and-actions/cookie-authentication-in-aspnet-web-api-2

            WebApiGlobalConfiguration.Singleton.Cookie = new Cookie
            {
                CookieName = "EMASecureCookie",
                CSRFCookieName = "EMACSRFCookie",
                CookieAPITokenName = "APIToken",
                CookieCSRFCookieTokenName = "CSRFCookieToken",
                HeaderCSRFFormTokenName = "EMACSRFFormToken",
                HeaderSetSessionCookie = "EMASetSessionCookie",
                CookieDomain = string.Empty,
                CookiePath = string.Empty,
                EnableCSRFTokenValidation = true
            };

            // SiteService is constructed with four null dependencies and used only for the
            // Web.config step. It is a freshly created object, so the null check in CheckWebConfig
            // does not trigger on this path.
            SiteService siteService = new SiteService(null, null, null, null);
            // This runs last, after the cookie settings, using the auth type read at the start of
            // Register rather than reading it again.
            CheckWebConfig(authtype, siteService);
        }



        /// <summary>
        /// find if the Target API Version falls in allowed controllers
        /// </summary>
        /// <param name="apiDesc">current controller from the actual request</param>
        /// <param name="targetApiVersion">the version segment of the API call</param>
        public static bool ResolveVersionSupportByControllerDescriptor(ApiDescription apiDesc,
            string targetApiVersion)
        {
            // Remove the v from CIRA APIs
            apiDesc.ActionDescriptor.ControllerDescriptor.ControllerName = System.Text.RegularExpressions.Regex.Replace(apiDesc.ActionDescriptor.ControllerDescriptor.ControllerName, @"v([\d]+)", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // The regex just above rewrote the controller name in place, removing every "v"
            // followed by digits, ignoring case; a controller named "EndpointsV13" becomes
            // "Endpoints". The rewrite is stored on the ControllerDescriptor itself, so later
            // readers of that descriptor see the stripped name. These two comparisons are exact
            // and case-sensitive, and both forms map to the name "802.1XSetups".
            if (apiDesc.ActionDescriptor.ControllerDescriptor.ControllerName == "_802_1XSetups" || apiDesc.ActionDescriptor.ControllerDescriptor.ControllerName == "_802_1XSetup")
            {
                apiDesc.ActionDescriptor.ControllerDescriptor.ControllerName = "802.1XSetups";
            }

            // ServerInfo is always supported for the latest version
            if (apiDesc.ActionDescriptor.ControllerDescriptor.ControllerName.Equals("EmaServerInfo", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(targetApiVersion)
                    && targetApiVersion.Equals("latest", StringComparison.OrdinalIgnoreCase))
            {
                // The EmaServerInfo controller accepts the target "latest", in any letter case,
                // regardless of its path. Any other target falls through to the final check, which
                // requires the first case-insensitive match of targetApiVersion to start at offset
                // 4, just after "api/". For example, "api/v13/endpoints" with target "v13" gives 4
                // and true, and with target "v12" gives -1 and false. A null target throws
                // ArgumentNullException from CompareInfo.IndexOf.
                return true;
            }

            // Checks that the version directly follows the api/ prefix.
            return CultureInfo.InvariantCulture.CompareInfo.IndexOf(apiDesc.RelativePath, targetApiVersion,
                    CompareOptions.IgnoreCase) == "api/".Length;
        }



        /// <summary>
        /// Declared async void, so Register calls it without waiting for it. It runs synchronously
        /// only until the first await. The MessageManager is then built, started and published when
        /// the settings finish loading, possibly after Register has returned. Until then the
        /// singleton's MessageManager keeps its previous value.
        /// </summary>
        private static async void InitializeMessageManager()
        {
            // This audit logger is created directly, not taken from the container. It is used only
            // by the DoS mitigation services passed to MessageManager.
            IEmaAuditLogger emaAuditLogger = new EmaAuditLogger();
            MessageManager messageManager = null;
            MtlsSettings mmSettings = new MtlsSettings(EmaServerComponentType.Type.Web);
            // Passing true to GetSettings is required before any mmSettings property is read. The
            // target component IPs, message ports, root and component certificates, and TCP retry
            // and idle seconds used below all come from this object after the await completes.
            await mmSettings.GetSettings(true);

            // The manager reuses the CRL that Register stored on the singleton, so the CRL value
            // must be set before this method is called. The DoS mitigation services get a new time
            // provider, new security settings and the audit logger above. They tag their events
            // with the WebApi source and the Blast resource name.
            messageManager = new MessageManager(EmaServerComponentType.Type.Web,
                null,
                mmSettings.TargetServerComponentsIps,
                mmSettings.MessagePorts,
                mmSettings.RootCert,
                mmSettings.ServerComponentCert,
                WebApiGlobalConfiguration.Singleton.CRL,
                mmSettings.TcpConnRetrySeconds,
                mmSettings.TcpConnIdleSeconds,
                new TcpTlsGen(),
                new DoSMitigationServices(
                    new MeshServersCommon.code.TimeProvider(),
                    emaAuditLogger,
                    new MeshServersCommon.code.ServerSettings.SecuritySettings(),
                    MeshDatabase.LogEventSource.WebApi,
                    MeshDatabase.LogEventResourceName.Blast,
                    0));
            // Start runs before the manager is assigned to the singleton, so the singleton is
            // given only a started manager. If Start throws, the assignment below is skipped and
            // the singleton keeps its previous value.
            messageManager.Start();

            // Code elsewhere reaches the message manager only through this singleton property,
            // because the local variable goes out of scope when the method ends.
            WebApiGlobalConfiguration.Singleton.MessageManager = messageManager;
        }

        /// <summary>
        /// A null siteService is rejected before anything else runs. Only Azure AD and SAML reach
        /// the site service call. NormalAuthentication and any other auth type return without
        /// touching Web.config, even though Register's filter setup treats every non-normal type
        /// the same way.
        /// </summary>
        private static void CheckWebConfig(MeshServersCommon.code.ServerSettings.AuthType authType, ISiteService siteService)
        {
            if (siteService == null)
            {
                throw new ArgumentNullException(nameof(siteService));
            }

            // If auth type is AzureAD or Saml, then the Web.config needs to be fixed
            if (authType == MeshServersCommon.code.ServerSettings.AuthType.AzureAdAuthentication || authType == MeshServersCommon.code.ServerSettings.AuthType.SamlAuthentication)
            {
                siteService.FixWebConfigForAzureAdAuthOrSamlAuth(authType);
            }
        }
    }
}
