// Stand-in for the OS's hosted Wi-Fi network and Internet Connection Sharing, which can't be had here.
// The sharable connections are this machine's network interfaces; the hostable one is a virtual
// Wi-Fi adapter. It keeps the hosted network's settings and state as the OS would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace GarralorWiFiHost
{
    public class GarralorWiFiHost : IGarralorWiFiHost
    {
        private readonly SharableConnection virtualAdapter;
        private List<SharableConnection> sharable;
        private string ssid;
        private int maxPeers;
        private string key;
        private bool adapterStarted;
        private bool started;
        private SharableConnection shared;

        public GarralorWiFiHost()
        {
            virtualAdapter = new SharableConnection()
            {
                DeviceName = "Virtual Wi-Fi Adapter",
                Guid = ToGuid("virtual-wifi:" + Environment.MachineName),
                Name = "Wireless Network Connection 2"
            };
            RefreshConnections();
        }

        public IEnumerable<SharableConnection> GetSharableConnections()
        {
            return sharable;
        }

        public IEnumerable<SharableConnection> GetConnections()
        {
            return sharable.Concat(new[] { virtualAdapter });
        }

        public SharableConnection GetHostableConnection()
        {
            return virtualAdapter;
        }

        public SharableConnection GetSharedConnection()
        {
            return started ? shared : null;
        }

        /// <summary>
        /// Reads this machine's network interfaces again, loopback left out.
        /// </summary>
        public void RefreshConnections()
        {
            sharable = NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(ni => new SharableConnection() { DeviceName = ni.Description, Guid = ToGuid(ni.Id), Name = ni.Name })
                .ToList();
        }

        public bool SetConnectionSettings(string ssid, int maxPeers)
        {
            if (string.IsNullOrEmpty(ssid) || ssid.Length > 32 || maxPeers < 1)
            {
                return false;
            }

            this.ssid = ssid;
            this.maxPeers = maxPeers;
            return true;
        }

        public bool SetPassword(string key)
        {
            if (key == null || key.Length < 8 || key.Length > 63)
            {
                return false;
            }

            this.key = key;
            return true;
        }

        public bool StartAdapter()
        {
            adapterStarted = true;
            return adapterStarted;
        }

        /// <summary>
        /// Starts the hosted network on the virtual adapter, sharing the given connection, or none
        /// when it is null.
        /// </summary>
        public bool Start(SharableConnection shared, SharableConnection host)
        {
            if (ssid == null || key == null || (host != null && host.Guid != virtualAdapter.Guid))
            {
                return false;
            }

            SharableConnection found = null;
            if (shared != null)
            {
                found = sharable.FirstOrDefault(conn => conn.Guid == shared.Guid);
                if (found == null)
                {
                    return false;
                }
            }

            this.shared = found;
            adapterStarted = true;
            started = true;
            return true;
        }

        public bool Stop()
        {
            started = false;
            shared = null;
            return true;
        }

        public bool IsStarted()
        {
            return started;
        }

        // An interface id that is a GUID (as on Windows) is kept; any other id is hashed to one.
        private static Guid ToGuid(string id)
        {
            Guid guid;
            if (Guid.TryParse(id, out guid))
            {
                return guid;
            }

            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(id)));
            }
        }
    }
}
