/*
 * Extends the repository-backed realm checks with reading the digest realm from the endpoint's
 * firmware through a WS-Man wrapper.
 */
using System;
using MeshManageabilityServer.code.WsMan;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.DataCast;
using MeshServersCommon.code.Manageability.AMT.Repositories;

namespace MeshManageabilityServer.code.AmtSetup
{
    public class RealmManager : RealmBasicManager, IRealmManager
    {
        private readonly IWsManWrapperForRealm _wsManWrapperForRealm;

        /// <summary>
        /// The base class sets up the repository first, so a null commonData throws only after
        /// that; a null realm wrapper is replaced by one bound to commonData.MyAmtSystem.
        /// </summary>
        public RealmManager(AmtSetupCommonData commonData, IWsManWrapperForRealm wsManWrapperForRealm = null, IEndpointAmtSetupRepository endpointAmtSetupRepository = null) : 
            base(endpointAmtSetupRepository)
        {
            if (commonData == null)
            {
                throw new ArgumentNullException("commonData");
            }
            _wsManWrapperForRealm = wsManWrapperForRealm ?? new WsManWrapperForRealm(commonData.MyAmtSystem);
        }

        #region Public
        /// <summary>
        /// The realm is read from the firmware on each call and not cached; IsShortRealm and
        /// WasRealmUsed can then check it.
        /// </summary>
        public string GetDigestRealm()
        {
           return _wsManWrapperForRealm.GetDigestRealm();
        }
        #endregion Public
    }
}
