/*
 * Drives the cheats page the way a user would, through the Phone helpers: each test opens the page
 * with Launch, taps app bar buttons and context menus, and fills the cheat dialog with Enter. It
 * then checks the list on screen, the messages shown and the cheat file the page saved. Saved
 * turns that XML file into one line per cheat, so a whole file compares as a string array. Tests
 * that need more than two cheats first make the license full.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using MyBoy.Resources;
using PhoneStandIn;
using Windows.ApplicationModel.Store;
using Xunit;

namespace MyBoy.Tests
{
    public class CheatsPageTests : PhoneTest
    {
        /// <summary>
        /// The text Phone.Messages holds after codes are refused; the dialog then stays open.
        /// </summary>
        private const string Invalid = "Error: Invalid cheat codes!";

        /// <summary>Fills the open cheat dialog (null: leaves the box as shown) and presses ok.</summary>
        private static void Enter(string name, string codes = null, string type = null)
        {
            // The type is picked before the codes are typed, and null codes keep the box's text,
            // so an edit that passes only a name keeps the cheat's codes and type.
            Phone.Type("cheatName", name);
            if (type != null) Phone.Pick("cheatType", type);
            if (codes != null) Phone.Type("cheatCodes", codes);
            Phone.Answer(CustomMessageBoxResult.LeftButton);
        }

        /// <summary>The game's cheat file, a line a cheat: "name type enabled: code, code".</summary>
        private string[] Saved(string game)
        {
            // A disabled cheat named Keys of type raw with the one code 02000020 01 gives "Keys
            // raw false: 02000020 01"; with an empty name the leading space is trimmed, giving
            // "raw true: ..." as AddAlone's callers expect.
            return XDocument.Load(Path.Combine(Local, "cheat", game + ".cht")).Root.Elements("cheat")
                .Select(c => ((string)c.Attribute("name") + " " + c.Attribute("type").Value + " " + c.Attribute("enabled").Value
                    + ": " + string.Join(", ", c.Elements("code").Select(x => x.Value))).TrimStart())
                .ToArray();
        }

        /// <summary>Adds one unnamed cheat on a fresh page and leaves; what the file holds.</summary>
        private string[] AddAlone(string type, string codes)
        {
            Launch("/CheatsPage.xaml?rom=game");
            Phone.TapButton("new");
            Enter("", codes, type);
            // No dialog left means the codes were taken; Back then leaves the page, and only after
            // that is the file read.
            Assert.Null(Phone.Dialog);
            Phone.Back();
            return Saved("game");
        }

        [Fact]
        public void AddEditEnableDeleteAndTheFileIsReadBackOnTheNextVisit()
        {
            Write(Local, "rom/Metroid.gba", Rom());
            Launch();
            Phone.Get(() => { CurrentApp.MakeFullForTest(); return 0; });
            Phone.TapContextMenu("Metroid.gba", "edit cheats");
            Assert.Empty(Phone.Items("cheatListSelector"));

            Phone.TapButton("new");
            Enter("Lives", "02000000 63");
            Phone.TapButton("new");
            Enter("Ammo", "02000010 00000099", "gs1");
            Phone.TapContextMenu("Ammo", "edit");
            // Only the name changes: the codes and gs1 stay as shown, as the saved line below
            // confirms.
            Enter("Max ammo");
            Phone.TapContextMenu("Max ammo", "insert");
            // Inserting on Max ammo puts Keys before it, so once Lives is deleted the list is
            // Keys, Max ammo.
            Enter("Keys", "02000020 01");
            // Tapping a cheat toggles it: Keys ends disabled, while Max ammo, never tapped, stays
            // enabled.
            Phone.Tap("Keys");
            Phone.TapContextMenu("Lives", "delete");
            Assert.Equal(new[] { "Keys", "Max ammo" }, Phone.Items("cheatListSelector"));

            Phone.Back();
            Assert.Equal(new[] { "Keys raw false: 02000020 01", "Max ammo gs1 true: 02000010 00000099" }, Saved("Metroid"));

            Phone.TapContextMenu("Metroid.gba", "edit cheats");
            Assert.Contains("- [ ] Keys", Phone.Describe());
            Assert.Contains("- [x] Max ammo", Phone.Describe());
            // A toggle made on a page read back from the file is saved as well.
            Phone.Tap("Max ammo");
            Phone.Back();
            Assert.Equal(new[] { "Keys raw false: 02000020 01", "Max ammo gs1 false: 02000010 00000099" }, Saved("Metroid"));
        }

        [Theory]
        [InlineData("02000000ab", "raw true: 02000000 AB")]
        [InlineData("02000000:ab", "raw true: 02000000 AB")]
        [InlineData("02000000:abcd", "raw true: 02000000 ABCD")]
        [InlineData("02000000:abcdef01", "raw true: 02000000 ABCDEF01")]
        [InlineData("02000000abcd", "cb true: 02000000 ABCD")]
        [InlineData("02000000abcdef01", "gs3 true: 02000000 ABCDEF01")]
        [InlineData("02000000 ab", "raw true: 02000000 AB")]
        [InlineData("02000000\nabcd", "cb true: 02000000 ABCD")]
        [InlineData("02000000 abcdef01", "gs3 true: 02000000 ABCDEF01")]
        public void AutoDetectsTheTypeByTheFirstLinesLengthThenTheSecondsAndKeepsUpperCase(string codes, string saved)
        {
            // Joined codes are typed by length: 10 characters is raw, 12 cb, 16 gs3; split by a
            // space or a line, the second part's length decides the same way (2 raw, 4 cb, 8 gs3).
            // Hex comes back upper case.
            Assert.Equal(new[] { saved }, AddAlone("auto", codes));
        }

        [Theory]
        [InlineData("gs1", "0123456789abcdef 01234567\t89ABCDEF", "gs1 true: 01234567 89ABCDEF, 01234567 89ABCDEF")]
        [InlineData("cb", "12345678abcd\n12345678 ABCD", "cb true: 12345678 ABCD, 12345678 ABCD")]
        [InlineData("raw", "02000000 12 02000001 1234 02000002 12345678 0200000312 020000041234 0200000512345678"
            + " 02000006:12 02000007:1234 02000008:12345678 0200000a:bc", "raw true: 02000000 12, 02000001 1234,"
            + " 02000002 12345678, 02000003 12, 02000004 1234, 02000005 12345678, 02000006 12, 02000007 1234,"
            + " 02000008 12345678, 0200000A BC")]
        public void EachTypeTakesItsCodesJoinedSplitOrWithAColonInEitherCase(string type, string codes, string saved)
        {
            // gs1 cuts each joined 16-digit code into two 8-digit halves; raw takes 2, 4 or 8
            // digit values joined, spaced or after a colon, and the ten codes keep their order.
            Assert.Equal(new[] { saved }, AddAlone(type, codes));
        }

        [Theory]
        [InlineData("auto", "")]
        [InlineData("gs1", " \n ")]
        [InlineData("raw", "")]
        [InlineData("auto", "0200000")]
        [InlineData("auto", "02000000 abc")]
        [InlineData("auto", "02000000")]
        [InlineData("gs1", "01234567 89ABCDE")]
        [InlineData("gs3", "01234567:89ABCDEF")]
        [InlineData("cb", "12345678")]
        [InlineData("cb", "1234567G ABCD")]
        [InlineData("raw", "02000000 123")]
        [InlineData("raw", "0200000012345")]
        [InlineData("raw", "02000000;12")]
        [InlineData("raw", "0200000X:12")]
        public void WrongLengthsNonHexAndEmptyCodesAreRefusedAndTheDialogStays(string type, string codes)
        {
            // Each case breaks one rule: empty or blank input, a wrong length in either part, a
            // character outside hex, or a separator other than a space, or a colon outside raw.
            Launch("/CheatsPage.xaml?rom=game");
            Phone.TapButton("new");
            Enter("Bad", codes, type);

            Assert.Contains(Invalid, Phone.Messages);
            Assert.Equal("New cheat", Phone.Dialog.Caption);
            // RightButton cancels the dialog, and nothing reaches the list.
            Phone.Answer(CustomMessageBoxResult.RightButton);
            Assert.Empty(Phone.Items("cheatListSelector"));
        }

        [Fact]
        public void ATrialHoldsTwoCheatsButEditsThem()
        {
            Launch("/CheatsPage.xaml?rom=game");
            Phone.TapButton("new");
            Enter("A", "02000000 01");
            Phone.TapButton("new");
            Enter("B", "02000000 02");

            // The third new cheat is stopped with the locked message; the cap blocks adding but
            // not editing.
            Phone.TapButton("new");
            Assert.Equal("Feature locked: " + AppResources.BuyFullCheatsText, Phone.Messages.Last());
            Phone.Answer(CustomMessageBoxResult.RightButton);
            Phone.TapContextMenu("B", "edit");
            Enter("C");
            Assert.Equal(new[] { "A", "C" }, Phone.Items("cheatListSelector"));

            Phone.Get(() => { CurrentApp.MakeFullForTest(); return 0; });
            Phone.TapButton("new");
            Enter("D", "02000000 04");
            Assert.Equal(new[] { "A", "C", "D" }, Phone.Items("cheatListSelector"));
        }

        [Theory]
        [InlineData(CustomMessageBoxResult.LeftButton, true)]
        [InlineData(CustomMessageBoxResult.RightButton, false)]
        public void WithCheatsDisabledTheWarningOffersToEnableThemAndThePageStillEdits(CustomMessageBoxResult answer, bool enabled)
        {
            AppSettings.Instance.CheatsEnabled = false;
            Launch("/CheatsPage.xaml?rom=game");
            // With cheats off, opening the page warns first; LeftButton turns them on, RightButton
            // leaves them off, and adding works either way.
            Assert.Equal("Warning: " + AppResources.CheatsDisabledWarning, Phone.Messages.Single());

            Phone.Answer(answer);
            Assert.Equal(enabled, AppSettings.Instance.CheatsEnabled);
            Phone.TapButton("new");
            Enter("A", "02000000 01");
            Assert.Equal(new[] { "A" }, Phone.Items("cheatListSelector"));
        }
    }
}
