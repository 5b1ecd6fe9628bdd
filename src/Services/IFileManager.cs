/*
 * Declares file storage by name: save bytes, load as stream or bytes, delete one or all, check
 * existence.
 */
using System.IO;
using System.Threading.Tasks;

namespace DrariRix.Services
{
    public interface IFileManager
    {
        bool SaveFile(string filename, byte[] data);
        Task<Stream> LoadStreamFromFile(string filename);
        byte[] LoadBytesFromFile(string filename);
        bool DeleteFile(string filename);
        bool IsFileExists(string filename);
        bool DeleteAllFiles();
    }
}
