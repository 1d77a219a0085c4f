/*
 * Computes the largest file upload accepted as the smaller of two limits from configuration:
 * httpRuntime maxRequestLength in kilobytes, and the IIS requestLimits maxAllowedContentLength in
 * bytes read from Web.config. Each has a fallback when it cannot be read.
 */
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models.Repositories;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Xml;

namespace MeshWebCore.WebApi.V12.Models.Wrappers
{
    internal class FileUploadMaxSizeWrapper : IFileUploadMaxSizeWrapper
    {
        /// <summary>
        /// Used, in bytes, when Web.config has no requestLimits element or no
        /// maxAllowedContentLength attribute.
        /// </summary>
        private const long DefaultMaxAllowedContentLength = 30000000;
        private const long BufferForRequest = 1024;
        public long GetMaxSizeForFileUpload(FileUploadsRepository.FileTypes fileType)
        {
            // maxRequestLength is in kilobytes, so it is scaled by 1024; e.g. 4096 becomes
            // 4,194,304 bytes.
            long maxRequestLengthInBytes = GetMaxRequestLengthFromWebConfig() * BufferForRequest;

            // Subtracts 1024 bytes as headroom for the rest of the request, with a floor of 1.
            // Example: 30,000,000 becomes 29,998,976, so with 4096 KB the 4,194,304 figure is
            // returned.
            long maxAllowedContentLength = GetMaxAllowedContentLengthFromWebConfig() - BufferForRequest;
            maxAllowedContentLength = Math.Max(1, maxAllowedContentLength);

            if (maxRequestLengthInBytes < maxAllowedContentLength)
            {
                return maxRequestLengthInBytes;
            }

            return maxAllowedContentLength;
        }

        private long GetMaxRequestLengthFromWebConfig()
        {
            long maxRequestLengthInBytes = 0;
            try
            {
                if (ConfigurationManager.GetSection("system.web/httpRuntime") is HttpRuntimeSection httpSection)
                {
                    maxRequestLengthInBytes = httpSection.MaxRequestLength;
                }
            }
            catch (Exception e)
            {
                // A failed section read falls back to 4096 KB.
                WebApiLogger.GetNLogger().Error(e, "Error occurred getting MaxRequestLength from web.config. Using default of 4096 kb.");
                maxRequestLengthInBytes = 4096;
            }
            return maxRequestLengthInBytes;
        }

        private long GetMaxAllowedContentLengthFromWebConfig()
        {
            // Reads Web.config from the application root as raw XML and uses the first
            // requestLimits element found anywhere. Convert.ToInt64 throws on a non-numeric
            // attribute.
            using (StreamReader reader = new StreamReader(HttpRuntime.AppDomainAppPath + "/Web.config"))
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(reader.ReadToEnd());
                if (xmldoc.GetElementsByTagName("requestLimits").Count > 0)
                {
                    XmlNode requestLimits = xmldoc.GetElementsByTagName("requestLimits")[0];
                    XmlAttribute maxAllowedContentLength = requestLimits.Attributes?.Cast<XmlAttribute>().FirstOrDefault(attribute => attribute.Name.Equals("maxAllowedContentLength"));
                    if (maxAllowedContentLength != null)
                    {
                        return Convert.ToInt64(maxAllowedContentLength.Value);
                    }
                }
                else
                {
                    WebApiLogger.GetNLogger().Error($"Unable to get MaxAllowedContentLength from the IISWebconfig, so returning the default value: {DefaultMaxAllowedContentLength}");
                    return DefaultMaxAllowedContentLength;
                }
            }

            return DefaultMaxAllowedContentLength;
        }
    }
}
