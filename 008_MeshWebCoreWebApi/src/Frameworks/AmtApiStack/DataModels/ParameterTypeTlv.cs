namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels
{
   
    /// <summary>
    /// Nothing ties Length to Value.Length; whoever fills this object sets both.
    /// </summary>
    public class ParameterTypeTlv
    {
        // TLV TYPE
        public ParameterTlv ParameterTlv;
        // TLV LENGTH
        public uint Length;
        // TLV VALUE
        public byte[] Value;
    }
}
