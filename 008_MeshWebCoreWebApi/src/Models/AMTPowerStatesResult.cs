using MeshInterface;

namespace MeshWebCore.WebApi.Models
{
    public class AMTPowerStatesResult
    {
        /// <summary>
        /// Pairs do not follow matching names; for example HARD_RESET maps to WAKE_TO_SOFT_OFF and
        /// SOFT_OFF to POWER_CYCLE. Keep each pair exactly as written when editing. Commands not
        /// listed map to UNKNOWN.
        /// </summary>
        public AmtPowerStates mapMeshPowerCommandsToAmtPowerStates(MeshPowerCommands command)
        {
            var status = AmtPowerStates.UNKNOWN;

            switch (command)
            {
                case MeshPowerCommands.OFF:
                    status = AmtPowerStates.POWER_OFF;
                    break;
                case MeshPowerCommands.DIAGNOSTIC:
                    status = AmtPowerStates.DIAGNOSTIC;
                    break;
                case MeshPowerCommands.S3:
                    status = AmtPowerStates.SUSPEND_TO_RAM;
                    break;
                case MeshPowerCommands.S4:
                    status = AmtPowerStates.SUSPEND_TO_DISK;
                    break;
                // CLEAR and SLEEP share one target, so the mapping cannot be reversed uniquely.
                case MeshPowerCommands.CLEAR:
                case MeshPowerCommands.SLEEP:
                    status = AmtPowerStates.WAKE_TO_STANDBY;
                    break;
                case MeshPowerCommands.SOFT_RESET:
                    status = AmtPowerStates.INDEPENDENT_SECTION_1;
                    break;
                case MeshPowerCommands.HARD_RESET:
                    status = AmtPowerStates.WAKE_TO_SOFT_OFF;
                    break;
                case MeshPowerCommands.ON:
                    status = AmtPowerStates.POWER_ON;
                    break;
                case MeshPowerCommands.HIBERNATE:
                    status = AmtPowerStates.WAKE_TO_HARD_OFF;
                    break;
                case MeshPowerCommands.SOFT_OFF:
                    status = AmtPowerStates.POWER_CYCLE;
                    break;
                // All five of these power-on commands collapse to a single state.
                case MeshPowerCommands.POWER_ON_LOSPARAMS:
                case MeshPowerCommands.SET_ON_LOSPARAMS:
                case MeshPowerCommands.RESTART_LOSPARAMS:
                case MeshPowerCommands.POWER_ON_WITH_SETTING:
                case MeshPowerCommands.POWER_ON_MAC_LESS:
                    status = AmtPowerStates.POWER_ON_WITH_SETTINGS;
                    break;
                case MeshPowerCommands.INDEPENDENT_SECTION_1:
                    status = AmtPowerStates.INDEPENDENT_SECTION_2;
                    break;
                case MeshPowerCommands.RESTART_POSSIBLE_OFF:
                    status = AmtPowerStates.INDEPENDENT_SECTION_3;
                    break;
                case MeshPowerCommands.POWER_ON_IDER_FLOPPY:
                    status = AmtPowerStates.INDEPENDENT_SECTION_6;
                    break;
                default:
                    status = AmtPowerStates.UNKNOWN;
                    break;
            }
            return status;
        }
    }
}
