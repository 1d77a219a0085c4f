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
            // Any command not listed below falls through to PowerOff.
            AmtPowerStates result = AmtPowerStates.PowerOff;
            // The command and state names differ, so each case sets what the hardware is told to
            // do, and editing one changes that behaviour.
            switch (command)
            {
                case MeshPowerCommands.Reboot:
                    result = AmtPowerStates.HibernateReset;
                    break;
                case MeshPowerCommands.Sleep:
                    result = AmtPowerStates.SoftSleep;
                    break;
                case MeshPowerCommands.PowerOn:
                    result = AmtPowerStates.PowerUp;
                    break;
                case MeshPowerCommands.PowerOff:
                    result = AmtPowerStates.HibernateOff;
                    break;
                // These two commands share one state.
                case MeshPowerCommands.Resume:
                case MeshPowerCommands.WakeMagicPacket:
                    result = AmtPowerStates.PowerCycle;
                    break;
                case MeshPowerCommands.DiagReboot:
                    result = AmtPowerStates.HardReset;
                    break;
                case MeshPowerCommands.BiosSetup:
                    result = AmtPowerStates.HardSleepS0;
                    break;
                case MeshPowerCommands.BiosPause:
                    result = AmtPowerStates.SoftOff;
                    break;
                case MeshPowerCommands.SoftPowerCycle:
                    result = AmtPowerStates.SoftPowerCycle;
                    break;
                case MeshPowerCommands.SoftPowerOff:
                    result = AmtPowerStates.OffSoft;
                    break;
                // All four wait variants map to the same state, so the state alone cannot tell
                // them apart.
                case MeshPowerCommands.RebootWaitMin:
                case MeshPowerCommands.RebootWaitHour:
                case MeshPowerCommands.RebootWait:
                case MeshPowerCommands.DiagRebootWait:
                    result = AmtPowerStates.ForceShutdown;
                    break;
                case MeshPowerCommands.HardOff:
                    result = AmtPowerStates.HardSleepS3;
                    break;
                case MeshPowerCommands.Off:
                    result = AmtPowerStates.HardSleepS5;
                    break;
                case MeshPowerCommands.RestoreClientPower:
                    result = AmtPowerStates.SoftSleepS4;
                    break;
            }
            return result;
        }
    }
}
