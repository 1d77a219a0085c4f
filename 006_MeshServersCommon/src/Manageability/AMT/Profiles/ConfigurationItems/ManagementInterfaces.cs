/*
 * Holds the AMT management interface choices of a profile: web UI, KVM, user consent, SOL/IDER
 * redirection and advanced boot options. The SOLEnabled and IDEREnabled setters keep the read-only
 * RedirectionServiceState in step with the two flags. The consent timeout setter enforces its
 * range, and Validate re-applies that check and reports a failure in an OperationResult. IsTheSame
 * compares every public setting plus the version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeshServersCommon.code;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;

namespace MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems
{
    public class ManagementInterfaces : ConfigurationItem
    {
        public AMT_WebUIServiceStates WebUIServiceEnabledState = AMT_WebUIServiceStates.Enabled;
        // required
        public CIM_KVMRedirectionSAPStates KVMInterfaceState = CIM_KVMRedirectionSAPStates.Enabled;
        // required

        public OptInRequired UserConsentRequired = OptInRequired.All; // required

        private const float _version = 1.0F;

        private bool _SOLEnabled = true; // required
        private bool _IDEREnabled = true; // required

        /// <summary>
        /// Starts at 60, inside the 10–4095 range that the setter enforces.
        /// </summary>
        private int _optInDisplayTimeout = 60; // in seconds, required

        /// <summary>
        /// Starts as IderOnSolOn to match both flags defaulting to true; it changes only through
        /// UpdateRedirectionServiceState.
        /// </summary>
        private AMT_RedirectionService_SOLStates _RedirectionServiceState = AMT_RedirectionService_SOLStates.IderOnSolOn;

        private AdvancedBootOptions _advancedBootOptions = AdvancedBootOptions.OcrAndRpeDisabled;

        public ManagementInterfaces()
        {
            AgentPresenceEnabled = false;
        }

        public int UserConsentDisplayTimeout
        {
            get { return _optInDisplayTimeout; }
            set
            {
                // Both ends are inclusive: 10 and 4095 are accepted, 9 and 4096 throw, and the
                // stored value is left unchanged when it throws.
                if ((value < 10) || (value > 4095))
                    throw new ArgumentOutOfRangeException(nameof(value), "User Consent Display Timeout: Value must be between 10 and 4095");
                _optInDisplayTimeout = value;
            }
        }

        public bool SOLEnabled
        {
            get { return _SOLEnabled; }
            set
            {
                _SOLEnabled = value;
                UpdateRedirectionServiceState(); //update the AMT redirection service state 'flag'
            }
        }

        /// <summary>
        /// Maps the two flags to one state: SOL on with IDER on gives IderOnSolOn, SOL on with IDER
        /// off gives IderOffSolOn, SOL off with IDER on gives IderOnSolOff, and both off give
        /// Disabled. Each flag setter calls this after storing its own flag, so the state reflects
        /// the latest pair.
        /// </summary>
        private void UpdateRedirectionServiceState()
        {
            if (SOLEnabled)
                _RedirectionServiceState = IDEREnabled ? AMT_RedirectionService_SOLStates.IderOnSolOn : AMT_RedirectionService_SOLStates.IderOffSolOn;
            else
                _RedirectionServiceState = IDEREnabled ? AMT_RedirectionService_SOLStates.IderOnSolOff : AMT_RedirectionService_SOLStates.Disabled;
        }

        public bool IDEREnabled
        {
            get { return _IDEREnabled; }
            set
            {
                _IDEREnabled = value;
                UpdateRedirectionServiceState(); //update the AMT redirection service state 'flag'
            }
        }

        public AdvancedBootOptions AdvancedBootOptions
        {
            get { return _advancedBootOptions; }
            set { _advancedBootOptions = value; }
        }

        /// <summary>
        /// Set to false in the constructor; IsTheSame does not compare it.
        /// </summary>
        private bool AgentPresenceEnabled { get; set; }

        public AMT_RedirectionService_SOLStates RedirectionServiceState
        {
            get { return _RedirectionServiceState; }
        }

        public override float GetVersion()
        {
            return _version; //version supported by mesh and vpro
        }

        public override OperationResult Validate()
        {
            var errors = new List<string>();
            var OR = new OperationResult {Success = true};

            try
            {
                // Assigning the stored value back through the property reruns the range check,
                // turning an out-of-range value into an error message instead of an exception; an
                // in-range value is written back unchanged.
                UserConsentDisplayTimeout = _optInDisplayTimeout;
            }
            catch (Exception ex)
            {
                errors.Add(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }

            if (errors.Any())
            {
                OR.Success = false;
                OR.Result = errors;
                OR.Message = string.Join("\n", errors);
            }

            return OR;
        }

        public static bool IsTheSame(ManagementInterfaces m1, ManagementInterfaces m2)
        {
            if (m1 == null && m2 == null)
                return true;

            if (m1 != null && m2 != null)
            {
                if (m1.WebUIServiceEnabledState != m2.WebUIServiceEnabledState)
                    return false;

                if (m1.KVMInterfaceState != m2.KVMInterfaceState)
                    return false;

                if (m1.UserConsentRequired != m2.UserConsentRequired)
                    return false;

                if (m1.SOLEnabled != m2.SOLEnabled)
                    return false;

                if (m1.UserConsentDisplayTimeout != m2.UserConsentDisplayTimeout)
                    return false;

                if (m1.IDEREnabled != m2.IDEREnabled)
                    return false;

                // This state is derived from SOLEnabled and IDEREnabled, which are already
                // compared above.
                if (m1.RedirectionServiceState != m2.RedirectionServiceState)
                    return false;

                if (m1.AdvancedBootOptions != m2.AdvancedBootOptions)
                    return false;

                if (m1.GetVersion() != m2.GetVersion())
                    return false;

                return true;
            }

            return false;
        }
    }
}
