// Stand-in of Windows.Storage: the app's local folder, its folders and files, over this machine's file system.
using System.Collections.Generic;
using global::System.IO;
using System.Linq;
using System.Threading.Tasks;
using PhoneStandIn;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    /// <summary>
    /// Maps the phone's storage API onto the local file system, where folders and files are only
    /// full paths. Lookups check that the item exists through StoragePaths and throw
    /// FileNotFoundException when it is missing. Creation follows the collision option. Each async
    /// method runs synchronously despite its async signature.
    /// </summary>
    public enum CreationCollisionOption
    {
        GenerateUniqueName = 0,
        ReplaceExisting = 1,
        FailIfExists = 2,
        OpenIfExists = 3
    }

    public enum NameCollisionOption
    {
        GenerateUniqueName = 0,
        ReplaceExisting = 1,
        FailIfExists = 2
    }

    public interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
    }

    public interface IStorageFile : IStorageItem
    {
        Task DeleteAsync();
    }

    public interface IStorageFolder : IStorageItem
    {
    }

    public sealed class ApplicationData
    {
        private static readonly ApplicationData current = new ApplicationData();

        private ApplicationData()
        {
        }

        public static ApplicationData Current
        {
            get { return current; }
        }

        /// <summary>The app's local folder: PhoneFolders.LocalFolder, read on each call.</summary>
        public StorageFolder LocalFolder
        {
            get { return new StorageFolder(PhoneFolders.LocalFolder); }
        }
    }

    public sealed class StorageFolder : IStorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = StoragePaths.Trim(path);
        }

        public string Name
        {
            get { return global::System.IO.Path.GetFileName(Path); }
        }

        /// <summary>The folder's full path on this machine.</summary>
        public string Path { get; private set; }

        public async Task<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options)
        {
            return new StorageFolder(StoragePaths.CreateFolder(StoragePaths.Combine(Path, desiredName), options));
        }

        public async Task<StorageFolder> GetFolderAsync(string name)
        {
            string path = StoragePaths.Combine(Path, name);
            StoragePaths.RequireFolder(path);
            return new StorageFolder(path);
        }

        public async Task<StorageFile> GetFileAsync(string name)
        {
            string path = StoragePaths.Combine(Path, name);
            StoragePaths.RequireFile(path);
            return new StorageFile(path);
        }

        /// <summary>The files directly in this folder, by name.</summary>
        public async Task<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            StoragePaths.RequireFolder(Path);
            return Directory.GetFiles(Path).OrderBy(f => f, global::System.StringComparer.Ordinal).Select(f => new StorageFile(f)).ToList();
        }

        public async Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            return new StorageFile(StoragePaths.CreateFile(StoragePaths.Combine(Path, desiredName), options));
        }
    }

    public sealed class StorageFile : IStorageFile
    {
        internal StorageFile(string path)
        {
            Path = global::System.IO.Path.GetFullPath(path);
        }

        public string Name
        {
            get { return global::System.IO.Path.GetFileName(Path); }
        }

        /// <summary>The file's full path on this machine.</summary>
        public string Path { get; private set; }

        public async Task DeleteAsync()
        {
            StoragePaths.RequireFile(Path);
            File.Delete(Path);
        }

        public async Task<IRandomAccessStreamWithContentType> OpenReadAsync()
        {
            StoragePaths.RequireFile(Path);
            return new FileRandomAccessStream(new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read));
        }
    }
}
