/*
 * Converts one CIM physical memory record into a flat description of a memory module. The
 * constructor copies the bank label, turns the capacity from bytes into KByte and casts the
 * numeric form factor, type and operational status codes onto the nested enums. Text fields go
 * through Utils.FilterStr, and an empty string is used when an optional field is absent. Type
 * detail bits would be decoded into names through MemoryTypeDetail, but TypeDetail is set to 0
 * here, so TypeDetailStr stays empty.
 */
using Intel.Manageability.Cim.Typed;
using System.Collections;

namespace ManageabilityStack
{
    /// <summary>
    /// Amt HW Info Memory Asset Module
    /// </summary>
    public class AmtHardwareMemoryModule
    {
        public string AssetTag;
        public string BankLabel;
        /// <summary>
        /// Set by a plain cast, so a code without a named member is kept as its number, and
        /// ToString shows that number.
        /// </summary>
        public AmtMemoryFormFactor FormFactor;
        public string Manufacturer;
        public string PartNumber;
        public string SerialNumber;
        /// <summary>
        /// Size in KByte;
        /// </summary>
        public ulong Size;
        public uint Speed;
        /// <summary>
        /// Stays null, not an empty array, when the record has no OperationalStatus.
        /// </summary>
        public AmtMemoryStatus[] Status;
        public AmtMemoryType Type;
        public ushort TypeDetail;
        public string TypeDetailStr;

        /// <summary>
        /// Constructor
        /// </summary>
        public AmtHardwareMemoryModule(CIM_PhysicalMemory memory)
        {
            //Sample bank label: "BANK 1"
            BankLabel = memory.BankLabel;
            //Sample size: 4294967296 byte
            Size = memory.Capacity / 1024;
            // These casts do not validate; for example, a MemoryType of 27 has no AmtMemoryType
            // name but is still stored.
            FormFactor = (AmtMemoryFormFactor)memory.FormFactor;
            Type = (AmtMemoryType)memory.MemoryType;
            // This information is not available through WSMAN
            TypeDetail = 0;
            Speed = memory.Speed;
            // Each optional field is checked with its Exist flag first, so a missing value becomes
            // an empty string before filtering.
            Manufacturer = Utils.FilterStr(memory.ManufacturerExist ? memory.Manufacturer : string.Empty);
            SerialNumber = Utils.FilterStr(memory.SerialNumberExist ? memory.SerialNumber : string.Empty);
            //Sample asset tag: "Physical Memory Asset Tag", "Physical Memory 0"
            AssetTag = Utils.FilterStr(memory.Tag);
            PartNumber = Utils.FilterStr(memory.PartNumberExist ? memory.PartNumber : string.Empty);

            TypeDetailStr = "";
            // i doubles from 1 and the loop exits after testing 32768, covering all sixteen bits
            // of TypeDetail; a set bit with no MemoryTypeDetail member would appear as its number.
            for (int i = 1; ; i *= 2)
            {
                if ((TypeDetail & i) != 0)
                {
                    MemoryTypeDetail type = (MemoryTypeDetail)i;
                    // The separator goes in only after the first name, so for example 0x0082 would
                    // give "Other, Synchronous".
                    if (TypeDetailStr.Length != 0)
                    {
                        TypeDetailStr += ", ";
                    }
                    TypeDetailStr += type.ToString();
                }
                if (i > 30000)
                {
                    break;
                }
            }

            // get the status of the memory.
            ArrayList alMemStatus = new ArrayList();
            // Status is assigned only inside this branch, which is why it stays null when the
            // status list is absent.
            if (memory.OperationalStatusExist)
            {
                foreach (ushort status in memory.OperationalStatus)
                {
                    alMemStatus.Add((AmtMemoryStatus)status);
                }
                // Builds a typed array in the source order; for example, OperationalStatus { 2 }
                // gives Status { OK }.
                Status = (AmtMemoryStatus[])alMemStatus.ToArray(typeof(AmtMemoryStatus));
            }
        }

        #region AmtMemoryFormFactor enum
        /// <summary>
        /// Numbering starts at 1 and continues by one, so DIMM is 9, SODIMM 13 and SRIMM 14; 0 has
        /// no name.
        /// </summary>
        public enum AmtMemoryFormFactor
        {
            OTHER = 1,
            UNKNOWN,
            SIMM,
            SIP,
            CHIP,
            DIP,
            ZIP,
            PROPRIETARY,
            DIMM,
            TSOP,
            ROW_OF_CHIPS,
            RIMM,
            SODIMM,
            SRIMM
        }
        #endregion

        #region AmtMemoryStatus enum
        /// <summary>
        /// The explicit values run 0 to 18 without gaps, so any status from 19 up is stored
        /// unnamed.
        /// </summary>
        public enum AmtMemoryStatus
        {
            UNKNOWN = 0,
            OTHER = 1,
            OK = 2,
            DEGRADED = 3,
            STRESSED = 4,
            PREDICTIVE_FAILURE = 5,
            ERROR = 6,
            NONRECOVERABLE_ERROR = 7,
            STARTING = 8,
            STOPPING = 9,
            STOPPED = 10,
            IN_SERVICE = 11,
            NO_CONTACT = 12,
            LOST_COMMUNICATION = 13,
            ABORTED = 14,
            DORMANT = 15,
            SUPPORTING_ENTITY_IN_ERROR = 16,
            COMPLETED = 17,
            POWER_MODE = 18,
        }
        #endregion

        #region AmtMemoryType enum
        /// <summary>
        /// Implicit members continue from CacheDRAM = 4, giving EDO = 5 through FBD2 = 25. DDR4 and
        /// LPDDR3 are set explicitly to 26 and 29, so 27 and 28 have no name.
        /// </summary>
        public enum AmtMemoryType
        {
            UNKNOWN = 0,
            OTHER = 1,
            DRAM = 2,
            SynchronousDRAM = 3,
            CacheDRAM = 4,
            EDO,
            EDRAM,
            VRAM,
            SRAM,
            RAM,
            ROM,
            FLASH,
            EEPROM,
            FEPROM,
            EPROM,
            CDRAM,
            ThreeDRAM,
            SDRAM,
            SGRAM,
            RDRAM,
            DDR,
            DDR2,
            BRAM,
            FBDIMM,
            DDR3,
            FBD2,
            DDR4 = 26,
            LPDDR3 = 29
        }
        #endregion

        #region MemoryTypeDetail enum
        /// <summary>
        /// Private single-bit flags from 0x0002 to 0x1000; bit 0x0001 and bits above 0x1000 have no
        /// name.
        /// </summary>
        enum MemoryTypeDetail
        {
            Other = 0x0002,
            Unknown = 0x0004,
            FastPaged = 0x0008,
            StaticColumn = 0x0010,
            PseudoStatic = 0x0020,
            RAMBUS = 0x0040,
            Synchronous = 0x0080,
            CMOS = 0x0100,
            EDO = 0x0200,
            WindowDRAM = 0x0400,
            CacheDRAM = 0x0800,
            NonVolatile = 0x1000
        };
        #endregion

        /// <summary>
        /// Public static and writable, shared by all instances, and not used by the constructor.
        /// </summary>
        public static uint AssetType = 6;
    }
}
