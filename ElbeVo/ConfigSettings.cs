/*
 * Keeps the service's settings in one shared instance. GetInstance creates it on the first call
 * and fills it from Settings.ini in the running assembly's folder, reading each value from the
 * [settings] section through IniFile. Later calls return the same object. Changes made to it, such
 * as HotspotService setting a new WiFiKey, are seen by every holder, but this code does not write
 * them back to the file.
 */
namespace ElbeVo
{
    using System;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// The service's settings, loaded once from Settings.ini next to the service.
    /// </summary>
    class ConfigSettings
    {
        /// <summary>
        /// Null until the first GetInstance call.
        /// </summary>
        private static ConfigSettings instance;

        public bool DebugMode;
        public string SSID;
        public string WiFiKey;
        public int MaxPeers;
        public string AdminPin;
        public bool AllowInternetAccess;
        public bool AutoStartHotspot;
        public bool GenerateNewKeyHourly;
        public bool GenerateNewKeyDaily;
        public bool GenerateNewKeyWeekly;
        public bool GenerateNewKeyMonthly;
        public bool GenerateNewKeyOnStartup;
        public TimeSpan DailyGenTime;
        public DayOfWeek WeeklyGenDay;
        public TimeSpan WeeklyGenTime;
        public DateTime KeyLastGenerated;
        public Guid ConnectedDevice;
        public Guid HostedDevice;
        public bool GuestAccess;
        public bool DisplayKey;
        public bool Is3GMode;
        public bool OnlyWithInternetAccess;
        public bool AutoConfigMode;
        public bool UsePriorities;

        /// <summary>
        /// Retrieve the settings, loading them on the first call.
        /// </summary>
        public static ConfigSettings GetInstance()
        {
            if (instance == null)
            {
                instance = new ConfigSettings();
                // Assembly.Location is the full path of the service binary, so the file is found
                // beside it whatever the working directory is.
                instance.Load(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Settings.ini"));
            }

            return instance;
        }

        // A key that is missing or can't be read keeps its default.
        private void Load(string location)
        {
            IniFile file = new IniFile(location);
            // IniReadValue gives an empty string when the file, section or key is missing, and
            // each TryParse below rejects an empty string.
            Func<string, string> read = key => file.IniReadValue("settings", key);

            // A missing string value becomes an empty string, not null.
            AdminPin = read("AdminPin");
            SSID = read("SSID");
            WiFiKey = read("WiFiKey");
            // A failed TryParse writes the type's default into the field: false, 0, TimeSpan.Zero,
            // Sunday (DayOfWeek value 0), DateTime.MinValue or Guid.Empty.
            bool.TryParse(read("DebugMode"), out DebugMode);
            bool.TryParse(read("AllowInternetAccess"), out AllowInternetAccess);
            bool.TryParse(read("AutoStartHotspot"), out AutoStartHotspot);
            bool.TryParse(read("GenerateNewKeyHourly"), out GenerateNewKeyHourly);
            bool.TryParse(read("GenerateNewKeyDaily"), out GenerateNewKeyDaily);
            bool.TryParse(read("GenerateNewKeyWeekly"), out GenerateNewKeyWeekly);
            bool.TryParse(read("GenerateNewKeyMonthly"), out GenerateNewKeyMonthly);
            bool.TryParse(read("GenerateNewKeyOnStartup"), out GenerateNewKeyOnStartup);
            bool.TryParse(read("GuestAccess"), out GuestAccess);
            bool.TryParse(read("DisplayKey"), out DisplayKey);
            bool.TryParse(read("Is3GMode"), out Is3GMode);
            bool.TryParse(read("OnlyWithInternetAcess"), out OnlyWithInternetAccess);
            bool.TryParse(read("AutoConfigMode"), out AutoConfigMode);
            bool.TryParse(read("UsePriorities"), out UsePriorities);
            int.TryParse(read("MaxPeers"), out MaxPeers);
            TimeSpan.TryParse(read("DailyGenTime"), out DailyGenTime);
            // Enum.TryParse takes a case-sensitive day name such as "Friday", or a number, so "5"
            // also gives Friday.
            Enum.TryParse(read("WeeklyGenDay"), out WeeklyGenDay);
            TimeSpan.TryParse(read("WeeklyGenTime"), out WeeklyGenTime);
            DateTime.TryParse(read("KeyLastGenerated"), out KeyLastGenerated);
            Guid.TryParse(read("ConnectedDevice"), out ConnectedDevice);
            Guid.TryParse(read("HostedDevice"), out HostedDevice);
        }
    }
}
