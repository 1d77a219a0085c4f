/*
 * Turns WS-Management CIM inventory objects read from the firmware into flat hardware records for
 * the BIOS, the chassis/system, the base board and the processor. Each constructor copies only the
 * properties it needs and checks the matching Exist flag first. When a property is absent it
 * substitutes an empty string, null, zero or an UNKNOWN enum value, and it passes text through
 * Utils.FilterStr. The objects are filled once in their constructors and share no state. Each
 * class also carries its own static AssetType number, 2 to 5 across the four classes.
 */
using System;
using Intel.Manageability.Cim.Typed;

namespace ManageabilityStack
{
    public class AmtHardwareBios
    {
        public uint Characteristics;
        /// <summary>
        /// Stays DateTime.MinValue when the release date is absent or when neither parse below
        /// succeeds; the constructor also uses MinValue to tell whether the first parse worked.
        /// </summary>
        public DateTime ReleaseDate = DateTime.MinValue;
        public string ReleaseDateStr;
        public string Vendor;
        public string Version;
        public AmtHardwareBios(CIM_BIOSElement res)
        {
            Vendor = Utils.FilterStr(res.ManufacturerExist ? res.Manufacturer : string.Empty);
            Version = Utils.FilterStr(res.Version);
            if (res.ReleaseDateExist)
            {
                try
                {
                    CimDateTime releaseDate = res.ReleaseDate;
                    ReleaseDateStr = Utils.FilterStr(releaseDate.StringValue());
                    // The first attempt expects text such as "2015-03-20T00:00:00Z", with T and Z
                    // matched as literal characters. A mismatch is swallowed here so that the
                    // fallback below can still run.
                    try { ReleaseDate = DateTime.ParseExact(ReleaseDateStr, "yyyy-MM-ddTHH:mm:ssZ", null); } catch (Exception) { }
                    if (ReleaseDate == DateTime.MinValue)
                    {
                        // Fallback for month-first text such as "03/20/2015"; with a null provider
                        // the current culture's date separator stands in for '/'. ToLocalTime
                        // treats the Unspecified result as UTC, so the time part shifts by the
                        // local offset. If this parse also fails, the outer catch swallows it:
                        // ReleaseDate stays MinValue while ReleaseDateStr keeps the raw text.
                        ReleaseDate = DateTime.ParseExact(ReleaseDateStr, "MM/dd/yyyy", null).ToLocalTime();
                    }
                }
                catch (Exception) { }
            }
            // Never filled from the CIM object; it is always zero.
            Characteristics = 0;
        }
        public static uint AssetType = 2;
    }
    public class AmtHardwareComputerSystem
    {
        public string Manufacturer;
        public string Product;
        public string SerialNumber;
        public uint StructureVersion;
        public Guid UUID;
        public string Version;
        /// <summary>
        /// A null chassis gives empty strings for all four text fields. The package must not be
        /// null, because its PlatformGUIDExist is read unconditionally.
        /// </summary>
        public AmtHardwareComputerSystem(CIM_Chassis chassis, CIM_ComputerSystemPackage package)
        {
            if (chassis != null)
            {
                Manufacturer = Utils.FilterStr(chassis.ManufacturerExist ? chassis.Manufacturer : string.Empty);
                Product = Utils.FilterStr(chassis.ModelExist ? chassis.Model : string.Empty);
                Version = Utils.FilterStr(chassis.VersionExist ? chassis.Version : string.Empty);
                SerialNumber = Utils.FilterStr(chassis.SerialNumberExist ? chassis.SerialNumber : string.Empty);
            }
            else
            {
                Manufacturer = string.Empty;
                Product = string.Empty;
                Version = string.Empty;
                SerialNumber = string.Empty;
            }
            UUID = Guid.Empty;
            if (package.PlatformGUIDExist)
            {
                // Only a 16-byte result becomes the UUID; anything else keeps Guid.Empty. The
                // Guid(byte[]) constructor reads the first three groups little-endian, so bytes 00
                // 01 02 … 0f print as 03020100-0504-0706-0809-0a0b0c0d0e0f.
                var guid = Utils.HexToBytes(package.PlatformGUID);
                if ((guid != null) && (guid.Length == 16)) { UUID = new Guid(guid); }
            }
        }
        public static uint AssetType = 3;
    }
    public class AmtHardwareBaseBoard
    {
        public string AssetTag;
        public string Manufacturer;
        public string Product;
        public bool Replaceable;
        public bool ReplaceableSpecified;
        public string SerialNumber;
        public string Version;
        public AmtHardwareBaseBoard(CIM_Card card)
        {
            Manufacturer = Utils.FilterStr(card.ManufacturerExist ? card.Manufacturer : string.Empty);
            Product = Utils.FilterStr(card.ModelExist ? card.Model : string.Empty);
            // Unlike the other text fields, Version falls back to null rather than an empty
            // string, both when it is absent and when it is present but empty.
            Version = Utils.FilterStr(card.VersionExist && (!string.IsNullOrEmpty(card.Version)) ? card.Version : null);
            SerialNumber = Utils.FilterStr(card.SerialNumberExist ? card.SerialNumber : string.Empty);
            // Tag is read without any Exist check.
            AssetTag = Utils.FilterStr(card.Tag);
            // An absent CanBeFRUed yields false here. ReplaceableSpecified records whether the
            // value was reported at all, so a consumer can tell a reported false from an unknown
            // value.
            Replaceable = card.CanBeFRUedExist ? card.CanBeFRUed : card.CanBeFRUedExist;
            ReplaceableSpecified = card.CanBeFRUedExist;
        }
        public static uint AssetType = 4;
    }
    public class AmtHardwareProcessor
    {
        /// <summary>
        /// Family numbers from the firmware are cast straight into this enum, so a number not
        /// listed here still converts and simply has no name.
        /// </summary>
        public enum AtmProcessorFamily
        {
            OTHER = 1,
            UNKNOWN = 2,
            I8086 = 3,
            I80286 = 4,
            INTEL_386 = 5,
            INTEL_486 = 6,
            I8087 = 7,
            I80287 = 8,
            I80387 = 9,
            I80487 = 10,
            PENTIUM = 11,
            PENTIUM_PRO = 12,
            PENTIUM_II = 13,
            PENTIUM_MMX_TECHNOLOGY = 14,
            CELERON = 15,
            PENTIUM_II_XEON = 16,
            PENTIUM_III = 17,
            COREM = 44,
            ITANIUM = 130,
            PENTIUM_III_XEON = 176,
            PENTIUM_III_SPEEDSTEP_TECHNOLOGY = 177,
            PENTIUM_4 = 178,
            XEON = 179,
            XEON_MP = 181,
            ITANIUM_2 = 184,
            PENTIUM_M = 185,
            CELERON_D = 186,
            PENTIUM_D = 187,
            PENTIUM_EE = 188,
            CORE_SOLO = 189,
            COREi7 = 198,
            COREi5 = 205,
            COREi3 = 206
        }
        /// <summary>
        /// Members without initializers count up from zero: UNKNOWN is 0, ENABLED is 1 and so on up
        /// to WAITING_TO_BE_ENABLED at 4. Values 5 and 6 have no name, and OTHER is 7.
        /// </summary>
        public enum AtmProcessorStatus
        {
            UNKNOWN,
            ENABLED,
            DISABLED_BY_USER,
            DISABLED_BY_BIOS,
            WAITING_TO_BE_ENABLED,
            OTHER = 7
        }
        /// <summary>
        /// Starts at 1, so UNKNOWN is 2, CENTRAL 3, MATH 4, DSP 5 and VIDEO 6. The constructor
        /// picks these from the Role text, not from a number.
        /// </summary>
        public enum AtmProcessorType
        {
            OTHER = 1,
            UNKNOWN,
            CENTRAL,
            MATH,
            DSP,
            VIDEO
        }

