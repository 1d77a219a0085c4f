using System;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels
{
    /// <summary>
    /// Name must hold 1 to 32 characters. Interval carries no Required attribute, so it may be
    /// null.
    /// </summary>
    public class AmtAlarmClock
    {
        /// <summary>
        ///   Description of the alarm clock
        /// </summary>
        [Required, MinLength(1), MaxLength(32)]
        public string Name { get; set; }

        /// <summary>
        ///   The local start time of the alarm clock
        /// </summary>
        [Required]
        public DateTime StartTime { get; set; }

        /// <summary>
        ///   The intervals on which the alarm occurs starting at the
        ///   given time.  Intervals are specified in days, hours, and minutes.
        /// </summary>
        public AlarmClockInterval Interval { get; set; }

        /// <summary>
        ///   When alarm is completed, should it be deleted?
        /// </summary>
        [Required]
        public bool DeleteOnCompletion { get; set; }
    }

    /// <summary>
    /// Each part is bounded, so the longest interval is 365 days 23 hours 59 minutes. All zeros
    /// also passes validation.
    /// </summary>
    public class AlarmClockInterval
    {
        /// <summary>
        ///   The number of days on which the alarm occurs
        /// </summary>
        [Required, Range(0, 365)]
        public int Days { get; set; }

        /// <summary>
        ///   The number of hours on which the alarm occurs
        /// </summary>
        [Required, Range(0, 23)]
        public int Hours { get; set; }

        /// <summary>
        ///   The number of minutes on which the alarm occurs
        /// </summary>
        [Required, Range(0, 59)]
        public int Minutes { get; set; }
    }

    /// <summary>
    /// Required rejects null and empty strings, so together with MaxLength(32) the accepted length
    /// is 1 to 32, as the message says.
    /// </summary>
    public class AmtAlarmClockName
    {
        /// <summary>
        ///   Alarm clock name
        /// </summary>
        [Required]
        [MaxLength(32, ErrorMessage = "Length must be between 1 and 32")]
        public string Name { get; set; }
    }
}
