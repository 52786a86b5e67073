/*
 * Keeps the program's user options as key/value pairs in the application's isolated storage
 * settings, shared through one instance created on first access. Each typed property reads through
 * GetValueOrDefault, which returns a constant default while its key has never been written. Each
 * setter writes through AddOrUpdateValue, which updates the store and notifies the SettingChanged
 * listener only when the value really differs. The setter then calls Save, so a changed value is
 * persisted at once, while assigning the current value again causes neither a notification nor a
 * write.
 */
using System.IO.IsolatedStorage;

namespace MyBoy
{
    public class AppSettings
    {
        /// <summary>
        /// Orientation is stored as a plain int under KEY_ORIENTATION, and these are its named
        /// values; the default is ORIENTATION_AUTO_ROTATE (0).
        /// </summary>
        public const int ORIENTATION_AUTO_ROTATE = 0;
        public const int ORIENTATION_LANDSCAPE = 1;
        public const int ORIENTATION_PORTRAIT = 2;

        /// <summary>
        /// Keys are public so code handling SettingChanged can compare the key it receives against
        /// them; each key backs one property below.
        /// </summary>
        public const string KEY_STRETCH_TO_FIT = "stretchToFit";
        public const string KEY_LINEAR_FILTERING = "linearFiltering";
        public const string KEY_VISUAL_EFFECT = "visualEffect";
        public const string KEY_ORIENTATION = "orientation";
        public const string KEY_MAX_FRAME_SKIPS = "maxFrameSkips";
        public const string KEY_SOUND_ENABLED = "soundEnabled";
        public const string KEY_CHEATS_ENABLED = "cheatsEnabled";
        public const string KEY_VIBRATE_ON_KEYPRESS = "vibrateOnKeypress";
        public const string KEY_KEYPAD_TRANSPARENCY = "keypadTransparency";
        public const string KEY_ASSIGN_CAMERA_BUTTON_TO = "assignCameraButtonTo";
        public const string KEY_USE_MOGA_CONTROLLER = "useMogaController";
        public const string KEY_HIDE_KEYPAD_WHILE_MOGA_CONNECTED = "hideKeypadWhileMogaConnected";
        public const string KEY_FASTFORWARD_SPEED = "fastForwardSpeed";
        public const string KEY_CONFIRM_ON_QUIT_GAME = "confirmOnQuitGame";
        public const string KEY_AUTO_SAVE_AND_LOAD = "autoSaveAndLoad";

        /// <summary>
        /// A default is returned only while its key is absent from storage and is never written
        /// back, so changing a default here also changes the effective value for anyone who has
        /// never set that option.
        /// </summary>
        private const bool DEFAULT_STRETCH_TO_FIT = false;
        private const bool DEFAULT_LINEAR_FILTERING = true;
        private const string DEFAULT_VISUAL_EFFECT = "none";
        private const int DEFAULT_ORIENTATION = ORIENTATION_AUTO_ROTATE;
        private const int DEFAULT_MAX_FRAME_SKIPS = 2;
        private const bool DEFAULT_SOUND_ENABLED = true;
        private const bool DEFAULT_CHEATS_ENABLED = true;
        private const bool DEFAULT_VIBRATE_ON_KEYPRESS = false;
        private const int DEFAULT_KEYPAD_TRANSPARENCY = 0;
        private const string DEFAULT_ASSIGN_CAMERA_BUTTON_TO = "none";
        private const bool DEFAULT_USE_MOGA_CONTROLLER = false;
        private const bool DEFAULT_HIDE_KEYPAD_WHILE_MOGA_CONNECTED = false;
        /// <summary>
        /// Declared float to match FastForwardSpeed, because GetValueOrDefault infers T from this
        /// argument and then unboxes the stored value as float.
        /// </summary>
        private const float DEFAULT_FASTFORWARD_SPEED = 4;
        private const bool DEFAULT_CONFIRM_ON_QUIT_GAME = true;
        private const bool DEFAULT_AUTO_SAVE_AND_LOAD = false;

