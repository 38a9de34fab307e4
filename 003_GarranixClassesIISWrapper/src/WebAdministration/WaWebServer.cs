using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.Administration;
using Garranix.Classes.IIS.Wrapper.Interfaces;

namespace Garranix.Classes.IIS.Wrapper.WebAdministration
{
    /// <summary>
    ///     Classe utilisant WebAdministration pour implementer les fonctionnalités de IIS6.
    ///     
    ///     NOTE: IIS7 Snapshot Mechanism
    ///     
    ///         The ServerManager controls a snapshot of the IIS configuration settings in memory. The object model usages alter 
    ///         this in-memory configuration snapshot before applying (or committing) the changes to the 
    ///         IIS configuration store. By using an in-memory configuration snapshot, we are able to make 
    ///         changes to multiple settings in the configuration store in an atomic manner. In addition, it 
    ///         allows us to check changes to settings are valid prior to committing the configuration. The 
    ///         siteCollection reflects the snapshot of configuration, and not the actual configuration. Any 
    ///         changes made to configuration through this object model (or by other mechanisms for that 
    ///         matter) have no effect of the this ServerManager instance ’s in-memory configuration snapshot 
    ///         until the ability to cancel the current changes made to the ServerManager instance, by 
    ///         discarding the current in-memory configuration snapshot by calling Dispose() or creating 
    ///         take a snapshot, call this API again to get an updated version of the site collection
    ///             
    ///     https://learn.microsoft.com/en-us/iis/manage/managing-your-configuration-settings/configuration-by-design
    ///     
    ///     As a performance optimization, while you are changing names of application pools and sites, 
    ///     enterprise applications should call the Refresh() big gun only at the end of the work when 
    ///     all names have been changed on the disk, i.e. after all the CommitChanges() calls
    /// </summary>
    public class WaWebServer : IWebServer
    {
        public WaWebServer()
        {
            // Filling both lists here means AppPools and WebSites are never null after
            // construction.
            Refresh();
        }
        public IEnumerable<IAppPool> AppPools { get; private set; }
        public IEnumerable<IWebSite> WebSites { get; private set; }

        public bool AppPoolsSupported
        {
            get { return true; }
        }

        public void Refresh()
        {
            AppPools = ListAppPools();
            WebSites = ListWebSites();
        }

        /// <summary>
        /// The result is built from the cached WebSites, so it reflects the state at the last
        /// Refresh and not the live configuration.
        /// </summary>
        IEnumerable<KeyValuePair<string, WaVirtualDir>> GetVDirStructure()
        {
            // Each site supplies its own pairs of key and virtual directory, and these are joined
            // into one flat sequence.
            return WebSites.Cast<WaWebSite>().SelectMany(website => website.GetVDirStructure());
        }

        public IEnumerable<IVirtualDir> GetAppPoolMembers(IAppPool appPool)
        {
            // Matching is by pool name through Equals, so it is case-sensitive, unlike
            // FindAppPool.
            return GetVDirStructure()
                .Where(item => item.Value.AppPool.Equals(appPool.Name))
                .Select(i => i.Value);
        }

        public void RemoveAppPool(string sName)
        {
            using (var iis = new ServerManager())
            {
                // Names are compared case-insensitively with ToLower, so "Pool1" and "POOL1" find
                // the same pool; a missing pool returns quietly and skips the refresh.
                var ap = iis.ApplicationPools.FirstOrDefault(a => a.Name.ToLower() == sName.ToLower());
                if (ap == null) return;
                iis.ApplicationPools.Remove(ap);
                iis.CommitChanges();
            }
            // The cached AppPools and WebSites come from an earlier snapshot, so they are rebuilt
            // after each commit to reflect the stored configuration.
            Refresh();
        }

        public void RemoveWebSite(string sName)
        {
            using (var iis = new ServerManager())
            {
                // Same case-insensitive match as for pools; an unknown name is ignored and the
                // cached lists are left as they were.
                var w = iis.Sites.FirstOrDefault(s => s.Name.ToLower() == sName.ToLower());
                if (w == null) return;
                iis.Sites.Remove(w);
                iis.CommitChanges();
            }
            Refresh();
        }

