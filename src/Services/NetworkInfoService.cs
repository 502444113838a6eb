/*
 * Lists this PC's LAN IPv4 addresses for the pairing QR code and the address shown on the main
 * window. Only interfaces that are up count, loopback, tunnel and link-local (169.254.x.x)
 * addresses are left out, and interfaces with a default gateway come first, so the first address
 * is the one a handheld on the same network is most likely to reach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ScanReceiver.Services;

public sealed class NetworkInfoService
{
    /// <summary>
    /// Empty when no LAN address exists; callers then fall back to 127.0.0.1. Enumeration errors
    /// also give an empty list.
    /// </summary>
    public IReadOnlyList<string> GetLanIPv4Addresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(item => item.OperationalStatus == OperationalStatus.Up
                    && item.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && item.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Select(item => item.GetIPProperties())
                .OrderByDescending(properties => properties.GatewayAddresses
                    .Any(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork
                        && !gateway.Address.Equals(IPAddress.Any)))
                .SelectMany(properties => properties.UnicastAddresses)
                .Select(unicast => unicast.Address)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(address)
                    && !address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                .Select(address => address.ToString())
                .Distinct()
                .ToArray();
        }
        catch (NetworkInformationException)
        {
            return Array.Empty<string>();
        }
    }
}
