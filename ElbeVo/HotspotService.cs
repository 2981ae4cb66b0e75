/*
 * Runs as a Windows service that brings up the backend and then answers the front ends' requests
 * over loopback TCP. OnStart first sets up BackendController. Next it can replace the key, then it
 * starts either the hotspot or just the key schedule, and only after that does it open the
 * listener and start the Listen thread. That order means no request arrives before the backend
 * exists. Listen reads one length-prefixed string per connection, hands it to
 * BackendController.Parse and writes the answer back the same way, matching
 * ServiceCommunicator.Send. OnStop shuts the backend down and stops the listener, which ends
 * Listen.
 */
namespace ElbeVo
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.ServiceProcess;
    using System.Threading;

    /// <summary>
    /// The Windows service. It starts the backend and hands each command of the front ends to it.
    /// </summary>
    class HotspotService : ServiceBase
    {
        // The front ends reach the service on this port of this machine.
        private const int Port = 48213;
        private TcpListener listener;
        private Thread listening;

        public HotspotService()
        {
            this.ServiceName = "ElbeVo";
        }

        protected override void OnStart(string[] args)
        {
            BackendController controller = BackendController.Initialize(this.EventLog);
            ConfigSettings Settings = ConfigSettings.GetInstance();

            if (Settings.GenerateNewKeyOnStartup)
            {
                // The new key is kept only in the shared ConfigSettings instance.
                Settings.WiFiKey = controller.GenerateNewKey();
                Settings.KeyLastGenerated = DateTime.Now;
            }

            // Auto-starting the hotspot starts the key schedule too.
            if (Settings.AutoStartHotspot)
            {
                controller.WaitForConnectableDevices();
                controller.AutoStartService();
            }
            else if (Settings.GenerateNewKeyHourly || Settings.GenerateNewKeyDaily || Settings.GenerateNewKeyWeekly || Settings.GenerateNewKeyMonthly)
            {
                controller.StartAutoGeneratingKeys();
            }

            this.listener = new TcpListener(IPAddress.Loopback, Port);
            this.listener.Start();
            this.listening = new Thread(this.Listen);
            this.listening.Start();
        }

        protected override void OnStop()
        {
            BackendController.GetInstance().ShutdownService();
            // Stopping the listener makes the waiting AcceptTcpClient throw SocketException, and
            // Listen takes that as its cue to return.
            this.listener.Stop();
        }

        /// <summary>
        /// Answers one request per connection, until the listener is stopped.
        /// </summary>
        private void Listen()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = this.listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }

                try
                {
                    using (client)
                    using (NetworkStream stream = client.GetStream())
                    {
                        string request = new BinaryReader(stream).ReadString();
                        new BinaryWriter(stream).Write(BackendController.GetInstance().Parse(request));
                    }
                }
                catch (Exception e)
                {
                    // A failure with one client is logged, and the loop moves on to the next
                    // client.
                    this.EventLog.WriteEntry("Failed to answer a request. " + e.Message, System.Diagnostics.EventLogEntryType.Error);
                }
            }
        }
    }
}
