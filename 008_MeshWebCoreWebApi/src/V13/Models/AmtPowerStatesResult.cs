/*
 * Translates a power command into the power state expected after it runs, using one switch with
 * Unknown as the fallback.
 */
using MeshInterface;
using System.Web;

namespace MeshWebCore.WebApi.V13.Models
{
    public class AMTPowerStatesResult
    {
        /// <summary>
        /// The class holds no state, so any instance gives the same answer. A command with no case
        /// here returns Unknown.
        /// </summary>
        public AmtPowerStates mapMeshPowerCommandsToAmtPowerStates(MeshPowerCommands command)
        {
            AmtPowerStates amtPowerState = AmtPowerStates.Unknown;
            switch (command)
            {
                case MeshPowerCommands.Reset:
                    amtPowerState = AmtPowerStates.Reset;
                    break;
                case MeshPowerCommands.Off:
                    amtPowerState = AmtPowerStates.PoweredOff;
                    break;
                case MeshPowerCommands.On:
                    amtPowerState = AmtPowerStates.PoweredUpToOs;
                    break;
                case MeshPowerCommands.ResetToBios:
                    amtPowerState = AmtPowerStates.PoweredUpToBios;
                    break;
                // Sleep power-down and plain Ethernet wake share PoweredDown. The wake variants
                // that name BIOS or OS get their own wake states.
                case MeshPowerCommands.SleepPowerDown:
                case MeshPowerCommands.WakeHostEthernet:
                    amtPowerState = AmtPowerStates.PoweredDown;
                    break;
                case MeshPowerCommands.WakeHostEthernetBios:
                    amtPowerState = AmtPowerStates.WakeToBios;
                    break;
                case MeshPowerCommands.WakeHostEthernetOs:
                    amtPowerState = AmtPowerStates.WakeToOs;
                    break;
                // The reset-to-device commands each map to the matching powered-up state: PXE,
                // HDD, CD/DVD and diagnostic HDD.
                case MeshPowerCommands.ResetToPxe:
                    amtPowerState = AmtPowerStates.PoweredUpToPxe;
                    break;
                case MeshPowerCommands.ResetToHdd:
                    amtPowerState = AmtPowerStates.PoweredUpToHdd;
                    break;
                case MeshPowerCommands.ResetToCd:
                    amtPowerState = AmtPowerStates.PoweredUpToCdDvd;
                    break;
                case MeshPowerCommands.ResetToDiagHdd:
                    amtPowerState = AmtPowerStates.PoweredUpToDiagHdd;
                    break;
                // All three hibernate commands and ResumeOs collapse into PoweredDownSuspended.
                case MeshPowerCommands.HibernateBoot:
                case MeshPowerCommands.HibernateSuspend:
                case MeshPowerCommands.HibernateHibernate:
                case MeshPowerCommands.ResumeOs:
                    amtPowerState = AmtPowerStates.PoweredDownSuspended;
                    break;
                // The boot-CD resets map to the secure-erase and WinRe states; only ResetToCd maps
                // to PoweredUpToCdDvd.
                case MeshPowerCommands.ResetToBootCd:
                    amtPowerState = AmtPowerStates.PowerUpToSecureErase;
                    break;
                case MeshPowerCommands.ResetToPbaBootCd:
                    amtPowerState = AmtPowerStates.PowerUpToWinRe;
                    break;
            }

            return amtPowerState;
        }
    }
}