        /// <summary>
        /// Cast directly from the reported upgrade method, so numbers skipped in this list, such as
        /// 11 and 14, still convert but have no name.
        /// </summary>
        public enum AtmProcessorUpgrade
        {
            NotAvailable = 0,
            OTHER = 1,
            UNKNOWN = 2,
            DAUGHTER_BOARD = 3,
            ZIF_SOCKET = 4,
            REPLACEABLE_PIGGYBACK = 5,
            NONE = 6,
            LIF_SOCKET = 7,
            Slot_1 = 8,
            Slot_2 = 9,
            Socket_370 = 10,
            Slot_M = 12,
            Socket_423 = 13,
            Socket_478 = 15,
            Socket_754 = 16, /* 0x00000010 */
            Socket_940 = 17, /* 0x00000011 */
            Socket_939 = 18, /* 0x00000012 */
            Socket_mPGA604 = 19, /* 0x00000013 */
            Socket_LGA771 = 20, /* 0x00000014 */
            Socket_LGA775 = 21, /* 0x00000015 */
            Socket_S1 = 22, /* 0x00000016 */
            Socket_AM2 = 23, /* 0x00000017 */
            Socket_F_1207 = 24, /* 0x00000018 */
            Socket_LGA1366 = 25, /* 0x00000019 */
            Socket_G34 = 26, /* 0x0000001A */
            Socket_AM3 = 27, /* 0x0000001B */
            Socket_C32 = 28, /* 0x0000001C */
            Socket_LGA1156 = 29, /* 0x0000001D */
            Socket_LGA1567 = 30, /* 0x0000001E */
            Socket_PGA988A = 31, /* 0x0000001F */
            Socket_BGA1288 = 32, /* 0x00000020 */
            Socket_rPGA988B = 33, /* 0x00000021 */
            Socket_BGA1023 = 34, /* 0x00000022 */
            Socket_BGA1224 = 35, /* 0x00000023 */
            Socket_BGA1155 = 36, /* 0x00000024 */
            Socket_LGA1356 = 37, /* 0x00000025 */
            Socket_LGA2011 = 38, /* 0x00000026 */
            Socket_FS1 = 39, /* 0x00000027 */
            Socket_FS2 = 40, /* 0x00000028 */
            Socket_FM1 = 41, /* 0x00000029 */
            Socket_FM2 = 42, /* 0x0000002A */
            Socket_LGA2011_3 = 43, /* 0x0000002B */
            Socket_LGA1356_3 = 44, /* 0x0000002C */
            Socket_LGA1150 = 45, /* 0x0000002D */
            Socket_BGA1168 = 46 /* 0x0000002E */
        }

