using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Reflection;
using Garranix.Classes.IIS.Wrapper.Interfaces;

namespace Garranix.Classes.IIS.Wrapper.ADSI
{
    /// <summary>
    /// IIS 5 and 6 through ADSI, over the metabase at IIS://localhost. Sites and pools are listed
    /// at each Refresh; each change opens its own DirectoryEntry and commits it at once.
    /// </summary>
    public class ADSIWebServer : IWebServer
    {
        internal const string sIIS = "IIS://localhost";
        private const string sW3SVC = sIIS + "/W3SVC";
        private const string sAppPools = sW3SVC + "/AppPools";

        public ADSIWebServer()
        {
            // AppPools and WebSites are never null after construction.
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
            // IIS 5 has no pools, nor their AppPools entry.
            AppPools = DirectoryEntry.Exists(sAppPools)
                ? ListChildren(sAppPools, "IIsApplicationPool", p => new ADSIAppPool(p))
                : new List<ADSIAppPool>();
            WebSites = ListChildren(sW3SVC, "IIsWebServer", s => new ADSIWebSite(this, s));
        }

        public IEnumerable<IVirtualDir> GetAppPoolMembers(IAppPool appPool)
        {
            // AppPoolId is inherited, so a directory gives its application's pool.
            return WebSites.Cast<ADSIWebSite>().SelectMany(w => w.GetVDirStructure())
                .Where(item => string.Equals(item.Value.AppPool, appPool.Name))
                .Select(i => i.Value);
        }

        public void RemoveAppPool(string sName)
        {
            Remove(sAppPools, p => p.SchemaClassName == "IIsApplicationPool" && p.Name.ToLower() == sName.ToLower());
        }

        public void RemoveWebSite(string sName)
        {
            Remove(sW3SVC, s => s.SchemaClassName == "IIsWebServer"
                && Convert.ToString(s.Properties["ServerComment"].Value).ToLower() == sName.ToLower());
        }

        public IEnumerable<string> GetStructure()
        {
            return WebSites.SelectMany(w => w.GetStructure());
        }

        /// <summary>
        /// Pipeline mode and runtime version are IIS 7 settings, ignored here.
        /// </summary>
        public void CreateAppPool(string sName, AppPoolIdentity appPoolIdentity, ManagedPipelineMode managedPipelineMode, Version managedRuntimeVersion)
        {
            using (var pools = new DirectoryEntry(sAppPools))
            using (var pool = pools.Children.Add(sName, "IIsApplicationPool"))
            {
                ADSIAppPool.SetIdentityType(pool, appPoolIdentity);
                pool.CommitChanges();
            }
            Refresh();
        }

        /// <summary>
        /// The ASP.NET version is no metabase setting (aspnet_regiis sets the script maps), so
        /// aspNetVersion is ignored.
        /// </summary>
        public void CreateWebSite(string sName, string sPhysicalPath, string sAppPool, IEnumerable<IServerBinding> serverBindings, Version aspNetVersion)
        {
            var bindings = serverBindings.ToList();
            string sSite;
            using (var w3svc = new DirectoryEntry(sW3SVC))
            {
                // CreateNewSite gives the new site's number.
                sSite = sW3SVC + "/" + w3svc.Invoke("CreateNewSite", sName, bindings.Select(ADSIWebSite.ToMetabase).ToArray(), sPhysicalPath);
            }
            // CreateNewSite knows only ServerBindings: https ones go to SecureBindings, with the certificate.
            if (bindings.Any(ADSIWebSite.IsSecure))
                ADSIWebSite.WriteBindings(sSite, bindings);
            using (var root = new DirectoryEntry(sSite + "/ROOT"))
            {
                root.Properties["AppPoolId"].Value = sAppPool;
                root.CommitChanges();
            }
            Refresh();
        }

        public IWebSite FindWebSite(string siteName)
        {
            return WebSites.FirstOrDefault(webSite => webSite.Name.ToLower() == siteName.ToLower());
        }

        public IAppPool FindAppPool(string sName)
        {
            return AppPools.FirstOrDefault(appPool => appPool.Name.ToLower() == sName.ToLower());
        }

        public bool AddMimeType(string sExt, string sType)
        {
            return AddMimeType(sIIS + "/MimeMap", sExt, sType);
        }

        public IEnumerable<IMimeType> GetMimeTypes()
        {
            return ReadMimeTypes(sIIS + "/MimeMap");
        }

