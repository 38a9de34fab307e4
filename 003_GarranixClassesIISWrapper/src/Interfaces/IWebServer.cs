using System;
using System.Collections.Generic;

namespace Garranix.Classes.IIS.Wrapper.Interfaces
{
    /// <summary>
    /// Web server IIS agnostic interface
    /// </summary>
    public interface IWebServer
    {
        /// <summary>
        /// Entries depend on the IIS version behind the implementation.
        /// </summary>
        IEnumerable<IAppPool> AppPools { get; }
        IEnumerable<IWebSite> WebSites { get; }
        //please note, it is  up to IIS version to support Managed Pipeline Mode and Advanced Logging
        bool AppPoolsSupported { get; }
        void RemoveAppPool(string sName);
        /// <summary>
        /// if IIS version does not support miniprofiler and advanced logging, parameter will be igneored
        /// </summary>
        void CreateAppPool(string sName, AppPoolIdentity appPoolIdentity,
            ManagedPipelineMode managedPipelineMode, Version managedRuntimeVersion);

        /// <summary>
        /// The site is bound to the pool named by sAppPool, so that pool should already exist, for
        /// example through CreateAppPool.
        /// </summary>
        void CreateWebSite(string sName, string sPhysicalPath, string sAppPool,
            IEnumerable<IServerBinding> serverBindings, Version aspNetVersion);
        void RemoveWebSite(string sName);
        /// <summary>
        /// Gives one string per entry, so the text can be logged or compared between servers.
        /// </summary>
        IEnumerable<string> GetStructure();
        IWebSite FindWebSite(string sName);
        IAppPool FindAppPool(string sName);
        /// <summary>
        /// Refreshing all virtual dirs
        /// </summary>
        void Refresh();
        /// <summary>
        /// Lists the virtual directories served by the given pool.
        /// </summary>
        IEnumerable<IVirtualDir> GetAppPoolMembers(IAppPool appPool);
        /// <summary>
        /// Returns a bool for whether the extension was allowed.
        /// </summary>
        bool AllowIISExtension(string sWebExtention);
        bool DisallowIISExtension(string sWebExtention);
        /// <summary>
        /// This maps an extension to a type at server level, while IWebSite.AddMimeType works on a
        /// single site.
        /// </summary>
        bool AddMimeType(string sExt, string sType);
        IEnumerable<IMimeType> GetMimeTypes();
        IEnumerable<IIsapiCgiRestriction> GetIsapiCgiRestrictions();
    }
}
