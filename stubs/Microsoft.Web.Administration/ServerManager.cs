// Stand-in for Microsoft.Web.Administration, IIS's management API, which only Windows with IIS has.
// It reads the sites and their bindings from an applicationHost.config-style file, named by the
// environment variable IIS_APPLICATIONHOST_CONFIG, and keeps what Start and Stop do in that file
// (a site's serverAutoStart attribute: true is Started, false is Stopped).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Unknown
    }

    public sealed class ServerManager : IDisposable
    {
        private readonly string _configPath = Environment.GetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG");
        private readonly XDocument _config;

        public ServerManager()
        {
            _config = XDocument.Load(_configPath);
            Sites = _config.Descendants("sites").Elements("site").Select(s => new Site(s, this)).ToList();
        }

        public IList<Site> Sites { get; private set; }

        internal void Save()
        {
            _config.Save(_configPath);
        }

        public void Dispose()
        {
        }
    }

    public sealed class Site
    {
        private readonly XElement _element;
        private readonly ServerManager _manager;

        internal Site(XElement element, ServerManager manager)
        {
            _element = element;
            _manager = manager;
            Bindings = element.Elements("bindings").Elements("binding").Select(b => new Binding(b)).ToList();
        }

        public string Name { get { return (string)_element.Attribute("name"); } }

        public IList<Binding> Bindings { get; private set; }

        public ObjectState State
        {
            get { return (bool?)_element.Attribute("serverAutoStart") == false ? ObjectState.Stopped : ObjectState.Started; }
        }

        public ObjectState Start()
        {
            return SetState(true);
        }

        public ObjectState Stop()
        {
            return SetState(false);
        }

        private ObjectState SetState(bool started)
        {
            _element.SetAttributeValue("serverAutoStart", started ? "true" : "false");
            _manager.Save();
            return State;
        }
    }

    public sealed class Binding
    {
        internal Binding(XElement element)
        {
            Protocol = (string)element.Attribute("protocol");
            BindingInformation = (string)element.Attribute("bindingInformation");
            Host = "";
            // http and https bindings read "address:port:host"; other protocols keep their own form.
            string[] parts = BindingInformation.Split(':');
            if (parts.Length == 3 && (Protocol == "http" || Protocol == "https"))
            {
                Host = parts[2];
                IPAddress address;
                EndPoint = new IPEndPoint(IPAddress.TryParse(parts[0], out address) ? address : IPAddress.Any, int.Parse(parts[1]));
            }
        }

        public string Protocol { get; private set; }
        public string BindingInformation { get; private set; }
        public string Host { get; private set; }
        public IPEndPoint EndPoint { get; private set; }
    }
}