        public IEnumerable<string> GetStructure()
        {
            return GetVDirStructure().Select(s => s.Key);
        }
        public void CreateAppPool(string sName, AppPoolIdentity appPoolIdentity, ManagedPipelineMode managedPipelineMode, System.Version managedRuntimeVersion)
        {
            using (var iis = new ServerManager())
            {
                // Add only stages the pool in this ServerManager's snapshot; nothing is stored
                // until CommitChanges.
                var appPool = iis.ApplicationPools.Add(sName);
                // Empty user name and password are passed, so the identity type alone is set.
                appPool.SetIdentityType(appPoolIdentity, "", "");
                appPool.ManagedPipelineMode = (Microsoft.Web.Administration.ManagedPipelineMode)managedPipelineMode;
                // The runtime version is written as "v" plus major and minor only, so a Version of
                // 4.0.30319 becomes "v4.0" and 2.0.50727 becomes "v2.0"; build and revision are
                // never used.
                appPool.ManagedRuntimeVersion = "v" + managedRuntimeVersion.Major + "." + managedRuntimeVersion.Minor;
                iis.CommitChanges();
            }
            Refresh();
        }
        public void CreateWebSite(string sName, string sPhysicalPath, string sAppPool, IEnumerable<IServerBinding> serverBindings, System.Version aspNetVersion)
        {
            using (var iis = new ServerManager())
            {
                // The bindings are copied into a list first, so the caller's sequence is
                // enumerated once, inside the open ServerManager.
                var bindings = new List<IServerBinding>(serverBindings);

                // Sites.Add needs a protocol, a binding and a physical path up front, so the site
                // starts with an http binding on port 8123; the caller's bindings are then applied
                // by Tools.SetSiteBindings before the single commit.
                var site = iis.Sites.Add(sName, "http", "*:8123:", sPhysicalPath);

                // A new site holds only its root application here, so this assigns the requested
                // pool to that root before anything is committed.
                foreach (var a in site.Applications)
                    a.ApplicationPoolName = sAppPool;
             

                Tools.SetSiteBindings(site, bindings);
                
                // One CommitChanges per ServerManager writes the site, its pool assignment and its
                // bindings together; a failure before this line leaves the stored configuration
                // unchanged.
                iis.CommitChanges();
            }
            Refresh();
        }
        public IWebSite FindWebSite(string siteName)
        {
            // This searches the cached list with a case-insensitive name match; it returns null
            // when nothing matches and does not call Refresh.
            return WebSites.FirstOrDefault(webSite => webSite.Name.ToLower() == siteName.ToLower());
        }
        public IAppPool FindAppPool(string sName)
        {
            return AppPools.FirstOrDefault(appPool => appPool.Name.ToLower() == sName.ToLower());
        }

        public bool AddMimeType(string sExt, string sType)
        {
            using (ServerManager oGestor = new ServerManager())
            {
                Configuration oConfiguration = oGestor.GetApplicationHostConfiguration();
                ConfigurationSection oSection = oConfiguration.GetSection("system.webServer/staticContent");
                ConfigurationElementCollection oElements = oSection.GetCollection();

                // The new mapping is appended without checking for an existing entry with the same
                // extension.
                ConfigurationElement oMimeType = oElements.CreateElement("mimeMap");
                oMimeType["fileExtension"] = sExt;
                oMimeType["mimeType"] = sType;

                oElements.Add(oMimeType);
                oGestor.CommitChanges();
            }
            // The method returns true whenever it finishes; any failure reaches the caller as an
            // exception instead.
            return true;
        }
        public IEnumerable<IMimeType> GetMimeTypes()
        {
            // The list is filled while the ServerManager is open and returned after it is
            // disposed, so callers get plain values.
            List<IMimeType> lTypes = new List<IMimeType>();
            using (ServerManager oGestor = new ServerManager())
            {
                Configuration oConfiguration = oGestor.GetApplicationHostConfiguration();
                ConfigurationSection oSection = oConfiguration.GetSection("system.webServer/staticContent");
                ConfigurationElementCollection oElements = oSection.GetCollection();

                foreach (ConfigurationElement oMimeType in oElements)
                {
                    var sExt = oMimeType["fileExtension"].ToString();
                    var sType = oMimeType["mimeType"].ToString();
                    var t = new MimeType(sExt, sType);
                    lTypes.Add(t);
                }
            }

            return lTypes;
        }

        public IEnumerable<IIsapiCgiRestriction> GetIsapiCgiRestrictions()
        {
            using (ServerManager oGestor = new ServerManager())
            {
                Configuration oConfiguration = oGestor.GetApplicationHostConfiguration();
                ConfigurationSection oSection = oConfiguration.GetSection("system.webServer/security/isapiCgiRestriction");
                ConfigurationElementCollection oElements = oSection.GetCollection();

                List<IIsapiCgiRestriction> lRestrictions = new List<IIsapiCgiRestriction>();

                foreach (ConfigurationElement oISAPI in oElements)
                {
                    var sPath = oISAPI["path"].ToString();
                    // The stored allowed attribute is cast straight to bool.
                    var bAllowed = (bool)oISAPI["allowed"];
                    var sGroup = oISAPI["groupId"].ToString();
                    var sDesc = oISAPI["description"].ToString();
                    var restiction = new ADSI.IsapiCgiRestriction(sPath, bAllowed, sGroup, sDesc);
                    lRestrictions.Add(restiction);
                }

                // Returning from inside the using still disposes the ServerManager, after the list
                // has been fully built.
                return lRestrictions;
            }
        }