        /// <summary>
        /// Filled on the first read of Instance; the constructor is private, so all callers share
        /// one store and one listener field.
        /// </summary>
        private static AppSettings _instance;

        public static AppSettings Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AppSettings();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Invoked with the key of a setting whose stored value changed; as a public delegate
        /// field, plain assignment replaces any listener set before.
        /// </summary>
        public SettingChangedListener SettingChanged;

        private IsolatedStorageSettings settings;

        private AppSettings()
        {
            // ApplicationSettings is the app-wide dictionary in isolated storage; edits to it stay
            // in memory until Save is called.
            this.settings = IsolatedStorageSettings.ApplicationSettings;
        }

        /// <summary>
        /// Returns true when the key was new or its value differed, and false otherwise. It does
        /// not persist anything, so a caller using it directly must call Save itself.
        /// </summary>
        public bool AddOrUpdateValue(string key, object value)
        {
            bool valueChanged = false;

            if (!this.settings.Contains(key))
            {
                this.settings.Add(key, value);
                valueChanged = true;
            }
            else if (!this.settings[key].Equals(value))
            {
                this.settings[key] = value;
                valueChanged = true;
            }

            // The listener runs after the store is updated, so a handler reading the property
            // already sees the new value; it also runs before the setter's Save.
            if (valueChanged && SettingChanged != null)
            {
                SettingChanged(key);
            }

            return valueChanged;
        }

        /// <summary>
        /// T is normally inferred from defaultValue, so the default's declared type decides how the
        /// stored object is cast.
        /// </summary>
        public T GetValueOrDefault<T>(string key, T defaultValue)
        {
            if (this.settings.Contains(key))
            {
                // Unboxing requires the stored object to be exactly T; a value stored under this
                // key with another type makes this cast throw InvalidCastException.
                return (T)this.settings[key];
            }

            return defaultValue;
        }

        /// <summary>
        /// Writes the whole dictionary to isolated storage, including any entries changed through
        /// AddOrUpdateValue that were not saved yet.
        /// </summary>
        public void Save()
        {
            this.settings.Save();
        }

        public bool StretchToFit
        {
            get
            {
                return GetValueOrDefault(KEY_STRETCH_TO_FIT, DEFAULT_STRETCH_TO_FIT);
            }
            set
            {
                // Save runs only when AddOrUpdateValue reports a change, so assigning the current
                // value writes nothing; every setter below follows the same pattern.
                if (AddOrUpdateValue(KEY_STRETCH_TO_FIT, value))
                {
                    Save();
                }
            }
        }

        public bool LinearFiltering
        {
            get
            {
                return GetValueOrDefault(KEY_LINEAR_FILTERING, DEFAULT_LINEAR_FILTERING);
            }
            set
            {
                if (AddOrUpdateValue(KEY_LINEAR_FILTERING, value))
                {
                    Save();
                }
            }
        }

