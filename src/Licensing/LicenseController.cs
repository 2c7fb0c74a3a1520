/*
 * Exposes the licence operations under the Registration route to callers that pass the
 * RequiresElevation policy. Each action reads the shared client from LicenseGate, calls one client
 * operation and maps what comes back. Trial and checkout turn the server's JSON reply into a
 * LicenseFlowResult through Flow. Every other action returns a snapshot of the client's state from
 * Status, tagged with the operation's outcome string.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Registration.Localization;

namespace Registration.Licensing;

/// <summary>
/// Admin surface behind the licence user interface, gated to admins.
/// </summary>
[ApiController]
[Route("Registration")]
[Authorize(Policy = "RequiresElevation")]
public sealed class LicenseController : ControllerBase
{
    /// <summary>
    /// The getter runs on every access, so any action reached before LicenseGate holds a client
    /// fails with InvalidOperationException. Its message is chosen in Romanian or English by
    /// Localizer.Pick.
    /// </summary>
    private static LicenseClient Client =>
        LicenseGate.Client ?? throw new InvalidOperationException(Localizer.Pick(
            "Licențierea nu a pornit încă.",
            "Licensing has not started yet."));

    /// <summary>The overview: activation state, licence terms, feature access.</summary>
    [HttpGet("License/Status")]
    public object GetGetLicenseStatus([FromQuery] GetLicenseStatus request)
    {
        // A missing query model is replaced with a default one, and its values are not read
        // afterwards.
        request ??= new GetLicenseStatus();
        return Status();
    }

    /// <summary>
    /// Start a trial. The server answers with a checkout_url to open in the browser.
    /// </summary>
    [HttpPost("License/Trial")]
    public async Task<object> PostPostLicenseTrial([FromBody] PostLicenseTrial request)
    {
        request ??= new PostLicenseTrial();
        // The email is trimmed and the plan product is normalised by JellyfinProduct before the
        // call, and the server's reply is mapped by Flow.
        return Flow(await Client.StartTrialAsync(
            request.Email.Trim(),
            request.Plan,
            productSlug: JellyfinProduct(request.PlanProduct),
            locale: request.Locale).ConfigureAwait(false));
    }

    /// <summary>
    /// Start checkout for the requested kind. The server answers with a
    /// checkout_url to open in the browser.
    /// </summary>
    [HttpPost("License/Checkout")]
    public async Task<object> PostPostLicenseCheckout([FromBody] PostLicenseCheckout request)
    {
        request ??= new PostLicenseCheckout();
        // The stored licence key is sent with the checkout, so a server that already holds a key
        // passes it along; it is null when no key is stored.
        return Flow(await Client.StartCheckoutAsync(
            request.Email.Trim(), request.Kind, productSlug: JellyfinProduct(request.Product),
            licenseKey: Client.State.LicenseKey,
            locale: request.Locale).ConfigureAwait(false));
    }

    /// <summary>Activate this server with a licence key.</summary>
    [HttpPost("License/Activate")]
    public async Task<object> PostPostLicenseActivate([FromBody] PostLicenseActivate request)
    {
        request ??= new PostLicenseActivate();
        var outcome = await Client.ActivateAsync(request.Key).ConfigureAwait(false);
        // The outcome string becomes LastAction in the snapshot, and "refused", "failed" or "none"
        // also pull in the client's ActionError.
        return Status(outcome);
    }

    /// <summary>Manual re-check.</summary>
    [HttpPost("License/Check")]
    public async Task<object> PostPostLicenseCheck([FromBody] PostLicenseCheck request)
    {
        request ??= new PostLicenseCheck();
        var outcome = await Client.ManualCheckAsync().ConfigureAwait(false);
        return Status(outcome);
    }

    /// <summary>Give up this server's activation.</summary>
    [HttpPost("License/Deactivate")]
    public async Task<object> PostPostLicenseDeactivate([FromBody] PostLicenseDeactivate request)
    {
        request ??= new PostLicenseDeactivate();
        var outcome = await Client.DeactivateAsync().ConfigureAwait(false);
        return Status(outcome);
    }

    /// <summary>Claim the licence.</summary>
    [HttpPost("License/Claim")]
    public async Task<object> PostPostLicenseClaim([FromBody] PostLicenseClaim request)
    {
        request ??= new PostLicenseClaim();
        var outcome = await Client.ClaimAsync().ConfigureAwait(false);
        return Status(outcome);
    }

    /// <summary>Step back to a previous version of this product.</summary>
    [HttpPost("License/Rollback")]
    public async Task<object> PostPostLicenseRollback([FromBody] PostLicenseRollback request)
    {
        request ??= new PostLicenseRollback();
        var outcome = await Client.RollbackAsync().ConfigureAwait(false);
        return Status(outcome);
    }

    /// <summary>Apply a newer release of this product here, on demand.</summary>
    [HttpPost("License/Update")]
    public async Task<object> PostPostLicenseUpdate([FromBody] PostLicenseUpdate request)
    {
        request ??= new PostLicenseUpdate();
        var outcome = await Client.UpdateAsync().ConfigureAwait(false);
        return Status(outcome);
    }

    /// <summary>
    /// Forget is called synchronously, and the snapshot taken afterwards carries LastAction
    /// "forgotten", which never exposes ActionError.
    /// </summary>
    [HttpPost("License/Forget")]
    public object PostPostLicenseForget([FromBody] PostLicenseForget request)
    {
        request ??= new PostLicenseForget();
        Client.Forget();
        return Status("forgotten");
    }

    private static LicenseFlowResult Flow(JsonObject r)
    {
        // Each entry of the reply's "errors" object becomes a string array. A JSON array keeps its
        // items, with null items turned into empty strings, and any other value becomes a
        // single-element array.
        var errs = new Dictionary<string, string[]>();
        if (r["errors"] is JsonObject errsObj)
            foreach (var kvp in errsObj)
                errs[kvp.Key] = kvp.Value is JsonArray arr
                    ? arr.Select(x => (string?)x ?? string.Empty).ToArray()
                    : new[] { kvp.Value?.ToString() ?? string.Empty };
        // When "status" is absent, an "http" value of 201 yields "pending" and anything else
        // yields "error". Errors stays null rather than empty when nothing was collected.
        return new LicenseFlowResult
        {
            Status = (string?)r["status"] ?? ((int?)r["http"] == 201 ? "pending" : "error"),
            CheckoutUrl = (string?)r["checkout_url"],
            Message = (string?)r["message"],
            Errors = errs.Count > 0 ? errs : null
        };
    }

    /// <summary>
    /// Builds the status view entirely from the client's current state, LicenseGate.Reason and the
    /// plugin entry point, with lastAction passed straight through.
    /// </summary>
    private static LicenseStatusDto Status(string? lastAction = null)
    {
        // The client is read once, so the gate check runs a single time per snapshot.
        var client = Client;
        // UpdateAvailable is true only when both the latest version and the plugin version parse
        // and the latest is greater; for example, "1.4.0" against "1.3.2" gives true, and an
        // unparseable value gives false. RollbackAllowed is also true when the client is locked
        // and a rollback URL is stored.
        var s = client.State;
        // The masked key keeps the first nine and the last five characters around an ellipsis; for
        // example, a 20-character key "ABCDEFGHIJKLMNOPQRST" shows as "ABCDEFGHI…PQRST".
        var key = s.LicenseKey;
        return new LicenseStatusDto
        {
            Mode = client.Mode.ToString(),
            AllowsFull = client.AllowsFull,
            Reason = LicenseGate.Reason,
            Cause = client.LimitedCause,
            ServerId = client.ServerId,
            KeyMasked = string.IsNullOrEmpty(key) ? null
                : key[..Math.Min(9, key.Length)] + "…" + key[^5..],
            Kind = s.Kind,
            Status = (string?)s.License?["status"],
            Products = s.Products,
            ExpiresAt = s.ExpiresAt,
            GraceUntil = s.GraceUntil,
            UpdatesUntil = s.UpdatesUntil,
            LastCheckAt = s.LastCheckAt,
            LastCheckOkAt = s.LastCheckOkAt,
            LastError = s.LastError,
            CheckoutUrl = s.CheckoutUrl,
            ClaimPending = !string.IsNullOrEmpty(s.ClaimToken),
            LatestVersion = s.LatestVersion,
            LatestDownloadAllowed = s.LatestDownloadAllowed,
            UpdateAvailable = s.LatestVersion is { } latest
                && Version.TryParse(latest, out var latestVersion)
                && Version.TryParse(LicenseConfig.PluginVersion, out var self)
                && latestVersion > self,
            LockedRunning = s.LockedRunning,
            RollbackVersion = s.RollbackVersion,
            RollbackAllowed = s.RollbackAllowed || (client.IsLocked && s.RollbackUrl != null),
            LatestReason = s.LatestReason,
            ActionError = lastAction is "refused" or "failed" or "none" ? client.ActionError : null,
            AutoUpdate = LicenseEntryPoint.Instance?.AutoUpdate,
            UpgradeUrl = s.UpgradeUrl,
            LastAction = lastAction,
            AutoSendLogs = s.AutoSendLogs,
            LastLogUploadAt = s.LastLogUploadAt
        };
    }

    /// <summary>jf-X / X → "jf-X" (the product's catalogue slug).</summary>
    private static string JellyfinProduct(string? product)
    {
        // A null or blank product falls back to "jf-registration", and anything else is trimmed
        // and lower-cased.
        var slug = string.IsNullOrWhiteSpace(product) ? "jf-registration" : product.Trim().ToLowerInvariant();
        // The prefix is added only when it is missing: " Plex " becomes "jf-plex", while "JF-Foo"
        // becomes "jf-foo" and is kept as is.
        return slug.StartsWith("jf-", StringComparison.Ordinal) ? slug : "jf-" + slug;
    }

}
