using System;

namespace Registration.Licensing;

/// <summary>Current license status request.</summary>
public sealed class GetLicenseStatus { }

/// <summary>Redeem a portal account's claim link.</summary>
public sealed class PostLicenseClaim { }

/// <summary>Reinstall a previous plugin version.</summary>
public sealed class PostLicenseRollback { }

/// <summary>Install a newer version (self update).</summary>
public sealed class PostLicenseUpdate { }

/// <summary>Forget the entitlement proof and return to limbo.</summary>
public sealed class PostLicenseForget { }

/// <summary>Trial request.</summary>
public sealed class PostLicenseTrial
{
    /// <summary>Email input.</summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>Requested billing period.</summary>
    public string Plan { get; set; } = "monthly";

    /// <summary>Requested product.</summary>
    public string PlanProduct { get; set; } = "jf-bundle";

    /// <summary>Requested locale.</summary>
    public string Locale { get; set; } = "en";
}

/// <summary>Checkout request.</summary>
public sealed class PostLicenseCheckout
{
    /// <summary>Email input.</summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>Plan kind.</summary>
    public string Kind { get; set; } = "monthly";

    /// <summary>Requested product.</summary>
    public string Product { get; set; } = "jf-registration";

    /// <summary>Requested locale.</summary>
    public string Locale { get; set; } = "en";
}

/// <summary>Activation request (the license key when pasting).</summary>
public sealed class PostLicenseActivate
{
    /// <summary>A portal license key; empty for the stored key.</summary>
    public string Key { get; set; } = string.Empty;
}

/// <summary>Empty POST: an immediate portal check.</summary>
public sealed class PostLicenseCheck { }

/// <summary>Empty POST: remove this installation from the activated product.</summary>
public sealed class PostLicenseDeactivate { }

/// <summary>The license status projection the page renders.</summary>
public sealed class LicenseStatusDto
{
    /// <summary>The mode granted on this server.</summary>
    public string Mode { get; set; } = string.Empty;

    /// <summary>Projected plugin capability status.</summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>Typed projection cause.</summary>
    public string? Cause { get; set; }

    /// <summary>True when full mode is allowed.</summary>
    public bool AllowsFull { get; set; }

    /// <summary>Why limbo (empty when full).</summary>
    public string Reason { get; set; } = string.Empty;

    /// <summary>The observed product.</summary>
    public string Product { get; set; } = "jf-registration";

    /// <summary>The installed plugin's version.</summary>
    public string PluginVersion { get; set; } = LicenseConfig.PluginVersion;

    /// <summary>The server identifier (empty before registration).</summary>
    public string ServerId { get; set; } = string.Empty;

    /// <summary>The bundle's granted products (empty for an individual product).</summary>
    public string[] Products { get; set; } = Array.Empty<string>();

    /// <summary>Masked license key, or null.</summary>
    public string? KeyMasked { get; set; }

    /// <summary>Portal plan kind.</summary>
    public string? Kind { get; set; }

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

    /// <summary>True when a portal claim is pending.</summary>
    public bool ClaimPending { get; set; }

    /// <summary>Latest available version.</summary>
    public string? LatestVersion { get; set; }

    /// <summary>True when the latest version is newer than this plugin.</summary>
    public bool UpdateAvailable { get; set; }

    /// <summary>True when downloading the latest version is allowed.</summary>
    public bool LatestDownloadAllowed { get; set; }

    /// <summary>The locked running version, if any.</summary>
    public string? LockedRunning { get; set; }

    /// <summary>The version available for rollback.</summary>
    public string? RollbackVersion { get; set; }

    /// <summary>True when rollback is allowed.</summary>
    public bool RollbackAllowed { get; set; }

    /// <summary>Refusal cause for the latest-version controls.</summary>
    public string? LatestReason { get; set; }

    /// <summary>Current action error.</summary>
    public string? ActionError { get; set; }

    /// <summary>Automatic update switch.</summary>
    public bool? AutoUpdate { get; set; }

    /// <summary>Upgrade link.</summary>
    public string? UpgradeUrl { get; set; }

    /// <summary>The last installer action.</summary>
    public string? LastAction { get; set; }

    /// <summary>Automatic log-upload switch.</summary>
    public bool AutoSendLogs { get; set; }

    /// <summary>Time of the last log upload.</summary>
    public DateTimeOffset? LastLogUploadAt { get; set; }

    /// <summary>The account page.</summary>
    public string AccountUrl { get; set; } = "https://portal.example/account";

    /// <summary>The plan comparison page.</summary>
    public string PricingUrl { get; set; } = "https://portal.example/pricing";
}
