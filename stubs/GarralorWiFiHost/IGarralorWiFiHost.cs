// Stand-in for the Wi-Fi host library's interface to the OS's hosted network and connection sharing.
using System.Collections.Generic;

namespace GarralorWiFiHost
{
    public interface IGarralorWiFiHost
    {
        IEnumerable<SharableConnection> GetSharableConnections();

        IEnumerable<SharableConnection> GetConnections();

        SharableConnection GetHostableConnection();

        SharableConnection GetSharedConnection();

        void RefreshConnections();

        bool SetConnectionSettings(string ssid, int maxPeers);

        bool SetPassword(string key);

        bool StartAdapter();

        bool Start(SharableConnection shared, SharableConnection host);

        bool Stop();

        bool IsStarted();
    }
}
