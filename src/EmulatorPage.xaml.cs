/*
 * Hosts one static Emulator that outlives the page. A ROM, plain or inside a zip, is read on a
 * background worker; on success the page builds the application bar, applies settings and cheats,
 * restores any state kept in the page State dictionary or in the auto slot, and resumes. Leaving
 * the page pauses the emulator and saves battery and auto state; Back closes all consoles unless
 * goToMainPage kept them, while other navigation stores a raw snapshot in State. The application
 * bar doubles as the loaded flag, and its visibility is the paused flag: pauseEmulator shows it
 * and resumeEmulator hides it. Save states are gzip files named <rom>.st<slot> in a save folder,
 * each with a JPEG thumbnail, and all of them pass through one shared 1 MiB buffer. Up to four
 * linked consoles can run, and dialogs share the messageBox field, which many input paths check
 * before opening another.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using Windows.Graphics.Display;
using Windows.Storage;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Storage;
using Microsoft.Xna.Framework.Media;
using MyBoyComponent;
using Windows.Storage.Streams;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using ICSharpCode.SharpZipLib.GZip;


using Microsoft.Devices;
using Microsoft.Phone.Info;
using Microsoft.Phone.Tasks;
using SdkHelper;
using System.Windows.Threading;
using MyBoy.Resources;

namespace MyBoy
{
    public partial class EmulatorPage : PhoneApplicationPage
    {
        /// <summary>
        /// Slot 0 is the quick slot used by the external load and save keys; slot 10 is the auto
        /// slot, kept apart from the user slots 0–9 in the picker. Each gamepad value is a
        /// single-bit mask: TR and TL go to setKeyPressed and setKeyReleased, while the EXT bits
        /// 16–20 are tested one by one in onExtKeyPressed, so several can arrive in one call.
        /// </summary>
        private const int STATE_SLOT_QUICK = 0, STATE_SLOT_AUTO = 10,
            GAMEPAD_TR = 1 << 8, GAMEPAD_TL = 1 << 9,
            GAMEPAD_EXT_LOAD = 1 << 16, GAMEPAD_EXT_SAVE = 1 << 17,
            GAMEPAD_EXT_FASTFORWARD = 1 << 18, GAMEPAD_EXT_SCREENSHOT = 1 << 19, GAMEPAD_EXT_MENU = 1 << 20;

        /// <summary>
        /// Gives code outside the page the same static instance that this page drives.
        /// </summary>
        public static Emulator Emulator
        {
            get { return emulator; }
        }
        

        /// <summary>
        /// Drops the cached ROM buffer so it can be collected. This is skipped while a load is
        /// running, because the worker is writing into the buffer then; the next load allocates a
        /// fresh one.
        /// </summary>
        public static void ShrinkMemory()
        {
            if (!isLoadingRom) {
                romBuffer = null;
            }
        }

        /// <summary>
        /// Row model for the state picker. Name maps slot 0 to "Quick", slot 10 to "Auto save" and
        /// any other number n to "Slot n".
        /// </summary>
        private class StateSlot
        {
            public int Slot { get; set; }
            public BitmapImage Snapshot { get; set; }
            public string Name
            {
                get
                {
                    if (Slot == STATE_SLOT_QUICK) return "Quick";
                    if (Slot == STATE_SLOT_AUTO) return "Auto save";
                    return "Slot " + Slot;
                }
            }
        }
        
        /// <summary>
        /// Kept across loads and reused whenever it is at least as large as the next ROM. Because a
        /// larger buffer can hold a smaller ROM, the worker passes the byte count it read, not the
        /// buffer length, to openConsole.
        /// </summary>
        private static byte[] romBuffer;
        /// <summary>
        /// Set before the worker starts and cleared when it completes. While true it blocks both
        /// ShrinkMemory and cancellable navigation away from the page.
        /// </summary>
        private static bool isLoadingRom;
        private static Emulator emulator = new Emulator();
        private AppSettings appSettings = AppSettings.Instance;

        private BackgroundWorker loadRomWorker = new BackgroundWorker();
        private Direct3DBackground m_d3dBackground;
        private Task importBatterySaveTask;
        private String romName;
        /// <summary>
        /// The requested fast-forward state. updateFastForward pushes it to the button and to
        /// GameSpeed, and OnNavigatedFrom stores it in State when the navigation is not Back.
        /// </summary>
        private bool inFastForward;
        private bool cheatsEnabled;
        /// <summary>
        /// Cleared only by goToMainPage, so the Back navigation that method starts keeps the
        /// running consoles open for linking another game.
        /// </summary>
        private bool closeOnExit = true;

        private ApplicationBarIconButton fastForwardButton, switchConsoleButton;
        private ApplicationBarMenuItem pinToStartMenuItem, linkLocalMenuItem;
        /// <summary>
        /// The live tile whose navigation URI equals this page's URI, looked up on each arrival.
        /// When a tile is found, savePersistentData refreshes its image.
        /// </summary>
        private ShellTile tile;
        /// <summary>
        /// The dialog currently shown, or null. Handlers that open dialogs return early while it is
        /// set, so no second dialog stacks on the first; SwitchConsole_Selected dismisses it.
        /// </summary>
        private CustomMessageBox messageBox;
        /// <summary>
        /// A 1 MiB scratch buffer shared by every save and load. saveState reports how many bytes
        /// it filled, and only that many are written out or copied.
        /// </summary>
        private byte[] savestateBuffer = new byte[1 << 20];

        /// <summary>
        /// loadCheats ORs addCheat results into one status. The status stays 0 only if every call
        /// returned 0, and a mismatch bit from any single code survives to the final check.
        /// </summary>
        private static int CHEAT_SUCCESS = 0, CHEAT_E_ROM_MISMATCH = 1;

        /// <summary>
        /// Sets the trial flag and the current orientation on the shared emulator, then wires the
        /// ROM-loading worker, which startLoadingRom starts later.
        /// </summary>
        public EmulatorPage()
        {
            InitializeComponent();


            emulator.IsTrial = !TrialExperienceHelper.IsFull;
            emulator.Orientation = getOrientationValue(Orientation);
            setScreenOrientation(appSettings.Orientation);

            // Runs off the UI thread. It opens the ROM, unpacking a zip if needed, copies it into
            // romBuffer, waits for any pending battery-save import and then opens the console. Any
            // exception becomes a false result instead of escaping the worker.
            loadRomWorker.DoWork += (s, e) =>
            {
                try
                {
                    // The worker owns the stream that startLoadingRom passed in and closes it when
                    // this block ends.
                    using (Stream stream = e.Argument as Stream)
                    using (Stream romStream = openRomStream(stream))
                    {
                        // Length comes from the ROM stream; for a zip entry this is the entry's
                        // uncompressed size, and the cast assumes the ROM fits in an int.
                        int length = (int)romStream.Length;
                        // A buffer shorter than this ROM cannot hold it, so it is dropped and
                        // reallocated. For example, a 16 MiB ROM loaded after an 8 MiB one gets a
                        // new 16 MiB buffer, while the reverse order reuses the old buffer.
                        if (romBuffer != null && romBuffer.Length < length)
                        {
                            romBuffer = null;
                        }
                        if (romBuffer == null)
                        {
                            romBuffer = new byte[length];
                        }

                        // Reads into the whole buffer and keeps the count returned. For a reused
                        // larger buffer that count is the ROM size, not the buffer size.
                        length = romStream.Read(romBuffer, 0, romBuffer.Length);

                        // startLoadingRom may have begun importing a battery save from external
                        // storage. Waiting on it here puts that import ahead of openConsole.
                        if (importBatterySaveTask != null)
                        {
                            importBatterySaveTask.Wait();
                            importBatterySaveTask = null;
                        }

                        emulator.openConsole(romBuffer, length, romName);
                    }
                    e.Result = true;
                }
                catch (Exception)
                {
                    e.Result = false;
                }
            };

            // Runs once the worker ends. On failure it leaves the page. On success it creates the
            // application bar, which marks the ROM as loaded, applies settings and cheats,
            // restores state if the page is being revived, hides the progress indicator and
            // resumes.
            loadRomWorker.RunWorkerCompleted += async (s, e) =>
            {
                isLoadingRom = false;

                if (!(bool)e.Result)
                {
                    goBackOrTerminate();
                    return;
                }

                // This must come before the settings and resume steps, because isRomLoaded and
                // resumeEmulator both depend on ApplicationBar being non-null.
                CreateApplicationBar();

                loadEmulatorSettings();
                cheatsEnabled = appSettings.CheatsEnabled;
                if (cheatsEnabled)
                {
                    await loadCheats();
                }

                // A non-empty State means the page is being revived after a navigation other than
                // Back. OnNavigatedFrom writes inFastForward whenever it writes anything to State,
                // so the cast below finds that key.
                if (State.Count > 0)
                {
                    bool loadedState = false;

                    // gameState exists only when the auto-save did not succeed, so this in-memory
                    // snapshot takes priority over the auto slot.
                    if (State.ContainsKey("gameState"))
                    {
                        byte[] data = (byte[])State["gameState"];
                        emulator.loadState(data, data.Length);
                        loadedState = true;
                    }

                    inFastForward = (bool)State["inFastForward"];
                    updateFastForward();

                    // Falls back to the auto slot only when there is no in-memory snapshot and
                    // auto save is on in the full version. These are the same conditions under
                    // which savePersistentData writes that slot.
                    if (!loadedState && appSettings.AutoSaveAndLoad && TrialExperienceHelper.IsFull)
                    {
                        await loadState(STATE_SLOT_AUTO);
                    }
                }

                SystemTray.ProgressIndicator.IsVisible = false;
                SystemTray.IsVisible = false;

                resumeEmulator();
            };
        }


         #region Overridden methods

        /// <summary>
        /// Blocks navigation away while the worker is loading, so the page is not left with a
        /// half-opened console. Navigation that cannot be cancelled still proceeds.
        /// </summary>
        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            if (e.IsCancelable && isLoadingRom)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Pauses the emulator and unhooks emulator and camera events first, so no callback reaches
        /// the leaving page. With a ROM loaded it saves persistent data; Back then closes every
        /// console unless closeOnExit was cleared, and any other navigation keeps them and stores
        /// the speed flag, plus a snapshot when the auto-save failed.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            emulator.requestPause();
            emulator.ShowMessage -= showEmulatorMessage;
            emulator.ExtKeyPressed -= onExtKeyPressed;

            CameraButtons.ShutterKeyPressed -= CameraButtons_ShutterKeyPressed;
            CameraButtons.ShutterKeyHalfPressed -= CameraButtons_ShutterKeyHalfPressed;
            CameraButtons.ShutterKeyReleased -= CameraButtons_ShutterKeyReleased;

            if (isRomLoaded())
            {
                bool savedState = savePersistentData();

                if (e.NavigationMode == NavigationMode.Back)
                {
                    if (closeOnExit)
                    {
                        emulator.closeAllConsoles();
                    }
                }
                else
                {
                    if (!savedState)
                    {
                        // This save passes false, while slot files pass true. The returned length
                        // bounds the copy, and the copy is needed because savestateBuffer is
                        // reused by later saves.
                        int length = emulator.saveState(savestateBuffer, false);

                        byte[] data = new byte[length];
                        Array.Copy(savestateBuffer, data, length);
                        State["gameState"] = data;
                    }

                    State["inFastForward"] = inFastForward;
                }
            }
        }

        /// <summary>
        /// Runs on the first arrival and on every return. Without a path query it attaches to the
        /// emulator's active console. With a path, romName is still null and a load starts, first
        /// asking whether to link or replace if consoles already exist.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            emulator.requestPause();


            // Matches this page's full URI against the pinned tiles, so the pin menu item is
            // disabled when a tile for this exact URI already exists.
            tile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.Equals(e.Uri));

            if (pinToStartMenuItem != null)
            {
                pinToStartMenuItem.IsEnabled = tile == null;
            }

            // Without a path the page must attach to a console the emulator already runs. A
            // negative active id means there is none, so the page leaves.
            if (!NavigationContext.QueryString.ContainsKey("path"))
            {
                int id = emulator.getActiveConsole();
                if (id < 0)
                {
                    goBackOrTerminate();
                    return;
                }

                romName = emulator.getConsoleName(id);
                // Any speed other than 1 is taken to mean fast forward was on.
                inFastForward = emulator.GameSpeed != 1;

                CreateApplicationBar();
                SystemTray.IsVisible = false;
            }

            // Reapplies orientation, render and emulator settings, and reloads cheats if the cheat
            // flags changed while the page was away.
            loadSettings();

            // romName is still null only on a fresh load with a path. When consoles already exist,
            // the user is prompted: "link" keeps them and is offered only below four consoles, and
            // any other result closes them all before the load starts.
            if (romName == null)
            {
                int consoles = emulator.getNumConsoles();

                if (consoles > 0)
                {
                    messageBox = new CustomMessageBox
                    {
                        Caption = "Warning",
                        Message = AppResources.ReplaceGamesPrompt,
                        IsLeftButtonEnabled = consoles < 4,
                        LeftButtonContent = "link",
                        RightButtonContent = "replace"
                    };

                    messageBox.Dismissed += (s1, e1) =>
                    {
                        messageBox = null;

                        if (e1.Result != CustomMessageBoxResult.LeftButton)
                        {
                            emulator.closeAllConsoles();
                        }

                        startLoadingRom();
                    };

                    messageBox.Show();
                }
                else
                {
                    startLoadingRom();
                }
            }


            // On a fresh load this is false, because the bar is created only when the worker
            // completes; resuming then happens in RunWorkerCompleted.
            if (isRomLoaded())
            {
                resumeEmulator();
            }
        }

        /// <summary>
        /// Always cancels the system Back and decides itself. Back is ignored while a dialog is up
        /// and refused while loading; on the paused menu it resumes the game. Otherwise it quits
        /// directly or after a confirmation, through goBackOrTerminate, which saves either through
        /// OnNavigatedFrom or just before it terminates.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            e.Cancel = true;

            if (messageBox != null)
            {
                return;
            }

            if (!isRomLoaded())
            {
                // Disallow exitting while loading
                Dispatcher.BeginInvoke(() => MessageBox.Show("Please wait while the game is loading."));
                return;
            }

            // A visible application bar means the game is paused, so Back simply resumes it.
            if (ApplicationBar.IsVisible)
            {
                resumeEmulator();
            }
            else if (!appSettings.ConfirmOnQuitGame)
            {
                goBackOrTerminate();
            }
            else
            {
                // Deferred through the dispatcher so the blocking MessageBox.Show runs after the
                // Back handler returns. The game stays paused while the question is open.
                Dispatcher.BeginInvoke(() =>
                {
                    pauseEmulator();
                    MessageBoxResult result = MessageBox.Show("Are you sure to quit the game?", "Quit", MessageBoxButton.OKCancel);
                    if (result == MessageBoxResult.OK)
                    {
                        goBackOrTerminate();
                    }
                    else
                    {
                        resumeEmulator();
                    }
                });
            }
        }

        #endregion


        #region Event handlers

        /// <summary>
        /// Maps a full camera press to the configured action: "tl" or "tr" presses that gamepad
        /// bit, "fastforward" toggles speed and "screenshot" captures the screen.
        /// loadEmulatorSettings attaches this handler only when the setting is not "none".
        /// </summary>
        void CameraButtons_ShutterKeyPressed(object sender, EventArgs e)
        {
            switch (appSettings.AssignCameraButtonTo)
            {
                case "tl":
                    emulator.setKeyPressed(GAMEPAD_TL);
                    break;
                case "tr":
                    emulator.setKeyPressed(GAMEPAD_TR);
                    break;
                case "fastforward":
                    toggleFastForward();
                    break;
                case "screenshot":
                    Screenshot_Click();
                    break;
            }
        }

        /// <summary>
        /// Attached only for "fastforward". A half press turns fast forward on and subscribes the
        /// release handler, which turns it off again, so the speed-up lasts while the key is held.
        /// </summary>
        void CameraButtons_ShutterKeyHalfPressed(object sender, EventArgs e)
        {
            CameraButtons.ShutterKeyReleased += CameraButtons_ShutterKeyReleased;

            inFastForward = true;
            updateFastForward();
        }

        /// <summary>
        /// For "tl" and "tr" this releases the bit the press set. For "fastforward" it also
        /// detaches itself, because for that setting the half-press handler is what attached it.
        /// </summary>
        void CameraButtons_ShutterKeyReleased(object sender, EventArgs e)
        {
            switch (appSettings.AssignCameraButtonTo)
            {
                case "fastforward":
                    CameraButtons.ShutterKeyReleased -= CameraButtons_ShutterKeyReleased;
                    inFastForward = false;
                    updateFastForward();
                    break;
                case "tl":
                    emulator.setKeyReleased(GAMEPAD_TL);
                    break;
                case "tr":
                    emulator.setKeyReleased(GAMEPAD_TR);
                    break;
            }
        }

        /// <summary>
        /// Keeps the emulator's orientation code in step with the page; getOrientationValue holds
        /// the mapping.
        /// </summary>
        private void EmulatorPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            emulator.Orientation = getOrientationValue(e.Orientation);
        }

        /// <summary>
        /// Builds the Direct3D renderer only on the first Loaded event; later Loaded events keep
        /// the existing one. Default layout files are created first. Render settings, window bounds
        /// and native resolution are all set before the content provider and the manipulation
        /// handler are attached.
        /// </summary>
        private async void DrawingSurfaceBackground_Loaded(object sender, RoutedEventArgs e)
        {
            if (m_d3dBackground == null)
            {
                await LayoutPage.createDefaultLayoutFiles();

                m_d3dBackground = new Direct3DBackground(emulator);
                loadRenderSettings();

                // Initialize Direct3D.
                m_d3dBackground.WindowBounds = new Windows.Foundation.Size(
                    (float)Application.Current.Host.Content.ActualWidth,
                    (float)Application.Current.Host.Content.ActualHeight);

                // Uses the device's reported physical resolution when it is available. Otherwise
                // the resolution is derived from the logical size and ScaleFactor, rounded to the
                // nearest pixel: for example, 480 logical pixels at scale 150 give floor(480 × 1.5
                // + 0.5) = 720.
                object physicalResolution;
                if (DeviceExtendedProperties.TryGetValue("PhysicalScreenResolution", out physicalResolution))
                {
                    Size resolution = (Size)physicalResolution;
                    m_d3dBackground.NativeResolution = new Windows.Foundation.Size(resolution.Width, resolution.Height);
                }
                else
                {
                    // https://msdn.microsoft.com/en-us/library/windows/apps/jj207047.aspx
                    m_d3dBackground.NativeResolution = new Windows.Foundation.Size(
                        Math.Floor(Application.Current.Host.Content.ActualWidth * Application.Current.Host.Content.ScaleFactor / 100.0 + 0.5),
                        Math.Floor(Application.Current.Host.Content.ActualHeight * Application.Current.Host.Content.ScaleFactor / 100.0 + 0.5));
                }

                m_d3dBackground.RenderResolution = m_d3dBackground.NativeResolution;

                DrawingSurfaceBackground.SetBackgroundContentProvider(m_d3dBackground.CreateContentProvider());
                DrawingSurfaceBackground.SetBackgroundManipulationHandler(m_d3dBackground);
            }
        }

        #endregion


        #region Helper methods
        
        /// <summary>
        /// The application bar is created only after a successful load, or when attaching to a
        /// running console, so its presence serves as the loaded flag.
        /// </summary>
        private bool isRomLoaded()
        {
            return ApplicationBar != null;
        }

        /// <summary>
        /// Reads the stream as a zip and returns the first file entry that MainPage.isGBAFile
        /// accepts, positioned at that entry's data. If zip reading throws ZipException, the stream
        /// is rewound and used as the raw ROM. A valid zip with no matching entry throws
        /// FileNotFoundException, which the worker turns into a failed load.
        /// </summary>
        private static Stream openRomStream(Stream stream)
        {
            try
            {
                ZipInputStream zipStream = new ZipInputStream(stream);
                ZipEntry entry;
                while ((entry = zipStream.GetNextEntry()) != null)
                {
                    if (entry.IsFile && MainPage.isGBAFile(entry.Name))
                    {
                        // An entry written with a data descriptor has no size in its header, so
                        // its Length is unknown; it is read into memory, whose Length is its size.
                        if (entry.Size < 0)
                        {
                            MemoryStream entryStream = new MemoryStream();
                            zipStream.CopyTo(entryStream);
                            entryStream.Position = 0;
                            return entryStream;
                        }
                        return zipStream;
                    }
                }
            }
            catch (ZipException)
            {
                // Rewinding undoes whatever the zip reader consumed before it failed, so the
                // caller reads the file from its first byte.
                stream.Seek(0, SeekOrigin.Begin);
                return stream;
            }

            throw new FileNotFoundException();
        }

        /// <summary>
        /// Opens the ROM named by the path query. Rooted paths open as plain files; other paths are
        /// looked up on the first external storage device, where a battery-save import also starts.
        /// Any failure leaves stream null and sends the page back; otherwise the worker starts with
        /// the stream and takes ownership of it.
        /// </summary>
        private async void startLoadingRom()
        {
            SystemTray.ProgressIndicator.IsVisible = true;

            Stream stream = null;
            try
            {
                string path = NavigationContext.QueryString["path"];

                if (Path.IsPathRooted(path))
                {
                    stream = new FileStream(path, FileMode.Open, FileAccess.Read);
                }
                else
                {
                    // Only the first device returned is used. If there is no device, stream stays
                    // null.
                    IEnumerable<ExternalStorageDevice> devices = await ExternalStorage.GetExternalStorageDevicesAsync();
                    ExternalStorageDevice device = devices.FirstOrDefault();

                    if (device != null)
                    {
                        using (ExternalStorageFile file = await device.GetFileAsync(path))
                        {
                            stream = await file.OpenForReadAsync();
                            // Started but not awaited here; the worker waits on it before opening
                            // the console.
                            importBatterySaveTask = MainPage.importBatterySave(device, file);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            if (stream != null)
            {
                romName = Path.GetFileNameWithoutExtension(NavigationContext.QueryString["path"]);
                emulator.ShowMessage += showEmulatorMessage;

                // Set on the UI thread before the worker starts, so OnNavigatingFrom blocks
                // leaving from the first moment of the load.
                isLoadingRom = true;
                loadRomWorker.RunWorkerAsync(stream);
            }
            else
            {
                goBackOrTerminate();
            }
        }

        /// <summary>
        /// With a ROM loaded, this always saves battery data. It also writes the auto slot in the
        /// full version when auto save is on, and refreshes the tile image when a tile is pinned.
        /// It returns true only when the auto slot was written, which lets OnNavigatedFrom skip the
        /// in-memory snapshot.
        /// </summary>
        private bool savePersistentData()
        {
            bool success = false;

            if (isRomLoaded())
            {
                emulator.saveBattery();

                if (appSettings.AutoSaveAndLoad && TrialExperienceHelper.IsFull)
                {
                    success = saveState(STATE_SLOT_AUTO);
                }
                
                if (tile != null)
                {
                    saveLiveTileImage();
                }
            }

            return success;
        }

        /// <summary>
        /// With a back entry, going back lets OnNavigatedFrom do the saving. Without one the app
        /// terminates, so persistent data is saved here first.
        /// </summary>
        private void goBackOrTerminate()
        {
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
            else
            {
                savePersistentData();
                Application.Current.Terminate();
            }
        }

        /// <summary>
        /// Removes back entries, newest first, until an entry for MainPage is on top, then goes
        /// back to it with closeOnExit cleared, so the running consoles stay open for linking. If
        /// no MainPage entry remains, it navigates to a new MainPage, and that navigation is not
        /// Back, so the consoles are kept anyway.
        /// </summary>
        private void goToMainPage()
        {
            foreach (JournalEntry entry in NavigationService.BackStack)
            {
                if (entry.Source.ToString().StartsWith("/MainPage.xaml"))
                {
                    break;
                }
                NavigationService.RemoveBackEntry();
            }

            if (NavigationService.CanGoBack)
            {
                closeOnExit = false;
                NavigationService.GoBack();
            }
            else
            {
                NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
            }
        }

        /// <summary>
        /// Builds the hidden, semi-transparent bar whose buttons and menu items drive states,
        /// speed, console switching and linking, tiles, cheats, settings, layout, screenshots,
        /// reset and closing. It replaces any previous bar, and once it exists the ROM counts as
        /// loaded.
        /// </summary>
        private void CreateApplicationBar()
        {
            ApplicationBar = new ApplicationBar
            {
                Opacity = 0.7,
                IsVisible = false,
                IsMenuEnabled = true
            };

            ApplicationBarIconButton loadStateButton = new ApplicationBarIconButton
            {
                IconUri = new Uri("/Images/load.png", UriKind.Relative),
                Text = "load state"
            };
            ApplicationBar.Buttons.Add(loadStateButton);
            // Ignored while a dialog is open, so a second picker cannot stack over the first.
            loadStateButton.Click += (s, e) =>
            {
                if (messageBox == null)
                {
                    showStateSlotsPicker(true);
                }
            };

            ApplicationBarIconButton saveStateButton = new ApplicationBarIconButton
            {
                IconUri = new Uri("/Images/save.png", UriKind.Relative),
                Text = "save state"
            };
            ApplicationBar.Buttons.Add(saveStateButton);
            saveStateButton.Click += (s, e) =>
            {
                if (messageBox == null)
                {
                    showStateSlotsPicker(false);
                }
            };

            fastForwardButton = new ApplicationBarIconButton
            {
                IconUri = new Uri("/Images/fast_forward.png", UriKind.Relative),
                Text = "fast forward"
            };
            ApplicationBar.Buttons.Add(fastForwardButton);
            // The bar is visible only while the game is paused, so toggling speed from it also
            // resumes the game.
            fastForwardButton.Click += (s, e) =>
            {
                toggleFastForward();
                resumeEmulator();
            };

            // Not added here; updateLinkMenu inserts it at the front only when two or more
            // consoles exist.
            switchConsoleButton = new ApplicationBarIconButton
            {
                IconUri = new Uri("/Images/switch_console.png", UriKind.Relative),
                Text = "switch"
            };
            switchConsoleButton.Click += (s, e) =>
            {
                showSwitchConsoleDialog();
            };


            // II. Menu

            pinToStartMenuItem = new ApplicationBarMenuItem
            {
                Text = "pin to start",
                IsEnabled = tile == null
            };
            ApplicationBar.MenuItems.Add(pinToStartMenuItem);
            // Writes the current frame to the shared tile folder and pins a flip tile pointing to
            // this page's current URI, query included. If the image write fails, the tile's image
            // URIs are null.
            pinToStartMenuItem.Click += (s, e) =>
            {
                Uri imageUri = saveLiveTileImage();
                
                FlipTileData tileData = new FlipTileData
                {
                    Title = romName,
                    BackgroundImage = imageUri,
                    SmallBackgroundImage = imageUri,
                    WideBackgroundImage = imageUri
                };

                ShellTile.Create(NavigationService.CurrentSource, tileData, true);
            };

            ApplicationBarMenuItem cheatsButton = new ApplicationBarMenuItem
            {
                Text = "cheats"
            };
            ApplicationBar.MenuItems.Add(cheatsButton);
            cheatsButton.Click += (s, e) =>
            {
                // The ROM name is a file name placed in a query string, so it is escaped.
                NavigationService.Navigate(new Uri("/CheatsPage.xaml?rom=" + Uri.EscapeDataString(romName), UriKind.Relative));
            };

            linkLocalMenuItem = new ApplicationBarMenuItem
            {
                Text = "link local"
            };
            ApplicationBar.MenuItems.Add(linkLocalMenuItem);
            linkLocalMenuItem.Click += (s, e) =>
            {
                showLinkLocalDialog();
            };

            ApplicationBarMenuItem settingsMenu = new ApplicationBarMenuItem
            {
                Text = "settings"
            };
            ApplicationBar.MenuItems.Add(settingsMenu);
            settingsMenu.Click += (s, e) =>
            {
                NavigationService.Navigate(new Uri("/SettingsPage.xaml", UriKind.Relative));
            };

            ApplicationBarMenuItem screenLayoutButton = new ApplicationBarMenuItem
            {
                Text = "screen layout"
            };
            ApplicationBar.MenuItems.Add(screenLayoutButton);
            screenLayoutButton.Click += (s, e) =>
            {
                NavigationService.Navigate(new Uri("/LayoutPage.xaml", UriKind.Relative));
            };

            ApplicationBarMenuItem screenshotButton = new ApplicationBarMenuItem
            {
                Text = "screenshot"
            };
            ApplicationBar.MenuItems.Add(screenshotButton);
            screenshotButton.Click += (s, e) =>
            {
                Screenshot_Click();
            };

            ApplicationBarMenuItem resetButton = new ApplicationBarMenuItem
            {
                Text = "reset game"
            };
            ApplicationBar.MenuItems.Add(resetButton);
            resetButton.Click += (s, e) =>
            {
                // Reset is reached from the paused menu, so the game resumes right after it.
                emulator.reset();
                resumeEmulator();
            };

            ApplicationBarMenuItem closeGame = new ApplicationBarMenuItem
            {
                Text = "close game"
            };
            ApplicationBar.MenuItems.Add(closeGame);
            closeGame.Click += (s, e) =>
            {
                // Closes the active console. If none are left the page leaves; otherwise romName
                // is refreshed from getActiveConsoleName, and the menus and play state are
                // updated.
                emulator.closeConsole();

                if (emulator.getNumConsoles() == 0)
                {
                    goBackOrTerminate();
                }
                else
                {
                    romName = emulator.getActiveConsoleName();
                    updateLinkMenu();
                    resumeEmulator();
                }
            };

            // A new bar starts with default button states, so these calls bring the fast-forward
            // button and the link items in line with the current state.
            updateFastForward();
            updateLinkMenu();
        }

        /// <summary>
        /// Pauses the emulator and hides the bar before showing a dialog, and records the dialog in
        /// messageBox. On dismissal it clears that field and calls requestResume if a ROM is
        /// loaded, leaving the bar hidden, so the page ends up running.
        /// </summary>
        private void showMessageBox(CustomMessageBox mb)
        {
            emulator.requestPause();

            if (ApplicationBar != null)
            {
                ApplicationBar.IsVisible = false;
            }

            // Callers subscribe their own Dismissed handlers before calling this method, so theirs
            // run first while messageBox is still set.
            mb.Dismissed += (s, e) =>
            {
                messageBox = null;

                if (isRomLoaded())
                {
                    emulator.requestResume();
                }
            };

            messageBox = mb;
            messageBox.Show();
        }

        /// <summary>
        /// Captures the frame as a full-quality JPEG in memory and shows it in a dialog. On
        /// dismissal it saves the image to the media library under the ROM name if the left button
        /// was chosen; the stream is disposed either way.
        /// </summary>
        private void Screenshot_Click()
        {
            if (messageBox != null)
            {
                return;
            }

            MemoryStream stream = new MemoryStream();
            saveScreenshot(stream);

            // Rewound after writing so the bitmap decodes from the first byte.
            stream.Seek(0, SeekOrigin.Begin);
            BitmapImage source = new BitmapImage();
            source.SetSource(stream);

            CustomMessageBox mb = new CustomMessageBox
            {
                Caption = "Screenshot captured",
                Content = new Image { Source = source },
                LeftButtonContent = "save to Photos",
                RightButtonContent = "discard"
            };

            mb.Dismissed += (s, e) =>
            {

                using (stream)
                {
                    if (e.Result == CustomMessageBoxResult.LeftButton)
                    {
                        stream.Seek(0, SeekOrigin.Begin);
                        using (MediaLibrary lib = new MediaLibrary())
                        {
                            lib.SavePicture(romName, stream);
                        }
                    }
                }
            };

            showMessageBox(mb);
        }

        /// <summary>
        /// Pausing shows the bar and lets the screen dim again.
        /// </summary>
        private void pauseEmulator()
        {
            emulator.requestPause();
            ApplicationBar.IsVisible = true;

            // Allow screen to dim based on user activity.
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
        }

        /// <summary>
        /// Dereferences ApplicationBar, so it must run after CreateApplicationBar.
        /// </summary>
        private void resumeEmulator()
        {
            ApplicationBar.IsVisible = false;

            // Prevent screen from dimming when not interacting with keyboard.
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            emulator.requestResume();
        }

        /// <summary>
        /// Maps page orientation to the emulator's code: PortraitUp is 0, PortraitDown is 1 and
        /// LandscapeRight is 3. LandscapeLeft and any other value, such as a bare Portrait or
        /// Landscape flag, give 2.
        /// </summary>
        private static int getOrientationValue(PageOrientation orientation)
        {
            switch (orientation)
            {
                case PageOrientation.PortraitUp:
                    return 0;
                case PageOrientation.PortraitDown:
                    return 1;
                case PageOrientation.LandscapeLeft:
                default:
                    return 2;
                case PageOrientation.LandscapeRight:
                    return 3;
            }
        }

        /// <summary>
        /// Looks up save/&lt;rom&gt;.st&lt;slot&gt; in local storage and returns false if the file
        /// is missing. In the trial version an existing file brings up the buy dialog instead.
        /// Otherwise the gzip data is unpacked into the shared buffer and passed to the emulator's
        /// loadState, and true means that call returned 0.
        /// </summary>
        async Task<bool> loadState(int slot = STATE_SLOT_QUICK)
        {
            string filename = romName + ".st" + slot;
            StorageFile saveFile = null;

            try
            {
                StorageFolder folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("save", CreationCollisionOption.OpenIfExists);
                saveFile = await folder.GetFileAsync(filename);
            }
            catch (Exception)
            {
                return false;
            }

            // This check comes after the file lookup, so trial users see the buy dialog only when
            // a state actually exists.
            if (!TrialExperienceHelper.IsFull) {
                showMessageBox(App.CreateBuyFullDialog());
                return false;
            }

            try
            {
                using (var stream = await saveFile.OpenStreamForReadAsync())

                using (var zipStream = new GZipInputStream(stream))
                {
                    int length = await zipStream.ReadAsync(savestateBuffer, 0, savestateBuffer.Length);
                    return emulator.loadState(savestateBuffer, length) == 0;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Writes the gzip-compressed state for the slot, then a JPEG thumbnail at quality 70 with
        /// ".jpg" appended to the same name. Only a failed state write returns false. A failed
        /// thumbnail is ignored, and the picker then shows that slot without an image.
        /// </summary>
        private bool saveState(int slot = STATE_SLOT_QUICK)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                string filename = string.Format("/save/{0}.st{1}", romName, slot);
                try
                {
                    using (IsolatedStorageFileStream fs = new IsolatedStorageFileStream(filename, FileMode.Create, store))
                    {
                        int length = emulator.saveState(savestateBuffer, true);
                        using (var zipStream = new GZipOutputStream(fs))
                        {
                            zipStream.Write(savestateBuffer, 0, length);
                        }
                    }
                }
                catch (Exception)
                {
                    return false;
                }

                try
                {
                    using (IsolatedStorageFileStream fs = new IsolatedStorageFileStream(filename + ".jpg", FileMode.Create, store))
                    {
                        saveScreenshot(fs, 70);
                    }
                }
                catch (Exception)
                {
                }
            }

            return true;
        }

        /// <summary>
        /// Applies inFastForward to the bar button and to the emulator speed. It needs
        /// fastForwardButton, which CreateApplicationBar creates before its first call here.
        /// </summary>
        private void updateFastForward()
        {
            if (inFastForward)
            {
                fastForwardButton.Text = "normal";
                fastForwardButton.IconUri = new Uri("/Images/normal_speed.png", UriKind.Relative);
                emulator.GameSpeed = appSettings.FastForwardSpeed;
            }
            else
            {
                fastForwardButton.Text = "fast forward";
                fastForwardButton.IconUri = new Uri("/Images/fast_forward.png", UriKind.Relative);
                emulator.GameSpeed = 1;
            }
        }

        private void toggleFastForward()
        {
            inFastForward = !inFastForward;
            updateFastForward();
        }

        /// <summary>
        /// Linking is allowed below four consoles, and the switch button is shown at the front only
        /// when there are two or more. Remove has no effect when the button is absent, and the
        /// index check keeps it from being inserted twice.
        /// </summary>
        private void updateLinkMenu()
        {
            int consoles = emulator.getNumConsoles();
            linkLocalMenuItem.IsEnabled = consoles < 4;

            if (consoles < 2)
            {
                ApplicationBar.Buttons.Remove(switchConsoleButton);
            }
            else
            {
                if (ApplicationBar.Buttons[0] != switchConsoleButton)
                {
                    ApplicationBar.Buttons.Insert(0, switchConsoleButton);
                }
            }
        }

        /// <summary>
        /// Lists slots for loading or saving. For loading, only slots whose state file exists are
        /// listed, auto slot first; for saving, slots 0–9 are listed whether used or not. Each
        /// existing slot gets its thumbnail decoded at 180 pixels wide when the JPEG is present.
        /// Picking a row dismisses the dialog, and the Dismissed handler then loads or saves that
        /// slot.
        /// </summary>
        private async void showStateSlotsPicker(bool loading)
        {
            var stateSlots = new ObservableCollection<StateSlot>();

            StorageFolder folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("save", CreationCollisionOption.OpenIfExists);

            int[] slots = loading ? new int[] { STATE_SLOT_AUTO, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 } : new int[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };

            foreach (int slot in slots)
            {
                string name = romName + ".st" + slot;
                StorageFile file = null;

                try
                {
                    file = await folder.GetFileAsync(name);
                }
                catch (FileNotFoundException)
                {
                }

                // For example, with only slots 0 and 3 saved, loading shows two rows, while saving
                // shows all ten with thumbnails on rows 0 and 3.
                if (file == null && loading)
                {
                    continue;
                }

                StateSlot stateSlot = new StateSlot { Slot = slot };
                if (file != null)
                {
                    try
                    {
                        StorageFile jpgFile = await folder.GetFileAsync(name + ".jpg");
                        using (IRandomAccessStreamWithContentType stream = await jpgFile.OpenReadAsync())
                        {
                            BitmapImage snapshot = new BitmapImage { DecodePixelWidth = 180 };
                            snapshot.SetSource(stream.AsStreamForRead());
                            stateSlot.Snapshot = snapshot;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                stateSlots.Add(stateSlot);
            }

            ListBox listBox = new ListBox
            {
                MaxHeight = 420
            };

            listBox.ItemTemplate = (DataTemplate)Resources["StateSlotTemplate"];
            listBox.ItemsSource = stateSlots;
            TiltEffect.SetIsTiltEnabled(listBox, true);

            CustomMessageBox mb = new CustomMessageBox()
            {
                Caption = loading ? "Load state" : "Save state",
                Content = listBox,
                MaxWidth = 480
            };

            // An empty list can only occur when loading; the message and ok button then take the
            // place of rows.
            if (stateSlots.Count == 0)
            {
                mb.Message = "No saved states.";
                mb.LeftButtonContent = "ok";
            }

            // Selecting a row closes the dialog, and the selection is read in Dismissed. A plain
            // dismissal leaves SelectedItem null, so nothing is loaded or saved.
            listBox.SelectionChanged += (s, e) => mb.Dismiss();
            mb.Dismissed += async (s, e) =>
            {
                StateSlot stateSlot = listBox.SelectedItem as StateSlot;

                if (stateSlot != null)
                {
                    if (loading)
                    {
                        await loadState(stateSlot.Slot);
                    }
                    else
                    {
                        saveState(stateSlot.Slot);
                    }
                }
            };

            showMessageBox(mb);
        }

        /// <summary>
        /// Lists the running consoles by name. Tapping one calls linkNewConsole with that index,
        /// then refreshes romName and the menus. "Another game" goes to MainPage through
        /// goToMainPage with the consoles kept open, so a further ROM can be opened and linked.
        /// </summary>
        private void showLinkLocalDialog()
        {
            string[] items = new string[emulator.getNumConsoles()];
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = emulator.getConsoleName(i);
            }

            ListBox listBox = new ListBox
            {
                ItemTemplate = (DataTemplate)Resources["ConsoleTemplate"],
                ItemsSource = items,
                Margin = new Thickness(0, 20, 0, 20),
                MaxHeight = 420
            };
            TiltEffect.SetIsTiltEnabled(listBox, true);

            CustomMessageBox mb = new CustomMessageBox
            {
                Caption = "Add game",
                Message = "Create a new game and link it to the existing game(s).",
                Content = listBox,
                LeftButtonContent = "another game",
                RightButtonContent = "cancel"
            };

            mb.Dismissed += (s, e) =>
            {
                if (e.Result == CustomMessageBoxResult.LeftButton)
                {
                    goToMainPage();
                }
            };

            listBox.SelectionChanged += (s, e) =>
            {
                emulator.linkNewConsole(((ListBox)s).SelectedIndex);
                romName = emulator.getActiveConsoleName();

                updateLinkMenu();
                mb.Dismiss();
            };

            showMessageBox(mb);
        }

        /// <summary>
        /// Builds one entry per console and flags the active one. The choice is applied by
        /// SwitchConsole_Selected, which reads the entry from the RadioButton's DataContext; the
        /// dialog itself only offers cancel.
        /// </summary>
        private void showSwitchConsoleDialog()
        {
            SelectableConsole[] consoles = new SelectableConsole[emulator.getNumConsoles()];
            for (int i = 0; i < consoles.Length; i++)
            {
                // SelectableConsole is a struct, so the array elements are set in place by index;
                // copying an element to a local first would change only the copy.
                consoles[i].Index = i;
                consoles[i].Name = emulator.getConsoleName(i);
            }
            consoles[emulator.getActiveConsole()].IsActive = true;

            ListBox listBox = new ListBox
            {
                ItemTemplate = (DataTemplate)Resources["SelectConsoleTemplate"],
                ItemsSource = consoles,
                MaxHeight = 420
            };

            CustomMessageBox mb = new CustomMessageBox
            {
                Caption = "Switch to…",
                Content = listBox,
                RightButtonContent = "cancel"
            };

            showMessageBox(mb);
        }

        /// <summary>
        /// Makes the chosen console active and takes its name, which later names save files and
        /// tiles. It then closes the switch dialog through messageBox.
        /// </summary>
        private void SwitchConsole_Selected(object sender, RoutedEventArgs e)
        {
            RadioButton rb = (RadioButton)sender;
            SelectableConsole console = (SelectableConsole)rb.DataContext;

            emulator.setActiveConsole(console.Index);
            romName = console.Name;
            messageBox.Dismiss();
        }

        /// <summary>
        /// Copies the emulator's current 240×160 frame into a bitmap and writes it to the stream as
        /// JPEG. Quality is 100 by default and 70 for state thumbnails.
        /// </summary>
        private void saveScreenshot(Stream stream, int quality = 100)
        {
            WriteableBitmap image = new WriteableBitmap(240, 160);
            emulator.getScreenShot(image.Pixels);
            image.SaveJpeg(stream, image.PixelWidth, image.PixelHeight, 0, quality);
        }

        /// <summary>
        /// Stores the current frame as a JPEG under /Shared/ShellContent, named after the ROM, and
        /// returns its isostore URI, or null if writing fails. Repeated calls overwrite the same
        /// file.
        /// </summary>
        private Uri saveLiveTileImage()
        {
            string name = string.Format("/Shared/ShellContent/{0}.jpg", romName);
            try
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    using (IsolatedStorageFileStream fs = new IsolatedStorageFileStream(name, FileMode.Create, store))
                    {
                        saveScreenshot(fs);
                    }
                }
                return new Uri("isostore:" + name);
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        /// <summary>
        /// ORIENTATION_LANDSCAPE locks landscape, ORIENTATION_PORTRAIT locks portrait, any other
        /// value allows both.
        /// </summary>
        private void setScreenOrientation(int orientation)
        {
            switch (orientation)
            {
                case AppSettings.ORIENTATION_LANDSCAPE:
                    SupportedOrientations = SupportedPageOrientation.Landscape;
                    break;
                case AppSettings.ORIENTATION_PORTRAIT:
                    SupportedOrientations = SupportedPageOrientation.Portrait;
                    break;
                default:
                    SupportedOrientations = SupportedPageOrientation.PortraitOrLandscape;
                    break;
            }
        }

        /// <summary>
        /// Copies the controller, sound, frame-skip and fast-forward speed settings to the
        /// emulator, then rebinds handlers. Each handler is removed before it is added, so repeated
        /// calls leave one subscription each. The camera key gets the release handler for "tl" and
        /// "tr", the half-press handler for "fastforward", and the press handler for any value
        /// other than "none".
        /// </summary>
        private void loadEmulatorSettings()
        {
            emulator.MogaController = ((App)Application.Current).MogaController;
            emulator.SoundEnabled = appSettings.SoundEnabled;
            emulator.MaxFrameSkips = appSettings.MaxFrameSkips;
            // Only the fast speed is refreshed here; normal speed stays at 1, as set by
            // updateFastForward.
            if (inFastForward)
            {
                emulator.GameSpeed = appSettings.FastForwardSpeed;
            }

            emulator.ExtKeyPressed -= onExtKeyPressed;
            emulator.ExtKeyPressed += onExtKeyPressed;

            CameraButtons.ShutterKeyPressed -= CameraButtons_ShutterKeyPressed;
            CameraButtons.ShutterKeyHalfPressed -= CameraButtons_ShutterKeyHalfPressed;
            CameraButtons.ShutterKeyReleased -= CameraButtons_ShutterKeyReleased;

            switch (appSettings.AssignCameraButtonTo)
            {
                case "tl":
                case "tr":
                    CameraButtons.ShutterKeyReleased += CameraButtons_ShutterKeyReleased;
                    break;
                case "fastforward":
                    CameraButtons.ShutterKeyHalfPressed += CameraButtons_ShutterKeyHalfPressed;
                    break;
            }

            if (appSettings.AssignCameraButtonTo != "none")
            {
                CameraButtons.ShutterKeyPressed += CameraButtons_ShutterKeyPressed;
            }
        }

        /// <summary>
        /// Loads the saved cheats for the ROM and clears CheatsChanged, so loadSettings does not
        /// reload them again. Every code of each enabled cheat is added, and a single warning is
        /// shown if any code reported a ROM mismatch.
        /// </summary>
        private async Task loadCheats()
        {
            List<Cheat> cheats = new List<Cheat>();
            await CheatsPage.loadCheats(cheats, romName);

            CheatsPage.CheatsChanged = false;
            int status = CHEAT_SUCCESS;
            foreach (Cheat cheat in cheats)
            {
                if (cheat.Enabled)
                {
                    foreach (string code in cheat.Codes)
                    {
                        status |= emulator.addCheat(code, cheat.Type);
                    }
                }
            }
            if ((status & CHEAT_E_ROM_MISMATCH) != 0)
            {
                MessageBox.Show(AppResources.CheatsDoNotMatchGame, "Warning", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Treats keys as a bitmask and checks each bit separately, so several actions can run in
        /// one call, in this order: menu, load, save, fast forward, screenshot. Load and save use
        /// quick slot 0.
        /// </summary>
        private async void onExtKeyPressed(int keys)
        {
            if ((keys & GAMEPAD_EXT_MENU) != 0)
            {
                if (ApplicationBar.IsVisible)
                {
                    resumeEmulator();
                }
                else
                {
                    pauseEmulator();
                }
            }
            if ((keys & GAMEPAD_EXT_LOAD) != 0)
            {
                await loadState();
            }
            if ((keys & GAMEPAD_EXT_SAVE) != 0)
            {
                saveState();
            }
            if ((keys & GAMEPAD_EXT_FASTFORWARD) != 0)
            {
                toggleFastForward();
            }
            if ((keys & GAMEPAD_EXT_SCREENSHOT) != 0)
            {
                Screenshot_Click();
            }
        }

        /// <summary>
        /// Shows emulator notices as dialogs through the dispatcher, so each dialog opens on the UI
        /// thread whichever thread raised the event. Missing-sensor notices get a plain warning.
        /// Trial notices get the buy dialog, which is tracked in messageBox until it is dismissed.
        /// </summary>
        private void showEmulatorMessage(EmulatorMessage message)
        {
            switch (message)
            {
                case EmulatorMessage.GyroscopeNotAvail:
                    Dispatcher.BeginInvoke(() => MessageBox.Show(AppResources.GyroscopeNotAvail, "Warning", MessageBoxButton.OK));
                    break;
                case EmulatorMessage.AccelerometerNotAvail:
                    Dispatcher.BeginInvoke(() => MessageBox.Show(AppResources.AccelerometerNotAvail, "Warning", MessageBoxButton.OK));
                    break;
                case EmulatorMessage.SolarSensorNotAvail:
                    Dispatcher.BeginInvoke(() => MessageBox.Show(AppResources.SolarSensorNotAvail, "Warning", MessageBoxButton.OK));
                    break;
                case EmulatorMessage.GyroscopeNotAvailForTrial:
                    Dispatcher.BeginInvoke(() =>
                    {
                        messageBox = App.CreateBuyFullDialog(AppResources.GyroscopeNotAvailForTrial);
                        messageBox.Dismissed += (s, e) => { messageBox = null; };
                        messageBox.Show();
                    });
                    break;
                case EmulatorMessage.AccelerometerNotAvailForTrial:
                    Dispatcher.BeginInvoke(() =>
                    {
                        messageBox = App.CreateBuyFullDialog(AppResources.AccelerometerNotAvailForTrial);
                        messageBox.Dismissed += (s, e) => { messageBox = null; };
                        messageBox.Show();
                    });
                    break;
            }
        }

        /// <summary>
        /// Applies settings that may have changed while the page was away. A change to the
        /// cheats-enabled flag is handled like an edited cheat list: all cheats are cleared and, if
        /// cheats are enabled, loaded again.
        /// </summary>
        private async void loadSettings()
        {
            setScreenOrientation(appSettings.Orientation);
            if (m_d3dBackground != null)
            {
                loadRenderSettings();
            }
            if (isRomLoaded())
            {
                loadEmulatorSettings();
                if (cheatsEnabled != appSettings.CheatsEnabled)
                {
                    cheatsEnabled = appSettings.CheatsEnabled;
                    CheatsPage.CheatsChanged = true;
                }
                if (CheatsPage.CheatsChanged)
                {
                    emulator.clearCheats(true);
                    if (cheatsEnabled)
                    {
                        await loadCheats();
                    }
                }
            }
        }

        /// <summary>
        /// Copies display and keypad settings to the renderer; both callers make sure
        /// m_d3dBackground exists first.
        /// </summary>
        private void loadRenderSettings()
        {
            m_d3dBackground.StretchToFit = appSettings.StretchToFit;
            m_d3dBackground.LinearFiltering = appSettings.LinearFiltering;
            m_d3dBackground.VisualEffect = appSettings.VisualEffect;
            m_d3dBackground.VibrateOnKeyPress = appSettings.VibrateOnKeyPress;
            m_d3dBackground.HideKeypadWhileMogaConnected = appSettings.HideKeypadWhileMogaConnected;
            m_d3dBackground.KeypadTransparency = appSettings.KeypadTransparency;
        }
        
        /// <summary>
        /// Item for the switch dialog. Index is the console position used by getConsoleName and
        /// setActiveConsole, and IsActive marks the current console.
        /// </summary>
        private struct SelectableConsole
        {
            public string Name { get; set; }
            public int Index { get; set; }
            public bool IsActive { get; set; }
        }
    }
}
