/*
 * Describes one site on the server: its id, name, root application, owning server reference,
 * bindings and virtual directories, plus calls for MIME types, finding or removing directories,
 * WebDAV authoring and keep-alive.
 */
using System.Collections.Generic;

namespace Garranix.Classes.IIS.Wrapper.Interfaces
{
    public interface IWebSite
    {
        long Id { get; }
        string Name { get; }
        IVirtualDir RootApp { get; }
        IWebServer WebServer { get; }
        IEnumerable<IVirtualDir> VirtualDirs { get; }
        /// <summary>
        /// Bindings are the only member here with a setter, so they can be replaced as a whole.
        /// </summary>
        IEnumerable<IServerBinding> ServerBindings { get; set; }
        bool AddMimeType(string sExt, string sType);
        IEnumerable<IMimeType> GetMimeTypes();
        void RemoveVirtualDirectory(IVirtualDir virtualDir);
        IVirtualDir FindVirtualDirectory(string sPath);
        void AddWebDAVAuthoringRules(IEnumerable<IWebDAVAuthoringRule> webDAVAuthoringRules);
        bool SetWebDAVAuthoring(bool bEnabled);
        /// <summary>
        /// default is set to true
        /// </summary>
        /// <param name="bKeepAlive"></param>
        void SetAllowKeepAlive(bool bKeepAlive);
        bool GetAllowKeepAlive();
        IEnumerable<string> GetStructure();
    }
}
