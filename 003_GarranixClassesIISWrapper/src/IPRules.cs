using System.Collections.Generic;

namespace Garranix.Classes.IIS.Wrapper
{
    /// <summary>
    /// A directory's IP security: addresses not in the list are let in only when AllowUnlisted is
    /// true.
    /// </summary>
    public class IPRules
    {
        public IPRules()
        {
            IPRuleList = new List<IPRule>();
        }

        public bool AllowUnlisted { get; set; }
        public List<IPRule> IPRuleList { get; private set; }
    }

    public class IPRule
    {
        public IPRule(string sIPAddress, string sSubNetMask, bool bAllowed)
        {
            IPAddress = sIPAddress;
            SubNetMask = sSubNetMask;
            Allowed = bAllowed;
        }

        public string IPAddress { get; private set; }
        public string SubNetMask { get; private set; }
        public bool Allowed { get; private set; }
    }
}
