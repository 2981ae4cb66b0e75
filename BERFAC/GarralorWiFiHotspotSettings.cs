/*
 * Holds the hotspot's settings and state as one plain object. ServiceCommunicator.GetSettings
 * fills it from the service's XML answer, and SetSettings and Start send parts of it back.
 */
using System;
using GarralorWiFiHost;

namespace BERFAC
{
    /// <summary>
    /// The hotspot's settings and state, as the front ends show and change them.
    /// </summary>
    public class GarralorWiFiHotspotSettings
    {
        public string SSID { get; set; }
        public string Key { get; set; }
        public int MaxPeers { get; set; }
        public bool DebugMode { get; set; }
        public string AdminPin { get; set; }
        public bool GenerateNewKeyHourly { get; set; }
        public bool GenerateNewKeyDaily { get; set; }
        public bool GenerateNewKeyWeekly { get; set; }
        public bool GenerateNewKeyMonthly { get; set; }
        public bool GenerateNewKeyOnStartup { get; set; }
        /// <summary>
        /// The two times and WeeklyGenDay go to the service as their ToString text, and come back
        /// through TimeSpan.Parse and Enum.Parse.
        /// </summary>
        public TimeSpan DailyGenTime { get; set; }
        public DayOfWeek WeeklyGenDay { get; set; }
        public TimeSpan WeeklyGenTime { get; set; }
        public DateTime KeyLastGenerated { get; set; }
        /// <summary>
        /// Either device may be null. SetSettings then sends a "None" connection with an empty
        /// Guid, and Start leaves ConnectedDevice out.
        /// </summary>
        public SharableConnection ConnectedDevice { get; set; }
        public SharableConnection HostingDevice { get; set; }
        public SharableConnection[] SharableConnections { get; set; }
        /// <summary>
        /// IsStarted and SharableConnections are only read from the service, because SetSettings
        /// does not send them.
        /// </summary>
        public bool IsStarted { get; set; }
        public bool UsePriorities { get; set; }
        public bool AllowInternetAccess { get; set; }
        public bool OnlyWithInternetAccess { get; set; }
        public bool AutoStartHotspot { get; set; }
        public bool GuestAccess { get; set; }
        public bool DisplayKey { get; set; }
        public bool Is3GMode { get; set; }
        public bool AutoConfigMode { get; set; }
    }
}
