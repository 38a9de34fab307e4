/*
 * Wraps IIS administration behind one facade. The constructor reads the installed IIS version once
 * and picks an ADSI-backed server for majors 5 and 6, or a WebAdministration-backed one for 7 and
 * up; site, pool, MIME and extension calls then go through that one IWebServer instance. Most
 * path-based members take "Site/dir/..." strings, cut the site name off before the first '/', and
 * look up the site and then the virtual directory. They report a missing site or directory as a
 * neutral result rather than an exception. WebDAV detection and ASP.NET registration work outside
 * the server object, against files, the registry and external tools.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Garranix.Classes.IIS.Wrapper.ADSI;
using Garranix.Classes.IIS.Wrapper.Interfaces;
using Garranix.Classes.IIS.Wrapper.WebAdministration;

namespace Garranix.Classes.IIS.Wrapper
{
    public class GalraFen
    {
        /// <summary>
        /// Backend chosen in the constructor; it is never null afterwards, because the constructor
        /// throws when no backend matches.
        /// </summary>
        private readonly IWebServer _webServer;
        /// <summary>
        /// Cached at construction and read by SupportsAnonymousWebDAV; IsWebDAVInstalled queries
        /// the version again instead.
        /// </summary>
        private readonly Version _iisVersion;

        public bool SupportsMultipleWebSites { get; private set; }
        public bool SupportsSNI { get; private set; }

        public GalraFen()
        {
            _iisVersion = Tools.GetIISVersion();
            _webServer = null;
            TheLog.WriteLine("IIS Version: {0}",_iisVersion);
            // Majors 5 and 6 get ADSI and majors 7 and above get WebAdministration; these ranges
            // don't overlap, so major 4 or lower leaves _webServer null and reaches the throw
            // below.
            if (_iisVersion.Major > 4 && _iisVersion.Major < 7)
            {
                _webServer = new ADSIWebServer();
            }
            if(_iisVersion.Major > 6)
            {
                _webServer = new WaWebServer();
            }
            // Multiple sites start at major 6 and SNI at major 8, e.g. 5.1 gives neither and 7.5
            // gives only multiple sites.
            SupportsMultipleWebSites = _iisVersion.Major > 5;
            SupportsSNI = _iisVersion.Major >= 8;

            if (_webServer == null)
            {
                throw new Exception("Unsupported IIS version.");
            }
        }

        /// <summary>
        /// Returns -1 when the site or directory is missing or the backend can't report the value,
        /// so callers can't tell these cases apart. sPath must contain a '/', because Substring(0,
        /// -1) throws ArgumentOutOfRangeException; e.g. "MySite/images" gives site "MySite".
        /// </summary>
        public double GetCacheControlMaxAge(string sPath)
        {
            var siteName = sPath.Substring(0, sPath.IndexOf('/'));
            var web = _webServer.FindWebSite(siteName);

            if (web == null) return -1;

            // The full path, site prefix included, is what FindVirtualDirectory receives, not just
            // the part after the site.
            var dir = web.FindVirtualDirectory(sPath);
            if (dir == null) return -1;

            try
            {
                return dir.CacheControlMaxAge;
            }
            catch (NotSupportedException ex)
            {
                TheLog.WriteLine(ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Returns false for a missing site or directory, or when the backend rejects the setting,
        /// which is logged as a warning; true means the property was assigned.
        /// </summary>
        public bool SetCacheControlMaxAge(string sPath, double nMaxAge)
        {
            var sSite = sPath.Substring(0, sPath.IndexOf('/'));
            var web = _webServer.FindWebSite(sSite);
            if (web == null) return false;

            var dir = web.FindVirtualDirectory(sPath);
            if (dir == null) return false;

            try
            {
                dir.CacheControlMaxAge = nMaxAge;
                return true;
            }
            catch (NotSupportedException ex)
            {
                TheLog.WriteLine(LogType.Warning, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Same lookup and failure handling as SetCacheControlMaxAge, applied to directory
        /// browsing.
        /// </summary>
        public bool SetDirBrowsing(string sPath, bool bEnabled)
        {
            var sSite = sPath.Substring(0, sPath.IndexOf('/'));
            var web = _webServer.FindWebSite(sSite);
            if (web == null) return false;

            var dir = web.FindVirtualDirectory(sPath);
            if (dir == null) return false;

            try
            {
                dir.DirBrowsing = bEnabled;
                return true;
            }
            catch (NotSupportedException ex)
            {
                TheLog.WriteLine(LogType.Warning, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// False means disabled, missing site or directory, or unsupported, since all four paths
        /// return the same value.
        /// </summary>
        public bool GetDirBrowsing(string sPath)
        {
            var sSite = sPath.Substring(0, sPath.IndexOf('/'));
            var web = _webServer.FindWebSite(sSite);
            if (web == null) return false;

            var dir = web.FindVirtualDirectory(sPath);
            if (dir == null) return false;

            try
            {
                return dir.DirBrowsing;
            }
            catch (NotSupportedException ex)
            {
                TheLog.WriteLine(LogType.Warning, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true even when the directory-level setter is unsupported and the value is
        /// written to the whole site instead, so true doesn't mean only this directory changed.
        /// False comes only from a missing site or directory.
        /// </summary>
        public bool SetAllowKeepAlive(string sPath, bool bAllowKeepAlive)
        {
            var sSite = sPath.Substring(0, sPath.IndexOf('/'));
            var web = _webServer.FindWebSite(sSite);
            if (web == null) return false;

            var dir = web.FindVirtualDirectory(sPath);
            if (dir == null) return false;

            try
            {
                dir.AllowKeepAlive = bAllowKeepAlive;
            }
            catch (NotSupportedException)
            {
                TheLog.WriteLine("VDir AllowKeepAlive not supported, falling back to Website settings");
                // The fallback goes through the site object's own setter, so its scope is the site
                // rather than the requested directory.
                web.SetAllowKeepAlive(bAllowKeepAlive);
            }
            return true;
        }

        /// <summary>
        /// Mirrors the setter: when the directory can't report keep-alive, the site-level value is
        /// returned instead.
        /// </summary>
        public bool GetAllowKeepAlive(string sPath)
        {
            var sSite = sPath.Substring(0, sPath.IndexOf('/'));
            var web = _webServer.FindWebSite(sSite);
            if (web == null) return false;

            var dir = web.FindVirtualDirectory(sPath);
            if (dir == null) return false;

            try
            {
                return dir.AllowKeepAlive;
            }
            catch (NotSupportedException)
            {
                TheLog.WriteLine("VDir AllowKeepAlive not supported, falling back to Website settings");
                return web.GetAllowKeepAlive();
            }
        }

        /// <summary>
        /// Returns false when the site or directory is missing or the backend can't set SSL flags.
        /// </summary>
        public bool SetSSLAccess(string sPath, AccessSSLFlagsEnum accessSSLFlags)
        {
            var site = sPath.Substring(0, sPath.IndexOf('/'));
            var web = _webServer.FindWebSite(site);
            if (web == null) return false;

            var dir = web.FindVirtualDirectory(sPath);
            if (dir == null) return false;

            try
            {
                dir.AccessSSLFlags = accessSSLFlags;
                return true;
            }
            catch (NotSupportedException)
            {
                TheLog.WriteLine(LogType.Warning, "AccessSSLFlags is not supported");
                return false;
            }
        }

        /// <summary>
        /// AccessSSLFlagsEnum.None doubles as the result for missing site, missing directory and
        /// unsupported backend.
        /// </summary>
        public AccessSSLFlagsEnum GetSSLAccess(string sPath)
        {
            var site = sPath.Substring(0, sPath.IndexOf('/'));
            var web = _webServer.FindWebSite(site);
            if (web == null) return AccessSSLFlagsEnum.None;

            var dir = web.FindVirtualDirectory(sPath);
            if (dir == null) return AccessSSLFlagsEnum.None;

            try
            {
                return dir.AccessSSLFlags;
            }
            catch (NotSupportedException)
            {
                TheLog.WriteLine(LogType.Warning, "AccessSSLFlags is not supported");
                return AccessSSLFlagsEnum.None;
            }
        }



        /// <summary>
        /// Tries the site with Id 1 first. Only when no site has that Id does it probe two fixed
        /// names in order, each probe refreshing the server through WebSiteExists. Returns null if
        /// nothing matches.
        /// </summary>
        public string GetDefaultWebSite()
        {
            var sSite = GetWebSiteNameById(1);
            if (sSite == null)
            {
                if (WebSiteExists("Default Web site"))
                    sSite = "Default Web Site";
                else if (WebSiteExists("Standaardwebsite"))
                    sSite = "Standaardwebsite";
            }
            
            TheLog.WriteLine("Default Web Site: " + sSite);
            return sSite;
        }

        public IEnumerable<string> GetStructure()
        {
            return _webServer.GetStructure();
        }

        /// <summary>
        /// Returns null, not an empty sequence, when the site doesn't exist.
        /// </summary>
        public IEnumerable<string> GetStructure(string sWebSiteName)
        {
            var web = _webServer.FindWebSite(sWebSiteName);
            if (web == null) return null;
            return web.GetStructure();
        }

        /// <summary>
        /// The LINQ query is deferred, so sites are examined when the result is enumerated, not at
        /// call time. Every site with at least one binding on the port is yielded, e.g. two sites
        /// bound to 80 give two names.
        /// </summary>
        public IEnumerable<string> GetWebSiteNameByPort(int port)
        {
            var web = _webServer.WebSites.Where(w => w.ServerBindings.Any(p => p.Port == port));
            return web.Select(w => w.Name);
        }

        /// <summary>
        /// Linear scan that returns the first site with a matching Id, or null if none match.
        /// </summary>
        public string GetWebSiteNameById(int id)
        {
            foreach (var webSite in _webServer.WebSites)
            {
                if (webSite.Id == id)
                {
                    return webSite.Name;
                }
            }
            return null;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if two sites report the same Id.
        /// </summary>
        public Dictionary<long, string> GetWebSiteNamesIds()
        {
            var retVal = new Dictionary<long, string>();
            foreach (var webSite in _webServer.WebSites)
            {
                retVal.Add(webSite.Id, webSite.Name);
            }
            return retVal;
        }

        /// <summary>
        /// Each restriction becomes "path: Allow" or "path: Deny", in the order the backend returns
        /// them.
        /// </summary>
        public List<string> GetIsapiCgiRestrictions()
        {
            var retVal = new List<string>();

            var restrictions = _webServer.GetIsapiCgiRestrictions();
            foreach (var restriction in restrictions)
            {
                retVal.Add(restriction.Path + ": " + (restriction.Allowed ? "Allow" : "Deny"));
            }

            return retVal;
        }

        public bool AllowIISExtension(string sWebExtentions)
        {
            return _webServer.AllowIISExtension(sWebExtentions);
        }

        public bool DisallowIISExtension(string sWebExtentions)
        {
            return _webServer.DisallowIISExtension(sWebExtentions);
        }

        /// <summary>
        /// Does nothing if the pool doesn't exist. Otherwise it removes the pool's member
        /// directories and sites, but leaves the pool itself in place.
        /// </summary>
        public void ClearAppPool(string sName)
        {
            var appPool = _webServer.FindAppPool(sName);
            if (appPool == null) return;

            CleanUpAppPool(appPool);
        }

        public void Refresh()
        {
            _webServer.Refresh();
        }

        /// <summary>
        /// Refreshes before the lookup so sites created or removed since the last load are seen;
        /// each call pays for a refresh.
        /// </summary>
        public bool WebSiteExists(string sWebSite)
        {
            _webServer.Refresh();
            var webSite = _webServer.FindWebSite(sWebSite);
            return (webSite != null);
        }

        /// <summary>
        /// Returns true both when the pool was removed and when it was already absent, so repeated
        /// calls succeed.
        /// </summary>
        public bool RemoveAppPool(string sName)
        {
            var appPool = _webServer.FindAppPool(sName);
            if (appPool == null) return true;

            _webServer.RemoveAppPool(appPool.Name);
            TheLog.WriteLine("Removed AppPool '{0}'",sName);

            return true;
        }

        /// <summary>
        /// An existing pool is left untouched; its identity, pipeline mode and runtime are not
        /// compared or updated. managedRuntimeVersion is parsed only on creation and must fit the
        /// Version format, such as "4.0", or the Version constructor throws.
        /// </summary>
        public bool CreateAppPool(string sName, AppPoolIdentity appPoolIdentity, ManagedPipelineMode managedPipelineMode, string managedRuntimeVersion)
        {
            var appPool = _webServer.FindAppPool(sName);
            if (appPool != null) return true;

            _webServer.CreateAppPool(sName, appPoolIdentity, managedPipelineMode, new Version(managedRuntimeVersion));

            TheLog.WriteLine("Created AppPool '{0}'", sName);
            return true;
        }

        /// <summary>
        /// Entries are classified by their FullPath. Sites are collected during the loop and
        /// removed only after the member enumeration has finished.
        /// </summary>
        private void CleanUpAppPool(IAppPool appPool)
        {
            TheLog.WriteLine("Removing all items in appPool '{0}'", appPool.Name);
            var sites = new List<string>();
            foreach (var vdir in _webServer.GetAppPoolMembers(appPool))
            {
                // More than one '/' marks a directory below a site, e.g. "Site/app/" has first '/'
                // at 4 and last at 8, so it is removed as a directory; "Site/" has both at 4 and
                // counts as a site root.
                if (vdir.FullPath.IndexOf('/') != vdir.FullPath.LastIndexOf('/'))
                {
                    RemoveVirtualDirectory(vdir.FullPath);
                }
                else
                {
                    var i = vdir.FullPath.IndexOf("/");
                    // A path with no '/' at all is taken whole as the site name.
                    if (i < 0) i = vdir.FullPath.Length;
                    var sSite = vdir.FullPath.Substring(0, i);
                    sites.Add(sSite);
                }
            }
            foreach (var sSite in sites)
            {
                RemoveWebSite(sSite);
            }
        }

        /// <summary>
        /// Returns true when the site or directory is already absent, which lets CleanUpAppPool and
        /// repeated calls proceed without errors.
        /// </summary>
        public bool RemoveVirtualDirectory(string sPath)
        {
            var sSite = sPath.Substring(0, sPath.IndexOf('/'));
            var web = _webServer.FindWebSite(sSite);
            if (web == null) return true;

            var dir = web.FindVirtualDirectory(sPath);
            if (dir == null) return true;

            web.RemoveVirtualDirectory(dir);
            // The log label depends only on a trailing slash: "Site/app/" logs Application and
            // "Site/app" logs VDir; the directory's real type is not checked.
            var sdv = sPath.EndsWith("/") ? "Application" : "VDir";
            TheLog.WriteLine("Removed {0} '{1}' in WebSite '{2}'", sdv, sPath, sSite);

            // Pauses 200 ms per removal, so CleanUpAppPool over many directories accumulates this
            // delay.
            Thread.Sleep(200);
            return true;
        }

        /// <summary>
        /// Returns true when the site is already absent. Refreshes after removal so later lookups
        /// through the same server no longer see the site.
        /// </summary>
        public bool RemoveWebSite(string sWebSiteName)
        {
            var web = _webServer.FindWebSite(sWebSiteName);
            if (web == null) return true;

            _webServer.RemoveWebSite(sWebSiteName);
            TheLog.WriteLine("Removed WebSite '{0}'", sWebSiteName);

            _webServer.Refresh();

            return true;
        }


        /// <summary>
        /// Site with one binding
        /// </summary>
        /// <param name="sName"></param>
        /// <param name="sPhysicalPath"></param>
        /// <param name="appPool"></param>
        /// <param name="aspNetVersion"></param>
        /// <param name="binding"></param>
        /// <returns></returns>
        public bool CreateWebSite(string sName, string sPhysicalPath, string appPool, string aspNetVersion, ServerBinding binding)
        {
            // Wraps the single binding in a list and delegates to the multi-binding overload.
            return CreateWebSite(sName, sPhysicalPath, appPool, aspNetVersion, new List<ServerBinding>{binding});
        }
        
        /// <summary>
        /// Site with multiple bindings
        /// </summary>
        /// <param name="sName"></param>
        /// <param name="sPhysicalPath"></param>
        /// <param name="appPool"></param>
        /// <param name="aspNetVersion"></param>
        /// <param name="bindings"></param>
        /// <returns></returns>
        public bool CreateWebSite(string sName, string sPhysicalPath, string appPool, string aspNetVersion, IEnumerable<ServerBinding> bindings)
        {
            // For an existing site, only the root application's physical path and pool are
            // updated; bindings and aspNetVersion are ignored, and the version string is parsed
            // only on creation.
            var web = _webServer.FindWebSite(sName);
            if (web == null)
            {
                _webServer.CreateWebSite(sName, sPhysicalPath, appPool, bindings, new Version(aspNetVersion));
            } 
            else
            {
                web.RootApp.PhysicalPath = sPhysicalPath;
                web.RootApp.AppPool = appPool;
            }
            
            // Success is judged by finding the site after a refresh, so true covers both the
            // create and the update path.
            _webServer.Refresh();
            var retVal = _webServer.FindWebSite(sName) != null;
            if(retVal) TheLog.WriteLine("Created/Updated Website '" + sName + "'");
            
            return retVal;
        }


        public bool CreateVirtualDirectory(string sPath, string sPhysicalPath, AuthFlags authFlags = AuthFlags.Anonymous, AccessFlags accessFlags = AccessFlags.AccessRead | AccessFlags.AccessScript)
        {
            var sWebSite = sPath.Substring(0, sPath.IndexOf('/'));
            // The parent is always the site root: for "MySite/app/sub" the first '/' is at 6, so
            // the parent is "MySite/" and the new directory is "/app/sub". This holds as long as a
            // '/' appears before the path's end.
            var sParentVDirPath = sPath.Substring(0, Tools.RemoveTrailingSlash(sPath).IndexOf('/') + 1);
            var sNewVDir = sPath.Substring(Tools.RemoveTrailingSlash(sPath).IndexOf('/'));

            var web = _webServer.FindWebSite(sWebSite);
            if (web == null) throw new FileNotFoundException(string.Format("Website '{0}' not found in IIS", sWebSite));

            //Already exists?
            var existsDir = web.FindVirtualDirectory(sPath);
            // An existing directory yields true without changing its physical path, authentication
            // or access flags.
            if (existsDir != null) return true;

            // The physical folder is created before the IIS entry that points at it.
            Tools.CreateDirectory(sPhysicalPath);

            // The new directory is created under the site root with the whole remainder as its
            // name, even for nested paths.
            var rootApp = web.FindVirtualDirectory(sParentVDirPath);
            rootApp.CreateVirtualDirectory(sNewVDir, sPhysicalPath, authFlags, accessFlags);

            TheLog.WriteLine("Created Virtual Directory '{0}' in WebSite '{1}'", sNewVDir, sWebSite);

            // Pauses 200 ms before returning, as RemoveVirtualDirectory does.
            Thread.Sleep(200);
            return true;
        }

        /// <summary>
        /// Splits sPath exactly like CreateVirtualDirectory; sName is the application name passed
        /// separately from the path segment, and an existing directory at sPath returns true
        /// unchanged.
        /// </summary>
        public bool CreateApplication(string sName, string sPath, string sPhysicalPath, string sApplicationPool, string aspNetVersion, AuthFlags authFlags = AuthFlags.Anonymous, AccessFlags accessFlags = AccessFlags.AccessRead | AccessFlags.AccessScript)
        {
            var sWebSite = sPath.Substring(0, sPath.IndexOf('/'));
            var sParentVDirPath = sPath.Substring(0, Tools.RemoveTrailingSlash(sPath).IndexOf('/') + 1);
            var sNewVDir = sPath.Substring(Tools.RemoveTrailingSlash(sPath).IndexOf('/'));

            var web = _webServer.FindWebSite(sWebSite);
            if (web == null) throw new FileNotFoundException(string.Format("Website '{0}' not found in IIS", sWebSite));

            var existsDir = web.FindVirtualDirectory(sPath);
            if (existsDir != null) return true;

            Tools.CreateDirectory(sPhysicalPath);

            var rootApp = web.FindVirtualDirectory(sParentVDirPath);
            // The creation runs in the local function RetryCall, handed to Retry.OnEx with a count
            // of 3. Its boolean result is discarded, and the method returns true once OnEx
            // returns.
            Retry.OnEx<bool>(3, RetryCall);

            Thread.Sleep(200);
            return true;

            // Captures rootApp, the split path and the settings from the enclosing method. The
            // pool isolation mode is fixed to PooledProcess, and aspNetVersion is parsed into a
            // Version on each invocation.
            bool RetryCall()
            {
                rootApp.CreateApplication(sName, sNewVDir, sPhysicalPath, sApplicationPool, new Version(aspNetVersion), authFlags, accessFlags, AppIsolated.PooledProcess);
                TheLog.WriteLine("Created Application '{0}' in WebSite '{1}'", sNewVDir, sWebSite);
                return true;
            }
        }


        /// <summary>
        /// Runs the 32-bit aspnet_regiis with "-ir -enable" unconditionally, and the 64-bit one
        /// only when its file exists. An exit code of 0 logs Success; results are only logged,
        /// never returned.
        /// </summary>
        public void InstallASPNET20InIIS()
        {
            var sNetDir = Environment.ExpandEnvironmentVariables("%windir%\\Microsoft.NET\\Framework\\v2.0.50727");
            var sNetDir64 = Environment.ExpandEnvironmentVariables("%windir%\\Microsoft.NET\\Framework64\\v2.0.50727");
            var sInstUtil = Path.Combine(sNetDir, "aspnet_regiis.exe");
            var sInstUtil64 = Path.Combine(sNetDir64, "aspnet_regiis.exe");

            int rv;
            TheLog.WriteLine("Installing ASP.NET 2.0 to IIS");
            Tools.RunProcess(sInstUtil, "-ir -enable", out rv);
            TheLog.WriteLine(rv == 0 ? "Success" : "Failed");

            if (File.Exists(sInstUtil64))
            {
                TheLog.WriteLine("Installing ASP.NET 2.0 (x64) to IIS");
                Tools.RunProcess(sInstUtil64, "-ir -enable", out rv);
                TheLog.WriteLine(rv == 0 ? "Success" : "Failed");
            }
        }

        /// <summary>
        /// Same sequence as the 2.0 installer, against the v4.0.30319 framework folders.
        /// </summary>
        public void InstallASPNET40InIIS()
        {
            var sNetDir = Environment.ExpandEnvironmentVariables("%windir%\\Microsoft.NET\\Framework\\v4.0.30319");
            var sNetDir64 = Environment.ExpandEnvironmentVariables("%windir%\\Microsoft.NET\\Framework64\\v4.0.30319");
            var sInstUtil = Path.Combine(sNetDir, "aspnet_regiis.exe");
            var sInstUtil64 = Path.Combine(sNetDir64, "aspnet_regiis.exe");

            int rv;
            TheLog.WriteLine("Installing ASP.NET 4.0 to IIS");
            Tools.RunProcess(sInstUtil, "-ir -enable", out rv);
            TheLog.WriteLine(rv == 0 ? "Success" : "Failed");

            if (File.Exists(sInstUtil64))
            {
                TheLog.WriteLine("Installing ASP.NET 4.0 (x64) to IIS");
                Tools.RunProcess(sInstUtil64, "-ir -enable", out rv);
                TheLog.WriteLine(rv == 0 ? "Success" : "Failed");
            }
        }

        /// <summary>
        /// Requires httpext.dll under InetSrv of the 64-bit system folder and the "iis_webdav"
        /// feature reported as Enabled; a missing file returns false without querying the feature.
        /// </summary>
        private bool IIS6_IsWebDAVInstalled()
        {
            var sDavOperatePath = Tools.Get64bitSystem32Folder();
            var sWebDAVPath = Path.Combine(sDavOperatePath, "InetSrv\\httpext.dll");

            if (File.Exists(sWebDAVPath))
            {
                var sSvc = TORLADORFeatureManager.GetFeature("iis_webdav");
                return (sSvc != null && sSvc.InstallState == FeatureStatus.Enabled);
            }
            return false;
        }

        /// <summary>
        /// Reads the 64-bit registry view and reports true if either of the two uninstall keys
        /// exists; OpenSubKey returns null for a missing key, and the using blocks dispose whatever
        /// was opened.
        /// </summary>
        private bool IIS7_IsWebDAVInstalled()
        {
            using (var registryBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var uninstallKey = registryBaseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{C4C36B6D-0400-4160-B9A1-7F0E44F626ED}"))
            using (var uninstallKey2 = registryBaseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{E59555E2-6572-4BA5-90A9-3D2327739979}"))
            {
                return uninstallKey != null || uninstallKey2 != null;
            }
        }

        /// <summary>
        /// Needs both the Components value "WebDAV" equal to "1" and webdav.dll present. An absent
        /// value reads as "0", and a missing Components key returns false immediately.
        /// </summary>
        private bool IIS75_IsWebDAVInstalled()
        {
            var sDavOperatePath = Tools.Get64bitSystem32Folder();
            var sWebDAVPath = Path.Combine(sDavOperatePath, "InetSrv\\webdav.dll");
            using (var registryBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using(var registryKey  = registryBaseKey.OpenSubKey(@"Software\Microsoft\InetStp\Components"))
            {
                if (registryKey == null) return false;
                var sVal = registryKey.GetValue("WebDAV","0").ToString();
                return sVal == "1" && File.Exists(sWebDAVPath);
            }
        }

        /// <summary>
        /// Same two-step check as the IIS 6 variant, using webdav.dll and the "IIS-WebDAV" feature
        /// name.
        /// </summary>
        private bool IIS8_IsWebDAVInstalled()
        {
            var sDavOperatePath = Tools.Get64bitSystem32Folder();
            var sWebDAVPath = Path.Combine(sDavOperatePath, "InetSrv\\webdav.dll");

            if(File.Exists(sWebDAVPath))
            {
                var sSvc = TORLADORFeatureManager.GetFeature("IIS-WebDAV");
                return (sSvc != null && sSvc.InstallState == FeatureStatus.Enabled);
            }
            return false;
        }

        public bool IsWebDAVInstalled()
        {
            var version = Tools.GetIISVersion();
            // Folds the version into one number, e.g. 7.5 becomes 75, 8.5 becomes 85 and 10.0
            // becomes 100.
            var twoDigitVersion = version.Major*10 + version.Minor;
            switch (twoDigitVersion)
            {
                case 50:
                // 5.0 and 5.1 are treated as installed without inspecting anything.
                case 51: //If we are unable to test the underlying webdav components are installed, we should assume it's there
                    return true;

                case 60:
                    return  IIS6_IsWebDAVInstalled();

                case 70:
                    return IIS7_IsWebDAVInstalled();

                case 75:
                    return IIS75_IsWebDAVInstalled();

                case 80:
                case 85:
                case 100:
                    return IIS8_IsWebDAVInstalled();

                default:
                    // Any unlisted value above 85, e.g. 11.0 as 110, uses the newest check with a
                    // warning; unlisted lower values, e.g. 4.0 as 40, log a warning and return
                    // false.
                    if(twoDigitVersion > 85)
                    {
                        TheLog.WriteLine(LogType.Warning, "IsWebDAVInstalled: Unknown IIS Version: {0}, falling back to windows 8 function", version);
                        return IIS8_IsWebDAVInstalled();
                    }
                    TheLog.WriteLine(LogType.Warning,"Unknown IIS Version: {0}", version);
                    return false;
            }
        }

        /// <summary>
        /// Extensions are compared case-insensitively, e.g. ".PNG" matches ".png". When the
        /// extension already exists, the method returns true without touching its MIME type;
        /// otherwise the backend's result for the add is returned.
        /// </summary>
        public bool AddMimeType(string sExt, string sType)
        {
            var items = _webServer.GetMimeTypes();
            bool bok = false;
            foreach (var item in items)
            {
                if (string.Equals(item.Extention, sExt, StringComparison.OrdinalIgnoreCase)) bok = true;
            }
            if (!bok)
                return _webServer.AddMimeType(sExt, sType);
            return true;
        }

        public IEnumerable<string> GetMimeTypes()
        {
            // Formats each entry as "extension - type".
            return _webServer.GetMimeTypes().Select(item => item.Extention + " - " + item.Type);
        }

        /// <summary>
        /// Returns false if DefaultAppPool doesn't exist. It stops a running pool before changing
        /// the identity and always starts it afterwards, so a pool that was stopped ends up
        /// running.
        /// </summary>
        public bool SetDefAppPoolIdentity2LocalSystem()
        {
            var appPool = _webServer.FindAppPool("DefaultAppPool");
            if (appPool == null) return false;
            
            if (appPool.IsRunning())
                appPool.Stop();
            
            appPool.AppPoolIdentityType = AppPoolIdentity.LocalSystem;
            
            appPool.Start();

            return true;
        }

        public bool SetWebDAVAuthoring(string sWebSite, bool bEnabled)
        {
            var web = _webServer.FindWebSite(sWebSite);
            if (web == null) return false;

            // Returns false for a missing site; otherwise the site's own result is passed through.
            return web.SetWebDAVAuthoring(bEnabled);
        }

        /// <summary>
        /// Returns an empty list for a missing site; otherwise one port per binding, so several
        /// bindings on the same port repeat it.
        /// </summary>
        public IEnumerable<int> GetWebsitePorts(string sWebSite)
        {
            var web = _webServer.FindWebSite(sWebSite);
            if (web == null) return new List<int>();

            return web.ServerBindings.Select(b => b.Port);
        }

        /// <summary>
        /// A null host matches any host, and the first binding with the port wins. A missing site
        /// or binding yields an empty array rather than null.
        /// </summary>
        public byte[] GetWebsiteCertificateHash(string sWebSite, int nPort, string host)
        {
            var web = _webServer.FindWebSite(sWebSite);
            if (web == null) return new byte[0];

            var binding = web.ServerBindings.FirstOrDefault(sb => sb.Port == nPort && (host == null || sb.Host == host));
            if (binding != null) return binding.CertificateHash;

            return new byte[0];
        }

        public bool AddWebDAVAuthoringRule(string sWebSite, string sUsers, string sRoles, string sPath, WebDAVAccess webDAVAccess)
        {
            // The single rule is built before the site lookup, so it is constructed even when the
            // site is missing.
            var lRules = new List<IWebDAVAuthoringRule>
                         {
                             new WebDAVAuthoringRule(sUsers, sRoles, sPath, webDAVAccess),
                         };

            var web = _webServer.FindWebSite(sWebSite);
            if (web == null) return false;

            web.AddWebDAVAuthoringRules(lRules);
            return true;
        }

        /// <summary>
        /// The rule set is converted before any lookup. On success the directory's IPRules are
        /// replaced as a whole, not merged.
        /// </summary>
        public bool SetIPSecurity(string sPath, RuleSet ruleSet)
        {
            var iprules = Tools.CreateRuleSet(ruleSet);
            var sSiteName = sPath.Substring(0, sPath.IndexOf('/'));

            var web = _webServer.FindWebSite(sSiteName);
            if (web == null) return false;

            var dir = web.FindVirtualDirectory(sPath);
            if (dir == null) return false;

            TheLog.WriteLine(string.Format("Setting '{0}' rules on '{1}'",ruleSet, dir.FullPath));
            dir.IPRules = iprules;
            return true;
        }

        /// <summary>
        /// Returns null for a missing site or directory.
        /// </summary>
        public IPRules GetIPSecurity(string sPath)
        {
            var sSite = sPath.Substring(0, sPath.IndexOf('/'));

            var web = _webServer.FindWebSite(sSite);
            if (web == null) return null;

            var dir = web.FindVirtualDirectory(sPath);
            if (dir == null) return null;
            return dir.IPRules;
        }

        /// <summary>
        /// True exactly when the constructor chose the ADSI backend, since lower majors throw
        /// there.
        /// </summary>
        public bool SupportsAnonymousWebDAV()
        {
            return _iisVersion.Major < 7;
        }

        /// <summary>
        /// A binding matching both host and port is updated in place; otherwise a new one is added
        /// on IP "*". Returns true whenever the site exists.
        /// </summary>
        public bool AddWebsiteBinding(string sWebSite, string hostname, bool serverNameIndication, int port, string protocol, byte[] certHash, string certStore)
        {
            var web = _webServer.FindWebSite(sWebSite);
            if (web == null) return false;

            var bindings = web.ServerBindings.ToList();
            var sb = bindings.FirstOrDefault(b => b.Host == hostname && b.Port == port);
            if(sb != null)
            {
                sb.ServerNameIndication = serverNameIndication;
                sb.Protocol = protocol;
                sb.CertificateStoreName = certStore;
                sb.CertificateHash = certHash;
            } else
            {
                bindings.Add(new ServerBinding(hostname, serverNameIndication, "*", port, protocol, false, certHash, certStore));
            }
            // The edited or extended list is written back as a whole through the ServerBindings
            // setter.
            web.ServerBindings = bindings;
            return true;
        }
    }
}
