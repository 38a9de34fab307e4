/*
 * Wraps one IIS application pool entry as it was read during a listing. The constructor copies the
 * name and identity type from the DirectoryEntry it is given and keeps only that entry's ADSI
 * path. Each later state read, start, stop or identity change opens a fresh DirectoryEntry on that
 * path and disposes it. SetIdentityType is internal so that pool creation in ADSIWebServer maps
 * identities the same way.
 */
using System;
using System.DirectoryServices;
using Garranix.Classes.IIS.Wrapper.Interfaces;

namespace Garranix.Classes.IIS.Wrapper.ADSI
{
    /// <summary>
    /// A pool as it stood when the pools were listed; each change opens its own DirectoryEntry.
    /// </summary>
    public class ADSIAppPool : IAppPool
    {
        private readonly string _sAdsPath;
        private AppPoolIdentity _appPoolIdentity;

        public ADSIAppPool(DirectoryEntry appPool)
        {
            Name = appPool.Name;
            _sAdsPath = appPool.Path;
            // The stored number is cast straight to AppPoolIdentity, so the metabase values must
            // line up with the enum's values.
            _appPoolIdentity = (AppPoolIdentity)Convert.ToInt32(appPool.Properties["AppPoolIdentityType"].Value);
        }

        public string Name { get; private set; }

        public AppPoolIdentity AppPoolIdentityType
        {
            get { return _appPoolIdentity; }
            set
            {
                using (var entry = new DirectoryEntry(_sAdsPath))
                {
                    SetIdentityType(entry, value);
                    entry.CommitChanges();
                }
                // The cache is updated only after CommitChanges returns, so a failed commit leaves
                // the old value. After ApplicationPoolIdentity is set, the getter returns it even
                // though 2 was stored.
                _appPoolIdentity = value;
            }
        }

        public bool IsRunning()
        {
            // The state is read live from the metabase each time, not cached.
            using (var entry = new DirectoryEntry(_sAdsPath))
            {
                // 1 starting, 2 started, 3 stopping, 4 stopped.
                return Convert.ToInt32(entry.Properties["AppPoolState"].Value) == 2;
            }
        }

        public void Start()
        {
            using (var entry = new DirectoryEntry(_sAdsPath))
                entry.Invoke("Start");
        }

        public void Stop()
        {
            using (var entry = new DirectoryEntry(_sAdsPath))
                entry.Invoke("Stop");
        }

        internal static void SetIdentityType(DirectoryEntry appPool, AppPoolIdentity appPoolIdentity)
        {
            // IIS 6 has no ApplicationPoolIdentity (4): NetworkService (2), its default, is nearest.
            appPool.Properties["AppPoolIdentityType"].Value =
                appPoolIdentity == AppPoolIdentity.ApplicationPoolIdentity ? 2 : (int)appPoolIdentity;
        }
    }
}
