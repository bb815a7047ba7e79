/*
 * Watches Wi-Fi connection changes through the native Wi-Fi API and shows each one in a message
 * box. The constructor opens a WlanClient. registerWlanListener attaches
 * wlanConnectionChangeHandler to every interface, and unregisterWlanListener detaches it. The
 * handler reacts only to auto-configuration notifications. For a completed connection it adds the
 * SSID, signal strength and access-point MAC address of the interface that raised the event.
 */
using System.Text;
using NativeWifi;
using System.Windows.Forms;

namespace AlreTor
{
    public class WifiListener
    {
        private WlanClient client;

        public WifiListener()
        {
            client = new WlanClient();
        }

        public void wlanConnectionChangeHandler(Wlan.WlanNotificationData notifyData, Wlan.WlanConnectionNotificationData connNotifyData)
        {
            string message = string.Empty;

            // Notifications from any other source are dropped without showing a box.
            if (notifyData.notificationSource != Wlan.WlanNotificationSource.ACM)
            {
                return;
            }

            switch ((Wlan.WlanNotificationCodeAcm)notifyData.notificationCode)
            {
                case Wlan.WlanNotificationCodeAcm.ConnectionStart:
                    message = "ConnectionStart";
                    break;
                case Wlan.WlanNotificationCodeAcm.ConnectionComplete:
                    message = "ConnectionComplete";

                    // The interface list is read fresh on each notification, so interfaces added
                    // after registration can still be matched.
                    WlanClient.WlanInterface[] interfaceArray = client.Interfaces;

                    // Only the interface that raised the notification is described; the break
                    // leaves after it.
                    foreach (WlanClient.WlanInterface wlanInterface in interfaceArray)
                    {
                        if (wlanInterface.InterfaceGuid != notifyData.interfaceGuid) continue;
                        Wlan.WlanAssociationAttributes wlanAssociationAttributes = wlanInterface.CurrentConnection.wlanAssociationAttributes;

                        Wlan.Dot11Ssid ssid = wlanAssociationAttributes.dot11Ssid;            
                        System.Net.NetworkInformation.PhysicalAddress bssid = wlanAssociationAttributes.Dot11Bssid;
                        // Read from the live interface at the moment the notification is handled.
                        int rssi = wlanInterface.RSSI;
                        
                        // Gives e.g. "ConnectionComplete. ssid: net. rssi: -50. MAC:
                        // 001122AABBCC", because PhysicalAddress prints hex digits with no
                        // separators.
                        message += ". ssid: " + WifiListener.GetStringForSSID(ssid) + ". rssi: " + rssi.ToString() + ". MAC: " + bssid.ToString();
                        break;
                    }
                    break;
                case Wlan.WlanNotificationCodeAcm.Disconnecting:
                    message = "Disconnecting";
                    break;
                case Wlan.WlanNotificationCodeAcm.Disconnected:
                    message = "Disconnected";
                    break;
                default:
                    // Other auto-configuration codes still produce a box, showing the raw code
                    // number.
                    message = ("unknown notificationCode =" + notifyData.notificationCode);
                    break;
            }

            MessageBox.Show(message + " for profile:" + connNotifyData.profileName);
        }

        static string GetStringForSSID(Wlan.Dot11Ssid ssid)
        {
            // Only the first SSIDLength bytes are decoded; bytes outside ASCII come out as '?'.
            return Encoding.ASCII.GetString(ssid.SSID, 0, (int)ssid.SSIDLength);
        }

        void registerWlanListener()
        {
            string report;

            foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
            {
                report = "Name=" + wlanIface.InterfaceName + ". State: ";
                // States not listed here leave the report ending in "State: ".
                switch (wlanIface.InterfaceState)
                {
                    case Wlan.WlanInterfaceState.NotReady: report += "NotReady"; break;
                    case Wlan.WlanInterfaceState.Disconnected: report += "Disconnected"; break;
                    case Wlan.WlanInterfaceState.Disconnecting: report += "Disconnecting"; break;
                    case Wlan.WlanInterfaceState.Connected: report += "Connected";  break;
                }
                // Each interface gets the same handler, so events from all of them end up in one
                // method.
                wlanIface.WlanConnectionNotification += wlanConnectionChangeHandler;
                MessageBox.Show(report + ". Listener registered");
            }
        }
        void unregisterWlanListener()
        {
            foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
            {
                // Removes the same method group that registerWlanListener added.
                wlanIface.WlanConnectionNotification -= wlanConnectionChangeHandler;
                MessageBox.Show(wlanIface.InterfaceName + ". Listener unregistered");
            }
        }
    }
}
