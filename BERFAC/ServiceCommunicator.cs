/*
 * Turns the front end's commands into XML requests for the hotspot service on the loopback
 * address, and turns its XML answers back into settings and priority sets. Each public method
 * builds one element and hands it to Send. Send opens a fresh TCP connection, writes the element's
 * text as a length-prefixed string and parses the one string it reads back. Commands report
 * success through Result, while queries fall back to empty objects. No state is kept between
 * calls, so they can come in any order, but each one needs the service to be listening.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Xml.Linq;
using GarralorWiFiHost;

namespace BERFAC
{
    /// <summary>
    /// Sends the front end's commands to the hotspot service. One request is written per
    /// connection, and the service's answer is read back.
    /// </summary>
    public static class ServiceCommunicator
    {
        // The service listens on this port of this machine.
        private const int Port = 48213;

        /// <summary>
        /// Sends only what is needed to bring the hotspot up. The key goes as WiFiKey, the same
        /// element name that SetSettings uses.
        /// </summary>
        public static bool Start(GarralorWiFiHotspotSettings settings)
        {
            XElement values = new XElement("settings",
                new XElement("WiFiKey", settings.Key),
                new XElement("SSID", settings.SSID),
                new XElement("MaxPeers", settings.MaxPeers),
                new XElement("AllowInternetAccess", settings.AllowInternetAccess),
                new XElement("UsePriorities", settings.UsePriorities));

            // Without a real device the service uses its saved choice.
            if (settings.ConnectedDevice != null && settings.ConnectedDevice.Guid != Guid.Empty)
            {
                values.Add(ToElement("ConnectedDevice", settings.ConnectedDevice));
            }

            // Returns false both when the service answers anything but true and when it can't be
            // reached.
            return Result(Send(new XElement("start", values)));
        }

        public static bool Stop()
        {
            return Result(Send(new XElement("stop")));
        }

        public static bool GenerateKeyNow()
        {
            // The element carries no key, and only a bool comes back, so a caller reads the new
            // key with GetSettings.
            return Result(Send(new XElement("setpassword")));
        }

        /// <summary>
        /// The service's settings and state, or empty settings when it can't be reached.
        /// </summary>
        public static GarralorWiFiHotspotSettings GetSettings()
        {
            // Returned unchanged when Send fails or the root is not <settings>. Every field then
            // has its default: null strings and devices, false flags and zero numbers.
            GarralorWiFiHotspotSettings settings = new GarralorWiFiHotspotSettings();
            XElement root = Send(new XElement("getsettings"));
            if (root == null || root.Name != "settings")
            {
                return settings;
            }

            // The explicit bool and int casts throw when a child element is missing or its text
            // doesn't parse, and only the string casts give null. An answer that lacks any of
            // these children therefore makes this method throw rather than return defaults.
            settings.DebugMode = (bool)root.Element("DebugMode");
            settings.SSID = (string)root.Element("SSID");
            settings.Key = (string)root.Element("Key");
            settings.MaxPeers = (int)root.Element("MaxPeers");
            settings.AllowInternetAccess = (bool)root.Element("AllowInternetAccess");
            settings.AutoStartHotspot = (bool)root.Element("AutoStartHotspot");
            settings.GenerateNewKeyHourly = (bool)root.Element("GenerateNewKeyHourly");
            settings.GenerateNewKeyDaily = (bool)root.Element("GenerateNewKeyDaily");
            settings.GenerateNewKeyWeekly = (bool)root.Element("GenerateNewKeyWeekly");
            settings.GenerateNewKeyMonthly = (bool)root.Element("GenerateNewKeyMonthly");
            settings.GenerateNewKeyOnStartup = (bool)root.Element("GenerateNewKeyOnStartup");
            // TimeSpan.Parse takes the text that TimeSpan.ToString writes in SetSettings, e.g.
            // "07:30:00" for half past seven.
            settings.DailyGenTime = TimeSpan.Parse(root.Element("DailyGenTime").Value);
            // Enum.Parse takes the day's name, such as "Monday", as DayOfWeek.ToString writes it.
            settings.WeeklyGenDay = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), root.Element("WeeklyGenDay").Value);
            settings.WeeklyGenTime = TimeSpan.Parse(root.Element("WeeklyGenTime").Value);
            settings.Is3GMode = (bool)root.Element("Is3GMode");
            // Convert.ToDateTime reads the text with the current culture.
            settings.KeyLastGenerated = Convert.ToDateTime(root.Element("KeyLastGenerated").Value);
            settings.OnlyWithInternetAccess = (bool)root.Element("OnlyWithInternetAccess");
            settings.AutoConfigMode = (bool)root.Element("AutoConfigMode");
            settings.UsePriorities = (bool)root.Element("UsePriorities");
            settings.ConnectedDevice = ToConnection(root.Element("ConnectedDevice"));
            // The service's HostedDevice element lands in HostingDevice.
            settings.HostingDevice = ToConnection(root.Element("HostedDevice"));
            settings.AdminPin = (string)root.Element("AdminPin");
            settings.GuestAccess = (bool)root.Element("GuestAccess");
            settings.DisplayKey = (bool)root.Element("DisplayKey");
            settings.IsStarted = (bool)root.Element("IsStarted");
            // The SharableConnection children become the array in document order. An empty list
            // gives an empty array, while a missing <SharableConnections> element throws.
            settings.SharableConnections = root.Element("SharableConnections").Elements("SharableConnection").Select(ToConnection).ToArray();
            return settings;
        }

        /// <summary>
        /// Saves the settings in the service. Both devices are always sent, with an empty Guid
        /// where the settings hold none.
        /// </summary>
        public static bool SetSettings(GarralorWiFiHotspotSettings settings)
        {
            // Built on each call and used only in place of a null device, so that ToElement never
            // gets null.
            SharableConnection none = new SharableConnection() { DeviceName = "None", Guid = Guid.Empty, Name = "None" };
            // The times and the date go as ToString text so that GetSettings can parse them back.
            return Result(Send(new XElement("settings",
                new XElement("DebugMode", settings.DebugMode),
                new XElement("SSID", settings.SSID),
                new XElement("WiFiKey", settings.Key),
                new XElement("MaxPeers", settings.MaxPeers),
                new XElement("AllowInternetAccess", settings.AllowInternetAccess),
                new XElement("AutoStartHotspot", settings.AutoStartHotspot),
                new XElement("GenerateNewKeyHourly", settings.GenerateNewKeyHourly),
                new XElement("GenerateNewKeyDaily", settings.GenerateNewKeyDaily),
                new XElement("GenerateNewKeyWeekly", settings.GenerateNewKeyWeekly),
                new XElement("GenerateNewKeyMonthly", settings.GenerateNewKeyMonthly),
                new XElement("GenerateNewKeyOnStartup", settings.GenerateNewKeyOnStartup),
                new XElement("DailyGenTime", settings.DailyGenTime.ToString()),
                new XElement("WeeklyGenDay", settings.WeeklyGenDay.ToString()),
                new XElement("WeeklyGenTime", settings.WeeklyGenTime.ToString()),
                new XElement("Is3GMode", settings.Is3GMode),
                new XElement("KeyLastGenerated", settings.KeyLastGenerated.ToString()),
                new XElement("OnlyWithInternetAccess", settings.OnlyWithInternetAccess),
                new XElement("AutoConfigMode", settings.AutoConfigMode),
                new XElement("UsePriorities", settings.UsePriorities),
                ToElement("ConnectedDevice", settings.ConnectedDevice ?? none),
                ToElement("HostedDevice", settings.HostingDevice ?? none),
                new XElement("AdminPin", settings.AdminPin),
                new XElement("GuestAccess", settings.GuestAccess),
                new XElement("DisplayKey", settings.DisplayKey))));
        }

        /// <summary>
        /// The service's connection priorities, or an empty set when it can't be reached.
        /// </summary>
        public static SortedPriorityConnectionSet GetPriorities()
        {
            // The comparator orders by Priority, then by Guid. Two connections that share a
            // priority stay distinct while their Guids differ, but an item with the same priority
            // and Guid as a held one is not added.
            SortedPriorityConnectionSet priorities = new SortedPriorityConnectionSet(new PriorityConnectionComparator());
            XElement root = Send(new XElement("getpriorities"));
            if (root != null && root.Name == "priorities")
            {
                foreach (XElement node in root.Elements("Connection"))
                {
                    // Priority and Exclude come from cast child elements, so a missing one throws
                    // out of this method.
                    PriorityConnection connection = new PriorityConnection(ToConnection(node), (int)node.Element("Priority"));
                    connection.Exclude = (bool)node.Element("Exclude");
                    priorities.Add(connection);
                }
            }

            return priorities;
        }

        public static bool SetPriorities(SortedPriorityConnectionSet priorities)
        {
            XElement root = new XElement("setpriorities");
            // The set is walked in its order, so connections go out sorted by priority, then by
            // Guid. The numbers are sent as held, and ResolvePriorities beforehand renumbers them
            // 1..n.
            foreach (PriorityConnection connection in priorities)
            {
                root.Add(new XElement("Connection",
                    new XElement("DeviceName", connection.DeviceName),
                    new XElement("Guid", connection.Guid),
                    new XElement("Name", connection.Name),
                    new XElement("Priority", connection.Priority),
                    new XElement("Exclude", connection.Exclude)));
            }

            return Result(Send(root));
        }

        /// <summary>
        /// Dereferences connection, which is why SetSettings passes the "None" connection instead
        /// of a null device.
        /// </summary>
        private static XElement ToElement(string name, SharableConnection connection)
        {
            return new XElement(name,
                new XElement("DeviceName", connection.DeviceName),
                new XElement("Guid", connection.Guid),
                new XElement("Name", connection.Name));
        }

        /// <summary>
        /// Throws when the Guid element is missing or its text isn't a GUID. DeviceName and Name
        /// become null when missing.
        /// </summary>
        private static SharableConnection ToConnection(XElement element)
        {
            return new SharableConnection()
            {
                DeviceName = (string)element.Element("DeviceName"),
                Guid = new Guid(element.Element("Guid").Value),
                Name = (string)element.Element("Name")
            };
        }

        /// <summary>
        /// The name comparison is case-sensitive, and Value joins all descendant text, so only an
        /// exact &lt;result&gt;true&lt;/result&gt; counts.
        /// </summary>
        private static bool Result(XElement answer)
        {
            return answer != null && answer.Name == "result" && answer.Value == "true";
        }

        /// <summary>
        /// The service's answer, or null when it can't be reached.
        /// </summary>
        private static XElement Send(XElement request)
        {
            try
            {
                // One connection per request. The using blocks close it once the single answer has
                // been read.
                using (TcpClient client = new TcpClient("127.0.0.1", Port))
                using (NetworkStream stream = client.GetStream())
                {
                    // BinaryWriter.Write(string) puts a length before the UTF-8 text, and
                    // BinaryReader.ReadString expects the same, which matches
                    // HotspotService.Listen.
                    new BinaryWriter(stream).Write(request.ToString());
                    return XElement.Parse(new BinaryReader(stream).ReadString());
                }
            }
            catch (Exception)
            {
                // Any failure becomes null, whether a refused connection, a dropped stream or
                // malformed XML. Result turns that null into false, and the getters turn it into
                // empty objects.
                return null;
            }
        }
    }
}
