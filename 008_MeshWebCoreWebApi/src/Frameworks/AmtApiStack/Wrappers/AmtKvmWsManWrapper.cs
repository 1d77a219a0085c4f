using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using System;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers
{
    /// <summary>
    /// AMT kvm web services management stack wrapper
    /// Realizes and wraps operations such as get, put and operational actions.
    /// </summary>
    public class AmtKvmWsManWrapper : IAmtKvmWsManWrapper
    {
        /// <summary>
        /// Get the kvm redirection server settings object
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <returns></returns>
        public IPS_KVMRedirectionSettingData GetKvmRedirectionSettingDataObject(IWSManClient wsManClient)
        {
            // Get fills the object from the device, so it reflects the settings at call time. The
            // returned object is what SetDefaultScreen modifies.
            var ipsKvmRedirectionSettingDataObject = new IPS_KVMRedirectionSettingData(wsManClient);

            ipsKvmRedirectionSettingDataObject.Get();

            return ipsKvmRedirectionSettingDataObject;
        }

        /// <summary>
        /// Set the default display that kvm session is opened on as Display1 or Display2.
        /// </summary>
        /// <param name="ipsKvmRedirectionSettingDataObject"></param>
        /// <param name="selection"></param>
        public void SetDefaultScreen(
            IPS_KVMRedirectionSettingData ipsKvmRedirectionSettingDataObject,
            AmtKvmScreenSelection selection)
        {
            if(ipsKvmRedirectionSettingDataObject == null)
            {
                throw new ArgumentNullException(nameof(ipsKvmRedirectionSettingDataObject));
            }

            // The enum value is sent to the device as a single byte.
            var selectionValue = (byte)selection;

            // An unchanged selection returns without a Put, which saves a write round trip to the
            // device.
            if(ipsKvmRedirectionSettingDataObject.DefaultScreen == selectionValue)
            {
                return;
            }

            ipsKvmRedirectionSettingDataObject.DefaultScreen = selectionValue;
            ipsKvmRedirectionSettingDataObject.Put(true);
        }
    }
}
