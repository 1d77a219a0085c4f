/*
 * Holds the power settings of an AMT profile: a power package active state, defaulting to
 * AlwaysOnInAc, and an idle timeout in minutes. The timeout setter enforces the range, Validate
 * accepts any state, and IsTheSame compares the active state, version and timeout.
 */
using System;
using MeshServersCommon.code;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;

namespace MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems
{
    public class Power : ConfigurationItem
    {
        public PowerPackageActiveState PowerActiveOn { get; set; }

        /// <summary>
        /// Starts at 1, the minimum the setter accepts.
        /// </summary>
        private int _powerStateIdleTimeoutInMinutes = 1;
        private const int MinPowerStateIdleTimeoutInMinutes = 1;
        private const int MaxPowerStateIdleTimeoutInMinutes = 65535;

        private const float VersionNumber = 1.0F; //version supported by mesh and vpro

        public Power()
        {
            PowerActiveOn = PowerPackageActiveState.AlwaysOnInAc;
        }

        public int PowerStateIdleTimeoutInMinutes
        {
            get { return _powerStateIdleTimeoutInMinutes; }
            set
            {
                // The range 1–65535 is inclusive; 0 or 65536 throws and keeps the previous value.
                if (value < MinPowerStateIdleTimeoutInMinutes || value > MaxPowerStateIdleTimeoutInMinutes)
                    throw new ArgumentOutOfRangeException(nameof(value),
                        $"PowerStateIdleTimeoutInMinutes Value must be between {MinPowerStateIdleTimeoutInMinutes} and {MaxPowerStateIdleTimeoutInMinutes}");

                _powerStateIdleTimeoutInMinutes = value;
            }
        }

        public override float GetVersion()
        {
            return VersionNumber;
        }

        public override OperationResult Validate()
        {
            return new OperationResult {Success = true};
        }

        // We must analyze all data embedded into Mesh message
        public static bool IsTheSame(Power p1, Power p2)
        {
            // Two nulls count as the same; one null against a non-null counts as different.
            if (p1 == null && p2 == null)
                return true;

            if (p1 != null && p2 != null)
            {
                if (p1.PowerActiveOn != p2.PowerActiveOn)
                    return false;

                if (p1.GetVersion() != p2.GetVersion())
                    return false;

                if (p1.PowerStateIdleTimeoutInMinutes != p2.PowerStateIdleTimeoutInMinutes)
                    return false;

                return true;
            }

            return false;
        }
    }
}
