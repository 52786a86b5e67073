// Stand-in of the phone: the folders that stand for the app's install folder, its local folder, the SD card
// and the photo library. Each is a setting (an environment variable) read by Reset().
using System;
using System.IO;

namespace PhoneStandIn
{
    public static class PhoneFolders
    {
        /// <summary>The app's install folder (Package.Current.InstalledLocation): the folder the app runs from.</summary>
        public static string AppFolder { get; set; }

        /// <summary>The app's local folder and isolated store: PHONE_LOCAL_FOLDER, else LocalFolder in the app's folder.</summary>
        public static string LocalFolder { get; set; }

        /// <summary>The SD card: PHONE_SD_CARD; none set, no card.</summary>
        public static string SdCardFolder { get; set; }

        /// <summary>The photo library: PHONE_PHOTOS, else Photos beside the local folder.</summary>
        public static string PhotosFolder { get; set; }

        static PhoneFolders()
        {
            Reset();
        }

        public static void Reset()
        {
            AppFolder = AppContext.BaseDirectory;
            LocalFolder = Path.GetFullPath(Environment.GetEnvironmentVariable("PHONE_LOCAL_FOLDER") ?? Path.Combine(AppFolder, "LocalFolder"));
            string card = Environment.GetEnvironmentVariable("PHONE_SD_CARD");
            SdCardFolder = string.IsNullOrEmpty(card) ? null : Path.GetFullPath(card);
            PhotosFolder = Path.GetFullPath(Environment.GetEnvironmentVariable("PHONE_PHOTOS") ?? Path.Combine(LocalFolder, "..", "Photos"));
            Directory.CreateDirectory(Path.Combine(LocalFolder, "Shared", "ShellContent"));
        }
    }
}
