namespace ElbeVo
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Security.Cryptography;
    using System.ServiceProcess;
    using System.Threading;
    using System.Xml.Linq;
    using System.Reflection;
    using GarralorWiFiHost;

    /// <summary>
    /// Controller class.
    /// Functions: 
    /// - Setting creation for the Wi-Fi Host
    /// - Parsing method calls from the program.
    /// - Auto Key generation.
    /// </summary>
    class BackendController
    {
        private static BackendController controller;
        private IGarralorWiFiHost IcsHost;
        private EventLog log;
        private Thread keygeneration;
        private Thread ICSChecker;
        private readonly string readable = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        /// <summary>
        /// Set when the internet checker stops the hotspot because its upstream lost internet,
        /// which lets the checker restart it once internet returns. Stop clears it, so a stop the
        /// user asked for is not undone by the checker.
        /// </summary>
        private bool stopByIAD;
        private int delay;

        /// <summary>
        /// Initializes the backend with the Event Log.
        /// </summary>
        /// <param name="log">The eventlog to put Backend logging in.</param>
        private BackendController(EventLog log)
        {
            IcsHost = new GarralorWiFiHost();

            this.log = log;
            // The thread is created but not started here. A Thread can be started only once, which
            // is why StopAutoGeneratingKeys nulls it and StartAutoGeneratingKeys makes a new one.
            this.keygeneration = new Thread(CheckPassword);
        }

        /// <summary>
        /// Initialize the singleton.
        /// </summary>
        /// <param name="log">The Eventlog</param>
        /// <returns>The Backend Controller.</returns>
        public static BackendController Initialize(EventLog log)
        {
            // This is not locked. Only the first call's log is kept, and later calls return the
            // existing instance unchanged.
            if (controller == null)
            {
                controller = new BackendController(log);
            }

            return controller;
        }

        /// <summary>
        /// Retrieve the Backend instance.
        /// </summary>
        /// <returns>The BackendController if it has been initialized. Null if not.</returns>
        public static BackendController GetInstance()
        {
            // Returns null until Initialize has run.
            return controller;
        }

        /// <summary>
        /// Parse the XDocument instruction.
        /// </summary>
        /// <param name="data">XDocument given as a string. </param>
        /// <returns>XDocument response in the form of a string.</returns>
        public string Parse(string data)
        {
            // Malformed XML throws from XDocument.Parse, and Parse does not catch it. The root
            // element's name, lower-cased and trimmed, selects the command.
            XDocument root = XDocument.Parse(data);
            XElement node = root.Root;
            string name = node.Name.ToString().ToLower().Trim();

            if (name == "start")
            {
                // Start receives the child settings element, not the root. If that child is
                // missing, the start reports false through its own catch.
                return Start(node.Element("settings"));
            }
            else if (name == "stop")
            {
                return Stop();
            }
            else if (name == "getsettings")
            {
                return GetSettings();
            }
            else if (name == "settings")
            {
                // Unlike start, the settings command carries its fields directly under the root
                // element.
                return SetSettings(node);
            }
            else if (name == "setpassword")
            {
                return SetPassword();
            }
            else if (name == "getpriorities")
            {
                return GetPriorities();
            }
            else if (name == "setpriorities")
            {
                return SetPriorities(node);
            }
            else
            {
                // Any other root name answers with a result of "unsupported".
                return ReturnUnsupported();
            }
        }

        /// <summary>
        /// Stop Auto generating Wi-Fi Key.
        /// </summary>
        public void StopAutoGeneratingKeys()
        {
            if (ConfigSettings.GetInstance().DebugMode)
            {
                log.WriteEntry("Stopping Auto Generation", EventLogEntryType.Information);
            }

            // Any exception from Abort is swallowed, so the field is always cleared and the next
            // start builds a new thread.
            if (this.keygeneration != null)
            {
                if (this.keygeneration.IsAlive)
                {
                    try
                    {
                        this.keygeneration.Abort();
                    }
                    catch
                    {
                    }
                }

                // Set the thread to null.
                this.keygeneration = null;
            }
        }

        /// <summary>
        /// Start Auto generating Wi-Fi Key
        /// </summary>
        public void StartAutoGeneratingKeys()
        {
            if (ConfigSettings.GetInstance().DebugMode)
            {
                log.WriteEntry("Starting Auto Generation", EventLogEntryType.Information);
            }

            // Calling this while the current thread is already running makes Start throw
            // ThreadStateException.
            if (this.keygeneration == null)
            {
                this.keygeneration = new Thread(CheckPassword);
            }

            this.keygeneration.Start();
        }

        /// <summary>
        /// Start the Hotspot. Mirror of Button Start Press.
        /// </summary>
        public void AutoStartService()
        {
            ConfigSettings Settings = ConfigSettings.GetInstance();

            if (Settings.DebugMode)
            {
                log.WriteEntry("Trying to Auto-Start Hotspot", EventLogEntryType.Information);
            }

            // Any schedule flag turns on the generation thread. The on-startup flag is not
            // considered here.
            if (Settings.GenerateNewKeyHourly || Settings.GenerateNewKeyDaily || Settings.GenerateNewKeyMonthly || Settings.GenerateNewKeyWeekly || Settings.GenerateNewKeyMonthly)
            {
                StartAutoGeneratingKeys();
            }

            try
            {
                // Check if the necessary Configuration has elements.
                if (!string.IsNullOrEmpty(Settings.WiFiKey) &&
                    !string.IsNullOrEmpty(Settings.SSID) &&
                    Settings.MaxPeers != 0)
                {
                    // If Internet Sharing is allowed.
                    if (Settings.AllowInternetAccess)
                    {
                        SharableConnection connection = null;

                        // If the connection stored is not a null guid.
                        if (Settings.ConnectedDevice != Guid.Empty)
                        {
                            // If the stored device is no longer sharable, this yields null and
                            // Start is called with no shared connection.
                            connection = IcsHost.GetSharableConnections().Where(conn => conn.Guid == Settings.ConnectedDevice).FirstOrDefault();
                        }
                        else
                        {
                            // Store the first connection.
                            connection = IcsHost.GetSharableConnections().FirstOrDefault();
                        }

                        SharableConnection host = null;
                        // If a hosted connection is given, use it instead.
                        if (Settings.HostedDevice != Guid.Empty)
                        {
                            // Only whether HostedDevice is set matters. The adapter itself comes
                            // from GetHostableConnection, and host stays null when HostedDevice is
                            // empty.
                            host = IcsHost.GetHostableConnection();
                        }

                        // Set all settings in the Wi-Fi host.
                        IcsHost.SetConnectionSettings(Settings.SSID, Settings.MaxPeers);
                        IcsHost.SetPassword(Settings.WiFiKey);

                        // Start the Hotspot. If successful. log it.
                        if (IcsHost.Start(connection, host))
                        {
                            // Debug.
                            if (Settings.DebugMode)
                            {
                                log.WriteEntry("Started Hotspot with an Internet Connection.", EventLogEntryType.Information);
                            }

                            // The internet checker starts only after a successful start with both
                            // internet flags on.
                            if(Settings.OnlyWithInternetAccess)
                            {
                                this.StartInternetConnectionChecking();
                            }
                        }
                        // Failed to start.
                        else
                        {
                            if (Settings.DebugMode)
                            {
                                log.WriteEntry("Failed to start the hotspot with an internet Connection.", EventLogEntryType.Error);
                            }
                        }
                    }
                    // Start the Hotspot as a Computer-To-Computer host.
                    else 
                    {
                        SharableConnection host = IcsHost.GetHostableConnection();
                        IcsHost.SetConnectionSettings(Settings.SSID, Settings.MaxPeers);
                        IcsHost.SetPassword(Settings.WiFiKey);

                        // If successfully started, log it.
                        if (IcsHost.Start(null, host))
                        {
                            // Debug
                            if (Settings.DebugMode)
                            {
                                log.WriteEntry("Started Hotspot without an Internet Connection.", EventLogEntryType.Information);
                            }
                        }
                        // Failed to start.
                        else
                        {
                            if (Settings.DebugMode)
                            {
                                log.WriteEntry("Failed to start the hotspot without an Internet connection.", EventLogEntryType.Information);
                            }
                        }
                    }
                }
                else
                {
                    // The hotspot needs a key, an SSID and a non-zero MaxPeers. Without them it
                    // stays off, with a log entry only in debug mode.
                    if (Settings.DebugMode)
                    {
                        log.WriteEntry("Failed to start the hotspot. Settings Retrieved had Null Attributes", EventLogEntryType.Information);
                    }
                }
            }
            catch (Exception ne)
            {
                // Exceptions are logged whatever the debug setting.
                log.WriteEntry("Failed to start the hotspot. " + ne.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Wait for a connectable device to connect.
        /// </summary>
        public void WaitForConnectableDevices()
        {
            // While there are not devices.
            do
            {
            }
            while (IcsHost.GetSharableConnections().Count() == 0);
        }

        /// <summary>
        /// Shutdown the service.
        /// </summary>
        public void ShutdownService()
        {
            if (ConfigSettings.GetInstance().DebugMode)
            {
                log.WriteEntry("Shutting down Backend", EventLogEntryType.Information);
            }

            // Stop runs first because it clears stopByIAD and stops the checker. The later checker
            // stop is then a no-op on a null reference.
            this.Stop();
            this.StopAutoGeneratingKeys();
            this.StopInternetConnectionChecking();
        }

        /// <summary>
        /// Set the key and the keyLastGenerated.
        /// </summary>
        /// <param name="key">The new key</param>
        private void SetKey(string key)
        {
            ConfigSettings Settings = ConfigSettings.GetInstance();

            // IF the password is set in the host.
            if (IcsHost.SetPassword(key))
            {
                lock (Settings)
                {
                    // Set the Key in the settings.
                    Settings.WiFiKey = key;

                    // Set the Current date.
                    Settings.KeyLastGenerated = DateTime.Now;

                    // Save the settings.
                    WriteSettings();
                }
            }
        }

        /// <summary>
        /// Main method to start the Network Sharing.
        /// </summary>
        /// <param name="root"> The XElement containing the main message. </param>
        private string Start(XElement root)
        {
            // Version 6.2 is Windows 8. Without a compatibility manifest, later Windows releases
            // also report 6.2 and take this path.
            if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 2)
            {
                return StartWin8(root);
            }
            else
            {
                return StartElse(root);
            }
        }

        /// <summary>
        /// Same flow as StartElse, except that the adapter is started before the hotspot is
        /// stopped.
        /// </summary>
        private string StartWin8(XElement root)
        {
            ConfigSettings Settings = ConfigSettings.GetInstance();

            if (Settings.DebugMode)
            {
                log.WriteEntry("Trying to start hotspot", EventLogEntryType.Information);
            }

            // A missing element throws NullReferenceException, and a value Convert cannot read
            // throws FormatException. Both reach the catch below and produce a false result.
            try
            {
                // Retrieve Settings.
                string key = root.Element("WiFiKey").Value;
                string ssid = root.Element("SSID").Value;
                int peers = Convert.ToInt32(root.Element("MaxPeers").Value);
                bool allowInternetAccess = Convert.ToBoolean(root.Element("AllowInternetAccess").Value);
                bool usePriorities = Convert.ToBoolean(root.Element("UsePriorities").Value);

                // StartAdapter runs before Stop. StartElse skips this call.
                IcsHost.StartAdapter();
                IcsHost.Stop();

                // Set the Connection settings.
                if (!IcsHost.SetConnectionSettings(ssid, peers))
                {
                    if (Settings.DebugMode)
                    {
                        log.WriteEntry("Failed to set connection Settings.\nSSID: " + ssid + "\nMax Peers: " + peers, EventLogEntryType.Information);
                    }

                    // Return an xml containing that the call was unsuccessfull.
                    XElement UnsuccessfullStart = new XElement("result", false);
                    return UnsuccessfullStart.ToString();
                }

                // Set the key.
                if (!IcsHost.SetPassword(key))
                {
                    if (Settings.DebugMode)
                    {
                        log.WriteEntry("Failed to set Key.", EventLogEntryType.Information);
                    }

                    // Return an xml containing that the call was unsuccessfull.
                    XElement UnsuccessfullStart = new XElement("result", false);
                    return UnsuccessfullStart.ToString();
                }

                // If Internet Sharing is happening.
                if (allowInternetAccess)
                {
                    // If priorities are wanted.
                    if (usePriorities)
                    {
                        // Get Priorities.
                        SortedPriorityConnectionSet priorities = GetDevicePriorities();

                        // Go through each priority to find the highest priority that has an internet connection.
                        foreach (PriorityConnection pc in priorities)
                        {
                            // Entries flagged Exclude are never chosen as the upstream, whatever
                            // their priority. The set is walked in its sorted order, so the first
                            // non-excluded entry with internet wins.
                            if (!pc.Exclude)
                            {
                                // Find the correct Network Interface.
                                NetworkInterface ni = null;
                                // Interface Ids are parsed as GUIDs. An Id that is not a GUID
                                // string throws, and the whole start reports false.
                                foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
                                {
                                    if (new Guid(iface.Id) == pc.Guid)
                                    {
                                        ni = iface;
                                        break;
                                    }
                                }

                                // If the Connection has an internet connection.
                                if (ni != null && this.InterfaceHasInternetConnection(ni))
                                {
                                    // This changes Settings in memory only. It reaches
                                    // Settings.ini only on a later WriteSettings.
                                    Settings.ConnectedDevice = pc.SharableConnection.Guid;
                                    break;
                                }
                            }
                        }

                        // If there is no internet in any connection. Start with Computer to computer.
                        if (Settings.ConnectedDevice == Guid.Empty)
                        {
                            // The loop never clears ConnectedDevice, so this branch runs only when
                            // nothing was stored before and no priority matched. It then starts
                            // without a shared connection.
                            if (IcsHost.Start(null, IcsHost.GetHostableConnection()))
                            {
                                if (Settings.DebugMode)
                                {
                                    log.WriteEntry("Started Hotspot with an Internet Connection.", EventLogEntryType.Information);
                                }

                                // Return an xml containing that the call was successfull.
                                XElement SuccessfullStart = new XElement("result", true);
                                return SuccessfullStart.ToString();
                            }
                            else
                            {
                                if (Settings.DebugMode)
                                {
                                    log.WriteEntry("Failed to start the hotspot with an internet Connection.", EventLogEntryType.Information);
                                }

                                // Return an xml containing that the call was unsuccessfull.
                                XElement UnsuccessfullStart = new XElement("result", false);
                                return UnsuccessfullStart.ToString();
                            }
                        }

                        // Set up and start the hotspot.
                        SharableConnection connection = null;

                        // If the connection stored is not a null guid.
                        connection = IcsHost.GetSharableConnections().Where(dev => dev.Guid == Settings.ConnectedDevice).FirstOrDefault();

                        // Get the hostable connection.
                        IcsHost.GetHostableConnection();

                        // Start the Hotspot. If successful. log it.
                        if (IcsHost.Start(connection, IcsHost.GetHostableConnection()))
                        {
                            // Debug.
                            if (Settings.DebugMode)
                            {
                                log.WriteEntry("Started Hotspot with an Internet Connection.", EventLogEntryType.Information);
                            }

                            // Return an xml containing that the call was successfull.
                            XElement SuccessfullStart = new XElement("result", true);
                            return SuccessfullStart.ToString();
                        }
                        // Failed to start.
                        else
                        {
                            if (Settings.DebugMode)
                            {
                                log.WriteEntry("Failed to start the hotspot with an internet Connection.", EventLogEntryType.Information);
                            }

                            // Return an xml containing that the call was unsuccessfull.
                            XElement UnsuccessfullStart = new XElement("result", false);
                            return UnsuccessfullStart.ToString();
                        }
                    }
                    // If specific interface is wanted.
                    else
                    {
                        SharableConnection connection = null;
                        // A ConnectedDevice element in the request takes precedence over the
                        // stored setting. Its Guid must parse, or the start reports false.
                        XElement deviceElement = root.Element("ConnectedDevice");

                        // If no priorities were given.
                        if (deviceElement == null)
                        {
                            // If the connection stored is not a null guid.
                            if (Settings.ConnectedDevice != Guid.Empty)
                            {
                                // FirstOrDefault yields null when the stored device is no longer
                                // sharable, which sends the code to the fallback below.
                                connection = IcsHost.GetSharableConnections().Where(dev => dev.Guid == Settings.ConnectedDevice).FirstOrDefault();
                            }
                            else
                            {
                                // Store the first connection.
                                connection = IcsHost.GetSharableConnections().FirstOrDefault();
                            }
                        }
                        // If a connection was given.
                        else if (deviceElement != null)
                        {
                            // Store the first connection.
                            connection = new SharableConnection()
                            {
                                DeviceName = deviceElement.Element("DeviceName").Value,
                                Guid = new Guid(deviceElement.Element("Guid").Value),
                                Name = deviceElement.Element("Name").Value,
                            };
                        }

                        // If there is no matching connection.
                        if (connection == null || connection.Guid == Guid.Empty)
                        {
                            // This falls back to the first sharable connection. It is still null
                            // when there are none at all.
                            connection = IcsHost.GetSharableConnections().FirstOrDefault();
                        }

                        // Retrieve the device on which we will host.
                        IcsHost.GetHostableConnection();

                        // A connection built from the request is a new object rather than one
                        // taken from the host's list, and it is passed to Start as is.
                        if (IcsHost.Start(connection, IcsHost.GetHostableConnection()))
                        {
                            // Debug.
                            if (Settings.DebugMode)
                            {
                                log.WriteEntry("Started Hotspot with an Internet Connection.", EventLogEntryType.Information);
                            }

                            // Return an xml containing that the call was successfull.
                            XElement SuccessfullStart = new XElement("result", true);
                            return SuccessfullStart.ToString();
                        }
                        // Failed to start.
                        else
                        {
                            if (Settings.DebugMode)
                            {
                                log.WriteEntry("Failed to start the hotspot with an internet Connection.", EventLogEntryType.Information);
                            }

                            // Return an xml containing that the call was unsuccessfull.
                            XElement UnsuccessfullStart = new XElement("result", false);
                            return UnsuccessfullStart.ToString();
                        }
                    }
                }
                // Start the Hotspot as a Computer-To-Computer host.
                else
                {
                    // The result of this call is discarded, and the call inside Start's arguments
                    // supplies the host.
                    IcsHost.GetHostableConnection();

                    // If successfully started, log it.
                    if (IcsHost.Start(null, IcsHost.GetHostableConnection()))
                    {
                        // Debug
                        if (Settings.DebugMode)
                        {
                            log.WriteEntry("Started Hotspot without an Internet Connection.", EventLogEntryType.Information);
                        }

                        // Return an xml containing that the call was successfull.
                        XElement SuccessfullStart = new XElement("result", true);
                        return SuccessfullStart.ToString();
                    }
                    // Failed to start.
                    else
                    {
                        if (Settings.DebugMode)
                        {
                            log.WriteEntry("Failed to start the hotspot without an Internet connection.", EventLogEntryType.Information);
                        }

                        // Return an xml containing that the call was unsuccessfull.
                        XElement UnsuccessfullStart = new XElement("result", false);
                        return UnsuccessfullStart.ToString();
                    }
                }
            }
            catch (Exception ne)
            {
                // Every exception is logged whether or not DebugMode is on.
                log.WriteEntry("Failed to Start Hotspot \n" + ne.ToString(), EventLogEntryType.Error);

                // Return an xml containing that the call was unsuccessfull.
                XElement UnsuccessfullStart = new XElement("result", false);
                return UnsuccessfullStart.ToString();
            }
        }

        /// <summary>
        /// Same flow as StartWin8 without StartAdapter.
        /// </summary>
        private string StartElse(XElement root)
        {
            ConfigSettings Settings = ConfigSettings.GetInstance();

            if (Settings.DebugMode)
            {
                log.WriteEntry("Trying to start hotspot", EventLogEntryType.Information);
            }

            try
            {
                // Retrieve Settings.
                string key = root.Element("WiFiKey").Value;
                string ssid = root.Element("SSID").Value;
                int peers = Convert.ToInt32(root.Element("MaxPeers").Value);
                bool allowInternetAccess = Convert.ToBoolean(root.Element("AllowInternetAccess").Value);
                bool usePriorities = Convert.ToBoolean(root.Element("UsePriorities").Value);

                // The hotspot is stopped before the new settings are applied, so any failure below
                // leaves it stopped.
                IcsHost.Stop();

                // Set the Connection settings.
                if (!IcsHost.SetConnectionSettings(ssid, peers))
                {
                    if (Settings.DebugMode)
                    {
                        log.WriteEntry("Failed to set connection Settings.\nSSID: " + ssid + "\nMax Peers: " + peers, EventLogEntryType.Information);
                    }

                    // Return an xml containing that the call was unsuccessfull.
                    XElement UnsuccessfullStart = new XElement("result", false);
                    return UnsuccessfullStart.ToString();
                }

                // Set the key.
                if (!IcsHost.SetPassword(key))
                {
                    if (Settings.DebugMode)
                    {
                        log.WriteEntry("Failed to set Key.", EventLogEntryType.Information);
                    }

                    // Return an xml containing that the call was unsuccessfull.
                    XElement UnsuccessfullStart = new XElement("result", false);
                    return UnsuccessfullStart.ToString();
                }

                // If Internet Sharing is happening.
                if (allowInternetAccess)
                {
                    // If priorities are wanted.
                    if (usePriorities)
                    {
                        // Get Priorities.
                        SortedPriorityConnectionSet priorities = GetDevicePriorities();

                        // Go through each priority to find the highest priority that has an internet connection.
                        foreach (PriorityConnection pc in priorities)
                        {
                            if (!pc.Exclude)
                            {
                                // Find the correct Network Interface.
                                NetworkInterface ni = null;
                                foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
                                {
                                    if (new Guid(iface.Id) == pc.Guid)
                                    {
                                        ni = iface;
                                        break;
                                    }
                                }

                                // If the Connection has an internet connection.
                                if (ni != null && this.InterfaceHasInternetConnection(ni))
                                {
                                    Settings.ConnectedDevice = pc.SharableConnection.Guid;
                                    break;
                                }
                            }
                        }

                        // If there is no internet in any connection. Start with Computer to computer.
                        if (Settings.ConnectedDevice == Guid.Empty)
                        {
                            if (IcsHost.Start(null, IcsHost.GetHostableConnection()))
                            {
                                if (Settings.DebugMode)
                                {
                                    log.WriteEntry("Started Hotspot with an Internet Connection.", EventLogEntryType.Information);
                                }

                                // Return an xml containing that the call was successfull.
                                XElement SuccessfullStart = new XElement("result", true);
                                return SuccessfullStart.ToString();
                            }
                            else
                            {
                                if (Settings.DebugMode)
                                {
                                    log.WriteEntry("Failed to start the hotspot with an internet Connection.", EventLogEntryType.Information);
                                }

                                // Return an xml containing that the call was unsuccessfull.
                                XElement UnsuccessfullStart = new XElement("result", false);
                                return UnsuccessfullStart.ToString();
                            }
                        }

                        // Set up and start the hotspot.
                        SharableConnection connection = null;

                        // If the connection stored is not a null guid.
                        connection = IcsHost.GetSharableConnections().Where(dev => dev.Guid == Settings.ConnectedDevice).FirstOrDefault();

                        // Get the hostable connection.
                        SharableConnection host = IcsHost.GetHostableConnection();

                        // Start the Hotspot. If successful. log it.
                        if (IcsHost.Start(connection, host))
                        {
                            // Debug.
                            if (Settings.DebugMode)
                            {
                                log.WriteEntry("Started Hotspot with an Internet Connection.", EventLogEntryType.Information);
                            }

                            // Return an xml containing that the call was successfull.
                            XElement SuccessfullStart = new XElement("result", true);
                            return SuccessfullStart.ToString();
                        }
                        // Failed to start.
                        else
                        {
                            if (Settings.DebugMode)
                            {
                                log.WriteEntry("Failed to start the hotspot with an internet Connection.", EventLogEntryType.Information);
                            }

                            // Return an xml containing that the call was unsuccessfull.
                            XElement UnsuccessfullStart = new XElement("result", false);
                            return UnsuccessfullStart.ToString();
                        }
                    }
                    // If specific interface is wanted.
                    else
                    {
                        SharableConnection connection = null;
                        XElement deviceElement = root.Element("ConnectedDevice");

                        // If no priorities were given.
                        if (deviceElement == null)
                        {
                            // If the connection stored is not a null guid.
                            if (Settings.ConnectedDevice != Guid.Empty)
                            {
                                connection = IcsHost.GetSharableConnections().Where(dev => dev.Guid == Settings.ConnectedDevice).FirstOrDefault();
                            }
                            else
                            {
                                // Store the first connection.
                                connection = IcsHost.GetSharableConnections().FirstOrDefault();
                            }
                        }
                        // If a connection was given.
                        else if (deviceElement != null)
                        {
                            // Store the first connection.
                            connection = new SharableConnection()
                            {
                                DeviceName = deviceElement.Element("DeviceName").Value,
                                Guid = new Guid(deviceElement.Element("Guid").Value),
                                Name = deviceElement.Element("Name").Value,
                            };
                        }

                        // If there is no matching connection.
                        if (connection == null || connection.Guid == Guid.Empty)
                        {
                            connection = IcsHost.GetSharableConnections().FirstOrDefault();
                        }

                        // Retrieve the device on which we will host.
                        SharableConnection host = IcsHost.GetHostableConnection();

                        if (IcsHost.Start(connection, host))
                        {
                            // Debug.
                            if (Settings.DebugMode)
                            {
                                log.WriteEntry("Started Hotspot with an Internet Connection.", EventLogEntryType.Information);
                            }

                            // Return an xml containing that the call was successfull.
                            XElement SuccessfullStart = new XElement("result", true);
                            return SuccessfullStart.ToString();
                        }
                        // Failed to start.
                        else
                        {
                            if (Settings.DebugMode)
                            {
                                log.WriteEntry("Failed to start the hotspot with an internet Connection.", EventLogEntryType.Information);
                            }

                            // Return an xml containing that the call was unsuccessfull.
                            XElement UnsuccessfullStart = new XElement("result", false);
                            return UnsuccessfullStart.ToString();
                        }
                    }
                }
                // Start the Hotspot as a Computer-To-Computer host.
                else
                {
                    SharableConnection host = IcsHost.GetHostableConnection();

                    // If successfully started, log it.
                    if (IcsHost.Start(null, host))
                    {
                        // Debug
                        if (Settings.DebugMode)
                        {
                            log.WriteEntry("Started Hotspot without an Internet Connection.", EventLogEntryType.Information);
                        }

                        // Return an xml containing that the call was successfull.
                        XElement SuccessfullStart = new XElement("result", true);
                        return SuccessfullStart.ToString();
                    }
                    // Failed to start.
                    else
                    {
                        if (Settings.DebugMode)
                        {
                            log.WriteEntry("Failed to start the hotspot without an Internet connection.", EventLogEntryType.Information);
                        }

                        // Return an xml containing that the call was unsuccessfull.
                        XElement UnsuccessfullStart = new XElement("result", false);
                        return UnsuccessfullStart.ToString();
                    }
                }
            }
            catch (Exception ne)
            {
                log.WriteEntry("Failed to Start Hotspot \n" + ne.ToString(), EventLogEntryType.Error);

                // Return an xml containing that the call was unsuccessfull.
                XElement UnsuccessfullStart = new XElement("result", false);
                return UnsuccessfullStart.ToString();
            }
        }

        /// <summary>
        /// Stop the sharing on the windows host.
        /// </summary>
        /// <returns>XDocument containing the result of the stop command.</returns>
        private string Stop()
        {
            // The flag is cleared and the checker stopped before the host is stopped. Otherwise
            // the checker could see a stopped hotspot with stopByIAD still set and restart it.
            stopByIAD = false;
            this.StopInternetConnectionChecking();

            // Stopping a hotspot that is not running reports false.
            if (IcsHost.IsStarted())
            {
                if (IcsHost.Stop())
                {
                    // Return an xml containing that the stop call was successfull.
                    XElement successfullStop = new XElement("result", true);
                    return successfullStop.ToString();
                }
                else
                {
                    // Return an xml containing that the stop call was unsuccessfull.
                    XElement unSuccessfullStop = new XElement("result", false);
                    return unSuccessfullStop.ToString();
                }
            }
            else
            {
                // Return an xml containing that the stop call was unsuccessfull.
                XElement unSuccessfullStop = new XElement("result", false);
                return unSuccessfullStop.ToString();
            }
        }

        /// <summary>
        /// Get all the priorities.
        /// </summary>
        /// <returns>An XElement containing the priorities.</returns>
        private string GetPriorities()
        {
            // This merges the saved file with the live connections, so the reply can include
            // adapters never saved before.
            SortedPriorityConnectionSet prioritySet = this.GetDevicePriorities();

            XElement priorities = new XElement("priorities");
            foreach (PriorityConnection connection in prioritySet)
            {
                // These element names match the ones SetPriorities and ReadPriorities read.
                priorities.Add(new XElement("Connection", new XElement("DeviceName", connection.DeviceName), new XElement("Guid", connection.Guid.ToString()), new XElement("Name", connection.Name), new XElement("Priority", connection.Priority), new XElement("Exclude", connection.Exclude)));
            }

            return priorities.ToString();
        }

        /// <summary>
        /// Set the priorities given.
        /// </summary>
        /// <param name="root">The root of the XElement containing the priorities to save.</param>
        /// <returns> The XElement telling if the function succeeded or not.</returns>
        private string SetPriorities(XElement root)
        {
            try
            {
                // The set is built only from the request, so entries not sent are dropped from the
                // file on write.
                SortedPriorityConnectionSet priorities = new SortedPriorityConnectionSet(new PriorityConnectionComparator());

                // For each priority saved. Add the connection to the priority list.
                foreach (XElement node in root.Elements("Connection"))
                {
                    // NOTE. Don't update the priorities here. That is why we dont have the attribute Index in the priority connection.
                    int priority = Convert.ToInt32(node.Element("Priority").Value);
                    // A missing element or bad Guid throws before WritePriorities runs, so the
                    // file is left unchanged and the result is false.
                    PriorityConnection connection = new PriorityConnection(new SharableConnection() { DeviceName = node.Element("DeviceName").Value, Guid = new Guid(node.Element("Guid").Value), Name = node.Element("Name").Value }, priority);
                    connection.Exclude = Convert.ToBoolean(node.Element("Exclude").Value);

                    // Add the PriorityConnection to the set.
                    priorities.Add(connection);
                }

                // Write the priorities.
                this.WritePriorities(priorities);

                // Return the XElement containing the succeeded result.
                return new XElement("result", true).ToString();
            }
            catch
            {
                // Return the XElement containing the failed result.
                return new XElement("result", false).ToString();
            }
        }

        /// <summary>
        /// Gets the settings to submit to the controller.
        /// </summary>
        /// <returns> XML Elemenet containing all the settings to return.</returns>
        private string GetSettings()
        {
            // Refresh the connections seeing if any connections have been added.
            this.delay++;
            // The connections are refreshed on every 32nd call (the 32nd, 64th and so on), and the
            // counter returns to 0 each time.
            if (this.delay == 32)
            {
                this.delay = 0;
                this.IcsHost.RefreshConnections();
            }

            ConfigSettings Settings = ConfigSettings.GetInstance();

            if (Settings.DebugMode)
            {
                log.WriteEntry("Retrieving settings and sending to the controller", EventLogEntryType.Information);
            }

            XElement Retrieved = new XElement("settings");

            // Retrieve Config Settings.
            Retrieved.Add(new XElement("DebugMode", Settings.DebugMode));
            Retrieved.Add(new XElement("SSID", Settings.SSID));
            Retrieved.Add(new XElement("Key", Settings.WiFiKey));
            Retrieved.Add(new XElement("MaxPeers", Settings.MaxPeers));
            Retrieved.Add(new XElement("AllowInternetAccess", Settings.AllowInternetAccess));
            Retrieved.Add(new XElement("AutoStartHotspot", Settings.AutoStartHotspot));
            Retrieved.Add(new XElement("GenerateNewKeyHourly", Settings.GenerateNewKeyHourly));
            Retrieved.Add(new XElement("GenerateNewKeyDaily", Settings.GenerateNewKeyDaily));
            Retrieved.Add(new XElement("GenerateNewKeyWeekly", Settings.GenerateNewKeyWeekly));
            Retrieved.Add(new XElement("GenerateNewKeyMonthly", Settings.GenerateNewKeyMonthly));
            Retrieved.Add(new XElement("GenerateNewKeyOnStartup", Settings.GenerateNewKeyOnStartup));
            // TimeSpan.ToString gives text such as 08:30:00, which SetSettings reads back with
            // TimeSpan.Parse.
            Retrieved.Add(new XElement("DailyGenTime", Settings.DailyGenTime.ToString()));
            // The day name round-trips through ParseDay.
            Retrieved.Add(new XElement("WeeklyGenDay", this.DayToString(Settings.WeeklyGenDay)));
            Retrieved.Add(new XElement("WeeklyGenTime", Settings.WeeklyGenTime.ToString()));
            Retrieved.Add(new XElement("Is3GMode", Settings.Is3GMode));
            Retrieved.Add(new XElement("KeyLastGenerated", Settings.KeyLastGenerated.ToString()));
            Retrieved.Add(new XElement("OnlyWithInternetAccess", Settings.OnlyWithInternetAccess));
            Retrieved.Add(new XElement("AutoConfigMode", Settings.AutoConfigMode));
            Retrieved.Add(new XElement("UsePriorities", Settings.UsePriorities.ToString()));

            // Retrieve Connections
            SharableConnection connection = IcsHost.GetSharedConnection();
            // When nothing is shared, a placeholder with "None" and Guid.Empty is sent, so the
            // client always finds a ConnectedDevice element.
            if (connection != null)
            {
                Retrieved.Add(new XElement("ConnectedDevice", new XElement("DeviceName", connection.DeviceName), new XElement("Guid", connection.Guid), new XElement("Name", connection.Name)));
            }
            else
            {
                Retrieved.Add(new XElement("ConnectedDevice", new XElement("DeviceName", "None"), new XElement("Guid", Guid.Empty), new XElement("Name", "None")));
            }

            SharableConnection hostConnection = IcsHost.GetHostableConnection();
            Retrieved.Add(new XElement("HostedDevice", new XElement("DeviceName", hostConnection.DeviceName), new XElement("Guid", hostConnection.Guid), new XElement("Name", hostConnection.Name)));

            Retrieved.Add(new XElement("AdminPin", Settings.AdminPin));
            Retrieved.Add(new XElement("GuestAccess", Settings.GuestAccess));
            Retrieved.Add(new XElement("DisplayKey", Settings.DisplayKey));
            Retrieved.Add(new XElement("IsStarted", IcsHost.IsStarted()));

            // Retrieve Sharable Connections
            XElement SharableConnections = new XElement("SharableConnections");
            // When there are no sharable connections, a "None" placeholder is sent, so
            // SharableConnections always has at least one child.
            if (IcsHost.GetSharableConnections().Count() > 0)
            {
                foreach (SharableConnection conn in IcsHost.GetSharableConnections())
                {
                    SharableConnections.Add(new XElement("SharableConnection", new XElement("DeviceName", conn.DeviceName), new XElement("Guid", conn.Guid), new XElement("Name", conn.Name)));
                }

                Retrieved.Add(SharableConnections);
            }
            else
            {
                SharableConnections.Add(new XElement("SharableConnection", new XElement("DeviceName", "None"), new XElement("Guid", Guid.Empty), new XElement("Name", "None")));
                Retrieved.Add(SharableConnections);
            }

            return Retrieved.ToString();
        }

        /// <summary>
        /// Generate a new Key.
        /// </summary>
        /// <returns> XML result from key generation.</returns>
        private string SetPassword()
        {
            ConfigSettings Settings = ConfigSettings.GetInstance();

            if (Settings.DebugMode)
            {
                log.WriteEntry("Key requested to be changed now.", EventLogEntryType.Information);
            }

            // The new key is stored only if the host accepts it. Otherwise the result is false and
            // Settings keep the old key.
            string newKey = GenerateNewKey();

            // If the password can be set.
            if (IcsHost.SetPassword(newKey))
            {
                lock (Settings)
                {
                    // Store the Key.
                    Settings.WiFiKey = newKey;
                    Settings.KeyLastGenerated = DateTime.Now;

                    // Save the settings.
                    WriteSettings();
                }

                // Return the XML element to show that it was a success.
                XElement successfullStopResult = new XElement("result", true);
                return successfullStopResult.ToString();
            }
            else
            {
                // Return the XML element to show that it wasnt able to set the key.
                XElement notSuccessfullStopResult = new XElement("result", false);
                return notSuccessfullStopResult.ToString();
            }
        }

        /// <summary>
        /// Tell the caller that the instruction is not supported.
        /// </summary>
        /// <returns> XML result marking the call as unsupported.</returns>
        private string ReturnUnsupported()
        {
            ConfigSettings Settings = ConfigSettings.GetInstance();

            if (Settings.DebugMode)
            {
                log.WriteEntry("Unsupported Method Call", EventLogEntryType.Information);
            }

            XElement unsupportedResult = new XElement("result", "unsupported");
            return unsupportedResult.ToString();
        }

        /// <summary>
        /// Sets all the xml settings into the Host.
        /// </summary>
        /// <param name="root"> The XElement containing the root of the message.</param>
        private string SetSettings(XElement root)
        {
            try
            {
                // Bools to test if 2 Automatic functions are needed.
                bool restartHotspot = false;
                bool restart3GMode = false;

                // Retrieve the settings from the set.
                ConfigSettings Settings = ConfigSettings.GetInstance();

                // Lock the retrieved settings so no other thread can mess with it.
                lock (Settings)
                {
                    // These values are all parsed before anything changes. The remaining fields
                    // are parsed during assignment, so a bad later value leaves the earlier fields
                    // changed in memory but unsaved, with the new key possibly already applied to
                    // the host.
                    string ssid = root.Element("SSID").Value;
                    string key = root.Element("WiFiKey").Value;
                    bool allowInternetAccess = Convert.ToBoolean(root.Element("AllowInternetAccess").Value);
                    bool genByHour = Convert.ToBoolean(root.Element("GenerateNewKeyHourly").Value);
                    bool genByDay = Convert.ToBoolean(root.Element("GenerateNewKeyDaily").Value);
                    bool genByWeek = Convert.ToBoolean(root.Element("GenerateNewKeyWeekly").Value);
                    bool genByMonth = Convert.ToBoolean(root.Element("GenerateNewKeyMonthly").Value);
                    bool genOnStartup = Convert.ToBoolean(root.Element("GenerateNewKeyOnStartup").Value);
                    bool is3G = Convert.ToBoolean(root.Element("Is3GMode").Value);
                    Guid ConnectedDevice = new Guid(root.Element("ConnectedDevice").Element("Guid").Value);
                    Guid HostedDevice = new Guid(root.Element("HostedDevice").Element("Guid").Value);
                    bool OnlyWithInternetAccess = Convert.ToBoolean(root.Element("OnlyWithInternetAccess").Value);

                    if (Settings.DebugMode)
                    {
                        log.WriteEntry("Saving settings sent from the Controller", EventLogEntryType.Information);
                    }

                    // If anything that requires a restart, will restart the Hotspot.
                    if (IcsHost.IsStarted())
                    {
                        // A restart happens only while the hotspot runs and one of these four
                        // fields changed. A new MaxPeers alone does not restart it, and a new key
                        // is applied live just below.
                        if (Settings.ConnectedDevice != ConnectedDevice || Settings.HostedDevice != HostedDevice || Settings.SSID != ssid || Settings.AllowInternetAccess != allowInternetAccess)
                        {
                            restartHotspot = true;
                        }
                    }

                    // The host password is compared against the key stored before this call and
                    // changed immediately. The result of SetPassword is not checked, and the key
                    // is stored in Settings either way.
                    if (Settings.WiFiKey != key)
                    {
                        this.IcsHost.SetPassword(key);
                    }

                    // If Auto Generation was on. And the key generation was turned off. Turn off auto generation.
                    if (Settings.GenerateNewKeyHourly || Settings.GenerateNewKeyDaily || Settings.GenerateNewKeyWeekly || Settings.GenerateNewKeyMonthly)
                    {
                        // Auto generation stops only when at least one schedule was on before this
                        // call and none is on now.
                        if (genByHour == false && genByDay == false && genByWeek == false && genByMonth == false)
                        {
                            this.StopAutoGeneratingKeys();
                        }
                    }

                    // If auto generation was off. And any auto generation was on. Turn on auto generation.
                    if (!Settings.GenerateNewKeyHourly && !Settings.GenerateNewKeyDaily && !Settings.GenerateNewKeyWeekly && !Settings.GenerateNewKeyMonthly)
                    {
                        // Auto generation starts only on the change from no schedule to some
                        // schedule. Switching between schedules leaves the running thread alone,
                        // since it re-reads the flags on each pass.
                        if (genByHour || genByDay || genByWeek || genByMonth)
                        {
                            this.StartAutoGeneratingKeys();
                        }
                    }

                    // If the wanted mode is different use it.
                    if (Settings.Is3GMode != is3G)
                    {
                        // Only a flag is recorded here. The 3G mode switch runs after the lock is
                        // released.
                        restart3GMode = true;
                    }

                    // Store the debug mode.
                    Settings.DebugMode = Convert.ToBoolean(root.Element("DebugMode").Value);

                    // Store the SSID.
                    Settings.SSID = ssid;

                    // Store the Wifi Key
                    Settings.WiFiKey = root.Element("WiFiKey").Value;

                    // Store the max peers (Device limit)
                    Settings.MaxPeers = Convert.ToInt32(root.Element("MaxPeers").Value);

                    // Store AllowInternetAccess
                    Settings.AllowInternetAccess = allowInternetAccess;

                    // Store AutoStartHotspot
                    Settings.AutoStartHotspot = Convert.ToBoolean(root.Element("AutoStartHotspot").Value);

                    // Store GenerateNewKeyHourly
                    Settings.GenerateNewKeyHourly = genByHour;

                    // Store GenerateNewKeyDaily
                    Settings.GenerateNewKeyDaily = genByDay;

                    // Store GenerateNewKeyWeekly
                    Settings.GenerateNewKeyWeekly = genByWeek;

                    // Store GenerateNewKeyMonthly
                    Settings.GenerateNewKeyMonthly = genByMonth;

                    // Store GenerateNewKeyOnStartup
                    Settings.GenerateNewKeyOnStartup = genOnStartup;

                    // Store DailyGenTime
                    Settings.DailyGenTime = TimeSpan.Parse(root.Element("DailyGenTime").Value);

                    // Store WeeklyGenDay
                    Settings.WeeklyGenDay = this.ParseDay(root.Element("WeeklyGenDay").Value);

                    // Store WeeklyGenTime
                    Settings.WeeklyGenTime = TimeSpan.Parse(root.Element("WeeklyGenTime").Value);

                    // Store ConnectedDevice
                    Settings.ConnectedDevice = ConnectedDevice;

                    // Store HostedDevice
                    Settings.HostedDevice = HostedDevice;

                    // Store AdminPin
                    Settings.AdminPin = root.Element("AdminPin").Value;

                    // Store GuestAccess
                    Settings.GuestAccess = Convert.ToBoolean(root.Element("GuestAccess").Value);

                    // Store DisplayKey
                    Settings.DisplayKey = Convert.ToBoolean(root.Element("DisplayKey").Value);

                    // Store 3GMode
                    Settings.Is3GMode = is3G;

                    Settings.OnlyWithInternetAccess = OnlyWithInternetAccess;
                    Settings.AutoConfigMode = Convert.ToBoolean(root.Element("AutoConfigMode").Value);
                    // KeyLastGenerated comes from the request and is parsed with the current
                    // culture, the same culture GetSettings used to format it. Changing it moves
                    // the next scheduled key generation.
                    Settings.KeyLastGenerated = Convert.ToDateTime(root.Element("KeyLastGenerated").Value);
                    Settings.UsePriorities = Convert.ToBoolean(root.Element("UsePriorities").Value);

                    // Write Settings.
                    WriteSettings();
                }

                // Call the hotspot to restart.
                if (restartHotspot)
                {
                    // This runs outside the lock, and RestartHotspot reads the Settings just
                    // saved.
                    RestartHotspot();
                }

                // Is3GMode already holds the new value here, so exactly one of the two calls runs
                // when the mode changed.
                if (restart3GMode && Settings.Is3GMode)
                {
                    Start3GMode();
                }

                if (restart3GMode && !Settings.Is3GMode)
                {
                    Stop3GMode();
                }

                // Return an XML element to show that it was a success.
                XElement successfullSetResult = new XElement("result", true);
                return successfullSetResult.ToString();
            }
            catch (Exception ne)
            {
                log.WriteEntry("Failed to set settings:" + ne.ToString(), EventLogEntryType.Error);
                XElement notSuccessfullStopResult = new XElement("result", false);
                return notSuccessfullStopResult.ToString();
            }
        }

        /// <summary>
        /// Restart the hotspot with the new Config settings.
        /// </summary>
        private void RestartHotspot()
        {
            ConfigSettings Settings = ConfigSettings.GetInstance();

            try
            {
                if (IcsHost.IsStarted())
                {
                    // The hotspot is stopped only if it is running. The Start results below are
                    // not checked, and the debug log reports a restart either way.
                    IcsHost.Stop();
                }

                IcsHost.SetConnectionSettings(Settings.SSID, Settings.MaxPeers);
                IcsHost.SetPassword(Settings.WiFiKey);

                if (Settings.AllowInternetAccess)
                {
                    SharableConnection connection = null;

                    // If the connection stored is not a null guid.
                    if (Settings.ConnectedDevice != Guid.Empty)
                    {
                        // Restore the connection.
                        connection = IcsHost.GetSharableConnections().Where(dev => dev.Guid == Settings.ConnectedDevice).First();
                    }
                    else
                    {
                        // Store the first connection.
                        connection = IcsHost.GetSharableConnections().FirstOrDefault();
                    }

                    // Retrieve the device on which we will host.
                    SharableConnection host = IcsHost.GetHostableConnection();

                    // Set the Connection.
                    IcsHost.Start(connection, host);
                }
                else
                {
                    SharableConnection host = IcsHost.GetHostableConnection();
                    IcsHost.Start(null, host);
                }

                // If debug, Log the restart.
                if (Settings.DebugMode)
                {
                    log.WriteEntry("Restarted Hotspot", EventLogEntryType.Information);
                }
            }
            catch (Exception e)
            {
                log.WriteEntry("Exception restarting hotspot.\n" + e.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Write the settings to the file.
        /// </summary>
        private void WriteSettings()
        {
            try
            {
                ConfigSettings Settings = ConfigSettings.GetInstance();

                // Set the File Destination
                // Destination for our setting file. eg. Location.ini
                string location = Assembly.GetExecutingAssembly().Location;
                // Settings.ini sits beside the executing assembly and is rewritten key by key in
                // the settings section.
                location = Path.Combine(Path.GetDirectoryName(location), "Settings.ini");

                IniFile file = new IniFile(location);

                file.IniWriteValue("settings", "AdminPin", Settings.AdminPin);
                file.IniWriteValue("settings", "AllowInternetAccess", Settings.AllowInternetAccess.ToString());
                file.IniWriteValue("settings", "AutoStartHotspot", Settings.AutoStartHotspot.ToString());
                file.IniWriteValue("settings", "ConnectedDevice", Settings.ConnectedDevice.ToString());
                file.IniWriteValue("settings", "HostedDevice", Settings.HostedDevice.ToString());
                file.IniWriteValue("settings", "DailyGenTime", Settings.DailyGenTime.ToString());
                file.IniWriteValue("settings", "DebugMode", Settings.DebugMode.ToString());
                file.IniWriteValue("settings", "Is3GMode", Settings.Is3GMode.ToString());
                file.IniWriteValue("settings", "DisplayKey", Settings.DisplayKey.ToString());
                file.IniWriteValue("settings", "GenerateNewKeyDaily", Settings.GenerateNewKeyDaily.ToString());
                file.IniWriteValue("settings", "GenerateNewKeyHourly", Settings.GenerateNewKeyHourly.ToString());
                file.IniWriteValue("settings", "GenerateNewKeyMonthly", Settings.GenerateNewKeyMonthly.ToString());
                file.IniWriteValue("settings", "GenerateNewKeyOnStartup", Settings.GenerateNewKeyOnStartup.ToString());
                file.IniWriteValue("settings", "GenerateNewKeyWeekly", Settings.GenerateNewKeyWeekly.ToString());
                file.IniWriteValue("settings", "GuestAccess", Settings.GuestAccess.ToString());
                file.IniWriteValue("settings", "KeyLastGenerated", Settings.KeyLastGenerated.ToString());
                file.IniWriteValue("settings", "MaxPeers", Settings.MaxPeers.ToString());
                file.IniWriteValue("settings", "SSID", Settings.SSID);
                file.IniWriteValue("settings", "WeeklyGenDay", this.DayToString(Settings.WeeklyGenDay));
                file.IniWriteValue("settings", "WeeklyGenTime", Settings.WeeklyGenTime.ToString());
                file.IniWriteValue("settings", "WiFiKey", Settings.WiFiKey);
                // A reader of Settings.ini must look this value up under exactly this key name.
                file.IniWriteValue("settings", "OnlyWithInternetAcess", Settings.OnlyWithInternetAccess.ToString());
                file.IniWriteValue("settings", "AutoConfigMode", Settings.AutoConfigMode.ToString());
                file.IniWriteValue("settings", "UsePriorities", Settings.UsePriorities.ToString());
            }
            catch (Exception e)
            {
                // Only the message is logged and nothing is rethrown, so callers cannot tell that
                // the save failed.
                log.WriteEntry("Error occurred writing settings. " + e.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Parse a DayOfWeek.
        /// </summary>
        /// <param name="day">The day as a string.</param>
        /// <returns>The Day as a DayOfWeek</returns>
        private DayOfWeek ParseDay(string day)
        {
            // Matching is exact and case-sensitive on the English day names.
            if (day == "Sunday")
            {
                return DayOfWeek.Sunday;
            }

            if (day == "Monday")
            {
                return DayOfWeek.Monday;
            }

            if (day == "Tuesday")
            {
                return DayOfWeek.Tuesday;
            }

            if (day == "Wednesday")
            {
                return DayOfWeek.Wednesday;
            }

            if (day == "Thursday")
            {
                return DayOfWeek.Thursday;
            }

            if (day == "Friday")
            {
                return DayOfWeek.Friday;
            }

            if (day == "Saturday")
            {
                return DayOfWeek.Saturday;
            }

            // Any unrecognised text becomes Sunday.
            return DayOfWeek.Sunday;
        }

        /// <summary>
        /// Parse a day to a day of the week.
        /// </summary>
        /// <param name="day">The day.</param>
        /// <returns>The day of the week as a string.</returns>
        private string DayToString(DayOfWeek day)
        {
            switch (day)
            {
                case DayOfWeek.Sunday:
                    return "Sunday";

                case DayOfWeek.Monday:
                    return "Monday";

                case DayOfWeek.Tuesday:
                    return "Tuesday";

                case DayOfWeek.Wednesday:
                    return "Wednesday";

                case DayOfWeek.Thursday:
                    return "Thursday";

                case DayOfWeek.Friday:
                    return "Friday";

                case DayOfWeek.Saturday:
                    return "Saturday";

                default:
                    return "Sunday";
            }
        }

        // Shut down the service and register the 3G/4G mode program to run at logon.
        private void Start3GMode()
        {
            // The service is shut down first. Exceptions from the registry calls reach
            // SetSettings' catch after the settings were already written.
            this.ShutdownService();

            // Start the 3G mode as the user.
            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            // The program path is taken from the application's base directory and stored as the
            // Run value.
            String fileLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NordaTra.exe");
            rk.SetValue("GarralorWiFiHotspot3G4GMode", fileLocation);
            rk.Close();
        }

        // Remove the 3G/4G mode program from running at logon.
        private void Stop3GMode()
        {
            // Stop the 3G mode as the user.
            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            // DeleteValue throws when the value does not exist, hence the check first.
            if (this.KeyHasChild(rk, "GarralorWiFiHotspot3G4GMode"))
            {
                rk.DeleteValue("GarralorWiFiHotspot3G4GMode");
            }

            rk.Close();
        }

        // Check if the reg key has a child with a certain name.
        private bool KeyHasChild(Microsoft.Win32.RegistryKey Key, string child)
        {
            // This compares value names, not subkeys, with an exact case-sensitive match.
            string[] valueNames = Key.GetValueNames();
            foreach (string name in valueNames)
            {
                if (name == child)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// To run in side thread. Checks if the key is old.
        /// </summary>
        private void CheckPassword()
        {
            ConfigSettings Settings = ConfigSettings.GetInstance();

            // The loop re-reads Settings on every pass, so changing the schedule flags through
            // SetSettings takes effect without restarting this thread.
            while (true)
            {
                // If no key generation.
                if (!Settings.GenerateNewKeyHourly && !Settings.GenerateNewKeyDaily && !Settings.GenerateNewKeyWeekly && !Settings.GenerateNewKeyMonthly)
                {
                    // This runs on the key-generation thread itself, so the Abort issued by
                    // StopAutoGeneratingKeys targets this very thread.
                    this.StopAutoGeneratingKeys();
                }

                // SetKey stores the key only if the host accepts it. A rejected key leaves
                // KeyLastGenerated unchanged, so the check fires again on the next 30-second pass.
                if (CompareTimeWithNow())
                {
                    // Generate new Key.
                    SetKey(GenerateNewKey());
                }

                // Delay for 30 seconds
                Thread.Sleep(new TimeSpan(0, 0, 30));
            }
        }

        /// <summary>
        /// Compares the time of generation from when the key was last generated.
        /// </summary>
        /// <returns>Wether or not it's time to generate a new key.</returns>
        private bool CompareTimeWithNow()
        {
            ConfigSettings Settings = ConfigSettings.GetInstance();

            // KeyLastGenerated and DateTime.Now are both local times. The schedule flags are
            // checked in turn, and the first one that is due returns true.
            DateTime lastGenerated = Settings.KeyLastGenerated;
            DateTime now = DateTime.Now;

            // If hourly generation. Compare the time between now and when it was last generated.
            if (Settings.GenerateNewKeyHourly)
            {
                // Hourly uses a strict comparison. With the key generated at 10:00, 11:00:00 does
                // not fire but 11:00:30 does, and the 30-second poll makes the actual change land
                // up to 30 seconds later.
                if (now - lastGenerated > new TimeSpan(1, 0, 0))
                {
                    return true;
                }
            }

            // If daily generation. 
            if (Settings.GenerateNewKeyDaily)
            {
                // Compare day difference. Cant use now - lastGenerated as we need to only need to know if a day has passed.
                if (now.Date > lastGenerated.Date)
                {
                    //And also see if we have passed the generation time. 
                    if (Settings.DailyGenTime <= now.TimeOfDay)
                    {
                        // Daily fires on the first poll of a later calendar date once DailyGenTime
                        // has passed. Example: last key yesterday 23:00, DailyGenTime 08:00. It is
                        // false at 07:59 today, true at 08:00, and false for the rest of today
                        // because SetKey moves KeyLastGenerated to today.
                        return true;
                    }
                }
            }

            // If a weekly check has to occur.
            if (Settings.GenerateNewKeyWeekly)
            {
                // Since the date last generated.
                if (now.Date > lastGenerated.Date)
                {
                    // If today is the day to generate.
                    if (now.DayOfWeek == Settings.WeeklyGenDay)
                    {
                        // If the time of generation has passed.
                        if (Settings.WeeklyGenTime <= now.TimeOfDay)
                        {
                            // Weekly needs three things together: a later date than the last key,
                            // today matching WeeklyGenDay, and the time of day at or past
                            // WeeklyGenTime. A key already made earlier on that same day blocks
                            // another one.
                            return true;
                        }
                    }
                }
            }

            // If a monthly check has to occur.
            if (Settings.GenerateNewKeyMonthly)
            {
                // If a month has passed
                if (now.Month != lastGenerated.Month)
                {
                    // Monthly compares only the month number. A key made on 31 January fires on 1
                    // February, one day later.
                    return true;
                }
            }

            // Return false if no check passed.
            return false;
        }

        /// <summary>
        /// Generate the new Key.
        /// </summary>
        /// <returns>The new key.</returns>
        public string GenerateNewKey()
        {
            // This will scuffle the string readable in a random fashion. Set will initialize and store all in an Alphabet like variable.
            string alph = this.RandomizeString(this.RandomizeString(this.RandomizeString(this.readable)));

            // Get 8 characters from the RandomizedAlph.
            string key = string.Empty;

            // A cryptographic generator keeps the Key unpredictable.
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                // The 4-byte buffer is refilled for every character, so each character comes from
                // a fresh 32-bit value reduced modulo the alphabet length. Example: a value of 100
                // picks index 100 % 62 = 38.
                byte[] buffer = new byte[4];

                // Eight characters from a 62-symbol alphabet give 62^8 possible keys. Eight is
                // also the shortest passphrase WPA2 accepts.
                for (int i = 0; i < 8; i++)
                {
                    random.GetBytes(buffer);
                    key += alph[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)alph.Length)];
                }
            }

            // Return key.
            return key;
        }

        /// <summary>
        /// Randomize a string.
        /// </summary>
        /// <param name="source"> The source to randomize </param>
        /// <returns> The randomzied string.</returns>
        private string RandomizeString(string source)
        {
            // Randomly shuffle the string.
            Random rand = new Random();
            // Each character gets its own coin flip, and OrderBy is stable with false sorting
            // before true. So the result keeps the odd-draw characters in their original order,
            // followed by the even-draw ones. Example: "abcd" with draws even, odd, odd, even
            // gives "bcad". The output is always a permutation of the input, so its length stays
            // 62 for the alphabet.
            return new string(source.OrderBy(s => (rand.Next(2) % 2) == 0).ToArray());
        }

        /// <summary>
        /// An already stopped hotspot counts as success. The caller sets stopByIAD.
        /// </summary>
        private bool StopByIAD()
        {
            if (IcsHost.IsStarted())
            {
                return IcsHost.Stop();
            }
            else
            {
                return true;
            }
        }

        private void StartInternetConnectionChecking()
        {
            // Each call creates and starts a fresh checker thread and replaces the reference to
            // the previous one.
            ICSChecker = new Thread(this.CheckInternetConnection);
            ICSChecker.Start();
        }

        /// <summary>
        /// When called from the checker thread itself, the Abort targets the current thread. Any
        /// exception from Abort is swallowed so that the reference is always cleared.
        /// </summary>
        private void StopInternetConnectionChecking()
        {
            if (this.ICSChecker != null)
            {
                try
                {
                    this.ICSChecker.Abort();
                }
                catch
                {   
                }
            }

            this.ICSChecker = null;
        }

        /// <summary>
        /// To run in the thread. Checks every 5 seconds If Internet Access created the Hotspot.
        /// </summary>
        private void CheckInternetConnection()
        {
            // Polls every 5 seconds. Each pass may run several traceroutes, so a pass can take
            // much longer than 5 seconds.
            while (true)
            {
                // Retrieve the settings.
                ConfigSettings Settings = ConfigSettings.GetInstance();

                // Check if the user has requested the Hotspot only while Internet Access is available.
                if (Settings.AllowInternetAccess && Settings.OnlyWithInternetAccess)
                {
                    // Check to see if hotspot started with IAD on.
                    // If it turns off we should know we stopped the Ics so it shouldnt be on.
                    if (IcsHost.IsStarted() || this.stopByIAD)
                    {
                        // Retrieve the device the hotspot we should be getting the internet from.
                        Guid shared = Settings.ConnectedDevice;

                        // If the device isnt void.
                        if (shared != Guid.Empty)
                        {
                            // Retrieve all the network interfaces.
                            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

                            // Go through all the adapters.
                            foreach (NetworkInterface adapter in adapters)
                            {
                                // Once we found the correct adapter.
                                if (shared == new Guid(adapter.Id))
                                {
                                    // Check if it has an internet connection.
                                    if (!this.InterfaceHasInternetConnection(adapter))
                                    {
                                        // If the Ics is started by the service. Stop it as nothing can be shared.
                                        if (IcsHost.IsStarted())
                                        {
                                            // The flag is set even if the stop call fails. It
                                            // stays set after a later restart, so every further
                                            // loss of internet stops the hotspot again.
                                            this.StopByIAD();
                                            this.stopByIAD = true;
                                        }
                                    }
                                    else
                                    {
                                        // If the ics was stopped as there was no internet connection. we should restart it.
                                        if (!IcsHost.IsStarted() && this.stopByIAD)
                                        {
                                            // RestartHotspot rebuilds the hotspot from the saved
                                            // Settings, not from whatever the last Start request
                                            // sent.
                                            this.RestartHotspot();
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // No interface has been chosen, so nothing can be shared.
                            // Dont stop it if its stopped already.
                            if (IcsHost.IsStarted())
                            {
                                // Stop also clears stopByIAD and stops the checker, which aborts
                                // this thread when called from here.
                                this.Stop();
                            }
                        }
                    }
                    else
                    {
                        // Since IAD is off and hotspot is off dont even try to run.
                        this.StopInternetConnectionChecking();
                    }
                }
                else
                {
                    // The checking is no longer wanted.
                    this.StopInternetConnectionChecking();
                }

                // Wait 5 seconds.
                Thread.Sleep(new TimeSpan(0, 0, 5));
            }
        }

        /// <summary>
        /// The sites are tried in order, and the first route through this adapter's gateway ends
        /// the search.
        /// </summary>
        private bool InterfaceHasInternetConnection(NetworkInterface adapter)
        {
            // Test out yahoo and bing google just in case one isnt working.
            // By using multiple websites, it ensures we know there is internet.
            string[] websites = { "www.bing.com", "www.google.com", "www.yahoo.com" };

            foreach (string website in websites)
            {
                if (this.RouteContainsGateWay(adapter, website))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Check if a network Interface retrieves its internet first by said default gateway.
        /// </summary>
        /// <param name="adapter">The adapter to check on.</param>
        /// <param name="website">the website/IP Address to check for.</param>
        /// <returns>If the network adapter contains an internet signal.</returns>
        private bool RouteContainsGateWay(NetworkInterface adapter, string website)
        {
            // Get the list of gateways.
            GatewayIPAddressInformationCollection gateways = adapter.GetIPProperties().GatewayAddresses;

            // Get the route of the website/IP given.
            IEnumerable<System.Net.IPAddress> route = this.TraceRoute(website);

            // If the gatway contains the websites first route, there is an internet connection.
            foreach (GatewayIPAddressInformation gateway in gateways)
            {
                // Ping has no option to pick a source interface, so the traced route is whatever
                // the operating system's routing table chooses. A match here means the current
                // route to the site passes through this adapter's gateway, not merely that the
                // adapter has some connectivity.
                if (route.Contains(gateway.Address))
                {
                    return true;
                }
            }

            // Else return false:
            return false;
        }

        /// <summary>
        /// Perform a trace route on the website/IPaddress to retrieve the route.
        /// </summary>
        /// <param name="hostNameOrAddress">Website or IP as string.</param>
        /// <returns>An enumerable data structure containing the route.</returns>
        private IEnumerable<System.Net.IPAddress> TraceRoute(string hostNameOrAddress)
        {
            bool success;
            System.Net.IPAddress[] test;
            try
            {
                // A name that cannot be resolved gives an empty route, so that site counts as
                // unreachable.
                test = System.Net.Dns.GetHostAddresses(hostNameOrAddress);
            }
            catch
            {
                // if it doesnt exist. return an empty list.
                return new List<System.Net.IPAddress>();
            }

            // Go through all the routes.
            foreach (System.Net.IPAddress website in test)
            {
                // Each resolved address is traced in turn, and the first route that reaches its
                // destination is returned. Partial routes from traces that died part way are
                // discarded, and an empty list means no address completed.
                IEnumerable<System.Net.IPAddress> done = this.TraceRouteRec(website, 1, out success);

                // if its successful. return the values i have gotten.
                if (success)
                {
                    return done;
                }
            }

            return new List<System.Net.IPAddress>();
        }

        /// <summary>
        /// Recursive Method to get the route of a website.
        /// </summary>
        /// <param name="website">The website/IP address.</param>
        /// <param name="ttl">The time to live of the recursion.</param>
        /// <param name="success">Globalized out parameter. Will be true if complete.</param>
        /// <returns>An Enumerable data structure containing the Route of the website/IP address.</returns>
        private IEnumerable<System.Net.IPAddress> TraceRouteRec(System.Net.IPAddress website, int ttl, out bool success)
        {
            // Create the data that needs to be sent.
            string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";

            // TTL means the number of node jumps.
            // TTL starts at 1. That way, it will identify a server that 1 hop away will get killed.
            try
            {
                // Our ping to test the routes.
                using System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();

                // Send and Receive options.
                System.Net.NetworkInformation.PingOptions options = new System.Net.NetworkInformation.PingOptions(ttl, true);

                // Encode the data string to be sent.
                byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);

                // Send the ping.
                System.Net.NetworkInformation.PingReply reply = pingSender.Send(website, 100, buffer, options);

                // Save IPs as we go through the route.
                List<System.Net.IPAddress> routes = new List<System.Net.IPAddress>();

                // If the happens to lead to a successful .
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    // Add the highest route. In this case, the website's IP address.
                    routes.Add(reply.Address);

                    // Write out the success to show that the recursion never died.
                    success = true;
                }
                else if (reply.Status == System.Net.NetworkInformation.IPStatus.TtlExpired)
                {
                    // If we met a server that has to kill the ping.
                    // Add the route.
                    routes.Add(reply.Address);

                    // Recurse, adding the current route too.
                    // Add the returned built up routes.
                    routes.AddRange(this.TraceRouteRec(website, ttl + 1, out success));
                }
                else
                {
                    // No successful route to the host.
                    success = false;
                }

                // Return the current routes.
                return routes;
            }
            catch
            {
                // Write out the failure.
                success = false;

                // Return empty route data structure.
                return new List<System.Net.IPAddress>();
            }
        }

        private SortedPriorityConnectionSet GetDevicePriorities()
        {
            // Read the saved XML file and set up the Return.
            SortedPriorityConnectionSet priorities = this.ReadPriorities();

            // Go through every connection.
            int index = 1;
            foreach (SharableConnection connection in this.IcsHost.GetConnections())
            {
                // Adapters whose device name contains "virtual", in any case, are skipped.
                // Numbering counts only the adapters kept, as 1, 2, 3 in the host's order.
                if (!connection.DeviceName.ToLower().Contains("virtual"))
                {
                    // Check if the priorities do not already contain the connection.
                    // If not add it.
                    PriorityConnection pc = new PriorityConnection(connection, index++);
                    // SortedSet.Contains uses the set's comparer, not Equals, so
                    // PriorityConnectionComparator decides what counts as already present.
                    if (!priorities.Contains(pc))
                    {
                        priorities.Add(pc);
                    }
                }
            }

            // Resolve the priorities to be sure that there are no duplicates.
            priorities.ResolvePriorities();
            return priorities;
        }

        /// <summary>
        /// Reads the priorities from the file and sets up the backend.Storedpriorities.
        /// </summary>
        private SortedPriorityConnectionSet ReadPriorities()
        {
            // Get the file we should use to store the data.
            string location = Assembly.GetExecutingAssembly().Location;
            location = Path.Combine(Path.GetDirectoryName(location), "DevicePriorities.xml");

            // A missing, unreadable or malformed file gives an empty set rather than an error.
            if (File.Exists(location))
            {
                try
                {
                    SortedPriorityConnectionSet Result = new SortedPriorityConnectionSet(new PriorityConnectionComparator());

                    // Open the file connections.
                    StreamReader sr = new StreamReader(new FileStream(location, FileMode.Open));
                    XDocument xdoc = XDocument.Parse(sr.ReadToEnd());
                    sr.Close();

                    // Go through each setting and write it out.
                    XElement root = xdoc.Root;

                    if (root != null)
                    {
                        if (root.HasElements)
                        {
                            foreach (XElement node in root.Elements("Connection"))
                            {
                                int priority = Convert.ToInt32(node.Element("Priority").Value);
                                // Entries saved with priority 0 are skipped.
                                if (priority != 0)
                                {
                                    SharableConnection connection = new SharableConnection() { DeviceName = node.Element("DeviceName").Value, Guid = new Guid(node.Element("Guid").Value), Name = node.Element("Name").Value };

                                    // Add the priority connection.
                                    PriorityConnection pc = new PriorityConnection(connection, priority);
                                    pc.Exclude = Convert.ToBoolean(node.Element("Exclude").Value);

                                    if (!Result.Contains(pc))
                                    {
                                        Result.Add(pc);
                                    }
                                }
                            }

                            return Result;
                        }
                    }

                    return Result;
                }
                catch
                {
                    return new SortedPriorityConnectionSet(new PriorityConnectionComparator());
                }
            }
            else
            {
                return new SortedPriorityConnectionSet(new PriorityConnectionComparator());
            }
        }

        /// <summary>
        /// FileMode.Create replaces the whole file, and entries are written in the set's sort
        /// order. A write error is only logged, so SetPriorities still reports true.
        /// </summary>
        private void WritePriorities(SortedSet<PriorityConnection> connections)
        {
            // Xml setup
            XElement doc = new XElement("ConnectionPriorities");
            
            // Go through each connection sorted and add it to the root.
            foreach (PriorityConnection conn in connections)
            {
                XElement node = new XElement("Connection");
                node.Add(new XElement("DeviceName", conn.DeviceName));
                node.Add(new XElement("Guid", conn.Guid.ToString()));
                node.Add(new XElement("Name", conn.Name));
                node.Add(new XElement("Priority", conn.Priority));
                node.Add(new XElement("Exclude", conn.Exclude));

                doc.Add(node);
            }

            // Save the written document.
            try
            {
                // Get the file to write to.
                string location = Assembly.GetExecutingAssembly().Location;
                location = Path.Combine(Path.GetDirectoryName(location), "DevicePriorities.xml");

                // Write the file
                StreamWriter sw = new StreamWriter(new FileStream(location, FileMode.Create));
                sw.Write(doc.ToString());
                sw.Close();
            }
            catch
            {
                log.WriteEntry("Could cot save priorities.", EventLogEntryType.Error);
            }
        }
    }
}
