// Stand-in for Microsoft SQL Server: one parameter of an RPC request.
namespace SqlServer
{
    public class RpcParameter
    {
        /// <summary>As the client wrote it, with '@' (empty for a positional parameter).</summary>
        public string Name { get; set; }

        /// <summary>0x01: by reference (output); 0x02: default value.</summary>
        public byte Status { get; set; }

        public TdsType Type { get; set; }

        public object Value { get; set; }

        public int Ordinal { get; set; }

        public bool IsOutput => (Status & 0x01) != 0;
    }
}
