using System;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels
{
    /*The TLV structure is a structure of VendorId + ParameterType*/
    public class ParameterTlv
    {
        // Predefined vendor Id
        public const UInt16 IntelVendorId = 0x8086;

        public ParameterTypeIds ParameterTypeId { get; set; }
        /// <summary>
        /// VendorId does not default to IntelVendorId; a new instance holds 0 until it is set.
        /// </summary>
        public UInt16 VendorId { get; set; }

        /// <summary>
        /// Values repeat across categories: PlatformOptions and OcrEfiNetworkDevicePath are both 1,
        /// and SsdMasterPassword and OcrHttpsCertSyncRootCa are both 0x14. ToString or Enum.GetName
        /// may therefore return either name for such a value, and only the category tells them
        /// apart.
        /// </summary>
        public enum ParameterTypeIds : UInt16
        {
            // Platform Options Category Parameters, TLVs for SIC boot options
            PlatformOptions = 1,
            // Device Encryption or Sanitize Category Parameters, TLV types identifying what is being substituted.
            PyritePsid = 0x0A,
            SsdMasterPassword = 0x14,
            // Child Category Boot Options, TLVs for SIC boot options
            OcrEfiNetworkDevicePath = 1,
            OcrEfiFileDevicePath = 2,
            OcrEfiDevicePathLen = 3,
            OcrHttpsCertSyncRootCa = 0x14,
            OcrHttpsRequestTimeout = 0x1E,
        }
    }
}
