/*
 * Lists the addresses of active network adapters of one kind and decides whether a destination
 * host refers to this machine. DestinationIsLocalhost first resolves the destination through DNS
 * and checks it against loopback and the host's own resolved addresses. If that finds no match or
 * a DNS call throws, it falls back to a case-insensitive match against the caller's address list,
 * such as one built by GetLocalIPv4.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CytaTro.Server.DraroTec.Helper
{
    public abstract class NetworkHelper
    {
        public static List<string> GetLocalIPv4(NetworkInterfaceType type)
        {
            List<string> retval = new List<string>();

            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only adapters that are up and of the requested type contribute addresses.
                if (item.NetworkInterfaceType == type && item.OperationalStatus == OperationalStatus.Up)
                {
                    // Both IPv4 and IPv6 unicast addresses are kept, as strings.
                    retval.AddRange(
                        item.GetIPProperties().UnicastAddresses
                        .Where((UnicastIPAddressInformation addr) => addr.Address.AddressFamily == AddressFamily.InterNetwork || addr.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        .Select((UnicastIPAddressInformation address) =>
                        {
                            return address.Address.ToString();
                        })
                    );
                }
            }

            return retval;
        }

        public static bool DestinationIsLocalhost(List<string> localhostIP, string destinationIP)
        {
            try
            {
                // The comparison is case-sensitive, so only the exact lowercase spelling is
                // rewritten.
                if (destinationIP.Equals("localhost"))
                {
                    destinationIP = "127.0.0.1";
                }

                // Resolve the host names to IP addresses
                IPAddress[] ipAddressesDestination = Dns.GetHostAddresses(destinationIP);
                IPAddress[] ipAddressesLocal = Dns.GetHostAddresses(Dns.GetHostName());

                // Check each destination IP address
                foreach (IPAddress ipDestination in ipAddressesDestination)
                {
                    if (IPAddress.IsLoopback(ipDestination)) return true;
                    if (ipAddressesLocal.Contains(ipDestination)) return true;
                }
            }
            catch
            {
            }

            // Reached when no resolved address matched or any DNS call threw.
            return localhostIP.Contains(destinationIP, StringComparer.OrdinalIgnoreCase);
        }
    }
}
