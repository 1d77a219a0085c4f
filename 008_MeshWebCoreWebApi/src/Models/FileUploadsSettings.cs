/*
 * Reports upload limits and storage figures in bytes, plus how many days a resumable upload stays
 * valid.
 */
using System.Web;

namespace MeshWebCore.WebApi.Models
{
    public class FileUploadsSettings
    {
        //Dependent on Web.Config requestLength value
        public long MaxBytesPerUploadRequest { get; set; }
        public long MaxStorageCapacityInBytes { get; set; }
        public long RemainingStorageCapacityInBytes { get; set; }
        public int ResumableUploadValidityPeriodInDays { get; set; }

    }
}
