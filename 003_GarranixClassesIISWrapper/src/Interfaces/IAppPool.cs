/*
 * Names an application pool, reads and sets its identity, and starts, stops or checks it.
 */
namespace Garranix.Classes.IIS.Wrapper.Interfaces
{
    public interface IAppPool
    {
        string Name { get; }
        AppPoolIdentity AppPoolIdentityType { get; set; }
        bool IsRunning();
        void Start();
        void Stop();
    }
}