        public bool AllowIISExtension(string webExtention)
        {
            return AllowExtention(webExtention);
        }
        public bool DisallowIISExtension(string webExtention)
        {
            return DisallowExtention(webExtention);
        }

        #region PRIVATE METHODS

        IEnumerable<WaWebSite> ListWebSites()
        {
            using (var iis = new ServerManager())
            {
                // Note: ToList of all these so that we instantiate eagerly, otherwise we end up keeping reference
                // alive until app pool is enumerated again.
                return iis.Sites.Select(website => new WaWebSite(this, website)).ToList();
            }
        }

        public static IEnumerable<WaAppPool> ListAppPools()
        {
            using (var iis = new ServerManager())
            {
                // Note: ToList of all these so that we instantiate eagerly, otherwise we end up keeping reference
                // alive until app pool is enumerated again.
                return iis.ApplicationPools
                    .Select(appPool => new WaAppPool(appPool))
                    .ToList();
            }
        }

        public bool DisallowExtention(string sPath)
        {
            // An unknown path returns false and adds nothing; AddRestriction is the only way to
            // create a new entry.
            if (RestrictionExists(sPath))
            {
                // Null group and description tell UpdateRestriction to keep the stored values, so
                // only the allowed flag changes.
                UpdateRestriction(new ADSI.IsapiCgiRestriction(sPath, false, null, null));
                return true;
            }
            return false;
        }
        public bool AllowExtention(string sPath)
        {
            if (RestrictionExists(sPath))
            {
                UpdateRestriction(new ADSI.IsapiCgiRestriction(sPath, true, null, null));
                return true;
            }
            return false;
        }

        bool RestrictionExists(string sPath)
        {
            // The path match is exact and case-sensitive here, unlike the name lookups for pools
            // and sites.
            return GetIsapiCgiRestrictions().Any(restriction => restriction.Path == sPath);
        }
        bool UpdateRestriction(ADSI.IsapiCgiRestriction newRestriction)
        {
            using (ServerManager oGestor = new ServerManager())
            {
                Configuration oConfiguration = oGestor.GetApplicationHostConfiguration();
                ConfigurationSection oSection =
                    oConfiguration.GetSection("system.webServer/security/isapiCgiRestriction");
                ConfigurationElementCollection oElements = oSection.GetCollection();

                foreach (ConfigurationElement oIsapiCgiRestriction in oElements)
                {
                    string sPath = oIsapiCgiRestriction["path"].ToString();
                    // Only the first entry with this exact path is changed, and the commit happens
                    // inside the loop so the method returns straight after writing it.
                    if (sPath == newRestriction.Path)
                    {
                        oIsapiCgiRestriction["allowed"] = newRestriction.Allowed;
                        // Group and description are written only when given, so a null keeps the
                        // existing value rather than clearing it.
                        if (newRestriction.GroupId != null) oIsapiCgiRestriction["groupId"] = newRestriction.GroupId;
                        if (newRestriction.Description != null)
                            oIsapiCgiRestriction["description"] = newRestriction.Description;
                        oGestor.CommitChanges();
                        return true;
                    }
                }
            }

            // Reached when no entry matches, in which case nothing is committed.
            return false;
        }
        public void AddRestriction(ADSI.IsapiCgiRestriction restriction)
        {
            using (ServerManager oGestor = new ServerManager())
            {
                Configuration oConfiguration = oGestor.GetApplicationHostConfiguration();
                ConfigurationSection oSection =
                    oConfiguration.GetSection("system.webServer/security/isapiCgiRestriction");
                ConfigurationElementCollection oElements = oSection.GetCollection();
                // "add" is the element name used for entries in the isapiCgiRestriction
                // collection.
                ConfigurationElement oIsapiCgiRestriction = oElements.CreateElement("add");

                oIsapiCgiRestriction["path"] = restriction.Path;
                oIsapiCgiRestriction["allowed"] = restriction.Allowed;
                // Unlike UpdateRestriction, group and description are assigned as given, with no
                // null check.
                oIsapiCgiRestriction["groupId"] = restriction.GroupId;
                oIsapiCgiRestriction["description"] = restriction.Description;

                oElements.Add(oIsapiCgiRestriction);
                oGestor.CommitChanges();
            }
        }
        #endregion
    }
}
