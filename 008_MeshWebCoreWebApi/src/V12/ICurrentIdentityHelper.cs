/*
 * Declares how the current request's CurrentIdentityInfo is obtained.
 */
namespace MeshWebCore.WebApi.V12
{
    public interface ICurrentIdentityHelper
    {
         CurrentIdentityInfo GetCurrentIdentityInfo();
    }
}
