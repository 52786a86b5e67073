// Stand-in of Microsoft.Xna.Framework.Media's photo library: pictures are JPEG files in PhoneFolders.PhotosFolder.
using System;
using System.IO;
using PhoneStandIn;

namespace Microsoft.Xna.Framework.Media
{
    public sealed class MediaLibrary : IDisposable
    {
        /// <summary>Writes the JPEG stream as name.jpg, or name_2.jpg, name_3.jpg, ... when that name is taken.</summary>
        public Picture SavePicture(string name, Stream source)
        {
            string folder = PhoneFolders.PhotosFolder;
            Directory.CreateDirectory(folder);
            string fileName = name;
            for (int i = 2; File.Exists(Path.Combine(folder, fileName + ".jpg")); i++)
            {
                fileName = name + "_" + i;
            }
            using (FileStream file = new FileStream(Path.Combine(folder, fileName + ".jpg"), FileMode.CreateNew))
            {
                source.CopyTo(file);
            }
            return new Picture(fileName);
        }

        public void Dispose()
        {
        }
    }

    public sealed class Picture
    {
        internal Picture(string name)
        {
            Name = name;
        }

        /// <summary>The picture's name: its file name in the photos folder, without ".jpg".</summary>
        public string Name { get; private set; }
    }
}
