/*
 * Parses lines holding single IP addresses or CIDR ranges into network bytes plus a prefix length.
 * Contains then tests an address against them by comparing the leading prefix bits. Both the
 * entries and the queried address pass through RateLimiter.Normalize, so they are compared in the
 * same form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Registration.Security;

/// <summary>
/// Lista de IP-uri si CIDR-uri (IPv4/IPv6) pentru setarile de securitate. Liniile invalide sunt ignorate.
/// </summary>
public sealed class IpList
{
    private readonly List<(byte[] Network, int Prefix)> _entries = [];

    public IpList(IEnumerable<string> lines)
    {
        foreach (string raw in lines)
        {
            int slash = raw.IndexOf('/');
            if (!IPAddress.TryParse(slash < 0 ? raw : raw[..slash], out IPAddress? address))
            {
                continue;
            }

            byte[] network = RateLimiter.Normalize(address)!.GetAddressBytes();
            // A bare address gets a full-length prefix, 32 or 128 bits, so it matches only itself.
            int prefix = network.Length * 8;
            if (slash >= 0 && (!int.TryParse(raw[(slash + 1)..], out prefix) || prefix < 0 || prefix > network.Length * 8))
            {
                continue;
            }

            this._entries.Add((network, prefix));
        }
    }

    public bool Contains(IPAddress ip)
    {
        ip = RateLimiter.Normalize(ip)!;
        // If Normalize yields null, the address matches no entry.
        if (ip is null)
        {
            return false;
        }

        byte[] bytes = ip.GetAddressBytes();
        // Entries only match addresses with the same byte length. A prefix of 0 matches every
        // address of that length.
        return this._entries.Any(e => e.Network.Length == bytes.Length && Matches(e.Network, bytes, e.Prefix));
    }

    private static bool Matches(byte[] network, byte[] address, int prefix)
    {
        int full = prefix / 8;
        for (int i = 0; i < full; i++)
        {
            if (network[i] != address[i])
            {
                return false;
            }
        }

        int bits = prefix % 8;
        if (bits == 0)
        {
            return true;
        }

        byte mask = (byte)(0xFF << (8 - bits));
        return (network[full] & mask) == (address[full] & mask);
    }
}
