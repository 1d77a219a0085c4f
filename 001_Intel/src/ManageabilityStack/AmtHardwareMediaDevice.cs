/*
 * Builds a readable description of one storage device from a CIM media access device and its
 * physical package. The constructor does all the work. It copies the model and serial number
 * through Utils.FilterStr and takes up to three capability words. It keeps MaxMediaSize as given
 * when it is 100000000000 or more and multiplies smaller values by 1000. It then turns each
 * capability word into a comma-separated list of feature names by testing its bits against the
 * matching name table.
 */
using Intel.Manageability.Cim.Typed;

namespace ManageabilityStack
{
    /// <summary>
    /// Amt HW Info Media Device
    /// </summary>
    public class AmtHardwareMediaDevice
    {
        /// <summary>
        /// Raw capability bit masks; bit n (value 2^n) of Capabilities1, 2 or 3 selects entry n of
        /// MediaCapabilitiesByte1, 2 or 3, and a word the device does not report stays 0.
        /// </summary>
        public ushort Capabilities1;
        public ushort Capabilities2;
        public ushort Capabilities3;
        public string CapabilitiesStr1;
        public string CapabilitiesStr2;
        public string CapabilitiesStr3;
        public ulong MaxMediaSize;
        public string ModelNumber;
        public string SerialNumber;
        /// <summary>
        /// Sixteen names, one for each bit of a ushort, indexed by bit position; a bit whose entry
        /// is empty adds no text.
        /// </summary>
        readonly string[] MediaCapabilitiesByte1 = new string[]
        {
            "SMART feature set",
            "Security Mode feature set",
            "Removable Media feature set",
            "mandatory Power Management feature set",
            "write cache",
            "look-ahead",
            "release interrupt",
            "SERVICE interrupt",
            "DEVICE RESET command",
            "Host Protected Area feature set",
            "WRITE BUFFER command",
            "READ BUFFER command",
            "NOP command",
            "",
            "",
            ""
        };
        readonly string[] MediaCapabilitiesByte2 = new string[]
        {
            "DOWNLOAD MICROCODE command",
            "READ/WRITE DMA QUEUED",
            "CFA feature set",
            "Advanced Power Management feature set",
            "Removable Media Status Notification feature set",
            "Power-Up In Standby feature set",
            "SET FEATURES subcommand required to spin-up after power-up",
            "SET MAX security extension",
            "Automatic Acoustic Management feature set",
            "48-bit Address feature set",
            "Device Configuration Overlay feature set",
            "mandatory FLUSH CACHE command",
            "FLUSH CACHE EXT command",
            "",
            "",
            ""
        };
        readonly string[] MediaCapabilitiesByte3 = new string[]
        {
            "SMART error logging",
            "SMART self-test",
            "Media serial number",
            "Media Card Pass Through Command feature set",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            ""
        };

        /// <summary>
        /// Constructor
        /// </summary>
        public AmtHardwareMediaDevice(CIM_MediaAccessDevice media, CIM_PhysicalPackage package)
        {
            //Sample model: "ST3120023AS"
            ModelNumber = Utils.FilterStr(package.Model);
            //Sample serial: "3ML0KZKF"
            SerialNumber = Utils.FilterStr(package.SerialNumber);
            //Sample capabilities: { 15, 20531, 16384 }
            if (media.CapabilitiesExist)
            {
                // Each length check keeps a short Capabilities array from being indexed out of
                // range; for example, a two-element array leaves Capabilities3 at 0, so
                // CapabilitiesStr3 ends up empty.
                if (media.Capabilities.Length > 0)
                    Capabilities1 = media.Capabilities[0];
                if (media.Capabilities.Length > 1)
                    Capabilities2 = media.Capabilities[1];
                if (media.Capabilities.Length > 2)
                    Capabilities3 = media.Capabilities[2];
            }
            // For example, 120000000 becomes 120000000000, while 200000000000 is kept unchanged;
            // the largest value that gets scaled is below 10^14, so the multiplication cannot
            // overflow a ulong.
            if (media.MaxMediaSize < 100000000000)
            {
                MaxMediaSize = media.MaxMediaSize * 1000;
            }
            else
            {
                MaxMediaSize = media.MaxMediaSize;
            }

            // Parse the first capabilities byte, and build a string with the
            // features that are supported by this hard drive.
            CapabilitiesStr1 = "";
            // j stays equal to 2^i, and the loop exits after testing j = 32768, the first power
            // above 30000, so i runs from 0 to 15 and matches the sixteen table entries; for the
            // sample word 15, bits 0 to 3 give "SMART feature set, Security Mode feature set,
            // Removable Media feature set, mandatory Power Management feature set".
            for (int i = 0, j = 1; ; i++, j *= 2)
            {
                if ((Capabilities1 & j) != 0)
                {
                    // A separator is added only between two non-empty names, so set bits with
                    // empty table entries never leave a stray comma.
                    if ((CapabilitiesStr1.Length != 0) && (MediaCapabilitiesByte1[i].Length != 0))
                    {
                        CapabilitiesStr1 += ", ";
                    }
                    CapabilitiesStr1 += MediaCapabilitiesByte1[i];
                }
                if (j > 30000)
                {
                    break;
                }
            }

            // Parse the second capabilities byte, and build a string with the
            // features that are supported by this hard drive.
            CapabilitiesStr2 = "";
            // For the sample word 20531 (bits 0, 1, 4, 5, 12 and 14), this yields DOWNLOAD
            // MICROCODE, READ/WRITE DMA QUEUED, the two notification/standby feature sets and
            // FLUSH CACHE EXT, with bit 14 adding nothing.
            for (int i = 0, j = 1; ; i++, j *= 2)
            {
                if ((Capabilities2 & j) != 0)
                {
                    if ((CapabilitiesStr2.Length != 0) && (MediaCapabilitiesByte2[i].Length != 0))
                    {
                        CapabilitiesStr2 += ", ";
                    }
                    CapabilitiesStr2 += MediaCapabilitiesByte2[i];
                }
                if (j > 30000)
                {
                    break;
                }
            }


            // Parse the third capabilities byte, and build a string with the
            // features that are supported by this hard drive.
            CapabilitiesStr3 = "";
            // For the sample word 16384 only bit 14 is set, and its entry is empty, so
            // CapabilitiesStr3 stays "".
            for (int i = 0, j = 1; ; i++, j *= 2)
            {
                if ((Capabilities3 & j) != 0)
                {
                    if ((CapabilitiesStr3.Length != 0) && (MediaCapabilitiesByte3[i].Length != 0))
                    {
                        CapabilitiesStr3 += ", ";
                    }
                    CapabilitiesStr3 += MediaCapabilitiesByte3[i];
                }
                if (j > 30000)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Public static and writable, so it is shared by all instances; the constructor does not
        /// set it.
        /// </summary>
        public static uint AssetType = 8;
    }
}
