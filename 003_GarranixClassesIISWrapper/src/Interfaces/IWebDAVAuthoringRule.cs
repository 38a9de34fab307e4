/*
 * A WebDAV authoring rule: which users or roles get what access under a path.
 */
namespace Garranix.Classes.IIS.Wrapper.Interfaces
{
    public interface IWebDAVAuthoringRule
    {
        string Users { get; }
        string Roles { get; }
        string Path { get; }
        WebDAVAccess Access { get; }
    }
}
