using System.Net;

namespace Registration.Security;

/// <summary>
/// Limitarea cererilor pe adresa vizitatorului.
/// </summary>
public static class RateLimiter
{
    /// <summary>Adresa IPv4 mapata pe IPv6 devine adresa IPv4; restul raman cum sunt, null ramane null.</summary>
    public static IPAddress? Normalize(IPAddress? ip)
        => ip is { IsIPv4MappedToIPv6: true } ? ip.MapToIPv4() : ip;
}
