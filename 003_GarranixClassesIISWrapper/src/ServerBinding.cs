/*
 * Holds one IIS site binding, either parsed from its "IP:Port:Host" text or built from its parts,
 * and rebuilds that text from IP, Port and Host on each read. WaWebSite fills one per IIS binding,
 * and Tools.SetSiteBindings writes them back using BindingInformation, the protocol and the
 * certificate fields.
 */
using Garranix.Classes.IIS.Wrapper.Interfaces;

namespace Garranix.Classes.IIS.Wrapper
{
    public class ServerBinding : IServerBinding
    {
        /// <summary>
        /// sBindingInformation is IIS's "IP:Port:Host", for example "*:80:".
        /// </summary>
        public ServerBinding(string sBindingInformation, string sProtocol, bool bIsDefault)
        {
            // The host follows the last colon and the port the one before it, so an IPv6 address
            // keeps its own colons.
            var nHost = sBindingInformation.LastIndexOf(':');
            // For "*:80:" the host colon is at 4 and the port colon at 1, so IP is "*", Port
            // parses the "80" between them and Host is empty.
            var nPort = sBindingInformation.LastIndexOf(':', nHost - 1);
            IP = sBindingInformation.Substring(0, nPort);
            Port = int.Parse(sBindingInformation.Substring(nPort + 1, nHost - nPort - 1));
            Host = sBindingInformation.Substring(nHost + 1);
            Protocol = sProtocol;
        }

        public ServerBinding(string sHost, bool bServerNameIndication, string sIP, int nPort, string sProtocol,
            bool bIsDefault, byte[] certificateHash, string sCertificateStoreName)
        {
            // A null host becomes empty, so BindingInformation still ends in a colon, as in
            // "*:443:".
            Host = sHost ?? "";
            ServerNameIndication = bServerNameIndication;
            IP = sIP;
            Port = nPort;
            Protocol = sProtocol;
            CertificateHash = certificateHash;
            CertificateStoreName = sCertificateStoreName;
        }

        public string BindingInformation
        {
            get { return IP + ":" + Port + ":" + Host; }
        }

        public string IP { get; private set; }
        public int Port { get; private set; }
        public string Host { get; private set; }
        public string Protocol { get; set; }
        public bool ServerNameIndication { get; set; }
        public byte[] CertificateHash { get; set; }
        public string CertificateStoreName { get; set; }
    }
}
