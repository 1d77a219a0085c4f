using System;
using Intel.Manageability.WSManagement;
using MeshInterface;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    /// <summary>
    /// Provides all capabilities of the AmtPowerState component.
    /// </summary>
    public class AmtPowerState : IAmtPowerState
    {
        private readonly IAmtPowerStateWsManWrapper _amtPowerStateWsManWrapper;

        private const int NumOfRetries = 3;

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="amtPowerStateWsManWrapper">AmtPowerState WsManWrapper.</param>
        public AmtPowerState(IAmtPowerStateWsManWrapper amtPowerStateWsManWrapper)
        {
            _amtPowerStateWsManWrapper = amtPowerStateWsManWrapper;
        }

        /// <summary>
        /// Gets the AMT power state from the specified AMT endpoint.
        /// </summary>
        /// <param name="wsManClient">WsMan Client for service call.</param>
        /// <returns>Returns AMT power state.</returns>
        public AmtPowerStates GetAmtPowerState(IWSManClient wsManClient)
        {
            int i = 0;

            AmtPowerStates state;

            do
            {
                state = GetAmtPowerStateEx(wsManClient);

                if (Enum.IsDefined(typeof(AmtPowerStates), state))
                {
                    break;
                }

                i++;
            } while (i < NumOfRetries);

            return state;
        }

        /// <summary>
        /// Gets the AMT power state from the specified AMT endpoint.
        /// </summary>
        /// <param name="wsManClient">WsMan Client for service call.</param>
        /// <returns>Returns AMT power state for specified AMT endpoint.</returns>
        private AmtPowerStates GetAmtPowerStateEx(IWSManClient wsManClient)
        {
            // Returned when a wrapper call throws. If 999 is not a defined member,
            // GetAmtPowerState reads again.
            var powerState = (AmtPowerStates)999;

            try
            {
                powerState = (AmtPowerStates)_amtPowerStateWsManWrapper.GetCimAssociatedPowerManagementService(wsManClient).PowerState;

                // For S0 a second service is queried. When its OSPowerSavingState is 3, the result
                // becomes 900 instead of S0.
                if (powerState == AmtPowerStates.PowerOn)
                {
                    if (_amtPowerStateWsManWrapper.GetIpsPowerManagementService(wsManClient).OSPowerSavingState == 3)
                    {
                        powerState = (AmtPowerStates)900;
                    }
                }

                return powerState;
            }
            catch
            {
                return powerState;
            }
        }
    }
}
