/*
 * Lets the user list, add, edit, insert and delete the cheats of the ROM named by the "rom" query
 * value, stored as XML in a per-ROM .cht file in the "cheat" folder. The first navigation to the
 * page loads that file into an observable list and binds it to the selector. Navigating away
 * writes the list back only when something was modified. The edit dialog splits the typed text
 * into tokens, picks or detects a type, and parses the tokens into uppercase "ADDRESS VALUE"
 * strings before placing a new Cheat at the chosen index. The static CheatsChanged flag is raised
 * when an add, an enable click, a code or type change to an enabled cheat, or the deletion of an
 * enabled cheat alters the active set.
 */
namespace MyBoy
{
	using System;
	using System.Text;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Navigation;
	using System.Threading.Tasks;
	using System.Xml;
	using Microsoft.Phone.Controls;
	using System.Linq;
	using System.Windows.Media.Animation;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Runtime.InteropServices.WindowsRuntime;
    using SdkHelper;
    using Windows.Foundation;
    using Windows.Storage;
using MyBoy.Resources;

	public partial class CheatsPage : PhoneApplicationPage
	{
        /// <summary>
        /// Static, so it outlives any one page instance; this class only ever sets it to true or
        /// ORs into it and never clears it.
        /// </summary>
        public static bool CheatsChanged { get; set; }

        /// <summary>
        /// Picker indices become type strings by position in this array, so index 0 is "auto" and
        /// reordering the array changes what each index means.
        /// </summary>
        private static readonly string[] CHEAT_TYPES = new string[]
        {
            "auto", "gs1", "gs3", "cb", "raw"
        };

        /// <summary>
        /// Null until the first OnNavigatedTo; once set, it stops later navigations back to the
        /// page from reloading the file and losing unsaved edits.
        /// </summary>
        private ObservableCollection<Cheat> cheatList;

        /// <summary>
        /// Set by any add, edit, delete or enable click; OnNavigatedFrom saves the list when it is
        /// true and then clears it.
        /// </summary>
        private bool modified;

		// Constructor
		public CheatsPage()
		{
			InitializeComponent();
		}

		protected async override void OnNavigatedTo(NavigationEventArgs e)
		{
            // Returning to an already loaded page keeps the in-memory list as it is.
            if (this.cheatList != null)
                return;

            var settings = AppSettings.Instance;
            // When cheats are off in settings, a dialog offers to turn them on; Show does not wait
            // for an answer, so the list loads either way.
            if (!settings.CheatsEnabled)
            {
                var messageBox = new CustomMessageBox()
                {
                    Caption = "Warning",
                    Message = AppResources.CheatsDisabledWarning,
                    LeftButtonContent = "yes",
                    RightButtonContent = "no"
                };
                messageBox.Dismissed += (s1, e1) =>
                    {
                        // Only the left "yes" button changes the setting; "no" or dismissing
                        // leaves cheats disabled.
                        if (e1.Result == CustomMessageBoxResult.LeftButton)
                            settings.CheatsEnabled = true;
                    };
                messageBox.Show();
            }

            this.cheatList = new ObservableCollection<Cheat>();
            await loadCheats(this.cheatList, NavigationContext.QueryString["rom"]);

            // Bound only after loading has finished, so the selector receives the complete list.
            this.cheatListSelector.DataContext = this.cheatList;
		}

		protected override void OnNavigatedFrom(NavigationEventArgs e)
		{
            // Clearing the flag after saving stops a second navigation away from rewriting an
            // unchanged list.
            if (this.modified)
            {
                // Save cheats
                saveCheats(this.cheatList, NavigationContext.QueryString["rom"]);
                this.modified = false;
            }
		}

