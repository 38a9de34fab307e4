using System;
using System.DirectoryServices;
using System.Globalization;
using System.Linq;
using Garranix.Classes.IIS.Wrapper.Interfaces;

namespace Garranix.Classes.IIS.Wrapper.ADSI
{
    /// <summary>
    /// A site's ROOT, an application or a virtual directory as it stood when its site was listed.
    /// Its settings are its entry's metabase properties, each read or changed through its own
    /// DirectoryEntry.
    /// </summary>
    public class ADSIVirtualDir : IVirtualDir
    {
        private readonly string _sSite;
        private readonly string _sRelPath;
        private string _sPhysicalPath;
        private string _sAppPool;

        /// <summary>
        /// sRelPath is the path below the site's ROOT: "" for the ROOT itself, "App/Dir" below it.
        /// </summary>
        public ADSIVirtualDir(string sSite, string sRelPath, DirectoryEntry entry)
        {
            _sSite = sSite;
            _sRelPath = sRelPath;
            AdsPath = entry.Path;
            _sPhysicalPath = entry.Properties["Path"].Value as string;
            _sAppPool = entry.Properties["AppPoolId"].Value as string;
            // AppRoot is inherited, so only the entry it names ("/LM/W3SVC/1/ROOT/App") is the
            // application itself.
            var sAppRoot = Convert.ToString(entry.Properties["AppRoot"].Value).TrimEnd('/');
            IsApplication = sAppRoot.StartsWith("/LM/", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(ADSIWebServer.sIIS + sAppRoot.Substring(3), AdsPath, StringComparison.OrdinalIgnoreCase);
        }

        internal string AdsPath { get; private set; }
        internal bool IsApplication { get; private set; }

        public string FullPath
        {
            get { return _sSite + "/" + _sRelPath + (IsApplication && _sRelPath != "" ? "/" : ""); }
        }

        public string PhysicalPath
        {
            get { return _sPhysicalPath; }
            set
            {
                Set("Path", value);
                _sPhysicalPath = value;
            }
        }

        public string AppPool
        {
            get { return _sAppPool; }
            set
            {
                Set("AppPoolId", value);
                _sAppPool = value;
            }
        }

        public double CacheControlMaxAge
        {
            get
            {
                // "D, 0x" and the seconds in hex; any other form counts as 0.
                var sExpires = Convert.ToString(Get("HttpExpires")).Replace(" ", "");
                long nSeconds;
                return sExpires.StartsWith("D,0x", StringComparison.OrdinalIgnoreCase) && long.TryParse(sExpires.Substring(4),
                    NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nSeconds) ? nSeconds : 0;
            }
            set { Set("HttpExpires", "D, 0x" + ((long)value).ToString("x")); }
        }

        public bool DirBrowsing
        {
            get { return Convert.ToBoolean(Get("EnableDirBrowsing")); }
            set { Set("EnableDirBrowsing", value); }
        }

        public bool AllowKeepAlive
        {
            get { return Convert.ToBoolean(Get("AllowKeepAlive")); }
            set { Set("AllowKeepAlive", value); }
        }

        public AccessSSLFlagsEnum AccessSSLFlags
        {
            get { return (AccessSSLFlagsEnum)Convert.ToInt32(Get("AccessSSLFlags")); }
            set { Set("AccessSSLFlags", (int)value); }
        }

        /// <summary>
        /// IPSecurity is an IIsIPSecurity COM object, whose lists hold "ip, mask" strings.
        /// </summary>
        public IPRules IPRules
        {
            get
            {
                var ipSecurity = Get("IPSecurity");
                var rules = new IPRules();
                rules.AllowUnlisted = (bool)ADSIWebServer.GetCom(ipSecurity, "GrantByDefault");
                foreach (var bAllowed in new[] { true, false })
                {
                    foreach (var item in ADSIWebServer.GetCom(ipSecurity, bAllowed ? "IPGrant" : "IPDeny") as object[] ?? new object[0])
                    {
                        var parts = item.ToString().Split(',');
                        rules.IPRuleList.Add(new IPRule(parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : "255.255.255.255", bAllowed));
                    }
                }
                return rules;
            }
            set
            {
                using (var entry = new DirectoryEntry(AdsPath))
                {
                    var ipSecurity = entry.Properties["IPSecurity"].Value;
                    ADSIWebServer.SetCom(ipSecurity, "GrantByDefault", value.AllowUnlisted);
                    foreach (var bAllowed in new[] { true, false })
                        ADSIWebServer.SetCom(ipSecurity, bAllowed ? "IPGrant" : "IPDeny", value.IPRuleList
                            .Where(r => r.Allowed == bAllowed).Select(r => (object)(r.IPAddress + ", " + r.SubNetMask)).ToArray());
                    entry.Properties["IPSecurity"].Value = ipSecurity;
                    entry.CommitChanges();
                }
            }
        }

        public void CreateVirtualDirectory(string sPath, string sPhysicalPath, AuthFlags authFlags, AccessFlags accessFlags)
        {
            CreateDir(sPath, sPhysicalPath, authFlags, accessFlags).Dispose();
        }

        /// <summary>
        /// The ASP.NET version is no metabase setting (aspnet_regiis sets the script maps), so
        /// aspNetVersion is ignored.
        /// </summary>
        public void CreateApplication(string sName, string sPath, string sPhysicalPath, string sAppPool, Version aspNetVersion,
            AuthFlags authFlags, AccessFlags accessFlags, AppIsolated appIsolated)
        {
            using (var dir = CreateDir(sPath, sPhysicalPath, authFlags, accessFlags))
            {
                // false: the pool should already exist.
                dir.Invoke("AppCreate3", (int)appIsolated, sAppPool, false);
                dir.Properties["AppFriendlyName"].Value = sName;
                dir.Properties["AppPoolId"].Value = sAppPool;
                dir.CommitChanges();
            }
        }

        /// <summary>
        /// Removes the application, or the virtual directory, with all the entries below it.
        /// </summary>
        internal void Remove()
        {
            using (var entry = new DirectoryEntry(AdsPath))
            {
                if (IsApplication)
                    entry.Invoke("AppDelete");
                entry.DeleteTree();
            }
        }

        /// <summary>
        /// sPath is relative to this directory, "/Sub/Dir/"; a missing "Sub" becomes a plain
        /// directory, so that, as on IIS 7, it is served from its parent's folder.
        /// </summary>
        private DirectoryEntry CreateDir(string sPath, string sPhysicalPath, AuthFlags authFlags, AccessFlags accessFlags)
        {
            var segments = Tools.RemoveTrailingSlash(sPath).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var parent = new DirectoryEntry(AdsPath);
            try
            {
                foreach (var sSegment in segments.Take(segments.Length - 1))
                {
                    var sChild = parent.Path + "/" + sSegment;
                    var child = DirectoryEntry.Exists(sChild) ? new DirectoryEntry(sChild) : parent.Children.Add(sSegment, "IIsWebDirectory");
                    child.CommitChanges(); // creates a new entry, does nothing to an existing one
                    parent.Dispose();
                    parent = child;
                }
                var dir = parent.Children.Add(segments.Last(), "IIsWebVirtualDir");
                dir.Properties["Path"].Value = sPhysicalPath;
                dir.Properties["AuthFlags"].Value = (int)authFlags;
                dir.Properties["AccessFlags"].Value = (int)accessFlags;
                dir.CommitChanges();
                return dir;
            }
            finally
            {
                parent.Dispose();
            }
        }

        private object Get(string sProperty)
        {
            using (var entry = new DirectoryEntry(AdsPath))
                return entry.Properties[sProperty].Value;
        }

        private void Set(string sProperty, object value)
        {
            using (var entry = new DirectoryEntry(AdsPath))
            {
                entry.Properties[sProperty].Value = value;
                entry.CommitChanges();
            }
        }
    }
}
