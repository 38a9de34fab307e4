// Stand-in for IIS's Microsoft.Web.Administration, with only the members that the wrapper's Wa
// classes call. It keeps the configuration where IIS keeps it,
// %windir%\system32\inetsrv\config\applicationHost.config: a ServerManager loads it, and
// CommitChanges writes it back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        private readonly string _sConfigFile;
        private readonly XDocument _config;

        public ServerManager()
        {
            _sConfigFile = Path.Combine(Environment.GetEnvironmentVariable("windir"), "system32", "inetsrv", "config", "applicationHost.config");
            _config = XDocument.Load(_sConfigFile);
        }

        public ApplicationPoolCollection ApplicationPools
        {
            get { return new ApplicationPoolCollection(_config.Root.Element("system.applicationHost").Element("applicationPools")); }
        }

        public SiteCollection Sites
        {
            get { return new SiteCollection(_config.Root.Element("system.applicationHost").Element("sites")); }
        }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(_config.Root);
        }

        public void CommitChanges()
        {
            _config.Save(_sConfigFile);
        }

        /// <summary>
        /// Empty, since nothing stays open after the constructor reads the file whole; IIS's
        /// ServerManager releases its native configuration objects here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Configuration
    {
        private readonly XElement _root;

        internal Configuration(XElement root)
        {
            _root = root;
        }

        public ConfigurationSection GetSection(string sSectionPath)
        {
            return GetSection(sSectionPath, "");
        }

        /// <summary>
        /// Reads the section from the nearest location above sLocationPath that sets it, else from
        /// the root. Changes go into the section at sLocationPath itself: a section read from
        /// further up is a copy that joins the file on its first change.
        /// </summary>
        public ConfigurationSection GetSection(string sSectionPath, string sLocationPath)
        {
            var sLocation = (sLocationPath ?? "").Trim('/');
            var sPath = sLocation;
            while (true)
            {
                var found = Locations(sPath).Select(l => Find(l, sSectionPath)).FirstOrDefault(x => x != null);
                if (found != null && sPath == sLocation)
                    return new ConfigurationSection(found, null);
                if (found != null || sPath == "")
                {
                    var copy = found != null ? new XElement(found) : new XElement(sSectionPath.Split('/').Last());
                    return new ConfigurationSection(copy, () =>
                    {
                        if (copy.Parent == null)
                            Find(Location(sLocation), sSectionPath.Substring(0, sSectionPath.LastIndexOf('/')), true).Add(copy);
                    });
                }
                var n = sPath.LastIndexOf('/');
                sPath = n < 0 ? "" : sPath.Substring(0, n);
            }
        }

        public void RemoveLocationPath(string sLocationPath)
        {
            foreach (var location in Locations(sLocationPath.Trim('/')).Where(l => l != _root).ToList())
                location.Remove();
        }

        private IEnumerable<XElement> Locations(string sPath)
        {
            if (sPath == "") return new[] { _root };
            return _root.Elements("location")
                .Where(l => string.Equals(((string)l.Attribute("path") ?? "").Trim('/'), sPath, StringComparison.OrdinalIgnoreCase));
        }

        private XElement Location(string sPath)
        {
            var location = Locations(sPath).FirstOrDefault();
            if (location == null)
            {
                location = new XElement("location", new XAttribute("path", sPath));
                _root.Add(location);
            }
            return location;
        }

        private static XElement Find(XElement start, string sPath, bool bCreate = false)
        {
            foreach (var sName in sPath.Split('/'))
            {
                var next = start.Element(sName);
                if (next == null && bCreate)
                {
                    next = new XElement(sName);
                    start.Add(next);
                }
                if (next == null) return null;
                start = next;
            }
            return start;
        }
    }
}
