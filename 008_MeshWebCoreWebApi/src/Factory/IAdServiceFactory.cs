/*
 * Declares a factory that hands out IAdService instances.
 */
namespace MeshWebCore.WebApi.Factory
{
    public interface IAdServiceFactory
    {
        IAdService CreateAdService();
    }
}
