using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using Garranix.Classes.IIS.Wrapper.Interfaces;

namespace Garranix.Classes.IIS.Wrapper
{
    public static class Tools
    {
        public static Version GetIISVersion()
        {
            // Read as Garranix.Tools reads it: the 64-bit view, and 0.0 when IIS is unknown.
            using (RegistryKey local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = local.OpenSubKey(@"Software\Microsoft\InetStp", false))
            {
                if (key != null)
                {
                    var firstnr = (int)key.GetValue("MajorVersion", -1);
                    var secondnr = (int)key.GetValue("MinorVersion", -1);

                    if (firstnr != -1 && secondnr != -1)
                    {
                        return new Version(firstnr, secondnr);
                    }
                }
                return new Version(0, 0);
            }
        }

        public static string Get64bitSystem32Folder()
        {
            // sysnative exists only for a 32-bit process on 64-bit Windows, and leads to the real
            // system32.
            var system32Folder = Environment.ExpandEnvironmentVariables(@"%windir%\system32\");
            var system64Folder = Environment.ExpandEnvironmentVariables(@"%windir%\sysnative\");
            if (Directory.Exists(system64Folder))
                system32Folder = system64Folder;
            return system32Folder;
        }

        public static string RemoveTrailingSlash(string sPath)
        {
            return sPath.TrimEnd('/');
        }

        public static void CreateDirectory(string sPath)
        {
            Directory.CreateDirectory(sPath);
        }

        /// <summary>
        /// Returns what the program printed. A program that cannot be started is logged and gives
        /// exit code -1; nothing is thrown.
        /// </summary>
        public static string RunProcess(string sFile, string sArgs, out int nExitCode)
        {
            try
            {
                var psi = new ProcessStartInfo(sFile, sArgs);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                using (var process = Process.Start(psi))
                {
                    var sOutput = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    nExitCode = process.ExitCode;
                    return sOutput;
                }
            }
            catch (Exception ex)
            {
                TheLog.WriteLine(LogType.Error, "Cannot run '{0}': {1}", sFile, ex.Message);
                nExitCode = -1;
                return "";
            }
        }

        public static IPRules CreateRuleSet(RuleSet ruleSet)
        {
            var rules = new IPRules();
            switch (ruleSet)
            {
                case RuleSet.AllowWan:
                    // Everyone gets in, so no rules are needed.
                    rules.AllowUnlisted = true;
                    return rules;

                case RuleSet.AllowOnlyLan:
                    // Only the loopback and the private address ranges get in.
                    rules.AllowUnlisted = false;
                    rules.IPRuleList.Add(new IPRule("127.0.0.0", "255.0.0.0", true));
                    rules.IPRuleList.Add(new IPRule("10.0.0.0", "255.0.0.0", true));
                    rules.IPRuleList.Add(new IPRule("172.16.0.0", "255.240.0.0", true));
                    rules.IPRuleList.Add(new IPRule("192.168.0.0", "255.255.0.0", true));
                    return rules;

                default:
                    throw new ArgumentOutOfRangeException("ruleSet", ruleSet, "Unknown rule set");
            }
        }

        /// <summary>
        /// Replaces the site's bindings; a binding with a certificate is bound with it.
        /// </summary>
        public static void SetSiteBindings(Site site, IEnumerable<IServerBinding> bindings)
        {
            site.Bindings.Clear();
            foreach (var b in bindings)
            {
                var binding = b.CertificateHash != null && b.CertificateHash.Length > 0
                    ? site.Bindings.Add(b.BindingInformation, b.CertificateHash, b.CertificateStoreName)
                    : site.Bindings.Add(b.BindingInformation, b.Protocol);
                binding.Protocol = b.Protocol;
                if (b.ServerNameIndication)
                    binding.SslFlags = SslFlags.Sni;
            }
        }

        /// <summary>
        /// The wrapper's identities are numbered as IIS numbers its own.
        /// </summary>
        public static void SetIdentityType(this ApplicationPool appPool, AppPoolIdentity appPoolIdentity, string sUserName, string sPassword)
        {
            appPool.ProcessModel.IdentityType = (ProcessModelIdentityType)appPoolIdentity;
            if (!string.IsNullOrEmpty(sUserName))
            {
                appPool.ProcessModel.UserName = sUserName;
                appPool.ProcessModel.Password = sPassword;
            }
        }
    }
}
