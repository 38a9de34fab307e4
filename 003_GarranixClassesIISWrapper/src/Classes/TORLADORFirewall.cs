using System;

namespace Garranix.Classes
{
    public enum Protocol
    {
        TCP
    }

    public enum Profile
    {
        Private
    }

    /// <summary>
    /// Windows firewall rules for incoming traffic, through netsh.
    /// </summary>
    public static class TORLADORFirewall
    {
        /// <summary>
        /// Removes every inbound rule on the port and protocol, whatever its name, so older entries
        /// named otherwise than sName go too. No rule to remove is not an error.
        /// </summary>
        public static void RemovePort(string sName, int nPort, Protocol protocol)
        {
            int nExitCode;
            var sOutput = IIS.Wrapper.Tools.RunProcess("netsh", string.Format("advfirewall firewall delete rule name=all dir=in protocol={0} localport={1}",
                protocol, nPort), out nExitCode);
            if (nExitCode == 0)
                TheLog.WriteLine("Removed firewall rules on {0} port {1}: {2}", protocol, nPort, sOutput.Trim().Split('\n')[0].Trim());
        }

        /// <summary>
        /// sRemoteAddresses is a comma separated list; null lets any address in.
        /// </summary>
        public static void AddPort(string sName, int nPort, bool bEnabled, Protocol protocol, Profile profile, string sRemoteAddresses)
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
