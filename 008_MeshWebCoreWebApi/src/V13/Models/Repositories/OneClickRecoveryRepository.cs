/*
 * Guards One Click Recovery operations on managed endpoints and prepares the data they need. Each
 * device-facing path first asks the AMT helper whether the caller holds boot recovery access and
 * the endpoint is reachable, then turns any failure into a RemoteEraseStatus, and only after that
 * calls the OCR manager. Boot option listing merges BIOS boot strings reported by the device with
 * the tenant's ISO images. The ISO images are added only when the device supports HTTPS boot and
 * the recovery port setting is on. Starting an HTTPS boot builds a one-time ISO name and a
 * recovery-server URL, taking the host from the stored recovery certificate's common name and the
 * port from the recovery server settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MeshServersCommon;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.ServerSettings;
using MeshServersCommon.code.TcpStack;
using MeshWebCore.Common;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.Models.Repositories.Mappers;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public class OneClickRecoveryRepository : IOneClickRecoveryRepository
    {
        private readonly IAmtHelper _amtHelper;
        private readonly IEndpointOpStatusToSecureEraseStatusMapper _endpointOpStatusToSecureEraseStatusMapper;
        private readonly IUsbrManagementRepository _usbrManagementRepository;
        private readonly IOcrManager _ocrManager;
        private readonly IFileUploadsRepository _fileUploadsRepository;
        private readonly IServerSettingManager _serverSettingManager;
        private readonly IServerCertificateOperation _serverCertificateOperation;
        /// <summary>
        /// Built once with only boot recovery access set, then converted with ToInt for each
        /// permission check, so every check in this class asks for that same right.
        /// </summary>
        private readonly AccessRights _accessRightsWithBootRecoveryAccess = new AccessRights(false) {HasBootRecoveryAccess = true};
        /// <summary>
        /// Assigned from the global configuration singleton in the constructor; the public setter
        /// lets a caller replace it afterwards.
        /// </summary>
        public IMessageManager MessageManager { get; set; }

        public OneClickRecoveryRepository(
            IAmtHelper amtHelper,
            IEndpointOpStatusToSecureEraseStatusMapper endpointOpStatusToSecureEraseStatusMapper,
            IUsbrManagementRepository usbrManagementRepository,
            IFileUploadsRepository fileUploadsRepository,
            IServerSettingManager serverSettingManager,
            IServerCertificateOperation serverCertificateOperation,
            IOcrManager ocrManager = null
        )
        {
            _amtHelper = amtHelper;
            _endpointOpStatusToSecureEraseStatusMapper = endpointOpStatusToSecureEraseStatusMapper;
            _usbrManagementRepository = usbrManagementRepository;
            _fileUploadsRepository = fileUploadsRepository;
            _serverSettingManager = serverSettingManager;
            _serverCertificateOperation = serverCertificateOperation;

            // When no OCR manager is injected, a concrete OcrManager is created, so callers may
            // pass a substitute but normal construction needs none.
            _ocrManager = ocrManager ?? new OcrManager();
            MessageManager = WebApiGlobalConfiguration.Singleton.MessageManager;
        }

        /// <summary>
        /// Because this wrapper is not async, a null caller throws at the call itself instead of
        /// being captured in the returned task; the awaited work lives in ClearOcrInternal.
        /// </summary>
        public Task<RemoteEraseStatus> ClearOcr(CallerUserInfo callerInfo, string endpointId)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException("callerInfo");
            }

            return ClearOcrInternal(callerInfo, endpointId);
        }

        private async Task<RemoteEraseStatus> ClearOcrInternal(CallerUserInfo callerInfo, string endpointId)
        {
            // Checks to see if user has permissions to view device and if endpoint is connected
            EndpointOpStatus result =
                await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, _accessRightsWithBootRecoveryAccess.ToInt()).ConfigureAwait(false);

            // Any result other than Success is translated by the mapper and returned without
            // contacting the OCR manager.
            if (result != EndpointOpStatus.Success)
                return _endpointOpStatusToSecureEraseStatusMapper.Map(result);

            return _ocrManager.ClearOcr(callerInfo.userId, callerInfo.userName, endpointId);
        }

        public Task<RemoteEraseStatus> StartAsync(
            CallerUserInfo callerInfo,
            string endpointId,
            bool isHttpsBoot,
            string bootOption)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException("callerInfo");
            }
            // The tenant id is needed later to look up the tenant's image metadata for HTTPS boot,
            // so it is rejected here before any async work starts.
            if (!callerInfo.tenantId.HasValue)
            {
                throw new ArgumentNullException("callerInfo", "tenantId");
            }

            return StartInternalAsync(callerInfo, callerInfo.tenantId.Value, endpointId, isHttpsBoot, bootOption);
        }

        /// <summary>
        /// Returns a status paired with the boot options; the list is null on every non-success
        /// status. Example: a device with LocalPbaBoot and HttpsBoot set, the recovery port on, and
        /// tenant images "a.iso" and "b.img" yields its non-empty BIOS boot strings followed by
        /// "a.iso" only.
        /// </summary>
        public async Task<Tuple<RemoteEraseStatus, List<OcrBootOption>>> GetBootSourceSettingsAsync(string userName, Guid userId, string endpointId, Guid tenantId)
        {
            // Checks to see if user has permissions to view device and if endpoint is connected
            EndpointOpStatus result =
                await _amtHelper.CheckUserAndEndpointAsync(userId, endpointId, _accessRightsWithBootRecoveryAccess.ToInt()).ConfigureAwait(false);

            // The mapped status, not the raw result, decides whether to continue; any mapped value
            // other than Success ends the call with a null list.
            RemoteEraseStatus status = _endpointOpStatusToSecureEraseStatusMapper.Map(result);
            if (status != RemoteEraseStatus.Success)
                return new Tuple<RemoteEraseStatus, List<OcrBootOption>>(status, null);

            (OneClickRecovery oneClickRecovery, var csBootSourceSettings) = _ocrManager.GetBootSourceSettings(userId, userName, endpointId);
            // A missing capability object from the OCR manager is reported as InternalServerError.
            if (oneClickRecovery == null)
            {
                return new Tuple<RemoteEraseStatus, List<OcrBootOption>>(RemoteEraseStatus.InternalServerError, null);
            }

            bool localPbaCapable = oneClickRecovery.LocalPbaBoot;
            bool winReCapable = oneClickRecovery.WinReBoot;
            bool isHttpsBootCapable = oneClickRecovery.HttpsBoot;

            // When the device supports none of the three boot kinds, there is nothing to offer, so
            // FeatureNotSupported is returned.
            if (!(localPbaCapable || winReCapable || isHttpsBootCapable))
            {
                return new Tuple<RemoteEraseStatus, List<OcrBootOption>>(RemoteEraseStatus.FeatureNotSupported, null);
            }

            List<OcrBootOption> listOcrBootOptions = new List<OcrBootOption>();
            // Device boot strings are only read when local PBA or WinRE boot is supported; on an
            // HTTPS-only device the list starts empty.
            if (localPbaCapable || winReCapable)
            {
                listOcrBootOptions = FilterAndGetOcrBootOptions(csBootSourceSettings);
            }

            bool isRecoveryPortEnabled = await ValidateRecoveryPortIsEnabledAsync().ConfigureAwait(false);
            // Without HTTPS boot capability, or with the recovery port off, the call still
            // succeeds but returns only device boot options, which may be an empty list.
            if (!isHttpsBootCapable || !isRecoveryPortEnabled)
            {
                return new Tuple<RemoteEraseStatus, List<OcrBootOption>>(RemoteEraseStatus.Success, listOcrBootOptions);
            }

            var imageMetadataList = await _usbrManagementRepository.GetImageMetadataAsync(tenantId).ConfigureAwait(false);
            // Only tenant images whose file name ends in ".iso" (ordinal, any case) are offered,
            // with the file name as BootOption, which is the value IsHttpsBootRequestAsync and
            // StartAsync later receive.
            listOcrBootOptions.AddRange(imageMetadataList.Where(image => image.FileName.EndsWith(".iso", StringComparison.OrdinalIgnoreCase))
                .Select(image => new OcrBootOption
                {
                    BootOption = image.FileName,
                    Description = image.FileDescription
                }));

            return new Tuple<RemoteEraseStatus, List<OcrBootOption>>(RemoteEraseStatus.Success, listOcrBootOptions);
        }

        /// <summary>
        /// Reads the recovery settings fresh on every call; an unset RecoveryPortEnabled counts as
        /// disabled.
        /// </summary>
        public async Task<bool> ValidateRecoveryPortIsEnabledAsync()
        {
            var recoveryServerSettings = new RecoveryServerSettings(_serverSettingManager);
            await recoveryServerSettings.GetServerSettingsAsync();

            return recoveryServerSettings.RecoveryPortEnabled.HasValue && recoveryServerSettings.RecoveryPortEnabled.Value;
        }

        /// <summary>
        /// Gives false for blank options and for names not ending in ".iso" (culture-aware, any
        /// case) without touching storage. Only ISO names reach the internal check, which can also
        /// throw.
        /// </summary>
        public Task<bool> IsHttpsBootRequestAsync(Guid tenantId, string bootOption, CallerUserInfo callerInfo)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }
            if (string.IsNullOrWhiteSpace(bootOption))
            {
                return Task.FromResult(false);
            }

            if (bootOption.EndsWith(".iso", StringComparison.CurrentCultureIgnoreCase))
            {
                return IsHttpsBootRequestInternalAsync(tenantId, bootOption, callerInfo);
            }
            return Task.FromResult(false);
        }

        /// <summary>
        /// Unlike the other checks in this class, this one also passes the Reset web service
        /// permission flag.
        /// </summary>
        public async Task<RemoteEraseStatus> CheckUserAndEndpointAsync(Guid userId, string endpointId)
        {
            EndpointOpStatus result =
                    await _amtHelper.CheckUserAndEndpointAsync(userId, endpointId, _accessRightsWithBootRecoveryAccess.ToInt(),
                        MeshInterface.PolicyInfoBlock.WebServicePermissionFlags.Reset).ConfigureAwait(false);
            return result != EndpointOpStatus.Success ? _endpointOpStatusToSecureEraseStatusMapper.Map(result) : RemoteEraseStatus.Success;
        }

        private async Task<RemoteEraseStatus> StartInternalAsync(
            CallerUserInfo callerInfo,
            Guid tenantId,
            string endpointId,
            bool isHttpsBoot,
            string bootOption
        )
        {
            // Defaults used for a non-HTTPS boot: the OCR manager receives an empty OTP, an empty
            // URL and no secure boot enforcement.
            string randomOtp = string.Empty;
            string recoveryServerUrlWithOtp = string.Empty;
            bool enforceSecureBoot = false;

            if (isHttpsBoot)
            {
                // The OTP is 16 random characters with ".iso" appended, and it becomes the last
                // path segment of the recovery URL.
                randomOtp = new RandomStringGenerator().GenerateRandomString(16, true) + ".iso";
                recoveryServerUrlWithOtp = await GetRecoveryServerUrlWithOtp(callerInfo, randomOtp);
                // EnforceSecureBoot comes from the tenant's metadata for the chosen bootOption, so
                // a secure boot requirement follows the stored image record.
                enforceSecureBoot = (await _usbrManagementRepository.GetImageMetadataByNameAsync(tenantId, bootOption)).EnforceSecureBoot;
            }

            return _ocrManager.Start(
                callerInfo,
                endpointId,
                isHttpsBoot,
                bootOption,
                randomOtp,
                recoveryServerUrlWithOtp,
                enforceSecureBoot
            );
        }

        /// <summary>
        /// Reports failure in two ways. A missing database record is logged and returns false. A
        /// record whose file is absent from disk is logged and throws
        /// IsoNotFoundOnFileSystemException, so callers must handle both.
        /// </summary>
        private async Task<bool> IsHttpsBootRequestInternalAsync(Guid tenantId, string bootOption, CallerUserInfo callerInfo)
        {
            var imageMetadata = await _usbrManagementRepository.GetImageMetadataByNameAsync(tenantId, bootOption);
            if (imageMetadata == null)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error("Cannot find ISO image '" + bootOption + "' in the database for https boot.");
                return false;
            }

            // Check to see if ISO file exists on file system
            if (await _fileUploadsRepository.CheckIfUsbrImageExistsOnDiskAsync(tenantId.ToString(), imageMetadata.FileName))
            {
                return true;
            }
            WebApiLogger.GetNLogger(callerInfo.userId).Error("Cannot find ISO image '" + bootOption + "' in the file system for https boot.");
            throw new IsoNotFoundOnFileSystemException("ISO image " + bootOption + " does not exist in USBR directory.");
        }

        private Task<string> GetRecoveryServerUrlWithOtp(CallerUserInfo callerInfo, string otp)
        {
            // A null or empty OTP is rejected synchronously, before the settings and certificate
            // are loaded.
            if (string.IsNullOrEmpty(otp))
            {
                throw new ArgumentNullException(nameof(otp));
            }
            return RecoveryServerUrlWithOtpAsync(callerInfo, otp);
        }

        private async Task<string> RecoveryServerUrlWithOtpAsync(CallerUserInfo callerInfo, string otp)
        {
            var recoveryServerSettings = new RecoveryServerSettings(_serverSettingManager);
            await recoveryServerSettings.GetServerSettingsAsync().ConfigureAwait(false);

            string recoveryServerHost = await GetCommonNameFromRecoveryCertificate(callerInfo);

            return string.Format("{0}://{1}:{2}/{3}",
                "https",
                recoveryServerHost,
                recoveryServerSettings.RecoveryPort,
                otp);
        }

        private async Task<string> GetCommonNameFromRecoveryCertificate(CallerUserInfo callerInfo)
        {
            // Loads the stored recovery certificate from secure settings; its Value is parsed as
            // PEM below.
            var recoveryCertDb = await _serverSettingManager.GetSecureSettingAsync("RecoveryCert", 3);

            X509Certificate2 webCertKeys = null;
            // The finally block passes the certificate to CleanupAndDisposeCert on every exit. If
            // PEM parsing throws, webCertKeys is still null when it is passed.
            try
            {
                webCertKeys = _serverCertificateOperation.GetCertificateObjectFromPem(recoveryCertDb.Value, callerInfo);

                string[] commonNames = CertificateOperations.GetCertificateSubjectAttribute("CN", webCertKeys);
                // The first CN attribute wins. When the subject has none, the simple name from
                // GetNameInfo is used as the host.
                if (commonNames.Length > 0)
                {
                    return commonNames.First();
                }
                return webCertKeys.GetNameInfo(X509NameType.SimpleName, false);
            }
            finally
            {
                _serverCertificateOperation.CleanupAndDisposeCert(webCertKeys);
            }
        }

        /// <summary>
        /// Keeps, in their original order, only settings whose BIOS boot string exists and is
        /// non-empty; a missing description becomes an empty string.
        /// </summary>
        private List<OcrBootOption> FilterAndGetOcrBootOptions(IEnumerable<Intel.Manageability.Cim.Typed.CIM_BootSourceSetting> bootSourceSettings)
        {
            var listOcrBootOptions = new List<OcrBootOption>();
            foreach (var setting in bootSourceSettings)
            {
                if (setting.BIOSBootStringExist && !string.IsNullOrEmpty(setting.BIOSBootString))
                {
                    var ocrBootOption = new OcrBootOption
                    {
                        BootOption = setting.BIOSBootString,
                        Description = setting.DescriptionExist ? setting.Description : string.Empty
                    };
                    listOcrBootOptions.Add(ocrBootOption);
                }
            }

            return listOcrBootOptions;
        }
    }
}
