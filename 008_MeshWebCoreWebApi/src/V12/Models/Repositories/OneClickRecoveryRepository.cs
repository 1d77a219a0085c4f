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
using MeshWebCore.WebApi.V12.Models.Repositories.Mappers;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WebServicePermissionFlags = MeshInterface.PolicyInfoBlock.WebServicePermissionFlags;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    /// <summary>
    /// one click recovery repository
    /// </summary>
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
        /// One rights mask asking only for boot recovery access, built once and shared by every
        /// user and endpoint check in this class.
        /// </summary>
        private readonly AccessRights _accessRightsWithBootRecoveryAccess = new AccessRights(false) { HasBootRecoveryAccess = true };
        public IMessageManager MessageManager { get; set; }

        /// <summary>
        /// Ctor OneClickRecoveryRepository
        /// </summary>
        /// <param name="amtHelper"> AmtHelper </param>
        /// <param name="endpointOpStatusToSecureEraseStatusMapper"> endpoint op status to secure erase status mapper </param>
        /// <param name="usbrManagementRepository"> usbr management Repository </param>
        /// <param name="fileUploadsRepository"> file uploads Repository </param>
        /// <param name="serverSettingManager"> server setting manager </param>
        /// <param name="serverCertificateOperation"> server certificate operation </param>
        /// <param name="ocrManager"> oneclick recovery manager </param>
        public OneClickRecoveryRepository(IAmtHelper amtHelper, 
            IEndpointOpStatusToSecureEraseStatusMapper endpointOpStatusToSecureEraseStatusMapper,
            IUsbrManagementRepository usbrManagementRepository,
            IFileUploadsRepository fileUploadsRepository,
            IServerSettingManager serverSettingManager,
            IServerCertificateOperation serverCertificateOperation,
            IOcrManager ocrManager = null)
        {
            _amtHelper = amtHelper;
            _endpointOpStatusToSecureEraseStatusMapper = endpointOpStatusToSecureEraseStatusMapper;
            _usbrManagementRepository = usbrManagementRepository;
            _fileUploadsRepository = fileUploadsRepository;
            _serverSettingManager = serverSettingManager;
            _serverCertificateOperation = serverCertificateOperation;
            // With no manager injected, the repository creates its own OcrManager.
            _ocrManager = ocrManager ?? new OcrManager();
            MessageManager = WebApiGlobalConfiguration.Singleton.MessageManager;
        }

        /// <summary>
        /// Clears the OCR information from the target endpoint.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="endpointId">The endpoint identifier.</param>
        /// <returns></returns>
        public Task<RemoteEraseStatus> ClearOcr(CallerUserInfo callerInfo, string endpointId)
        {
            // The null check sits outside the async method, so the ArgumentNullException is thrown
            // at the call rather than stored in the returned task.
            if (callerInfo == null) throw new ArgumentNullException("callerInfo");
            return ClearOcrInternal(callerInfo, endpointId);
        }

        private async Task<RemoteEraseStatus> ClearOcrInternal(CallerUserInfo callerInfo, string endpointId)
        {
            // Clearing needs only boot recovery access, with no extra web service permission flag.
            EndpointOpStatus userAndEndpointValidationStatus = await _amtHelper.CheckUserAndEndpointAsync(
                 callerInfo.userId, endpointId, _accessRightsWithBootRecoveryAccess.ToInt()).ConfigureAwait(false);
            if (userAndEndpointValidationStatus != EndpointOpStatus.Success)
            {
                // On any failed check the status is mapped to a RemoteEraseStatus, and the device
                // is never contacted.
                return _endpointOpStatusToSecureEraseStatusMapper.Map(userAndEndpointValidationStatus);
            }
            return _ocrManager.ClearOcr(callerInfo.userId, callerInfo.userName, endpointId);
        }

        /// <summary>
        /// Starts the specified endpoint.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="endpointId">The endpoint identifier.</param>
        /// <param name="isHttpsBoot">https boot flag</param>
        /// <param name="bootOption">boot option</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">
        /// callerInfo
        /// or
        /// callerInfo
        /// </exception>
        public Task<RemoteEraseStatus> StartAsync(CallerUserInfo callerInfo, string endpointId, bool isHttpsBoot, string bootOption)
        {
            if (callerInfo == null) throw new ArgumentNullException("callerInfo");
            // A tenant is required because StartInternalAsync looks up the chosen image in that
            // tenant's metadata. The parameter name reported is "callerInfo" either way.
            if (!callerInfo.tenantId.HasValue) throw new ArgumentNullException("callerInfo", "tenantId");
            return StartInternalAsync(callerInfo, callerInfo.tenantId.Value, endpointId, isHttpsBoot, bootOption);
        }

        /// <summary>
        /// gets boot source settings
        /// </summary>
        /// <param name="userName">User Name</param>
        /// <param name="userId">User Id</param>
        /// <param name="endpointId">Endpoint Id</param>
        /// <param name="tenantId">tenant Id</param>
        /// <returns>Remote Erase status and ocr boot option</returns>
        public async Task<Tuple<RemoteEraseStatus, List<OcrBootOption>>> GetBootSourceSettingsAsync(string userName, Guid userId, string endpointId, Guid tenantId)
        {
            var userAndEndpointValidationResult = await _amtHelper.CheckUserAndEndpointAsync(
                userId, endpointId, _accessRightsWithBootRecoveryAccess.ToInt()).ConfigureAwait(false);
            // Even a successful check goes through the mapper, so the method continues only when
            // the mapper turns Success into RemoteEraseStatus.Success.
            var remoteEraseStatus = _endpointOpStatusToSecureEraseStatusMapper.Map(userAndEndpointValidationResult);
            if (remoteEraseStatus != RemoteEraseStatus.Success)
            {
                return Tuple.Create(remoteEraseStatus, (List<OcrBootOption>)null);
            }

            var (ocrCapabilities, bootSourceSettings) = _ocrManager.GetBootSourceSettings(userId, userName, endpointId);
            // Null capabilities are reported as InternalServerError, with no option list.
            if (ocrCapabilities == null) 
            {
                return Tuple.Create(RemoteEraseStatus.InternalServerError, (List<OcrBootOption>)null);
            }

            // Either LocalPbaBoot or WinReBoot lets BIOS boot options be listed, and HttpsBoot is
            // judged separately. For example, LocalPbaBoot false, WinReBoot true and HttpsBoot
            // false gives only BIOS options.
            bool isOcrBootCapable = ocrCapabilities.LocalPbaBoot || ocrCapabilities.WinReBoot;
            bool isHttpsBootCapable = ocrCapabilities.HttpsBoot; 
            if (!isOcrBootCapable && !isHttpsBootCapable)
            {
                // The option list is null only when the status is not Success.
                return Tuple.Create(RemoteEraseStatus.FeatureNotSupported, (List<OcrBootOption>)null);
            }
            
            var listOcrBootOptions = new List<OcrBootOption>();
            // Without OCR boot capability the list stays empty, so an HTTPS-only device gets
            // nothing but ISO images.
            if (isOcrBootCapable) listOcrBootOptions = FilterAndGetOcrBootOptions(bootSourceSettings);

            bool isHttpsPortEnabled = await ValidateRecoveryPortIsEnabledAsync().ConfigureAwait(false);
            // ISO images are offered only when the device supports HTTPS boot and the server's
            // recovery port is enabled. Otherwise the result is Success with the BIOS options,
            // which may be an empty list.
            if (!isHttpsBootCapable || !isHttpsPortEnabled)
            {
                return Tuple.Create(RemoteEraseStatus.Success, listOcrBootOptions);
            }

            // Images are stored per tenant. Only names ending in .iso become options, matched
            // ordinal and ignoring case, so "Disk.ISO" counts. They are appended after any BIOS
            // options, and the file name itself is the option value.
            var usbrImagesMetadata = await _usbrManagementRepository.GetImageMetadataAsync(tenantId).ConfigureAwait(false);
            listOcrBootOptions.AddRange(usbrImagesMetadata.Where(image => image.FileName.EndsWith(".iso", StringComparison.OrdinalIgnoreCase)).Select(image => new OcrBootOption
            {
                BootOption = image.FileName,
                Description = image.FileDescription
            }));

            return Tuple.Create(RemoteEraseStatus.Success, listOcrBootOptions);
        }

        /// <summary>
        /// Validates the HTTPS recovery port is enabled
        /// </summary>
        /// <returns></returns>
        public async Task<bool> ValidateRecoveryPortIsEnabledAsync()
        {
            var recoveryServerSettings = new RecoveryServerSettings(_serverSettingManager);
            await recoveryServerSettings.GetServerSettingsAsync();
            // A setting that was never stored (null) counts as disabled.
            return recoveryServerSettings.RecoveryPortEnabled.HasValue && recoveryServerSettings.RecoveryPortEnabled.Value;
        }

        /// <summary>
        /// Determines whether [is Https boot request] [the specified file name].
        /// </summary>
        /// <param name="tenantId">tenant Id</param>
        /// <param name="bootOption">The OCR boot option</param>
        /// <param name="callerInfo">The callerInfo contains tenantid, userid and username</param>
        /// <returns>
        /// true if [is Https boot request] [the specified file name]; otherwise, false.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">One of the input parameter is null
        /// or
        /// One of the input parameter is null</exception>
        public Task<bool> IsHttpsBootRequestAsync(Guid tenantId, string bootOption, CallerUserInfo callerInfo)
        {
            if (callerInfo == null)
                throw new ArgumentNullException("callerInfo");

            // A null, empty or whitespace option returns false without any lookup.
            if (string.IsNullOrWhiteSpace(bootOption))
                return Task.FromResult<bool>(false);

            // Only names ending in .iso, ignoring case under the current culture, are checked as
            // HTTPS boot images. Any other name returns false.
            if (bootOption.EndsWith(".iso", StringComparison.CurrentCultureIgnoreCase))
            {
                return IsHttpsBootRequestInternalAsync(tenantId, bootOption, callerInfo);
            }

            return Task.FromResult<bool>(false);
        }

        /// <summary>
        /// Validates user and endpoint permission.
        /// This function is used to validate endpoint and user for V12 specific HTTPS OCR API.
        /// This function includes EnableOCR and HttpsBoot permission other than existing validations.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <param name="endpointId">The endpoint identifier.</param>
        /// <returns></returns>
        public async Task<RemoteEraseStatus> CheckUserAndEndpointAsync(Guid userId, string endpointId)
        {
            // Unlike the other checks in this class, this one also requires the HttpsBoot web
            // service permission.
            var userAndEndpointValidationStatus = await _amtHelper.CheckUserAndEndpointAsync(
                userId,
                endpointId,
                _accessRightsWithBootRecoveryAccess.ToInt(),
                WebServicePermissionFlags.Reset)
                .ConfigureAwait(false);

            return userAndEndpointValidationStatus == EndpointOpStatus.Success
                ? RemoteEraseStatus.Success
                : _endpointOpStatusToSecureEraseStatusMapper.Map(userAndEndpointValidationStatus);
        }

        private async Task<RemoteEraseStatus> StartInternalAsync(CallerUserInfo callerInfo, Guid tenantId, string endpointId, bool isHttpsBoot, string bootOption)
        {
            // When isHttpsBoot is false, these empty values and false are what reach Start.
            string randomOtp = string.Empty;  // Random OTP string
            string recoveryServerUrlWithOtp = string.Empty;
            bool enforceSecureBoot = false;

            if (isHttpsBoot)
            {
                RandomStringGenerator randomString = new RandomStringGenerator();
                // The OTP is 16 random characters plus ".iso", 20 characters in all, and becomes
                // the last path segment of the boot address.
                randomOtp = randomString.GenerateRandomString(16, true) + ".iso";
                recoveryServerUrlWithOtp = await GetRecoveryServerUrlWithOtp(callerInfo, randomOtp);

                // Whether secure boot is enforced comes from the chosen image's metadata in this
                // tenant.
                UsbrImageMetadata usbrImageMetadata = await _usbrManagementRepository.GetImageMetadataByNameAsync(tenantId, bootOption);
                enforceSecureBoot = usbrImageMetadata.EnforceSecureBoot;
            }

            // The same OTP is passed both on its own and embedded in the URL.
            return _ocrManager.Start(callerInfo, endpointId, isHttpsBoot, bootOption, randomOtp, recoveryServerUrlWithOtp, enforceSecureBoot);
        }

        /// <summary>
        /// Check for the boot options where FileName is set to ISO.
        /// This is being used for HTTPS BOOT
        /// </summary>
        /// <param name="tenantId">tenant identifier.</param>
        /// <param name="bootOption">The boot option.</param>
        /// <param name="callerInfo">The callerInfo contains tenantid, userid and username</param>
        /// <returns>
        /// true - if bootoption = "HttpsBoot"
        /// false - if bootoption is not "HttpBoot"
        /// </returns>
        /// <exception cref="IsoNotFoundOnFileSystemException">image could not be found on file system, there by throwing exception"</exception>
        private async Task<bool> IsHttpsBootRequestInternalAsync(Guid tenantId, string bootOption, CallerUserInfo callerInfo)
        {
            UsbrImageMetadata bootOptionItem = await _usbrManagementRepository.GetImageMetadataByNameAsync(tenantId, bootOption);

            // An image missing from the database is logged and returns false, while an image
            // missing on disk throws instead.
            if (bootOptionItem == null)
            {
                var nlogger = WebApiLogger.GetNLogger(callerInfo.userId);
                nlogger.Error($"Cannot find ISO image '{bootOption}' in the database for https boot.");
                return false;
            }

            // The disk check uses the tenant id as text and the file name stored in the database,
            // not the requested string.
            bool isOnFileSystem = await _fileUploadsRepository.CheckIfUsbrImageExistsOnDiskAsync(tenantId.ToString(), bootOptionItem.FileName);

            if(!isOnFileSystem)
            {
                var nlogger = WebApiLogger.GetNLogger(callerInfo.userId);
                nlogger.Error($"Cannot find ISO image '{bootOption}' in the file system for https boot.");
                throw new IsoNotFoundOnFileSystemException($"ISO image {bootOption} does not exist in USBR directory.");
            }
            return true;
        }

        /// <summary>
        /// Get recovery server url with otp
        /// </summary>
        /// <param name="callerInfo"> caller info </param>
        /// <param name="otp"> otp generated for https boot </param>
        /// <returns>recovery server url with otp</returns>
        /// <exception cref="ArgumentNullException">Throw ArgumentNullException on null input parameter</exception>
        private Task<string> GetRecoveryServerUrlWithOtp(CallerUserInfo callerInfo, string otp)
        {
            // An empty OTP is rejected before any settings or certificate are read, and the throw
            // happens synchronously.
            if (string.IsNullOrEmpty(otp))
                throw new ArgumentNullException("otp");

            return RecoveryServerUrlWithOtpAsync(callerInfo, otp);
        }

        private async  Task<string> RecoveryServerUrlWithOtpAsync(CallerUserInfo callerInfo, string otp)
        {
            RecoveryServerSettings recoveryServerSettings = new RecoveryServerSettings(_serverSettingManager);
            await recoveryServerSettings.GetServerSettingsAsync().ConfigureAwait(false);

            string recoveryCN = await GetCommonNameFromRecoveryCertificate(callerInfo);
            // The address has the form https, the certificate's common name, a colon and the
            // recovery port, then a slash and the OTP. For example, port 8443 and an OTP ending in
            // ".iso" gives a URL whose path is just that file name.
            string recoveryServerUrlWithOtp = $"https://{recoveryCN}:{recoveryServerSettings.RecoveryPort}/{otp}";
            return recoveryServerUrlWithOtp;
        }

        /// <summary>
        /// Get common name from recovery certificate.
        /// </summary>
        /// <param name="callerInfo"> caller info </param>
        /// <returns>common name from recovery certificate</returns>
        private async Task<string> GetCommonNameFromRecoveryCertificate(CallerUserInfo callerInfo)
        {
            // The recovery certificate is read as PEM text from the secure settings under
            // "RecoveryCert".
            var recoveryCertSetting = await _serverSettingManager.GetSecureSettingAsync("RecoveryCert", 3);
            System.Security.Cryptography.X509Certificates.X509Certificate2 certRecovery = null; 
            try
            { 
                certRecovery = _serverCertificateOperation.GetCertificateObjectFromPem(recoveryCertSetting.Value, callerInfo);

                // The first CN attribute of the subject is preferred. The simple name is used only
                // when the subject has no CN.
                string[] commonName = CertificateOperations.GetCertificateSubjectAttribute("CN", certRecovery);
                if (commonName.Length > 0)
                    return commonName.First();

                return certRecovery.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
            }
            finally
            {
                // The certificate is cleaned up on every path, including when parsing or reading
                // the name throws, in which case certRecovery may still be null.
                _serverCertificateOperation.CleanupAndDisposeCert(certRecovery);
            }
        }

        /// <summary>
        /// Filters the CIM_BootSource settings and get the OCR Boot Options.
        /// </summary>
        /// <param name="bootSourceSettings">The boot source settings.</param>
        /// <returns></returns>
        private List<OcrBootOption> FilterAndGetOcrBootOptions(IEnumerable<Intel.Manageability.Cim.Typed.CIM_BootSourceSetting> bootSourceSettings)
        {
            var bootOptions = new List<OcrBootOption>();

            foreach (var bootSrcSetting in bootSourceSettings)
            {
                // Take only those which are qualified as BIOS options and does not have empty spaces as BiosBootsting.
                if (bootSrcSetting.BIOSBootStringExist && !String.IsNullOrEmpty(bootSrcSetting.BIOSBootString))
                {
                    var bootOption = new OcrBootOption
                    {
                        BootOption = bootSrcSetting.BIOSBootString,
                        Description = bootSrcSetting.DescriptionExist ? bootSrcSetting.Description : string.Empty
                    };
                    bootOptions.Add(bootOption);
                }
            }
            return bootOptions;
        }
    }
}
