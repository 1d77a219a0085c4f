using System;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels
{
    /// <summary>
    /// Hardware information of EMA managed client
    /// </summary>
    public class EndpointAmtHardwareInfo
    {
        /// <summary>
        /// Single-instance parts are objects and are null when unset. PlatformInfo.SystemId is a
        /// Guid, so an unset one is Guid.Empty rather than null.
        /// </summary>
        public PlatformInfo AmtPlatformInfo { get; set; }
        public BaseBoardInfo AmtBaseBoardInfo { get; set; }
        public BiosInfo AmtBiosInfo { get; set; }
        /// <summary>
        /// Repeated hardware is held in arrays with one element per processor, memory module or
        /// drive. An array may be null or empty, so iterate defensively.
        /// </summary>
        public ProcessorInfo[] AmtProcessorInfo { get; set; }
        public MemoryModuleInfo[] AmtMemoryModuleInfo { get; set; }
        /// <summary>
        /// StorageMediaInfo.MaxMediaSize is in bytes and 64-bit. A 1 TB drive reports about
        /// 1,000,000,000,000, far beyond the 4,294,967,295 a uint could hold.
        /// </summary>
        public StorageMediaInfo[] AmtStorageMediaInfo { get; set; }
    }
    /// <summary>
    /// Information on platform such as model name, VProId, serial number
    /// etc.
    /// </summary>
    public class PlatformInfo
    {
        /// <summary>
        /// The manufacturer’s model name of the computer platform.
        /// </summary>
        public string ComputerModel { get; set; }
        /// <summary>
        /// Name of the manufacturer of the computer containing the
        /// management engine
        /// </summary>
        public string ManufacturerName { get; set; }
        /// <summary>
        /// Manufacturer’s serial number of the computer platform
        /// containing the management engine. May be empty, if the firmware
        /// cannot access this information, for example due to ACPI
        /// restrictions.
        /// </summary>
        public string SerialNumber { get; set; }
        /// <summary>
        /// Manufacturer’s hardware version number for the computer
        /// containing the management engine. May be empty, if the firmware
        /// cannot access this information, for example due to ACPI
        /// restrictions.
        /// </summary>
        public string VersionNumber { get; set; }
        /// <summary>
        /// System’s universally unique identifier (UUID). This is also known
        /// as VProId. It should be unique per machine on purpose.
        /// </summary>
        public Guid SystemId { get; set; }
    }
    /// <summary>
    /// IsReplaceable defaults to false, so an unfilled instance reads as an on-board baseboard.
    /// </summary>
    public class BaseBoardInfo
    {
        /// <summary>
        /// Name of the manufacturer of the computer containing the
        /// management engine
        /// </summary>
        public string ManufacturerName { get; set; }
        /// <summary>
        /// Manufacturer’s product name for the baseboard containing the
        /// management engine
        /// </summary>
        public string ProductName { get; set; }
        /// <summary>
        /// Manufacturer’s product version name for the baseboard containing
        /// the management engine
        /// </summary>
        public string VersionNumber { get; set; }
        /// <summary>
        /// Manufacturer’s serial number of the baseboard containing the
        /// management engine
        /// </summary>
        public string SerialNumber { get; set; }
        /// <summary>
        /// Manufacturer’s text string that may be used for identifying the
        /// baseboard
        /// </summary>
        public string AssetTag { get; set; }
        /// <summary>
        /// Flag indicates if the baseboard can be replaced (not on-board).
        /// </summary>
        public bool IsReplaceable { get; set; }
    }
    /// <summary>
    /// ReleaseDate stays a string in fixed-width YYYY/MM/DD form, so plain ordinal comparison
    /// orders dates correctly. Parse it with exactly that pattern when a DateTime is needed.
    /// </summary>
    public class BiosInfo
    {
        /// <summary>
        /// Name of the manufacturer of the BIOS firmware of the computer
        /// containing the management engine
        /// </summary>
        public string ManufacturerName { get; set; }
        /// <summary>
        /// Version of the BIOS firmware of the computer containing the
        /// management engine
        /// </summary>
        public string VersionNumber { get; set; }
        /// <summary>
        /// Release date of the BIOS firmware of the computer containing the
        /// management engine.
        /// Date format: YYYY/MM/DD
        /// </summary>
        public string ReleaseDate { get; set; }
    }
    /// <summary>
    /// MaxClockSpeedInGHz is a double in GHz, e.g. 4.7 for a 4700 MHz part. Status is free text,
    /// not an enum, so compare it as a string.
    /// </summary>
    public class ProcessorInfo
    {
        /// <summary>
        /// Name of the manufacturer of the first active processor in the
        /// computer platform that hosts the management engine
        /// </summary>
        public string ManufacturerName { get; set; }
        /// <summary>
        /// Version of the first active processor in the computer platform
        /// that hosts the management engine
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Maximum processor clock speed in GHz
        /// </summary>
        public double MaxClockSpeedInGHz { get; set; }
        /// <summary>
        /// The processor status indicates whether the processor is enabled
        /// and can be initialized by the BIOS.
        /// </summary>
        public string Status { get; set; }
    }
    /// <summary>
    /// Information on memory module such as serial number, size, Part Number,
    /// Module Reference Designator etc.
    /// </summary>
    public class MemoryModuleInfo
    {
        /// <summary>
        /// Module Reference Designator (string)
        /// </summary>
        public string BankLabel { get; set; }
        /// <summary>
        /// Module Manufacturer (string)
        /// </summary>
        public string ManufacturerName { get; set; }
        /// <summary>
        /// Serial Number (string)
        /// </summary>
        public string SerialNumber { get; set; }
        /// <summary>
        /// Module Size (uint64)
        /// </summary>
        public ulong Size { get; set; }
        /// <summary>
        /// Manufacturer Defined Form Factor of the module
        /// </summary>
        public string FormFactor { get; set; }
        /// <summary>
        /// Manufacturer Defined Type of the module
        /// </summary>
        public string MemoryType { get; set; }
        /// <summary>
        /// Module Asset Tag (string)
        /// </summary>
        public string AssetTag { get; set; }
        /// <summary>
        /// Module Manufacturer Part Number (string)
        /// </summary>
        public string PartNumber { get; set; }
    }
    /// <summary>
    /// Information on storage media such as model name, serial number, Capacity
    /// in MB, etc.
    /// </summary>
    public class StorageMediaInfo
    {
        /// <summary>
        /// Model
        /// </summary>
        public string Model { get; set; }
        /// <summary>
        /// Serial Number
        /// </summary>
        public string SerialNumber { get; set; }
        /// <summary>
        /// Maximum Capacity of medium in Bytes.
        /// Refer Section 7.3.5. CIM_MediaAccessDevice of Architecture Overview
        /// (1.4.doc) for explaination on field ‘MaxMediaSize’
        /// </summary>
        public ulong MaxMediaSize { get; set; }
    }
}
