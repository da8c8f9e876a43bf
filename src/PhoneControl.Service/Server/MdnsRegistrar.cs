/*
 * Interfaces are taken in the order the system lists them, with their unicast addresses flattened,
 * so the first IPv4 match wins; with no match, First throws InvalidOperationException.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PhoneControl.Service.Server;

public static class MdnsRegistrar
{
    /// <summary>This PC's LAN IPv4 address: the first of an up, non-loopback interface.</summary>
    public static IPAddress GetLocalIp() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .First(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
}
