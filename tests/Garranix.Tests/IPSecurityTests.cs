/*
 * Checks the IP rules that RSDIIS and GalraFen write for a path and that GalraFen reads back. Each
 * test works on the Rules application that the constructor creates under Default Web Site. Stored
 * rules are read through a new GalraFen, and paths naming no site, a missing site or a missing
 * directory must be refused.
 */
using System.Linq;
using Garranix.Classes.IIS.Wrapper;
using Garranix.InstallScript.Export;
using Xunit;

namespace Garranix.Tests
{
    /// <summary>
    /// The IP rules that Garranix.Tools and RSDIIS set, as GalraFen sets and reads them.
    /// </summary>
    public class IPSecurityTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this runs before every test, and its return
        /// value is not checked.
        /// </summary>
        public IPSecurityTests()
        {
            new RSDIIS().CreateApplication("Rules", "Default Web Site/Rules", "Rules", "DefaultAppPool", "4.0", 1, 0x201);
        }

        [Fact]
        public void LanRulesLetInOnlyLocalAddressesAndWanRulesLetInAll()
        {
            var galraFen = new GalraFen();
            Assert.True(galraFen.SetIPSecurity("Default Web Site/Rules/", RuleSet.AllowOnlyLan));
            var rules = galraFen.GetIPSecurity("Default Web Site/Rules/");
            Assert.False(rules.AllowUnlisted);
            // LAN-only rules allow 127/8, 10/8, 172.16/12 and 192.168/16, in that order; with the
            // total of 4 below, no other entry exists.
            Assert.Equal(new[] { "127.0.0.0 255.0.0.0", "10.0.0.0 255.0.0.0", "172.16.0.0 255.240.0.0", "192.168.0.0 255.255.0.0" },
                rules.IPRuleList.Where(r => r.Allowed).Select(r => r.IPAddress + " " + r.SubNetMask));
            Assert.Equal(4, rules.IPRuleList.Count);
            // The site's root keeps its own rules.
            Assert.True(galraFen.GetIPSecurity("Default Web Site/").AllowUnlisted);

            Assert.True(galraFen.SetIPSecurity("Default Web Site/Rules/", RuleSet.AllowWan));
            // A fresh GalraFen reads the rules, so the check covers what was stored rather than
            // what the first instance holds.
            rules = new GalraFen().GetIPSecurity("Default Web Site/Rules/");
            Assert.True(rules.AllowUnlisted);
            Assert.Empty(rules.IPRuleList);
        }

        [Fact]
        public void PathIsFoundWhateverItsCaseAndFinalSlash()
        {
            var rsdiis = new RSDIIS();
            // Case and a missing final slash do not matter when the site and directory are looked
            // up.
            Assert.True(rsdiis.SetIPSecurityAllowOnlyLan("default web site/RULES"));
            Assert.False(new GalraFen().GetIPSecurity("Default Web Site/Rules/").AllowUnlisted);
            Assert.True(rsdiis.SetIPSecurityAllowWan("DEFAULT WEB SITE/rules/"));
            Assert.True(new GalraFen().GetIPSecurity("Default Web Site/Rules").AllowUnlisted);
        }

        [Fact]
        public void PathWithoutSiteOrWithMissingSiteIsRefusedAndLogged()
        {
            var rsdiis = new RSDIIS();
            bool bNoSitePart = true, bNoSite = true, bNoDir = true;
            var sLog = StandIn.Log(() =>
            {
                bNoSitePart = rsdiis.SetIPSecurityAllowOnlyLan("Rules");
                bNoSite = rsdiis.SetIPSecurity("No Such Site/Rules/", (int)RuleSet.AllowOnlyLan);
                bNoDir = rsdiis.SetIPSecurityAllowWan("Default Web Site/No Such Dir/");
            });
            Assert.False(bNoSitePart);
            Assert.False(bNoSite);
            Assert.False(bNoDir);
            Assert.Contains("Error: ", sLog);
            // Reading rules for a site that does not exist gives null, so the refused call left no
            // such site behind.
            Assert.Null(new GalraFen().GetIPSecurity("No Such Site/"));
            Assert.True(rsdiis.LogIpRules("Rules", new[] { "Default Web Site/" }));
        }
    }
}
