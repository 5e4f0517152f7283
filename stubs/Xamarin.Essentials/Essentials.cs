// Stand-in for Xamarin.Essentials' SecureStorage, Preferences and Vibration: the phone's
// secure storage and settings. The served package throws off a phone, so this keeps the values
// in a JSON file under the folder named by ESSENTIALS_DATA (default: a folder under local
// application data). Only the members that this repository calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    internal static class DeviceStore
    {
        static readonly object Gate = new object();

        static string FilePath(string name)
        {
            var folder = Environment.GetEnvironmentVariable("ESSENTIALS_DATA");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Xamarin.Essentials");
            }
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name + ".json");
        }

        static Dictionary<string, string> Load(string name)
        {
            var path = FilePath(name);
            return File.Exists(path)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }

        internal static string Get(string name, string key)
        {
            lock (Gate)
            {
                return Load(name).TryGetValue(key, out var value) ? value : null;
            }
        }

        internal static void Change(string name, Action<Dictionary<string, string>> change)
        {
            lock (Gate)
            {
                var values = Load(name);
                change(values);
                File.WriteAllText(FilePath(name), JsonConvert.SerializeObject(values));
            }
        }
    }

    public static class SecureStorage
    {
        const string Store = "securestorage";

        /// <summary>
        /// Values land in a plain JSON file under the data folder, with no encryption, whereas
        /// Xamarin.Essentials keeps SecureStorage in the platform's keychain or keystore.
        /// </summary>
        public static Task<string> GetAsync(string key) => Task.FromResult(DeviceStore.Get(Store, key));

        public static Task SetAsync(string key, string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            DeviceStore.Change(Store, values => values[key] = value);
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            var removed = false;
            DeviceStore.Change(Store, values => removed = values.Remove(key));
            return removed;
        }

        public static void RemoveAll() => DeviceStore.Change(Store, values => values.Clear());
    }

    public static class Preferences
    {
        const string Store = "preferences";

        static T Get<T>(string key, T defaultValue)
        {
            var text = DeviceStore.Get(Store, key);
            return text == null ? defaultValue : JsonConvert.DeserializeObject<T>(text);
        }

        static void Set<T>(string key, T value) => DeviceStore.Change(Store, values => values[key] = JsonConvert.SerializeObject(value));

        public static bool Get(string key, bool defaultValue) => Get<bool>(key, defaultValue);
        public static string Get(string key, string defaultValue) => Get<string>(key, defaultValue);
        public static int Get(string key, int defaultValue) => Get<int>(key, defaultValue);
        public static void Set(string key, bool value) => Set<bool>(key, value);
        public static void Set(string key, string value) => Set<string>(key, value);
        public static void Set(string key, int value) => Set<int>(key, value);
    }

    public static class Vibration
    {
        /// <summary>The last vibration asked for, for the phone host to show.</summary>
        public static TimeSpan? LastVibration { get; private set; }

        /// <summary>
        /// Only the duration is recorded here; the Xamarin.Essentials call makes the device
        /// vibrate.
        /// </summary>
        public static void Vibrate(TimeSpan duration) => LastVibration = duration;
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message) : base(message)
        {
        }
    }
}
