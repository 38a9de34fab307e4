/*
 * A site binding: its address, port and host, its protocol, and for a certificate binding the
 * certificate's hash, store name and SNI flag.
 */
namespace Garranix.Classes.IIS.Wrapper.Interfaces
{
    public interface IServerBinding
    {
        /// <summary>
        /// IIS's "IP:Port:Host" form, for example "*:80:".
        /// </summary>
        string BindingInformation { get; }
        string IP { get; }
        int Port { get; }
        string Host { get; }
        string Protocol { get; set; }
        bool ServerNameIndication { get; set; }
        byte[] CertificateHash { get; set; }
        string CertificateStoreName { get; set; }
    }
}