        private void editCheat(int index, Cheat cheat)
        {
            // In the trial, adding a cheat (New or Insert, both passing null) is refused once two
            // cheats exist: with Count 2 the buy dialog shows and no editor opens, while editing
            // an existing cheat is still allowed.
            if (!TrialExperienceHelper.IsFull &&
                cheat == null &&
                this.cheatList.Count >= 2)
            {
                App.CreateBuyFullDialog(AppResources.BuyFullCheatsText).Show();
                return;
            }

            // The editor comes from the NewCheatTemplate resource; its named controls are captured
            // by the Dismissing handler below.
            DataTemplate tmpl = (DataTemplate) Resources["NewCheatTemplate"];
            FrameworkElement frame = (FrameworkElement) tmpl.LoadContent();
            TextBox cheatName = (TextBox) frame.FindName("cheatName");
            TextBox cheatCodes = (TextBox) frame.FindName("cheatCodes");
            ListPicker cheatType = (ListPicker) frame.FindName("cheatType");
            // For an edit, codes are joined one per line; a stored "01234567 89AB" later splits
            // into the tokens "01234567" and "89AB", which the parsers' two-token path joins back.
            if (cheat != null)
            {
                cheatName.Text = cheat.Name;
                // An unknown or missing stored type selects index 0, so the cheat is auto-detected
                // again when saved.
                cheatType.SelectedIndex = getCheatTypeIndex(cheat.Type);
                StringBuilder sb = new StringBuilder();
                sb.Append(cheat.Codes[0]);
                for (int i = 1; i < cheat.Codes.Length; i++)
                {
                    sb.Append('\n');
                    sb.Append(cheat.Codes[i]);
                }
                cheatCodes.Text = sb.ToString();
            }

            CustomMessageBox messageBox = new CustomMessageBox()
            {
                Caption = "New cheat",
                Content = frame,
                LeftButtonContent = "ok",
                RightButtonContent = "cancel"
            };
            // Dismissing rather than Dismissed, so setting e.Cancel can keep the dialog open when
            // the codes don't parse.
            messageBox.Dismissing += (s, e) =>
            {
                if (e.Result != CustomMessageBoxResult.LeftButton)
                    return;

                // Validate input
                string[] codes = null;
                // A null separator splits on any whitespace, so spaces and newlines both end a
                // token and blank lines disappear.
                string[] lines = cheatCodes.Text.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries);
                string type = getCheatType(cheatType.SelectedIndex);
                // If detection fails the type becomes null, no case below matches, codes stays
                // null and the input is reported as invalid.
                if (type == "auto")
                    type = detectCheatType(lines);
                switch (type)
                {
                    case "gs1":
                    case "gs3":
                        // GameShark codes are 8 address plus 8 value hex digits; Code Breaker uses
                        // 8 plus 4.
                        codes = parseCheatCodes(lines, 8, 8);
                        break;

                    case "cb":
                        codes = parseCheatCodes(lines, 8, 4);
                        break;

                    case "raw":
                        codes = parseRawCodes(lines);
                        break;
                }

                if (codes == null)
                {
                    // Cancelling leaves the dialog open with the typed text in place for
                    // correction.
                    e.Cancel = true;
                    MessageBox.Show("Invalid cheat codes!", "Error", MessageBoxButton.OK);
                    return;
                }

                // Save this cheat
                if (cheat == null)
                {
                    // New cheats start enabled, so adding one always counts as a change to the
                    // active set.
                    CheatsChanged = true;
                    cheat = new Cheat() { Enabled = true };
                }
                else
                {
                    // An edit is a change only if the cheat is enabled and its type or its code
                    // list differs; renaming alone does not set the flag.
                    CheatsChanged |= cheat.Enabled && 
                        (cheat.Type != type || !cheat.Codes.SequenceEqual(codes));
                    // Cheat raises no property-change notifications, so a fresh object replaces
                    // the old one to make the collection report a remove and an insert.
                    cheat = new Cheat() { Enabled = cheat.Enabled };
                    this.cheatList.RemoveAt(index);
                }
                // Trimmed; an empty name makes DisplayName fall back to the first code.
                cheat.Name = cheatName.Text.Trim();
                cheat.Type = type;
                cheat.Codes = codes;
                // For New the index is Count, so this appends; for Insert the new cheat goes
                // before the chosen row; for Edit it fills the slot just emptied.
                this.cheatList.Insert(index, cheat);
                this.modified = true;
            };
            messageBox.Show();
        }

#region Event handlers

        /// <summary>
        /// Does not change Enabled itself; it only records that the list needs saving and that the
        /// active cheats changed.
        /// </summary>
        private void EnableCheat_Click(object sender, RoutedEventArgs e)
        {
            this.modified = true;
            CheatsChanged = true;
        }

        private void NewCheat_Click(object sender, EventArgs e)
        {
            editCheat(this.cheatList.Count, null);
        }

