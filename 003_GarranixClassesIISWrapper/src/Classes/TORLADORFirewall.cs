using System;

namespace Garranix.Classes
{
    public enum Protocol
    {
        TCP
    }

    public enum Profile1
    {
        Private
    }

    /// <summary>
    /// Windows firewall rules for incoming traffic, through netsh.
    /// </summary>
    public static class TORLADORFirewall
    {
        /// <summary>
        /// A rule that does not exist is not an error.
        /// </summary>
        public static void RemovePort(string sName, int nPort, Protocol protocol)
        {
            int nExitCode;
            IIS.Wrapper.Tools.RunProcess("netsh", string.Format("advfirewall firewall delete rule name=\"{0}\" protocol={1} localport={2}",
                sName, protocol, nPort), out nExitCode);
            if (nExitCode == 0)
                TheLog.WriteLine("Removed firewall rule '{0}'", sName);
        }

        /// <summary>
        /// sRemoteAddresses is a comma separated list; null lets any address in.
        /// </summary>
        public static void AddPort(string sName, int nPort, bool bEnabled, Protocol protocol, Profile1 profile, string sRemoteAddresses)
        {
            var sArgs = string.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow protocol={1} localport={2} profile={3} enable={4}",
                sName, protocol, nPort, profile.ToString().ToLower(), bEnabled ? "yes" : "no");
            if (sRemoteAddresses != null)
                sArgs += " remoteip=" + sRemoteAddresses;

            int nExitCode;
            var sOutput = IIS.Wrapper.Tools.RunProcess("netsh", sArgs, out nExitCode);
            if (nExitCode != 0)
                throw new InvalidOperationException(string.Format("Adding firewall rule '{0}' failed: {1}", sName, sOutput.Trim()));
            TheLog.WriteLine("Added firewall rule '{0}' for {1} port {2} ({3})", sName, protocol, nPort, profile);
        }
    }
}
