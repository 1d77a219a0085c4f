/*
 * Decodes a fixed-size binary computer record into a ComputerInformationStruct, using one of two
 * layouts that are told apart only by total length, 590 or 142 bytes. Each parser returns null for
 * any other length. Otherwise it copies the bytes into unmanaged memory, marshals them onto a
 * packed private layout class, and builds the public object by decoding the text fields, deriving
 * a host name and formatting the version and type. Numeric fields are read in host byte order, as
 * PtrToStructure reads them, with no network-order conversion.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace MeshInterface
{
    public class ComputerInformationParser
    {
        /// <summary>
        /// The version number packs three parts as decimal digit pairs; AgentVersionString below
        /// unpacks them with these constants.
        /// </summary>
        private const int MajorVersionBase = 10000;
        private const int MinorVersionBase = 100;
        private const int VersionDivisor = 100;
        /// <summary>
        /// This is the number of trailing input bytes left out of the copy. Each layout class is
        /// exactly four bytes shorter than the input it accepts (586 of 590, 138 of 142), so only
        /// the leading bytes reach the struct.
        /// </summary>
        private const int GeneralDataOffsetInBytes = 4;
        private const int ComputerInformationStructSizeInBytes = 142;
        private const int ComputerInformationStructWithFqdnSizeInBytes = 590;

        /// <summary>
        /// Pack = 1 removes padding, so the fields sit at byte offsets 0 (type), 2 (build), 4
        /// (version), 8 (512-byte UTF-16 FQDN), 520 (64-byte OS text) and 584 (port).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private sealed class ComputerInformationStruct590Bytes
        {
            #pragma warning disable IDE1006 // Naming Styles
            internal UInt16 AgentTypeField;
            internal UInt16 AgentBuildField;
            internal UInt32 AgentVersionField;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
            internal byte[] FqdnField;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            internal byte[] OsDescriptionField;
            internal UInt16 AgentPortField;
            #pragma warning restore IDE1006 // Naming Styles
        };

        /// <summary>
        /// Has the same eight-byte header as the 590-byte layout, but with a 64-byte UTF-8 name at
        /// offset 8, OS text at offset 72 and the port at offset 136.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private sealed class ComputerInformationStruct142Bytes
        {
            #pragma warning disable IDE1006 // Naming Styles
            internal UInt16 AgentTypeField;
            internal UInt16 AgentBuildField;
            internal UInt32 AgentVersionField;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            internal byte[] NameField;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            internal byte[] OsDescriptionField;
            internal UInt16 AgentPortField;
            #pragma warning restore IDE1006 // Naming Styles
        };

        public static ComputerInformationStruct GetComputerInformationStructFrom590ByteArray(byte[] byteArray)
        {
            // Null or wrong-length input returns null rather than throwing.
            if (byteArray == null || byteArray.Length != ComputerInformationStructWithFqdnSizeInBytes) return null;

            IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(ComputerInformationStructWithFqdnSizeInBytes);
            // Copies 586 bytes, the size of the marshaled layout. The unmanaged block is freed
            // right after marshaling because the returned object holds only managed copies.
            Marshal.Copy(byteArray, 0, ptr, ComputerInformationStructWithFqdnSizeInBytes - GeneralDataOffsetInBytes);
            var computerInformationStruct = Marshal.PtrToStructure<ComputerInformationStruct590Bytes>(ptr);
            Marshal.FreeHGlobal(ptr);

            // The FQDN field is UTF-16. Trimming the NUL padding first and then whitespace leaves
            // the bare name, or an empty string when the field is all padding.
            string fqdn = Encoding.Unicode.GetString(computerInformationStruct.FqdnField).Trim('\0').Trim();
            
            // When the FQDN has no dot, Name is the whole FQDN, and an empty FQDN gives an empty
            // Name. AgentVersionString reads the version as decimal pairs: 20305 gives v2.3.5,
            // because 20305/10000%100 = 2, 20305/100%100 = 3 and 20305%100 = 5.
            return new ComputerInformationStruct
            {
                AgentBuild = computerInformationStruct.AgentBuildField,
                AgentVersion = computerInformationStruct.AgentVersionField,
                AgentPort = computerInformationStruct.AgentPortField,
                AgentType = computerInformationStruct.AgentTypeField,
                Name = fqdn.Split('.').First(), // name is before first ".", ie the hostname
                Fqdn = fqdn,
                OsDesc = Encoding.UTF8.GetString(computerInformationStruct.OsDescriptionField).Trim('\0').Trim(),
                AgentVersionString = $"v{computerInformationStruct.AgentVersionField / (MajorVersionBase) % (MinorVersionBase)}.{computerInformationStruct.AgentVersionField / (VersionDivisor) % (MinorVersionBase)}." + $"{computerInformationStruct.AgentVersionField % (VersionDivisor)}",
                AgentTypeString = AgentTypeInformation.GetAgentTypeName(computerInformationStruct.AgentTypeField)
            };
        }

        /// <summary>
        /// The 142-byte record carries a single UTF-8 name field, which fills both Name and Fqdn
        /// unchanged. All other fields and derived strings follow the 590-byte parser.
        /// </summary>
        public static ComputerInformationStruct GetComputerInformationStructFrom142ByteArray(byte[] byteArray)
        {
            if (byteArray == null || byteArray.Length != ComputerInformationStructSizeInBytes) return null;

            IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(ComputerInformationStructSizeInBytes);
            // Copies 138 bytes, matching the marshaled layout and ignoring the trailing four input
            // bytes.
            Marshal.Copy(byteArray, 0, ptr, ComputerInformationStructSizeInBytes - GeneralDataOffsetInBytes);
            var computerInformationStruct = Marshal.PtrToStructure<ComputerInformationStruct142Bytes>(ptr);
            Marshal.FreeHGlobal(ptr);

            string fqdn = Encoding.UTF8.GetString(computerInformationStruct.NameField).Trim('\0').Trim();

            return new ComputerInformationStruct
            {
                AgentBuild = computerInformationStruct.AgentBuildField,
                AgentVersion = computerInformationStruct.AgentVersionField,
                AgentPort = computerInformationStruct.AgentPortField,
                AgentType = computerInformationStruct.AgentTypeField,
                Name = fqdn,
                Fqdn = fqdn,
                OsDesc = Encoding.UTF8.GetString(computerInformationStruct.OsDescriptionField).Trim('\0').Trim(),
                AgentVersionString = $"v{computerInformationStruct.AgentVersionField / (MajorVersionBase) % (MinorVersionBase)}.{computerInformationStruct.AgentVersionField / (VersionDivisor) % (MinorVersionBase)}." + $"{computerInformationStruct.AgentVersionField % (VersionDivisor)}",
                AgentTypeString = AgentTypeInformation.GetAgentTypeName(computerInformationStruct.AgentTypeField)
            };
        }
    }

    /// <summary>
    /// Both parsers fill this result object, which holds the raw numeric fields next to their
    /// decoded display strings and does no validation of its own.
    /// </summary>
    public class ComputerInformationStruct
    {
        public UInt16 AgentType { get; set; }
        public UInt16 AgentBuild { get; set; }
        public UInt32 AgentVersion { get; set; }
        public UInt16 AgentPort { get; set; }
        public string Name { get; set; }
        public string Fqdn { get; set; }
        public string OsDesc { get; set; }
        public string AgentVersionString { get; set; }
        public string AgentTypeString { get; set; }
    }
}
