/*
 * Holds one parsed entry of the IIS 6 web service extension restriction list: its path, whether it
 * is allowed, its group and its description, all fixed at construction.
 */
using Garranix.Classes.IIS.Wrapper.Interfaces;

namespace Garranix.Classes.IIS.Wrapper.ADSI
{
    public class IsapiCgiRestriction : IIsapiCgiRestriction
    {
        public IsapiCgiRestriction(string sPath, bool bAllowed, string sGroupId, string sDescription)
        {
            Path = sPath;
            Allowed = bAllowed;
            GroupId = sGroupId;
            Description = sDescription;
        }

        public string Path { get; private set; }
        public bool Allowed { get; private set; }
        public string GroupId { get; private set; }
        public string Description { get; private set; }
    }
}
