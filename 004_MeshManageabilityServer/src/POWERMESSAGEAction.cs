namespace MeshManageabilityServer
{
    /// <summary>
    /// Actions of the GETSTATE block that the server hops to a node's agent about Intel ME, and
    /// that the agent's answer repeats. The numbers are the codes both ends read.
    /// </summary>
    public enum POWERMESSAGEAction
    {
        MEUNPROVISION = 13,      // Unprovision Intel ME; the request carries the mode, the answer a status
        SENDMEADMINACCOUNT = 14, // Send the Intel ME admin account; the answer carries user name and password
    }
}
