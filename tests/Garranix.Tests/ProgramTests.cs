/*
 * Runs Garranix.Tools through StandIn.RunTools with the options a user types, then checks the
 * printed output and the files the run changes. Tests that alter the environment, the registry's
 * IIS version file or InetMgr.exe, put it back in finally blocks, because the other tests expect
 * IIS 10.0 to be present. A run with no option is expected to enable the IIS-IPSecurity feature,
 * set rules for each existing application and add a firewall rule for port 8131.
 */
using System.IO;
using Garranix.Classes;
using Garranix.InstallScript.Export;
using Xunit;

namespace Garranix.Tests
{
    /// <summary>
    /// Garranix.Tools' options, run as a user runs them.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void HelpListsTheOptions()
        {
            var sOutput = StandIn.RunTools("-help");
            // The help text separates an option from its description with tabs, so the match must
            // use the same tabs.
            Assert.Contains("-list [website]\t\tList virtual directories.", sOutput);
            Assert.Contains(@"-wanaccess [virt.dir]", sOutput);
        }

        [Fact]
        public void IisVersionIsReadFromTheRegistryAndIisMustBeThere()
        {
            Assert.Contains("IIS 10.0 detected", StandIn.RunTools("-iisversion"));

            // The registry under MONO_REGISTRY_PATH is a tree of folders with a values.xml per
            // key; the InetStp key holds the IIS version.
            var sValues = Path.Combine(System.Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"), "LocalMachine", "software", "microsoft", "inetstp", "values.xml");
            var sOriginal = File.ReadAllText(sValues);
            // Turning the stored 10 into 4 must make the tool reject the version; the finally
            // restores the file even when the assert fails.
            File.WriteAllText(sValues, sOriginal.Replace(">10<", ">4<"));
            try
            {
                Assert.Contains("Incompatible IIS Version found", StandIn.RunTools("-iisversion"));
            }
            finally
            {
                File.WriteAllText(sValues, sOriginal);
            }

            var sInetMgr = StandIn.File("system32", "inetsrv", "InetMgr.exe");
            // Without InetMgr.exe the tool must report that IIS is missing and print no version,
            // even though the registry still says 10.0.
            File.Move(sInetMgr, sInetMgr + ".away");
            try
            {
                var sOutput = StandIn.RunTools("-iisversion");
                Assert.Contains("IIS not found.", sOutput);
                Assert.DoesNotContain("detected", sOutput);
            }
            finally
            {
                File.Move(sInetMgr + ".away", sInetMgr);
            }
        }

        [Fact]
        public void ListGivesTheEntriesOfTheDefaultOrNamedSite()
        {
            // Entries print as " - path" lines ending in \n; with no site named, the tool lists
            // Default Web Site.
            Assert.Contains(" - Default Web Site/\n", StandIn.RunTools("-list"));
            Assert.Contains(" - Default Web Site/\n", StandIn.RunTools("-list", "Default Web Site"));
            // An unknown site gives no entry line at all.
            Assert.DoesNotContain(" - ", StandIn.RunTools("-list", "No Such Site"));
        }

        [Fact]
        public void RulesAreListed()
        {
            // LanAccessIsSetKeptAndUndoneByWanAccess ends with -wanaccess, so in whatever order
            // the tests run, the root is back to granting by default with no rules here.
            var sOutput = StandIn.RunTools("-rules", "Default Web Site/");
            Assert.Contains("Rules for Default Web Site/", sOutput);
            Assert.Contains("GrantByDefault: True", sOutput);
            Assert.Contains("No rules defined.", sOutput);
        }

        [Fact]
        public void LanAccessIsSetKeptAndUndoneByWanAccess()
        {
            // Each RunTools call is a separate run, so the LAN rules that -rules shows next must
            // have been stored, not just held by the first run.
            var sOutput = StandIn.RunTools("-lanaccess", "Default Web Site/");
            Assert.Contains("Setting 'Only LAN Access' rules on 'Default Web Site/'.", sOutput);
            Assert.Contains(" - 192.168.0.0 255.255.0.0 Allowed", sOutput);
            Assert.Contains("Internet services successfully restarted", sOutput);

            sOutput = StandIn.RunTools("-rules", "Default Web Site/");
            Assert.Contains("GrantByDefault: False", sOutput);
            Assert.Contains(" - 127.0.0.0 255.0.0.0 Allowed", sOutput);

            // -wanaccess prints the resulting rules, which go back to GrantByDefault: True with an
            // empty list.
            sOutput = StandIn.RunTools("-wanaccess", "Default Web Site/");
            Assert.Contains("GrantByDefault: True", sOutput);
            Assert.Contains("No rules defined.", sOutput);
        }

        [Fact]
        public void NoOptionSecuresTheApplicationsAndOpensTheFirewall()
        {
            var rsdiis = new RSDIIS();
            // Both applications must exist before the run: the expected log has OSC_Web getting
            // AllowOnlyLan and OSC_DC getting AllowWan.
            Assert.True(rsdiis.CreateApplication("OSC_Web", "Default Web Site/OSC_Web", "OSC_Web", "DefaultAppPool", "4.0", 1, 0x201));
            Assert.True(rsdiis.CreateApplication("OSC_DC", "Default Web Site/OSC_DC", "OSC_DC", "DefaultAppPool", "4.0", 1, 0x201));
            // A port 80 rule is added under a different name before the run; the rerun below must
            // replace it by port.
            TORLADORFirewall.AddPort("HTTP poort 80", 80, true, Protocol.TCP, Profile.Private, null);

            var sOutput = StandIn.RunTools();
            Assert.Contains("Enabled feature 'IIS-IPSecurity'", sOutput);
            Assert.Contains("Setting 'AllowOnlyLan' rules on 'Default Web Site/OSC_Web/'", sOutput);
            Assert.Contains("Setting 'AllowWan' rules on 'Default Web Site/OSC_DC/'", sOutput);
            Assert.Contains("Internet services successfully restarted", sOutput);
            Assert.Contains("Added firewall rule 'iGarranix Port 8131 (HTTP)' for TCP port 8131 (Private)", sOutput);
            Assert.Contains("IIS-IPSecurity Enabled", File.ReadAllText(StandIn.File("servicing", "features")));

            // A rerun replaces the rules on the same ports, whatever their name, and leaves no duplicates.
            StandIn.RunTools();
            // The firewall file holds one rule per line, with fields joined by '|'. Two lines
            // means only the port 80 and port 8131 rules remain, and port 80 now carries the
            // tool's own name.
            var sRules = File.ReadAllLines(StandIn.File("system32", "firewall-rules"));
            Assert.Equal(2, sRules.Length);
            Assert.Contains(sRules, s => s.Contains("name=Storecenter Port 80 (HTTP)|dir=in|action=allow|protocol=TCP|localport=80|profile=private"));
            Assert.Contains(sRules, s => s.Contains("name=iGarranix Port 8131 (HTTP)|dir=in|action=allow|protocol=TCP|localport=8131|profile=private"));
        }

        [Fact]
        public void ToolsRunsAloneFromAnEmptyFolder()
        {
            // Only the exe is copied into a new empty temp folder, so the run shows it works with
            // no other file beside it; the folder is deleted even when the assert fails.
            var sFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(sFolder);
            var sExe = Path.Combine(sFolder, "Garranix.Tools.exe");
            File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Garranix.Tools.exe"), sExe);
            try
            {
                Assert.Contains("IIS 10.0 detected", StandIn.Run(sExe, "-iisversion"));
            }
            finally
            {
                Directory.Delete(sFolder, true);
            }
        }
    }
}
