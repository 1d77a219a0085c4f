/*
 * Translates a mesh power command into the AMT power state it is reported as, with no state kept
 * between calls.
 */
using MeshInterface;

namespace MeshWebCore.WebApi.Models
{
    public class AMTPowerStatesResult
    {
        /// <summary>
        /// Each command maps to the power state of the same name. The power-on and boot-to
        /// commands collapse to PowerOn and PowerCycleOffHard. Commands not listed map to Unknown.
        /// </summary>
        public AmtPowerStates mapMeshPowerCommandsToAmtPowerStates(MeshPowerCommands command)
        {
            // The initial Unknown is overwritten on every path, including default, so the switch
            // alone decides the result.
            var status = AmtPowerStates.Unknown;

            // Most commands map one-to-one to the AMT state of the same name; only the grouped
            // cases below lose information.
            switch (command)
            {
                case MeshPowerCommands.PowerCycleOffSoft:
                    status = AmtPowerStates.PowerCycleOffSoft;
                    break;
                case MeshPowerCommands.SleepLight:
                    status = AmtPowerStates.SleepLight;
                    break;
                case MeshPowerCommands.SleepDeep:
                    status = AmtPowerStates.SleepDeep;
                    break;
                case MeshPowerCommands.PowerOffHard:
                    status = AmtPowerStates.PowerOffHard;
                    break;
                case MeshPowerCommands.PowerOn:
                case MeshPowerCommands.PowerOnToBios:
                    status = AmtPowerStates.PowerOn;
                    break;
                case MeshPowerCommands.PowerCycleOffHardGraceful:
                    status = AmtPowerStates.PowerCycleOffHardGraceful;
                    break;
                case MeshPowerCommands.MasterBusReset:
                    status = AmtPowerStates.MasterBusReset;
                    break;
                case MeshPowerCommands.MasterBusResetGraceful:
                    status = AmtPowerStates.MasterBusResetGraceful;
                    break;
                case MeshPowerCommands.PowerCycleOffSoftGraceful:
                    status = AmtPowerStates.PowerCycleOffSoftGraceful;
                    break;
                case MeshPowerCommands.PowerOffSoftGraceful:
                    status = AmtPowerStates.PowerOffSoftGraceful;
                    break;
                // Every boot-to variant (BIOS, IDER image, IDER ISO, PXE) reports as
                // PowerCycleOffHard, so the boot target cannot be recovered from the returned
                // state.
                case MeshPowerCommands.PowerCycleOffHard:
                case MeshPowerCommands.PowerCycleToBios:
                case MeshPowerCommands.PowerCycleToIderImgSol:
                case MeshPowerCommands.PowerCycleToIderIsoSol:
                case MeshPowerCommands.PowerCycleToPxe:
                    status = AmtPowerStates.PowerCycleOffHard;
                    break;
                case MeshPowerCommands.PowerOffHardGraceful:
                    status = AmtPowerStates.PowerOffHardGraceful;
                    break;
                case MeshPowerCommands.PowerOffSoft:
                    status = AmtPowerStates.PowerOffSoft;
                    break;
                case MeshPowerCommands.Hibernate:
                    status = AmtPowerStates.Hibernate;
                    break;
                // Catches any command not named above, including integer values cast to
                // MeshPowerCommands that match no member.
                default:
                    status = AmtPowerStates.Unknown;
                    break;
            }
            return status;
        }
    }
}
