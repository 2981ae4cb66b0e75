/*
 * Main window of a WPF tray application that drives a hosted Wi-Fi hotspot through the Hotspot
 * object, keeps its settings in Settings.ini beside the executable and keeps adapter priorities in
 * DevicePriorities.xml. Three background threads work on the shared settings field: one pushes it
 * to the controls every 2.5 seconds through the dispatcher, one checks every 30 seconds whether a
 * scheduled key change is due, and one probes the shared adapter every 5 seconds by tracing routes
 * and stops or restarts the hotspot. Saving gathers a new settings object from the controls and
 * compares it with the current one to start or stop those threads and restart the hotspot. Only
 * then does it replace and write the settings. Starting and stopping go through
 * ToggleEnableHotspot on the UI thread, which chooses the shared device either directly or from
 * the priority list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Drawing;
using System.Windows.Media.Effects;
using System.Windows.Documents;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Threading;
using System.Diagnostics;
using System.Text;
using System.Windows.Media.Animation;
using System.IO;
using System.Xml.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using BERFAC;
using Microsoft.Win32;
using GarralorWiFiHost;

namespace NordaTra
{
    public partial class MainWindow : Window
    {
        #region Variables(11)
        /// <summary>
        /// Loops forever running UpdateUI on the dispatcher; it is started in the constructor and
        /// ends only when the exit handler aborts it.
        /// </summary>
        private Thread UIUpdateThread;
        /// <summary>
        /// Runs CheckPassword. StopKeyGeneration sets it to null so that StartKeyGeneration can
        /// build a fresh Thread, because a Thread object can be started only once.
        /// </summary>
        private Thread KeyGenerator;
        /// <summary>
        /// Runs CheckInternetConnection; StartInternetConnectionChecking replaces it with a new
        /// thread each time it is called.
        /// </summary>
        private Thread ICSChecker;
        private WpfNotifyIcon trayIcon;
        /// <summary>
        /// Last real choice in GenerateChooser. When the "generate now" entry at index 6 is picked,
        /// the selection returns here, so that entry behaves like a button and never stays
        /// selected.
        /// </summary>
        private int prevSelectedIndex = 0;
        private GarralorWiFiHotspotSettings settings = new GarralorWiFiHotspotSettings();
        /// <summary>
        /// True only while the settings grid is shown; SetUI then leaves the editable controls
        /// alone so the periodic refresh does not overwrite what the user is typing.
        /// </summary>
        private bool settingsViewed = false;
        /// <summary>
        /// Forces one SetUI pass to rewrite the controls even while the settings grid is shown. It
        /// is set after a toggle or a manual key change and cleared by SetUI once applied.
        /// </summary>
        private bool refreshSettings = false;
        /// <summary>
        /// Alphabet for generated keys: the 26 lowercase letters, the 26 uppercase letters and the
        /// 10 digits, 62 characters in all.
        /// </summary>
        private readonly string readable = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        private GarralorWiFiHost.IGarralorWiFiHost Hotspot = new GarralorWiFiHost.GarralorWiFiHost();
        /// <summary>
        /// Set only by the exit handler. OnClosing uses it to tell a real exit apart from a click
        /// on the close button, which only minimizes the window.
        /// </summary>
        private bool shutdown = false;
        /// <summary>
        /// Set when the connection checker stops the hotspot because internet access was lost; it
        /// tells the checker to start the hotspot again once access returns.
        /// </summary>
        private bool shouldRun = false;
        /// <summary>
        /// Marks a stop or start driven by the connection checker. With it set, Stop only stops the
        /// hotspot and leaves shouldRun and the checker thread running.
        /// </summary>
        private bool stopByIAD = false;
        /// <summary>
        /// Set when 3G mode is turned off in the settings; the exit handler then launches the
        /// executable named there after shutting this one down.
        /// </summary>
        private bool launchNormal = false;
        /// <summary>
        /// Cached priority list, loaded on first use by ToggleEnableHotspot and replaced when the
        /// user confirms the priorities dialog.
        /// </summary>
        private SortedPriorityConnectionSet priorities;
        /// <summary>
        /// The first fill of ShareChoose rebuilds the list; once this flag is cleared, later passes
        /// only patch the list in place.
        /// </summary>
        private bool setNotUpdate = true;
        /// <summary>
        /// Counts UpdateUI passes. At 90 passes, or roughly 225 seconds at 2.5 seconds each, the
        /// hotspot is asked to refresh its connections and the count restarts.
        /// </summary>
        private int delayed = 0;
        /// <summary>
        /// Stays false until ShareChoose has been filled once, so the selection changes made while
        /// filling it do not open the priorities dialog.
        /// </summary>
        private bool initdone = false;
        #endregion

        #region Constructors(1)
        //Initializes the window and applicaiton components and loads settings
        public MainWindow()
        {
            #region Verify Product (Do Not Delete!)
            // Full path of the running assembly; cutting at the last backslash gives its folder,
            // so a path such as C:\App\x.exe yields C:\App.
            string name = System.Reflection.Assembly.GetExecutingAssembly().Location;
            int ret = 0;
            string sPath = name.Substring(0, name.LastIndexOf("\\"));
            string sLicensePath = sPath + "\\GarralorWiFiHotspot.xml";
            // The call receives a key string and the path of GarralorWiFiHotspot.xml beside the
            // executable; the constructor continues only when the call returns 9512.
            ret = com.softwarekey.ClientLib.InstantPLUS.Ip2LibManaged.CallInstantPLUS(0, "LICENSE_KEY_PLACEHOLDER", sLicensePath);

            // Any other result shuts the application down and returns before any control, tray
            // icon or thread is created.
            if (9512 != ret)
            {
                Application.Current.Shutdown();
                return;
            }
            #endregion
            try
            {
                // The order matters: controls must exist before the tray icon and day chooser are
                // set up, and the day chooser must hold its DayOfWeek items before SetWeekDayTime
                // selects one during the first UI update.
                InitializeComponent();
                InitTrayIcon();
                InitializeDayChooser();
                settings = ReadSettings();
                // 3G mode is forced on whatever the file says; ReadSettings also forces it.
                settings.Is3GMode = true;
                // The UI thread and the key thread both read the settings field loaded just above,
                // so settings must be assigned before either of them starts.
                UIUpdateThread = new Thread(ThreadedUIUpdate);
                UIUpdateThread.Start();
                // The key thread starts whatever the schedule is; CheckPassword itself calls
                // StopKeyGeneration when no hourly, daily, weekly or monthly option is set.
                KeyGenerator = new Thread(CheckPassword);
                KeyGenerator.Start();
                //check for branding
                InitBranding();
            }
            catch
            {
                // Any exception during setup is swallowed; this message box is the only report,
                // and the window stays in whatever state it reached.
                MessageBox.Show("Hotspot encountered a problem please restart the program.", "Error", MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            }
        }
        #endregion

        #region Threads

        /// <summary>
        /// Dispatcher.Invoke blocks until UpdateUI has finished on the UI thread, so two refreshes
        /// never overlap and the 2.5-second pause counts from the end of each one.
        /// </summary>
        private void ThreadedUIUpdate()
        {
            while (true)
            {
                Dispatcher.Invoke(new Action(UpdateUI));
                Thread.Sleep(2500);
            }
        }

        #endregion

        #region Generics
        //Gathers the settings from the UI and returns a GarralorWiFiHotspotSettings Struct
        private GarralorWiFiHotspotSettings GatherSettings()
        {
            // Builds a fresh settings object from the controls. MaxPeers and DebugMode have no
            // controls, so they are copied from the current settings. Fields not assigned here,
            // such as KeyLastGenerated, HostingDevice and AutoConfigMode, keep whatever the new
            // object starts with.
            GarralorWiFiHotspotSettings s = new GarralorWiFiHotspotSettings();
            s.MaxPeers = settings.MaxPeers;
            s.DebugMode = settings.DebugMode;
            s.SSID = SetSSIDText.Text;
            s.Key = SetKeyText.Text;
            if ((string)ShareChoose.SelectedItem == "Prioritize Shared Connections")
            {
                s.ConnectedDevice = new SharableConnection()
                {
                    DeviceName = "Prioritize Shared Connections",
                    Guid = Guid.Empty,
                    Name = "None"
                };
                s.UsePriorities = true;
            }
            else
            {
                // Otherwise the combo text is matched by device name against the last known
                // sharable connections; with no match, or nothing selected, ConnectedDevice
                // becomes null.
                s.ConnectedDevice = settings.SharableConnections.Where((sc) => (string)ShareChoose.SelectedItem == sc.DeviceName).FirstOrDefault();
                s.UsePriorities = false;
            }
            // The (bool) casts assume each check box holds true or false and not the indeterminate
            // null state.
            s.AutoStartHotspot = (bool)AutoStart.IsChecked;
            s.OnlyWithInternetAccess = (bool)InetADCheck.IsChecked;
            s.DisplayKey = (bool)KeyCheck.IsChecked;
            s.AllowInternetAccess = (bool)AllowIACheck.IsChecked;
            // GuestAccess is stored as the inverse of the check box, and SetUI writes it back
            // inverted, so a checked GuestACheck means GuestAccess is false and the pin is
            // required.
            s.GuestAccess = !(bool)GuestACheck.IsChecked;
            s.Is3GMode = (bool)ModeCheck.IsChecked;
            s.AdminPin = PinBox.Text;
            // The index map is 0 none, 1 hourly, 2 daily, 3 weekly, 4 monthly and 5 on startup,
            // with at most one flag set. Index 6 never reaches here because the selection handler
            // moves away from it.
            if (GenerateChooser.SelectedIndex == 0)
            {
                s.GenerateNewKeyHourly = false;
                s.GenerateNewKeyDaily = false;
                s.GenerateNewKeyWeekly = false;
                s.GenerateNewKeyMonthly = false;
                s.GenerateNewKeyOnStartup = false;
            }
            else if (GenerateChooser.SelectedIndex == 1)
            {
                s.GenerateNewKeyHourly = true;
                s.GenerateNewKeyDaily = false;
                s.GenerateNewKeyWeekly = false;
                s.GenerateNewKeyMonthly = false;
                s.GenerateNewKeyOnStartup = false;
            }
            else if (GenerateChooser.SelectedIndex == 2)
            {
                s.GenerateNewKeyHourly = false;
                s.GenerateNewKeyDaily = true;
                s.GenerateNewKeyWeekly = false;
                s.GenerateNewKeyMonthly = false;
                s.GenerateNewKeyOnStartup = false;
            }
            else if (GenerateChooser.SelectedIndex == 3)
            {
                s.GenerateNewKeyHourly = false;
                s.GenerateNewKeyDaily = false;
                s.GenerateNewKeyWeekly = true;
                s.GenerateNewKeyMonthly = false;
                s.GenerateNewKeyOnStartup = false;
            }
            else if (GenerateChooser.SelectedIndex == 4)
            {
                s.GenerateNewKeyHourly = false;
                s.GenerateNewKeyDaily = false;
                s.GenerateNewKeyWeekly = false;
                s.GenerateNewKeyMonthly = true;
                s.GenerateNewKeyOnStartup = false;
            }
            else if (GenerateChooser.SelectedIndex == 5)
            {
                s.GenerateNewKeyHourly = false;
                s.GenerateNewKeyDaily = false;
                s.GenerateNewKeyWeekly = false;
                s.GenerateNewKeyMonthly = false;
                s.GenerateNewKeyOnStartup = true;
            }
            // The cast depends on WDayChooser holding Sunday to Saturday in enum order, so index 0
            // is Sunday and 6 is Saturday. ValidateFields requires a selection only when weekly
            // generation is chosen.
            s.WeeklyGenDay = (DayOfWeek)WDayChooser.SelectedIndex;
            //add 12 if pm
            int hrs = int.Parse( DailyTimeVal.Text.Substring(0, 2));
            int min = int.Parse(DailyTimeVal.Text.Substring(3));

            if ((bool)DailyPM.IsChecked && hrs != 12)
                hrs = hrs + 12;

            s.DailyGenTime = new TimeSpan(hrs, min, 0);

            // The weekly time is parsed the same way; both times are parsed on every save, even
            // when neither schedule is chosen.
            hrs = int.Parse( WeekTimeVal.Text.Substring(0, 2));
            min = int.Parse(WeekTimeVal.Text.Substring(3));

            if ((bool)WeekPM.IsChecked && hrs != 12)
                hrs = hrs + 12;

            s.WeeklyGenTime = new TimeSpan(hrs, min, 0);

            return s;
        }

        //Saves the settings
        private void SaveSettings(GarralorWiFiHotspotSettings newSettings)
        {
            // Only the four periodic flags count here, not on-startup. If the old settings had one
            // and the new ones have none, the key thread is stopped.
            if ((settings.GenerateNewKeyHourly || settings.GenerateNewKeyDaily || settings.GenerateNewKeyWeekly
                    || settings.GenerateNewKeyMonthly) && !(newSettings.GenerateNewKeyHourly
                    || newSettings.GenerateNewKeyDaily || newSettings.GenerateNewKeyWeekly
                    || newSettings.GenerateNewKeyMonthly))
                StopKeyGeneration();

            // If the old settings had no periodic flag and the new ones have one, a key thread is
            // started.
            if (!(settings.GenerateNewKeyHourly || settings.GenerateNewKeyDaily || settings.GenerateNewKeyWeekly
                    || settings.GenerateNewKeyMonthly) && (newSettings.GenerateNewKeyHourly || newSettings.GenerateNewKeyDaily
                    || newSettings.GenerateNewKeyWeekly || newSettings.GenerateNewKeyMonthly))
                StartKeyGeneration();


            // Checking starts only when internet access stays allowed across the save and "only
            // with internet access" goes from off to on.
            if (settings.AllowInternetAccess && newSettings.AllowInternetAccess &&
                    !settings.OnlyWithInternetAccess && newSettings.OnlyWithInternetAccess)
                StartInternetConnectionChecking();

            // Checking stops when internet access is denied, or when "only with internet access"
            // is turned off.
            if(!newSettings.AllowInternetAccess || 
                (settings.OnlyWithInternetAccess && !newSettings.OnlyWithInternetAccess))
                StopInternetConnectionChecking();

            // The new key is pushed to the hotspot only when it differs from the current one.
            if (settings.Key != newSettings.Key)
                Hotspot.SetPassword(newSettings.Key);

            // Comparisons are between the current settings and the new ones and must run before
            // settings is replaced below.
            if (Hotspot.IsStarted() && 
                    (newSettings.SSID != settings.SSID
                    || (settings.ConnectedDevice == null) != (newSettings.ConnectedDevice == null)
                    || settings.ConnectedDevice != null && settings.ConnectedDevice.Guid != newSettings.ConnectedDevice.Guid
                    || settings.AllowInternetAccess != newSettings.AllowInternetAccess))
            {
                // A running hotspot is restarted when the SSID, the presence or Guid of the shared
                // device, or internet access changes. Start receives newSettings because the
                // settings field has not been replaced yet.
                Stop();
                Start(newSettings);
            }
                

            // The field is replaced only after every comparison above has used the old values.
            settings = newSettings;
             // Turning 3G mode off sets launchNormal and runs the full exit path, which hands the
             // settings to ServiceCommunicator and starts the other executable; SaveToFile runs
             // after that handler returns.
             if (!newSettings.Is3GMode)
            {
                launchNormal = true;
                ExitApplicationButton_EventHandler(this, EventArgs.Empty);
            }
            SaveToFile(settings);
        }

        private bool ValidateFields()
        {
            // Gathers every problem into one message so the user sees them all at once; any
            // message means the save is refused.
            string errors = string.Empty;
            // The SSID must be 1 to 32 characters long and the key 8 to 64 characters long.
            if (SetSSIDText.Text.Length <= 0)
            {
                errors += "SSID is required." + Environment.NewLine;
            }
            if (SetSSIDText.Text.Length > 32)
            {
                errors += "SSID can not be longer than 32 characters." + Environment.NewLine;
            }
            if (SetKeyText.Text.Length < 8)
            {
                errors += "Wireless Key must be at least 8 characters." + Environment.NewLine;
            }
            if (SetKeyText.Text.Length > 64)
            {
                errors += "Wireless Key can not be longer than 64 characters." + Environment.NewLine;
            }

            // The daily schedule needs both a time and a chosen AM or PM button.
            if (GenerateChooser.SelectedIndex == 2 && (string.IsNullOrEmpty(DailyTimeVal.Text)
                || (!(bool)DailyPM.IsChecked && !(bool)DailyAM.IsChecked)))
            {
                errors += "A time must be entered to auto-generate keys daily." + Environment.NewLine;
            }

            // The weekly schedule needs a day, a time and an AM or PM choice.
            if (GenerateChooser.SelectedIndex == 3 && (WDayChooser.SelectedValue == null
                || string.IsNullOrEmpty(WeekTimeVal.Text) || (!(bool)WeekPM.IsChecked && !(bool)WeekAM.IsChecked)))
            {
                errors += "A day and a time must be entered to auto-generate keys weekly." + Environment.NewLine;
            }

            // Both time boxes are checked even when their schedule is not chosen, because
            // GatherSettings parses both on every save. For example, "7:30" fails because "7:" is
            // not a number, and "0730" parses but is rejected for lacking the colon.
            try
            {
                //make sure days time is entered
                int.Parse(DailyTimeVal.Text.Substring(0, 2));
                int.Parse(DailyTimeVal.Text.Substring(3));
                if (!DailyTimeVal.Text.Contains(':'))
                {
                    errors += "The daily auto generate time is not in a correct format." + Environment.NewLine;
                }
            }
            catch
            {
                errors += "The daily auto generate time is not in a correct format." + Environment.NewLine;
            }

            //make sure week time is entered
            try
            {
                int.Parse(WeekTimeVal.Text.Substring(0, 2));
                int.Parse(WeekTimeVal.Text.Substring(3));
                if (!WeekTimeVal.Text.Contains(':'))
                {
                    errors += "The weekly auto generate time is not in a correct format." + Environment.NewLine;
                }
            }
            catch
            {
                errors += "The weekly auto generate time is not in a correct format." + Environment.NewLine;
            }

            if (!string.IsNullOrEmpty(errors))
            {
                MessageBox.Show(errors, "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            else
                return true;
        }
        
        /// <summary>
        /// Writes the settings field rather than the parameter; every caller passes that same
        /// field.
        /// </summary>
        private void SaveToFile(GarralorWiFiHotspotSettings Settings)
        {
            string name = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Settings.ini sits in the executable's folder.
            name = name.Substring(0, name.LastIndexOf("\\")) + "\\Settings.ini";

            try
            {
                IniFile ini = new IniFile(name);
                ini.IniWriteValue("settings", "AdminPin", settings.AdminPin);
                ini.IniWriteValue("settings", "AllowInternetAccess", settings.AllowInternetAccess.ToString());
                ini.IniWriteValue("settings", "AutoStartHotspot", settings.AutoStartHotspot.ToString());
                // The ConnectedDevice entry is skipped when there is no shared device.
                if (settings.ConnectedDevice != null)
                    ini.IniWriteValue("settings", "ConnectedDevice", settings.ConnectedDevice.Guid.ToString());

                // When no hosting device is known, it is fetched from the hotspot and stored in
                // the field. If the hotspot has none either, reading its Guid throws and the catch
                // shows the save error.
                if (settings.HostingDevice == null) settings.HostingDevice = Hotspot.GetHostableConnection();
                ini.IniWriteValue("settings", "HostedDevice", settings.HostingDevice.Guid.ToString());

                ini.IniWriteValue("settings", "DailyGenTime", settings.DailyGenTime.ToString());
                ini.IniWriteValue("settings", "DebugMode", settings.DebugMode.ToString());
                ini.IniWriteValue("settings", "Is3GMode", settings.Is3GMode.ToString());
                ini.IniWriteValue("settings", "DisplayKey", settings.DisplayKey.ToString());
                ini.IniWriteValue("settings", "GenerateNewKeyDaily", settings.GenerateNewKeyDaily.ToString());
                ini.IniWriteValue("settings", "GenerateNewKeyHourly", settings.GenerateNewKeyHourly.ToString());
                ini.IniWriteValue("settings", "GenerateNewKeyMonthly", settings.GenerateNewKeyMonthly.ToString());
                ini.IniWriteValue("settings", "GenerateNewKeyOnStartup", settings.GenerateNewKeyOnStartup.ToString());
                ini.IniWriteValue("settings", "GenerateNewKeyWeekly", settings.GenerateNewKeyWeekly.ToString());
                ini.IniWriteValue("settings", "GuestAccess", settings.GuestAccess.ToString());
                // The date is written with the current culture's default format, and ReadSettings
                // reads it back with Convert.ToDateTime under the same culture.
                ini.IniWriteValue("settings", "KeyLastGenerated", settings.KeyLastGenerated.ToString());
                ini.IniWriteValue("settings", "MaxPeers", settings.MaxPeers.ToString());
                ini.IniWriteValue("settings", "SSID", settings.SSID);
                // The day is stored by its English name through DayToString; ParseDay reads it
                // back.
                ini.IniWriteValue("settings", "WeeklyGenDay", DayToString(settings.WeeklyGenDay));
                ini.IniWriteValue("settings", "WeeklyGenTime", settings.WeeklyGenTime.ToString());
                ini.IniWriteValue("settings", "WiFiKey", settings.Key);
                // This key name must match the one ReadSettings reads, spelled exactly the same.
                ini.IniWriteValue("settings", "OnlyWithInternetAcess", settings.OnlyWithInternetAccess.ToString());
                ini.IniWriteValue("settings", "AutoConfigMode", settings.AutoConfigMode.ToString());
                ini.IniWriteValue("settings", "UsePriorities", settings.UsePriorities.ToString());
            }
            catch
            {
                MessageBox.Show("Unable To save settings.", Title, MessageBoxButton.OK,
                    MessageBoxImage.Hand);
            }
        }

        //Reads the settings from the file
        private GarralorWiFiHotspotSettings ReadSettings()
        {
            // Any entry that fails to convert throws into the catch, so one bad value discards the
            // whole file; the method then shows a message and returns null.
            try
            {
                string name = System.Reflection.Assembly.GetExecutingAssembly().Location;
                name = name.Substring(0, name.LastIndexOf("\\")) + "\\Settings.ini";
                IniFile ini = new IniFile(name);

                GarralorWiFiHotspotSettings s = new GarralorWiFiHotspotSettings();
                s.AdminPin = ini.IniReadValue("settings", "AdminPin");
                s.SSID = ini.IniReadValue("settings", "SSID");
                s.Key = ini.IniReadValue("settings", "WiFiKey");
                s.DebugMode = Convert.ToBoolean(ini.IniReadValue("settings", "DebugMode"));
                s.Is3GMode = Convert.ToBoolean(ini.IniReadValue("settings", "Is3GMode"));
                s.DisplayKey = Convert.ToBoolean(ini.IniReadValue("settings", "DisplayKey"));
                s.GenerateNewKeyDaily = Convert.ToBoolean(ini.IniReadValue("settings", "GenerateNewKeyDaily"));
                s.GenerateNewKeyHourly = Convert.ToBoolean(ini.IniReadValue("settings", "GenerateNewKeyHourly"));
                s.GenerateNewKeyMonthly = Convert.ToBoolean(ini.IniReadValue("settings", "GenerateNewKeyMonthly"));
                s.GenerateNewKeyOnStartup = Convert.ToBoolean(ini.IniReadValue("settings", "GenerateNewKeyOnStartup"));
                s.GenerateNewKeyWeekly = Convert.ToBoolean(ini.IniReadValue("settings", "GenerateNewKeyWeekly"));
                s.GuestAccess = Convert.ToBoolean(ini.IniReadValue("settings", "GuestAccess"));
                s.AllowInternetAccess = Convert.ToBoolean(ini.IniReadValue("settings", "AllowInternetAccess"));
                s.AutoStartHotspot = Convert.ToBoolean(ini.IniReadValue("settings", "AutoStartHotspot"));
                s.OnlyWithInternetAccess = Convert.ToBoolean(ini.IniReadValue("settings", "OnlyWithInternetAcess"));
                s.AutoConfigMode = Convert.ToBoolean(ini.IniReadValue("settings", "AutoConfigMode"));
                s.UsePriorities = Convert.ToBoolean(ini.IniReadValue("settings", "UsePriorities"));

                s.KeyLastGenerated = Convert.ToDateTime(ini.IniReadValue("settings", "KeyLastGenerated"));
                s.MaxPeers = Convert.ToInt32(ini.IniReadValue("settings", "MaxPeers"));
                // Whatever the file holds, 3G mode is forced on.
                s.Is3GMode = true;
                s.WeeklyGenDay = ParseDay(ini.IniReadValue("settings", "WeeklyGenDay"));
                s.WeeklyGenTime = TimeSpan.Parse(ini.IniReadValue("settings", "WeeklyGenTime"));
                s.DailyGenTime = TimeSpan.Parse(ini.IniReadValue("settings", "DailyGenTime"));

                if (s.UsePriorities)
                {
                    s.ConnectedDevice = new SharableConnection()
                    {
                        DeviceName = "Prioritize Shared Connections",
                        Guid = Guid.Empty,
                        Name = "None"
                    };
                }
                else
                {
                    // An empty Guid falls back to the first sharable connection. A Guid that
                    // matches none of the current connections leaves ConnectedDevice null.
                    String guid = ini.IniReadValue("settings", "ConnectedDevice");
                    Guid connectedDevice = new Guid(guid);
                    if (connectedDevice != Guid.Empty)
                        s.ConnectedDevice = Hotspot.GetSharableConnections().Where(
                            dev => dev.Guid == connectedDevice).FirstOrDefault();
                    else
                        s.ConnectedDevice = Hotspot.GetSharableConnections().FirstOrDefault();
                }
                // The hosting device is always taken from the hotspot at read time.
                s.HostingDevice = Hotspot.GetHostableConnection();
                return s;
            }
            catch
            {
                MessageBox.Show("Unable To Read Settings");
                return null;
            }
        }

        /// <summary>
        /// Turns the stored English day name back into a DayOfWeek; any other text, including an
        /// empty string, gives Sunday.
        /// </summary>
        private DayOfWeek ParseDay(string day)
        {
            if (day == "Sunday") return DayOfWeek.Sunday;
            else if (day == "Monday") return DayOfWeek.Monday;
            else if (day == "Tuesday") return DayOfWeek.Tuesday;
            else if (day == "Wednesday") return DayOfWeek.Wednesday;
            else if (day == "Thursday") return DayOfWeek.Thursday;
            else if (day == "Friday") return DayOfWeek.Friday;
            else if (day == "Saturday") return DayOfWeek.Saturday;
            else return DayOfWeek.Sunday;
        }
        /// <summary>
        /// Inverse of ParseDay; a value outside Sunday to Saturday is written as "Sunday".
        /// </summary>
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

        #endregion

        #region WindowManagement(3)
        //Displays the main grid which contains very basic information
        private void DisplayMain()
        {
            // Each Display method shows one of the three grids and sets the roles of MoreButton
            // and OkButton, which the click handlers read to decide what to do. Clearing
            // settingsViewed lets SetUI overwrite the controls again, so edits that were not saved
            // are lost.
            MainGrid.Visibility = Visibility.Visible;
            MoreGrid.Visibility = Visibility.Hidden;
            SettingsGrid.Visibility = Visibility.Hidden;
            MoreButton.ButtonType = ButtonType.More;
            OkButton.ButtonType = ButtonType.Ok;
            MoreButton.Visibility = Visibility.Visible;
            SetButton.Visibility = Visibility.Visible;
            settingsViewed = false;
        }

        //Displays the more grid which contains information about the application
        private void DisplayMore()
        {
            MainGrid.Visibility = Visibility.Hidden;
            MoreGrid.Visibility = Visibility.Visible;
            SettingsGrid.Visibility = Visibility.Hidden;
            // OkButton keeps the Ok role it had in the main view, since this view is reached only
            // from there; OkButton_Click treats Ok together with Less as "go back to main".
            MoreButton.ButtonType = ButtonType.Less;
            SetButton.Visibility = Visibility.Hidden;
            settingsViewed = false;
        }

        //Displays the settings grid which allows modification of application settings
        private void DisplaySettings()
        {
            MainGrid.Visibility = Visibility.Hidden;
            MoreGrid.Visibility = Visibility.Hidden;
            SettingsGrid.Visibility = Visibility.Visible;
            MoreButton.ButtonType = ButtonType.Cancel;
            OkButton.ButtonType = ButtonType.Save;
            MoreButton.Visibility = Visibility.Visible;
            SetButton.Visibility = Visibility.Hidden;
            // From now on the periodic refresh leaves the editable controls alone until the user
            // saves, cancels or a refresh is forced.
            settingsViewed = true;
        }
        #endregion

        #region HotsportManagment(4)
        /// <summary>
        /// Toggles the hotspot on a separate thread
        /// </summary>
        public void ToggleHotspot()
        {
            // The new thread only marshals straight back to the UI thread, where
            // ToggleEnableHotspot does all the work. The caller returns at once, before the toggle
            // begins.
            Thread toggleThread = new Thread(new ThreadStart(CallToggleEnableHotspot));
            toggleThread.Start();
        }

        private void CallToggleEnableHotspot() { Dispatcher.Invoke(new Action(ToggleEnableHotspot));  }

        private void ToggleEnableHotspot()
        {
            // The wait window and the disabled main window cover the blocking start or stop. Every
            // exit path below re-enables the window, closes the wait window and restores the
            // cursor.
            WaitMessage wait = new WaitMessage();
            wait.Owner = this;
            wait.ShowActivated = true;
            wait.Show();

            this.IsEnabled = false;
            Cursor = System.Windows.Input.Cursors.Wait;
            if (Hotspot.IsStarted() == true)
            {
                if (Stop() == false)
                {
                    this.IsEnabled = true;
                    wait.Close();
                    Activate();
                    Cursor = System.Windows.Input.Cursors.Arrow;
                    MessageBox.Show("Could not stop hotspot.", "Error", MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                    return;
                }
            }
            else
            {
                // In priority mode, ConnectedDevice is cleared and the priorities are walked in
                // set order. The first adapter that is not excluded, is present now and passes the
                // internet test becomes the shared device. If none qualifies, the hotspot starts
                // with ConnectedDevice null.
                if (settings.UsePriorities)
                {
                    if (priorities == null)
                        priorities = GetPriorities();
                    settings.ConnectedDevice = null;
                    foreach (PriorityConnection conn in priorities)
                    {
                        if (!conn.Exclude)
                        {
                            NetworkInterface found = null;
                            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                            {
                                // Adapters are matched by parsing their Id as a Guid and comparing
                                // it with the saved connection's Guid.
                                if (new Guid(adapter.Id) == conn.Guid)
                                {
                                    found = adapter;
                                    break;

                                }
                            }
                            // The internet test traces routes to several hosts, so each candidate
                            // can take seconds while the UI thread waits behind the wait window.
                            if (found != null && InterfaceHasInternetConnection(found))
                            {
                                settings.ConnectedDevice = conn.SharableConnection;
                                break;
                            }
                        }
                    }
                    if (!Start(settings))
                    {
                        this.IsEnabled = true;
                        wait.Close();
                        Activate();
                        Cursor = System.Windows.Input.Cursors.Arrow;
                        MessageBox.Show("Could not start the hotspot.", "Error", MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                        return;
                    }
                    else
                    {
                        if (Hotspot.IsStarted() && settings.AllowInternetAccess && settings.OnlyWithInternetAccess)
                            StartInternetConnectionChecking();
                        settings.ConnectedDevice = new SharableConnection()
                        {
                            DeviceName = "Prioritize Shared Connections",
                            Guid = Guid.Empty,
                            Name = "None"
                        };
                    }
                }
                else
                {
                    //If no connection set to the default
                    if (settings.ConnectedDevice == null)
                    {
                        // Without a chosen device, the first sharable connection is used, which is
                        // null when there are none.
                        settings.ConnectedDevice = Hotspot.GetSharableConnections().FirstOrDefault();
                    }

                    if (!Start(settings))
                    {
                        this.IsEnabled = true;
                        wait.Close();
                        Activate();
                        Cursor = System.Windows.Input.Cursors.Arrow;
                        MessageBox.Show("Could not start the hotspot.", "Error", MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                        return;
                    }
                    else
                    {
                        if (Hotspot.IsStarted() == true && settings.AllowInternetAccess && 
                                settings.OnlyWithInternetAccess)
                            StartInternetConnectionChecking();
                    }
                }
            }
            this.IsEnabled = true;
            wait.Close();
            Activate();
            Cursor = System.Windows.Input.Cursors.Arrow;
            // Forces the next UpdateUI to rewrite the controls, even on the settings page, so they
            // show the new running state.
            refreshSettings = true;
        }

        /// <summary>
        /// Calls the stop method in the hotspot object
        /// </summary>
        private bool Stop()
        {
            // With stopByIAD set, the stop comes from the connection checker: only the hotspot is
            // stopped, and shouldRun and the checker stay in place so it can restart later. A user
            // stop also clears both flags and stops the checker. An already stopped hotspot counts
            // as success.
            if (stopByIAD)
            {
                if (Hotspot.IsStarted())
                    return Hotspot.Stop();
                else
                    return true;
            }
            else
            {
                if (Hotspot.IsStarted())
                {
                    shouldRun = false;
                    stopByIAD = false;
                    StopInternetConnectionChecking();
                    return Hotspot.Stop();
                }
                else
                    return true;
            }
        }

        /// <summary>
        /// Calls the start method in the hotspot object.
        /// On Windows 8 starts the adapter before
        /// </summary>
        private bool Start(GarralorWiFiHotspotSettings settings)
        {
            // Version 6.2 is Windows 8. On it, the adapter is started and the hosted network
            // stopped before the SSID, peer limit and key are set, and a hosting device is
            // ensured. With internet access, the chosen device is shared through a freshly queried
            // hostable connection. Without it, the hotspot is started with no shared device, first
            // on the stored host and then on a freshly queried one.
            if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 2)
            {
                Hotspot.StartAdapter();
                Hotspot.Stop();
                if (!Hotspot.SetConnectionSettings(settings.SSID, settings.MaxPeers)) return false;
                else if (!Hotspot.SetPassword(settings.Key)) return false;
                else
                {
                    // A missing host, or one with an empty Guid, is fetched again and stored in
                    // the settings object passed in; if none is found, the start fails.
                    if (settings.HostingDevice == null || settings.HostingDevice.Guid == Guid.Empty)
                    {
                        settings.HostingDevice = Hotspot.GetHostableConnection();
                        if (settings.HostingDevice == null || settings.HostingDevice.Guid == Guid.Empty)
                            return false;
                    }
                    if (settings.AllowInternetAccess)
                    {
                        SharableConnection host = Hotspot.GetHostableConnection();
                        return Hotspot.Start(settings.ConnectedDevice, host);
                    }
                    else
                    {
                        if (!Hotspot.Start(null, settings.HostingDevice)) return false;
                        else
                        {
                            SharableConnection host = Hotspot.GetHostableConnection();
                            return Hotspot.Start(null, host);
                        }
                    }
                }
            }
            else
            {
                // On other versions the start goes ahead only while the hotspot is stopped, and
                // returns false if it is already running, so callers must stop it first, as
                // SaveSettings does.
                if (!Hotspot.IsStarted())
                {
                    Hotspot.Stop();
                    if (!Hotspot.SetConnectionSettings(settings.SSID, settings.MaxPeers)) return false;
                    else if (!Hotspot.SetPassword(settings.Key)) return false;
                    else
                    {
                        if (settings.HostingDevice == null || settings.HostingDevice.Guid == Guid.Empty)
                        {
                            settings.HostingDevice = Hotspot.GetHostableConnection();
                            if (settings.HostingDevice == null || settings.HostingDevice.Guid == Guid.Empty)
                                return false;
                        }
                        // With internet access denied, nothing is passed as the shared connection.
                        if (settings.AllowInternetAccess)
                            return Hotspot.Start(settings.ConnectedDevice, settings.HostingDevice);
                        else
                            return Hotspot.Start(null, settings.HostingDevice);
                    }
                }
                else return false;
            }
        }

        #endregion

        #region InterfaceManagement(7)

        /// <summary>
        /// Updates the user interface.
        /// </summary>
        private void UpdateUI()
        {
            settings.SharableConnections = Hotspot.GetSharableConnections().ToArray();
            settings.HostingDevice = Hotspot.GetHostableConnection();
            settings.IsStarted = Hotspot.IsStarted();
            if (settings.UsePriorities)
            {
                settings.ConnectedDevice = new SharableConnection()
                {
                    DeviceName = "Prioritize Shared Connections",
                    Guid = Guid.Empty,
                    Name = "None"
                };
            }
            else  if(Hotspot.IsStarted()) settings.ConnectedDevice = Hotspot.GetSharedConnection();
            SetUI(settings);

            // 90 passes of 2.5 seconds each make one connection refresh about every 225 seconds,
            // plus the time the passes themselves take.
            delayed++;
            if (delayed == 90)
            {
                delayed = 0;
                Hotspot.RefreshConnections();
            }
        }
        
        //Sets the selection visibility for key generation
        private void SetSelectionVisibility()
        {
            // Index 2 (daily) shows the daily time controls, index 3 (weekly) shows the day and
            // time controls, and any other index hides both. Collapsed is used so that the hidden
            // controls take no space in the layout.
            if (GenerateChooser.SelectedIndex == 2)
            {
                DailyAtLabel.Visibility = Visibility.Visible;
                DailyTimeVal.Visibility = Visibility.Visible;
                DailyAM.Visibility = Visibility.Visible;
                DailyPM.Visibility = Visibility.Visible;

                WeekOnLabel.Visibility = Visibility.Collapsed;
                WDayChooser.Visibility = Visibility.Collapsed;
                AtTXT.Visibility = Visibility.Collapsed;
                WeekTimeVal.Visibility = Visibility.Collapsed;
                WeekAM.Visibility = Visibility.Collapsed;
                WeekPM.Visibility = Visibility.Collapsed;
            }
            else if (GenerateChooser.SelectedIndex == 3)
            {
                DailyAtLabel.Visibility = Visibility.Collapsed;
                DailyTimeVal.Visibility = Visibility.Collapsed;
                DailyAM.Visibility = Visibility.Collapsed;
                DailyPM.Visibility = Visibility.Collapsed;

                WeekOnLabel.Visibility = Visibility.Visible;
                WDayChooser.Visibility = Visibility.Visible;
                AtTXT.Visibility = Visibility.Visible;
                WeekTimeVal.Visibility = Visibility.Visible;
                WeekAM.Visibility = Visibility.Visible;
                WeekPM.Visibility = Visibility.Visible;
            }
            else
            {
                DailyAtLabel.Visibility = Visibility.Collapsed;
                DailyTimeVal.Visibility = Visibility.Collapsed;
                DailyAM.Visibility = Visibility.Collapsed;
                DailyPM.Visibility = Visibility.Collapsed;

                WeekOnLabel.Visibility = Visibility.Collapsed;
                WDayChooser.Visibility = Visibility.Collapsed;
                AtTXT.Visibility = Visibility.Collapsed;
                WeekTimeVal.Visibility = Visibility.Collapsed;
                WeekAM.Visibility = Visibility.Collapsed;
                WeekPM.Visibility = Visibility.Collapsed;
            }

        }

        //Sets all the settings in the UI
        private void SetUI(GarralorWiFiHotspotSettings settings)
        {
            //Set our settings, only if our settings page is no longer being
            //viewed. This will prevent us from overwriting any changed values!
            if (!settingsViewed || refreshSettings)
            {
                // These editable controls are rewritten only when the settings page is not open or
                // a refresh is forced; the indicator at the end is updated on every pass.
                SetIP(settings.IsStarted, settings.AllowInternetAccess);
                SetSSID(settings.SSID);
                SetKey(settings.Key, settings.DisplayKey);
                // The on-startup option counts here as auto-generation, unlike in the scheduling
                // checks.
                SetAutoGenKey(settings.GenerateNewKeyHourly || settings.GenerateNewKeyDaily
                    || settings.GenerateNewKeyWeekly || settings.GenerateNewKeyMonthly || settings.GenerateNewKeyOnStartup,
                    settings.DisplayKey);
                SetWeekDayTime(settings.WeeklyGenDay, settings.WeeklyGenTime);
                SetDayAndTime(settings.DailyGenTime);
                ModeCheck.IsChecked = settings.Is3GMode;
                AutoStart.IsChecked = settings.AutoStartHotspot;
                ManStart.IsChecked = !settings.AutoStartHotspot;
                KeyCheck.IsChecked = settings.DisplayKey;
                SetInternetAccessText(settings.AllowInternetAccess);
                GuestACheck.IsChecked = !settings.GuestAccess;
                PinBox.Text = settings.AdminPin;
                // This reverses the index map in GatherSettings; if several flags were set, the
                // first in this order wins. Setting SelectedIndex also raises
                // GenerateChooser_SelectionChanged, which updates which time controls are visible.
                if (settings.GenerateNewKeyHourly) GenerateChooser.SelectedIndex = 1;
                else if (settings.GenerateNewKeyDaily) GenerateChooser.SelectedIndex = 2;
                else if (settings.GenerateNewKeyWeekly) GenerateChooser.SelectedIndex = 3;
                else if (settings.GenerateNewKeyMonthly) GenerateChooser.SelectedIndex = 4;
                else if (settings.GenerateNewKeyOnStartup) GenerateChooser.SelectedIndex = 5;
                else GenerateChooser.SelectedIndex = 0;
                // Keeps the "generate now" entry returning to the schedule that was just shown.
                prevSelectedIndex = GenerateChooser.SelectedIndex;
                if (settings.SharableConnections != null)
                    SetOrUpdateShareChoose(settings.SharableConnections, settings.ConnectedDevice,
                        settings.AllowInternetAccess);
                if (settings.HostingDevice != null)
                    SetHostedDevice(settings.HostingDevice);
                // A forced refresh applies to one pass only.
                refreshSettings = false;
            }
            SetEnabledStatus(settings.IsStarted);
        }

        /// <summary>
        /// The first call rebuilds the list. Later calls only add and remove entries that changed,
        /// so an unchanged selection is not reset every 2.5 seconds. initdone is set after the
        /// first fill, so the priority dialog ignores selections made while filling.
        /// </summary>
        private void SetOrUpdateShareChoose(SharableConnection[] connections, SharableConnection conn, bool aia)
        {
            if (setNotUpdate)
            {
                SetShareChoose(connections, conn, aia);
                setNotUpdate = false;
            }
            else UpdateShareChoose(connections, conn, aia);
            initdone = true;
        }

        private void SetShareChoose(SharableConnection[] connections, SharableConnection conn, bool aia)
        {
            //Remove all elements
            int i = ShareChoose.Items.Count - 1;
            while (i >= 0)
                ShareChoose.Items.RemoveAt(i--);

            for (i = 0; i < connections.Length; i++)
            {
                ShareChoose.Items.Add(connections[i].DeviceName);
                // The entry whose Guid matches the current device is selected; entries are shown
                // by device name.
                if (conn != null && connections[i].Guid == conn.Guid)
                    ShareChoose.SelectedIndex = i;
            }

            // The priority entry is appended only when the list is not empty and its first item is
            // not "None".
            if (ShareChoose.Items.Count >= 1 && (string)ShareChoose.Items.GetItemAt(0) != "None")
            {
                ShareChoose.Items.Add("Prioritize Shared Connections");
                if (conn != null && conn.DeviceName == "Prioritize Shared Connections")
                {
                    ShareChoose.SelectedIndex = ShareChoose.Items.Count - 1;
                }
            }
            // With nothing matched, the first entry is selected.
            if (ShareChoose.SelectedIndex == -1) ShareChoose.SelectedIndex = 0;

            // The status text reads "None" when there is no device or the hotspot is stopped. A
            // directly chosen device shows the connection the hotspot is sharing. Priority mode
            // with internet access shows the shared connection or a no-device message, and without
            // internet access shows "None".
            if (conn == null || !Hotspot.IsStarted())
                ShareTxt.Text = "None";
            else if (conn.DeviceName != "Prioritize Shared Connections")
                ShareTxt.Text = (Hotspot.GetSharedConnection()).DeviceName;
            else if (aia && Hotspot.GetSharedConnection() == null)
                ShareTxt.Text = "No usable device is able to be the sharable connection.";
            else if (aia && Hotspot.GetSharedConnection() != null)
                ShareTxt.Text = Hotspot.GetSharedConnection().DeviceName;
            else ShareTxt.Text = "None";
        }

        private void UpdateShareChoose(SharableConnection[] connections, SharableConnection conn, bool aia)
        {
            //Remove all elements that are no longer sharable
            int i = ShareChoose.Items.Count - 1;
            // Walks from the end so that removing an item does not shift the ones not yet visited.
            // For example, [A, B, Priority] with B gone: Priority is kept, B removed and A kept,
            // leaving [A, Priority].
            while (i >= 0)
            {
                if (!DeviceIsSharable(connections, (string)ShareChoose.Items.GetItemAt(i)) &&
                    (string)ShareChoose.Items.GetItemAt(i) != "Prioritize Shared Connections")
                {
                    ShareChoose.Items.RemoveAt(i);
                }
                i--;
            }

            // Entries are keyed by device name, so two connections with the same name share a
            // single entry.
            foreach (SharableConnection sc in connections)
            {
                if (!ShareChoose.Items.Contains(sc.DeviceName))
                {
                    // New devices go just before "Prioritize Shared Connections", which keeps it at
                    // the end; without it they go at the end.
                    int insertLocation = ShareChoose.Items.Contains("Prioritize Shared Connections") ? ShareChoose.Items.Count - 1 : ShareChoose.Items.Count;
                    ShareChoose.Items.Insert(insertLocation, sc.DeviceName);
                    if (conn != null && sc.Guid == conn.Guid)
                    {
                        ShareChoose.SelectedIndex = insertLocation;
                    }
                }
                // Connections already listed are selected by name when their Guid matches the
                // current device.
                if(conn != null && sc.Guid == conn.Guid)
                    ShareChoose.SelectedItem = sc.DeviceName;
            }
            // The priority entry is always present after an update, even for an empty list, unlike
            // in SetShareChoose.
            if (!ShareChoose.Items.Contains("Prioritize Shared Connections"))
                ShareChoose.Items.Add("Prioritize Shared Connections");
            if (conn != null && conn.DeviceName == "Prioritize Shared Connections")
                ShareChoose.SelectedItem = "Prioritize Shared Connections";

            // With no current device, the first entry is selected.
            if (conn == null) ShareChoose.SelectedIndex = 0;

            if (conn == null || !Hotspot.IsStarted())
                ShareTxt.Text = "None";
            else if (conn.DeviceName != "Prioritize Shared Connections")
                ShareTxt.Text = (Hotspot.GetSharedConnection()).DeviceName;
            else if (aia && Hotspot.GetSharedConnection() == null)
                ShareTxt.Text = "No usable device is able to be the sharable connection.";
            else if (aia && Hotspot.GetSharedConnection() != null)
                ShareTxt.Text = Hotspot.GetSharedConnection().DeviceName;
            else ShareTxt.Text = "None";
        }

        /// <summary>
        /// Helper function for the update share choose method
        /// </summary>
        /// <returns>true if device is in the connections otherwise false.</returns>
        private bool DeviceIsSharable(SharableConnection[] connections, string device)
        {
            // Exact, case-sensitive name match; returns false for an empty array.
            foreach (SharableConnection conn in connections)
                if (conn.DeviceName == device) return true;
            return false;
        }
              
        //Sets the hosted device in the UI(Moreinfo)
        private void SetHostedDevice(SharableConnection conn)
        {
            if (conn == null)
                HostTxt.Text = "No Suitable Device Found";
            else
                HostTxt.Text = conn.DeviceName;
        }

        //Sets the IP address label for the hotspot(MoreInfo)
        private void SetIP(bool on, bool status)
        {
            if (on)
            {
                // The address comes from the registry parameters of the Windows connection-sharing
                // service, not from the adapter: ScopeAddress when internet access is allowed,
                // StandaloneDhcpAddress otherwise.
                RegistryKey reg = Registry.LocalMachine.OpenSubKey
                    ("SYSTEM\\CurrentControlSet\\services\\SharedAccess\\Parameters");

                if (status)
                    MoreIPtxt.Text = (string)reg.GetValue("ScopeAddress");
                else
                    MoreIPtxt.Text = (string)reg.GetValue("StandaloneDhcpAddress");
                reg.Close();
            }
            else
                MoreIPtxt.Text = "Not Running";

        }

        //Sets SSID text linked to a specific text box (3 in total)
        private void SetSSID(string ssid)
        {
            MainSSIDtxt.Text = ssid;
            MoreSSIDtxt.Text = ssid;
            SetSSIDText.Text = ssid;
        }

        //Sets the Key text which is links to a specific text box (3 in total)
        private void SetKey(string key, bool display)
        {
            // With the key hidden, only the main and more views are blanked. The settings box
            // still gets the real key, because GatherSettings reads it back, and a blank box would
            // save a blank key.
            if (display)
            {
                MainPasswordtxt.Text = key;
                MoreKeyText.Text = key;
            }
            else
            {
                MainPasswordtxt.Text = "";
                MoreKeyText.Text = "";
            }
            SetKeyText.Text = key;
        }

        //Sets the enabled status in the indicator
        private void SetEnabledStatus(bool status)
        {
            IndicatorGrid.IsHotspotEnabled = status;
        }

        //Sets the AutoGen key status taking into account the display key setting (status text)
        private void SetAutoGenKey(bool status, bool display)
        {
            // The "(Auto Generating)" note appears only when a schedule is set and the key is
            // displayed.
            string update = "";
            if (status && display)
                update = "(Auto Generating)";

            MainAutotxt.Text = update;
            MoreAutotxt.Text = update;
        }

        //Sets Internet Access text based on allowed (more)
        private void SetInternetAccessText(bool allowed)
        {
            AllowIACheck.IsChecked = allowed;
            if (allowed)
                MoreAllowtxt.Text = "Allowed";
            else
                MoreAllowtxt.Text = "Denied";

            // This only ever enables the "only with internet" box; disabling, clearing and hiding
            // it happen in AllowIACheck_Click.
            if (allowed)
            {
                InetADCheck.IsEnabled = true;
            }
        }

        //Sets the Weekly Key Generation day and time
        private void SetWeekDayTime(DayOfWeek day, TimeSpan time)
        {
            // The items are DayOfWeek values, so the enum value itself is selected.
            WDayChooser.SelectedItem = day;
            
            // Converts a 24-hour time to 12 hours with AM or PM. For example, 19:30 becomes 07:30
            // PM, 12:15 becomes 12:15 PM and 00:45 becomes 00:45 AM.
            if (time >= new TimeSpan(12, 0, 0))
            {
                if (time.Hours != 12)
                    time = time - new TimeSpan(12, 0, 0);

                WeekAM.IsChecked = false;
                WeekPM.IsChecked = true;
            }
            else
            {
                WeekAM.IsChecked = true;
                WeekPM.IsChecked = false;
            }
            // TimeSpan prints as "hh:mm:ss", so its first five characters give the "HH:MM" form
            // that GatherSettings parses.
            WeekTimeVal.Text = time.ToString().Substring(0, 5);
        }

        //Sets the daily key generation time
        private void SetDayAndTime(TimeSpan time)
        {
            // The daily time uses the same 12-hour conversion as the weekly one.
            if (time >= new TimeSpan(12, 0, 0))
            {
                 if (time.Hours != 12)
                     time = time - new TimeSpan(12, 0, 0);

                DailyPM.IsChecked = true;
                DailyAM.IsChecked = false;
            }
            else
            {
                DailyAM.IsChecked = true;
                DailyPM.IsChecked = false;
            }
            DailyTimeVal.Text = time.ToString().Substring(0, 5);
        }

        #endregion

        #region UI_Initializers(4)
        //Initializes the tray icon
        private void InitTrayIcon()
        {
            // The tray icon is a Windows Forms notify icon. Double-clicking it or choosing Open
            // restores the window, Toggle runs ToggleEnableHotspot directly on the UI thread, and
            // Shutdown runs the full exit path.
            trayIcon = new WpfNotifyIcon();
            trayIcon.Text = "Garralor Wifi Hotspot";
            trayIcon.DoubleClick += new System.Windows.Forms.MouseEventHandler(Icon_MouseDoubleClick);
            // The icon image is read from the application's embedded resources.
            Stream iconStream = System.Windows.Application.GetResourceStream(new Uri("Images/GarralorHotSpot.ico",
                        UriKind.Relative)).Stream;
            trayIcon.Icon = new Icon(iconStream);

            trayIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();

            trayIcon.ContextMenuStrip.Items.Add("&Open Interface", null,
                new EventHandler(OpenButton_EventHandler));
            trayIcon.ContextMenuStrip.Items.Add("&Toggle Hotspot", null,
                new EventHandler(TrayToggleButton_EventHandler));
            trayIcon.ContextMenuStrip.Items.Add("&Shutdown Hotspot", null, 
                new EventHandler(ExitApplicationButton_EventHandler));
            
            trayIcon.Show();
        }

        //Initializes the day chooser selection box
        private void InitializeDayChooser()
        {
            // Adding the days in enum order lets GatherSettings cast SelectedIndex straight to
            // DayOfWeek and lets SetWeekDayTime select by value.
            WDayChooser.Items.Add(DayOfWeek.Sunday);
            WDayChooser.Items.Add(DayOfWeek.Monday);
            WDayChooser.Items.Add(DayOfWeek.Tuesday);
            WDayChooser.Items.Add(DayOfWeek.Wednesday);
            WDayChooser.Items.Add(DayOfWeek.Thursday);
            WDayChooser.Items.Add(DayOfWeek.Friday);
            WDayChooser.Items.Add(DayOfWeek.Saturday);
        }

        private void InitBranding()
        {
            string title = string.Empty;
            string brand = string.Empty;
            bool change = false;

            try
            {
                // Reads the Branding section of Settings.ini. Any read or parse failure leaves the
                // title and banner as they are, and ChangeBranding stays false.
                string location = AppDomain.CurrentDomain.BaseDirectory;
                string path = Path.Combine(location, "Settings.ini");
                IniFile ini = new IniFile(path);
                title = ini.IniReadValue("Branding", "Title");
                brand = ini.IniReadValue("Branding", "Branding");
                change = Boolean.Parse(ini.IniReadValue("Branding", "ChangeBranding"));
            }
            catch
            {
                //don't care
            }

            if (!string.IsNullOrEmpty(title)) Title = title;
            // The banner is replaced only when ChangeBranding parsed as true and a path is given.
            // new Uri requires an absolute path or URI, and any load failure is ignored.
            if (change && !string.IsNullOrEmpty(brand))
            {
                try
                {
                    System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri(brand);
                    image.EndInit();
                    BrandBanner.Source = image;
                }
                catch { }
            }
        }
        #endregion

        #region Events_Handlers(13)

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //Necessary to add at runtime or it will not show correctly when
            //attempting to open it from the tray panel
            ShowInTaskbar = true;
            // Brings the hotspot in line with AutoStartHotspot: it starts when auto-start is on
            // and the hotspot is stopped, and stops when auto-start is off and the hotspot is
            // running.
            DisplayMain();
            if (settings.AutoStartHotspot && !Hotspot.IsStarted())
                ToggleHotspot();
            if (!settings.AutoStartHotspot && Hotspot.IsStarted())
                ToggleHotspot();
        }

        //Opens the main window
        private void OpenButton_EventHandler(object sender, EventArgs e)
        {
            DisplayWindow();
        }

        //Opens the window
        private void Icon_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            DisplayWindow();
        }

        //Used by the Icon_MouseDoubleclick and OpenButton_EventHandler to reopen the window
        private void DisplayWindow()
        {
            // Restores the window from its minimized state, since closing it only minimizes.
            this.Visibility = Visibility.Visible;
            ShowInTaskbar = true;
            WindowState = System.Windows.WindowState.Normal;
            this.Focus();
        }

        //Allows access to the toggle button from the tray panel
        private void TrayToggleButton_EventHandler(object sender, EventArgs e)
        {
            // Unlike ToggleHotspot, this runs the toggle synchronously inside the menu click on
            // the UI thread.
            ToggleEnableHotspot();
        }

        //Shutsdown the program when the menu icon shutdown is selected
        private void ExitApplicationButton_EventHandler(object sender, EventArgs e)
        {
            try
            {
                // Aborting the UI thread first stops further UpdateUI calls during shutdown;
                // errors from Abort are ignored.
                UIUpdateThread.Abort();
            }
            catch { }
            StopKeyGeneration();
            StopInternetConnectionChecking();
            Stop();
            // The final settings are handed over before the window closes and the process shuts
            // down.
            ServiceCommunicator.SetSettings(settings);
            // Must be set before Close, or OnClosing would cancel the close and only minimize.
            shutdown = true;
            Close();
            // Disposing the tray icon removes it from the notification area.
            trayIcon.Dispose();
            Application.Current.Shutdown();
            if (launchNormal)
            {
                try
                {
                    string name = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    // The executable started when 3G mode is turned off is looked for in this
                    // application's own folder; failures to start it are ignored.
                    name = name.Substring(0, name.LastIndexOf("\\")) + "\\DorneRix.exe";
                    Process.Start(name);
                }
                catch {  }
            }
        }

        //Closes the window when the close button is clicked is selected
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Unless the exit handler set shutdown, closing is cancelled and the window is
            // minimized instead.
            if (!shutdown)
            {
                e.Cancel = true;
                WindowState = System.Windows.WindowState.Minimized;
                base.OnClosing(e);
            }
            else
                base.OnClosing(e);
        }

        //More button shows the next desired window, depending upon the current window
        private void MoreButton_Click(object sender, RoutedEventArgs e)
        {
            // Less (in the more view) and Cancel (in the settings view) both return to the main
            // view; unsaved settings edits are then overwritten by the next refresh.
            if (MoreButton.ButtonType.Equals(ButtonType.Less) || MoreButton.ButtonType.Equals(ButtonType.Cancel))
                DisplayMain();
            else
                DisplayMore();
        }

        //Set button shows the set window or attempts to verify and then display
        private void SetButton_Click(object sender, RoutedEventArgs e)
        {
            //Verify only if the account is not a guest
            if (!settings.GuestAccess)
            {
                // A pin is asked for only when guest access is off; the dialog gets the stored pin
                // and must return true.
                Advanced advanced = new Advanced(settings.AdminPin);
                if ((bool)advanced.ShowDialog()) DisplaySettings();
            }
            else DisplaySettings(); 
        }

        //Ok button saves and hides the settings window
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // In the Save role, the fields are validated, the new settings are gathered, the view
            // goes back to main, and SaveSettings applies them while the wait window covers any
            // hotspot restart.
            if (OkButton.ButtonType == ButtonType.Save)
            {
                //if everything is ok save
                if (ValidateFields())
                {
                    //show busy grid for hotspot toggle
                    WaitMessage wait = new WaitMessage();
                    wait.Owner = this;
                    wait.ShowActivated = true;
                    wait.Show();

                    this.IsEnabled = false;
                    Cursor = System.Windows.Input.Cursors.Wait;

                    // Settings must be gathered before SaveSettings, which compares them with the
                    // current ones.
                    GarralorWiFiHotspotSettings newsettings = GatherSettings();

                    // Switching to main clears settingsViewed, so later refreshes show the saved
                    // values.
                    DisplayMain();

                    //save the settings
                    SaveSettings(newsettings);


                    Cursor = System.Windows.Input.Cursors.Arrow;
                    this.IsEnabled = true;
                    Activate();
                    wait.Close();
                }
            }
            //Cancels
            else if (OkButton.ButtonType == ButtonType.Ok && MoreButton.ButtonType == ButtonType.Less)
                DisplayMain();
            else
                this.Close();
        }

        //Generates a new key immediately
        private void GenKeyNow_Click(object sender, RoutedEventArgs e)
        {
            // Applies a new key at once and forces the controls to show it.
            GenerateKeyNow();
            refreshSettings = true;
        }

        //Checks whether the index selected is the key now
        //if it is regenerate a new key but keep the selected index where
        //it was before
        private void GenerateChooser_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 6 is an action and not a schedule. The selection goes back to the previous
            // index, which raises this handler again through the else branch, and a key is then
            // generated.
            if (GenerateChooser.SelectedIndex == 6)
            {
                GenerateChooser.SelectedIndex = prevSelectedIndex;
                GenKeyNow_Click(sender, new RoutedEventArgs());
            }
            else prevSelectedIndex = GenerateChooser.SelectedIndex;
            SetSelectionVisibility();
        }

        //Displays the advanced page for when the pin is clicked
        private void PinBox_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The dialog is opened without a stored pin. On OK its Pin becomes the text of the pin
            // box, which is saved only with the other settings.
            Advanced advanced = new Advanced(null);
            if ((bool)advanced.ShowDialog()) PinBox.Text = advanced.Pin;
        }

        //Toggles the hotspot if it is clicked
        private void IndicatorGrid_Click(object sender, EventArgs e)
        {
            ToggleHotspot();
        }

        private void AllowIACheck_Click(object sender, RoutedEventArgs e)
        {
            // Turning internet access on restores the saved "only with internet" value; turning it
            // off clears and hides the box, so GatherSettings stores false.
            if ((bool)AllowIACheck.IsChecked)
            {
                InetADCheck.IsEnabled = true;
                InetADCheck.IsChecked = settings.OnlyWithInternetAccess;
                grd_InetADCheck.Visibility = Visibility.Visible;
            }
            else
            {
                InetADCheck.IsEnabled = false;
                InetADCheck.IsChecked = false;
                grd_InetADCheck.Visibility = Visibility.Collapsed;
            }
        }

        private void ShareChoose_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // After the first fill, choosing the priority entry opens the priorities editor with
            // saved and current adapters merged. On OK the result is resolved, cached and written
            // to DevicePriorities.xml; on cancel nothing changes.
            if ((string)ShareChoose.SelectedItem == "Prioritize Shared Connections" && initdone)
            {
                PrioritiesWindow priorities = new PrioritiesWindow();
                priorities.SetItems(GetPriorities());
                bool? ret = priorities.ShowDialog();
                if ((bool)ret)
                {
                    this.priorities = priorities.GetPriorities();
                    this.priorities.ResolvePriorities();
                    WritePriorities(this.priorities);
                }
            }
        }

        private void DailyTimeVal_LostFocus(object sender, RoutedEventArgs e)
        {
            SetTime(DailyTimeVal, DailyAM, DailyPM);
        }

        private void WeekTimeVal_LostFocus(object sender, RoutedEventArgs e)
        {
            SetTime(WeekTimeVal, WeekAM, WeekPM);
        }

        private void SetTime(System.Windows.Controls.TextBox box, RadioButton am, RadioButton pm)
        {
            TimeSpan Time;
            // Normalizes typed text to "HH:MM" and sets AM or PM. For example, 24:30 becomes 00:30
            // AM and 13:05 becomes 01:05 PM. Any value under 12, such as "0730", selects AM, so a
            // PM time must be typed in 24-hour form or the PM button picked afterwards.
            if (NormalizeToTimeSpan(box.Text, out Time))
            {
                if (Time >= new TimeSpan(24, 0, 0))
                {
                    Time -= new TimeSpan(24, 0, 0);
                    pm.IsChecked = false;
                    am.IsChecked = true;
                }
                else if (Time >= new TimeSpan(12, 0, 0))
                {
                    if (Time.Hours != 12)
                        Time = Time - new TimeSpan(12, 0, 0);
                    pm.IsChecked = true;
                    am.IsChecked = false;
                }
                else
                {
                    am.IsChecked = true;
                    pm.IsChecked = false;
                }
                // Keeps the "hh:mm" part of "hh:mm:ss".
                box.Text = Time.ToString().Substring(0,5);
            }
            else
            {
                MessageBox.Show("Error, Time entered must be in one of the following formats:" + Environment.NewLine +
                    "HHMM, HH:MM or HH. where HH is between 00 and 24, and MM is between 00 and 59" + Environment.NewLine,
                    "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        private bool NormalizeToTimeSpan(string time, out TimeSpan Time)
        {
            // Accepted forms are digits around a colon, exactly four digits, or exactly two
            // digits, with hours 0 to 24 and minutes 0 to 59. For example, "7:5" gives 07:05,
            // "0730" gives 07:30, "19" gives 19:00, and "730" is rejected for its length.
            if (time.Contains(":"))
            {
                string hrs = time.Substring(0, time.IndexOf(":"));
                string min = time.Substring(time.IndexOf(":") + 1);
                try
                {
                    int chrs = int.Parse(hrs);
                    int cmin = int.Parse(min);
                    if (chrs <= 24 && cmin < 60)
                    {
                        Time = new TimeSpan(chrs, cmin, 0);
                        return true;
                    }
                    else
                    {
                        Time = new TimeSpan();
                        return false;
                    }
                }
                catch
                {
                    Time = new TimeSpan();
                    return false;
                }
            }
            else
            {
                try
                {
                    if (time.Length == 4)
                    {
                        string hrs = time.Substring(0, 2);
                        string min = time.Substring(2);
                        int chrs = int.Parse(hrs);
                        int cmin = int.Parse(min);
                        if (chrs <= 24 && cmin < 60)
                        {
                            Time = new TimeSpan(chrs, cmin, 0);
                            return true;
                        }
                        else
                        {
                            Time = new TimeSpan();
                            return false;
                        }
                    }
                    else if (time.Length == 2)
                    {
                        int chrs = int.Parse(time);
                        if (chrs <= 24)
                        {
                            Time = new TimeSpan(int.Parse(time), 0, 0);
                            return true;
                        }
                        else
                        {
                            Time = new TimeSpan();
                            return false;
                        }
                    }
                    Time = new TimeSpan();
                    return false;
                }
                catch
                {
                    Time = new TimeSpan();
                    return false;
                }
            }
        }

        #endregion

        #region Key_Generation(5)

        /// <summary>
        /// Lets CheckPassword pass a generated key to ChangeKey on the UI thread through
        /// Dispatcher.Invoke.
        /// </summary>
        private delegate void ChangeKeyDelegate(string key);

        /// <summary>
        /// Generates and applies a key on the calling thread.
        /// </summary>
        private void GenerateKeyNow()
        {
            ChangeKey(GenerateNewKey());
        }

        /// <summary>
        /// Polls every 30 seconds. When no periodic schedule is set, it asks the UI thread to run
        /// StopKeyGeneration, which aborts this very thread. A due key is generated here and
        /// applied on the UI thread.
        /// </summary>
        private void CheckPassword()
        {
            while (true)
            {
                if (!(settings.GenerateNewKeyHourly || settings.GenerateNewKeyDaily
                       || settings.GenerateNewKeyWeekly || settings.GenerateNewKeyMonthly))
                    Dispatcher.Invoke(new Action(StopKeyGeneration));
                if(CompareTimeWithNow())
                {
                    Dispatcher.Invoke(new ChangeKeyDelegate(ChangeKey),
                        new object[]{ GenerateNewKey() });
                }
                Thread.Sleep(new TimeSpan(0, 0, 30));
            }
        }

        /// <summary>
        /// Hourly means more than one hour since the last key. Daily means a later calendar day and
        /// DailyGenTime reached; with the last key at 09:00 Monday and 08:00 set, Tuesday at 07:59
        /// gives false and 08:00 gives true. Weekly also needs the chosen weekday. Monthly only
        /// compares month numbers, so January 31 to February 1 counts.
        /// </summary>
        private bool CompareTimeWithNow()
        {
            DateTime lastGen = settings.KeyLastGenerated;
            DateTime now = DateTime.Now;
            return ( settings.GenerateNewKeyHourly && now - lastGen > new TimeSpan(1,0,0)) ||
                    (settings.GenerateNewKeyDaily && now.Date > lastGen.Date
                        && settings.DailyGenTime <= now.TimeOfDay) ||
                    (settings.GenerateNewKeyWeekly && now.Date > lastGen.Date
                        && now.DayOfWeek == settings.WeeklyGenDay 
                        && settings.WeeklyGenTime <= now.TimeOfDay) ||
                    (settings.GenerateNewKeyMonthly && now.Month != lastGen.Month);
        }

        /// <summary>
        /// Builds an 8-character key. Each character takes 4 random bytes from
        /// RandomNumberGenerator, reads them as an unsigned number and reduces it modulo 62; for
        /// example, 1000 gives 1000 % 62 = 8, which picks the ninth character of the shuffled
        /// alphabet.
        /// </summary>
        public string GenerateNewKey()
        {
            //just to get a more random key
            string readable = RandomizeString(RandomizeString(RandomizeString(this.readable)));
            string key = "";
            using (RandomNumberGenerator indexGen = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < 8; i++)
                {
                    indexGen.GetBytes(buffer);
                    key += readable[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)readable.Length)];
                }
            }
            return key;
        }

        /// <summary>
        /// OrderBy computes one random true or false key per character and sorts stably, so each
        /// call splits the characters into two groups, false first, and keeps the original order
        /// within each group.
        /// </summary>
        private string RandomizeString(string source)
        {
            Random rand = new Random();
            return new string(source.OrderBy(s => rand.Next(2) % 2 == 0).ToArray());
        }

        private void ChangeKey(string key)
        {
            // The key and its time are stored and saved only when the hotspot accepts the new
            // password. After a failure KeyLastGenerated stays old, so the schedule check stays
            // true and retries at the next poll.
            if (Hotspot.SetPassword(key))
            {
                // The time and key are updated together under a lock on the settings object, then
                // written to Settings.ini.
                lock (settings)
                {
                    settings.KeyLastGenerated = DateTime.Now;
                    settings.Key = key;
                    SaveToFile(settings);
                }
            }

        }

        /// <summary>
        /// Same four-flag test as SaveSettings and CheckPassword; the on-startup option does not
        /// count.
        /// </summary>
        private bool KeyGenerationNeeded()
        {
            return (settings.GenerateNewKeyHourly || settings.GenerateNewKeyDaily
                    || settings.GenerateNewKeyWeekly || settings.GenerateNewKeyMonthly);
        }

        /// <summary>
        /// A Thread can be started only once, so this relies on StopKeyGeneration having set the
        /// field to null; only then is a fresh thread built.
        /// </summary>
        private void StartKeyGeneration()
        {
            if (KeyGenerator == null)
                KeyGenerator = new Thread(CheckPassword);
            KeyGenerator.Start();
        }

        /// <summary>
        /// Abort errors are ignored, and the field is always cleared so that the next start builds
        /// a new thread.
        /// </summary>
        private void StopKeyGeneration()
        {
            if (KeyGenerator != null)
            {
                try
                {
                    KeyGenerator.Abort();
                }
                catch
                {
                }
            }
            KeyGenerator = null;
        }

        #endregion

        #region ICS_Management(6)
        private void StartInternetConnectionChecking()
        {
            // A checker that is still running, such as the one that restarts the hotspot, is
            // replaced and not left beside the new one.
            StopInternetConnectionChecking();
            // A new thread each time, since an aborted Thread cannot be restarted.
            ICSChecker = new Thread(CheckInternetConnection);
            ICSChecker.Start();
        }

        private void StopInternetConnectionChecking()
        {
            // The field is not cleared. When the checker calls this on itself, Abort ends its own
            // loop.
            if (ICSChecker != null)
            {
                try
                {
                    ICSChecker.Abort();
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs every 5 seconds while both internet options are on and the hotspot is running or
        /// was stopped by this checker. If the shared adapter loses internet while running, the
        /// checker stops the hotspot and marks it to restart. If internet returns while stopped and
        /// marked, it starts it again. The flags are set before each toggle so that Stop sees
        /// stopByIAD.
        /// </summary>
        private void CheckInternetConnection()
        {
            while (true)
            {
                if (settings.AllowInternetAccess && settings.OnlyWithInternetAccess 
                        && (Hotspot.IsStarted() || stopByIAD))
                {
                    SharableConnection conn = settings.ConnectedDevice;
                    if (conn != null && conn.Guid != Guid.Empty)
                    {
                        NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                        foreach (NetworkInterface net in interfaces)
                        {
                            // The shared device is found among the current adapters by comparing
                            // Guids.
                            if (conn.Guid == new Guid(net.Id))
                            {
                                if (!InterfaceHasInternetConnection(net))
                                {
                                    if (Hotspot.IsStarted())
                                    {
                                        stopByIAD = true;
                                        shouldRun = true;
                                        Dispatcher.Invoke(new Action(ToggleEnableHotspot));
                                    }
                                }
                                else if (!Hotspot.IsStarted() && shouldRun)
                                {
                                    shouldRun = false;
                                    stopByIAD = true;
                                    Dispatcher.Invoke(new Action(ToggleEnableHotspot));
                                }
                            }
                        }
                    }
                    else
                    {
                        if (Hotspot.IsStarted()) Dispatcher.Invoke(new Action(ToggleEnableHotspot));
                    }
                }
                else StopInternetConnectionChecking();
                Thread.Sleep(new TimeSpan(0, 0, 5));
            }
        }

        /// <summary>
        /// True when any connection's Guid equals the adapter's Id read as a Guid.
        /// </summary>
        private bool ConnectionsContainsAdapter(IEnumerable<SharableConnection> connections, NetworkInterface adapter)
        {
            foreach(SharableConnection sc in connections)
                if (sc.Guid == new Guid(adapter.Id)) return true;
            return false;
        }

        private bool InterfaceHasInternetConnection(NetworkInterface adapter)
        {
            // An adapter counts as online when the traced route to any of three public hosts,
            // tried in order, passes through one of its gateways; the first match ends the test.
            string[] testAddresses = new string[] { "www.bing.com", "www.google.com", "www.yahoo.com" };
            foreach (string website in testAddresses)
            if (RouteContainsGateWay(adapter, website)) return true;
            return false;
        }


        private bool RouteContainsGateWay(NetworkInterface adapter, string website)
        {
            // A route that leaves through another adapter does not contain this adapter's gateway,
            // so the adapter reads as offline even when the machine itself is online.
            GatewayIPAddressInformationCollection gateways = adapter.GetIPProperties().GatewayAddresses;
            IEnumerable<System.Net.IPAddress> route = TraceRoute(website);
            foreach (GatewayIPAddressInformation giai in gateways)
            {
                if (route.Contains(giai.Address)) return true;
            }
            return false;
        }


        /// <summary>
        /// Resolves the host and traces each address in turn until one trace reaches its
        /// destination. A DNS failure, or no trace reaching its target, gives an empty route.
        /// </summary>
        private IEnumerable<IPAddress> TraceRoute(string hostNameOrAddress)
        {
            bool success;
            System.Net.IPAddress[] ipList;
            try
            {
                ipList = System.Net.Dns.GetHostAddresses(hostNameOrAddress);
            }
            catch
            {
                return new List<IPAddress>();
            }
            foreach (System.Net.IPAddress ip in ipList)
            {
                IEnumerable<IPAddress> route = TraceRouteRec(ip, 1, out success);
                if (success) return route;
            }
            //Never found
            return new List<IPAddress>();
        }

        /// <summary>
        /// Sends a ping with the given TTL, the don't-fragment option and a 100 ms timeout.
        /// Reaching the target adds it and ends the trace with success. An expired TTL adds the
        /// replying router and recurses with TTL one higher. Any other status ends the trace
        /// without success, and TraceRoute then discards the hops. For example, router A, then
        /// router B, then the target gives [A, B, target].
        /// </summary>
        private IEnumerable<IPAddress> TraceRouteRec(IPAddress website, int ttl, out bool success)
        {
            const string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";

            try
            {
                Ping pingSender = new Ping();
                PingOptions options = new PingOptions(ttl, true);
                byte[] buffer = Encoding.ASCII.GetBytes(data);
                PingReply reply = pingSender.Send(website, 100, buffer, options);
                List<IPAddress> hops = new List<IPAddress>();
                if (reply.Status == IPStatus.Success)
                {
                    hops.Add(reply.Address);
                    success = true;
                }
                else if (reply.Status == IPStatus.TtlExpired)
                {
                    hops.Add(reply.Address);
                    hops.AddRange(TraceRouteRec(website, ttl + 1, out success));
                }
                else success = false;
                return hops;
            }
            catch {
                success = false;
                return new List<IPAddress>();
            } 
        }

        #endregion

        #region Connection_Priorities(4)

        /// <summary>
        /// Merges saved priorities with every current adapter except the virtual ones. New ones
        /// are numbered from 1 in discovery order, and ResolvePriorities then settles the final
        /// order.
        /// </summary>
        private SortedPriorityConnectionSet GetPriorities()
        {
            // Saved entries come first, so a current adapter is added only when the set does not
            // already contain it by the set's own comparison.
            SortedPriorityConnectionSet returnSet = ReadPriorities();
            int count = 1;
            foreach (SharableConnection conn in Hotspot.GetConnections())
            {
                // Adapters whose name contains "virtual", in any letter case, are left out.
                if (!conn.DeviceName.ToLower().Contains("virtual"))
                {
                    // The count rises only for adapters kept, so new entries are numbered 1, 2, 3
                    // and so on without gaps.
                    PriorityConnection connection = new PriorityConnection(conn, count++);
                    connection.Exclude = false;
                    if (!returnSet.Contains(connection))
                        returnSet.Add(connection);
                }
            }
            returnSet.ResolvePriorities();
            return returnSet;
        }

        private SortedPriorityConnectionSet ReadPriorities()
        {
            string priPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            priPath = priPath.Substring(0, priPath.LastIndexOf("\\")) + "\\DevicePriorities.xml";
            // A missing file, or any read or parse error, gives an empty set.
            if (File.Exists(priPath))
            {
                try
                {
                    SortedPriorityConnectionSet connections =
                        new SortedPriorityConnectionSet(new PriorityConnectionComparator());
                    FileStream file = new FileStream(priPath, FileMode.Open);
                    using StreamReader reader = new StreamReader(file);
                    XDocument doc = XDocument.Parse(reader.ReadToEnd());
                    reader.Close();

                    XElement priorities = doc.Root;
                    if (priorities != null && priorities.HasElements)
                    {
                        foreach (XElement current in priorities.Elements("Connection"))
                        {
                            // Each Connection element must carry Priority, DeviceName, Guid, Name
                            // and Exclude. A missing element throws into the catch, and the whole
                            // file then reads as empty.
                            int prior = Convert.ToInt32(current.Element("Priority").Value);
                            // Entries with priority 0 are skipped, and duplicates are added only
                            // once.
                            if (prior != 0)
                            {
                                SharableConnection sc = new SharableConnection()
                                {
                                    DeviceName = current.Element("DeviceName").Value,
                                    Guid = new Guid(current.Element("Guid").Value),
                                    Name = current.Element("Name").Value
                                };
                                PriorityConnection pc = new PriorityConnection(sc, prior);
                                pc.Exclude = Convert.ToBoolean(current.Element("Exclude").Value);
                                if (!connections.Contains(pc))
                                    connections.Add(pc);
                            }
                        }
                    }
                    return connections;
                }
                catch { return new SortedPriorityConnectionSet(new PriorityConnectionComparator()); }
            }
            else return new SortedPriorityConnectionSet(new PriorityConnectionComparator());
        }

        private void WritePriorities(BERFAC.SortedSet<PriorityConnection> connections)
        {
            // Writes a ConnectionPriorities root with one Connection element per entry, in set
            // order, using the element names that ReadPriorities expects.
            XElement document = new XElement("ConnectionPriorities");
            foreach (PriorityConnection current in connections)
            {
                XElement element = new XElement("Connection");
                element.Add(new XElement("DeviceName", current.DeviceName));
                element.Add(new XElement("Guid", current.Guid.ToString()));
                element.Add(new XElement("Name", current.Name));
                element.Add(new XElement("Priority", current.Priority));
                element.Add(new XElement("Exclude", current.Exclude));
                document.Add(element);
            }
             try
             {
                string name = System.Reflection.Assembly.GetExecutingAssembly().Location;
                name = name.Substring(0, name.LastIndexOf("\\")) + "\\DevicePriorities.xml";
                 // FileMode.Create replaces any earlier file; a write failure only shows a
                 // message.
                 StreamWriter writer = new StreamWriter(new FileStream(name, FileMode.Create));
                 writer.Write(document.ToString());
                 writer.Close();
             }
             catch
             {
                MessageBox.Show("Could not save priorities.", Title, MessageBoxButton.OK,
                    MessageBoxImage.Hand);
             }
        }

        #endregion
    }
}