        public string VisualEffect
        {
            get
            {
                return GetValueOrDefault(KEY_VISUAL_EFFECT, DEFAULT_VISUAL_EFFECT);
            }
            set
            {
                if (AddOrUpdateValue(KEY_VISUAL_EFFECT, value))
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Meant to hold one of the ORIENTATION_ constants, but the setter stores any int as given.
        /// </summary>
        public int Orientation
        {
            get
            {
                return GetValueOrDefault(KEY_ORIENTATION, DEFAULT_ORIENTATION);
            }
            set
            {
                if (AddOrUpdateValue(KEY_ORIENTATION, value))
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Falls back to 2 when unset; the setter stores any int without a range check.
        /// </summary>
        public int MaxFrameSkips
        {
            get
            {
                return GetValueOrDefault(KEY_MAX_FRAME_SKIPS, DEFAULT_MAX_FRAME_SKIPS);
            }
            set
            {
                if(AddOrUpdateValue(KEY_MAX_FRAME_SKIPS, value))
                {
                    Save();
                }
            }
        }

        public bool SoundEnabled
        {
            get
            {
                return GetValueOrDefault(KEY_SOUND_ENABLED, DEFAULT_SOUND_ENABLED);
            }
            set
            {
                if (AddOrUpdateValue(KEY_SOUND_ENABLED, value))
                {
                    Save();
                }
            }
        }

        public bool CheatsEnabled
        {
            get
            {
                return GetValueOrDefault(KEY_CHEATS_ENABLED, DEFAULT_CHEATS_ENABLED);
            }
            set
            {
                if (AddOrUpdateValue(KEY_CHEATS_ENABLED, value))
                {
                    Save();
                }
            }
        }

        public bool VibrateOnKeyPress
        {
            get
            {
                return GetValueOrDefault(KEY_VIBRATE_ON_KEYPRESS, DEFAULT_VIBRATE_ON_KEYPRESS);
            }
            set
            {
                if(AddOrUpdateValue(KEY_VIBRATE_ON_KEYPRESS, value))
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Falls back to 0 when unset; the value is stored as given, with no range check.
        /// </summary>
        public int KeypadTransparency
        {
            get
            {
                return GetValueOrDefault(KEY_KEYPAD_TRANSPARENCY, DEFAULT_KEYPAD_TRANSPARENCY);
            }
            set
            {
                if (AddOrUpdateValue(KEY_KEYPAD_TRANSPARENCY, value))
                {
                    Save();
                }
            }
        }

        public string AssignCameraButtonTo
        {
            get
            {
                return GetValueOrDefault(KEY_ASSIGN_CAMERA_BUTTON_TO, DEFAULT_ASSIGN_CAMERA_BUTTON_TO);
            }
            set
            {
                if (AddOrUpdateValue(KEY_ASSIGN_CAMERA_BUTTON_TO, value))
                {
                    Save();
                }
            }
        }

        public bool UseMogaController
        {
            get
            {
                return GetValueOrDefault(KEY_USE_MOGA_CONTROLLER, DEFAULT_USE_MOGA_CONTROLLER);
            }
            set
            {
                if (AddOrUpdateValue(KEY_USE_MOGA_CONTROLLER, value))
                {
                    Save();
                }
            }
        }

        public bool HideKeypadWhileMogaConnected
        {
            get
            {
                return GetValueOrDefault(KEY_HIDE_KEYPAD_WHILE_MOGA_CONNECTED, DEFAULT_HIDE_KEYPAD_WHILE_MOGA_CONNECTED);
            }
            set
            {
                if (AddOrUpdateValue(KEY_HIDE_KEYPAD_WHILE_MOGA_CONNECTED, value))
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Falls back to 4 when unset; it is read back as float, so the stored value must also be a
        /// float.
        /// </summary>
        public float FastForwardSpeed
        {
            get
            {
                return GetValueOrDefault(KEY_FASTFORWARD_SPEED, DEFAULT_FASTFORWARD_SPEED);
            }
            set
            {
                if (AddOrUpdateValue(KEY_FASTFORWARD_SPEED, value))
                {
                    Save();
                }
            }
        }

        public bool ConfirmOnQuitGame
        {
            get
            {
                return GetValueOrDefault(KEY_CONFIRM_ON_QUIT_GAME, DEFAULT_CONFIRM_ON_QUIT_GAME);
            }
            set
            {
                if (AddOrUpdateValue(KEY_CONFIRM_ON_QUIT_GAME, value))
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Like the properties above, it returns its default until first set, and a repeated
        /// assignment of the same value neither raises SettingChanged nor saves.
        /// </summary>
        public bool AutoSaveAndLoad
        {
            get
            {
                return GetValueOrDefault(KEY_AUTO_SAVE_AND_LOAD, DEFAULT_AUTO_SAVE_AND_LOAD);
            }
            set
            {
                if (AddOrUpdateValue(KEY_AUTO_SAVE_AND_LOAD, value))
                {
                    Save();
                }
            }
        }
    }
}
