namespace MeshInterface
{
    /// <summary>
    /// MeshMessage
    /// </summary>
    public class MeshMessage
    {
        /// <summary>
        /// CustomSchema
        /// </summary>
        public struct CustomSchema
        {
            #region Agent configuration notification offsets
            /// <summary>
            /// Agent configuration notification action index
            /// </summary>
            public const int AgentConfigChangedAction = 0;
            /// <summary>
            /// Agent configuration notification action length
            /// </summary>
            public const int AgentConfigChangedDataLength = 0x02;
            /// <summary>
            /// Agent configuration notification action start
            /// </summary>
            public const int AgentConfigChangedDataStart = 6;
            #endregion
        }
#pragma warning disable IDE0040 // Deklarera med nödvändiga tillgänglighetsmodifierare
    }
#pragma warning restore IDE0040 // Deklarera med nödvändiga tillgänglighetsmodifierare
}
