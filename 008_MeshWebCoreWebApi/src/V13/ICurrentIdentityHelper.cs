/*
 * Declares a parameterless lookup that returns CurrentIdentityInfo, so implementations must take
 * it from state outside the call.
 */
using MeshWebCore.Identity.Models;

namespace MeshWebCore.WebApi.V13
{
    public interface ICurrentIdentityHelper
    {
        CurrentIdentityInfo GetCurrentIdentityInfo();
    }
}
