namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    /// <summary>
    /// AmtConstant class.
    /// </summary>
    public class AmtConstant
    {
        /// <summary>
        /// Members carry explicit numeric values, so a cast from an int maps by value, not by
        /// declaration order.
        /// </summary>
        public enum BootConfigRole
        {
            /// <summary>
            /// IsNext.
            /// </summary>
            IsNext = 0,

            /// <summary>
            /// IsNextSingleUse.
            /// </summary>
            IsNextSingleUse = 1,

            /// <summary>
            /// IsDefault.
            /// </summary>
            IsDefault = 2,
        }

        public enum BootMedia
        {
            /// <summary>
            /// Default.
            /// </summary>
            Default = 0,

            /// <summary>
            /// Primary.
            /// </summary>
            Primary = 1,

            /// <summary>
            /// Secondary.
            /// </summary>
            Secondary = 2
        }

        /// <summary>
        /// Only states 3 and 4 have members, so casting any other value gives an unnamed
        /// OptInState.
        /// </summary>
        public enum OptInState
        {
            /// <summary>
            /// Received.
            /// </summary>
            Received = 3,

            /// <summary>
            /// InSession.
            /// </summary>
            InSession = 4
        }

        public enum UsbrBootDevice
        {
            /// <summary>
            /// Floppy.
            /// </summary>
            Floppy = 0,

            /// <summary>
            /// ISO.
            /// </summary>
            Iso = 1,
        }

        public const string AmtManagedSystemName = "ManagedSystem";
    }
}
