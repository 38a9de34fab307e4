/*
 * Pairs a file extension with the MIME type served for it.
 */
namespace Garranix.Classes.IIS.Wrapper.Interfaces
{
    public interface IMimeType
    {
        string Extention { get; }
        string Type { get; }
    }
}
