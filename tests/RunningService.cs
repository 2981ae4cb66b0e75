using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BERFAC;

namespace Tests
{
    /// <summary>
    /// The service, started by mono-service from a copy of the output folder, with the given
    /// Settings.ini values. Disposing stops it by its own pid.
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        public RunningService(params string[] settings)
        {
            Folder = Path.Combine(Path.GetTempPath(), "ElbeVo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            foreach (string name in new[] { "ElbeVo.exe", "BERFAC.dll", "GarralorWiFiHost.dll", "Settings.ini" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(Folder, name));
            }

            IniFile ini = new IniFile(SettingsFile);
            for (int i = 0; i < settings.Length; i += 2)
            {
                ini.IniWriteValue("settings", settings[i], settings[i + 1]);
            }

            string lockFile = Path.Combine(Folder, "ElbeVo.lock");
            Process.Start(new ProcessStartInfo("mono-service", "-l:" + lockFile + " -d:" + Folder + " ElbeVo.exe") { UseShellExecute = false }).WaitForExit();
            Until(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim().Length > 0);
            Pid = int.Parse(File.ReadAllText(lockFile).Trim());
            Until(() => ServiceCommunicator.GetSettings().SSID != null);
        }

        public string Folder { get; private set; }

        public int Pid { get; private set; }

        public string SettingsFile
        {
            get { return Path.Combine(Folder, "Settings.ini"); }
        }

        /// <summary>
        /// Waits up to 20 seconds for the condition, and fails after that.
        /// </summary>
        public static void Until(Func<bool> condition)
        {
            for (int i = 0; !condition(); i++)
            {
                if (i == 200)
                {
                    throw new TimeoutException();
                }

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Stops the service as the service manager does, and waits for it to end.
        /// </summary>
        public void Stop()
        {
            Process service;
            try
            {
                service = Process.GetProcessById(Pid);
            }
            catch (ArgumentException)
            {
                return;
            }

            Process.Start("kill", Pid.ToString()).WaitForExit();
            if (!service.WaitForExit(10000))
            {
                service.Kill();
            }
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(Folder, true);
        }
    }
}
