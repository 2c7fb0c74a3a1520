using System;
using System.Net;
using Registration.Flow;

namespace Registration.Net;

/// <summary>
/// Supplies per-call <see cref="ProxyTrust"/> snapshots of the operator's
/// proxy posture.
/// </summary>
public static class ProxySettings
{
    /// <summary>
    /// Jellyfin's <c>plugins/configurations</c> directory, consulted by the
    /// edge-shield posture probe.
    /// </summary>
    public static string? ConfigurationsPath { get; set; }

    /// <summary>
    /// Snapshots the current operator posture into a <see cref="ProxyTrust"/>
    /// token: behind Cloudflare when the operator configured it or the
    /// edge-shield probe detects it.
    /// </summary>
    /// <returns>The operator trust snapshot for this call.</returns>
    public static ProxyTrust Current()
    {
        PluginConfiguration c = RegistrationManager.Settings;
        return new ProxyTrust
        {
            TrustedProxies = ProxyTrust.ParseList(c.TrustedProxies),
            BehindCloudflare = c.BehindCloudflare || EdgeShield(),
        };
    }

    // Edge-shield posture probe result, refreshed at most once a minute.
    private static readonly object Gate = new();
    private static bool _edge;
    /// <summary>
    /// MinValue makes the first call probe, since any real time minus it exceeds a minute.
    /// </summary>
    private static DateTimeOffset _edgeCheckedAt = DateTimeOffset.MinValue;

    // Returns the cached probe result, re-probing when it is older than a minute.
    private static bool EdgeShield()
    {
        // Holding the lock across check, probe and stamp keeps _edge and _edgeCheckedAt
        // consistent. Concurrent callers wait instead of probing at once.
        lock (Gate)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (now - _edgeCheckedAt > TimeSpan.FromMinutes(1))
            {
                _edge = ClientIp.EdgeShieldConnected(ConfigurationsPath);
                // The stamp is the time read before probing. A probe started at t=0 s serves
                // cached answers until t=60 s, and the next call after that re-probes.
                _edgeCheckedAt = now;
            }

            return _edge;
        }
    }

    /// <summary>
    /// The visitor's country as reported by Cloudflare's CF-IPCountry header,
    /// when the peer and trust token allow that header to be trusted.
    /// </summary>
    /// <param name="peer">The TCP peer.</param>
    /// <param name="cfIpCountry">The CF-IPCountry header value.</param>
    /// <param name="trust">The per-call trust token.</param>
    /// <returns>The ISO alpha-2 (or "T1"/"ZZ" sentinel) to key by; null when untrusted.</returns>
    public static string? Country(IPAddress peer, string? cfIpCountry, ProxyTrust trust)
    {
        string? v = ClientIp.TrustedCountry(peer, cfIpCountry, trust);

        // "T1" is Cloudflare's Tor-exit sentinel: keep it when the same peer
        // would be trusted with an ordinary value ("ZZ" as the representative).
        if (v == null &&
            string.Equals(cfIpCountry?.Trim(), "T1", StringComparison.OrdinalIgnoreCase) &&
            ClientIp.TrustedCountry(peer, "ZZ", trust) != null)
        {
            return "T1";
        }

        return v;
    }
}
