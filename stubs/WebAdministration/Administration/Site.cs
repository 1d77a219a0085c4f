// Stand-in for Microsoft.Web.Administration.Site (IIS): a site element with its applications,
// bindings and state.
using System;
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class Site : ConfigurationElement
    {
        private readonly ServerManager _manager;

        internal Site(ServerManager manager, XmlElement element) : base(element)
        {
            _manager = manager;
        }

        public string Name { get { return GetString("name"); } }

        public bool ServerAutoStart
        {
            get { return GetBool("serverAutoStart", true); }
            set { this["serverAutoStart"] = value; }
        }

        /// <summary>A site that was never started or stopped counts as started, as IIS starts it.</summary>
        public ObjectState State
        {
            get
            {
                ObjectState state;
                return Enum.TryParse(GetString("state"), out state) ? state : ObjectState.Started;
            }
        }

        public ApplicationCollection Applications { get { return new ApplicationCollection(Element); } }

        public BindingCollection Bindings { get { return new BindingCollection(ServerManager.ChildElement(Element, "bindings")); } }

        public ApplicationDefaults ApplicationDefaults { get { return new ApplicationDefaults(ServerManager.ChildElement(Element, "applicationDefaults")); } }

        public SiteLogFile LogFile { get { return new SiteLogFile(ServerManager.ChildElement(Element, "logFile")); } }

        public ObjectState Start()
        {
            return SetState(ObjectState.Started);
        }

        public ObjectState Stop()
        {
            return SetState(ObjectState.Stopped);
        }

        private ObjectState SetState(ObjectState state)
        {
            this["state"] = state.ToString();
            _manager.SaveSiteState(Name, state);
            return state;
        }
    }
}
