using System;
using System.IO;
using System.Linq;
using System.Windows;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PhoneStandIn;
using Windows.ApplicationModel.Store;
using Xunit;

namespace MyBoy.Tests
{
    public class EmulatorPageTests : PhoneTest
    {
        /// <summary>
        /// KEY_A is bit 0 and the extra keys are single bits 16 to 20, so they can be OR'd with a
        /// game key in one Press, as KEY_A | EXT_MENU does in the first test.
        /// </summary>
        private const int KEY_A = 1, EXT_LOAD = 1 << 16, EXT_SAVE = 1 << 17, EXT_FASTFORWARD = 1 << 18, EXT_SCREENSHOT = 1 << 19, EXT_MENU = 1 << 20;

        /// <summary>
        /// Phone.Get takes a function with a result, so the call is wrapped in a lambda that
        /// returns a discarded 0.
        /// </summary>
        private static void Press(int keys)
        {
            Phone.Get(() => { EmulatorPage.Emulator.setKeyPressed(keys); return 0; });
        }

        /// <summary>
        /// EscapeDataString keeps characters such as spaces and '#' inside the query value; "Zelda
        /// #1.gba" becomes "Zelda%20%231.gba", where a bare '#' would start a URI fragment.
        /// </summary>
        private void Play(string file)
        {
            Launch("/EmulatorPage.xaml?path=" + Uri.EscapeDataString(Path.Combine(Local, "rom", file)));
        }

        /// <summary>
        /// Tells an open menu (bar shown) from a running game (bar hidden).
        /// </summary>
        private static bool BarShown
        {
            get { return Phone.Get(() => Phone.Page.ApplicationBar.IsVisible); }
        }

        [Fact]
        public void PlaysAGameSavesAStateSlotLoadsItInTheFullVersionAndCloses()
        {
            Write(Local, "rom/Zelda.gba", Rom());
            Play("Zelda.gba");
            // The console is named after the ROM file without its extension.
            Assert.Equal("Zelda", EmulatorPage.Emulator.getActiveConsoleName());
            Assert.False(Phone.Get(() => SystemTray.ProgressIndicator.IsVisible));

            // A is pressed together with the menu key and stays held, so the saved state records
            // it.
            Press(KEY_A | EXT_MENU);
            Phone.TapButton("save state");
            Phone.TapItem("Slot 3");
            // The state file is gzip-compressed and its first four characters must be "MBST".
            using (var state = new GZipInputStream(File.OpenRead(Path.Combine(Local, "save", "Zelda.st3"))))
                Assert.Equal("MBST", new string(new BinaryReader(state).ReadChars(4)));
            // A screenshot is stored beside each slot as the slot file's name plus ".jpg".
            Assert.True(File.Exists(Path.Combine(Local, "save", "Zelda.st3.jpg")));

            // With A released, ActiveKeys can only equal KEY_A after the load if the held key came
            // back from slot 3.
            Phone.Get(() => { EmulatorPage.Emulator.setKeyReleased(KEY_A); return 0; });
            // Loading a state is locked in the trial, so the full version is switched on first.
            CurrentApp.MakeFullForTest();
            Press(EXT_MENU);
            Phone.TapButton("load state");
            Phone.TapItem("Slot 3");
            Assert.Equal(KEY_A, EmulatorPage.Emulator.ActiveKeys);

            Press(EXT_MENU);
            Phone.TapMenuItem("close game");
            // With one console, closing the game ends the app instead of returning to a page, and
            // without a crash.
            Assert.False(Phone.IsRunning);
            Assert.Null(Phone.Crash);
            Assert.Equal(0, EmulatorPage.Emulator.getNumConsoles());
        }

