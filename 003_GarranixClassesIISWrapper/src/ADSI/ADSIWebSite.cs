/*
 * Builds a view of one IIsWebServer entry when ADSIWebServer lists its sites. The constructor
 * reads the site's number, its ServerComment name and its http and https bindings. It then walks
 * ROOT recursively into a flat list of ADSIVirtualDir objects, which are matched by FullPath.
 * Keep-alive and MIME types are site-wide through ROOT. Binding changes and removals update the
 * cached state here as soon as they are committed, while directories created below ROOT appear
 * only in the sites built by the next Refresh. ADSIWebServer.CreateWebSite reuses WriteBindings,
 * IsSecure and ToMetabase, so new and edited sites store bindings alike.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Garranix.Classes.IIS.Wrapper.Interfaces;

namespace Garranix.Classes.IIS.Wrapper.ADSI
{
    /// <summary>
    /// A site (an IIsWebServer entry) as it stood when the sites were listed. Site-wide settings
    /// are those of its ROOT; each change opens its own DirectoryEntry.
    /// </summary>
    public class ADSIWebSite : IWebSite
    {
        /// <summary>
        /// Walk order is depth-first: ROOT first, then each child followed by everything below it.
        /// </summary>
        private readonly List<ADSIVirtualDir> _virtualDirs = new List<ADSIVirtualDir>();
        private readonly string _sAdsPath;
        private List<IServerBinding> _serverBindings;

        public ADSIWebSite(ADSIWebServer webServer, DirectoryEntry site)
        {
            WebServer = webServer;
            // Site entries are named by number, for example "1"; long.Parse throws on any other
            // name.
            Id = long.Parse(site.Name);
            Name = Convert.ToString(site.Properties["ServerComment"].Value);
            _sAdsPath = site.Path;
            // The http bindings come first, then the https ones.
            _serverBindings = ReadBindings(site, "ServerBindings", "http").Concat(ReadBindings(site, "SecureBindings", "https")).ToList();
            // The empty relative path gives ROOT the FullPath "Name/", which RootApp looks up.
            using (var root = new DirectoryEntry(_sAdsPath + "/ROOT"))
                AddDirs(root, "");
        }

        public long Id { get; private set; }
        public string Name { get; private set; }
        public IWebServer WebServer { get; private set; }

        public IVirtualDir RootApp
        {
            // The lookup ignores case and a trailing slash, so "Site/" finds ROOT.
            get { return FindVirtualDirectory(Name + "/"); }
        }

        public IEnumerable<IVirtualDir> VirtualDirs
        {
            get { return _virtualDirs; }
        }

        public IEnumerable<IServerBinding> ServerBindings
        {
            get { return _serverBindings; }
            set
            {
                // The value is turned into a list once, so the same bindings are written and
                // cached. The cache changes only after the write commits.
                var bindings = value.ToList();
                WriteBindings(_sAdsPath, bindings);
                _serverBindings = bindings;
            }
        }

        public bool AddMimeType(string sExt, string sType)
        {
            return ADSIWebServer.AddMimeType(_sAdsPath + "/ROOT", sExt, sType);
        }

        public IEnumerable<IMimeType> GetMimeTypes()
        {
            return ADSIWebServer.ReadMimeTypes(_sAdsPath + "/ROOT");
        }

        public void RemoveVirtualDirectory(IVirtualDir virtualDir)
        {
            // Only directories produced by this wrapper can be removed; any other IVirtualDir
            // throws InvalidCastException here.
            var dir = (ADSIVirtualDir)virtualDir;
            dir.Remove();
            // The entries below it, an application's directories, went with it.
            _virtualDirs.RemoveAll(v => v == dir || v.AdsPath.StartsWith(dir.AdsPath + "/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// sPath is the full path, "Site/App/" or "Site/App/Dir"; case and a final slash do not
        /// matter.
        /// </summary>
        public IVirtualDir FindVirtualDirectory(string sPath)
        {
            // For example, "MySite/App/" and "mysite/app" both reduce to the same key and match.
            var sFind = Tools.RemoveTrailingSlash(sPath);
            return _virtualDirs.FirstOrDefault(v => string.Equals(Tools.RemoveTrailingSlash(v.FullPath), sFind, StringComparison.OrdinalIgnoreCase));
        }

        public void AddWebDAVAuthoringRules(IEnumerable<IWebDAVAuthoringRule> webDAVAuthoringRules)
        {
            throw new NotSupportedException("WebDAV authoring rules require IIS 7 or later.");
        }

        public bool SetWebDAVAuthoring(bool bEnabled)
        {
            throw new NotSupportedException("Switching WebDAV authoring requires IIS 7 or later.");
        }

        public void SetAllowKeepAlive(bool bKeepAlive)
        {
            // Keep-alive is ROOT's AllowKeepAlive, written through that directory's own entry.
            RootApp.AllowKeepAlive = bKeepAlive;
        }

        public bool GetAllowKeepAlive()
        {
            return RootApp.AllowKeepAlive;
        }

        public IEnumerable<string> GetStructure()
        {
            return GetVDirStructure().Select(s => s.Key);
        }

        /// <summary>
        /// A copy, so that directories can be removed while it is walked.
        /// </summary>
        internal IEnumerable<KeyValuePair<string, ADSIVirtualDir>> GetVDirStructure()
        {
            // The keys are FullPath values, which GetStructure and GetAppPoolMembers use.
            return _virtualDirs.Select(v => new KeyValuePair<string, ADSIVirtualDir>(v.FullPath, v)).ToList();
        }

        /// <summary>
        /// http bindings go to ServerBindings, the others to SecureBindings; IIS 6 has one
        /// certificate per site, taken from the first binding that has one.
        /// </summary>
        internal static void WriteBindings(string sAdsPath, List<IServerBinding> bindings)
        {
            using (var site = new DirectoryEntry(sAdsPath))
            {
                // SetValues clears a property when it gets no values, so a list of only https
                // bindings empties ServerBindings.
                ADSIWebServer.SetValues(site, "ServerBindings", bindings.Where(b => !IsSecure(b)).Select(ToMetabase).ToArray());
                ADSIWebServer.SetValues(site, "SecureBindings", bindings.Where(IsSecure).Select(ToMetabase).ToArray());
                // The certificate comes from the first binding with a non-empty hash, whatever its
                // protocol.
                var certified = bindings.FirstOrDefault(b => b.CertificateHash != null && b.CertificateHash.Length > 0);
                if (certified != null)
                {
                    site.Properties["SSLCertHash"].Value = certified.CertificateHash;
                    // With no store name given, "MY" is written.
                    site.Properties["SSLStoreName"].Value = certified.CertificateStoreName ?? "MY";
                }
                site.CommitChanges();
            }
        }

        internal static bool IsSecure(IServerBinding binding)
        {
            return string.Equals(binding.Protocol, "https", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The metabase leaves the IP empty for all addresses, which the wrapper, as IIS 7, calls "*".
        /// </summary>
        internal static object ToMetabase(IServerBinding binding)
        {
            // For example, IP "*", port 80 and host "shop" give ":80:shop".
            return (binding.IP == "*" ? "" : binding.IP) + ":" + binding.Port + ":" + binding.Host;
        }

        private static IEnumerable<IServerBinding> ReadBindings(DirectoryEntry site, string sProperty, string sProtocol)
        {
            var bSecure = sProtocol == "https";
            return site.Properties[sProperty].Cast<object>().Select(o =>
            {
                // A secure binding may lack the host's colon: "IP:Port".
                var sBinding = o.ToString();
                // For example, ":443" becomes ":443:", and then "*:443:" through the colon check
                // on the next line.
                if (sBinding.Count(c => c == ':') < 2) sBinding += ":";
                return (IServerBinding)new ServerBinding(sBinding.StartsWith(":") ? "*" + sBinding : sBinding, sProtocol, false)
                {
                    // Every https binding gets the site's single SSLCertHash; a value that is not
                    // byte[] gives null.
                    CertificateHash = bSecure ? site.Properties["SSLCertHash"].Value as byte[] : null,
                    CertificateStoreName = bSecure ? site.Properties["SSLStoreName"].Value as string : null
                };
            }).ToList();
        }

        private void AddDirs(DirectoryEntry entry, string sRelPath)
        {
            _virtualDirs.Add(new ADSIVirtualDir(Name, sRelPath, entry));
            // Children of other schema classes are skipped, along with everything below them. Each
            // child is disposed after its subtree is walked.
            foreach (DirectoryEntry child in entry.Children)
            {
                using (child)
                {
                    // Relative paths build up from "" for ROOT to "App", then "App/Dir".
                    if (child.SchemaClassName == "IIsWebVirtualDir" || child.SchemaClassName == "IIsWebDirectory")
                        AddDirs(child, sRelPath == "" ? child.Name : sRelPath + "/" + child.Name);
                }
            }
        }
    }
}
