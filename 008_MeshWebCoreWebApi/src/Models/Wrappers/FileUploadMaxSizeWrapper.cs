/*
 * Works out the largest file upload, in bytes, that both ASP.NET and IIS will accept. It takes the
 * smaller of the httpRuntime maxRequestLength setting and the maxAllowedContentLength attribute of
 * requestLimits, both read from Web.config.
 */
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models.Repositories;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Xml;
using FileTypes = MeshWebCore.WebApi.Models.Repositories.FileUploadsRepository.FileTypes;

namespace MeshWebCore.WebApi.Models.Wrappers
{
	internal class FileUploadMaxSizeWrapper : IFileUploadMaxSizeWrapper
	{
		private const long BufferForRequest = 1024L;
		private const long DefaultMaxAllowedContentLength = 30000000L;

		public long GetMaxSizeForFileUpload(FileTypes fileType)
		{
			// maxRequestLength is in kilobytes, so multiplying by 1024 gives bytes, and 1024 bytes
			// are also held back from the IIS limit. With 4096 KB and the 30000000 default this
			// compares 4194304 against 29998976 and returns 4194304.
			var maxRequestLength = GetMaxRequestLengthFromWebConfig() * BufferForRequest;
			var maxAllowedContentLength = GetMaxAllowedContentLengthFromWebConfig() - BufferForRequest;

			// This keeps the IIS figure at 1 or more when its configured limit is 1024 bytes or
			// less.
			maxAllowedContentLength = Math.Max(1, maxAllowedContentLength);

			return maxRequestLength < maxAllowedContentLength ? maxRequestLength : maxAllowedContentLength;
		}

		private long GetMaxRequestLengthFromWebConfig()
		{
			long maxRequestLength = 0;
			try
			{
				var section = ConfigurationManager.GetSection(@"system.web/httpRuntime") as HttpRuntimeSection;

				// If the section is missing, the result stays 0, which makes the overall limit 0.
				if (section != null)
				{
					maxRequestLength = section.MaxRequestLength;
				}
			}
			catch (Exception e)
			{
				WebApiLogger.GetNLogger().Error(e, $@"Error occurred getting MaxRequestLength from web.config. Using default of 4096 kb.");
				maxRequestLength = 4096;
			}

			return maxRequestLength;
		}

		private long GetMaxAllowedContentLengthFromWebConfig()
		{
			// The file is parsed as raw XML from the application root. A missing file or a
			// non-numeric attribute throws to the caller, and an element without the attribute
			// falls through to the default without logging.
			using (var sr = new StreamReader(HttpRuntime.AppDomainAppPath + "/Web.config"))
			{
				var xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(sr.ReadToEnd());

				if (xmlDoc.GetElementsByTagName(@"requestLimits").Count > 0)
				{
					var maxAllowedContentLengthAttribute = xmlDoc.GetElementsByTagName(@"requestLimits")[0].Attributes?.Cast<XmlAttribute>()
						.FirstOrDefault(attribute => attribute.Name.Equals(@"maxAllowedContentLength"));

					if (maxAllowedContentLengthAttribute != null)
					{
						return Convert.ToInt64(maxAllowedContentLengthAttribute.Value);
					}
				}
				else
				{
					WebApiLogger.GetNLogger().Error($@"Unable to get MaxAllowedContentLength from the IISWebconfig, so returning the default value: {DefaultMaxAllowedContentLength}");
					return DefaultMaxAllowedContentLength;
				}
			}

			return DefaultMaxAllowedContentLength;
		}
	}
}
