namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// The body that changes a password. CurrentPassword is needed when users change their own.
    /// </summary>
    public class ResetPassword
    {
        public string CurrentPassword { get; set; }
        public string NewPassword { get; set; }
    }
}
