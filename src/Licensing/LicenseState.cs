using System.Text.Json.Nodes;

namespace Registration.Licensing;

/// <summary>What this server knows of its licence, kept as license.json in the plugin's data folder.</summary>
public sealed class LicenseState
{
    /// <summary>The portal's id for this server.</summary>
    public string? ServerId { get; set; }

    /// <summary>The stored licence key.</summary>
    public string? LicenseKey { get; set; }

    /// <summary>Portal plan kind.</summary>
    public string? Kind { get; set; }

    /// <summary>The portal's licence object (its "status" tells whether it is active).</summary>
    public JsonObject? License { get; set; }

    /// <summary>The bundle's granted products.</summary>
    public string[] Products { get; set; } = [];

    /// <summary>Current lease expiry.</summary>
    public DateTimeOffset? ExpiresAt { get; set; }

    /// <summary>Offline grace end.</summary>
    public DateTimeOffset? GraceUntil { get; set; }

    /// <summary>End of the update entitlement.</summary>
    public DateTimeOffset? UpdatesUntil { get; set; }

    /// <summary>Time of the last check attempt.</summary>
    public DateTimeOffset? LastCheckAt { get; set; }

    /// <summary>Time of the last successful check.</summary>
    public DateTimeOffset? LastCheckOkAt { get; set; }

    /// <summary>Last error from the portal exchange.</summary>
    public string? LastError { get; set; }

    /// <summary>The portal checkout link.</summary>
    public string? CheckoutUrl { get; set; }

    /// <summary>The pending claim's token.</summary>
    public string? ClaimToken { get; set; }

    /// <summary>Latest available version.</summary>
    public string? LatestVersion { get; set; }

    /// <summary>True when downloading the latest version is allowed.</summary>
    public bool LatestDownloadAllowed { get; set; }

    /// <summary>The locked running version, if any.</summary>
    public string? LockedRunning { get; set; }

    /// <summary>The version available for rollback.</summary>
    public string? RollbackVersion { get; set; }

    /// <summary>True when rollback is allowed.</summary>
    public bool RollbackAllowed { get; set; }

    /// <summary>The rollback download.</summary>
    public string? RollbackUrl { get; set; }

    /// <summary>Refusal cause for the latest-version controls.</summary>
    public string? LatestReason { get; set; }

    /// <summary>Upgrade link.</summary>
    public string? UpgradeUrl { get; set; }

    /// <summary>Automatic log-upload switch.</summary>
    public bool AutoSendLogs { get; set; }

    /// <summary>Time of the last log upload.</summary>
    public DateTimeOffset? LastLogUploadAt { get; set; }
}
