/*
 * Starts the real service for each test through RunningService and drives it through
 * ServiceCommunicator, or once over a raw TcpClient. The tests check both the answers and what the
 * service writes: Settings.ini, DevicePriorities.xml and Mono's saved registry file. The string
 * pairs given to RunningService are Settings.ini keys and values written into the settings section
 * before start. Each using block stops the process and deletes its folder, so no test sees
 * another's state.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Xml.Linq;
using Microsoft.Win32;
using BERFAC;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives the real service through ServiceCommunicator, as the normal front end does.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void StartAndStop()
        {
            using (new RunningService())
            {
                GarralorWiFiHotspotSettings settings = ServiceCommunicator.GetSettings();
                string key = settings.Key;
                // The test expects a five-character key to make Start fail and leave the hotspot
                // stopped, while the original key then succeeds.
                settings.Key = "short";
                Assert.False(ServiceCommunicator.Start(settings));
                Assert.False(ServiceCommunicator.GetSettings().IsStarted);

                settings.Key = key;
                Assert.True(ServiceCommunicator.Start(settings));
                Assert.True(ServiceCommunicator.GetSettings().IsStarted);
                Assert.True(ServiceCommunicator.Stop());
                Assert.False(ServiceCommunicator.GetSettings().IsStarted);
                // Stopping a hotspot that is already stopped answers false.
                Assert.False(ServiceCommunicator.Stop());
            }
        }

        [Fact]
        public void StartSharesTheFirstConnectionWhenTheSavedOneIsGone()
        {
            // A random Guid as ConnectedDevice names no connection on this machine, so with
            // AllowInternetAccess the service has to fall back to the first entry of
            // SharableConnections.
            using (new RunningService("AllowInternetAccess", "True", "ConnectedDevice", Guid.NewGuid().ToString()))
            {
                Assert.True(ServiceCommunicator.Start(ServiceCommunicator.GetSettings()));
                Assert.Equal(ServiceCommunicator.GetSettings().SharableConnections[0].Guid, ServiceCommunicator.GetSettings().ConnectedDevice.Guid);
            }
        }

        [Fact]
        public void GetSettings()
        {
            // These are Settings.ini key names, not property names: OnlyWithInternetAcess feeds
            // OnlyWithInternetAccess, and WeeklyGenDay is read into a DayOfWeek.
            using (new RunningService("SSID", "Cafe", "MaxPeers", "3", "WeeklyGenDay", "Friday", "OnlyWithInternetAcess", "True"))
            {
                GarralorWiFiHotspotSettings settings = ServiceCommunicator.GetSettings();
                Assert.Equal("Cafe", settings.SSID);
                Assert.Equal(3, settings.MaxPeers);
                Assert.Equal(DayOfWeek.Friday, settings.WeeklyGenDay);
                Assert.True(settings.OnlyWithInternetAccess);
                Assert.False(settings.IsStarted);
                // The hosting device is the virtual adapter, which the priorities list leaves out.
                Assert.Contains("Virtual", settings.HostingDevice.DeviceName);
                Assert.NotEmpty(settings.SharableConnections);
            }
        }

        [Fact]
        public void SaveSettingsWritesTheFileAndRestartsOnANewSSID()
        {
            using (RunningService service = new RunningService())
            {
                GarralorWiFiHotspotSettings settings = ServiceCommunicator.GetSettings();
                // The hotspot is started first so the test can show that it is still running after
                // the new SSID is saved.
                Assert.True(ServiceCommunicator.Start(settings));

                settings.SSID = "Renamed";
                settings.Key = "NewKey123";
                settings.GenerateNewKeyDaily = true;
                settings.DailyGenTime = new TimeSpan(18, 30, 0);
                settings.KeyLastGenerated = DateTime.Now;
                Assert.True(ServiceCommunicator.SetSettings(settings));

                IniFile ini = new IniFile(service.SettingsFile);
                Assert.Equal("Renamed", ini.IniReadValue("settings", "SSID"));
                Assert.Equal("NewKey123", ini.IniReadValue("settings", "WiFiKey"));
                Assert.Equal("True", ini.IniReadValue("settings", "GenerateNewKeyDaily"));
                // TimeSpan 18:30 is stored in its default text form, "18:30:00".
                Assert.Equal("18:30:00", ini.IniReadValue("settings", "DailyGenTime"));
                // HostedDevice holds the Guid text of HostingDevice.
                Assert.Equal(settings.HostingDevice.Guid.ToString(), ini.IniReadValue("settings", "HostedDevice"));

                GarralorWiFiHotspotSettings saved = ServiceCommunicator.GetSettings();
                Assert.Equal("Renamed", saved.SSID);
                Assert.True(saved.IsStarted);
            }
        }

        [Fact]
        public void GenerateKeyNow()
        {
            using (RunningService service = new RunningService())
            {
                string old = ServiceCommunicator.GetSettings().Key;
                // A generated key is 8 characters long, differs from the old one, and is saved to
                // WiFiKey as well.
                Assert.True(ServiceCommunicator.GenerateKeyNow());
                string key = ServiceCommunicator.GetSettings().Key;
                Assert.Equal(8, key.Length);
                Assert.NotEqual(old, key);
                Assert.Equal(key, new IniFile(service.SettingsFile).IniReadValue("settings", "WiFiKey"));
            }
        }

        [Fact]
        public void PrioritiesComeBackAsSet()
        {
            using (RunningService service = new RunningService())
            {
                SortedPriorityConnectionSet priorities = ServiceCommunicator.GetPriorities();
                Assert.NotEmpty(priorities);
                Assert.DoesNotContain(priorities, p => p.DeviceName.Contains("Virtual"));

                // The list reversed, the last one excluded, as the priorities dialog sends it.
                SortedPriorityConnectionSet changed = new SortedPriorityConnectionSet(new PriorityConnectionComparator());
                int priority = priorities.Count;
                foreach (PriorityConnection connection in priorities)
                {
                    // With three connections, priority starts at 3. The first connection gets 3
                    // and the second gets 2. The third gets 1, and the postfix decrement has
                    // already made priority 0 by the time Exclude is set, so only it is excluded.
                    changed.Add(new PriorityConnection(connection.SharableConnection, priority--) { Exclude = priority == 0 });
                }

                Assert.True(ServiceCommunicator.SetPriorities(changed));
                Assert.True(File.Exists(Path.Combine(service.Folder, "DevicePriorities.xml")));

                SortedPriorityConnectionSet read = ServiceCommunicator.GetPriorities();
                // Comparing both sequences in order shows that the service kept the new order and
                // the exclusion flags.
                Assert.Equal(changed.Select(p => p.Guid), read.Select(p => p.Guid));
                Assert.Equal(changed.Select(p => p.Exclude), read.Select(p => p.Exclude));
            }
        }

        [Fact]
        public void UnknownCommandIsUnsupported()
        {
            using (new RunningService())
            using (TcpClient client = new TcpClient("127.0.0.1", 48213))
            using (NetworkStream stream = client.GetStream())
            {
                // BinaryWriter.Write(string) sends a length-prefixed string, which
                // BinaryReader.ReadString reads back, so each command and answer travels as one
                // such string.
                new BinaryWriter(stream).Write("<reboot/>");
                Assert.Equal("<result>unsupported</result>", new BinaryReader(stream).ReadString());
            }
        }

        [Fact]
        public void ModeSwitchRegistersTheThreeGProgram()
        {
            string runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            Registry.LocalMachine.CreateSubKey(runKey).Close();
            using (RunningService service = new RunningService())
            {
                GarralorWiFiHotspotSettings settings = ServiceCommunicator.GetSettings();
                Assert.True(ServiceCommunicator.Start(settings));

                settings.Is3GMode = true;
                Assert.True(ServiceCommunicator.SetSettings(settings));
                // Turning on 3G mode stops the hotspot and registers NordaTra.exe from the service
                // folder as a Run value. Until waits up to 20 seconds for the saved registry file
                // to show it.
                Assert.False(ServiceCommunicator.GetSettings().IsStarted);
                RunningService.Until(() => RunValue() == Path.Combine(service.Folder, "NordaTra.exe"));

                settings.Is3GMode = false;
                Assert.True(ServiceCommunicator.SetSettings(settings));
                RunningService.Until(() => RunValue() == null);
            }
        }

        [Fact]
        public void HourlyScheduleReplacesAnOldKey()
        {
            // A KeyLastGenerated far in the past makes the hourly key change already overdue at
            // startup. The test treats ChangeThisKey as the key in the copied Settings.ini.
            using (RunningService service = new RunningService("GenerateNewKeyHourly", "True", "KeyLastGenerated", "2000-01-01 00:00:00"))
            {
                RunningService.Until(() => ServiceCommunicator.GetSettings().Key != "ChangeThisKey");
                Assert.Equal(ServiceCommunicator.GetSettings().Key, new IniFile(service.SettingsFile).IniReadValue("settings", "WiFiKey"));
            }
        }

        [Fact]
        public void StartUpStartsTheHotspotWithANewKey()
        {
            // RunningService returns only once GetSettings answers, and by then these start-up
            // settings must have started the hotspot with a fresh 8-character key.
            using (new RunningService("AutoStartHotspot", "True", "GenerateNewKeyOnStartup", "True"))
            {
                GarralorWiFiHotspotSettings settings = ServiceCommunicator.GetSettings();
                Assert.True(settings.IsStarted);
                Assert.Equal(8, settings.Key.Length);
                Assert.NotEqual("ChangeThisKey", settings.Key);
            }
        }

        [Fact]
        public void StoppedServiceAnswersNoMore()
        {
            using (RunningService service = new RunningService())
            {
                // Once the process is gone, each ServiceCommunicator call answers with an empty
                // default: a null SSID, false, and an empty set.
                service.Stop();
                Assert.Null(ServiceCommunicator.GetSettings().SSID);
                Assert.False(ServiceCommunicator.Stop());
                Assert.Empty(ServiceCommunicator.GetPriorities());
            }
        }

        // The value that the 3G/4G mode sets. Mono keeps each process's registry in memory, so the
        // service's value is read from the file that it saves.
        private static string RunValue()
        {
            string file = "/etc/mono/registry/LocalMachine/software/microsoft/windows/currentversion/run/values.xml";
            // Gives the text of the value element named GarralorWiFiHotspot3G4GMode, or null when
            // either the file or the value is absent, which the check after leaving 3G mode relies
            // on.
            return File.Exists(file) ? XDocument.Load(file).Root.Elements("value")
                .Where(v => (string)v.Attribute("name") == "GarralorWiFiHotspot3G4GMode").Select(v => v.Value).FirstOrDefault() : null;
        }
    }
}
