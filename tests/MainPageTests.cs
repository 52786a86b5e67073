/*
 * Tests the main page: the game list, importing games and battery saves opened with the app, the
 * SD card tab and its cached list, and the per-game context menu for pinning, deleting, erasing
 * saves and editing cheats. Tests write ROMs and saves under Local, Card or a shared folder beside
 * Local, launch the app, and check the listed items, dialogs, messages and resulting files.
 * StartTests covers the first screen; MainPageTests covers the rest.
 */
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PhoneStandIn;
using Windows.ApplicationModel.Store;
using Xunit;

namespace MyBoy.Tests
{
    public class StartTests : PhoneTest
    {
        [Fact]
        public void StartsOnMainPageListingLocalGamesAndTheBundledOneSortedByName()
        {
            Write(Local, "rom/zelda.gba", Rom());
            Write(Local, "rom/Advance Wars.gba", Rom());
            Write(Local, "rom/notes.txt", new byte[] { 1 });

            Launch();

            Assert.IsType<MainPage>(Phone.Page);
            // Only ROM files are listed, notes.txt is not, and the bundled anguna.gba sits among
            // the user's games.
            Assert.Equal(new[] { "Advance Wars.gba", "anguna.gba", "zelda.gba" }, Phone.Items("romListSelector"));
            // The "No imported games" hint is left out when the user has games.
            Assert.DoesNotContain(Phone.Messages, m => m.StartsWith("No imported games"));
        }

        [Fact]
        public void WithNoGamesOfTheUsersOwnTheHintShows()
        {
            Launch();

            Assert.Equal(new[] { "anguna.gba" }, Phone.Items("romListSelector"));
            // With only the bundled game the hint shows.
            Assert.Contains(Phone.Messages, m => m.StartsWith("No imported games: "));
        }
    }
}

namespace MyBoy.Tests
{
    public class MainPageTests : PhoneTest
    {
        private string Shared(string name, byte[] data)
        {
            // The string Write returns is used as the file token in the launch URI.
            return Write(Path.Combine(Local, "..", "shared"), name, data);
        }

        [Fact]
        public void ImportsAGameOpenedWithTheAppAndOffersToPlayIt()
        {
            var token = Shared("Metroid.bin", Rom());

            Launch("/FileTypeAssociation?fileToken=" + token);

            // A ".bin" game is imported with a ".gba" extension.
            Assert.True(File.Exists(Path.Combine(Local, "rom", "Metroid.gba")));
            Assert.Equal("Import done.", Phone.Dialog.Caption);
            Assert.Contains("Metroid.gba", Phone.Items("romListSelector"));
            // The left answer on "Import done." opens the imported game.
            Phone.Answer(CustomMessageBoxResult.LeftButton);
            Assert.IsType<EmulatorPage>(Phone.Page);
            Assert.Equal(Path.Combine(Local, "rom", "Metroid.gba"), EmulatorPath());
        }

        private static string EmulatorPath()
        {
            return Phone.Get(() => Phone.Page.NavigationContext.QueryString["path"]);
        }

        [Fact]
        public void ImportsABatterySaveOnlyForAnImportedGameAndNeverOverAnExistingOne()
        {
            Launch("/FileTypeAssociation?fileToken=" + Shared("pokemon.2.sav", new byte[] { 7 }));
            // Messages read caption, colon, space, text; this one has no caption, so Substring(2)
            // drops the leading ": ".
            Assert.Contains("Game does not exist for the save. Please import the game first!", Phone.Messages.Select(m => m.Substring(2)));
            Assert.False(File.Exists(Path.Combine(Local, "save", "pokemon.2.sav")));
            Phone.Close();

            Write(Local, "rom/pokemon.gba", Rom());
            // Once pokemon.gba exists, the save "pokemon.2.sav" is accepted: the ".2" part plays
            // no role in finding the game.
            Launch("/FileTypeAssociation?fileToken=" + Shared("pokemon.2.sav", new byte[] { 7 }));
            Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(Path.Combine(Local, "save", "pokemon.2.sav")));
            Assert.Equal("Import done.", Phone.Dialog.Caption);
            Phone.Close();

