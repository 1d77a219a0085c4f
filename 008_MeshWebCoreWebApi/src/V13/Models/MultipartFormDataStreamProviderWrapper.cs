using MeshWebCore.WebApi.V13.Models.Repositories;
using System;
using System.Collections.ObjectModel;
using System.Net.Http;

namespace MeshWebCore.WebApi.V13.Models
{
    /// <summary>
    /// The V13 API's view of a parsed multipart upload: the form fields, and one wrapper per file
    /// the provider stored.
    /// </summary>
    public class MultipartFormDataStreamProviderWrapper : IMultipartFormDataStreamProviderWrapper
    {
        private readonly MultipartFormDataStreamProvider streamProvider;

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

        public Collection<IMultipartFileDataWrapper> FileDataWrapper
        {
            get
            {
                Collection<IMultipartFileDataWrapper> multipartFileDataWrappers = new Collection<IMultipartFileDataWrapper>();
                foreach (MultipartFileData multipartFileData in streamProvider.FileData)
                {
                    var fileName = multipartFileData.Headers.ContentDisposition.FileName.Trim(new Char[] { '"' });
                    multipartFileDataWrappers.Add(new MultipartFileDataWrapper(fileName, multipartFileData.LocalFileName));
                }
                return multipartFileDataWrappers;
            }
        }
    }
}
