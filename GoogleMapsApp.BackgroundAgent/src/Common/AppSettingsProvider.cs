using System.IO.IsolatedStorage;

namespace GoogleMapsApp.Common
{
    /// <summary>
    /// The application's settings, shared by the maps app and its background agent.
    /// </summary>
    public static class AppSettingsProvider
    {
        public static T Get<T>(string key, T defaultValue)
        {
            T value;
            return IsolatedStorageSettings.ApplicationSettings.TryGetValue(key, out value) ? value : defaultValue;
        }

        public static void Set<T>(string key, T value)
        {
            IsolatedStorageSettings.ApplicationSettings[key] = value;
        }

        public static void Save()
        {
            IsolatedStorageSettings.ApplicationSettings.Save();
        }
    }
}
