/*
 * Drives the game list screen: it shows imported games from the app's local "rom" folder (plus one
 * game from the install folder) on the first tab, and games found on the SD card on the second
 * tab. Both tabs' collections are built lazily the first time their tab is selected, and they are
 * kept sorted by file name through one binary-search helper used by every insert and remove. Files
 * opened through a shared-file token arrive in OnNavigatedTo and are copied in as games or battery
 * saves. SD imports copy the game and any matching battery saves into local storage and then reuse
 * the same "import done" prompt. The application bar holds a settings button, plus resume, scan
 * and buy buttons that are added and removed as the emulator state, the selected tab and the
 * license change.
 */
using ICSharpCode.SharpZipLib.Core;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Storage;
using Microsoft.Phone.Tasks;
using MyBoy.Resources;
using SdkHelper;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Resources;
using System.Xml.Linq;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Store;
using Windows.Phone.Storage.SharedAccess;
using Windows.Storage;
using Windows.Storage.Search;
using Windows.Storage.Streams;

namespace MyBoy
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Wraps an SD card file path. It exposes Path and Name properties so that code reading
        /// those properties by reflection treats it the same as an IStorageFile.
        /// </summary>
        private class ExternalRomFile
        {
            private string _path;

            public ExternalRomFile(string path)
            {
                _path = path;
            }

            public string Path
            {
                get { return _path; }
            }

            /// <summary>
            /// File name with its folders removed; this is the key the sorted list orders by and
            /// the name given to the local copy on import.
            /// </summary>
            public string Name
            {
                get { return System.IO.Path.GetFileName(_path); }
            }
        }

        private const string SETTING_LAST_TAB = "MainPage_lastTab";
        /// <summary>
        /// Indexes match the Pivot's tab order, so the last tab is saved by name and mapped back to
        /// an index on startup.
        /// </summary>
        private static readonly string[] TAB_NAMES = {"imported", "sdcard"};

        private AppSettings settings = AppSettings.Instance;

        /// <summary>
        /// Both lists stay null until their tab is first shown; importDone checks for null so it
        /// never builds the first list out of turn.
        /// </summary>
        private ObservableCollection<IStorageFile> romFiles;
        private ObservableCollection<ExternalRomFile> sdRomFiles;

        /// <summary>
        /// Game file read from the app's install folder and appended to the imported list after the
        /// local files.
        /// </summary>
        private IStorageFile bundledGameFile;

        /// <summary>
        /// Created once in CreateApplicationBar but only placed on the bar while the SD card tab is
        /// selected.
        /// </summary>
        private ApplicationBarIconButton scanSdCardButton;
        private ApplicationBarIconButton resumeButton;
        private ApplicationBarIconButton buyButton;

        // Constructor
        public MainPage()
        {
            InitializeComponent();

            CreateApplicationBar();

            string lastTab = settings.GetValueOrDefault<string>(SETTING_LAST_TAB, null);
            // An unknown or missing saved name falls back to tab 0.
            Pivot.SelectedIndex = getTabIndexByName(lastTab, 0);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Unhooks the handler so a page that is no longer shown doesn't touch its bar or ad
            // control on license changes.
            TrialExperienceHelper.LicenseChanged -= OnLicenseChanged;

            // Save only runs when AddOrUpdateValue reports true.
            if (settings.AddOrUpdateValue(SETTING_LAST_TAB,
                TAB_NAMES[Pivot.SelectedIndex])) {
                settings.Save();
            }
        }

        protected async override void OnNavigatedTo(NavigationEventArgs e)
        {
            while (NavigationService.RemoveBackEntry() != null) ;

            // Removing before adding keeps a single subscription across repeated visits; the
            // direct call then syncs the ad control and buy button with the current license.
            TrialExperienceHelper.LicenseChanged -= OnLicenseChanged;
            TrialExperienceHelper.LicenseChanged += OnLicenseChanged;
            OnLicenseChanged();

            // Remove first so repeated navigations never add the resume button twice; it goes at
            // index 0 only while the emulator reports running consoles.
            ApplicationBar.Buttons.Remove(resumeButton);
            if (EmulatorPage.Emulator.getNumConsoles() > 0) {
                ApplicationBar.Buttons.Insert(0, resumeButton);
            }

            if (SystemTray.ProgressIndicator != null) {
                SystemTray.ProgressIndicator.IsVisible = false;
            }

            // Removing the token from the query string keeps the same file from being imported
            // again on a later navigation to this page instance.
            if (NavigationContext.QueryString.ContainsKey("fileToken")) {
                string fileToken = NavigationContext.QueryString["fileToken"];
                NavigationContext.QueryString.Remove("fileToken");
                string fileName = SharedStorageAccessManager.GetSharedFileName(fileToken);
                if (isGBAFile(fileName)) {
                    // try to copy it as a game
                    var folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("rom",
                        CreationCollisionOption.OpenIfExists);
                    var file = await SharedStorageAccessManager.CopySharedFileAsync(folder,
                        System.IO.Path.ChangeExtension(fileName, ".gba"), NameCollisionOption.ReplaceExisting, fileToken);
                    importDone(file);
                } else {
                    // see if it's a savegame
                    var gameName = System.IO.Path.GetFileNameWithoutExtension(fileName);
                    // Strips the slot suffix that getSavFileName adds; e.g. "Game.2.sav" gives
                    // "Game.2" without extension, then "Game", so the game is looked up as
                    // "rom\\Game.gba".
                    if (gameName.EndsWith(".2") || gameName.EndsWith(".3") || gameName.EndsWith(".4")) {
                        gameName = gameName.Substring(0, gameName.Length - 2);
                    }

                    StorageFile gameFile;

                    try {
                        // Make sure the game exists
                        gameFile = await ApplicationData.Current.LocalFolder.GetFileAsync("rom\\" + gameName + ".gba");
                    } catch (Exception) {
                        // No game yet :( Abort.
                        MessageBox.Show("Game does not exist for the save. Please import the game first!");
                        return;
                    }

                    var saveFolder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("save",
                        CreationCollisionOption.OpenIfExists);

                    try {
                        // FailIfExists keeps an existing save intact; any failure here is reported
                        // as an existing save.
                        await SharedStorageAccessManager.CopySharedFileAsync(saveFolder, fileName,
                            NameCollisionOption.FailIfExists, fileToken);
                    } catch (Exception) {
                        MessageBox.Show(
                            "Battery file already exists for the game. Please erase existing save by right clicking on the game, and then choose \"Erase battery save\".");
                        return;
                    }

                    showImportDone(gameFile);
                }
            }
        }

        /// <summary>
        /// With no running consoles the default back handling proceeds; otherwise back is cancelled
        /// and the user must confirm before the app is terminated.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            if (EmulatorPage.Emulator.getNumConsoles() == 0) {
                return;
            }

            e.Cancel = true;
            // Deferred through the dispatcher so this handler returns with Cancel already set
            // before the modal box blocks.
            Dispatcher.BeginInvoke(() => {
                var result = MessageBox.Show(AppResources.MainPageQuitWarning, "Warning", MessageBoxButton.OKCancel);
                if (result == MessageBoxResult.OK) {
                    Application.Current.Terminate();
                }
            });
        }

        /// <summary>
        /// Only settings, review and about are added here; resume, scan and buy are kept in fields
        /// and inserted later depending on state.
        /// </summary>
        private void CreateApplicationBar()
        {
            ApplicationBar = new ApplicationBar {
                IsVisible = true
            };

            var settingsButton = new ApplicationBarIconButton {
                IconUri = new Uri("/Images/settings.png", UriKind.Relative),
                Text = "settings"
            };
            ApplicationBar.Buttons.Add(settingsButton);
            settingsButton.Click += (s, e) =>
                NavigationService.Navigate(new Uri("/SettingsPage.xaml", UriKind.Relative));

            scanSdCardButton = new ApplicationBarIconButton {
                IconUri = new Uri("/Images/refresh.png", UriKind.Relative),
                Text = "scan sdcard"
            };
            scanSdCardButton.Click += async (s, e) => {
                // Only the first external storage device is used.
                var sdCard = (await ExternalStorage.GetExternalStorageDevicesAsync()).FirstOrDefault();
                if (sdCard == null) {
                    MessageBox.Show("Please insert your SD card!");
                    return;
                }

                // The list is emptied before a full rescan, which also rewrites the cached list
                // file.
                sdRomFiles.Clear();
                scanSdCard(sdCard);
            };

            resumeButton = new ApplicationBarIconButton {
                IconUri = new Uri("/Images/resume.png", UriKind.Relative),
                Text = "resume"
            };
            resumeButton.Click += (s, e) =>
                NavigationService.Navigate(new Uri("/EmulatorPage.xaml", UriKind.Relative));

            buyButton = new ApplicationBarIconButton {
                IconUri = new Uri("/Images/marketplace.png", UriKind.Relative),
                Text = "buy"
            };
            buyButton.Click += (s, e) => TrialExperienceHelper.Buy();

            var reviewMenuItem = new ApplicationBarMenuItem {
                Text = "review"
            };
            ApplicationBar.MenuItems.Add(reviewMenuItem);
            reviewMenuItem.Click += (s, e) => new MarketplaceReviewTask().Show();
            var aboutMenuItem = new ApplicationBarMenuItem {
                Text = "about"
            };
            ApplicationBar.MenuItems.Add(aboutMenuItem);
            aboutMenuItem.Click += (s, e) => NavigationService.Navigate(new Uri("/AboutPage.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Full license: the AdMediator control is disabled and collapsed and the buy button
        /// removed. Trial: the reverse. Visibility and Contains checks keep repeated calls from
        /// resuming, disabling or adding twice.
        /// </summary>
        private void OnLicenseChanged()
        {
            if (TrialExperienceHelper.IsFull) {
                if (AdMediator.Visibility != Visibility.Collapsed) {
                    AdMediator.Disable();
                    AdMediator.Visibility = Visibility.Collapsed;
                }

                ApplicationBar.Buttons.Remove(buyButton);
            } else {
                if (AdMediator.Visibility == Visibility.Collapsed) {
                    AdMediator.Resume();
                    AdMediator.Visibility = Visibility.Visible;
                }

                if (!ApplicationBar.Buttons.Contains(buyButton)) {
                    ApplicationBar.Buttons.Add(buyButton);
                }
            }
        }

        private void startEmulatorPage(string path)
        {
            NavigationService.Navigate(getEmulatorPageUri(path));
        }

        private static Uri getEmulatorPageUri(string path)
        {
            // The path is escaped so backslashes and spaces survive in the query string, e.g.
            // "C:\\a b.gba" becomes "C%3A%5Ca%20b.gba".
            return new Uri("/EmulatorPage.xaml?path=" + Uri.EscapeDataString(path), UriKind.Relative);
        }

        private void importDone(IStorageFile file)
        {
            // If the imported tab hasn't been built yet the file is not inserted; loadRomList will
            // find it on disk later.
            if (romFiles != null) {
                insertFileToList(romFiles, file);
            }

            showImportDone(file);
        }

        private void showImportDone(IStorageFile romFile)
        {
            // make sure we're on the right pivot page... and that user is notified
            Pivot.SelectedIndex = 0;

            // Selecting tab 0 first makes the imported list the one the user sees behind the
            // prompt; answering "yes" starts the emulator with the file's Path.
            var msgbox = new CustomMessageBox {
                Caption = "Import done.",
                Message = "Would you like to play this game right now?",
                LeftButtonContent = "yes",
                RightButtonContent = "no"
            };
            msgbox.Dismissed += (s1, e1) => {
                if (e1.Result == CustomMessageBoxResult.LeftButton) {
                    startEmulatorPage(romFile.Path);
                }
            };
            msgbox.Show();
        }

        /// <summary>
        /// Fire-and-forget load: the collection is already bound, so each sorted insert appears as
        /// it happens.
        /// </summary>
        private async void loadRomList()
        {
            try {
                var romDir = await ApplicationData.Current.LocalFolder.GetFolderAsync("rom");
                var files = await romDir.GetFilesAsync();
                foreach (var file in files) {
                    if (isGBAFile(file.Name)) {
                        insertFileToList(romFiles, file);
                    }
                }
            } catch (FileNotFoundException) {
                // no big deal if there's none imported yet
            }

            // The count is checked before the bundled game is added, so the message reflects
            // imported games only.
            if (romFiles.Count == 0) {
                MessageBox.Show(AppResources.NoGamesFoundText, "No imported games", MessageBoxButton.OK);
            }

            bundledGameFile = await Package.Current.InstalledLocation.GetFileAsync("Assets\\anguna.gba");
            insertFileToList(romFiles, bundledGameFile);
        }

        /// <summary>
        /// Reads the cached SD game list from "sdroms.lst", one path per line, in file order; only
        /// when that file is missing does it fall back to a full scan. Nothing happens without an
        /// SD card.
        /// </summary>
        private async Task loadSdRomList()
        {
            var sdCard = (await ExternalStorage.GetExternalStorageDevicesAsync()).FirstOrDefault();
            if (sdCard != null) {
                try {
                    using (var stream =
                        await ApplicationData.Current.LocalFolder.OpenStreamForReadAsync("sdroms.lst"))
                    using (var reader = new StreamReader(stream)) {
                        string path;
                        while ((path = await reader.ReadLineAsync()) != null) {
                            sdRomFiles.Add(new ExternalRomFile(path));
                        }
                    }
                } catch (FileNotFoundException) {
                    scanSdCard(sdCard);
                }
            }
        }

        /// <summary>
        /// Shows an indeterminate progress indicator and disables the scan button while the
        /// recursive scan runs, so a second scan can't start meanwhile. It then rewrites
        /// "sdroms.lst" from the sorted list, which loadSdRomList reads on later launches.
        /// </summary>
        private async void scanSdCard(ExternalStorageDevice sdCard)
        {
            if (SystemTray.ProgressIndicator == null) {
                SystemTray.ProgressIndicator = new ProgressIndicator();
            }

            SystemTray.ProgressIndicator.IsVisible = true;
            SystemTray.ProgressIndicator.IsIndeterminate = true;

            scanSdCardButton.IsEnabled = false;
            await scanSdCard(sdCard.RootFolder);
            using (var stream = await ApplicationData.Current.LocalFolder.OpenStreamForWriteAsync("sdroms.lst",
                CreationCollisionOption.ReplaceExisting))
            using (var writer = new StreamWriter(stream)) {
                foreach (var file in sdRomFiles) {
                    await writer.WriteLineAsync(file.Path);
                }
            }
            scanSdCardButton.IsEnabled = true;

            // The recursive scan stops at once if the indicator is null, so this check guards the
            // result message too.
            if (SystemTray.ProgressIndicator != null) {
                SystemTray.ProgressIndicator.IsVisible = false;
                MessageBox.Show(AppResources.ScanSdCardDone,
                    string.Format("{0} games found", sdRomFiles.Count), MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Depth-first walk: games in this folder first, then each subfolder in turn. Folders whose
        /// names start with "." are skipped.
        /// </summary>
        private async Task scanSdCard(ExternalStorageFolder parentFolder)
        {
            if (SystemTray.ProgressIndicator == null) {
                return;
            }

            SystemTray.ProgressIndicator.Text = "Scanning " + parentFolder.Name;

            var files = await parentFolder.GetFilesAsync();
            foreach (var file in files) {
                // Each ExternalStorageFile is disposed after its name is checked; only the path
                // string is kept.
                using (file) {
                    if (isGBAFile(file.Name)) {
                        insertFileToList(sdRomFiles, new ExternalRomFile(file.Path));
                    }
                }
            }

            var folders = await parentFolder.GetFoldersAsync();
            foreach (var folder in folders) {
                if (folder.Name.StartsWith(".")) {
                    continue;
                }
                await scanSdCard(folder);
            }
        }

        /// <summary>
        /// Drops the last extension and adds the slot suffix. Slot 0 has none and the others add
        /// number + 1: "Game.gba" gives "Game.sav" for slot 0 and "Game.3.sav" for slot 2; a name
        /// with no dot keeps the whole name.
        /// </summary>
        private static string getSavFileName(string romFileName, int number)
        {
            var savFileName = romFileName;
            var lastDot = romFileName.LastIndexOf('.');
            if (lastDot >= 0) {
                savFileName = romFileName.Substring(0, lastDot);
            }

            if (number == 0)
                return savFileName + ".sav";
            else
                return string.Format("{0}.{1}.sav", savFileName, number + 1);
        }

        /// <summary>
        /// If the game file can't be deleted nothing else is touched. Otherwise it removes the list
        /// entry, the thumbnail under Shared\\ShellContent, any pinned tile, and, when asked, the
        /// battery saves and save states.
        /// </summary>
        private async void deleteGame(IStorageFile file, bool deleteSaves)
        {
            try {
                await file.DeleteAsync();
            } catch (Exception) {
                return;
            }

            removeFileFromList(romFiles, file);

            // The thumbnail name uses the file name without its extension, which is the same name
            // PinToStart_Click puts in the tile image URI.
            var romFileName = System.IO.Path.GetFileNameWithoutExtension(file.Name);
            try {
                var thumbFile =
                    await
                    ApplicationData.Current.LocalFolder.GetFileAsync(string.Format("Shared\\ShellContent\\{0}.jpg",
                        romFileName));
                await thumbFile.DeleteAsync();
            } catch (Exception) {
            }
            // Built from the file's Path, as PinToStart_Click built the tile's URI, so the pinned
            // tile is found.
            var uri = getEmulatorPageUri(file.Path);

            var pinnedTile =
                ShellTile.ActiveTiles.FirstOrDefault(
                    (x) => x.NavigationUri.Equals(uri));
            if (pinnedTile != null) {
                pinnedTile.Delete();
            }

            if (deleteSaves) {
                try {
                    var saveFolder = await ApplicationData.Current.LocalFolder.GetFolderAsync("save");
                    // Battery save slots 0 to 3, named as deleteBatterySave names them.
                    for (int number = 0; number < 4; number++) {
                        try {
                            var saveFile = await saveFolder.GetFileAsync(getSavFileName(file.Name, number));
                            await saveFile.DeleteAsync();
                        } catch (Exception) {
                        }
                    }

                    // State slots .st0 to .st9. Each state's ".jpg" is deleted only after its
                    // state file is found and deleted, since both share one try.
                    for (int i = 0; i <= 9; i++) {
                        var stateFileName = romFileName + ".st" + i;
                        try {
                            var saveFile = await saveFolder.GetFileAsync(stateFileName);
                            await saveFile.DeleteAsync();
                            var thumbFile = await saveFolder.GetFileAsync(stateFileName + ".jpg");
                            await thumbFile.DeleteAsync();
                        } catch (Exception) {
                        }
                    }
                } catch (FileNotFoundException) {
                }
            }
        }

        /// <summary>
        /// Deletes save slots 0 to 3 inside the "save" folder; only missing files are ignored, and
        /// any other failure ends the async void method.
        /// </summary>
        private async void deleteBatterySave(string romFileName)
        {
            const int maxSaves = 4;
            for (int number = 0; number < maxSaves; number++) {
                try {
                    var saveFile =
                        await
                        ApplicationData.Current.LocalFolder.GetFileAsync("save\\" + getSavFileName(romFileName, number));
                    await saveFile.DeleteAsync();
                } catch (FileNotFoundException) {
                }
            }
        }

        private void DeleteGame_Click(object sender, RoutedEventArgs e)
        {
            // Context menu items carry the list item as DataContext; on the imported tab that is
            // an IStorageFile.
            var file = (sender as MenuItem).DataContext as IStorageFile;

            var deleteSavesCheckBox = new System.Windows.Controls.CheckBox {
                Content = "delete its saves",
                Margin = new Thickness(0, 14, 0, -2)
            };
            var msgbox = new CustomMessageBox {
                Caption = "Delete this game?",
                Message = file.Name,
                Content = deleteSavesCheckBox,
                LeftButtonContent = "yes",
                RightButtonContent = "no"
            };
            msgbox.Dismissed += (s1, e1) => {
                if (e1.Result == CustomMessageBoxResult.LeftButton) {
                    // IsChecked is nullable; GetValueOrDefault turns null into false, so saves are
                    // kept unless the box is ticked.
                    deleteGame(file, deleteSavesCheckBox.IsChecked.GetValueOrDefault());
                }
            };
            msgbox.Show();
        }

        /// <summary>
        /// Copies an SD game into the local "rom" folder under the same name, replacing any earlier
        /// copy. It then pulls matching battery saves across and shows the import prompt. The SD
        /// file handle is disposed in the finally block even if the copy throws.
        /// </summary>
        private async void ImportToPhone_Click(object sender, RoutedEventArgs e)
        {
            var sdCard = (await ExternalStorage.GetExternalStorageDevicesAsync()).FirstOrDefault();
            if (sdCard == null) {
                return;
            }
            var romFile = (sender as MenuItem).DataContext as ExternalRomFile;
            var file = await sdCard.GetFileAsync(romFile.Path);

            try {
                using (var stream = await file.OpenForReadAsync()) {
                    var folder =
                        await ApplicationData.Current.LocalFolder.CreateFolderAsync("rom",
                            CreationCollisionOption.OpenIfExists);
                    var localFile = await
                        folder.CreateFileAsync(romFile.Name, CreationCollisionOption.ReplaceExisting);
                    var buffer = new byte[8192];
                    using (var localStream =
                        await localFile.OpenStreamForWriteAsync()) {
                        // Copies the whole stream in 8 KB chunks through the shared buffer.
                        StreamUtils.Copy(stream, localStream, buffer);
                    }
                    await importBatterySave(sdCard, file);

                    importDone(localFile);
                }
            } finally {
                file.Dispose();
            }
        }

        private void DeleteBatterySave_Click(object sender, RoutedEventArgs e)
        {
            var fileName = getFileNameFromContextMenu(sender);
            var msgbox = new CustomMessageBox {
                Caption = "Erase battery save?",
                Message = fileName,
                LeftButtonContent = "yes",
                RightButtonContent = "no"
            };
            msgbox.Dismissed += (s1, e1) => {
                if (e1.Result == CustomMessageBoxResult.LeftButton) {
                    deleteBatterySave(fileName);
                }
            };
            msgbox.Show();
        }

        /// <summary>
        /// Reads Path by reflection so it works for both IStorageFile and ExternalRomFile items.
        /// The tile links to the same emulator URI that deleteGame rebuilds to find and remove it.
        /// </summary>
        private void PinToStart_Click(object sender, RoutedEventArgs e)
        {
            var obj = (sender as MenuItem).DataContext;
            var path = obj.GetType().GetProperty("Path").GetValue(obj) as string;
            var name = System.IO.Path.GetFileNameWithoutExtension(path);
            // Points at a thumbnail named after the game in isolated storage's Shared/ShellContent
            // folder; deleteGame removes the same file.
            var tileImageUri = new Uri(string.Format("isostore:/Shared/ShellContent/{0}.jpg", name));
            var tileData = new FlipTileData {
                Title = name,
                BackgroundImage = tileImageUri,
                SmallBackgroundImage = tileImageUri,
                WideBackgroundImage = tileImageUri
            };

            // The final argument turns on wide tile support, which matches the WideBackgroundImage
            // set above.
            ShellTile.Create(getEmulatorPageUri(path), tileData, true);
        }

        private void EditCheats_Click(object sender, RoutedEventArgs e)
        {
            var fileName = getFileNameFromContextMenu(sender);
            var gameName = System.IO.Path.GetFileNameWithoutExtension(fileName);
            // The game name without its extension is passed, escaped, as the "rom" query value.
            NavigationService.Navigate(new Uri("/CheatsPage.xaml?rom=" + Uri.EscapeDataString(gameName), UriKind.Relative));
        }

        /// <summary>
        /// Used by both lists: the selected item's Path is read by reflection and launched.
        /// </summary>
        private void romList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var longListSelector = (LongListSelector) sender;
            if (longListSelector.SelectedItem != null) {
                var pathProperty = longListSelector.SelectedItem.GetType().GetProperty("Path");
                var path = (string) pathProperty.GetValue(longListSelector.SelectedItem);
                startEmulatorPage(path);
                // Clearing the selection lets the same game be tapped again; this raises the event
                // again, and the null check makes that second call do nothing.
                longListSelector.SelectedItem = null;
            }
        }

        private async void Pivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The scan button is taken off on every tab change and put back only for the SD card
            // tab.
            ApplicationBar.Buttons.Remove(scanSdCardButton);
            switch (((Pivot) sender).SelectedIndex) {
                case 0:
                    if (romFiles == null) {
                        romFiles = new ObservableCollection<IStorageFile>();
                        loadRomList();
                        romListSelector.DataContext = romFiles;
                    }
                    break;
                case 1:
                    int i = 0;
                    // The settings button is always on the bar, so index 0 exists; the scan button
                    // goes after resume when resume is first.
                    if (ApplicationBar.Buttons[0] == resumeButton) {
                        i++;
                    }
                    ApplicationBar.Buttons.Insert(i, scanSdCardButton);
                    if (sdRomFiles == null) {
                        sdRomFiles = new ObservableCollection<ExternalRomFile>();
                        // Awaited so the cached list, or the start of a scan, fills the collection
                        // before it is bound.
                        await loadSdRomList();
                        sdRomListSelector.DataContext = sdRomFiles;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Tries save slots 0 to 3 next to the game on the SD card, e.g. "D:\\roms\\Game.gba" gives
        /// "D:\\roms\\Game.sav" for slot 0. Each one found is copied into the local "save" folder
        /// by its plain name. Any failure for a slot is ignored, including a local save that
        /// already exists (FailIfExists), so local saves are never overwritten.
        /// </summary>
        public static async Task importBatterySave(ExternalStorageDevice sdCard, ExternalStorageFile romFile)
        {
            StorageFolder folder = null;

            // Find a valid savegame
            const int maxSaves = 4;
            for (int number = 0; number < maxSaves; number++) {
                var savFileName = getSavFileName(romFile.Path, number);
                try {
                    using (var sdFile = await sdCard.GetFileAsync(savFileName)) {
                        // The local "save" folder is opened or created only once a save is
                        // actually found on the card.
                        if (folder == null) {
                            folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("save",
                                CreationCollisionOption.OpenIfExists);
                        }

                        var localFile =
                            await folder.CreateFileAsync(sdFile.Name, CreationCollisionOption.FailIfExists);
                        var buffer = new byte[8192];
                        using (var stream = await sdFile.OpenForReadAsync())
                        using (var localStream = await localFile.OpenStreamForWriteAsync()) {
                            StreamUtils.Copy(stream, localStream, buffer);
                        }
                    }
                } catch (Exception) {
                }
            }
        }

        /// <summary>
        /// The check ignores case, e.g. "Game.GBA" and "game.bin" both pass; any other extension,
        /// or none, fails.
        /// </summary>
        public static bool isGBAFile(string fileName)
        {
            var ext = System.IO.Path.GetExtension(fileName).ToLower();
            return ext == ".gba" || ext == ".bin";
        }

        /// <summary>
        /// Binary search by the items' Name property, read by reflection, using the current UI
        /// culture's comparison. The list must already be sorted the same way. It returns the index
        /// of an equal name, or the complement of the insertion point: for names ["a","c"] and item
        /// "b", iMin ends at 1 and the result is ~1 = -2.
        /// </summary>
        private static int findFileInList<T>(Collection<T> files, T item)
        {
            var nameProperty = item.GetType().GetProperty("Name");
            var name = (string) nameProperty.GetValue(item);
            var compareInfo = Thread.CurrentThread.CurrentUICulture.CompareInfo;

            var iMin = 0;
            var iMax = files.Count - 1;
            while (iMin <= iMax) {
                var iMid = (iMax + iMin) / 2;
                var comp = compareInfo.Compare(name, (string) nameProperty.GetValue(files[iMid]));
                if (comp > 0) {
                    iMin = iMid + 1;
                } else if (comp < 0) {
                    iMax = iMid - 1;
                } else {
                    return iMid;
                }
            }

            return ~iMin;
        }

        /// <summary>
        /// Inserts at the position decoded from the complement, which keeps the order. An item
        /// whose name is already present is not added, so re-importing a file doesn't duplicate its
        /// entry.
        /// </summary>
        private static void insertFileToList<T>(Collection<T> files, T item)
        {
            var index = findFileInList(files, item);
            if (index < 0) {
                files.Insert(~index, item);
            }
        }

        /// <summary>
        /// Matches by Name, so any entry with the same name is removed even if it is a different
        /// object.
        /// </summary>
        private static void removeFileFromList<T>(Collection<T> files, T item)
        {
            var index = findFileInList(files, item);
            if (index >= 0) {
                files.RemoveAt(index);
            }
        }

        /// <summary>
        /// Reads Name by reflection so the same handler serves context menus on both lists.
        /// </summary>
        private static string getFileNameFromContextMenu(object sender)
        {
            var obj = (sender as MenuItem).DataContext;
            return obj.GetType().GetProperty("Name").GetValue(obj) as string;
        }

        /// <summary>
        /// A null or unknown name returns def.
        /// </summary>
        private static int getTabIndexByName(string name, int def)
        {
            for (int i = 0; i < TAB_NAMES.Length; i++) {
                if (TAB_NAMES[i] == name) {
                    return i;
                }
            }
            return def;
        }
    }
}
