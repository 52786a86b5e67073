/*
 * Shows the app's stored settings in check boxes and list pickers and writes each change straight
 * back to the shared AppSettings instance. The constructor fills every control from the settings
 * and only afterwards sets initialized, so the picker selection events raised while filling store
 * nothing. Check boxes store from Click, which comes from the user's tap and not from setting
 * IsChecked in code. Pickers store through their SelectedIndex, mapped through the arrays below,
 * so the XAML item order and these arrays must stay in step.
 */
using Microsoft.Phone.Controls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace MyBoy
{
    public partial class SettingsPage : PhoneApplicationPage
    {
        /// <summary>
        /// Orders match the ListPicker items in SettingsPage.xaml, since a picker's SelectedIndex is
        /// used as an index into these arrays. The orientation picker's index is the ORIENTATION_
        /// value itself.
        /// </summary>
        private static readonly int[] MAX_FRAME_SKIPS = new int[] { 0, 1, 2, 3, 4 };
        private static readonly float[] FASTFORWARD_SPEEDS = new float[] { 2, 3, 4, 6, 8 };
        private static readonly int[] KEYPAD_TRANSPARENCIES = new int[] { 0, 25, 50, 75 };
        private static readonly string[] CAMERA_BUTTON_ASSIGNMENTS = new string[]
        {
            "none", "tl", "tr", "fastforward", "screenshot"
        };

        private AppSettings settings = AppSettings.Instance;

        /// <summary>
        /// Set once the controls show the stored values, so filling them in stores nothing.
        /// </summary>
        private bool initialized;

        public SettingsPage()
        {
            InitializeComponent();

            stretchToFitCheckBox.IsChecked = settings.StretchToFit;
            linearFilteringCheckBox.IsChecked = settings.LinearFiltering;
            soundEnabledCheckBox.IsChecked = settings.SoundEnabled;
            cheatsEnabledCheckBox.IsChecked = settings.CheatsEnabled;
            confirmOnQuitGameCheckBox.IsChecked = settings.ConfirmOnQuitGame;
            autoSaveAndLoadCheckBox.IsChecked = settings.AutoSaveAndLoad;
            vibrateOnKeyPressCheckBox.IsChecked = settings.VibrateOnKeyPress;
            useMogaControllerCheckBox.IsChecked = settings.UseMogaController;
            hideKeypadWhileMogaConnectedCheckBox.IsChecked = settings.HideKeypadWhileMogaConnected;

            orientationPicker.SelectedIndex = settings.Orientation;
            // A stored value missing from the array gives IndexOf -1, and Math.Max turns that into
            // 0. For example, a stored MaxFrameSkips of 7 shows as the first entry, 0, but the
            // stored 7 stays because initialized is still false.
            maxFrameSkipsPicker.SelectedIndex = Math.Max(0, Array.IndexOf(MAX_FRAME_SKIPS, settings.MaxFrameSkips));
            // Floats compare exactly here, so a stored 2.5 matches no entry and shows as the first
            // speed, 2.
            fastForwardSpeedPicker.SelectedIndex = Math.Max(0, Array.IndexOf(FASTFORWARD_SPEEDS, settings.FastForwardSpeed));
            keypadTransparencyPicker.SelectedIndex = Math.Max(0, Array.IndexOf(KEYPAD_TRANSPARENCIES, settings.KeypadTransparency));
            // The name is matched as an exact string; an unknown or null name shows as the first
            // entry, "none".
            assignCameraButtonToPicker.SelectedIndex = Math.Max(0, Array.IndexOf(CAMERA_BUTTON_ASSIGNMENTS, settings.AssignCameraButtonTo));

            // This must come last, since each SelectedIndex assignment above can raise
            // SelectionChanged, and storing then would write a clamped index over the real stored
            // value.
            initialized = true;
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate (null) box counts as false.
            bool value = ((CheckBox)sender).IsChecked == true;

            // One handler serves every check box; the sender is matched by reference, and a box
            // not in this chain changes nothing.
            if (sender == stretchToFitCheckBox)
                settings.StretchToFit = value;
            else if (sender == linearFilteringCheckBox)
                settings.LinearFiltering = value;
            else if (sender == soundEnabledCheckBox)
                settings.SoundEnabled = value;
            else if (sender == cheatsEnabledCheckBox)
                settings.CheatsEnabled = value;
            else if (sender == confirmOnQuitGameCheckBox)
                settings.ConfirmOnQuitGame = value;
            else if (sender == autoSaveAndLoadCheckBox)
                settings.AutoSaveAndLoad = value;
            else if (sender == vibrateOnKeyPressCheckBox)
                settings.VibrateOnKeyPress = value;
            else if (sender == useMogaControllerCheckBox)
                settings.UseMogaController = value;
            else if (sender == hideKeypadWhileMogaConnectedCheckBox)
                settings.HideKeypadWhileMogaConnected = value;
        }

        private void ListPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!initialized)
                return;

            int index = ((ListPicker)sender).SelectedIndex;
            // An index of -1 means no selection, for example while a picker's items are replaced;
            // returning keeps the arrays from being indexed with -1.
            if (index < 0)
                return;

            // The index goes through the same array the constructor searched, so a choice comes
            // back unchanged next time: picking index 3 on the fast forward picker stores 6, which
            // the constructor finds again at index 3.
            if (sender == orientationPicker)
                settings.Orientation = index;
            else if (sender == maxFrameSkipsPicker)
                settings.MaxFrameSkips = MAX_FRAME_SKIPS[index];
            else if (sender == fastForwardSpeedPicker)
                settings.FastForwardSpeed = FASTFORWARD_SPEEDS[index];
            else if (sender == keypadTransparencyPicker)
                settings.KeypadTransparency = KEYPAD_TRANSPARENCIES[index];
            else if (sender == assignCameraButtonToPicker)
                settings.AssignCameraButtonTo = CAMERA_BUTTON_ASSIGNMENTS[index];
        }
    }
}
