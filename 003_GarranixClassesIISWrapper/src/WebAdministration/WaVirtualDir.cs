/*
 * Wraps one IIS directory entry by the site name, application path and directory path read at
 * listing time, and finds the live site, application or directory again by them on each call.
 * Settings are read with ReadSection and written with ChangeSection at LocationPath in
 * applicationHost.config. Structural changes go through Change, so a new directory or application
 * and its access settings are committed together.
 */
using System;
using System.Linq;
using Microsoft.Web.Administration;
using Garranix.Classes.IIS.Wrapper.Interfaces;

namespace Garranix.Classes.IIS.Wrapper.WebAdministration
{
    /// <summary>
    /// A site's root, an application or a virtual directory as it stood when its site was listed.
    /// Its settings are IIS's sections at its location path, each read or changed through its own
    /// ServerManager.
    /// </summary>
    public class WaVirtualDir : IVirtualDir
    {
        /// <summary>
        /// Name of the site: the first part of FullPath and the key for FindSite.
        /// </summary>
        private readonly string _sSite;
        /// <summary>
        /// Directory path inside its application; "/" is the application's own root.
        /// </summary>
        private readonly string _sVDirPath;
        /// <summary>
        /// PhysicalPath and AppPool serve these values from the listing, and their setters update
        /// them only after the change is committed.
        /// </summary>
        private string _sPhysicalPath;
        private string _sAppPool;

        public WaVirtualDir(string sSite, Application application, VirtualDirectory virtualDirectory)
        {
            _sSite = sSite;
            AppPath = application.Path;
            _sVDirPath = virtualDirectory.Path;
            _sPhysicalPath = virtualDirectory.PhysicalPath;
            _sAppPool = application.ApplicationPoolName;
        }

        /// <summary>
        /// Application path as IIS gives it, "/" for the site's root application; FindApp and
        /// WaWebSite.RemoveVirtualDirectory match on it exactly.
        /// </summary>
        internal string AppPath { get; private set; }

        /// <summary>
        /// An application's root directory stands for the application itself.
        /// </summary>
        internal bool IsApplication
        {
            get { return _sVDirPath == "/"; }
        }

        public string FullPath
        {
            // For site "Default Web Site", the root application gives "Default Web Site/",
            // application "/OSC_Web" gives "Default Web Site/OSC_Web/", and its directory
            // "/Images" gives "Default Web Site/OSC_Web/Images"; trimming the application path
            // keeps the root from giving a double slash.
            get
            {
                var sAppPath = AppPath.TrimEnd('/');
                return IsApplication ? _sSite + sAppPath + "/" : _sSite + sAppPath + _sVDirPath;
            }
        }

        /// <summary>
        /// IIS's location path, for example "Default Web Site/OSC_Web".
        /// </summary>
        private string LocationPath
        {
            get { return Tools.RemoveTrailingSlash(FullPath); }
        }

        public string PhysicalPath
        {
            get { return _sPhysicalPath; }
            set
            {
                // Changes the directory found again by site, application and directory path; if it
                // is gone, First throws and the cached path stays.
                Change(iis => FindVDir(iis).PhysicalPath = value);
                _sPhysicalPath = value;
            }
        }

        public string AppPool
        {
            get { return _sAppPool; }
            set
            {
                // The pool belongs to the application, so on a plain directory this changes the
                // pool for every directory of that application, while their other WaVirtualDir
                // objects keep their old cached value.
                Change(iis => FindApp(iis).ApplicationPoolName = value);
                _sAppPool = value;
            }
        }

        public double CacheControlMaxAge
        {
            get
            {
                // IIS stores the age as a time span: 86400 seconds reads back as "1.00:00:00",
                // which parses to 86400.
                return ReadSection("system.webServer/staticContent",
                    s => TimeSpan.Parse(s.GetChildElement("clientCache")["cacheControlMaxAge"].ToString()).TotalSeconds);
            }
            set
            {
                ChangeSection("system.webServer/staticContent", s =>
                {
                    var clientCache = s.GetChildElement("clientCache");
                    // The mode is set too, so the max-age applies whatever mode was there before.
                    clientCache["cacheControlMode"] = "UseMaxAge";
                    clientCache["cacheControlMaxAge"] = TimeSpan.FromSeconds(value);
                });
            }
        }

        public bool DirBrowsing
        {
            get { return ReadSection("system.webServer/directoryBrowse", s => (bool)s["enabled"]); }
            set { ChangeSection("system.webServer/directoryBrowse", s => s["enabled"] = value); }
        }

        public bool AllowKeepAlive
        {
            get { return ReadSection("system.webServer/httpProtocol", s => (bool)s["allowKeepAlive"]); }
            set { ChangeSection("system.webServer/httpProtocol", s => s["allowKeepAlive"] = value); }
        }

        public AccessSSLFlagsEnum AccessSSLFlags
        {
            // IIS gives the flags as a number and the stored text names them; both parse.
            get { return ReadSection("system.webServer/security/access", s => (AccessSSLFlagsEnum)Enum.Parse(typeof(AccessSSLFlagsEnum), s["sslFlags"].ToString())); }
            set { ChangeSection("system.webServer/security/access", s => s["sslFlags"] = value.ToString()); }
        }