        [Fact]
        public void LoadsTheFirstGameOfAZipAndGoesBackFromAZipWithNoGameOrAMissingFile()
        {
            // Written where it can't seek back, a zip gives each entry's size after its data.
            foreach (var zipped in new[] { new MemoryStream(), new UnseekableStream() })
            {
                using (var output = new ZipOutputStream(zipped))
                {
                    foreach (var entry in new[] { "readme.txt", "dir/Game.bin", "Other.gba" })
                    {
                        output.PutNextEntry(new ZipEntry(entry));
                        // Each entry's data is seeded by its name's length (10, 12 and 9), so the
                        // ROM the emulator loads shows which entry it took.
                        output.Write(Rom(seed: entry.Length), 0, 1024);
                    }
                }
                Write(Local, "rom/Zipped.gba", zipped.ToArray());
                Play("Zipped.gba");
                // Seed 12 is "dir/Game.bin": readme.txt is skipped, and the first game entry wins
                // even inside a folder and ahead of Other.gba.
                Assert.Equal(Rom(seed: "dir/Game.bin".Length), EmulatorPage.Emulator.ActiveRom);
                // Closes the app so the second archive starts a fresh launch.
                Phone.Close();
            }

            var zip = new MemoryStream();
            using (var output = new ZipOutputStream(zip))
            {
                output.PutNextEntry(new ZipEntry("readme.txt"));
                // A zip whose only entry is readme.txt holds no game.
                output.Write(new byte[] { 1, 2 }, 0, 2);
            }
            Write(Local, "rom/NoGame.gba", zip.ToArray());
            Launch();
            Phone.TapItem("NoGame.gba");
            // Tapping it leaves the main page shown and starts no console.
            Assert.IsType<MainPage>(Phone.Page);
            Assert.Equal(0, EmulatorPage.Emulator.getNumConsoles());

            // A path to a file that does not exist ends the app rather than crashing it.
            Play("Missing.gba");
            Assert.False(Phone.IsRunning);
            Assert.Null(Phone.Crash);
        }

        [Fact]
        public void LoadStateListsTheExistingSlotsAutoFirstAndIsForTheFullVersion()
        {
            Write(Local, "rom/Zelda.gba", Rom());
            Play("Zelda.gba");
            Press(EXT_MENU);
            Phone.TapButton("load state");
            // With no state files the load list is not shown; a message says so.
            Assert.Contains("Load state: No saved states.", Phone.Messages);
            Phone.Answer(CustomMessageBoxResult.LeftButton);

            Press(EXT_MENU);
            Phone.TapButton("save state");
            // The save list always offers Quick and Slots 1 to 9, whether or not their files
            // exist.
            Assert.Equal(new[] { "Quick" }.Concat(Enumerable.Range(1, 9).Select(i => "Slot " + i)), Phone.Items());
            Phone.TapItem("Slot 2");
            Press(EXT_MENU);
            Phone.TapMenuItem("reset game");
            // A copy of slot 2 as ".st10" gives the game an auto-save file, the same name
            // auto-save writes when the app is left.
            Write(Local, "save/Zelda.st10", File.ReadAllBytes(Path.Combine(Local, "save", "Zelda.st2")));

            Press(EXT_MENU);
            Phone.TapButton("load state");
            // The load list shows only slots whose files exist, the auto save first; Quick is
            // absent because no ".st0" exists.
            Assert.Equal(new[] { "Auto save", "Slot 2" }, Phone.Items());
            Phone.TapItem("Slot 2");
            Assert.Equal("Feature locked", Phone.Dialog.Caption);
            Phone.Answer(CustomMessageBoxResult.LeftButton);
            // Declining the offer leaves the app a trial.
            Assert.False(Phone.Get(() => SdkHelper.TrialExperienceHelper.IsFull));
        }

