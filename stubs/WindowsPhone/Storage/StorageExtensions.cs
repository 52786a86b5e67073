// Stand-in of System.Runtime.WindowsRuntime: the extensions that open WinRT storage files as .NET streams.
using System.Threading.Tasks;
using PhoneStandIn;
using Windows.Storage;
using Windows.Storage.Streams;

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static async Task<Stream> OpenStreamForReadAsync(this IStorageFile windowsRuntimeFile)
        {
            StoragePaths.RequireFile(windowsRuntimeFile.Path);
            return new FileStream(windowsRuntimeFile.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>Opens the file for writing from its start, without truncating it.</summary>
        public static async Task<Stream> OpenStreamForWriteAsync(this IStorageFile windowsRuntimeFile)
        {
            StoragePaths.RequireFile(windowsRuntimeFile.Path);
            return new FileStream(windowsRuntimeFile.Path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        }

        public static async Task<Stream> OpenStreamForReadAsync(this IStorageFolder rootDirectory, string relativePath)
        {
            string path = StoragePaths.Combine(rootDirectory.Path, relativePath);
            StoragePaths.RequireFile(path);
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public static async Task<Stream> OpenStreamForWriteAsync(this IStorageFolder rootDirectory, string relativePath,
            CreationCollisionOption creationCollisionOption)
        {
            string path = StoragePaths.CreateFile(StoragePaths.Combine(rootDirectory.Path, relativePath), creationCollisionOption);
            return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        }
    }

    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this IRandomAccessStreamWithContentType windowsRuntimeStream)
        {
            // Only streams made by this stub's StorageFile work here. Silverlight's extension
            // accepts any implementation, but this cast throws InvalidCastException for the
            // others.
            return ((FileRandomAccessStream)windowsRuntimeStream).Stream;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    // .NET 10 has no type in this namespace; the app only names it in a using directive.
    public struct EventRegistrationToken
    {
    }
}
