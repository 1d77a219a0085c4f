/*
 * Gates one-click recovery operations on an endpoint behind a user-and-endpoint check, then hands
 * permitted operations to an OCR manager. Each operation passes the helper a mask with only the
 * boot-recovery right set. Any non-success result goes through the status mapper and the operation
 * stops there. Boot option listing merges boot strings from the endpoint's boot source settings
 * with the tenant's stored .iso images; the images are added only when the endpoint reports HTTPS
 * boot and the recovery port setting is on. Starting an HTTPS boot generates a one-time name,
 * builds a recovery server URL from the recovery certificate's common name and the configured
 * port, and reads the chosen image's secure-boot flag before calling the manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Intel.Manageability.Cim.Typed;
using static MeshInterface.PolicyInfoBlock;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.ServerSettings;
using MeshWebCore.Common;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models.Repositories.Mappers;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.Models.Repositories
{
    /// <summary>
    /// Apart from the settable MessageManager, every field is assigned once in the constructor, so
    /// calls share no mutable state held here.
    /// </summary>
    public class OneClickRecoveryRepository:IOneClickRecoveryRepository
    {
        private readonly IAmtHelper _amtHelper;
        private readonly IEndpointOpStatusToSecureEraseStatusMapper _endpointOpStatusToSecureEraseStatusMapper;
        private readonly IUsbrManagementRepository _usbrManagementRepository;
        private readonly IOcrManager _ocrManager;
        private readonly IFileUploadsRepository _fileUploadsRepository;
        private readonly IServerSettingManager _serverSettingManager;
        private readonly IServerCertificateOperation _serverCertificateOperation;

        /// <summary>
        /// Settable from outside, but each construction overwrites it with the message manager from
        /// the global web API configuration.
        /// </summary>
        public MeshServersCommon.code.TcpStack.IMessageManager MessageManager { get; set; }



        /// <summary>
        /// Mask with only the boot-recovery right set; it is converted with ToInt and passed to
        /// every user-and-endpoint check in this class.
        /// </summary>
        private readonly AccessRights _accessRightsWithBootRecoveryAccess = new AccessRights { HasBootRecoveryAccess = true };

        /// <summary>
        /// The other dependencies are stored exactly as given; only the OCR manager has a default.
        /// </summary>
        public OneClickRecoveryRepository(IAmtHelper amtHelper,
            IEndpointOpStatusToSecureEraseStatusMapper endpointOpStatusToSecureEraseStatusMapper,
            IUsbrManagementRepository usbrManagementRepository,
            IFileUploadsRepository fileUploadsRepository,
            IServerSettingManager serverSettingManager,
            IServerCertificateOperation serverCertificateOperation,
            IOcrManager ocrManager=null
            )
        {
            this._amtHelper = amtHelper;
            this._endpointOpStatusToSecureEraseStatusMapper = endpointOpStatusToSecureEraseStatusMapper;
            this._usbrManagementRepository = usbrManagementRepository;
            this._fileUploadsRepository = fileUploadsRepository;
            this._serverSettingManager = serverSettingManager;
            this._serverCertificateOperation = serverCertificateOperation;
            // When the OCR manager argument is omitted or null, a new OcrManager is created.
            this._ocrManager = ocrManager??new OcrManager();
            MessageManager = WebApiGlobalConfiguration.Singleton.MessageManager;
        }

        /// <summary>
        /// Split from ClearOcrInternal so a null caller throws at the call itself rather than
        /// inside the returned task; endpointId is not checked here.
        /// </summary>
        public Task<RemoteEraseStatus> ClearOcr(CallerUserInfo callerInfo, string endpointId)
        {
            if(callerInfo == null)
                throw new ArgumentNullException(nameof(callerInfo));
            
            return ClearOcrInternal(callerInfo, endpointId);
        }

        private async Task<RemoteEraseStatus> ClearOcrInternal(CallerUserInfo callerInfo, string endpointId)
        {
            // Unlike the public CheckUserAndEndpointAsync below, this check passes no Reset
            // permission flag.
            var checkUserAndEndpointResult=await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, 
                _accessRightsWithBootRecoveryAccess.ToInt()).ConfigureAwait(false);
            
            // Any non-success check result is mapped and returned without touching the manager;
            // only Success reaches ClearOcr.
            return checkUserAndEndpointResult != EndpointOpStatus.Success ? 
                _endpointOpStatusToSecureEraseStatusMapper.Map(checkUserAndEndpointResult) : 
                _ocrManager.ClearOcr(callerInfo.userId, callerInfo.userName, endpointId);
        }

        /// <summary>
        /// A caller without a tenant is rejected before any async work; the exception names
        /// callerInfo as the parameter and carries tenantId as its message.
        /// </summary>
        public Task<RemoteEraseStatus> StartAsync(CallerUserInfo callerInfo, string endpointId,
            bool isHttpsBoot, string bootOption)
        {
            if (callerInfo == null)
                throw new ArgumentNullException(nameof(callerInfo));

            if (callerInfo.tenantId == null)
                throw new ArgumentNullException(nameof(callerInfo), "tenantId");

            return StartInternalAsync(callerInfo, callerInfo.tenantId.Value, endpointId, isHttpsBoot, bootOption);
        }

        /// <summary>
        /// Returns the status with the option list; the list is null on every failure path and
        /// non-null, possibly empty, on Success.
        /// </summary>
        public async Task<Tuple<RemoteEraseStatus, List<OcrBootOption>>> GetBootSourceSettingsAsync(string userName, 
            Guid userId, string endpointId, Guid tenantId)
        {
            var checkUserAndEndpointResult=await _amtHelper.CheckUserAndEndpointAsync(userId, endpointId, 
                _accessRightsWithBootRecoveryAccess.ToInt()).ConfigureAwait(false);
            
            // The mapped value, not the raw result, is compared with Success. Continuing therefore
            // depends on the mapper turning a successful check into RemoteEraseStatus.Success.
            var status = _endpointOpStatusToSecureEraseStatusMapper.Map(checkUserAndEndpointResult);
            if (status != RemoteEraseStatus.Success)
                return new Tuple<RemoteEraseStatus, List<OcrBootOption>>(status, null);
            
            // A null OCR capability object is treated as an internal error, and the returned boot
            // source settings are then ignored.
            var (ocr, bootSourceSettings)=_ocrManager.GetBootSourceSettings(userId, userName, endpointId);
            if (ocr==null)
                return new Tuple<RemoteEraseStatus, List<OcrBootOption>>(RemoteEraseStatus.InternalServerError, null);

            var localPbaBootEnabled = ocr.LocalPbaBoot;
            var winReBootEnabled = ocr.WinReBoot;
            var isHttpsBootCapable = ocr.HttpsBoot;
            
            // With all three capabilities off there is nothing to offer, so FeatureNotSupported is
            // returned rather than an empty list.
            if (!localPbaBootEnabled && !winReBootEnabled && !isHttpsBootCapable)
                return new Tuple<RemoteEraseStatus, List<OcrBootOption>>(RemoteEraseStatus.FeatureNotSupported, null);

            var listOcrBootOptions = new List<OcrBootOption>();
            // Boot source strings are read only when PBA or WinRE boot is enabled; if only HTTPS
            // boot is capable, the list starts empty and is filled from images below.
            if (localPbaBootEnabled || winReBootEnabled)
                listOcrBootOptions = FilterAndGetOcrBootOptions(bootSourceSettings);
            
            // Example: HttpsBoot true but the recovery port disabled or unset returns Success with
            // only the local options, which may be an empty list.
            var isRecoveryPortEnabled = await ValidateRecoveryPortIsEnabledAsync().ConfigureAwait(false);
            if (!isHttpsBootCapable || !isRecoveryPortEnabled)
                return new Tuple<RemoteEraseStatus, List<OcrBootOption>>(RemoteEraseStatus.Success, listOcrBootOptions);

            // Only tenant images whose name ends in .iso, in any letter case, are appended after
            // the local options. For example, an image named Recovery.ISO becomes an option whose
            // BootOption is that file name.
            var imageMetadataList = await _usbrManagementRepository.GetImageMetadataAsync(tenantId).ConfigureAwait(false);
            listOcrBootOptions.AddRange(imageMetadataList
                .Where(image => image.FileName.EndsWith(".iso", StringComparison.OrdinalIgnoreCase))
                .Select(image => new OcrBootOption { BootOption = image.FileName, Description = image.FileDescription }));

            return new Tuple<RemoteEraseStatus, List<OcrBootOption>>(RemoteEraseStatus.Success, listOcrBootOptions);
        }

        /// <summary>
        /// Loads the recovery server settings anew on each call; an unset RecoveryPortEnabled
        /// counts as disabled.
        /// </summary>
        public async Task<bool> ValidateRecoveryPortIsEnabledAsync()
        {
            var recoveryServerSettings = new RecoveryServerSettings(_serverSettingManager);
            await recoveryServerSettings.GetServerSettingsAsync();
            return recoveryServerSettings.RecoveryPortEnabled.HasValue && recoveryServerSettings.RecoveryPortEnabled.Value;
        }

        /// <summary>
        /// A null, empty or whitespace option gives false. A name without an .iso suffix also gives
        /// false, with no lookup. This suffix test uses the current culture, while
        /// GetBootSourceSettingsAsync filters with an ordinal comparison.
        /// </summary>
        public Task<bool> IsHttpsBootRequestAsync(Guid tenantId, string bootOption, CallerUserInfo callerInfo)
        {
            if (callerInfo == null)
                throw new ArgumentNullException(nameof(callerInfo));
            
            if(string.IsNullOrWhiteSpace(bootOption))
                return Task.FromResult(false);

            return bootOption.EndsWith(".iso", StringComparison.CurrentCultureIgnoreCase) ? 
                IsHttpsBootRequestInternalAsync(tenantId, bootOption, callerInfo) : Task.FromResult(false);
        }

        /// <summary>
        /// Same check as the OCR paths but with the Reset permission flag; a successful check
        /// returns Success directly instead of going through the mapper.
        /// </summary>
        public async Task<RemoteEraseStatus> CheckUserAndEndpointAsync(Guid userId, string endpointId)
        {
            var checkUserAndEndpointResult=await _amtHelper.CheckUserAndEndpointAsync(userId, endpointId, 
                _accessRightsWithBootRecoveryAccess.ToInt(),WebServicePermissionFlags.Reset).ConfigureAwait(false);
            
            return checkUserAndEndpointResult != EndpointOpStatus.Success ? 
                _endpointOpStatusToSecureEraseStatusMapper.Map(checkUserAndEndpointResult) : RemoteEraseStatus.Success;

        }

        /// <summary>
        /// For a non-HTTPS start, the OTP and URL stay empty strings and secure boot stays
        /// unenforced, and these values go to the manager as they are.
        /// </summary>
        private async Task<RemoteEraseStatus> StartInternalAsync(CallerUserInfo callerInfo, Guid tenantId, string endpointId,
            bool isHttpsBoot, string bootOption)
        {
            var randomOtp = string.Empty;
            var recoveryServerUrlWithOtp=string.Empty;
            var enforceSecureBoot = false;

            if (isHttpsBoot)
            {
                // The one-time value is 16 generated characters plus .iso, 20 characters in all,
                // so it carries the same suffix that IsHttpsBootRequestAsync tests for.
                var otpLength = 16;
                randomOtp = new RandomStringGenerator().GenerateRandomString(otpLength, true) +
                            ".iso";

                // The URL has to be built before the manager call because the OTP becomes its path
                // segment.
                recoveryServerUrlWithOtp = await GetRecoveryServerUrlWithOtp(callerInfo, randomOtp);
                
                // The secure-boot flag comes from the stored metadata of the image the caller
                // chose, looked up by tenant and boot option name.
                var imageMetadata = await _usbrManagementRepository.GetImageMetadataByNameAsync(tenantId, bootOption);
                enforceSecureBoot = imageMetadata.EnforceSecureBoot;
            }

            return _ocrManager.Start(callerInfo, endpointId, isHttpsBoot, bootOption, randomOtp, recoveryServerUrlWithOtp, enforceSecureBoot);
        }

        /// <summary>
        /// Three outcomes: no database record logs and returns false; a record whose file exists on
        /// disk returns true; a record without the file logs and throws
        /// IsoNotFoundOnFileSystemException. The disk check uses the stored FileName under the
        /// tenant id string rather than bootOption.
        /// </summary>
        private async Task<bool> IsHttpsBootRequestInternalAsync(Guid tenantId, string bootOption, CallerUserInfo callerInfo)
        {
            var imageMetadata = await _usbrManagementRepository.GetImageMetadataByNameAsync(tenantId, bootOption);
            if (imageMetadata == null)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error($"Cannot find ISO image '{bootOption}' in the database for https boot.");
                return false;
            }
            var isIsoExistsOnDisk = await _fileUploadsRepository.CheckIfUsbrImageExistsOnDiskAsync(tenantId.ToString(), imageMetadata.FileName);
            if (isIsoExistsOnDisk) 
                return true;
            
            WebApiLogger.GetNLogger(callerInfo.userId).Error($"Cannot find ISO image '{bootOption}' in the file system for https boot.");
            throw new IsoNotFoundOnFileSystemException($"ISO image {bootOption} does not exist in USBR directory.");
        }

        /// <summary>
        /// Guard split from the async body so a null or empty OTP throws at the call rather than
        /// inside the task.
        /// </summary>
        private Task<string> GetRecoveryServerUrlWithOtp(CallerUserInfo callerInfo, string otp)
        {
            if (string.IsNullOrEmpty(otp))
                throw new ArgumentNullException(nameof(otp));

            return RecoveryServerUrlWithOtpAsync(callerInfo, otp);
        }

        private async Task<string> RecoveryServerUrlWithOtpAsync(CallerUserInfo callerInfo, string otp)
        {
            var recoveryServerSettings = new RecoveryServerSettings(_serverSettingManager);
            await recoveryServerSettings.GetServerSettingsAsync().ConfigureAwait(false);

            var commonName  = await GetCommonNameFromRecoveryCertificate(callerInfo);

            // The result has the https scheme, the certificate's common name as host, the
            // configured recovery port, and the OTP as the only path segment.
            return $"https://{commonName}:{recoveryServerSettings.RecoveryPort}/{otp}";
        }

        private async Task<string> GetCommonNameFromRecoveryCertificate(CallerUserInfo callerInfo)
        {
            // Reads the stored recovery certificate PEM by the setting name RecoveryCert; the
            // second argument is passed through to the settings manager as given.
            var recoveryCertInDb = await _serverSettingManager.GetSecureSettingAsync("RecoveryCert", 3);
            System.Security.Cryptography.X509Certificates.X509Certificate2 recoveryCert = null;

            try
            {
                // The certificate is created inside the try so the finally block releases it
                // whether parsing, attribute lookup or the return succeeds or throws; if parsing
                // throws, the cleanup receives null.
                recoveryCert = _serverCertificateOperation.GetCertificateObjectFromPem(recoveryCertInDb.Value, callerInfo);
                
                var commonNames = MeshServersCommon.CertificateOperations.GetCertificateSubjectAttribute("CN",
                    recoveryCert);
                // When the subject has several CN attributes the first is used; with none, the
                // simple name from GetNameInfo is the fallback.
                return commonNames.Length > 0 ? commonNames.First() 
                    : recoveryCert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
            }
            finally
            {
                _serverCertificateOperation.CleanupAndDisposeCert(recoveryCert);
            }
        }

        /// <summary>
        /// Keeps the order in which the boot source settings arrive, and drops any entry whose BIOS
        /// boot string is flagged absent, null or empty.
        /// </summary>
        private List<OcrBootOption> FilterAndGetOcrBootOptions(IEnumerable<CIM_BootSourceSetting> bootSourceSettings)
        {
            var ocrBootOptions = new List<OcrBootOption>();
            foreach (var bootSourceSetting in bootSourceSettings)
            {
                if (bootSourceSetting.BIOSBootStringExist == false ||
                    string.IsNullOrEmpty(bootSourceSetting.BIOSBootString))
                    continue;

                // A missing description becomes an empty string rather than null.
                var ocrBootOption = new OcrBootOption
                {
                    BootOption = bootSourceSetting.BIOSBootString,
                    Description = bootSourceSetting.DescriptionExist ? bootSourceSetting.Description : string.Empty
                };

                ocrBootOptions.Add(ocrBootOption);
            }

            return ocrBootOptions;
        }

    }
}
