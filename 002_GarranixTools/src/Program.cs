/*
 * Command-line tool that lists and configures IP security rules on IIS virtual directories. Main2
 * opens the log, checks that IIS binaries exist and that the registry reports version 5 or higher,
 * then handles the first recognised switch and returns. With no recognised switch it installs the
 * IP security feature, configures IIS security and firewall ports, and logs the rules before and
 * after. The shared RSDIIS instance is created in Main2, so SetupDefaultSettings depends on Main2
 * having run first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Garranix.Classes;
using Microsoft.Win32;
using System.Security.Principal;
using Garranix.InstallScript.Export;

namespace Garranix.Tools
{
    static class Tools
    {
        public static string Get64BitSystem32Folder()
        {
            // A 32-bit process on 64-bit Windows is redirected from system32 to the 32-bit folder;
            // the sysnative alias exists only for such processes and reaches the real 64-bit
            // folder, so it is preferred when present.
            var system32Folder = Environment.ExpandEnvironmentVariables(@"%windir%\system32\");
            var system64Folder = Environment.ExpandEnvironmentVariables(@"%windir%\sysnative\");
            if (Directory.Exists(system64Folder))
                system32Folder = system64Folder;
            return system32Folder;
        }

        public static void RestartIIS()
        {
            TheLog.WriteLine("Stopping IIS", null);
            // /Y stops dependent services too, without a confirmation prompt.
            ProcessStartInfo psi = new ProcessStartInfo("NET", "STOP IISADMIN /Y");
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            
            using (Process stop = Process.Start(psi))
                stop.WaitForExit();

            TheLog.WriteLine("Starting IIS", null);
            // iisreset then restarts IIS; each WaitForExit blocks, so the restart begins only
            // after the stop command has exited.
            psi = new ProcessStartInfo("iisreset");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            using (Process restart = Process.Start(psi))
                restart.WaitForExit();
        }

        public static Version GetIISVersion()
        {
            // The 64-bit view is read explicitly so that a 32-bit process still finds the InetStp
            // key of a 64-bit IIS install.
            using (RegistryKey local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = local.OpenSubKey(@"Software\Microsoft\InetStp", false))
            {
                if (key != null)
                {
                    // A missing value returns the -1 default, and either one missing yields
                    // version 0.0, which Main2 rejects as below 5.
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
    }

    public static class Program
    {
        /// <summary>
        /// Stays null until Main2 creates it.
        /// </summary>
        private static RSDIIS _rsdiis;

        static void Main(string[] args)
        {
            // Any exception from Main2, including one from log setup, ends up only as its message
            // in TheLog.
            try
            {
                Main2(args);
            }
            catch (Exception ex)
            {
                TheLog.WriteLine(ex.Message, null);
            }
        }

        private static void Main2(string[] args)
        {
            // The log is disposed in the finally block on every return path below.
            var log = TORLADORLog.InitLog(true);

            try
            {

                TheLog.WriteLine("--------- TORLADOR Configure IIS IP Security ---------", null);

                _rsdiis = new RSDIIS();

                CmdParams cp = new CmdParams(args);
                var system32Folder = Tools.Get64BitSystem32Folder();

                var inetinfo = Path.Combine(system32Folder, @"inetsrv\inetinfo.exe");
                var inetmgrfile = Path.Combine(system32Folder, @"inetsrv\InetMgr.exe");

                // IIS counts as installed when either inetinfo.exe or InetMgr.exe exists under
                // inetsrv.
                if (!File.Exists(inetinfo) && !File.Exists(inetmgrfile))
                {
                    TheLog.WriteLine("IIS not found.", null);
                    return;
                }
                
                var version = Tools.GetIISVersion();

                if (version.Major < 5)
                {
                    TheLog.WriteLine("Incompatible IIS Version found, this tool only works with IIS 5.0 and higher.", null);
                    return;
                }

                // Switches are checked in this order and only the first one present is handled;
                // for example, "-rules X -lanaccess Y" only lists the rules for X.
                if (cp["help"] != null)
                {
                    TheLog.WriteLine("", null);
                    TheLog.WriteLine("-help\t\t\t\tShow this list.", null);
                    TheLog.WriteLine("-list [website]\t\tList virtual directories.", null);
                    TheLog.WriteLine("-iisversion.\t\t\tShow detected IIS version.", null);
                    TheLog.WriteLine("-rules [virt.dir]\tList IP Rules.", null);
                    TheLog.WriteLine("-lanaccess [virt.dir]\tSet the Lan Access rights for the virtual directory.", null);
                    TheLog.WriteLine("-wanaccess [virt.dir]\tSet the Wan Access rights for the virtual directory.", null);

                    return;
                }

                if (cp["list"] != null)
                {
                    var website = cp["list"];

                    // A bare switch yields "true", which here means the default web site.
                    if (website == "true")
                        website = _rsdiis.GetDefaultWebSite();
                   
                    // GetStructure is used only when the default web site lookup returned null.
                    List<string> names = new List<string>(website == null ? _rsdiis.GetStructure() : _rsdiis.GetStructureOfWebSite(website));

                    foreach (var name in names)
                        TheLog.WriteLine(" - " + name, null);
                    
                    return;
                }

                if (cp["iisversion"] != null)
                {
                    TheLog.WriteLine(string.Format("IIS {0} detected", version), null);
                    return;
                }

                if (cp["rules"] != null)
                {
                    var virdir = cp["rules"];
                    _rsdiis.LogIpRules("IP Security Rules", new[] { virdir });

                    return;
                }


                if (cp["lanaccess"] != null)
                {
                    string virdir = cp["lanaccess"];
                    // The new rules are read back and logged before IIS is restarted.
                    _rsdiis.SetIPSecurityAllowOnlyLan(virdir);
                    TheLog.WriteLine(string.Format(@"Setting 'Only LAN Access' rules on '{0}'.", virdir), null);
                    _rsdiis.LogIpRules("New rules", new[] { virdir });
                    Tools.RestartIIS();
                    return;
                }

                if (cp["wanaccess"] != null)
                {
                    string virdir = cp["wanaccess"];
                    // Follows the same sequence as the lanaccess branch: set rules, log them,
                    // restart IIS.
                    _rsdiis.SetIPSecurityAllowWan(virdir);
                    TheLog.WriteLine(string.Format(@"Setting 'WAN Access' rules on '{0}'.", virdir), null);
                    _rsdiis.LogIpRules("New rules", new[] { virdir });
                    Tools.RestartIIS();
                    return;
                }

                // Reached only when none of the recognised switches was given.
                SetupDefaultSettings();
            }
            finally
            {
                if (log != null)
                    ((IDisposable)log).Dispose();
            }
        }

        public static void SetupDefaultSettings()
        {
            TheLog.WriteLine("Installing the required Components", null);

            bool rebootnow;
            var list = new List<string>();

            // to configure ip securoty in IIS we need IIS-IPSecurity
            // when not installed the ip rules isn't available.
            list.Add("IIS-IPSecurity");

            // The rebootnow result is not read, so configuration continues straight after the
            // install returns.
            TORLADORFeatureManager.InstallFeatures(list, out rebootnow);


            _rsdiis.LogIpRules("Current rules", _rsdiis.GetStructure());

            _rsdiis.ConfigureIISSecurity();

            ConfigureFireWall();

            _rsdiis.Refresh();

            _rsdiis.LogIpRules("New rules", _rsdiis.GetStructure());
        }
        public static void ConfigureFireWall()
        {

            // Firewall errors are logged and swallowed, so SetupDefaultSettings still refreshes
            // and logs the rules.
            try
            {
               
                // Earlier rules for ports 80 and 8131 are removed by their names before the
                // current rules are added.
                TORLADORFirewall.RemovePort("HTTP poort 80", 80, Protocol.TCP);
                TORLADORFirewall.RemovePort("http 8131 tbv iGarranix", 8131, Protocol.TCP);
                TORLADORFirewall.RemovePort("http poort 8131 tbv iGarranix", 8131, Protocol.TCP);

                // Both ports are opened for TCP on the Private profile only.
                TORLADORFirewall.AddPort("Storecenter Port 80 (HTTP)", 80, true, Protocol.TCP, Profile.Private, null);
                TORLADORFirewall.AddPort("iGarranix Port 8131 (HTTP)", 8131, true, Protocol.TCP, Profile.Private, null);
            }
            catch (Exception ex)
            {
                TheLog.WriteLine(ex.Message, null);
            }
        }
    }
}
