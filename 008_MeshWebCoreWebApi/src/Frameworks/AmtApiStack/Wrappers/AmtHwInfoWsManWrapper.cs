/*
 * Reads an endpoint's hardware inventory (platform, base board, BIOS, processors, memory modules
 * and storage media) through a WS-Man client supplied by the caller. Single-instance items are
 * fetched with typed CIM objects and Get. Multi-instance items are enumerated, and processors and
 * media devices are each joined with a related physical element by walking a CIM_Realizes
 * association. The raw CIM objects are wrapped in the AmtHardware classes, whose values are then
 * mapped onto the plain data model classes returned to callers. The class keeps no state besides
 * the role constant, so its methods can be called in any order.
 */
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.Utils;
using Intel.Manageability.WSManagement;
using ManageabilityStack;
using System;
using System.Collections.ObjectModel;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers
{
    public class AmtHwInfoWsManWrapper : IAmtHwInfoWsManWrapper
    {
        /// <summary>
        /// Role determines the point of view of resource closer to the subject of the association
        /// For example, a relationship between a chip and computer system is composition, 
        /// and we are traveling through association of the role with the chip name "PartComponent"
        /// since we are interested in the resource at the other end of the “PartComponent” chain.
        /// </summary>
        private const string _role = "Dependent";

        /// <summary>
        /// Both the chassis and the computer system package are fetched before the combined
        /// platform wrapper is built from them, and the system id is taken from that wrapper's
        /// UUID.
        /// </summary>
        public PlatformInfo GetEndpointPlatformInfo(IWSManClient wsManClient)
        {
            var cimChassis = new CIM_Chassis(wsManClient);
            // Get performs the WS-Man request, and the wrapper built below reads the values it
            // filled in.
            cimChassis.Get();

            var cimComputerSystemPackage = new CIM_ComputerSystemPackage(wsManClient);
            cimComputerSystemPackage.Get();
            var platformInfo = new AmtHardwareComputerSystem(cimChassis, cimComputerSystemPackage);

            // translating to independent(from core code) model classes
            return new PlatformInfo
            {
                ComputerModel = platformInfo.Product,
                ManufacturerName = platformInfo.Manufacturer,
                SerialNumber = platformInfo.SerialNumber,
                SystemId = platformInfo.UUID,
                VersionNumber = platformInfo.Version
            };
        }

        /// <summary>
        /// Reads a single CIM_Card and maps its manufacturer, product, version, serial number,
        /// asset tag and replaceable flag.
        /// </summary>
        public BaseBoardInfo GetEndpointBaseBoardInfo(IWSManClient wsManClient)
        {
            var cimCard = new CIM_Card(wsManClient);
            cimCard.Get();
            var baseBoardInfo = new AmtHardwareBaseBoard(cimCard);

            // translating to independent(from core code) model classes
            return new BaseBoardInfo
            {
                ManufacturerName = baseBoardInfo.Manufacturer,
                ProductName = baseBoardInfo.Product,
                VersionNumber = baseBoardInfo.Version,
                SerialNumber = baseBoardInfo.SerialNumber,
                AssetTag = baseBoardInfo.AssetTag,
                IsReplaceable = baseBoardInfo.Replaceable
            };
        }

        /// <summary>
        /// The release date is taken in the wrapper's string form, not as a date value.
        /// </summary>
        public BiosInfo GetEndpointBiosInfo(IWSManClient wsManClient)
        {
            var cimBiosElement = new CIM_BIOSElement(wsManClient);
            cimBiosElement.Get();
            var biosInfo = new AmtHardwareBios(cimBiosElement);

            // translating to independent(from core code) model classes
            return new BiosInfo
            {
                ManufacturerName = biosInfo.Vendor,
                ReleaseDate = biosInfo.ReleaseDateStr,
                VersionNumber = biosInfo.Version
            };
        }

        /// <summary>
        /// Works in two passes. The first pairs each enumerated processor with its chip, and the
        /// second maps each pair to a ProcessorInfo. The result therefore has one entry per
        /// enumerated processor and is empty when none are found.
        /// </summary>
        public ProcessorInfo[] GetEndpointProcessorInfo(IWSManClient wsManClient)
        {
            Collection<CIM_Processor> cimProcessorsCollection = CIM_Processor.Enumerate(wsManClient);

            int processorCount = cimProcessorsCollection.Count;
            AmtHardwareProcessor[] processorsArray = new AmtHardwareProcessor[processorCount];

            for (int i = 0; i < processorCount; i++)
            {
                // informing what relationship to travel
                CIM_Chip cimChip = (CIM_Chip) AssociationTraversalTypedUtils.GetAssociated(wsManClient,
                    cimProcessorsCollection[i].Reference, typeof(CIM_Chip),
                    typeof(CIM_Realizes), _role, null);

                processorsArray[i] = new AmtHardwareProcessor(cimProcessorsCollection[i], cimChip);
            }
            
            int amtProcessorsCount = processorsArray.Length;
            // array of independent model classes
            var amtHardwareProcessorsInfo = new ProcessorInfo[amtProcessorsCount];
            
            for (int i = 0; i < amtProcessorsCount; ++i)
            {
                amtHardwareProcessorsInfo[i] = new ProcessorInfo
                {
                    ManufacturerName = processorsArray[i].Manufacturer,
                    Version = processorsArray[i].Version,
                    MaxClockSpeedInGHz = Convert.ToDouble(processorsArray[i].MaxSocketSpeed) / 1000, // converting from Mega to Giga
                    Status = processorsArray[i].Status.ToString()
                };
            }

            return amtHardwareProcessorsInfo;
        }

        /// <summary>
        /// Memory modules need no association walk, so each enumerated CIM_PhysicalMemory is
        /// wrapped directly and then mapped, giving one MemoryModuleInfo per module.
        /// </summary>
        public MemoryModuleInfo[] GetEndpointMemoryModuleInfo(IWSManClient wsManClient)
        {
            Collection<CIM_PhysicalMemory> cimMemoriesCollection = CIM_PhysicalMemory.Enumerate(wsManClient);

            int memoriesCount = cimMemoriesCollection.Count;
            AmtHardwareMemoryModule[] memoriesArray = new AmtHardwareMemoryModule[memoriesCount];

            for (int i = 0; i < memoriesCount; i++)
            {
                memoriesArray[i] = new AmtHardwareMemoryModule(cimMemoriesCollection[i]);
            }

            int amtMemoriesCount = memoriesArray.Length;
            // array of independent model classes
            var amtHardwareMemoryModulesInfo = new MemoryModuleInfo[amtMemoriesCount];

            for (int i = 0; i < amtMemoriesCount; i++)
            {
                amtHardwareMemoryModulesInfo[i] = new MemoryModuleInfo
                {
                    BankLabel = memoriesArray[i].BankLabel,
                    ManufacturerName = memoriesArray[i].Manufacturer,
                    SerialNumber = memoriesArray[i].SerialNumber,
                    Size = memoriesArray[i].Size,
                    FormFactor = Enum.GetName(typeof(AmtHardwareMemoryModule.AmtMemoryFormFactor), memoriesArray[i].FormFactor), // gets a string from enum
                    MemoryType = Enum.GetName(typeof(AmtHardwareMemoryModule.AmtMemoryType), memoriesArray[i].Type), // gets a string from enum
                    AssetTag = memoriesArray[i].AssetTag,
                    PartNumber = memoriesArray[i].PartNumber
                };
            }

            return amtHardwareMemoryModulesInfo;
        }

        /// <summary>
        /// Each media access device is paired with element zero of its associated physical package
        /// list, which requires that list to hold at least one entry for every device.
        /// </summary>
        public StorageMediaInfo[] GetEndpointStorageMediaInfo(IWSManClient wsManClient)
        {
            Collection<CIM_MediaAccessDevice> cimMediaDeviceCollection = CIM_MediaAccessDevice.Enumerate(wsManClient);

            int mediaDeviceCount = cimMediaDeviceCollection.Count;
            AmtHardwareMediaDevice[] mediaDevicesArray = new AmtHardwareMediaDevice[mediaDeviceCount];

            for (int i = 0; i < mediaDeviceCount; i++)
            {
                // informing what relationship to travel
                CIM_PhysicalPackage cimPhysicalPackage = (CIM_PhysicalPackage) AssociationTraversalTypedUtils
                    .EnumerateAssociated(wsManClient,
                    cimMediaDeviceCollection[i].Reference, typeof(CIM_PhysicalPackage),
                    typeof(CIM_Realizes), _role, null)[0];

                mediaDevicesArray[i] = new AmtHardwareMediaDevice(cimMediaDeviceCollection[i], cimPhysicalPackage);
            }

            int amtMediaDevicesCount = mediaDevicesArray.Length;
            // array of independent model classes
            var amtHardwareMediaDevicesInfo = new StorageMediaInfo[amtMediaDevicesCount];

            for (int i = 0; i < amtMediaDevicesCount; i++)
            {
                // Only the model number, serial number and maximum media size reach the returned
                // model.
                amtHardwareMediaDevicesInfo[i] = new StorageMediaInfo
                {
                    Model = mediaDevicesArray[i].ModelNumber,
                    SerialNumber = mediaDevicesArray[i].SerialNumber,
                    MaxMediaSize = mediaDevicesArray[i].MaxMediaSize
                };
            }

            return amtHardwareMediaDevicesInfo;
        }
    }
}
