using System;
using System.Collections.Generic;

namespace Registration.Net;

/// <summary>
/// The operator's answer to "is this a public server?" — a deliberately small
/// DTO carried per call instead of the plugin configuration.
/// </summary>
/// <remarks>
/// Record equality compares the proxies list by reference.
/// </remarks>
public sealed record ProxyTrust
{
    /// <summary>
    /// Parses an operator proxy list — comma/semi/whitespace-separated IPs or
    /// CIDRs, blanks dropped — into the normalized IReadOnlyList&lt;string&gt;
    /// shape a <see cref="ProxyTrust"/> token carries.
    /// </summary>
    /// <param name="text">The raw operator list (nullable / empty / whitespace).</param>
    /// <returns>The trimmed non-empty entries (possibly an empty list); never null.</returns>
    public static IReadOnlyList<string> ParseList(string? text)
        => string.IsNullOrWhiteSpace(text)
            ? Array.Empty<string>()
            : text.Split(new[] { ',', ';', '\n', '\r', ' ', '\t' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Starts as an empty array, so a token built without setting TrustedProxies reads an empty
    /// list rather than null.
    /// </summary>
    private readonly IReadOnlyList<string> _trustedProxies = Array.Empty<string>();

    /// <summary>
    /// The operator's configured trusted-proxy list.
    /// </summary>
    /// <returns>The trusted proxies; empty by default.</returns>
    public IReadOnlyList<string> TrustedProxies
    {
        get => _trustedProxies;
        // Stores the caller's list reference as given; trimming and blank-dropping happen in
        // ParseList, not here.
        init => _trustedProxies = value;
    }

    /// <summary>Whether the installation is behind Cloudflare.</summary>
    public bool BehindCloudflare { get; init; }
}
