/*
 * Declares the operations one implementing class provides for inspecting and configuring IIS. The
 * operations cover reading sites, site structure, MIME types and ISAPI/CGI restrictions; creating
 * or removing app pools, sites, applications and virtual directories; and setting WebDAV, IP
 * security and ASP.NET registration.
 */
using System.Collections.Generic;
using Garranix.Classes.IIS.Wrapper;

namespace Garranix.InstallScript.Export
{
    /// <summary>
    /// Only signatures live here, so what each bool result or string array contains is settled by
    /// the implementing class.
    /// </summary>
    public interface IRSDIIS
    {
        bool SupportsMultipleWebSites();
        string GetDefaultWebSite();
        string[] GetStructure();
        string[] GetStructureOfWebSite(string sWebSiteName);
        string[] GetWebSiteNameByPort(int port);
        string GetWebSiteNameById(int id);
        /// <summary>
        /// The ids come back as long keys, while GetWebSiteNameById takes an int, so a key must be
        /// narrowed before it is passed there.
        /// </summary>
        Dictionary<long, string> GetWebSiteNamesIds();
        List<string> GetIsapiCgiRestrictions();

        bool AllowIISExtension(string sWebExtentions);
        bool DisallowIISExtension(string sWebExtentions);

        bool ClearAppPool(string sName);
        bool Refresh();

        bool WebSiteExists(string sWebSite);

        bool RemoveAppPool(string sName);
        /// <summary>
        /// Identity and pipeline mode are plain int codes, and their meaning is fixed by the
        /// implementer.
        /// </summary>
        bool CreateAppPool(string sName, int appPoolIdentity, int managedPipelineMode, string managedRuntimeVersion);
        bool RemoveWebSite(string sWebSiteName);
        bool CreateWebSite(string sName, string sPhysicalPath, string appPool, string aspNetVersion, ServerBinding binding);
        /// <summary>
        /// Unlike CreateWebSite, this overload takes an array, so one site can be created with
        /// several bindings.
        /// </summary>
        bool CreateWebSite2(string sName, string sPhysicalPath, string appPool, string aspNetVersion, ServerBinding[] bindings);
        bool CreateVirtualDirectory(string sPath, string sPhysicalPath, int authFlags);
        bool CreateApplication(string sName, string sPath, string sPhysicalPath, string sApplicationPool, string aspNetVersion, int authFlags, int accessFlags);

        bool InstallASPNET20InIIS();
        bool InstallASPNET40InIIS();

        bool RemoveVirtualDirectory(string sPath);
        bool IsWebDAVInstalled();
        bool AddMimeType(string sExt, string sType);

        string[] GetMimeTypes();
        bool SetDefAppPoolIdentity2LocalSystem();
        bool AddWebDAVAuthoringRule(string sWebSite, string sUsers, string sRoles, string sPath, int webDAVAccess);
        bool SetIPSecurity(string sPath, int ruleSet);
        bool IsIISInstalled();
        bool SetDirBrowsing(string sWebSite, bool bEnabled);
        bool ConfigureWebServer();
        bool InstallSCWebSite();
        bool UninstallSCWebSite();
        bool InstallSCFWebSite();
        string GetIISInstallPath();
        string GetWWWRoot();
        bool EnableExtentions();
        bool SetWebDAVAuthoring(string webSite);
        bool RestartIIS();
        bool ConfigureIISSecurity();
        bool SetIPSecurityAllowOnlyLan(string sPath);
        bool SetIPSecurityAllowWan(string sPath);
        bool LogIpRules(string title, string[] structure);
        /// <summary>
        /// This overload adds an explicit enable flag, while the earlier SetWebDAVAuthoring takes
        /// only the site.
        /// </summary>
        bool SetWebDAVAuthoring(string sWebSite, bool bEnabled);
        bool SupportsAnonymousWebDAV();

        bool UninstallStoreFinanceWebSite();
        bool InstallStoreFinanceWebSite();
    }
}
