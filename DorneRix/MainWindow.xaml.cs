/*
 * Runs the main window of a Wi-Fi hotspot manager. A loop on a second thread marshals onto the UI
 * thread every 2.5 seconds, fetches settings from ServiceCommunicator and pushes them into three
 * panels (main, more, settings). While the settings panel is open, that poll leaves the editable
 * fields alone unless refreshSettings asks for one repaint. Saving validates the fields, builds a
 * fresh settings object from the controls and sends it back, and starting or stopping the hotspot
 * goes through the service before forcing a repaint. Closing the window only minimizes it until
 * the exit handler sets shutdown; times appear as 12-hour "hh:mm" text with AM/PM buttons and are
 * stored as 24-hour TimeSpans.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BERFAC;
using GarralorWiFiHost;
using System.Threading;
using System.Security.Principal;
using System.Security.Permissions;
using System.IO;

namespace DorneRix
{
	public partial class MainWindow : Window
	{
		// Variables
		private Thread UIUpdateThread;
		/// <summary>
		/// Latest settings from the service, replaced on every poll; GatherSettings copies
		/// MaxPeers, DebugMode, HostingDevice and the connection list from this copy.
		/// </summary>
		private GarralorWiFiHotspotSettings settings = new GarralorWiFiHotspotSettings();
		/// <summary>
		/// True only while the settings panel is shown; SetUI then skips the editable fields so the
		/// user's edits survive the poll.
		/// </summary>
		private bool settingsViewed;
		/// <summary>
		/// One-shot request that lets the next SetUI repaint every field even on the settings
		/// panel; SetUI clears it after that pass.
		/// </summary>
		private bool refreshSettings;
		/// <summary>
		/// True until the first connection list arrives: the first list rebuilds ShareChoose, later
		/// lists are merged into it.
		/// </summary>
		private bool setNotUpdate = true;

		private WpfNotifyIcon trayIcon;
		/// <summary>
		/// Set only by the exit handler, so OnClosing lets the window really close instead of
		/// minimizing it.
		/// </summary>
		private bool shutdown;
		/// <summary>
		/// Last schedule index chosen in GenerateChooser, restored when the "generate now" entry at
		/// index 6 is picked.
		/// </summary>
		private int prevSelectedIndex;
		/// <summary>
		/// Set by SaveSettings when the saved settings have Is3GMode; makes the exit handler start
		/// NordaTra.exe after shutting down.
		/// </summary>
		private bool launchMode;
		/// <summary>
		/// Becomes true after the first SetOrUpdateShareChoose, so filling the list for the first
		/// time cannot open the priorities dialog.
		/// </summary>
		private bool initdone;

		public MainWindow()
		{
			string serviceEXELocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
			int res = 0;
			// Directory of the running assembly, cut at the last backslash, plus the XML name;
			// e.g. C:\App\DorneRix.exe gives C:\App\GarralorWiFiHotspot.xml.
			string configLocation = serviceEXELocation.Substring(0, serviceEXELocation.LastIndexOf("\\")) + "\\GarralorWiFiHotspot.xml";
			res = com.softwarekey.ClientLib.InstantPLUS.Ip2LibManaged.CallInstantPLUS(0, "<INSTANTPLUS_KEY>", configLocation);

			// Any result other than this exact value shuts the application down before any
			// control, tray icon or thread is created.
			if (res != 9512)
			{
				Application.Current.Shutdown();
			}
			else
			{
				InitializeComponent();
				InitTrayIcon();
				// The day list must be filled before the poll starts, because SetWeekDayTime
				// selects a DayOfWeek item in it.
				InitializeDayChooser();

				// The loop never ends on its own; only the exit handler stops it, by aborting it.
				UIUpdateThread = new Thread(new ThreadStart(ThreadedUIUpdate));
				UIUpdateThread.Start();

				InitBranding();
			}
		}

		/// <summary>
		/// Builds a new settings object from the settings panel controls, keeping values that have
		/// no control here from the last polled settings.
		/// </summary>
		private GarralorWiFiHotspotSettings GatherSettings()
		{
			var rval = new GarralorWiFiHotspotSettings();
			rval.MaxPeers = settings.MaxPeers;
			rval.DebugMode = settings.DebugMode;
			rval.SSID = SetSSIDText.Text;
			rval.Key = SetKeyText.Text;
			// A named device is looked up by its display name in the last polled connection list.
			// The priority entry instead stores a placeholder connection with an empty Guid and
			// sets UsePriorities.
			if ((string)ShareChoose.SelectedItem != "Prioritize Shared Connections")
			{
				rval.ConnectedDevice = settings.SharableConnections.Where(sc => (string)ShareChoose.SelectedItem == sc.DeviceName).First();
				rval.UsePriorities = false;
			}
			else
			{
				rval.ConnectedDevice = new SharableConnection() { DeviceName = "Prioritize Shared Connections", Guid = Guid.Empty, Name = "None" };
				rval.UsePriorities = true;
			}
			rval.HostingDevice = settings.HostingDevice;
			rval.AutoStartHotspot = (bool)AutoStart.IsChecked;
			rval.DisplayKey = (bool)KeyCheck.IsChecked;
			rval.AllowInternetAccess = (bool)AllowIACheck.IsChecked;
			// GuestACheck is inverted: checked means GuestAccess is false, the same inversion
			// SetUI applies, and SetButton_Click asks for the PIN only when GuestAccess is false.
			rval.GuestAccess = !(bool)GuestACheck.IsChecked;
			rval.AdminPin = PinBox.Text;
			rval.Is3GMode = (bool)ModeCheck.IsChecked;
			rval.OnlyWithInternetAccess = (bool)InetADCheck.IsChecked;
			//Generate Key schedule...
			if (GenerateChooser.SelectedIndex == 0) //off
			{
				// The index order matches SetUI's mapping back from the flags: 0 off, 1 hourly, 2
				// daily, 3 weekly, 4 monthly, 5 startup. Each branch sets exactly one flag or
				// none, and an index outside 0 to 5 leaves all five at their defaults.
				rval.GenerateNewKeyHourly = false;
				rval.GenerateNewKeyDaily = false;
				rval.GenerateNewKeyWeekly = false;
				rval.GenerateNewKeyMonthly = false;
				rval.GenerateNewKeyOnStartup = false;
			}
			else if (GenerateChooser.SelectedIndex == 1) //Hourly
			{
				rval.GenerateNewKeyHourly = true;
				rval.GenerateNewKeyDaily = false;
				rval.GenerateNewKeyWeekly = false;
				rval.GenerateNewKeyMonthly = false;
				rval.GenerateNewKeyOnStartup = false;
			}
			else if (GenerateChooser.SelectedIndex == 2) //Daily
			{
				rval.GenerateNewKeyHourly = false;
				rval.GenerateNewKeyDaily = true;
				rval.GenerateNewKeyWeekly = false;
				rval.GenerateNewKeyMonthly = false;
				rval.GenerateNewKeyOnStartup = false;
			}
			else if (GenerateChooser.SelectedIndex == 3) //Weekly
			{
				rval.GenerateNewKeyHourly = false;
				rval.GenerateNewKeyDaily = false;
				rval.GenerateNewKeyWeekly = true;
				rval.GenerateNewKeyMonthly = false;
				rval.GenerateNewKeyOnStartup = false;
			}
			else if (GenerateChooser.SelectedIndex == 4) //Monthly
			{
				rval.GenerateNewKeyHourly = false;
				rval.GenerateNewKeyDaily = false;
				rval.GenerateNewKeyWeekly = false;
				rval.GenerateNewKeyMonthly = true;
				rval.GenerateNewKeyOnStartup = false;
			}
			else if (GenerateChooser.SelectedIndex == 5) //Startup
			{
				rval.GenerateNewKeyHourly = false;
				rval.GenerateNewKeyDaily = false;
				rval.GenerateNewKeyWeekly = false;
				rval.GenerateNewKeyMonthly = false;
				rval.GenerateNewKeyOnStartup = true;
			}
			// The cast works because InitializeDayChooser adds the days Sunday first, so list
			// index 0 to 6 equals the DayOfWeek value.
			rval.WeeklyGenDay = (DayOfWeek)WDayChooser.SelectedIndex;
			// The text is read as "HH:MM": the first two characters are the hour and everything
			// after the colon is the minute. A PM time adds 12, so "03:30" with PM gives 15:30, and
			// "12:15" with PM stays 12:15.
			int hour = int.Parse(DailyTimeVal.Text.Substring(0, 2));
			int min = int.Parse(DailyTimeVal.Text.Substring(3));
			if ((bool)DailyPM.IsChecked && hour != 12)
			{
				hour += 12;
			}
			rval.DailyGenTime = new TimeSpan(hour, min, 0);

			// The weekly time is parsed the same way, reusing hour and min.
			hour = int.Parse(WeekTimeVal.Text.Substring(0, 2));
			min = int.Parse(WeekTimeVal.Text.Substring(3));
			if ((bool)WeekPM.IsChecked && hour != 12)
			{
				hour += 12;
			}
			rval.WeeklyGenTime = new TimeSpan(hour, min, 0);
			return rval;
		}

		private delegate void SaveSettingsDelegate(BERFAC.GarralorWiFiHotspotSettings settings);
		/// <summary>
		/// On a failed save the error is shown and the window keeps running with the old settings.
		/// A successful save with Is3GMode marks launchMode and runs the exit path, which stops the
		/// hotspot, shuts down and starts NordaTra.exe.
		/// </summary>
		private void SaveSettings(GarralorWiFiHotspotSettings settings)
		{
			if (!ServiceCommunicator.SetSettings(settings))
			{
				MessageBox.Show("Unable to save settings.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}

			if (settings.Is3GMode)
			{
				launchMode = true;
				ExitApplicationButton_EventHandler(this, EventArgs.Empty);
			}
		}

		private void GenerateKeyNow()
		{
			// The service call runs on its own thread so the window keeps responding; a failure
			// message box is then raised from that thread.
			Thread t = new Thread(new ThreadStart(GenerateKeyNowThread));
			t.Start();
		}

		private void GenerateKeyNowThread()
		{
			if (!ServiceCommunicator.GenerateKeyNow())
			{
				MessageBox.Show("Unable to generate new key at this moment", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		/// <summary>
		/// Collects every problem into one message instead of stopping at the first, then shows it
		/// and returns false. The SSID must be 1 to 32 characters and the key 8 to 64.
		/// </summary>
		private bool ValidateFields()
		{
			string errorStr = string.Empty;
			if (SetSSIDText.Text.Length <= 0)
			{
				errorStr += "SSID is required." + Environment.NewLine;
			}
			if (SetSSIDText.Text.Length > 32)
			{
				errorStr += "SSID can not be longer than 32 characters." + Environment.NewLine;
			}
			if (SetKeyText.Text.Length < 8)
			{
				errorStr += "Wireless Key must be at least 8 characters." + Environment.NewLine;
			}
			if (SetKeyText.Text.Length > 64)
			{
				errorStr += "Wireless can not be longer than 64 characters." + Environment.NewLine;
			}
			//valid?
			if (GenerateChooser.SelectedIndex == 2) //Daily
			{
				// A daily schedule needs a non-empty time and one of its AM/PM buttons checked.
				if (!string.IsNullOrEmpty(DailyTimeVal.Text) && (((bool)DailyPM.IsChecked) || ((bool)DailyAM.IsChecked) == true))
				{
					//Ok
				}
				else
				{
					errorStr += "A time must be entered to auto-generate keys daily." + Environment.NewLine;
				}
			}
			if (GenerateChooser.SelectedIndex == 3) //Weekly
			{
				// A weekly schedule also needs a day picked in WDayChooser.
				if (!(WDayChooser.SelectedValue == null) && (!string.IsNullOrEmpty(WeekTimeVal.Text) && (((bool)WeekAM.IsChecked) || ((bool)WeekPM.IsChecked) == true)))
				{
					//Ok
				}
				else
				{
					errorStr += "A day and a time must be entered to auto-generate keys weekly." + Environment.NewLine;
				}
			}
			// GatherSettings reads both times as "HH:MM", so each must parse in that form.
			int value;
			// A text shorter than three characters fails before Substring can run. "07:45" passes,
			// while "9:30" fails because index 2 is '3' rather than ':'.
			if (DailyTimeVal.Text.Length < 3 || DailyTimeVal.Text[2] != ':' || !int.TryParse(DailyTimeVal.Text.Substring(0, 2), out value) || !int.TryParse(DailyTimeVal.Text.Substring(3), out value))
			{
				errorStr += "The daily auto generate time is not in a correct format." + Environment.NewLine;
			}
			if (WeekTimeVal.Text.Length < 3 || WeekTimeVal.Text[2] != ':' || !int.TryParse(WeekTimeVal.Text.Substring(0, 2), out value) || !int.TryParse(WeekTimeVal.Text.Substring(3), out value))
			{
				errorStr += "The weekly auto generate time is not in a correct format." + Environment.NewLine;
			}
			if (!string.IsNullOrEmpty(errorStr))
			{
				MessageBox.Show(errorStr, "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return false;
			}
			else
			{
				return true;
			}
		}

		#region "Page Control Functions"
		/// <summary>
		/// The three panels share two buttons whose ButtonType decides what a click does: main
		/// shows More and Ok, more shows Less, settings shows Cancel and Save. Leaving the settings
		/// panel clears settingsViewed, so the poll resumes overwriting its fields.
		/// </summary>
		private void DisplayMain()
		{
			MainGrid.Visibility = Visibility.Visible;
			MoreGrid.Visibility = Visibility.Hidden;
			SettingsGrid.Visibility = Visibility.Hidden;
			MoreButton.ButtonType = ButtonType.More;
			OkButton.ButtonType = ButtonType.Ok;
			MoreButton.Visibility = System.Windows.Visibility.Visible;
			SetButton.Visibility = System.Windows.Visibility.Visible;
			settingsViewed = false;
		}

		private void DisplayMore()
		{
			MainGrid.Visibility = Visibility.Hidden;
			MoreGrid.Visibility = Visibility.Visible;
			SettingsGrid.Visibility = Visibility.Hidden;
			MoreButton.ButtonType = ButtonType.Less;
			// OkButton keeps the type it had before; OkButton_Click returns to main when it is Ok
			// and MoreButton is Less.
			SetButton.Visibility = System.Windows.Visibility.Hidden;
			settingsViewed = false;
		}

		private void DisplaySettings()
		{
			MainGrid.Visibility = Visibility.Hidden;
			MoreGrid.Visibility = Visibility.Hidden;
			SettingsGrid.Visibility = Visibility.Visible;
			MoreButton.ButtonType = ButtonType.Cancel;
			OkButton.ButtonType = ButtonType.Save;
			MoreButton.Visibility = System.Windows.Visibility.Visible;
			SetButton.Visibility = System.Windows.Visibility.Hidden;
			settingsViewed = true;
		}
		#endregion

		#region "ToggleHotspot Functions"
		public void ToggleHotspot()
		{
			// The new thread only invokes back onto the UI thread, so ToggleEnableHotspot always
			// runs on the dispatcher; the tray menu calls it directly.
			Thread t = new Thread(new ThreadStart(CallToggleEnableHotspot));
			t.Start();
		}

		private void CallToggleEnableHotspot()
		{
			this.Dispatcher.Invoke(new Action(ToggleEnableHotspot));
		}

		/// <summary>
		/// Shows a wait window and disables this one during the blocking service call, and every
		/// exit path closes the wait window and re-enables this one. Whether to stop or start is
		/// decided by IsStarted from the most recent poll.
		/// </summary>
		private void ToggleEnableHotspot()
		{
			//Create wait message
			WaitMessage waitMsg = new WaitMessage();
			waitMsg.Owner = this;
			waitMsg.ShowActivated = true;
			waitMsg.Show();
			this.IsEnabled = false;
			this.Cursor = Cursors.Wait;
			if (settings.IsStarted)
			{
				if (!BERFAC.ServiceCommunicator.Stop())
				{
					//error
					this.IsEnabled = true;
					waitMsg.Close();
					this.Activate();
					this.Cursor = Cursors.Arrow;
					MessageBox.Show("Could not stop ICS.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
					return;
				}
			}
			else
			{
				if (!BERFAC.ServiceCommunicator.Start(settings))
				{
					//error
					this.IsEnabled = true;
					waitMsg.Close();
					this.Activate();
					this.Cursor = Cursors.Arrow;
					MessageBox.Show("Could not start ICS.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
					return;
				}
			}
			this.IsEnabled = true;
			waitMsg.Close();
			this.Activate();
			this.Cursor = Cursors.Arrow;
			// Forces the next poll to repaint every field, including those on the settings panel,
			// so the new state shows.
			refreshSettings = true;
		}
		#endregion

		#region "SetUI Functions"
		private void ThreadedUIUpdate()
		{
			while (true)
			{
				// Invoke blocks until UpdateUI has finished on the UI thread, so two polls never
				// overlap and the 2500 ms pause falls between them.
				this.Dispatcher.Invoke(new Action(UpdateUI));
				Thread.Sleep(2500);
			}
		}

		private void UpdateUI()
		{
			//Update and set settings
			settings = BERFAC.ServiceCommunicator.GetSettings();
			SetUI(settings);
		}

		private void SetSelectionVisibility()
		{
			// Only daily (2) shows the daily time controls and only weekly (3) shows the day and
			// time controls; every other index collapses both groups.
			if (GenerateChooser.SelectedIndex == 2) //Daily
			{
				DailyAtLabel.Visibility = System.Windows.Visibility.Visible;
				DailyTimeVal.Visibility = System.Windows.Visibility.Visible;
				DailyAM.Visibility = System.Windows.Visibility.Visible;
				DailyPM.Visibility = System.Windows.Visibility.Visible;
				WeekOnLabel.Visibility = System.Windows.Visibility.Collapsed;
				WDayChooser.Visibility = System.Windows.Visibility.Collapsed;
				AtTXT.Visibility = System.Windows.Visibility.Collapsed;
				WeekTimeVal.Visibility = System.Windows.Visibility.Collapsed;
				WeekAM.Visibility = System.Windows.Visibility.Collapsed;
				WeekPM.Visibility = System.Windows.Visibility.Collapsed;
			}
			else if (GenerateChooser.SelectedIndex == 3) //Weekly
			{
				DailyAtLabel.Visibility = System.Windows.Visibility.Collapsed;
				DailyTimeVal.Visibility = System.Windows.Visibility.Collapsed;
				DailyAM.Visibility = System.Windows.Visibility.Collapsed;
				DailyPM.Visibility = System.Windows.Visibility.Collapsed;
				WeekOnLabel.Visibility = System.Windows.Visibility.Visible;
				WDayChooser.Visibility = System.Windows.Visibility.Visible;
				AtTXT.Visibility = System.Windows.Visibility.Visible;
				WeekTimeVal.Visibility = System.Windows.Visibility.Visible;
				WeekAM.Visibility = System.Windows.Visibility.Visible;
				WeekPM.Visibility = System.Windows.Visibility.Visible;
			}
			else //Hide
			{
				DailyAtLabel.Visibility = System.Windows.Visibility.Collapsed;
				DailyTimeVal.Visibility = System.Windows.Visibility.Collapsed;
				DailyAM.Visibility = System.Windows.Visibility.Collapsed;
				DailyPM.Visibility = System.Windows.Visibility.Collapsed;
				WeekOnLabel.Visibility = System.Windows.Visibility.Collapsed;
				WDayChooser.Visibility = System.Windows.Visibility.Collapsed;
				AtTXT.Visibility = System.Windows.Visibility.Collapsed;
				WeekTimeVal.Visibility = System.Windows.Visibility.Collapsed;
				WeekAM.Visibility = System.Windows.Visibility.Collapsed;
				WeekPM.Visibility = System.Windows.Visibility.Collapsed;
			}
		}

		private void SetUI(GarralorWiFiHotspotSettings settings)
		{
			//Don't update settings if settings are currently changing.
			if (!settingsViewed || refreshSettings)
			{
				SetIP(settings.IsStarted, settings.AllowInternetAccess);
				SetSSID(settings.SSID);
				SetKey(settings.Key, settings.DisplayKey);
				// The auto-generate label appears only when some schedule flag is set and key
				// display is on.
				SetAutoGenKey(settings.GenerateNewKeyHourly || settings.GenerateNewKeyDaily || settings.GenerateNewKeyWeekly || settings.GenerateNewKeyMonthly || settings.GenerateNewKeyOnStartup, settings.DisplayKey);
				SetWeekDayTime(settings.WeeklyGenDay, settings.WeeklyGenTime);
				SetDayAndTime(settings.DailyGenTime);
				AutoStart.IsChecked = settings.AutoStartHotspot;
				ManStart.IsChecked = !settings.AutoStartHotspot;
				KeyCheck.IsChecked = settings.DisplayKey;
				SetInternetAccessText(settings.AllowInternetAccess);
				GuestACheck.IsChecked = !settings.GuestAccess;
				PinBox.Text = settings.AdminPin;
				// Flags are tested in the order hourly, daily, weekly, monthly, startup, so if
				// several are set the first one wins.
				if (settings.GenerateNewKeyHourly)
				{
					GenerateChooser.SelectedIndex = 1;
				}
				else if (settings.GenerateNewKeyDaily)
				{
					GenerateChooser.SelectedIndex = 2;
				}
				else if (settings.GenerateNewKeyWeekly)
				{
					GenerateChooser.SelectedIndex = 3;
				}
				else if (settings.GenerateNewKeyMonthly)
				{
					GenerateChooser.SelectedIndex = 4;
				}
				else if (settings.GenerateNewKeyOnStartup)
				{
					GenerateChooser.SelectedIndex = 5;
				}
				else
				{
					GenerateChooser.SelectedIndex = 0;
				}
				// Recorded so that picking "generate now" can restore the schedule shown here.
				prevSelectedIndex = GenerateChooser.SelectedIndex;
				if (settings.SharableConnections != null)
				{
					SetOrUpdateShareChoose(settings.SharableConnections, settings.ConnectedDevice, settings.AllowInternetAccess);
				}
				if (settings.HostingDevice != null)
				{
					SetHostDevice(settings.HostingDevice);
				}
				// Cleared only inside this branch, so a pending request survives until fields are
				// actually repainted.
				refreshSettings = false;
			}
			//Always update the status
			SetEnabledStatus(settings.IsStarted);
		}

		/// <summary>
		/// The first call rebuilds the list; later calls merge into it, keeping existing entries
		/// unless they are no longer offered.
		/// </summary>
		private void SetOrUpdateShareChoose(SharableConnection[] connections, SharableConnection conn, bool aia)
		{
			if (setNotUpdate)
			{
				SetShareChoose(connections, conn, aia);
				setNotUpdate = false;
			}
			else
			{
				UpdateShareChoose(connections, conn, aia);
			}
		    initdone = true;
		}

		/// <summary>
		/// Clears the list and refills it in the given order, selecting the entry whose Guid
		/// matches the connected device unless priorities are in use. With nothing selected, index
		/// 0 is used.
		/// </summary>
		private void SetShareChoose(SharableConnection[] connections, SharableConnection conn, bool aia)
		{
			//Remove items
			for (int i = ShareChoose.Items.Count - 1; i >= 0; --i)
			{
				ShareChoose.Items.RemoveAt(i);
			}
			//Add Items
			for (int i = 0; i < connections.Length; ++i)
			{
				ShareChoose.Items.Add(connections[i].DeviceName);
				if (conn != null && (connections[i].Guid == conn.Guid && !settings.UsePriorities)) //Set it to be selected if it was sharing before
				{
					ShareChoose.SelectedIndex = i;
				}
			}
			// The priority entry is appended only when the list has items and the first is not
			// "None". It is selected when UsePriorities is set or the connected device carries
			// that name.
			if (ShareChoose.Items.Count >= 1 && ((string)ShareChoose.Items.GetItemAt(0)) != "None")
			{
				//Add 'Prioritize Shared Connections' option
				ShareChoose.Items.Add("Prioritize Shared Connections");

				//Check for prioritize...
				if ((conn != null && conn.DeviceName == "Prioritize Shared Connections") || settings.UsePriorities)
				{
					ShareChoose.SelectedIndex = ShareChoose.Items.Count - 1;
				}
			}
			//Check for selection
			if (ShareChoose.SelectedIndex == -1)
			{
				ShareChoose.SelectedIndex = 0; //None...
			}


			//Now Set the shares text
			if (conn == null || !settings.IsStarted)
			{
				ShareTxt.Text = "None";
			}
			else
			{
				if (conn.DeviceName != "Prioritize Shared Connections")
				{
					//Not prioritizing make sure it is not blank...
					ShareTxt.Text = settings.ConnectedDevice.DeviceName;
				}
				else
				{
					//Prioritizing switch by aia value...
					if (aia && settings.ConnectedDevice.DeviceName == "None")
					{
						ShareTxt.Text = "No usable device is able to be the sharable connection.";
					}
					else if (aia)
					{
						ShareTxt.Text = settings.ConnectedDevice.DeviceName;
					}
					else
					{
						ShareTxt.Text = "None";
					}
				}
			}
		}

		/// <summary>
		/// Merges the new list into ShareChoose instead of rebuilding it, then re-selects the
		/// connected device or the priority entry and refreshes ShareTxt.
		/// </summary>
		private void UpdateShareChoose(SharableConnection[] connections, SharableConnection conn, bool aia)
		{
			//Update the current list.

			//First remove stale items
			for (int i = ShareChoose.Items.Count - 1; i >= 0; --i)
			{
				if (!DeviceIsSharable(connections, (string)ShareChoose.Items.GetItemAt(i)) && (string)ShareChoose.Items.GetItemAt(i) != "Prioritize Shared Connections")
				{
					ShareChoose.Items.RemoveAt(i);
				}
			}

			//Now Add new ones, and set sharing if necessary...
			foreach (SharableConnection newConn in connections)
			{
				if (!ShareChoose.Items.Contains(newConn.DeviceName))
				{
					// New devices are inserted before the priority entry, which keeps it last;
					// without it they go at the end.
					int pos = ShareChoose.Items.Contains("Prioritize Shared Connections") ? ShareChoose.Items.Count - 1 : ShareChoose.Items.Count;
					ShareChoose.Items.Insert(pos, newConn.DeviceName);
				}
                if (conn != null && newConn.Guid == conn.Guid && !settings.UsePriorities) //Set it to be selected if it was sharing before
                {
                    ShareChoose.SelectedItem = newConn.DeviceName;
                }
            }

			//Check for prioritize...
			if (settings.UsePriorities)
			{
				ShareChoose.SelectedItem = "Prioritize Shared Connections";
			}

			//Now Set the shares text
			if (conn == null || !settings.IsStarted)
			{
				ShareTxt.Text = "None";
			}
			else
			{
				if ((conn.DeviceName == "None"))
				{
					if (aia && settings.ConnectedDevice.DeviceName == "None")
					{
						ShareTxt.Text = "No usable device is able to be the sharable connection.";
					}
					else if (aia)
					{
						ShareTxt.Text = settings.ConnectedDevice.DeviceName;
					}
					else
					{
						ShareTxt.Text = "None";
					}
				}
				else
				{
					ShareTxt.Text = settings.ConnectedDevice.DeviceName;
				}
			}

		}

		/// <summary>
		/// Exact, case-sensitive match on DeviceName; an empty array gives false.
		/// </summary>
		private bool DeviceIsSharable(SharableConnection[] connections, string device)
		{
			foreach (SharableConnection sc in connections)
			{
				if (sc.DeviceName == device)
				{
					return true;
				}
			}
			return false;
		}

		private void SetHostDevice(SharableConnection conn)
		{
			if (conn != null)
			{
				HostTxt.Text = conn.DeviceName;
			}
			else
			{
				HostTxt.Text = "No Suitable Host Device Found";
			}
		}

		/// <summary>
		/// When the hotspot is on, reads its address from the Internet Connection Sharing
		/// parameters key under HKLM: ScopeAddress when internet access is allowed,
		/// StandaloneDhcpAddress otherwise.
		/// </summary>
		private void SetIP(bool on, bool status)
		{
			if (on)
			{
				var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\services\\SharedAccess\\Parameters");
				if (status)
				{
					MoreIPtxt.Text = (string)key.GetValue("ScopeAddress");
				}
				else
				{
					MoreIPtxt.Text = (string)key.GetValue("StandaloneDhcpAddress");
				}
				key.Close();
			}
			else
			{
				MoreIPtxt.Text = "The Hotspot Is Currently Off.";
			}
		}

		private void SetSSID(string ssid)
		{
			MainSSIDtxt.Text = ssid;
			MoreSSIDtxt.Text = ssid;
			SetSSIDText.Text = ssid;
		}

		/// <summary>
		/// The editable key box always gets the real key, so saving does not blank it; only the two
		/// display labels are emptied when DisplayKey is off.
		/// </summary>
		private void SetKey(string key, bool display)
		{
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

		private void SetEnabledStatus(bool status)
		{
			IndicatorGrid.IsHotspotEnabled = status;
		}

		private void SetAutoGenKey(bool status, bool display)
		{
			string keystr = "";
			if (status)
			{
				if (display)
				{
					keystr = "(Auto Generating)";
				}
			}
			MainAutotxt.Text = keystr;
			MoreAutotxt.Text = keystr;
		}

		/// <summary>
		/// This method only disables InetADCheck, when access is denied; AllowIACheck_Click enables
		/// it when the user ticks the box.
		/// </summary>
		private void SetInternetAccessText(bool allowed)
		{
			AllowIACheck.IsChecked = allowed;
			if (allowed)
			{
				MoreAllowtxt.Text = "Allowed";
			}
			else
			{
				MoreAllowtxt.Text = "Denied";
			}
			if (!allowed)
			{
				InetADCheck.IsEnabled = false;
			}
		}

		/// <summary>
		/// Turns a 24-hour TimeSpan into 12-hour text plus AM/PM: 15:30 becomes "03:30" PM, 12:15
		/// stays "12:15" PM, 00:30 is "00:30" AM. Substring(0, 5) keeps "hh:mm" from TimeSpan's
		/// "hh:mm:ss".
		/// </summary>
		private void SetWeekDayTime(DayOfWeek day, TimeSpan time)
		{
			// Selecting by item works because the chooser holds DayOfWeek values, not strings.
			WDayChooser.SelectedItem = day;
			if (time >= new TimeSpan(12, 0, 0))
			{
				if (time.Hours != 12)
				{
					time = time - new TimeSpan(12, 0, 0);
				}
				WeekAM.IsChecked = false;
				WeekPM.IsChecked = true;
			}
			else
			{
				WeekAM.IsChecked = true;
				WeekPM.IsChecked = false;
			}
			WeekTimeVal.Text = time.ToString().Substring(0, 5);
		}

		/// <summary>
		/// Same conversion as SetWeekDayTime, for the daily controls.
		/// </summary>
		private void SetDayAndTime(TimeSpan time)
		{
			if (time >= new TimeSpan(12, 0, 0))
			{
				if (time.Hours != 12)
				{
					time = time - new TimeSpan(12, 0, 0);
				}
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

		#region "Initialization Functions"
		/// <summary>
		/// The icon comes from an application resource. The menu entries open the window, toggle
		/// the hotspot, and shut everything down through the exit handler.
		/// </summary>
		private void InitTrayIcon()
		{
			trayIcon = new WpfNotifyIcon();
			trayIcon.Text = "Garralor Wifi Hotspot";
			trayIcon.DoubleClick += Icon_MouseDoubleClick;

			Stream iconStream = Application.GetResourceStream(new Uri("Images/GarralorHotSpot.ico", UriKind.Relative)).Stream;
			trayIcon.Icon = new System.Drawing.Icon(iconStream);
			trayIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
			trayIcon.ContextMenuStrip.Items.Add("&Open Interface", null, new EventHandler(OpenButton_EventHandler));
			trayIcon.ContextMenuStrip.Items.Add("&Toggle Hotspot", null, new EventHandler(TrayToggleButton_EventHandler));
			trayIcon.ContextMenuStrip.Items.Add("&Shutdown Hotspot", null, new EventHandler(ExitApplicationButton_EventHandler));
			trayIcon.Show();
		}

		private void InitializeDayChooser()
		{
			WDayChooser.Items.Add(DayOfWeek.Sunday);
			WDayChooser.Items.Add(DayOfWeek.Monday);
			WDayChooser.Items.Add(DayOfWeek.Tuesday);
			WDayChooser.Items.Add(DayOfWeek.Wednesday);
			WDayChooser.Items.Add(DayOfWeek.Thursday);
			WDayChooser.Items.Add(DayOfWeek.Friday);
			WDayChooser.Items.Add(DayOfWeek.Saturday);
		}

		/// <summary>
		/// Reads Title, Branding and ChangeBranding from the Branding section of Settings.ini next
		/// to the executable. If parsing ChangeBranding throws, title and path have already been
		/// read, so the title still applies and the banner stays unchanged.
		/// </summary>
		private void InitBranding()
		{
			string title = string.Empty, path = string.Empty; bool changebrand = false;
			try
			{
				IniFile ini = new IniFile(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.ini"));
				title = ini.IniReadValue("Branding", "Title");
				path = ini.IniReadValue("Branding", "Branding");
				changebrand = bool.Parse(ini.IniReadValue("Branding", "ChangeBranding"));
			}
			catch { }

			if (!string.IsNullOrEmpty(title))
				this.Title = title;

			if (changebrand && !string.IsNullOrEmpty(path))
			{
				try
				{
					BitmapImage bi = new BitmapImage();
					bi.BeginInit();
					// new Uri(string) needs an absolute path or URI; a relative one throws and the
					// catch leaves the default banner.
					bi.UriSource = new Uri(path);
					bi.EndInit();
					BrandBanner.Source = bi;
				}
				catch { }
			}
		}
		#endregion

		#region "Event Handlers"
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			ShowInTaskbar = true;
			DisplayMain();
		}

		private void OpenButton_EventHandler(object sender, EventArgs e)
		{
			DisplayWindow();
		}

		private void Icon_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			DisplayWindow();
		}

		/// <summary>
		/// Restores the window from the minimized state that OnClosing leaves it in.
		/// </summary>
		private void DisplayWindow()
		{
			this.Visibility = Visibility.Visible;
			ShowInTaskbar = true;
			this.WindowState = System.Windows.WindowState.Normal;
			this.Focus();
		}

		private void TrayToggleButton_EventHandler(object sender, EventArgs e)
		{
			ToggleEnableHotspot();
		}

		/// <summary>
		/// Order matters: the poll thread stops first so it no longer calls into the window, and
		/// the hotspot is stopped if the last poll saw it running. shutdown must be true before
		/// Close, or OnClosing would cancel the close.
		/// </summary>
		private void ExitApplicationButton_EventHandler(object sender, EventArgs e)
		{
			//abort threads...
			try
			{
				UIUpdateThread.Abort();
			}
			catch { }

			if (settings.IsStarted)
			{
				ServiceCommunicator.Stop();
			}
			shutdown = true;
			trayIcon.Dispose();
			this.Close();
			Application.Current.Shutdown();
			// After shutdown in launch mode, NordaTra.exe is started from the executable's own
			// folder; any failure is ignored.
			if (launchMode)
			{
				try
				{
					string appLoc = System.Reflection.Assembly.GetExecutingAssembly().Location;
					appLoc = appLoc.Substring(0, appLoc.LastIndexOf("\\")) + "\\NordaTra.exe";
					System.Diagnostics.Process.Start(appLoc);
				}
				catch { };
			}
		}

		/// <summary>
		/// Unless shutdown is set, closing is cancelled and the window minimized; only the exit
		/// handler, reached from the tray menu or from a save with Is3GMode, really closes it.
		/// </summary>
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			if (!shutdown)
			{
				e.Cancel = true;
				base.OnClosing(e);
				this.WindowState = System.Windows.WindowState.Minimized;
			}
			else
			{
				base.OnClosing(e);
			}
		}

		private void MoreButton_Click(object sender, RoutedEventArgs e)
		{
			// Less (on the more panel) and Cancel (on the settings panel) both return to main.
			// Cancel drops edits because the next poll overwrites the fields once settingsViewed
			// is false.
			if (MoreButton.ButtonType.Equals(ButtonType.Less) || MoreButton.ButtonType.Equals(ButtonType.Cancel))
			{
				DisplayMain();
			}
			else
			{
				DisplayMore();
			}
		}

		private void SetButton_Click(object sender, RoutedEventArgs e)
		{
			// When GuestAccess is false, the Advanced dialog gets the stored PIN, and the settings
			// panel opens only if the dialog returns true.
			if (!settings.GuestAccess)
			{
				var advanced = new Advanced(settings.AdminPin);
				if (advanced.ShowDialog().Value)
				{
					DisplaySettings();
				}
			}
			else
			{
				DisplaySettings();
			}
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			if (OkButton.ButtonType == ButtonType.Save)
			{
				if (ValidateFields())
				{
					//Create wait message
					WaitMessage waitMsg = new WaitMessage();
					waitMsg.Owner = this;
					waitMsg.ShowActivated = true;
					waitMsg.Show();
					this.IsEnabled = false;
					this.Cursor = Cursors.Wait;
					// This local hides the field; the field keeps the polled copy until the next
					// poll. DisplayMain runs before the save, so settingsViewed is already false
					// when polling resumes.
					var settings = GatherSettings();
					DisplayMain();
					SaveSettings(settings);
					this.Cursor = Cursors.Arrow;
					this.IsEnabled = true;
					this.Activate();
					waitMsg.Close();
				}
			}
			else if (OkButton.ButtonType == ButtonType.Ok && MoreButton.ButtonType == ButtonType.Less)
			{
				DisplayMain();
			}
			else
			{
				//Close
				this.Close();
			}
		}

		private void GenKeyNow_Click(object sender, RoutedEventArgs e)
		{
			GenerateKeyNow();
			// Makes the next poll repaint the fields, even on the settings panel, so a newly
			// generated key shows.
			refreshSettings = true;
		}

		private void GenerateChooser_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			//Is this the "Generate Now"?
			if (GenerateChooser.SelectedIndex == 6)
			{
				GenerateChooser.SelectedIndex = prevSelectedIndex; //reset to previous value
				GenKeyNow_Click(sender, new RoutedEventArgs());
			}
			else
			{
				prevSelectedIndex = GenerateChooser.SelectedIndex; //Update previous index
			}
			SetSelectionVisibility();
		}

		protected void ToggleButton_Click(object sender, RoutedEventArgs e)
		{
			ToggleHotspot();
		}

		private void PinBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Called with no PIN; Pin is read from the dialog only when it returns true.
			var advanced = new Advanced(null);
			if (advanced.ShowDialog().Value)
			{
				PinBox.Text = advanced.Pin;
			}
		}

		private void AllowIACheck_Click(object sender, RoutedEventArgs e)
		{
			// Ticking restores the last polled OnlyWithInternetAccess value; unticking clears and
			// hides the box, so GatherSettings saves false.
			if ((bool)AllowIACheck.IsChecked)
			{
				InetADCheck.IsEnabled = true;
				InetADCheck.IsChecked = settings.OnlyWithInternetAccess;
				grd_InetADCheck.Visibility = Visibility.Visible;
			}
			else
			{
				InetADCheck.IsChecked = false;
				InetADCheck.IsEnabled = false;
				grd_InetADCheck.Visibility = Visibility.Collapsed;
			}
		}

		private void IndicatorGrid_Click(object sender, EventArgs e)
		{
			ToggleHotspot();
		}

		private void ShareChoose_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
		    // The priorities dialog opens only after the first list fill. Its result goes through
		    // ResolvePriorities before being sent to the service.
		    if ((string)ShareChoose.SelectedItem == "Prioritize Shared Connections" && initdone)
		    {
                    PrioritiesWindow pw = new PrioritiesWindow();
                    pw.SetItems(ServiceCommunicator.GetPriorities());
                    if ((bool)pw.ShowDialog())
                    {
                        var priorities = pw.GetPriorities();
                        priorities.ResolvePriorities();
                        ServiceCommunicator.SetPriorities(priorities);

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

		/// <summary>
		/// Runs on lost focus: rewrites the entry as 12-hour "hh:mm" and sets AM/PM. "1745" gives
		/// "05:45" PM, "12" gives "12:00" PM, "0930" gives "09:30" AM, and "24" rolls over to
		/// "00:00" AM. Bad input leaves the text as typed and shows a message.
		/// </summary>
		private void SetTime(TextBox box, RadioButton am, RadioButton pm)
		{
			TimeSpan t;
			if (NormalizeToTimeSpan(box.Text, out t))
			{
				if (t >= new TimeSpan(24, 0, 0))
				{
					//roll-over...
					t = t - new TimeSpan(24, 0, 0);
					pm.IsChecked = false;
					am.IsChecked = true;
				}
				else if (t >= new TimeSpan(12, 0, 0))
				{
					if (t.Hours != 12)
					{
						t = t - new TimeSpan(12, 0, 0);
					}
					pm.IsChecked = true;
					am.IsChecked = false;
				}
				else
				{
					am.IsChecked = true;
					pm.IsChecked = false;
				}
				box.Text = t.ToString().Substring(0, 5);
			}
			else
			{
				MessageBox.Show("Error, Time entered must be in one of the following formats:" + Environment.NewLine +
					"HHMM, HH:MM or HH. where HH is between 00 and 24, and MM is between 00 and 59" + Environment.NewLine, "Invalid Input",
					MessageBoxButton.OK, MessageBoxImage.Asterisk);
			}
		}

		/// <summary>
		/// Accepts digits around a colon ("7:5" gives 07:05), four digits "HHMM", or two digits
		/// "HH". The hour may be at most 24 and the minute below 60, so "123" or "10:75" give
		/// false. Any parse exception is caught and returns false with a zero TimeSpan.
		/// </summary>
		private bool NormalizeToTimeSpan(string time, out TimeSpan Time)
		{
			if (time.Contains(":"))
			{
				string hour = time.Substring(0, time.IndexOf(":"));
				string min = time.Substring(time.IndexOf(":") + 1);
				int hourInt, minInt;
				try
				{
					hourInt = int.Parse(hour);
					minInt = int.Parse(min);
					if (hourInt <= 24 && minInt < 60)
					{
						Time = new TimeSpan(hourInt, minInt, 0);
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
						string hour = time.Substring(0, 2);
						string min = time.Substring(2);
						int hourInt, minInt;
						hourInt = int.Parse(hour);
						minInt = int.Parse(min);
						if (hourInt <= 24 && minInt < 60)
						{
							Time = new TimeSpan(hourInt, minInt, 0);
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
						int hourInt = int.Parse(time);
						if (hourInt <= 24)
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
		}
		#endregion
	}
}
