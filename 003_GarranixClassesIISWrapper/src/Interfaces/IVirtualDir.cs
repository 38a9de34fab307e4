using System;

namespace Garranix.Classes.IIS.Wrapper.Interfaces
{
    /// <summary>
    /// A site's root, an application or a virtual directory. FullPath is "Site/" for a site's
    /// root, "Site/App/" for an application and "Site/App/Dir" for a virtual directory.
    /// </summary>
    public interface IVirtualDir
    {
        string FullPath { get; }
        string PhysicalPath { get; set; }
        string AppPool { get; set; }
        /// <summary>
        /// Seconds a client may cache static content.
        /// </summary>
        double CacheControlMaxAge { get; set; }
        bool DirBrowsing { get; set; }
        bool AllowKeepAlive { get; set; }
        AccessSSLFlagsEnum AccessSSLFlags { get; set; }
        /// <summary>
        /// Setting it replaces the directory's IP rules as a whole.
        /// </summary>
        IPRules IPRules { get; set; }
        /// <summary>
        /// sPath is relative to this directory, for example "/Sub/Dir/".
        /// </summary>
        void CreateVirtualDirectory(string sPath, string sPhysicalPath, AuthFlags authFlags, AccessFlags accessFlags);
        void CreateApplication(string sName, string sPath, string sPhysicalPath, string sAppPool, Version aspNetVersion,
            AuthFlags authFlags, AccessFlags accessFlags, AppIsolated appIsolated);
    }
}
