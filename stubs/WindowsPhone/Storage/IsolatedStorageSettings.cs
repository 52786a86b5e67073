// Stand-in of System.IO.IsolatedStorage.IsolatedStorageSettings: the app's typed settings, kept in a file of its local folder.
using System.Collections.Generic;
using System.Globalization;
using PhoneStandIn;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        // One line per setting: key, type and value, separated by tabs, key and value escaped.
        private const string FileName = "__ApplicationSettings";

        private static readonly IsolatedStorageSettings applicationSettings = new IsolatedStorageSettings();

        private readonly object gate = new object();
        private Dictionary<string, object> values;

        private IsolatedStorageSettings()
        {
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get { return applicationSettings; }
        }

        public object this[string key]
        {
            get
            {
                lock (gate)
                {
                    return Values[key];
                }
            }
            set
            {
                lock (gate)
                {
                    Values[key] = value;
                }
            }
        }

        public bool Contains(string key)
        {
            lock (gate)
            {
                return Values.ContainsKey(key);
            }
        }

        public void Add(string key, object value)
        {
            lock (gate)
            {
                Values.Add(key, value);
            }
        }

        /// <summary>Writes every setting to the file in the current local folder.</summary>
        public void Save()
        {
            lock (gate)
            {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, object> pair in Values)
                {
                    lines.Add(Escape(pair.Key) + "\t" + TypeName(pair.Value) + "\t" + Escape(Format(pair.Value)));
                }
                File.WriteAllLines(SettingsPath(), lines);
            }
        }

        /// <summary>Drops the settings held and reads them again from the current local folder (the app starts anew).</summary>
        internal void Reload()
        {
            lock (gate)
            {
                values = null;
                values = Read();
            }
        }

        private Dictionary<string, object> Values
        {
            get
            {
                if (values == null)
                {
                    values = Read();
                }
                return values;
            }
        }

        private static string SettingsPath()
        {
            return Path.Combine(PhoneFolders.LocalFolder, FileName);
        }

        private static Dictionary<string, object> Read()
        {
            Dictionary<string, object> read = new Dictionary<string, object>();
            string path = SettingsPath();
            if (!File.Exists(path))
            {
                return read;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split('\t');
                if (parts.Length == 3)
                {
                    read[Uri.UnescapeDataString(parts[0])] = Parse(parts[1], Uri.UnescapeDataString(parts[2]));
                }
            }
            return read;
        }

        private static string Escape(string text)
        {
            return Uri.EscapeDataString(text);
        }

        private static string TypeName(object value)
        {
            if (value == null)
            {
                return "Null";
            }
            // This stub can save only bool, int, float, string and null values, and any other type
            // makes Save throw NotSupportedException; the phone's settings store any type its data
            // contract serializer can write.
            if (value is bool || value is int || value is float || value is string)
            {
                return value.GetType().Name;
            }
            throw new NotSupportedException("The settings stand-in keeps bool, int, float and string values, not " + value.GetType().FullName);
        }

        private static string Format(object value)
        {
            if (value == null)
            {
                return "";
            }
            if (value is float)
            {
                return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object Parse(string type, string text)
        {
            switch (type)
            {
                case "Boolean":
                    return bool.Parse(text);
                case "Int32":
                    return int.Parse(text, CultureInfo.InvariantCulture);
                case "Single":
                    return float.Parse(text, CultureInfo.InvariantCulture);
                case "String":
                    return text;
                default:
                    return null;
            }
        }
    }
}
