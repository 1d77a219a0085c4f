using MeshInterface;

namespace MeshWebCore.WebApi.V12.Models
{
    /// <summary>
    /// Used to encapsulate the result of the AMT power states retrieval operation.
    /// </summary>
    public class AMTPowerStatesResult
    {
        /// <summary>
        /// Translates the power state command to the equivalent AmtPowerStates numeric value.
        /// </summary>
        public AmtPowerStates mapMeshPowerCommandsToAmtPowerStates(MeshPowerCommands command)
        {
            // Any command not listed below gives Unknown, which the caller reports as not supported.
            AmtPowerStates result = AmtPowerStates.Unknown;
            // Each command sets the state of the same name; a boot variant sets the state of the
            // power action it boots with.
            switch (command)
            {
                case MeshPowerCommands.PowerCycleOffSoft:
                    result = AmtPowerStates.PowerCycleOffSoft;
                    break;
                case MeshPowerCommands.SleepLight:
                    result = AmtPowerStates.SleepLight;
                    break;
                case MeshPowerCommands.SleepDeep:
                    result = AmtPowerStates.SleepDeep;
                    break;
                case MeshPowerCommands.PowerOffHard:
                    result = AmtPowerStates.PowerOffHard;
                    break;
                // Power on, plain or to the BIOS.
                case MeshPowerCommands.PowerOn:
                case MeshPowerCommands.PowerOnToBios:
                    result = AmtPowerStates.PowerOn;
                    break;
                case MeshPowerCommands.PowerCycleOffHardGraceful:
                    result = AmtPowerStates.PowerCycleOffHardGraceful;
                    break;
                case MeshPowerCommands.MasterBusReset:
                    result = AmtPowerStates.MasterBusReset;
                    break;
                case MeshPowerCommands.MasterBusResetGraceful:
                    result = AmtPowerStates.MasterBusResetGraceful;
                    break;
                case MeshPowerCommands.PowerCycleOffSoftGraceful:
                    result = AmtPowerStates.PowerCycleOffSoftGraceful;
                    break;
                case MeshPowerCommands.PowerOffSoftGraceful:
                    result = AmtPowerStates.PowerOffSoftGraceful;
                    break;
                // The hard power cycle and its three boot variants share one state, so the state
                // alone cannot tell them apart.
                case MeshPowerCommands.PowerCycleOffHard:
                case MeshPowerCommands.PowerCycleToBios:
                case MeshPowerCommands.PowerCycleToIderImgSol:
                case MeshPowerCommands.PowerCycleToIderIsoSol:
                    result = AmtPowerStates.PowerCycleOffHard;
                    break;
                case MeshPowerCommands.PowerOffHardGraceful:
                    result = AmtPowerStates.PowerOffHardGraceful;
                    break;
                case MeshPowerCommands.PowerOffSoft:
                    result = AmtPowerStates.PowerOffSoft;
                    break;
                case MeshPowerCommands.Hibernate:
                    result = AmtPowerStates.Hibernate;
                    break;
            }
            return result;
        }
    }
}
