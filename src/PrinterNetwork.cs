/*
 * Lists the PC's usable IPv4 addresses, one entry per adapter address, so a network can be chosen
 * and its three-octet prefix derived.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

public sealed class PrinterNetwork
{
    public string Name;
    public string Address;
    public string Mask;
    public bool HasGateway;
    public string Prefix { get { return PrefixFor(Address); } }

    public static string PrefixFor(string address)
    {
        IPAddress ip;
        if (!IPAddress.TryParse(address, out ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            throw new System.ArgumentException("IPv4 주소를 확인하세요.");
        var b = ip.GetAddressBytes();
        return b[0] + "." + b[1] + "." + b[2] + ".";
    }

    public override string ToString() { return Name + " · PC " + Address + " / " + Mask; }

    public static List<PrinterNetwork> Active()
    {
        var result = new List<PrinterNetwork>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
            // An adapter whose IP properties cannot be read is skipped rather than failing the
            // whole list.
            try
            {
                var props = nic.GetIPProperties();
                foreach (var unicast in props.UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var octets = unicast.Address.GetAddressBytes();
                    // Skips 127.x loopback, 0.x and 169.254.x link-local addresses.
                    if (octets[0] == 127 || octets[0] == 0 || (octets[0] == 169 && octets[1] == 254)) continue;
                    result.Add(new PrinterNetwork
                    {
                        Name = nic.Name,
                        Address = unicast.Address.ToString(),
                        Mask = unicast.IPv4Mask.ToString(),
                        HasGateway = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))
                    });
                }
            }
            catch (NetworkInformationException) { }
        }
        // Adapters with a gateway come first, then the rest by adapter name.
        return result.OrderByDescending(n => n.HasGateway).ThenBy(n => n.Name).ToList();
    }
}
