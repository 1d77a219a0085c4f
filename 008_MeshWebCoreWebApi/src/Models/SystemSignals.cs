namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// The signals that the web server sends the other servers over the message channel. The
    /// servers act only on an int payload: 1 restarts, 2 stops and 3 exits.
    /// </summary>
    public static class SystemSignals
    {
        public const int Restart = 1;
    }
}
