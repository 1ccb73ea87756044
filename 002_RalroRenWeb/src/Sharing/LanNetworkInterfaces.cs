/*
 * Lists the machine's private IPv4 addresses and labels each one for display with a connection
 * kind and a preference number. Addresses keeps only interfaces that are up and are Ethernet or
 * Wi-Fi, and drops every address that IsPrivate rejects. IsPrivate is also what IsLanPeer uses to
 * decide whether a remote address counts as local. Describe builds a label from the adapter's
 * name, description, type and gateway. The interface's default DescribeAddresses gives each
 * address a generic label with an empty name and the record's default preference of 50.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RalroRen.Web.Sharing;

public sealed record LanNetworkInfo(string Host, string Name, string Connection, int Preference = 50, string? Id = null);

public interface ILanNetworkInterfaces
{
    IReadOnlyList<IPAddress> Addresses();

    /// <summary>
    /// The fallback ignores adapter details: each address gets the same label, an empty name and
    /// preference 50.
    /// </summary>
    IReadOnlyList<LanNetworkInfo> DescribeAddresses(IReadOnlyList<IPAddress> addresses)
        => addresses.Select(a => new LanNetworkInfo(a.ToString(), "", "Adres sieciowy")).ToArray();
}

public sealed class LanNetworkInterfaces : ILanNetworkInterfaces
{
    /// <summary>
    /// Distinct removes an address that appears on more than one interface. IPv6 addresses never
    /// survive, because IsPrivate accepts only InterNetwork.
    /// </summary>
    public IReadOnlyList<IPAddress> Addresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up
            && n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => a.Address))
        .Where(IsPrivate)
        .Distinct()
        .ToArray();

    public static LanNetworkInfo Describe(IPAddress address, string name, string description, NetworkInterfaceType type, bool hasGateway)
    {
        var hyperV = description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase);
        var virtualAdapter = hyperV
            || description.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("vEthernet", StringComparison.OrdinalIgnoreCase);
        var identity = $"{name} {description}";
        var vpn = new[] { "VPN", "WireGuard", "Wintun", "TAP-Windows", "Tailscale", "ZeroTier" }
            .Any(token => identity.Contains(token, StringComparison.OrdinalIgnoreCase));
        var swirch = virtualAdapter
            && new[] { "Default Switch", "WSL", "Docker", "Host-Only", "Host Only" }
                .Any(token => identity.Contains(token, StringComparison.OrdinalIgnoreCase));
        // A Hyper-V adapter that has a gateway and no switch token counts as an ordinary network.
        // For example, "vEthernet (External)" of type Ethernet with a gateway gives hyperV true,
        // swirch false and virtualNetwork false, so it gets the Ethernet label and preference 10.
        var virtualNetwork = virtualAdapter && (!hyperV || !hasGateway || swirch);
        var wifi = type == NetworkInterfaceType.Wireless80211;
        var connection = vpn ? "VPN"
            : wifi ? "Wi-Fi"
            : virtualNetwork ? hyperV ? "Sieć wirtualna (Hyper-V)" : "Sieć wirtualna"
            : "Sieć lokalna (Ethernet)";
        // VPN is tested first, so a VPN over Wi-Fi scores 90, not 0. The order from 0 up is: Wi-Fi
        // with gateway, Ethernet with gateway, Wi-Fi without, Ethernet without, virtual, VPN.
        var preference = vpn ? 90
            : virtualNetwork ? 80
            : hasGateway ? wifi ? 0 : 10
            : wifi ? 20 : 30;
        return new LanNetworkInfo(address.ToString(), name, connection, preference);
    }

    public static bool IsPrivate(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        var octets = address.GetAddressBytes();
        return octets[0] == 10
            || octets[0] == 192 && octets[1] == 168
            || octets[0] == 172 && octets[1] is >= 16 and <= 31;
    }

    public static bool IsLanPeer(IPAddress? address)
        => address is not null && (IPAddress.IsLoopback(address)
            || IsPrivate(address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address));
}