            Launch("/FileTypeAssociation?fileToken=" + Shared("pokemon.2.sav", new byte[] { 8 }));
            Assert.Contains(Phone.Messages, m => m.Contains("Battery file already exists for the game."));
            // A save that already exists is kept; the new bytes 8 are not written over 7.
            Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(Path.Combine(Local, "save", "pokemon.2.sav")));
        }

        [Fact]
        public void SdCardTabListsTheCardsGamesCachesThemAndRescans()
        {
            InsertCard();
            Write(Card, "b/Wario.GBA", Rom());
            Write(Card, "Advance.bin", Rom());
            Write(Card, ".hidden/secret.gba", Rom());
            Write(Card, "readme.txt", Rom());
            Launch();

            Phone.ShowTab("sdcard");

            // Games are found in subfolders and with upper-case extensions; the hidden folder's
            // game and readme.txt are skipped.
            Assert.Equal(new[] { "Advance.bin", "Wario.GBA" }, Phone.Items("sdRomListSelector"));
            Assert.Contains("2 games found: The SD card has been scanned.", Phone.Messages);
            // The cache file stores each game's path relative to the card.
            Assert.Equal(new[] { "Advance.bin", Path.Combine("b", "Wario.GBA") }, File.ReadAllLines(Path.Combine(Local, "sdroms.lst")));
            Phone.Close();

            // The next start reads the cached list; the scan button finds the card's games anew.
            Write(Card, "Zelda.gba", Rom());
            Launch();
            // Zelda.gba was added after the cache was written, so the next start lists only the
            // cached games.
            Assert.Equal(new[] { "Advance.bin", "Wario.GBA" }, Phone.Items("sdRomListSelector"));
            Phone.TapButton("scan sdcard");
            Assert.Equal(new[] { "Advance.bin", "Wario.GBA", "Zelda.gba" }, Phone.Items("sdRomListSelector"));
            Assert.Contains("3 games found: The SD card has been scanned.", Phone.Messages);

            PhoneStandIn.PhoneFolders.SdCardFolder = null;
            Phone.TapButton("scan sdcard");
            // With no card, the scan reports the missing card instead of listing anything.
            Assert.Contains(": Please insert your SD card!", Phone.Messages);
        }

        [Fact]
        public void ImportsACardGameWithItsBatterySavesAndPlaysACardGameFromTheCard()
        {
            InsertCard();
            Write(Card, "gba/Golden Sun.gba", Rom());
            Write(Card, "gba/Golden Sun.sav", new byte[] { 1 });
            Write(Card, "gba/Golden Sun.3.sav", new byte[] { 3 });
            Write(Local, "save/Golden Sun.3.sav", new byte[] { 9 });
            Launch();
            Phone.ShowTab("sdcard");

            Phone.TapContextMenu("Golden Sun.gba", "import to phone");

            Assert.Equal(Rom(), File.ReadAllBytes(Path.Combine(Local, "rom", "Golden Sun.gba")));
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(Local, "save", "Golden Sun.sav")));
            // Card saves are copied with the game, except where a local save of that name exists:
            // the local bytes 9 stay.
            Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(Path.Combine(Local, "save", "Golden Sun.3.sav")));
            Assert.Equal("Import done.", Phone.Dialog.Caption);
            // The right answer declines playing and stays on the main page.
            Phone.Answer(CustomMessageBoxResult.RightButton);
            // Imported again, the game is listed once.
            Phone.ShowTab("sdcard");
            Phone.TapContextMenu("Golden Sun.gba", "import to phone");
            Phone.Answer(CustomMessageBoxResult.RightButton);
            // Importing the same game again lists it once.
            Assert.Equal(new[] { "anguna.gba", "Golden Sun.gba" }, Phone.Items("romListSelector"));

            Phone.ShowTab("sdcard");
            Phone.TapItem("Golden Sun.gba");
            Assert.IsType<EmulatorPage>(Phone.Page);
            // Played from the card, the emulator gets the path relative to the card, not a copy
            // under Local.
            Assert.Equal(Path.Combine("gba", "Golden Sun.gba"), EmulatorPath());
            Assert.Equal("Golden Sun", EmulatorPage.Emulator.getActiveConsoleName());
        }

        [Fact]
        public void DeletesAGameWithItsSavesTilePictureAndPinnedTile()
        {
            var rom = Write(Local, "rom/Kirby.gba", Rom());
            Write(Local, "rom/Mario.gba", Rom());
            foreach (var name in new[] { "Kirby.sav", "Kirby.st0", "Kirby.st0.jpg", "Kirby.st9", "Kirby.st9.jpg", "Mario.sav" })
                Write(Local, "save/" + name, new byte[] { 1 });
            Write(Local, "Shared/ShellContent/Kirby.jpg", new byte[] { 1 });
            Launch();
            Phone.TapContextMenu("Kirby.gba", "pin to start");
            // The pinned tile opens the emulator page with the ROM's full path, escaped.
            Assert.Contains(Phone.Get(() => ShellTile.ActiveTiles.ToList()), t => t.NavigationUri.ToString() == "/EmulatorPage.xaml?path=" + System.Uri.EscapeDataString(rom));

            Phone.TapContextMenu("Kirby.gba", "delete");
            Phone.Tap("delete its saves");
            Phone.Answer(CustomMessageBoxResult.LeftButton);

            Assert.Equal(new[] { "anguna.gba", "Mario.gba" }, Phone.Items("romListSelector"));
            // Deleting with its saves removes the game's battery file, state slots and their
            // pictures, but not another game's save.
            Assert.Equal(new[] { "Mario.sav" }, Directory.GetFiles(Path.Combine(Local, "save")).Select(Path.GetFileName));
            Assert.False(File.Exists(rom));
            Assert.Empty(Directory.GetFiles(Path.Combine(Local, "Shared", "ShellContent")));
            // The game's tile picture and pinned tile go, leaving one tile.
            Assert.Single(Phone.Get(() => ShellTile.ActiveTiles.ToList()));
        }

        [Fact]
        public void ErasesBatterySaveSlotsOnlyAndEditsCheatsThatApplyOnPlay()
        {
            Write(Local, "rom/Mario & Luigi.gba", Rom());
            foreach (var name in new[] { "Mario & Luigi.sav", "Mario & Luigi.2.sav", "Mario & Luigi.4.sav", "Mario & Luigi.5.sav", "Mario & Luigi.st0" })
                Write(Local, "save/" + name, new byte[] { 1 });
            Launch();

            Phone.TapContextMenu("Mario & Luigi.gba", "erase battery save");
            Phone.Answer(CustomMessageBoxResult.LeftButton);
            // The battery files without a number and numbered 2 and 4 are erased; the one numbered
            // 5 and the state slot stay.
            Assert.Equal(new[] { "Mario & Luigi.5.sav", "Mario & Luigi.st0" }, Directory.GetFiles(Path.Combine(Local, "save")).Select(Path.GetFileName).OrderBy(n => n));

            // Editing cheats is locked in the trial, so the full version is switched on first.
            Phone.Get(() => { CurrentApp.MakeFullForTest(); return 0; });
            Phone.TapContextMenu("Mario & Luigi.gba", "edit cheats");
            Assert.IsType<CheatsPage>(Phone.Page);
            Phone.TapButton("new");
            Phone.Type("cheatCodes", "02003000 05");
            Phone.Answer(CustomMessageBoxResult.LeftButton);
            Phone.Back();
            // The cheat file is named after the game with ".cht".
            Assert.Equal(new[] { "Mario & Luigi.cht" }, Directory.GetFiles(Path.Combine(Local, "cheat")).Select(Path.GetFileName));

            Phone.TapItem("Mario & Luigi.gba");
            Assert.Equal(new[] { "02003000 05" }, EmulatorPage.Emulator.ActiveCheats);
        }

        [Fact]
        public void ResumeShowsWhileAConsoleRunsAndBackThenAsksBeforeQuitting()
        {
            Write(Local, "rom/Kirby.gba", Rom());
            Launch();
            Phone.TapItem("Kirby.gba");
            // Bit 20 is the key that opens the emulator's menu.
            Phone.Get(() => { EmulatorPage.Emulator.setKeyPressed(1 << 20); return 0; });
            Phone.TapMenuItem("link local");
            Phone.Answer(CustomMessageBoxResult.LeftButton);

            Assert.IsType<MainPage>(Phone.Page);
            // Linking returns to the main page, where the first bar button resumes the running
            // console.
            Assert.Equal("resume", Phone.Get(() => ((ApplicationBarIconButton)Phone.Page.ApplicationBar.Buttons[0]).Text));
            Phone.AnswerMessageBoxes(MessageBoxResult.Cancel);
            Phone.Back();
            Assert.True(Phone.IsRunning);
            Phone.AnswerMessageBoxes(MessageBoxResult.OK);
            Phone.Back();
            // Back asks first: Cancel keeps the app running, OK ends it.
            Assert.False(Phone.IsRunning);
        }

        [Fact]
        public void TheTabLastShownIsShownAtTheNextStart()
        {
            Launch();
            Phone.ShowTab("sdcard");
            Phone.Close();

            Launch();
            // The SD card tab, the second pivot item, is restored at the next start.
            Assert.Equal(1, Phone.Get(() => ((Pivot)Phone.Page.FindName("Pivot")).SelectedIndex));
        }
    }
}