        [Fact]
        public void ASecondGameAsksToLinkOrReplaceAndCloseGameLeavesTheOthers()
        {
            Write(Local, "rom/A.gba", Rom(seed: 1));
            Write(Local, "rom/B.gba", Rom(seed: 2));
            Launch();
            Phone.TapItem("A.gba");
            // Each pass links B to the running consoles, growing the count from 2 to 4.
            for (int consoles = 2; consoles <= 4; consoles++)
            {
                Press(EXT_MENU);
                Phone.TapMenuItem("link local");
                // The left button on the link prompt continues to the game list; a different game
                // then gets a "Warning" dialog, accepted on the next line.
                Phone.Answer(CustomMessageBoxResult.LeftButton);
                Phone.TapItem("B.gba");
                Assert.Equal("Warning", Phone.Dialog.Caption);
                Phone.Answer(CustomMessageBoxResult.LeftButton);
                Assert.Equal(consoles, EmulatorPage.Emulator.getNumConsoles());
            }
            Press(EXT_MENU);
            // At four consoles "link local" is no longer in the menu, so tapping it is expected to
            // throw.
            Assert.Throws<InvalidOperationException>(() => Phone.TapMenuItem("link local"));
            // With more than one console the first bar button reads "switch".
            Assert.Equal("switch", Phone.Get(() => ((ApplicationBarIconButton)Phone.Page.ApplicationBar.Buttons[0]).Text));

            Phone.TapMenuItem("close game");
            // Closing removes only the active console; the three others keep the page open.
            Assert.Equal(3, EmulatorPage.Emulator.getNumConsoles());
            Assert.IsType<EmulatorPage>(Phone.Page);

            Press(EXT_MENU);
            Phone.TapButton("switch");
            Phone.Tap("A");
            Assert.Equal("A", EmulatorPage.Emulator.getActiveConsoleName());

            Press(EXT_MENU);
            Phone.TapMenuItem("link local");
            Phone.Answer(CustomMessageBoxResult.LeftButton);
            Phone.TapItem("A.gba");
            Phone.Answer(CustomMessageBoxResult.RightButton);
            // The right button on the prompt replaces every linked console with the chosen game,
            // leaving one.
            Assert.Equal(1, EmulatorPage.Emulator.getNumConsoles());
        }

        [Fact]
        public void BackResumesAPausedGameElseQuitsAskingFirstWhenSet()
        {
            Write(Local, "rom/A.gba", Rom());
            Launch();
            Phone.TapItem("A.gba");
            Press(EXT_MENU);
            Assert.True(BarShown);
            // Back from an open menu resumes the game and hides the bar.
            Phone.Back();
            Assert.False(BarShown);

            // Back while playing asks before quitting; the Cancel answer keeps the page and the
            // game running.
            Phone.AnswerMessageBoxes(MessageBoxResult.Cancel);
            Phone.Back();
            Assert.Contains("Quit: Are you sure to quit the game?", Phone.Messages);
            Assert.IsType<EmulatorPage>(Phone.Page);
            Assert.False(BarShown);

            Phone.Back();
            Assert.IsType<MainPage>(Phone.Page);
            Assert.Equal(0, EmulatorPage.Emulator.getNumConsoles());

            AppSettings.Instance.ConfirmOnQuitGame = false;
            Phone.TapItem("A.gba");
            // Earlier messages are cleared so Assert.Empty sees only what this Back raised.
            Phone.Messages.Clear();
            Phone.Back();
            Assert.IsType<MainPage>(Phone.Page);
            Assert.Empty(Phone.Messages);
        }

        [Fact]
        public void KeypadExtraKeysAndTheCameraButtonAct()
        {
            Write(Local, "rom/Zelda.gba", Rom());
            Play("Zelda.gba");

            // The save key writes the Quick slot, ".st0", even in the trial.
            Press(EXT_SAVE);
            Assert.True(File.Exists(Path.Combine(Local, "save", "Zelda.st0")));
            Press(EXT_LOAD);
            // The load key is locked in the trial; Back dismisses the dialog.
            Assert.Equal("Feature locked", Phone.Dialog.Caption);
            Phone.Back();
            Press(EXT_FASTFORWARD);
            // Fast-forward toggles the speed between 4 and 1.
            Assert.Equal(4, EmulatorPage.Emulator.GameSpeed);
            Press(EXT_FASTFORWARD);
            Assert.Equal(1, EmulatorPage.Emulator.GameSpeed);
            Press(EXT_SCREENSHOT);
            // The left answer saves the screenshot; a JPEG file starts with the bytes FF D8.
            Phone.Answer(CustomMessageBoxResult.LeftButton);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(Path.Combine(Photos, "Zelda.jpg")).Take(2));
            Press(EXT_SCREENSHOT);
            Phone.Answer(CustomMessageBoxResult.RightButton);
            // The right answer saves nothing, so Photos still holds the one picture.
            Assert.Single(Directory.GetFiles(Photos));

