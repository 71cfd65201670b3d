// Stand-in for the Plugin.Settings package (not served): the phone's preferences, kept as
// "key=value" lines in a file in the personal folder, so values survive a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        string GetValueOrDefault(string key, string defaultValue);
        int GetValueOrDefault(string key, int defaultValue);
        bool AddOrUpdateValue(string key, string value);
        bool AddOrUpdateValue(string key, int value);
    }
}

namespace Plugin.Settings
{
    using Plugin.Settings.Abstractions;

    public static class CrossSettings
    {
        public static ISettings Current { get; } = new FileSettings();
    }

    class FileSettings : ISettings
    {
        static readonly object locker = new object();

        static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "preferences.txt");

        static Dictionary<string, string> read()
        {
            if (!File.Exists(FilePath))
                return new Dictionary<string, string>();
            return File.ReadAllLines(FilePath)
                .Where(l => l.Contains("="))
                .GroupBy(l => l.Substring(0, l.IndexOf('=')))
                .ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.Last().Substring(g.Key.Length + 1)));
        }

        public string GetValueOrDefault(string key, string defaultValue)
        {
            lock (locker)
                return read().TryGetValue(key, out string value) ? value : defaultValue;
        }

        public int GetValueOrDefault(string key, int defaultValue)
        {
            string value = GetValueOrDefault(key, (string)null);
            return int.TryParse(value, out int number) ? number : defaultValue;
        }

        public bool AddOrUpdateValue(string key, string value)
        {
            lock (locker)
            {
                var values = read();
                values[key] = value ?? "";
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, values.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
                return true;
            }
        }

        public bool AddOrUpdateValue(string key, int value)
        {
            return AddOrUpdateValue(key, value.ToString());
        }
    }
}
