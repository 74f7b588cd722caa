/*
 * Builds analytics strings from the network interfaces that are up and not loopback. These are
 * split into LAN types (wired and Wi-Fi) and all the other types.
 */
using System.Net.NetworkInformation;

namespace VELLAREN.Core.Utils
{
    /// <summary>
    /// Describes the machine's active network interfaces for analytics: "name(type):address/prefix,...;...".
    /// </summary>
    public static class NetworkUtils
    {
        /// <summary>
        /// This list alone decides the LAN side. Any other type that is up, such as a tunnel or PPP
        /// link, lands in the non-LAN string.
        /// </summary>
        private static readonly NetworkInterfaceType[] LanTypes =
        {
            NetworkInterfaceType.Ethernet, NetworkInterfaceType.Wireless80211, NetworkInterfaceType.GigabitEthernet,
            NetworkInterfaceType.FastEthernetT, NetworkInterfaceType.FastEthernetFx, NetworkInterfaceType.Ethernet3Megabit
        };

        public static string GetActiveLanInterfacesAnalyticsString() => Describe(lan: true);

        public static string GetActiveNonLanInterfacesAnalyticsString() => Describe(lan: false);

        private static string Describe(bool lan) => string.Join(";", NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && LanTypes.Contains(n.NetworkInterfaceType) == lan)
            .Select(n => $"{n.Name}({n.NetworkInterfaceType}):" +
                         string.Join(",", n.GetIPProperties().UnicastAddresses.Select(a => $"{a.Address}/{a.PrefixLength}"))));
    }
}
