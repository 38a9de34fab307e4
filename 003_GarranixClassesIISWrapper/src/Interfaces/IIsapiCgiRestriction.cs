/*
 * A path to an ISAPI or CGI program and whether IIS allows it.
 */
namespace Garranix.Classes.IIS.Wrapper.Interfaces
{
    public interface IIsapiCgiRestriction
    {
        string Path { get; }
        bool Allowed { get; }
    }
}
