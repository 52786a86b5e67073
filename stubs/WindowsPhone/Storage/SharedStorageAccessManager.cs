// Stand-in of Windows.Phone.Storage.SharedAccess: a file opened with the app; its token is the file's path on this machine.
using System.IO;
using System.Threading.Tasks;
using PhoneStandIn;
using Windows.Storage;

namespace Windows.Phone.Storage.SharedAccess
{
    public static class SharedStorageAccessManager
    {
        public static string GetSharedFileName(string fileToken)
        {
            return Path.GetFileName(fileToken);
        }

        /// <summary>Copies the shared file into folder as newName; FailIfExists throws when that file exists.</summary>
        public static async Task<StorageFile> CopySharedFileAsync(IStorageFolder destinationFolder, string desiredNewName,
            NameCollisionOption option, string fileToken)
        {
            StoragePaths.RequireFile(fileToken);
            string target = StoragePaths.Combine(destinationFolder.Path, desiredNewName);
            if (File.Exists(target))
            {
                if (option == NameCollisionOption.FailIfExists)
                {
                    throw new IOException("The file already exists: " + target);
                }
                if (option == NameCollisionOption.GenerateUniqueName)
                {
                    target = StoragePaths.UniqueName(target);
                }
            }
            File.Copy(fileToken, target, true);
            return new StorageFile(target);
        }
    }
}
