/*
 * Holds one WebDAV authoring rule as a value: the users and roles it covers, its path and its
 * access. Only the constructor sets them, since the setters are private.
 */
using Garranix.Classes.IIS.Wrapper.Interfaces;

namespace Garranix.Classes.IIS.Wrapper
{
    public class WebDAVAuthoringRule : IWebDAVAuthoringRule
    {
        public WebDAVAuthoringRule(string sUsers, string sRoles, string sPath, WebDAVAccess access)
        {
            Users = sUsers;
            Roles = sRoles;
            Path = sPath;
            Access = access;
        }

        public string Users { get; private set; }
        public string Roles { get; private set; }
        public string Path { get; private set; }
        public WebDAVAccess Access { get; private set; }
    }
}
