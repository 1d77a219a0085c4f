namespace MeshManageabilityServer.code.AmtSetup
{
    /// <summary>
    /// NoResponse is -1 so it stays apart from the agent's reply codes. Success is 0 and Error is
    /// 1.
    /// </summary>
    public enum SoftDisabledStateResponseCodes
    {
        NoResponse = -1,
        Error = 1,
        Success = 0
    }
}
