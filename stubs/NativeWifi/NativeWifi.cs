// Stand-in for NativeWifi, the managed wrapper of Windows' wlanapi.dll, which exists only on
// Windows. The Wi-Fi adapter is a device: here the interfaces are the wireless adapters that
// /proc/net/wireless lists (none on a machine without Wi-Fi), and no notification is ever raised
// by the system. Only the members WifiListener uses are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace NativeWifi
{
    public static class Wlan
    {
        public enum WlanNotificationSource
        {
            None = 0,
            OneX = 0x04,
            ACM = 0x08,
            MSM = 0x10
        }

        public enum WlanNotificationCodeAcm
        {
            ConnectionStart = 9,
            ConnectionComplete = 10,
            Disconnecting = 20,
            Disconnected = 21
        }

        public enum WlanInterfaceState
        {
            NotReady = 0,
            Connected = 1,
            Disconnecting = 4,
            Disconnected = 5
        }

        public struct WlanNotificationData
        {
            public WlanNotificationSource notificationSource;
            public int notificationCode;
            public Guid interfaceGuid;
        }

        public struct WlanConnectionNotificationData
        {
            public string profileName;
        }

        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }

        public struct WlanAssociationAttributes
        {
            public Dot11Ssid dot11Ssid;
            public PhysicalAddress Dot11Bssid;
        }

        public struct WlanConnectionAttributes
        {
            public WlanAssociationAttributes wlanAssociationAttributes;
        }
    }

    public class WlanClient
    {
        public delegate void WlanConnectionNotificationEventHandler(Wlan.WlanNotificationData notifyData, Wlan.WlanConnectionNotificationData connNotifyData);

        public class WlanInterface
        {
            public event WlanConnectionNotificationEventHandler WlanConnectionNotification;

            public string InterfaceName { get; internal set; }
            public Guid InterfaceGuid { get; internal set; }
            public int RSSI { get; internal set; }

            public Wlan.WlanInterfaceState InterfaceState
            {
                get { return RSSI != 0 ? Wlan.WlanInterfaceState.Connected : Wlan.WlanInterfaceState.Disconnected; }
            }

            // The kernel's table names no network, so the association is an empty one.
            public Wlan.WlanConnectionAttributes CurrentConnection
            {
                get
                {
                    Wlan.WlanConnectionAttributes attributes = new Wlan.WlanConnectionAttributes();
                    attributes.wlanAssociationAttributes.dot11Ssid.SSID = new byte[32];
                    attributes.wlanAssociationAttributes.Dot11Bssid = PhysicalAddress.None;
                    return attributes;
                }
            }
        }

        // /proc/net/wireless: two header lines, then "name: status link level noise ..." per adapter.
        public WlanInterface[] Interfaces
        {
            get
            {
                List<WlanInterface> found = new List<WlanInterface>();
                if (!File.Exists("/proc/net/wireless"))
                {
                    return found.ToArray();
                }
                string[] lines = File.ReadAllLines("/proc/net/wireless");
                for (int i = 2; i < lines.Length; i++)
                {
                    string[] parts = lines[i].Split(new char[] { ':' }, 2);
                    string[] columns = parts.Length < 2 ? new string[0] : parts[1].Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                    double level = 0;
                    if (columns.Length > 2)
                    {
                        double.TryParse(columns[2].TrimEnd('.'), NumberStyles.Float, CultureInfo.InvariantCulture, out level);
                    }
                    // Linux gives an adapter no GUID, so one is made from its name
                    string name = parts[0].Trim();
                    Guid guid = new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(name)));
                    found.Add(new WlanInterface { InterfaceName = name, InterfaceGuid = guid, RSSI = (int)level });
                }
                return found.ToArray();
            }
        }
    }
}
