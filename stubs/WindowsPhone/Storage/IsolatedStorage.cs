// Stand-in of System.IO.IsolatedStorage's store and file stream: the app's store is its local folder.
using PhoneStandIn;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageFile : IDisposable
    {
        private IsolatedStorageFile(string root)
        {
            Root = root;
        }

        /// <summary>The store's folder: PhoneFolders.LocalFolder when the store was got.</summary>
        internal string Root { get; private set; }

        public static IsolatedStorageFile GetUserStoreForApplication()
        {
            return new IsolatedStorageFile(Path.GetFullPath(PhoneFolders.LocalFolder));
        }

        public void Dispose()
        {
        }
    }

    public class IsolatedStorageFileStream : FileStream
    {
        /// <summary>Opens path (relative to the store, '/' or '\' separated); a missing folder throws DirectoryNotFoundException.</summary>
        public IsolatedStorageFileStream(string path, FileMode mode, IsolatedStorageFile isf)
            : base(StoragePaths.Combine(isf.Root, path), mode, mode == FileMode.Append ? FileAccess.Write : FileAccess.ReadWrite, FileShare.Read)
        {
        }
    }
}
