using MeshServersCommon;
using MeshWebCore.WebApi.Loggers;
using System;

namespace MeshWebCore.WebApi
{
    public static class FileUploading
    {
        public enum UploadFileType
        {
            CertificateFile
        }

        /// <summary>
        /// Gets the maximum allowed file upload size in bytes. 
        /// If failed to read the value from the database, it will return the default value as a safeguard against unlimited file upload sizes.
        /// </summary>
        public static long GetMaxSizeForFileUpload(UploadFileType fileType)
        {
            int defaultFileSizeBytes;
            string fileTypeSettingName;

            // Unknown file types get a default of 0 and an empty setting name. They end up at 0
            // unless the setting yields a positive value.
            switch (fileType)
            {
                case UploadFileType.CertificateFile:
                    // Assuming a certificate bundle is bigger that one cer, pfx, or pem file. 
                    // Little over 4 certs, and more than 4 private keys to accommodate the largest pfx cert (3 certs + root pk + eca pk) and some wiggle room.
                    // 1MB is more than enough to accommodate a certificate bundle that is likely to ever be used.
                    const int largestLotsOfCertsMI = 1 * 1024 * 1024;
                    // 1 * 1024 * 1024 = 1,048,576 bytes.
                    defaultFileSizeBytes = largestLotsOfCertsMI;
                    fileTypeSettingName = "certFileUploadMaxSizeBytes";
                    break;
                default:
                    defaultFileSizeBytes = 0;
                    fileTypeSettingName = string.Empty;
                    break;
            }
            
            
            // This reads the same WebServer custom block as BackendLogger. A failed read returns
            // the default without logging anything.
            if (!ServerSettings.GetSecureSetting("WebServer", (int)SettingType.ServerSetting, out string settingsValue, out _))
            {
                return defaultFileSizeBytes;
            }

            if (settingsValue != null)
            {
                // Non-numeric text throws FormatException, and values above 2,147,483,647 throw
                // OverflowException. Both are logged and fall back to the default.
                try
                {
                    int value = int.Parse(ServerSettings.GetSettingKeyValue(settingsValue, fileTypeSettingName));
                    
                    // Zero and negative values are logged as errors and replaced by the default.
                    if (value > 0)
                    {
                        return value;
                    }
                    
                    WebApiLogger.GetNLogger().Error($"FileUploadMaxSizeBytes for {fileType}. The value {value} needs to be greater than 0. Setting default to {defaultFileSizeBytes} bytes.");
                }
                catch (FormatException exFormat)
                {
                    WebApiLogger.GetNLogger().Error(exFormat, $"FileUploadMaxSizeBytes for {fileType}. Unexpected failure reading value from server settings. Setting default to {defaultFileSizeBytes} bytes.");
                }
                catch (OverflowException exOverflow)
                {
                    WebApiLogger.GetNLogger().Error(exOverflow, $"FileUploadMaxSizeBytes for {fileType}. The value exceeds maximum value of {int.MaxValue} bytes. Setting default to {defaultFileSizeBytes} bytes.");
                }
            }

            return defaultFileSizeBytes;
        }

        /// <summary>
        /// The limit comes from the cached CertFileUploadMaxSizeBytes, not from a fresh settings
        /// read. The length must be strictly below it, so with the 1,048,576-byte default a file of
        /// exactly 1,048,576 bytes is rejected. Unknown types are always rejected.
        /// </summary>
        public static bool IsFileSizeValidForUpload(UploadFileType fileType, int fileLength)
        {
            long maxSizeAllowed;

            switch (fileType)
            {
                case UploadFileType.CertificateFile:
                    maxSizeAllowed = WebApiGlobalConfiguration.Singleton.CertFileUploadMaxSizeBytes;
                    break;
                default:
                    return false;
            }

            if (fileLength < maxSizeAllowed)
            {
                return true;
            }

            return false;
        }
    }
}
