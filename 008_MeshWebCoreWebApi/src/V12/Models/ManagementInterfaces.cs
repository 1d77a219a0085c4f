/*
 * Holds AMT management interface settings. SOLEnabled and IDEREnabled both start true, web UI and
 * KVM states start Enabled, and UserConsentRequired starts at All. RedirectionServiceState is
 * read-only and derived: each set of SOLEnabled or IDEREnabled recomputes it from both flags. So
 * setting the two flags in either order ends in the same state.
 */
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V12.Models
{
    public class ManagementInterfaces
    {
        /// <summary>
        /// Starts at IderOnSolOn because both flags start true and nothing recomputes the state
        /// until one of them is set.
        /// </summary>
        private AMT_RedirectionService_SOLStates _RedirectionServiceState = AMT_RedirectionService_SOLStates.IderOnSolOn;
        private bool _SOLEnabled = true;
        private bool _IDEREnabled = true;

        /// <summary>
        /// Inclusive 10 to 4095 seconds. An unset int stays 0 and fails this range.
        /// </summary>
        [Required]
        [Range(10, 4095, ErrorMessage = "Display Timeout must be between 10 and 4095 seconds")]
        public int UserConsentDisplayTimeout { get; set; }

        /// <summary>
        /// A public field, not a property. It is independent of AmtWebUiEnabled; nothing in this
        /// class ties the two together.
        /// </summary>
        public AMT_WebUIServiceStates WebUIServiceEnabledState = AMT_WebUIServiceStates.Enabled;
        public CIM_KVMRedirectionSAPStates KVMInterfaceState = CIM_KVMRedirectionSAPStates.Enabled;

        public bool SOLEnabled
        {
            get 
            { 
                return _SOLEnabled; 
            }
            set
            {
                _SOLEnabled = value;
                UpdateRedirectionServiceState();
            }
        }    

        public bool IDEREnabled
        {
            get 
            { 
                return _IDEREnabled; 
            }
            set
            { 
                _IDEREnabled = value;
                UpdateRedirectionServiceState();
            }
        }

        public bool AmtWebUiEnabled { get; set; }

        public bool OneClickRecoveryEnabled { get; set; }
        
        public bool RemotePlatformEraseEnabled { get; set; }

        // Hide this property for now.
        private bool AgentPresenceEnabled { get; set; }

        public AMT_RedirectionService_SOLStates RedirectionServiceState
        {
            get
            { 
                return _RedirectionServiceState; 
            }
        }

        public OptInRequired UserConsentRequired = OptInRequired.All;

        /// <summary>
        /// Example: SOL on with IDER off gives IderOffSolOn, SOL off with IDER on gives
        /// IderOnSolOff, and both off gives Disabled.
        /// </summary>
        private void UpdateRedirectionServiceState()
        {
            if (this.SOLEnabled)
            {
                this._RedirectionServiceState = this.IDEREnabled ?
                    AMT_RedirectionService_SOLStates.IderOnSolOn : AMT_RedirectionService_SOLStates.IderOffSolOn;
            }
            else
            {
                this._RedirectionServiceState = this.IDEREnabled ?
                    AMT_RedirectionService_SOLStates.IderOnSolOff : AMT_RedirectionService_SOLStates.Disabled;
            }
        }
    }
}
