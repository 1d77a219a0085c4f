namespace LinkTrak
{
    /// <summary>
    /// Power state of a peer as the agents report it in one byte of a target record
    /// (the numbers of MeshAgent.TranslateNodePowerStateToPeerLinkPowerState).
    /// </summary>
    public enum PowerState : byte
    {
        PowerOn = 0,
        PowerOff = 1,
        PowerHibernate = 4,
        PowerSuspend = 5,
        Unknown = 6
    }
}
