/*
 * Drives RSDIIS through the calls a setup script makes and checks the results in the log text that
 * StandIn.Log captures and in the applicationHost.config text that StandIn.Config returns. xUnit
 * makes one instance per test, so each test has its own RSDIIS, and Refresh is called after
 * creating applications before their structure is read. Many tests remove what they create, and
 * tests that move files or edit the registry or config file restore them in finally blocks, so the
 * next test sees the usual setup. The last group covers the branches these calls rest on: WebDAV
 * detection per IIS version, binding replacement, finding the default site and NUL-ended names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Garranix.Classes;
using Garranix.Classes.IIS.Wrapper;
using Garranix.InstallScript.Export;
using Microsoft.Win32;
using Xunit;

namespace Garranix.Tests
{
    /// <summary>
    /// RSDIIS as a setup script calls it, on the IIS stand-in.
    /// </summary>
    public class RSDIISTests
    {
        /// <summary>
        /// A field initializer, so the RSDIIS is built with each test instance, before the test
        /// body runs.
        /// </summary>
        private readonly RSDIIS _rsdiis = new RSDIIS();

        /// <summary>
        /// Counts non-overlapping literal occurrences: Regex.Escape keeps '.' or '"' from acting as
        /// pattern syntax, so Count("a.a.a", "a.a") is 1, because the search resumes after the
        /// first match.
        /// </summary>
        private static int Count(string sText, string sPart)
        {
            return Regex.Matches(sText, Regex.Escape(sPart)).Count;
        }

        [Fact]
        public void InstallSCWebSiteSetsUpTheSitesAndUninstallTakesThemAway()
        {
            var sLog = StandIn.Log(() => Assert.True(_rsdiis.InstallSCWebSite()));
            // 86400 seconds is one day, the same age that appears in the config below as the
            // TimeSpan 1.00:00:00.
            Assert.Contains("OSC_Web CacheControl MaxAge set to 86400", sLog);
            Assert.Contains("WcfServiceQuery Keep-Alive set to False", sLog);
            _rsdiis.Refresh();
            var structure = _rsdiis.GetStructure();
            // Seven applications land under Default Web Site, and Garranix also gets a site of its
            // own, checked next.
            foreach (var sApp in new[] { "OSCUpload", "OSC_DC", "OSC_Web", "WcfServiceQuery", "ACAWcfPublicInterfaceSC", "Storecenter", "Garranix" })
                Assert.Contains("Default Web Site/" + sApp + "/", structure);
            Assert.Contains("Garranix Web Site/Garranix/", structure);
            var sConfig = StandIn.Config;
            Assert.Contains("<add name=\"StoreCenter\" managedPipelineMode=\"Integrated\" managedRuntimeVersion=\"v4.0\">", sConfig);
            Assert.Contains("<application path=\"/OSCUpload\" applicationPool=\"StoreCenter\">", sConfig);
            Assert.Contains("<basicAuthentication enabled=\"true\" />", sConfig);
            // Exactly two applications require SSL and exactly three cache for one day, so extra
            // or missing entries both fail here.
            Assert.Equal(2, Count(sConfig, "<access sslFlags=\"Ssl\" />"));
            Assert.Equal(3, Count(sConfig, "cacheControlMode=\"UseMaxAge\" cacheControlMaxAge=\"1.00:00:00\""));
            // The binding reads IP:port:host, so *:8131: means any address, port 8131 and no host
            // name.
            Assert.Contains("bindingInformation=\"*:8131:\"", sConfig);
            Assert.True(Directory.Exists(@"C:\inetpub\OSCUpload"));

            // Installing over an existing setup must still succeed, and it must log no 'Created A'
            // line, which would mean it made something again.
            sLog = StandIn.Log(() => Assert.True(_rsdiis.InstallSCWebSite()));
            Assert.DoesNotContain("Created A", sLog);

            // Uninstall must leave no pool, application or site whose name contains StoreCenter,
            // OSC or Garranix. The second call, with nothing left to remove, must still succeed
            // and log no 'Removed' line.
            Assert.True(_rsdiis.UninstallSCWebSite());
            sConfig = StandIn.Config;
            Assert.DoesNotContain("StoreCenter", sConfig);
            Assert.DoesNotContain("OSC", sConfig);
            Assert.DoesNotContain("Garranix", sConfig);
            sLog = StandIn.Log(() => Assert.True(_rsdiis.UninstallSCWebSite()));
            Assert.DoesNotContain("Removed", sLog);
        }

        [Fact]
        public void InstallSCFWebSiteLeavesOutTheInterfaceAndTheCache()
        {
            // The SCF install still puts WcfServiceQuery in the StoreCenter pool and binds port
            // 8131. It leaves out ACAWcfPublicInterfaceSC and every max-age cache setting, and
            // UninstallSCWebSite removes it as well.
            Assert.True(_rsdiis.InstallSCFWebSite());
            var sConfig = StandIn.Config;
            Assert.Contains("<application path=\"/WcfServiceQuery\" applicationPool=\"StoreCenter\">", sConfig);
            Assert.Contains("bindingInformation=\"*:8131:\"", sConfig);
            Assert.DoesNotContain("ACAWcfPublicInterfaceSC", sConfig);
            Assert.DoesNotContain("UseMaxAge", sConfig);
            Assert.True(_rsdiis.UninstallSCWebSite());
            Assert.DoesNotContain("StoreCenter", StandIn.Config);
        }

        [Fact]
        public void StoreFinanceIsInstalledAndUninstalled()
        {
            var sLog = StandIn.Log(() => Assert.True(_rsdiis.InstallStoreFinanceWebSite()));
            Assert.Contains("StoreFinance CacheControl MaxAge set to 86400", sLog);
            Assert.Contains("<application path=\"/StoreFinance\" applicationPool=\"StoreFinance\">", StandIn.Config);
            Assert.True(_rsdiis.UninstallStoreFinanceWebSite());
            Assert.DoesNotContain("StoreFinance", StandIn.Config);
        }

        [Fact]
        public void ConfigureWebServerRegistersAspNetAndAddsTheSqlTypeOnce()
        {
            // The first call sets things up, and only the second is logged. Repeating the call
            // must still succeed and leave exactly one .sql MIME entry and one WebDAV rule.
            _rsdiis.ConfigureWebServer();
            var sLog = StandIn.Log(() => Assert.True(_rsdiis.ConfigureWebServer()));
            // The log joins its lines with \n, so a step and its result appear as "...\nSuccess".
            Assert.Contains("Installing ASP.NET 4.0 (x64) to IIS\nSuccess", sLog);
            Assert.Contains(@"%windir%\system32\inetsrv\asp.dll: ", sLog);
            Assert.Contains("1: Default Web Site", sLog);
            Assert.Contains("Enabling Extentions", sLog);
            Assert.Contains("Adding WebDAV user", sLog);
            var sConfig = StandIn.Config;
            Assert.Equal(1, Count(sConfig, "fileExtension=\".sql\" mimeType=\"application/octet-stream\""));
            Assert.Equal(1, Count(sConfig, "<add users=\"WebDAV\" roles=\"\" path=\"*\" access=\"Read, Write, Source\" />"));
            Assert.Contains("<authoring enabled=\"true\" />", sConfig);
        }

        [Fact]
        public void ConfigureIISSecuritySecuresTheApplicationsThatExist()
        {
            // Only OSC_Web exists, so ConfigureIISSecurity must set LAN-only rules on it and never
            // mention StoreFinance, which was not created.
            Assert.True(_rsdiis.CreateApplication("OSC_Web", "Default Web Site/OSC_Web", "OSC_Web", "DefaultAppPool", "4.0", 1, 0x201));
            _rsdiis.Refresh();
            bool bConfigured = false, bLogged = false;
            var sLog = StandIn.Log(() =>
            {
                bConfigured = _rsdiis.ConfigureIISSecurity();
                bLogged = _rsdiis.LogIpRules("Now", new[] { "Default Web Site/OSC_Web/" });
            });
            Assert.True(bConfigured);
            Assert.True(bLogged);
            Assert.Contains("Setting 'AllowOnlyLan' rules on 'Default Web Site/OSC_Web/'", sLog);
            Assert.DoesNotContain("StoreFinance", sLog);
            Assert.Contains(" - 172.16.0.0 255.240.0.0 Allowed", sLog);
            // Removes OSC_Web again so that other tests do not find it.
            Assert.True(_rsdiis.RemoveVirtualDirectory("Default Web Site/OSC_Web/"));
        }

        [Fact]
        public void PoolsAreMadeClearedAndRemoved()
        {
            // The pool is expected to be written with runtime v4.0 and the Integrated pipeline.
            Assert.True(_rsdiis.CreateAppPool("Pool", 4, 0, "4.0"));
            Assert.Contains("<add name=\"Pool\" managedPipelineMode=\"Integrated\" managedRuntimeVersion=\"v4.0\">", StandIn.Config);
            Assert.True(_rsdiis.CreateWebSite("Pool Site", "pool", "Pool", "4.0", new ServerBinding("*:8200:", "http", true)));
            Assert.True(_rsdiis.CreateApplication("PoolApp", "Default Web Site/PoolApp", "poolapp", "Pool", "4.0", 1, 1));
            _rsdiis.Refresh();

            // The pool's application goes from its site, and the site rooted in the pool goes whole.
            Assert.True(_rsdiis.ClearAppPool("Pool"));
            Assert.False(_rsdiis.WebSiteExists("Pool Site"));
            Assert.DoesNotContain("Default Web Site/PoolApp/", _rsdiis.GetStructure());
            Assert.True(_rsdiis.WebSiteExists("Default Web Site"));

            // Both removals succeed, and no pool named Pool remains afterwards; one of the two
            // calls must therefore have found no pool and still returned true.
            Assert.True(_rsdiis.RemoveAppPool("Pool\0\0"));
            Assert.True(_rsdiis.RemoveAppPool("Pool"));
            Assert.DoesNotContain("\"Pool\"", StandIn.Config);
            // Clearing an unknown pool succeeds, but a runtime version that is not a number makes
            // CreateAppPool fail.
            Assert.True(_rsdiis.ClearAppPool("No Pool"));
            Assert.False(_rsdiis.CreateAppPool("Pool", 4, 0, "four"));

            Assert.True(_rsdiis.SetDefAppPoolIdentity2LocalSystem());
            // The saved file indents two spaces per level, and processModel is four levels under
            // the root (configuration, system.applicationHost, applicationPools, add), hence the
            // newline and eight spaces.
            Assert.Contains("<add name=\"DefaultAppPool\">\n        <processModel identityType=\"LocalSystem\" />", StandIn.Config);
        }

        [Fact]
        public void SitesAreMadeFoundAndRemoved()
        {
            Assert.True(_rsdiis.CreateWebSite2("Two", "two", "DefaultAppPool", "4.0",
                new[] { new ServerBinding("*:8300:", "http", true), new ServerBinding("10.0.0.1:8301:two", "http", true) }));
            Assert.Contains("<binding protocol=\"http\" bindingInformation=\"10.0.0.1:8301:two\" />", StandIn.Config);
            // "two" finds the site "Two", so site names are matched ignoring case.
            Assert.True(_rsdiis.WebSiteExists("two"));
            // A site's structure starts with its root, "Two/"; an unknown site gives an empty
            // list, not null.
            Assert.Equal(new[] { "Two/" }, _rsdiis.GetStructureOfWebSite("Two"));
            Assert.Empty(_rsdiis.GetStructureOfWebSite("No Site"));
            Assert.Equal(new[] { "Two" }, _rsdiis.GetWebSiteNameByPort(8301));
            // GetWebSiteNamesIds maps each site id to its name; the id is cast to int for
            // GetWebSiteNameById.
            var nId = _rsdiis.GetWebSiteNamesIds().Single(s => s.Value == "Two").Key;
            Assert.Equal("Two", _rsdiis.GetWebSiteNameById((int)nId));
            Assert.Equal("Default Web Site", _rsdiis.GetWebSiteNameById(1));
            Assert.Contains("Two/", _rsdiis.GetStructure());
            Assert.True(_rsdiis.SupportsMultipleWebSites());

            Assert.True(_rsdiis.RemoveWebSite("Two"));
            // Removing a site that no longer exists still returns true.
            Assert.True(_rsdiis.RemoveWebSite("Two"));
            Assert.True(_rsdiis.Refresh());
            // After Refresh, no site answers on 8301 and the config text holds no "Two" anywhere.
            Assert.Empty(_rsdiis.GetWebSiteNameByPort(8301));
            Assert.DoesNotContain("Two", StandIn.Config);
        }

        [Fact]
        public void DirectoriesAreMadeBrowsedAndRemoved()
        {
            Assert.True(_rsdiis.CreateVirtualDirectory("Default Web Site/Docs", "docs", 3));
            Assert.True(_rsdiis.CreateApplication("App", "Default Web Site/App/", "app", "DefaultAppPool", "4.0", 1, 0x201));
            _rsdiis.Refresh();
            Assert.Contains("Default Web Site/Docs", _rsdiis.GetStructure());
            // "docs" finds "Docs", so directory paths are matched ignoring case as well.
            Assert.True(_rsdiis.SetDirBrowsing("Default Web Site/docs", true));
            Assert.Contains("<directoryBrowse enabled=\"true\" />", StandIn.Config);

            var bNoSite = true;
            // A missing site makes CreateVirtualDirectory return false and log the site's name in
            // the error.
            var sLog = StandIn.Log(() => bNoSite = _rsdiis.CreateVirtualDirectory("No Site/Docs", "docs", 1));
            Assert.False(bNoSite);
            Assert.Contains("Error: Website 'No Site' not found in IIS", sLog);

            Assert.True(_rsdiis.RemoveVirtualDirectory("Default Web Site/Docs"));
            Assert.True(_rsdiis.RemoveVirtualDirectory("Default Web Site/App/"));
            // Removing a path a second time, when it is already gone, still returns true.
            Assert.True(_rsdiis.RemoveVirtualDirectory("Default Web Site/App/"));
            Assert.DoesNotContain("Docs", StandIn.Config);
            Assert.DoesNotContain("/App", StandIn.Config);
        }

        [Fact]
        public void ExtensionsAreAllowedAndDisallowed()
        {
            const string sAsp = @"%windir%\system32\inetsrv\asp.dll";
            // Trailing NULs are dropped from the path, and the restriction list gives "path:
            // Allow" or "path: Deny".
            Assert.True(_rsdiis.AllowIISExtension(sAsp + "\0\0"));
            Assert.Contains(sAsp + ": Allow", _rsdiis.GetIsapiCgiRestrictions());
            Assert.True(_rsdiis.DisallowIISExtension(sAsp));
            Assert.Contains(sAsp + ": Deny", _rsdiis.GetIsapiCgiRestrictions());
            // A dll that is not in the restriction list cannot be allowed.
            Assert.False(_rsdiis.AllowIISExtension("no.dll"));
        }

        [Fact]
        public void MimeTypeIsAddedOnceWhateverTheCase()
        {
            Assert.True(_rsdiis.AddMimeType(".log", "text/plain"));
            // An extension that differs only in case is neither added again nor replaced, so .log
            // keeps text/plain.
            Assert.True(_rsdiis.AddMimeType(".LOG", "text/x-log"));
            Assert.Single(_rsdiis.GetMimeTypes(), t => t.StartsWith(".log", StringComparison.OrdinalIgnoreCase));
            Assert.Contains(".log - text/plain", _rsdiis.GetMimeTypes());
        }

        [Fact]
        public void WebDAVIsFoundAndConfigured()
        {
            // The feature is installed first, so IsWebDAVInstalled must report it.
            TORLADORFeatureManager.InstallFeatures(new System.Collections.Generic.List<string> { "IIS-WebDAV" }, out _);
            Assert.True(_rsdiis.IsWebDAVInstalled());
            Assert.False(_rsdiis.SupportsAnonymousWebDAV());
            Assert.True(_rsdiis.SetWebDAVAuthoring("Default Web Site", false));
            Assert.Contains("<authoring enabled=\"false\" />", StandIn.Config);
            Assert.True(_rsdiis.SetWebDAVAuthoring("Default Web Site"));
            // Access 3 is written to the config as "Read, Write".
            Assert.True(_rsdiis.AddWebDAVAuthoringRule("Default Web Site", "", "Admins", "/files", 3));
            Assert.Contains("<add users=\"\" roles=\"Admins\" path=\"/files\" access=\"Read, Write\" />", StandIn.Config);
            // A missing site makes both WebDAV calls fail.
            Assert.False(_rsdiis.SetWebDAVAuthoring("No Site", true));
            Assert.False(_rsdiis.AddWebDAVAuthoringRule("No Site", "", "Admins", "/files", 3));
        }

        [Fact]
        public void IisPathsComeFromTheRegistry()
        {
            Assert.True(_rsdiis.IsIISInstalled());
            var sWWWRoot = Path.Combine(Environment.GetEnvironmentVariable("SystemDrive"), "inetpub", "wwwroot");
            // Both paths come back with a final '/'.
            Assert.Equal(sWWWRoot + "/", _rsdiis.GetWWWRoot());
            Assert.Equal(StandIn.File("system32", "inetsrv") + "/", _rsdiis.GetIISInstallPath());

            Directory.Move(sWWWRoot, sWWWRoot + ".away");
            try
            {
                // With wwwroot moved away, GetWWWRoot gives an empty string, so the root is
                // reported only when the folder exists; the finally moves it back.
                Assert.Equal("", _rsdiis.GetWWWRoot());
            }
            finally
            {
                Directory.Move(sWWWRoot + ".away", sWWWRoot);
            }
        }

        [Fact]
        public void AspNetIsRegisteredAndIisRestarted()
        {
            var sLog = StandIn.Log(() =>
            {
                Assert.True(_rsdiis.InstallASPNET20InIIS());
                Assert.True(_rsdiis.InstallASPNET40InIIS());
            });
            // ASP.NET 2.0 registers twice, plain and x64, and each step logs its own Success line.
            Assert.Contains("Installing ASP.NET 2.0 to IIS\nSuccess\nInstalling ASP.NET 2.0 (x64) to IIS\nSuccess", sLog);
            Assert.Contains("Installing ASP.NET 4.0 to IIS\nSuccess", sLog);

            var sRegIis = StandIn.File("Microsoft.NET", "Framework", "v4.0.30319", "aspnet_regiis.exe");
            File.Move(sRegIis, sRegIis + ".away");
            try
            {
                // Without aspnet_regiis.exe the call logs an error and "Failed", yet still returns
                // true.
                sLog = StandIn.Log(() => Assert.True(_rsdiis.InstallASPNET40InIIS()));
                Assert.Contains("Error: Cannot run", sLog);
                Assert.Contains("\nFailed", sLog);
            }
            finally
            {
                File.Move(sRegIis + ".away", sRegIis);
            }

            Assert.True(_rsdiis.RestartIIS());
            // After RestartIIS, the state file must read "running".
            Assert.Equal("running", File.ReadAllText(StandIn.File("system32", "inetsrv", "state")).Trim());
        }

        // The branches that these rest on.

        [Fact]
        public void IsWebDAVInstalledAsksWhatEachIisVersionKeeps()
        {
            TORLADORFeatureManager.InstallFeatures(new List<string> { "IIS-WebDAV" }, out _);
            const string sUninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{C4C36B6D-0400-4160-B9A1-7F0E44F626ED}";
            using (var inetStp = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\InetStp"))
            {
                // Writes the version into InetStp and asks the same RSDIIS again, so each call
                // sees the version just set.
                Func<int, int, bool> installed = (nMajor, nMinor) =>
                {
                    inetStp.SetValue("MajorVersion", nMajor);
                    inetStp.SetValue("MinorVersion", nMinor);
                    return _rsdiis.IsWebDAVInstalled();
                };
                try
                {
                    // 10.0, 5.1 and 11.0 count as installed whatever keys exist, while 6.0 depends
                    // on a file.
                    Assert.True(installed(10, 0));
                    Assert.True(installed(5, 1));
                    // IIS 6 looks for httpext.dll, which the stand-in lacks.
                    Assert.False(installed(6, 0));
                    Assert.False(installed(7, 0));
                    // For 7.0 the answer turns true once this Uninstall key exists; Close releases
                    // the new key's handle at once.
                    Registry.LocalMachine.CreateSubKey(sUninstall).Close();
                    Assert.True(installed(7, 0));
                    Assert.False(installed(7, 5));
                    // For 7.5 the answer turns true only once the WebDAV value exists under
                    // InetStp\Components; the Uninstall key does not count.
                    inetStp.CreateSubKey("Components").SetValue("WebDAV", "1");
                    Assert.True(installed(7, 5));
                    var bInstalled = true;
                    // 7.1 is a version the code does not know, so it answers false and logs a
                    // warning with the version.
                    var sLog = StandIn.Log(() => bInstalled = installed(7, 1));
                    Assert.False(bInstalled);
                    Assert.Contains("Warning: Unknown IIS Version: 7.1", sLog);
                    Assert.True(installed(11, 0));
                }
                finally
                {
                    // Puts back 10.0, which the other tests expect, and deletes both keys; with
                    // false, DeleteSubKey does not throw for a key that is already gone.
                    inetStp.SetValue("MajorVersion", 10);
                    inetStp.SetValue("MinorVersion", 0);
                    inetStp.DeleteSubKey("Components", false);
                    Registry.LocalMachine.DeleteSubKey(sUninstall, false);
                }
            }
        }

        [Fact]
        public void AddWebsiteBindingChangesTheBindingOfTheSameHostAndPortOrAddsOne()
        {
            var galraFen = new GalraFen();
            Assert.True(galraFen.CreateWebSite("Bound", "bound", "DefaultAppPool", "4.0", new ServerBinding("*:8400:", "http", true)));
            try
            {
                Assert.True(galraFen.AddWebsiteBinding("Bound", "localhost", true, 443, "https", new byte[] { 1, 2 }, "My"));
                // The same host and port again replaces the first binding's certificate and store
                // instead of adding a binding, so 443 is listed once below.
                Assert.True(galraFen.AddWebsiteBinding("Bound", "localhost", true, 443, "https", new byte[] { 3, 4 }, "WebHosting"));
                Assert.False(galraFen.AddWebsiteBinding("No Site", "localhost", true, 443, "https", new byte[] { 3, 4 }, "My"));
                // A new GalraFen reads what the first one wrote.
                galraFen = new GalraFen();
                Assert.Equal(new[] { 8400, 443 }, galraFen.GetWebsitePorts("Bound"));
                Assert.Equal(new byte[] { 3, 4 }, galraFen.GetWebsiteCertificateHash("Bound", 443, "localhost"));
                // The hash bytes {3, 4} are written as the hex text "0304", and sslFlags="1" is
                // SslFlags.Sni written as its number.
                Assert.Contains("<binding protocol=\"https\" bindingInformation=\"*:443:localhost\" certificateHash=\"0304\" certificateStoreName=\"WebHosting\" sslFlags=\"1\" />", StandIn.Config);
            }
            finally
            {
                // Removes the site even when an assert fails, so the port 8400 site never outlives
                // the test.
                galraFen.RemoveWebSite("Bound");
            }
        }

        [Fact]
        public void DefaultWebSiteIsSiteOneElseFoundByName()
        {
            var sConfigFile = StandIn.File("system32", "inetsrv", "config", "applicationHost.config");
            var sConfig = File.ReadAllText(sConfigFile);
            // Writes the config with the default site's name and id replaced, then asks a new
            // RSDIIS built on that file.
            Func<string, string> defaultWebSite = sSite =>
            {
                File.WriteAllText(sConfigFile, sConfig.Replace("name=\"Default Web Site\" id=\"1\"", sSite));
                return new RSDIIS().GetDefaultWebSite();
            };
            try
            {
                // Id 1 wins whatever its name. Otherwise "Default Web Site" or "Standaardwebsite"
                // is found by name, and any other name gives an empty string.
                Assert.Equal("Site One", defaultWebSite("name=\"Site One\" id=\"1\""));
                Assert.Equal("Default Web Site", defaultWebSite("name=\"Default Web Site\" id=\"9\""));
                Assert.Equal("Standaardwebsite", defaultWebSite("name=\"Standaardwebsite\" id=\"9\""));
                Assert.Equal("", defaultWebSite("name=\"Other\" id=\"9\""));
                var bInstalled = true;
                // With no default site, InstallSCWebSite fails and logs "Error: No Default Site".
                var sLog = StandIn.Log(() => bInstalled = new RSDIIS().InstallSCWebSite());
                Assert.False(bInstalled);
                Assert.Contains("Error: No Default Site", sLog);
            }
            finally
            {
                // Restores the original file, in which Default Web Site has id 1.
                File.WriteAllText(sConfigFile, sConfig);
            }
        }

        [Fact]
        public void NamesFromFixedBuffersEndAtTheirFirstNul()
        {
            // Only text before the first NUL counts: trailing NULs still match, a leading NUL
            // leaves an empty name that matches no site, and null gives false rather than an
            // exception.
            Assert.True(_rsdiis.WebSiteExists("Default Web Site\0\0\0"));
            Assert.False(_rsdiis.WebSiteExists("\0Default Web Site"));
            Assert.False(_rsdiis.WebSiteExists(null));
        }
    }
}
