/*
 * Lists power states, valued 0 to 5, with Unknown fixed at 999.
 */
namespace MeshWebCore.WebApi.Models
{
    public enum PowerState
    {
        PowerOn,
        PowerOff,
        Sleep,
        Hibernating,
        PowerCycle,
        ModernStandby,
        Unknown = 999
    }
}
