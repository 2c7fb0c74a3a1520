using Registration.Localization;

namespace Registration.Licensing;

/// <summary>The licensing constants and settings.</summary>
public static class LicenseConfig
{
    /// <summary>The product's catalogue slug.</summary>
    public const string ProductSlug = "jf-registration";

    /// <summary>The installed plugin's version.</summary>
    public static string PluginVersion { get; } = typeof(LicenseConfig).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>The licence portal: REGISTRATION_PORTAL_URL, else the public portal.</summary>
    public static string PortalUrl =>
        (Environment.GetEnvironmentVariable("REGISTRATION_PORTAL_URL") is { Length: > 0 } url ? url : "https://portal.example").TrimEnd('/');
}

/// <summary>The mode granted on this server.</summary>
public enum LicenseMode
{
    /// <summary>No valid licence: limited features.</summary>
    Limbo,

    /// <summary>A valid licence: all features.</summary>
    Full,
}

/// <summary>The outcome of a trial or checkout request.</summary>
public sealed class LicenseFlowResult
{
    /// <summary>"pending" or "error", or the portal's own status.</summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>The portal checkout link to open in the browser.</summary>
    public string? CheckoutUrl { get; set; }

    /// <summary>The portal's message.</summary>
    public string? Message { get; set; }

    /// <summary>The portal's errors per field, or null.</summary>
    public Dictionary<string, string[]>? Errors { get; set; }
}

/// <summary>Where the plugin reads its licence from.</summary>
public static class LicenseGate
{
    /// <summary>The licence client, set when licensing starts.</summary>
    public static LicenseClient? Client { get; set; }

    /// <summary>Why the plugin is limited; empty in full mode.</summary>
    public static string Reason => (Client is null ? "no_license" : Client.LimitedCause) switch
    {
        null => string.Empty,
        "inactive" => Localizer.Pick("Licența nu este activă.", "The licence is not active."),
        "expired" => Localizer.Pick("Licența a expirat.", "The licence has expired."),
        _ => Localizer.Pick("Nicio licență activată pe acest server.", "No licence is activated on this server."),
    };
}
