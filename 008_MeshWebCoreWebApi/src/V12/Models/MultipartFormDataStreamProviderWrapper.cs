using MeshWebCore.WebApi.V12.Models.Repositories;
using System;
using System.Collections.ObjectModel;
using System.Net.Http;

namespace MeshWebCore.WebApi.V12.Models
{
    /// <summary>
    /// Hands the form fields and stored files of a read multipart request to the V12 upload code.
    /// </summary>
    public class MultipartFormDataStreamProviderWrapper : IMultipartFormDataStreamProviderWrapper
    {
        private readonly MultipartFormDataStreamProvider streamProvider;

        /// <summary>
        /// A null provider is rejected at construction with ArgumentException, so the getters can
        /// assume it is set.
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
        /// Each get builds a new collection from the provider's files. The client's file name comes
        /// without the quotes of its Content-Disposition header.
        /// </summary>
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
