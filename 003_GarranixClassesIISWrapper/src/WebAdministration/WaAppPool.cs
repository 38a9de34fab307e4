/*
 * Wraps one application pool by its name, keeping the name and identity read when the pools were
 * listed. Each property set and method finds the pool again by name, so the object can outlive the
 * listing's ServerManager. The cached identity is updated only after the change has been
 * committed.
 */
using System.Linq;
using Microsoft.Web.Administration;
using Garranix.Classes.IIS.Wrapper.Interfaces;

namespace Garranix.Classes.IIS.Wrapper.WebAdministration
{
    /// <summary>
    /// A pool as it stood when the pools were listed; each change goes through its own
    /// ServerManager.
    /// </summary>
    public class WaAppPool : IAppPool
    {
        private AppPoolIdentity _appPoolIdentity;

        public WaAppPool(ApplicationPool appPool)
        {
            Name = appPool.Name;
            _appPoolIdentity = (AppPoolIdentity)appPool.ProcessModel.IdentityType;
        }

        public string Name { get; private set; }

        public AppPoolIdentity AppPoolIdentityType
        {
            get { return _appPoolIdentity; }
            set
            {
                using (var iis = new ServerManager())
                {
                    // No user name is passed, so only the identity type changes and the pool's
                    // stored user name and password stay as they are.
                    Find(iis).SetIdentityType(value, "", "");
                    iis.CommitChanges();
                }
                _appPoolIdentity = value;
            }
        }

        public bool IsRunning()
        {
            using (var iis = new ServerManager())
            {
                // Only Started counts; a pool that is still starting or stopping reports false.
                return Find(iis).State == ObjectState.Started;
            }
        }

        public void Start()
        {
            using (var iis = new ServerManager())
            {
                Find(iis).Start();
            }
        }

        public void Stop()
        {
            using (var iis = new ServerManager())
            {
                Find(iis).Stop();
            }
        }

        private ApplicationPool Find(ServerManager iis)
        {
            return iis.ApplicationPools.First(a => a.Name == Name);
        }
    }
}
