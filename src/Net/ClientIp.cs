using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using Registration.Security;

namespace Registration.Net;

/// <summary>
/// Ce se poate crede despre vizitator dupa adresa care s-a conectat.
/// </summary>
public static class ClientIp
{
    /// <summary>Intervalele publicate de Cloudflare pentru serverele sale de margine.</summary>
    private static readonly IpList CloudflareEdges = new(
    [
        "173.245.48.0/20", "103.21.244.0/22", "103.22.200.0/22", "103.31.4.0/22", "141.101.64.0/18",
        "108.162.192.0/18", "190.93.240.0/20", "188.114.96.0/20", "197.234.240.0/22", "198.41.128.0/17",
        "162.158.0.0/15", "104.16.0.0/13", "104.24.0.0/14", "172.64.0.0/13", "131.0.72.0/22",
        "2400:cb00::/32", "2606:4700::/32", "2803:f800::/32", "2405:b500::/32", "2405:8100::/32",
        "2a06:98c0::/29", "2c0f:f248::/32",
    ]);

    /// <summary>
    /// Tara din CF-IPCountry (doua litere ASCII, cu majuscule), doar cand serverul e in spatele
    /// Cloudflare si conexiunea vine de la Cloudflare ori de la un proxy de incredere; altfel null.
    /// </summary>
    public static string? TrustedCountry(IPAddress peer, string? cfIpCountry, ProxyTrust trust)
    {
        string? value = cfIpCountry?.Trim().ToUpperInvariant();
        if (!trust.BehindCloudflare || value is not { Length: 2 } || !value.All(char.IsAsciiLetter))
        {
            return null;
        }

        return CloudflareEdges.Contains(peer) || new IpList(trust.TrustedProxies).Contains(peer) ? value : null;
    }

    /// <summary>
    /// True cand in dosarul de configurari e un fisier de plugin EdgeShield cu Enabled = true.
    /// </summary>
    public static bool EdgeShieldConnected(string? configurationsPath)
    {
        if (configurationsPath is null || !Directory.Exists(configurationsPath))
        {
            return false;
        }

        return Directory.EnumerateFiles(configurationsPath)
            .Where(f => Path.GetFileName(f).Contains("EdgeShield", StringComparison.OrdinalIgnoreCase))
            .Any(Enabled);
    }

    // Un fisier care nu se poate citi sau interpreta nu conteaza.
    private static bool Enabled(string file)
    {
        try
        {
            return XDocument.Load(file).Descendants("Enabled").Any(e => e.Value.Trim() == "true");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException)
        {
            return false;
        }
    }
}
