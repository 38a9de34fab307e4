// Part of the stand-in for IIS's Microsoft.Web.Administration: the sites of
// system.applicationHost/sites, with their applications, virtual directories and bindings.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class SiteCollection : ConfigurationElementCollectionBase<Site>
    {
        internal SiteCollection(XElement xml) : base(xml, null, x => new Site(x), "name", "site")
        {
        }

        /// <summary>
        /// The new site gets the next free id, a root application and one binding.
        /// </summary>
        public Site Add(string sName, string sBindingProtocol, string sBindingInformation, string sPhysicalPath)
        {
            var nId = this.Select(s => s.Id).DefaultIfEmpty(0).Max() + 1;
            var site = Add(new Site(new XElement("site", new XAttribute("name", sName), new XAttribute("id", nId))));
            site.Applications.Add("/", sPhysicalPath);
            site.Bindings.Add(sBindingInformation, sBindingProtocol);
            return site;
        }
    }

    public class Site : ConfigurationElement
    {
        internal Site(XElement xml) : base(xml, null)
        {
        }

        public long Id
        {
            get { return (long)Xml.Attribute("id"); }
        }

        public string Name
        {
            get { return (string)Xml.Attribute("name"); }
        }

        public ApplicationCollection Applications
        {
            get { return new ApplicationCollection(Xml); }
        }

        public BindingCollection Bindings
        {
            get { return new BindingCollection(GetChildElement("bindings").Xml); }
        }
    }

    public class ApplicationCollection : ConfigurationElementCollectionBase<Application>
    {
        internal ApplicationCollection(XElement xml) : base(xml, null, x => new Application(x), "path", "application")
        {
        }

        public Application Add(string sPath, string sPhysicalPath)
        {
            var application = Add(new Application(new XElement("application", new XAttribute("path", sPath))));
            application.VirtualDirectories.Add("/", sPhysicalPath);
            return application;
        }
    }

    public class Application : ConfigurationElement
    {
        internal Application(XElement xml) : base(xml, null)
        {
        }

        public string Path
        {
            get { return (string)Xml.Attribute("path"); }
        }

        /// <summary>
        /// Without a pool of its own, the application is in the pool of the sites'
        /// applicationDefaults.
        /// </summary>
        public string ApplicationPoolName
        {
            get
            {
                return (string)Xml.Attribute("applicationPool")
                    ?? (string)Xml.Parent.Parent.Elements("applicationDefaults").Attributes("applicationPool").FirstOrDefault();
            }
            set { SetAttributeValue("applicationPool", value); }
        }

        public VirtualDirectoryCollection VirtualDirectories
        {
            get { return new VirtualDirectoryCollection(Xml); }
        }
    }

    public class VirtualDirectoryCollection : ConfigurationElementCollectionBase<VirtualDirectory>
    {
        internal VirtualDirectoryCollection(XElement xml) : base(xml, null, x => new VirtualDirectory(x), "path", "virtualDirectory")
        {
        }

        public VirtualDirectory Add(string sPath, string sPhysicalPath)
        {
            return Add(new VirtualDirectory(new XElement("virtualDirectory",
                new XAttribute("path", sPath), new XAttribute("physicalPath", sPhysicalPath))));
        }
    }

    public class VirtualDirectory : ConfigurationElement
    {
        internal VirtualDirectory(XElement xml) : base(xml, null)
        {
        }

        public string Path
        {
            get { return (string)Xml.Attribute("path"); }
        }

        public string PhysicalPath
        {
            get { return (string)Xml.Attribute("physicalPath"); }
            set { SetAttributeValue("physicalPath", value); }
        }
    }

    public class BindingCollection : ConfigurationElementCollectionBase<Binding>
    {
        /// <summary>
        /// No key is checked here, so the same binding can be added twice. The real collection
        /// refuses a second entry with the same protocol and binding information.
        /// </summary>
        internal BindingCollection(XElement xml) : base(xml, null, x => new Binding(x), null, "binding")
        {
        }

        public Binding Add(string sBindingInformation, string sBindingProtocol)
        {
            return Add(new Binding(new XElement("binding",
                new XAttribute("protocol", sBindingProtocol), new XAttribute("bindingInformation", sBindingInformation))));
        }

        /// <summary>
        /// An https binding with its certificate.
        /// </summary>
        public Binding Add(string sBindingInformation, byte[] certificateHash, string sCertificateStoreName)
        {
            var binding = Add(sBindingInformation, "https");
            binding.SetAttributeValue("certificateHash", BitConverter.ToString(certificateHash).Replace("-", ""));
            binding.SetAttributeValue("certificateStoreName", sCertificateStoreName);
            return binding;
        }
    }

    [Flags]
    public enum SslFlags
    {
        None = 0,
        Sni = 1
    }

    public class Binding : ConfigurationElement
    {
        internal Binding(XElement xml) : base(xml, null)
        {
        }

        public string Protocol
        {
            get { return (string)Xml.Attribute("protocol"); }
            set { SetAttributeValue("protocol", value); }
        }

        public string BindingInformation
        {
            get { return (string)Xml.Attribute("bindingInformation"); }
        }

        public byte[] CertificateHash
        {
            get
            {
                var sHash = (string)Xml.Attribute("certificateHash") ?? "";
                return Enumerable.Range(0, sHash.Length / 2).Select(i => Convert.ToByte(sHash.Substring(i * 2, 2), 16)).ToArray();
            }
        }

        public string CertificateStoreName
        {
            get { return (string)Xml.Attribute("certificateStoreName"); }
        }

        public SslFlags SslFlags
        {
            get { return (SslFlags)Enum.Parse(typeof(SslFlags), (string)Xml.Attribute("sslFlags") ?? "None"); }
            set { SetAttributeValue("sslFlags", (int)value); }
        }
    }
}
