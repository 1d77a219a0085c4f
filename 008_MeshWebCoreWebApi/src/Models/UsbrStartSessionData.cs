namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// The body that starts a USB redirection session: the endpoint, how to start, and the ids of
    /// the ISO and IMG images to redirect (0 for none; at least one must be given).
    /// </summary>
    public class UsbrStartSessionData
    {
        public string EndpointId { get; set; }

        public StartModeValues StartMode { get; set; }

        public int UsbrImageIsoId { get; set; }

        public int UsbrImageImgId { get; set; }
    }
}
