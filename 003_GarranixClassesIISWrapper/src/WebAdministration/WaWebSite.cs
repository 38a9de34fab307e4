/*
 * Builds a snapshot of one IIS site: its bindings as ServerBinding objects and one WaVirtualDir
 * per directory of each application, which the lookups use and RemoveVirtualDirectory keeps in
 * step with IIS. MIME types, WebDAV authoring and keep-alive are read or changed through the root
 * directory's ReadSection and ChangeSection, so they are stored at the site's location path.
 * Bindings are replaced as a whole and cached only after the commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.Administration;
using Garranix.Classes.IIS.Wrapper.Interfaces;

namespace Garranix.Classes.IIS.Wrapper.WebAdministration
{
    /// <summary>
    /// A site as it stood when the sites were listed. Site-wide settings are those at the site's
    /// root; each change goes through its own ServerManager.
    /// </summary>
    public class WaWebSite : IWebSite
    {
        /// <summary>
        /// One entry per directory of each application, application roots included, in IIS's order.
        /// </summary>
        private readonly List<WaVirtualDir> _virtualDirs = new List<WaVirtualDir>();
        private List<IServerBinding> _serverBindings;

        public WaWebSite(WaWebServer webServer, Site site)
        {
            WebServer = webServer;
            Id = site.Id;
            Name = site.Name;
            // Each binding is parsed from its text, with SNI taken from its SSL flags and the
            // certificate fields copied across.
            _serverBindings = site.Bindings.Select(b => (IServerBinding)new ServerBinding(b.BindingInformation, b.Protocol, false)
            {
                ServerNameIndication = (b.SslFlags & SslFlags.Sni) != 0,
                CertificateHash = b.CertificateHash,
                CertificateStoreName = b.CertificateStoreName
            }).ToList();
            foreach (var application in site.Applications)
                foreach (var virtualDirectory in application.VirtualDirectories)
                    _virtualDirs.Add(new WaVirtualDir(Name, application, virtualDirectory));
        }

        public long Id { get; private set; }
        public string Name { get; private set; }
        public IWebServer WebServer { get; private set; }

        public IVirtualDir RootApp
        {
            // Matches the root application's root directory, whose FullPath is the site name and a
            // slash; FindVirtualDirectory returns null if no such entry was listed.
            get { return FindVirtualDirectory(Name + "/"); }
        }

        private WaVirtualDir Root
        {
            get { return (WaVirtualDir)RootApp; }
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
                // The sequence is enumerated once; the same list is written to IIS and, after the
                // commit, kept as the cache.
                var bindings = value.ToList();
                using (var iis = new ServerManager())
                {
                    Tools.SetSiteBindings(iis.Sites.First(s => s.Name == Name), bindings);
                    iis.CommitChanges();
                }
                _serverBindings = bindings;
            }
        }

        public bool AddMimeType(string sExt, string sType)
        {
            // Adds a mimeMap at the site's location without first looking for an entry with the
            // same extension; the result is always true.
            Root.ChangeSection("system.webServer/staticContent", s =>
            {
                var mimeTypes = s.GetCollection();
                var mimeType = mimeTypes.CreateElement("mimeMap");
                mimeType["fileExtension"] = sExt;
                mimeType["mimeType"] = sType;
                mimeTypes.Add(mimeType);
            });
            return true;
        }

        public IEnumerable<IMimeType> GetMimeTypes()
        {
            // ToList builds the list while the ServerManager is still open.
            return Root.ReadSection("system.webServer/staticContent", s => s.GetCollection()
                .Select(m => (IMimeType)new MimeType(m["fileExtension"].ToString(), m["mimeType"].ToString()))
                .ToList());
        }

        public void RemoveVirtualDirectory(IVirtualDir virtualDir)
        {
            // The cast needs a directory that this wrapper created.
            var dir = (WaVirtualDir)virtualDir;
            // IIS is changed before the list, so a failed removal leaves the list as it was.
            // Nested applications have their own AppPath, so removing "Site/App/" drops
            // "Site/App/Dir" but keeps "Site/App/Sub/".
            dir.Remove();
            // An application goes with all its directories.
            _virtualDirs.RemoveAll(v => v == dir || (dir.IsApplication && v.AppPath == dir.AppPath));
        }

        /// <summary>
        /// sPath is the full path, "Site/App/" or "Site/App/Dir"; case and a final slash do not
        /// matter.
        /// </summary>
        public IVirtualDir FindVirtualDirectory(string sPath)
        {
            var sFind = Tools.RemoveTrailingSlash(sPath);
            // Both sides are trimmed, so "default web site/osc_web" finds "Default Web
            // Site/OSC_Web/"; when an application and a root-application directory share a path,
            // the one listed first wins.
            return _virtualDirs.FirstOrDefault(v => string.Equals(Tools.RemoveTrailingSlash(v.FullPath), sFind, StringComparison.OrdinalIgnoreCase));
        }

        public void AddWebDAVAuthoringRules(IEnumerable<IWebDAVAuthoringRule> webDAVAuthoringRules)
        {
            // All the rules are written in one commit.
            Root.ChangeSection("system.webServer/webdav/authoringRules", s =>
            {
                var rules = s.GetCollection();
                foreach (var rule in webDAVAuthoringRules)
                {
                    // IIS keeps one rule for the same users, roles and path: it gets the new access.
                    var entry = rules.FirstOrDefault(r => (string)r["users"] == rule.Users && (string)r["roles"] == rule.Roles && (string)r["path"] == rule.Path);
                    if (entry == null)
                    {
                        entry = rules.CreateElement("add");
                        entry["users"] = rule.Users;
                        entry["roles"] = rule.Roles;
                        entry["path"] = rule.Path;
                        rules.Add(entry);
                    }
                    // Flags are written by name, so Read and Write together become "Read, Write".
                    entry["access"] = rule.Access.ToString();
                }
            });
        }

        public bool SetWebDAVAuthoring(bool bEnabled)
        {
            // Returns true whenever the change is committed; nothing here catches errors.
            Root.ChangeSection("system.webServer/webdav/authoring", s => s["enabled"] = bEnabled);
            return true;
        }

        public void SetAllowKeepAlive(bool bKeepAlive)
        {
            Root.AllowKeepAlive = bKeepAlive;
        }

        public bool GetAllowKeepAlive()
        {
            return Root.AllowKeepAlive;
        }

        public IEnumerable<string> GetStructure()
        {
            // Full paths, in the order of the directory list.
            return GetVDirStructure().Select(s => s.Key);
        }

        /// <summary>
        /// A copy, so that directories can be removed while it is walked.
        /// </summary>
        internal IEnumerable<KeyValuePair<string, WaVirtualDir>> GetVDirStructure()
        {
            return _virtualDirs.Select(v => new KeyValuePair<string, WaVirtualDir>(v.FullPath, v)).ToList();
        }
    }
}
