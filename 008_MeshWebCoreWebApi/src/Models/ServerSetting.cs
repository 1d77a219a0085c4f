using System;
using MeshServersCommon.code.ServerSettings;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// The settings of one server component as the API returns them: the component's name, its
    /// public settings and when they last changed.
    /// </summary>
    public class ServerSetting
    {
        public string Name { get; set; }
        public object Data { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    /// <summary>
    /// The shapes of ServerSetting for each component, as the API documents its answers.
    /// </summary>
    public class AjaxServerSetting
    {
        public string Name { get; set; }
        public AjaxServerPublicSettings Data { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    public class ManageabilityServerSetting
    {
        public string Name { get; set; }
        public ManageabilityServerPublicSettings Data { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    public class SwarmServerSetting
    {
        public string Name { get; set; }
        public SwarmServerPublicSettings Data { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    public class WebServerSetting
    {
        public string Name { get; set; }
        public WebServerPublicSettings Data { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    public class RecoveryServerSetting
    {
        public string Name { get; set; }
        public RecoveryServerPublicSettings Data { get; set; }
        public DateTime ModifiedOn { get; set; }
    }
}
