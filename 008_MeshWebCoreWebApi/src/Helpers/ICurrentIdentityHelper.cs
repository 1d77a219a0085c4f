namespace MeshWebCore.WebApi.Helpers
{
    /// <summary>
    /// In controllers, it is preferred to delegate. For instance, for getting current user, use following approach:
    /// CurrentIdentityInfo currentUserInfo = _currentIdentityHelper.GetCurrentIdentityInfo();
    /// </summary>
    public interface ICurrentIdentityHelper
    {
        /// <summary>
        /// returns CurrentIdentityInfo that typically includes id, name of the current authenticated identity,
        /// which could be a user or a machine
        /// </summary>
        /// <returns></returns>
        CurrentIdentityInfo GetCurrentIdentityInfo();
    }
}
