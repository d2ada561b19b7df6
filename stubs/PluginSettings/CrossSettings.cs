// Stand-in for Xam.Plugins.Settings (namespaces Plugin.Settings and Plugin.Settings.Abstractions), which is
// not served here. Only the members the connector calls. Values really persist: one "key<TAB>value" line
// each in Plugin.Settings/settings.txt under the user's application-data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    /// <summary>Typed preferences that survive restarts.</summary>
    public interface ISettings
    {
        string GetValueOrDefault(string key, string defaultValue);
        int GetValueOrDefault(string key, int defaultValue);
        bool GetValueOrDefault(string key, bool defaultValue);
        bool AddOrUpdateValue(string key, string value);
        bool AddOrUpdateValue(string key, int value);
        bool AddOrUpdateValue(string key, bool value);
    }
}

namespace Plugin.Settings
{
    /// <summary>The settings of this user.</summary>
    public static class CrossSettings
    {
        private static readonly Lazy<ISettings> current = new Lazy<ISettings>(() => new FileSettings(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Plugin.Settings", "settings.txt")));

        public static ISettings Current => current.Value;
    }

    internal class FileSettings : ISettings
    {
        private readonly string file;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public FileSettings(string file)
        {
            this.file = file;
            if (File.Exists(file))
                foreach (var line in File.ReadAllLines(file).Where(l => l.Contains('\t')))
                    values[line.Substring(0, line.IndexOf('\t'))] = line.Substring(line.IndexOf('\t') + 1);
        }

        public string GetValueOrDefault(string key, string defaultValue) => Get(key, out var text) ? text : defaultValue;

        public int GetValueOrDefault(string key, int defaultValue) =>
            Get(key, out var text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

        public bool GetValueOrDefault(string key, bool defaultValue) => Get(key, out var text) && bool.TryParse(text, out var value) ? value : defaultValue;

        public bool AddOrUpdateValue(string key, string value) => Set(key, value);

        public bool AddOrUpdateValue(string key, int value) => Set(key, value.ToString(CultureInfo.InvariantCulture));

        public bool AddOrUpdateValue(string key, bool value) => Set(key, value.ToString());

        private bool Get(string key, out string text)
        {
            lock (values)
                return values.TryGetValue(key, out text) && text != null;
        }

        private bool Set(string key, string value)
        {
            lock (values)
            {
                string old;
                if (values.TryGetValue(key, out old) && old == value)
                    return false;
                values[key] = value;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    // Line breaks in a value are written as spaces, so a multi-line string reads
                    // back changed after a restart, while the running process still returns it
                    // unchanged. The real plugin keeps the string as stored.
                    File.WriteAllLines(file, values.Where(v => v.Value != null).Select(v => v.Key + "\t" + v.Value.Replace("\n", " ")));
                }
                catch (IOException)
                {
                    // The value stays in memory when the file can't be written.
                }
                return true;
            }
        }
    }
}
