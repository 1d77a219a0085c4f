/*
 * Adapts an ASP.NET MultipartFormDataStreamProvider to the wrapper interfaces. Form fields pass
 * through directly, while each uploaded file becomes a small object holding the client's file name
 * and the local file the provider saved.
 */
using MeshWebCore.WebApi.Models.Repositories;
using System;
using System.Collections.ObjectModel;
using System.Net.Http;

namespace MeshWebCore.WebApi.Models
{
    public class MultipartFormDataStreamProviderWrapper : IMultipartFormDataStreamProviderWrapper
    {
        private readonly MultipartFormDataStreamProvider streamProvider;
        /// <summary>
        /// A null provider is rejected with ArgumentException, so later property reads can rely on
        /// it.
        /// </summary>
        public MultipartFormDataStreamProviderWrapper(MultipartFormDataStreamProvider streamProvider)
        {
            if (streamProvider == null)
            {
                throw new ArgumentException("MultipartFormDataStreamProvider is null");
            }
            this.streamProvider = streamProvider;
        }
        public System.Collections.Specialized.NameValueCollection FormData
        {
            get
            {
                return streamProvider.FormData;
            }
        }
        /// <summary>
        /// Builds a fresh collection on every read, so changes to a returned collection are not
        /// kept.
        /// </summary>
        public Collection<IMultipartFileDataWrapper> FileDataWrapper
        {
            get
            {
                Collection<IMultipartFileDataWrapper> multipartFileDataWrappers = new Collection<IMultipartFileDataWrapper>();
                foreach (MultipartFileData multipartFileData in streamProvider.FileData)
                {
                    // The Content-Disposition file name often arrives quoted; Trim strips only
                    // leading and trailing double quotes, so a quoted report.zip becomes
                    // report.zip.
                    var fileName = multipartFileData.Headers.ContentDisposition.FileName.Trim(new Char[] { '"' });
                    var localFileName = multipartFileData.LocalFileName;
                    multipartFileDataWrappers.Add(new MultipartFileDataWrapper(fileName, localFileName));
                }
                return multipartFileDataWrappers;

            }
        }
    }

    public class MultipartFileDataWrapper : IMultipartFileDataWrapper
    {
        private string fileName;
        private string localFileName;
        public MultipartFileDataWrapper(string fileName, string localFileName)
        {
            this.fileName = fileName;
            this.localFileName = localFileName;
        }

        public string FileName { get { return fileName; } }

        public string LocalFileName { get { return localFileName; } }

    }
}
