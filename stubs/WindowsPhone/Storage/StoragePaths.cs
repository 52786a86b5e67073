// Stand-in of the phone's file system rules: how the storage stand-ins map the app's paths to this machine's files.
using System.IO;
using Windows.Storage;

namespace PhoneStandIn
{
    internal static class StoragePaths
    {
        /// <summary>The full path of a path relative to a folder; '\' and '/' both separate, as on the phone.</summary>
        public static string Combine(string folder, string relativePath)
        {
            string relative = relativePath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            return Path.GetFullPath(Path.Combine(folder, relative.TrimStart(Path.DirectorySeparatorChar)));
        }

        /// <summary>The path without a trailing separator.</summary>
        public static string Trim(string path)
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }

        public static void RequireFile(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The file does not exist.", path);
            }
        }

        public static void RequireFolder(string path)
        {
            if (!Directory.Exists(path))
            {
                throw new FileNotFoundException("The folder does not exist.", path);
            }
        }

        /// <summary>Creates the file at path as the option says and returns the path used.</summary>
        public static string CreateFile(string path, CreationCollisionOption option)
        {
            RequireFolder(Path.GetDirectoryName(path));
            if (File.Exists(path) || Directory.Exists(path))
            {
                switch (option)
                {
                    case CreationCollisionOption.FailIfExists:
                        throw new IOException("The file already exists: " + path);
                    case CreationCollisionOption.OpenIfExists:
                        return path;
                    case CreationCollisionOption.GenerateUniqueName:
                        path = UniqueName(path);
                        break;
                }
            }
            using (File.Create(path))
            {
            }
            return path;
        }

        /// <summary>Creates the folder at path as the option says and returns the path used.</summary>
        public static string CreateFolder(string path, CreationCollisionOption option)
        {
            RequireFolder(Path.GetDirectoryName(path));
            if (Directory.Exists(path))
            {
                switch (option)
                {
                    case CreationCollisionOption.FailIfExists:
                        throw new IOException("The folder already exists: " + path);
                    case CreationCollisionOption.OpenIfExists:
                        return path;
                    case CreationCollisionOption.GenerateUniqueName:
                        path = UniqueName(path);
                        break;
                    case CreationCollisionOption.ReplaceExisting:
                        Directory.Delete(path, true);
                        break;
                }
            }
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>"name (2).ext", "name (3).ext", ...: the first that is free, as the phone names them.</summary>
        public static string UniqueName(string path)
        {
            string folder = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            for (int i = 2; ; i++)
            {
                string candidate = Path.Combine(folder, string.Format("{0} ({1}){2}", name, i, extension));
                if (!File.Exists(candidate) && !Directory.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
    }
}
