/*
 * Holds an extension and a MIME type, both set once in the constructor; WaWebSite.GetMimeTypes
 * builds one per mimeMap entry.
 */
using Garranix.Classes.IIS.Wrapper.Interfaces;

namespace Garranix.Classes.IIS.Wrapper
{
    public class MimeType : IMimeType
    {
        public MimeType(string sExt, string sType)
        {
            Extention = sExt;
            Type = sType;
        }

        public string Extention { get; private set; }
        public string Type { get; private set; }
    }
}
