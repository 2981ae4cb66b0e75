// Stand-in for the Wi-Fi host library's network connection: one network interface of this machine.
using System;

namespace GarralorWiFiHost
{
    public class SharableConnection
    {
        public string DeviceName { get; set; }

        public Guid Guid { get; set; }

        public string Name { get; set; }
    }
}