        public IPRules IPRules
        {
            get
            {
                return ReadSection("system.webServer/security/ipSecurity", s =>
                {
                    // A new IPRules is filled while the ServerManager is open, so nothing from the
                    // section is used after it is disposed.
                    var rules = new IPRules();
                    rules.AllowUnlisted = (bool)s["allowUnlisted"];
                    foreach (var rule in s.GetCollection())
                        rules.IPRuleList.Add(new IPRule((string)rule["ipAddress"], (string)rule["subnetMask"], (bool)rule["allowed"]));
                    return rules;
                });
            }
            set
            {
                ChangeSection("system.webServer/security/ipSecurity", s =>
                {
                    s["allowUnlisted"] = value.AllowUnlisted;
                    var list = s.GetCollection();
                    // Existing entries are cleared before the given ones are added, all in one
                    // commit.
                    list.Clear();
                    foreach (var rule in value.IPRuleList)
                    {
                        var entry = list.CreateElement("add");
                        entry["ipAddress"] = rule.IPAddress;
                        entry["subnetMask"] = rule.SubNetMask;
                        entry["allowed"] = rule.Allowed;
                        list.Add(entry);
                    }
                });
            }
        }

        public void CreateVirtualDirectory(string sPath, string sPhysicalPath, AuthFlags authFlags, AccessFlags accessFlags)
        {
            // A path of "/Sub/Dir/" becomes "/Sub/Dir". Under directory "/Images" the directory is
            // added to the application as "/Images/Sub/Dir", under an application as "/Sub/Dir",
            // and its access settings go to LocationPath plus "/Sub/Dir".
            var sNewPath = Tools.RemoveTrailingSlash(sPath);
            Change(iis =>
            {
                // The new directory belongs to this directory's application.
                FindApp(iis).VirtualDirectories.Add((IsApplication ? "" : _sVDirPath) + sNewPath, sPhysicalPath);
                SetAccess(iis.GetApplicationHostConfiguration(), LocationPath + sNewPath, authFlags, accessFlags);
            });
        }

        /// <summary>
        /// The name, ASP.NET version and isolation are IIS 6 settings: from IIS 7 on, an application
        /// is named by its path and its pool carries the runtime.
        /// </summary>
        public void CreateApplication(string sName, string sPath, string sPhysicalPath, string sAppPool, Version aspNetVersion,
            AuthFlags authFlags, AccessFlags accessFlags, AppIsolated appIsolated)
        {
            var sNewPath = Tools.RemoveTrailingSlash(sPath);
            Change(iis =>
            {
                // LocationPath without the site name is the path in the site: "Default Web
                // Site/OSC_Web" gives "/OSC_Web", so "/New/" makes application "/OSC_Web/New", and
                // on the site root "Default Web Site" it makes "/New".
                var application = FindSite(iis).Applications.Add(LocationPath.Substring(_sSite.Length) + sNewPath, sPhysicalPath);
                application.ApplicationPoolName = sAppPool;
                SetAccess(iis.GetApplicationHostConfiguration(), LocationPath + sNewPath, authFlags, accessFlags);
            });
        }

        /// <summary>
        /// Removes the application, or the virtual directory, and the settings at its location.
        /// </summary>
        internal void Remove()
        {
            // The entry and its location settings go in the same commit.
            Change(iis =>
            {
                if (IsApplication)
                    FindSite(iis).Applications.Remove(FindApp(iis));
                else
                    FindApp(iis).VirtualDirectories.Remove(FindVDir(iis));
                iis.GetApplicationHostConfiguration().RemoveLocationPath(LocationPath);
            });
        }

        /// <summary>
        /// The delegate runs while the ServerManager is open and must return plain values; a lazy
        /// query over the section would be walked after the manager is disposed.
        /// </summary>
        internal T ReadSection<T>(string sSection, Func<ConfigurationSection, T> read)
        {
            using (var iis = new ServerManager())
            {
                return read(iis.GetApplicationHostConfiguration().GetSection(sSection, LocationPath));
            }
        }

        internal void ChangeSection(string sSection, Action<ConfigurationSection> change)
        {
            Change(iis => change(iis.GetApplicationHostConfiguration().GetSection(sSection, LocationPath)));
        }

        /// <summary>
        /// CommitChanges runs only when the delegate returns, so a delegate that throws writes
        /// nothing.
        /// </summary>
        private static void Change(Action<ServerManager> change)
        {
            using (var iis = new ServerManager())
            {
                change(iis);
                iis.CommitChanges();
            }
        }

        private static void SetAccess(Configuration configuration, string sLocation, AuthFlags authFlags, AccessFlags accessFlags)
        {
            // Each scheme is switched on or off from its own bit: AuthFlags.Anonymous alone
            // enables anonymous and disables basic authentication.
            configuration.GetSection("system.webServer/security/authentication/anonymousAuthentication", sLocation)["enabled"] = (authFlags & AuthFlags.Anonymous) != 0;
            configuration.GetSection("system.webServer/security/authentication/basicAuthentication", sLocation)["enabled"] = (authFlags & AuthFlags.Basic) != 0;
            // IIS numbers its access policy as AccessFlags does.
            configuration.GetSection("system.webServer/handlers", sLocation)["accessPolicy"] = (int)accessFlags;
        }

        /// <summary>
        /// First throws InvalidOperationException when the site is no longer in IIS; the same holds
        /// for FindApp and FindVDir.
        /// </summary>
        private Site FindSite(ServerManager iis)
        {
            return iis.Sites.First(s => s.Name == _sSite);
        }

        private Application FindApp(ServerManager iis)
        {
            return FindSite(iis).Applications.First(a => a.Path == AppPath);
        }

        private VirtualDirectory FindVDir(ServerManager iis)
        {
            return FindApp(iis).VirtualDirectories.First(v => v.Path == _sVDirPath);
        }
    }
}
