// Stand-in of Windows.ApplicationModel.Package: the app's install folder is PhoneFolders.AppFolder.
using PhoneStandIn;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        private static readonly Package current = new Package();

        private Package()
        {
        }

        public static Package Current
        {
            get { return current; }
        }

        public StorageFolder InstalledLocation
        {
            get { return new StorageFolder(PhoneFolders.AppFolder); }
        }
    }
}
