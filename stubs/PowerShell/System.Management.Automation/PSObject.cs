// Stand-in for System.Management.Automation.PSObject (PowerShell).
namespace System.Management.Automation
{
    /// <summary>One object that a script wrote to its output.</summary>
    public class PSObject
    {
        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public object BaseObject { get; private set; }
    }
}