        public static uint AssetType = 5;
        public ushort CurrentSpeed;
        public AtmProcessorFamily Family;
        public ulong ID;
        public string Manufacturer;
        public ushort MaxSocketSpeed;
        public string SocketDesignation;
        public bool SocketPopulated;
        public AtmProcessorStatus Status;
        public AtmProcessorType Type;
        public AtmProcessorUpgrade UpgradeInformation;
        public string Version;
        public AmtHardwareProcessor(CIM_Processor proc, CIM_Chip chip)
        {
            // Absent values become zero, and the two speeds are narrowed to ushort by explicit
            // casts.
            ID = proc.UniqueIDExist ? Convert.ToUInt64(proc.UniqueID) : 0;
            MaxSocketSpeed = proc.MaxClockSpeedExist ? (ushort)proc.MaxClockSpeed : (ushort)0;
            CurrentSpeed = proc.CurrentClockSpeedExist ? (ushort)proc.CurrentClockSpeed : (ushort)0;
            // A missing CPUStatus becomes 0, which is UNKNOWN.
            Status = (AtmProcessorStatus)(proc.CPUStatusExist ? proc.CPUStatus : 0);
            Type = AtmProcessorType.UNKNOWN;
            // Role is matched case-insensitively against five words, and any other text leaves
            // Type at UNKNOWN. For example, "Central" gives CENTRAL, while "gpu" stays UNKNOWN.
            if (proc.RoleExist)
            {
                if (string.Compare(proc.Role, "central", true) == 0) { Type = AtmProcessorType.CENTRAL; }
                else if (string.Compare(proc.Role, "dsp", true) == 0) { Type = AtmProcessorType.DSP; }
                else if (string.Compare(proc.Role, "math", true) == 0) { Type = AtmProcessorType.MATH; }
                else if (string.Compare(proc.Role, "other", true) == 0) { Type = AtmProcessorType.OTHER; }
                else if (string.Compare(proc.Role, "video", true) == 0) { Type = AtmProcessorType.VIDEO; }
            }
            // The fallback 2 is UNKNOWN in both this enum and the upgrade enum below; it is used
            // when the property is absent.
            Family = (AtmProcessorFamily)(proc.FamilyExist ? proc.Family : 2);
            UpgradeInformation = (AtmProcessorUpgrade)(proc.UpgradeMethodExist ? proc.UpgradeMethod : 2);
            // Set this way whatever the processor reports.
            SocketPopulated = true;
            SocketDesignation = null;
            // Without a chip, Manufacturer and Version keep their default null.
            if (chip != null)
            {
                Manufacturer = Utils.FilterStr(chip.ManufacturerExist ? chip.Manufacturer : null);
                Version = Utils.FilterStr(chip.VersionExist ? chip.Version : null);
            }
        }
    }
}
