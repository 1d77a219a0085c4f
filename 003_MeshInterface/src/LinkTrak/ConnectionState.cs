namespace LinkTrak
{
    /// <summary>
    /// State of a peer link as the agents report it in one byte of a target record
    /// (MeshComm.UnserializeTarget/UnserializeTargets reject values above 10).
    /// </summary>
    public enum ConnectionState : byte
    {
        Unknown = 0,
        Connecting = 1,
        ConnectedServer = 2,
        ConnectedUpdate = 3,
        Present = 4,
        Expired = 5
    }
}
