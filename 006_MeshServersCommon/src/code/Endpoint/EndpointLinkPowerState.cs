/*
 * Maps an endpoint's link tracking state to a power-state enum. Missing or expired information
 * gives NotDefined, and a present link gives Present. Otherwise the reported power value, shifted
 * down by one, is mapped onto the enum.
 */
using MeshInterface;

namespace MeshServersCommon.code.Endpoint
{
    public class EndpointLinkPowerState
    {
       public enum PowerState {S0, S1, S2, S3, S4, S5, Present, Unknown = 999, NotDefined = -1};
       /// <summary>
       /// Any int that matches a declared member is returned as that member, including 6 as Present
       /// and 999 as Unknown; any other value gives NotDefined.
       /// </summary>
       public static PowerState ParseIntToEnumPowerState(int value)
        {
            if (System.Enum.IsDefined(typeof(PowerState), value))
            {
                return (PowerState)value;
            }
            else
            {
                return PowerState.NotDefined;
            }
        }

        public static PowerState ParseTargetInformationToEnumPowerState(MeshComm.TargetInformation targetInfo)
        {
            if ((targetInfo == null) || (targetInfo.state == LinkTrak.ConnectionState.Expired))
            {
                return PowerState.NotDefined;
            }
            else
            {
                if(targetInfo.state == LinkTrak.ConnectionState.Present)
                {
                    return PowerState.Present;
                }
                else
                {
                    // The reported power value is one higher than the enum value, so 1 maps to S0
                    // and 4 to S3, while 0 becomes -1, which is NotDefined.
                    return ParseIntToEnumPowerState(((int)targetInfo.power) - 1);
                }
            }
        }
    }
}
