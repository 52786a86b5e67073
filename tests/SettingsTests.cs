/*
 * Checks that the settings page, the running game and the stored settings agree. Each test
 * launches the app through PhoneTest and drives the settings page by tapping and picking, as a
 * user would. It then checks the emulator, the Moga controller and AppSettings. The first test
 * also closes and relaunches the app to check that stored values keep their types.
 */
using System;
using System.Collections.Generic;
using Microsoft.Phone.Controls;
using Moga.Windows.Phone;
using PhoneStandIn;
using Xunit;

namespace MyBoy.Tests
{
    public class SettingsTests : PhoneTest
    {
        private const int MenuKey = 1 << 20;

        /// <summary>
        /// Read through Phone.Get, like the other app state here; the tests expect null while "use
        /// Moga controller" is off.
        /// </summary>
        private static ControllerManager Controller()
        {
            return Phone.Get(() => ((App)Phone.App).MogaController);
        }

        [Fact]
        public void SettingsChangedOnThePageApplyToTheGameAndAreKeptWithTheirTypesAfterARestart()
        {
            var rom = Write(Local, "rom/game.gba", Rom());
            Launch("/EmulatorPage.xaml?path=" + Uri.EscapeDataString(rom));
            // the keypad's menu key pauses the game and shows its app bar
            Phone.Get(() => { EmulatorPage.Emulator.setKeyPressed(MenuKey); return 0; });
            Phone.TapMenuItem("settings");
            // A tap flips a box, so the values asserted after the restart are the opposite of each
            // box's starting state.
            foreach (var box in new[] { "stretch to fit", "linear filtering", "sound", "cheats", "confirm on quitting a game",
                "auto save and load", "vibrate on key press", "use Moga controller", "hide keypad while Moga is connected" })
                Phone.Tap(box);
            Phone.Pick("orientationPicker", "portrait");
            Phone.Pick("maxFrameSkipsPicker", "4");
            Phone.Pick("fastForwardSpeedPicker", "8x");
            Phone.Pick("keypadTransparencyPicker", "50%");
            Phone.Pick("assignCameraButtonToPicker", "screenshot");
            Phone.Back();

            Assert.IsType<EmulatorPage>(Phone.Page);
            Assert.Equal(SupportedPageOrientation.Portrait, Phone.Page.SupportedOrientations);
            Assert.False(EmulatorPage.Emulator.SoundEnabled);
            Assert.Equal(4, EmulatorPage.Emulator.MaxFrameSkips);
            Assert.NotNull(EmulatorPage.Emulator.MogaController);
            // The emulator must hold the same controller the app owns, not a second one.
            Assert.Same(Controller(), EmulatorPage.Emulator.MogaController);
            // Screenshot was picked for the camera button above, so a press must show the capture
            // dialog.
            Phone.CameraButton(CameraButtonAction.Press);
            Assert.Equal("Screenshot captured", Phone.Dialog.Caption);

            // The close and the new launch make the checks below run against settings that came
            // through a restart.
            Phone.Close();
            Launch("/SettingsPage.xaml");

            // the typed getters throw if a value was stored as another type
            var s = AppSettings.Instance;
            Assert.Equal(new object[] { true, false, false, false, false, true, true, true, true },
                new object[] { s.StretchToFit, s.LinearFiltering, s.SoundEnabled, s.CheatsEnabled, s.ConfirmOnQuitGame,
                    s.AutoSaveAndLoad, s.VibrateOnKeyPress, s.UseMogaController, s.HideKeypadWhileMogaConnected });
            Assert.Equal(AppSettings.ORIENTATION_PORTRAIT, s.Orientation);
            Assert.Equal(4, s.MaxFrameSkips);
            Assert.Equal(8f, s.FastForwardSpeed);
            Assert.Equal(50, s.KeypadTransparency);
            Assert.Equal("screenshot", s.AssignCameraButtonTo);

            // Comparing the rendered text shows that the page loads the stored values into its
            // controls, not only into AppSettings.
            var screen = Phone.Describe();
            foreach (var shown in new[] { "[x] stretch to fit", "[ ] linear filtering", "[ ] sound", "[x] use Moga controller",
                "orientation: portrait", "max frame skips: 4", "fast forward speed: 8x", "keypad transparency: 50%", "camera button: screenshot" })
                Assert.Contains(shown, screen);
        }

        [Fact]
        public void TheMogaControllerFollowsTheSettingThroughTheApp()
        {
            Launch();
            Assert.Null(Controller());
            Phone.TapButton("settings");
            Phone.Tap("use Moga controller");
            // Turning the setting on must connect a controller at once, without a restart.
            Assert.Equal(ControllerManager.ControllerState.Connected, Controller().State);

            Phone.Close();
            Launch();
            // Keep this instance, which the app creates at startup, so the test can see it closed
            // and not merely dropped once the setting is turned off.
            var atStart = Controller();
            Assert.Equal(ControllerManager.ControllerState.Connected, atStart.State);

            Phone.TapButton("settings");
            Phone.Tap("use Moga controller");
            Assert.Null(Controller());
            Assert.Equal(ControllerManager.ControllerState.Closed, atStart.State);
        }

        [Fact]
        public void ListenersAreToldOnlyOfARealChangeWithTheNewValueInPlace()
        {
            Launch();
            var told = new List<string>();
            // The value is read when the listener is called, so the entry records whether the new
            // value is already stored at notification time.
            SettingChangedListener listener = key => told.Add(key + "=" + AppSettings.Instance.FastForwardSpeed);
            AppSettings.Instance.SettingChanged += listener;
            try
            {
                Phone.Get(() => AppSettings.Instance.FastForwardSpeed = 6);
                // Assigning the same value again must not notify, so exactly one entry is
                // expected.
                Phone.Get(() => AppSettings.Instance.FastForwardSpeed = 6);
            }
            finally
            {
                AppSettings.Instance.SettingChanged -= listener;
            }

            Assert.Equal(new[] { AppSettings.KEY_FASTFORWARD_SPEED + "=6" }, told);
        }
    }
}