            AppSettings.Instance.AssignCameraButtonTo = "tl";
            // The setting is changed while the page is shown, and the app is sent away and brought
            // back before the camera button is used.
            Phone.SendAway();
            Phone.ComeBack();
            Phone.CameraButton(CameraButtonAction.Press);
            // Assigned "tl", the camera button holds the key bit 1 << 9 while pressed and releases
            // it on release.
            Assert.Equal(1 << 9, EmulatorPage.Emulator.ActiveKeys);
            Phone.CameraButton(CameraButtonAction.Release);
            Assert.Equal(0, EmulatorPage.Emulator.ActiveKeys);
        }

        [Fact]
        public void SensorGamesWarnAndTheTrialOffersTheFullVersion()
        {
            Write(Local, "rom/Wario.gba", Rom("RZWE"));
            Play("Wario.gba");
            // In the trial this ROM is stopped with "Feature locked" as soon as it loads.
            Assert.Equal("Feature locked", Phone.Dialog.Caption);
            Phone.Close();

            Launch();
            CurrentApp.MakeFullForTest();
            Phone.TapItem("Wario.gba");
            // In the full version the same ROM loads with a gyroscope warning.
            Assert.Contains(Phone.Messages, m => m.StartsWith("Warning: This game uses a gyroscope"));
        }

        [Fact]
        public void EnabledCheatsApplyOnLoadAndAMismatchWarnsOnce()
        {
            Write(Local, "rom/Zelda #1.gba", Rom());
            Write(Local, "cheat/Zelda #1.cht", System.Text.Encoding.UTF8.GetBytes(
                "<cheats>\n<cheat type=\"raw\" name=\"a\">\n<code>02000000 FF</code>\n<code>09000000 01</code>\n</cheat>\n" +
                "<cheat type=\"raw\" enabled=\"false\" name=\"b\">\n<code>02000004 01</code>\n</cheat>\n</cheats>"));
            Play("Zelda #1.gba");
            // Cheat b is disabled, and only the first code of cheat a is applied; its second code
            // is dropped.
            Assert.Equal(new[] { "02000000 FF" }, EmulatorPage.Emulator.ActiveCheats);
            // However many codes fail to match, the mismatch warning appears once.
            Assert.Single(Phone.Messages, m => m.StartsWith("Warning: Some cheats do not match"));

            // A cheat added on the cheats page applies when the game is shown again, with a '#' in its name.
            CurrentApp.MakeFullForTest();
            Press(EXT_MENU);
            Phone.TapMenuItem("cheats");
            Phone.TapButton("new");
            // A code typed as "02000008:01" is kept as "02000008 01".
            Phone.Type("cheatCodes", "02000008:01");
            Phone.Answer(CustomMessageBoxResult.LeftButton);
            Phone.Back();
            Assert.IsType<EmulatorPage>(Phone.Page);
            // Back to the game page applies the new cheat after the ones loaded from the file.
            Assert.Equal(new[] { "02000000 FF", "02000008 01" }, EmulatorPage.Emulator.ActiveCheats);
        }

        [Fact]
        public void LeavingSavesTheBatteryTheAutoSlotAndTheTilePicture()
        {
            AppSettings.Instance.AutoSaveAndLoad = true;
            Write(Local, "rom/Zelda.gba", Rom());
            Play("Zelda.gba");
            CurrentApp.MakeFullForTest();
            Press(EXT_MENU);
            Phone.TapMenuItem("pin to start");
            // Pinning writes the tile picture under Shared/ShellContent, named after the game.
            Assert.True(File.Exists(Path.Combine(Local, "Shared", "ShellContent", "Zelda.jpg")));

            Phone.SendAway();
            Assert.True(File.Exists(Path.Combine(Local, "save", "Zelda.sav")));
            // With auto-save on, leaving writes the battery file ".sav" and the auto slot ".st10".
            Assert.True(File.Exists(Path.Combine(Local, "save", "Zelda.st10")));
            Phone.ComeBack();
            // Returning resumes the game with the bar hidden and the one console kept.
            Assert.False(BarShown);
            Assert.Equal(1, EmulatorPage.Emulator.getNumConsoles());
        }

        /// <summary>
        /// Reports CanSeek as false while still holding its bytes, so ToArray can hand the written
        /// zip to Write.
        /// </summary>
        private class UnseekableStream : MemoryStream
        {
            public override bool CanSeek => false;
        }
    }
}