        public IEnumerable<IIsapiCgiRestriction> GetIsapiCgiRestrictions()
        {
            // "allowed,path,deletable,group,description"; the catch-alls ("0,*.dll") stop at the path.
            return ReadRestrictions().Select(s => s.Split(new[] { ',' }, 5))
                .Select(f => (IIsapiCgiRestriction)new IsapiCgiRestriction(f.ElementAtOrDefault(1) ?? "", f[0] == "1",
                    f.ElementAtOrDefault(3) ?? "", f.ElementAtOrDefault(4) ?? ""))
                .ToList();
        }

        public bool AllowIISExtension(string sWebExtention)
        {
            return SetRestriction(sWebExtention, true);
        }

        public bool DisallowIISExtension(string sWebExtention)
        {
            return SetRestriction(sWebExtention, false);
        }

        internal static object GetCom(object comObject, string sProperty)
        {
            return comObject.GetType().InvokeMember(sProperty, BindingFlags.GetProperty, null, comObject, null);
        }

        internal static void SetCom(object comObject, string sProperty, object value)
        {
            comObject.GetType().InvokeMember(sProperty, BindingFlags.SetProperty, null, comObject, new[] { value });
        }

        /// <summary>
        /// Replaces a multi-valued property; no values clear it.
        /// </summary>
        internal static void SetValues(DirectoryEntry entry, string sProperty, object[] values)
        {
            if (values.Length == 0)
                entry.Properties[sProperty].Clear();
            else
                entry.Properties[sProperty].Value = values;
        }

        /// <summary>
        /// MimeMap holds IIsMimeType COM objects, made through the "MimeMap" ProgID.
        /// </summary>
        internal static bool AddMimeType(string sAdsPath, string sExt, string sType)
        {
            using (var entry = new DirectoryEntry(sAdsPath))
            {
                var mimeType = Activator.CreateInstance(Type.GetTypeFromProgID("MimeMap", true));
                SetCom(mimeType, "Extension", sExt);
                SetCom(mimeType, "MimeType", sType);
                entry.Properties["MimeMap"].Add(mimeType);
                entry.CommitChanges();
            }
            return true;
        }

        internal static IEnumerable<IMimeType> ReadMimeTypes(string sAdsPath)
        {
            using (var entry = new DirectoryEntry(sAdsPath))
            {
                return entry.Properties["MimeMap"].Cast<object>()
                    .Select(m => (IMimeType)new MimeType((string)GetCom(m, "Extension"), (string)GetCom(m, "MimeType")))
                    .ToList();
            }
        }

        private static List<T> ListChildren<T>(string sAdsPath, string sClass, Func<DirectoryEntry, T> create)
        {
            // Eagerly, so that no DirectoryEntry stays open after the listing.
            var list = new List<T>();
            using (var parent = new DirectoryEntry(sAdsPath))
            {
                foreach (DirectoryEntry child in parent.Children)
                {
                    using (child)
                    {
                        if (child.SchemaClassName == sClass)
                            list.Add(create(child));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Deletes the first child that matches, then refreshes; nothing happens when none does.
        /// </summary>
        private void Remove(string sAdsPath, Func<DirectoryEntry, bool> match)
        {
            using (var parent = new DirectoryEntry(sAdsPath))
            {
                var found = parent.Children.Cast<DirectoryEntry>().FirstOrDefault(match);
                if (found == null) return;
                using (found)
                    found.DeleteTree();
            }
            Refresh();
        }

        private static string[] ReadRestrictions()
        {
            using (var w3svc = new DirectoryEntry(sW3SVC))
                return w3svc.Properties["WebSvcExtRestrictionList"].Cast<object>().Select(o => o.ToString()).ToArray();
        }

        /// <summary>
        /// Changes the allowed field of the entry whose path is exactly sPath; false when none is.
        /// </summary>
        private static bool SetRestriction(string sPath, bool bAllowed)
        {
            var list = ReadRestrictions();
            var n = Array.FindIndex(list, s => s.Split(',').ElementAtOrDefault(1) == sPath);
            if (n < 0) return false;
            list[n] = (bAllowed ? "1" : "0") + list[n].Substring(list[n].IndexOf(','));
            using (var w3svc = new DirectoryEntry(sW3SVC))
            {
                SetValues(w3svc, "WebSvcExtRestrictionList", list);
                w3svc.CommitChanges();
            }
            return true;
        }
    }
}