        private void EditCheat_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's DataContext is cast to the Cheat of the row its menu was opened on.
            Cheat cheat = ((sender as MenuItem).DataContext) as Cheat;
            editCheat(this.cheatList.IndexOf(cheat), cheat);
        }

        private void InsertCheat_Click(object sender, RoutedEventArgs e)
        {
            Cheat cheat = ((sender as MenuItem).DataContext) as Cheat;
            // A null cheat with the row's index opens a blank editor whose result is inserted
            // before that row.
            editCheat(this.cheatList.IndexOf(cheat), null);
        }

        private void DeleteCheat_Click(object sender, RoutedEventArgs e)
        {
            Cheat cheat = ((sender as MenuItem).DataContext) as Cheat;
            this.cheatList.Remove(cheat);
            this.modified = true;
            // Removing a disabled cheat leaves the active set as it was, so CheatsChanged is left
            // alone.
            if (cheat.Enabled)
                CheatsChanged = true;
        }

#endregion

#region Helper methods

        /// <summary>
        /// Appends to the given collection without clearing it first.
        /// </summary>
        public async static Task loadCheats(ICollection<Cheat> cheats, string romName)
        {
            StorageFile file = null;
            try
            {
                StorageFolder cheatFolder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("cheat", CreationCollisionOption.OpenIfExists);
                file = await cheatFolder.GetFileAsync(romName + ".cht");
            }
            catch (Exception)
            {
                // A missing folder or .cht file, or any other failure opening them, leaves the
                // collection untouched.
                return;
            }

            using (Stream fs = await file.OpenStreamForReadAsync())
            using (XmlReader reader = XmlReader.Create(fs))
            {
                reader.MoveToContent();
                // A file with a root element but no cheat elements adds nothing.
                if (!reader.ReadToDescendant("cheat"))
                    return;
                do
                {
                    Cheat cheat = new Cheat();
                    // A missing "enabled" attribute counts as enabled; only the exact string
                    // "false" disables a cheat.
                    cheat.Enabled = reader.GetAttribute("enabled") != "false";
                    // Type and Name stay null when their attributes are absent.
                    cheat.Type = reader.GetAttribute("type");
                    cheat.Name = reader.GetAttribute("name");
                    List<string> codes = new List<string>();
                    // The loop takes each code element's text in order; when no code siblings
                    // remain, the reader rests on the cheat's end tag, so the outer
                    // ReadToNextSibling can find the next cheat.
                    reader.ReadToDescendant("code");
                    do
                    {
                        codes.Add(reader.ReadElementContentAsString());
                    } while (reader.ReadToNextSibling("code"));
                    cheat.Codes = codes.ToArray();
                    cheats.Add(cheat);
                } while (reader.ReadToNextSibling("cheat"));
            }
        }

        private static void saveCheats(ICollection<Cheat> cheats, string romName)
        {
            XmlWriterSettings settings = new XmlWriterSettings() {
                Encoding = Encoding.UTF8,
                Indent = true };
            // Same cheat folder and ROM-named .cht file that loadCheats opens, given as an
            // isolated-storage path.
            var filename = string.Format("/cheat/{0}.cht", romName);

            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (IsolatedStorageFileStream fs = new IsolatedStorageFileStream(filename, FileMode.Create, store))
            using (XmlWriter writer = XmlWriter.Create(fs, settings))
            {
                // Writes cheats > cheat(type, name, enabled) > code, which is the layout
                // loadCheats reads back.
                writer.WriteStartElement("cheats");
                foreach (Cheat cheat in cheats)
                {
                    writer.WriteStartElement("cheat");
                    writer.WriteAttributeString("type", cheat.Type);
                    writer.WriteAttributeString("name", cheat.Name);
                    writer.WriteAttributeString("enabled", cheat.Enabled ? "true" : "false");
                    foreach (string line in cheat.Codes)
                        writer.WriteElementString("code", line);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Unmatched or null types map to 0, the "auto" entry.
        /// </summary>
        private static int getCheatTypeIndex(string type)
        {
            for (int i = 0; i < CHEAT_TYPES.Length; i++)
            {
                if (CHEAT_TYPES[i] == type)
                    return i;
            }
            return 0;
        }

        /// <summary>
        /// Inverse of getCheatTypeIndex for indices inside CHEAT_TYPES.
        /// </summary>
        private static string getCheatType(int typeIndex)
        {
            return CHEAT_TYPES[typeIndex];
        }

        /// <summary>
        /// Guesses the format from the first token's length, and for an 8-character first token
        /// from the second's. Examples: a 12-character token gives "cb", a 16-character one "gs3",
        /// "01234567" followed by "89AB" gives "cb". Empty input or no matching rule returns null.
        /// </summary>
        private static string detectCheatType(string[] codes)
        {
            if (codes.Length == 0)
                return null;

            switch (codes[0].Length)
            {
                // 8:8 Actual+Raw
                case 10:
                // Lengths 11, 13 and 17 count a ':' at position 8, the form parseRawCodes expects.
                case 11:  // with type
                case 13:
                case 17:
                    return "raw";

                // 8:4 Code breaker
                case 12:
                    return "cb";

                // GS3
                case 16:
                    return "gs3";

                // two lines 8:2/8:4/8:8
                case 8:
                    // An 8-character token with nothing after it can't be classified and falls
                    // through to null.
                    if (codes.Length >= 2)
                    {
                        switch (codes[1].Length)
                        {
                            // A 3-character second token fits no format and ends in null, like any
                            // unlisted length.
                            case 3:
                                break;
                            case 2:
                                return "raw";
                            case 4:
                                return "cb";
                            case 8:
                                return "gs3";
                        }
                    }
                    break;
            }

            return null;
        }

        private static bool isHexChar(char c)
        {
            // Only uppercase A–F pass, so callers uppercase before checking.
            return ((c >= '0' && c <= '9') ||
                    (c >= 'A' && c <= 'F'));
        }

        /// <summary>
        /// An empty string passes, since the loop never runs.
        /// </summary>
        private static bool isHexString(string str)
        {
            foreach (char c in str)
            {
                if (!isHexChar(c))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts each code as one token of len1+len2 characters or as two tokens of len1 then
        /// len2, and outputs uppercase "ADDRESS VALUE". With 8 and 4, "0123456789ab" gives
        /// "01234567 89AB". A bad length, a trailing address with no value, a non-hex digit or
        /// empty input rejects everything with null.
        /// </summary>
        private static string[] parseCheatCodes(string[] text, int len1, int len2)
        {
            List<string> codes = new List<string>();
            for (int i = 0; i < text.Length; i++) 
            {
                string code = text[i];
                string value;
                if (code.Length == len1 + len2)
                {
                    // 16/10 or 17/1:8/8, split
                    value = code.Substring(len1);
                    code = code.Substring(0, len1);
                }
                else if (code.Length == len1)
                {
                    // two lines, try read next line
                    i++;
                    if (i >= text.Length)
                        return null;  // No more input
                    value = text[i];
                    if (value.Length != len2)
                        return null;
                }
                else
                    return null;  // invalid code length

                // Uppercase and validate
                code = code.ToUpper();
                value = value.ToUpper();
                if (!isHexString(code) || !isHexString(value))
                    return null;

                codes.Add(code + " " + value);
            }

            // No tokens at all also yields null, so an empty code box is rejected.
            if (codes.Count == 0)
                return null;
            return codes.ToArray();
        }

        /// <summary>
        /// Takes an 8-character address with its value in the next token, joined to it, or after a
        /// ':' at position 8. "01234567:89" gives "01234567 89", and "01234567" then "89ABCDEF"
        /// gives "01234567 89ABCDEF". Any other length or a non-hex character returns null.
        /// </summary>
        private string[] parseRawCodes(string[] text)
        {
            List<string> codes = new List<string>();
            for (int i = 0; i < text.Length; i++)
            {
                string code = text[i];
                string value;
                switch (code.Length)
                {
                    case 8:
                        // two lines, try read next line
                        i++;
                        if (i >= text.Length)
                            return null;  // No more input
                        value = text[i];
                        switch (value.Length)
                        {
                            case 2:  // Type 2 raw
                            case 4:  // Code Breaker
                            case 8:  // GameShark type
                                break;
                            default:
                                return null;
                        }
                        break;
                    
                    case 10:  // Type 1 raw
                    case 12:  // Code Breaker
                    case 16:  // "V3" codes
                        value = code.Substring(8);
                        code = code.Substring(0, 8);
                        break;

                    case 11:  // Type 1 raw with type byte
                        // The colon is not a hex digit, so it is checked here and left out by
                        // Substring(9).
                        if (code[8] != ':')
                            return null;
                        value = code.Substring(9);
                        code = code.Substring(0, 8);
                        break;

                    case 13:  // Type 2 raw
                    case 17:  // "V3" codes with type byte
                        if (code[8] != ':')
                            return null;
                        value = code.Substring(9);
                        code = code.Substring(0, 8);
                        break;

                    default:
                        return null;  // invalid code length
                }

                // Uppercase and validate
                code = code.ToUpper();
                value = value.ToUpper();
                if (!isHexString(code) || !isHexString(value))
                    return null;

                codes.Add(code + " " + value);
            }

            if (codes.Count == 0)
                return null;
            return codes.ToArray();
        }

#endregion

    }
}
