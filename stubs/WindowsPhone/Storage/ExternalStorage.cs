// Stand-in of Microsoft.Phone.Storage: the SD card, a folder given by PhoneFolders.SdCardFolder (null: no card).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PhoneStandIn;

namespace Microsoft.Phone.Storage
{
    public static class ExternalStorage
    {
        /// <summary>The card when PhoneFolders.SdCardFolder is set and exists; else none.</summary>
        public static async Task<IEnumerable<ExternalStorageDevice>> GetExternalStorageDevicesAsync()
        {
            string card = PhoneFolders.SdCardFolder;
            if (card == null || !Directory.Exists(card))
            {
                return new ExternalStorageDevice[0];
            }
            return new[] { new ExternalStorageDevice(StoragePaths.Trim(card)) };
        }
    }

    public sealed class ExternalStorageDevice
    {
        private readonly string root;

        internal ExternalStorageDevice(string root)
        {
            this.root = root;
        }

        public ExternalStorageFolder RootFolder
        {
            get { return new ExternalStorageFolder(root, root); }
        }

        /// <summary>The file at path, relative to the card ('/' or '\' separated).</summary>
        public async Task<ExternalStorageFile> GetFileAsync(string filePath)
        {
            string path = StoragePaths.Combine(root, filePath);
            StoragePaths.RequireFile(path);
            return new ExternalStorageFile(root, path);
        }
    }

    public sealed class ExternalStorageFolder
    {
        private readonly string root;
        private readonly string fullPath;

        internal ExternalStorageFolder(string root, string fullPath)
        {
            this.root = root;
            this.fullPath = fullPath;
        }

        public string Name
        {
            get { return System.IO.Path.GetFileName(fullPath); }
        }

        /// <summary>The folder's path relative to the card ("" for the card's root).</summary>
        public string Path
        {
            get { return fullPath == root ? "" : System.IO.Path.GetRelativePath(root, fullPath); }
        }

        public async Task<IEnumerable<ExternalStorageFile>> GetFilesAsync()
        {
            StoragePaths.RequireFolder(fullPath);
            // This stub lists every file in the folder, sorted by ordinal name, whereas the
            // phone's card only shows the app files of the types it has registered.
            return Directory.GetFiles(fullPath).OrderBy(f => f, StringComparer.Ordinal).Select(f => new ExternalStorageFile(root, f)).ToList();
        }

        public async Task<IEnumerable<ExternalStorageFolder>> GetFoldersAsync()
        {
            StoragePaths.RequireFolder(fullPath);
            return Directory.GetDirectories(fullPath).OrderBy(f => f, StringComparer.Ordinal).Select(f => new ExternalStorageFolder(root, f)).ToList();
        }
    }

    public sealed class ExternalStorageFile : IDisposable
    {
        private readonly string fullPath;

        internal ExternalStorageFile(string root, string fullPath)
        {
            this.fullPath = fullPath;
            Path = System.IO.Path.GetRelativePath(root, fullPath);
        }

        public string Name
        {
            get { return System.IO.Path.GetFileName(fullPath); }
        }

        /// <summary>The file's path relative to the card, with this machine's separator, e.g. "games/zelda.gba".</summary>
        public string Path { get; private set; }

        public async Task<Stream> OpenForReadAsync()
        {
            StoragePaths.RequireFile(fullPath);
            return new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public void Dispose()
        {
        }
    }
}
