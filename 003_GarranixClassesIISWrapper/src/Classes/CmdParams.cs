using System;
using System.Collections.Generic;

namespace Garranix.Classes
{
    /// <summary>
    /// Command line options: "-name value" gives the value, a bare "-name" gives "true" and a
    /// name not given gives null. Names are not case-sensitive.
    /// </summary>
    public class CmdParams
    {
        private readonly Dictionary<string, string> _params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CmdParams(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-")) continue;
                var sName = args[i].Substring(1);
                if (i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                    _params[sName] = args[++i];
                else
                    _params[sName] = "true";
            }
        }

        public string this[string sName]
        {
            get
            {
                string sValue;
                return _params.TryGetValue(sName, out sValue) ? sValue : null;
            }
        }
    }
}
