using System;
using System.IO;
using MyBoy;
using PhoneStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyBoy.Tests
{
    /// <summary>
    /// Each test gets a phone of its own: fresh local folder, SD card and photo folders, and the app launched
    /// through the host as PhoneHost does.
    /// </summary>
    public abstract class PhoneTest : IDisposable
    {
        protected readonly string Local, Card, Photos;
        private readonly string root;

        protected PhoneTest()
        {
            root = Path.Combine(Path.GetTempPath(), "myboy-test-" + Guid.NewGuid().ToString("N"));
            Local = Path.Combine(root, "local");
            Card = Path.Combine(root, "card");
            Photos = Path.Combine(root, "photos");
            Directory.CreateDirectory(Path.Combine(Local, "Shared", "ShellContent"));
            PhoneFolders.Reset();
            PhoneFolders.LocalFolder = Local;
            PhoneFolders.SdCardFolder = null;
            PhoneFolders.PhotosFolder = Photos;
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Phone.Output = Environment.GetEnvironmentVariable("PHONE_TEST_OUTPUT") == null ? TextWriter.Null : Console.Out;
        }

        protected void Launch(string uri = null)
        {
            EmulatorPage.Emulator.Reset();
            Phone.Launch(() => new App(), uri);
        }

        protected void InsertCard()
        {
            Directory.CreateDirectory(Card);
            PhoneFolders.SdCardFolder = Card;
        }

        /// <summary>Writes a file under a folder, creating its folders.</summary>
        protected static string Write(string folder, string relative, byte[] data)
        {
            var path = Path.Combine(folder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>A small ROM with the game code in its header.</summary>
        protected static byte[] Rom(string gameCode = "AXXE", int seed = 1)
        {
            var rom = new byte[1024];
            for (int i = 0; i < rom.Length; i++) rom[i] = (byte)(i * seed + seed);
            for (int i = 0; i < 4; i++) rom[0xAC + i] = (byte)gameCode[i];
            return rom;
        }

        public void Dispose()
        {
            if (Phone.IsRunning) Phone.Close();
            EmulatorPage.Emulator.closeAllConsoles();
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
