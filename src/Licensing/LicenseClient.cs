using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Registration.Localization;

namespace Registration.Licensing;

/// <summary>
/// Talks to the licence portal and keeps this server's licence state in license.json.
/// </summary>
public sealed class LicenseClient
{
    /// <summary>snake_case names, on the wire and in license.json.</summary>
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>The answer fields that a successful activate, check or claim writes into the state.</summary>
    private static readonly string[] Merged =
    [
        "server_id", "license_key", "kind", "license", "products", "expires_at", "grace_until", "updates_until",
        "latest_version", "latest_download_allowed", "latest_reason", "locked_running", "rollback_version",
        "rollback_url", "rollback_allowed", "upgrade_url",
    ];

    private readonly HttpClient _http;
    private readonly string _statePath;
    private readonly string _pluginsPath;

    public LicenseClient(HttpClient http, string dataFolder, string pluginsPath)
    {
        this._http = http;
        this._statePath = Path.Combine(dataFolder, "license.json");
        this._pluginsPath = pluginsPath;
        this.State = File.Exists(this._statePath)
            ? JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(this._statePath), Wire) ?? new LicenseState()
            : new LicenseState();
    }

    /// <summary>What this server knows of its licence.</summary>
    public LicenseState State { get; private set; }

    /// <summary>The last action's error.</summary>
    public string? ActionError { get; private set; }

    /// <summary>The portal's id for this server; empty before activation.</summary>
    public string ServerId => this.State.ServerId ?? string.Empty;

    /// <summary>True when a version is locked as the running one.</summary>
    public bool IsLocked => !string.IsNullOrEmpty(this.State.LockedRunning);

    /// <summary>Full only while the stored licence is active and within its grace (or expiry).</summary>
    public LicenseMode Mode => this.LimitedCause is null ? LicenseMode.Full : LicenseMode.Limbo;

    /// <summary>True in full mode.</summary>
    public bool AllowsFull => this.Mode == LicenseMode.Full;

    /// <summary>Why limbo: no_license, inactive or expired; null in full mode.</summary>
    public string? LimitedCause =>
        this.State.License is null ? "no_license"
        : (string?)this.State.License["status"] != "active" ? "inactive"
        : DateTimeOffset.UtcNow < (this.State.GraceUntil ?? this.State.ExpiresAt) ? null
        : "expired";

    /// <summary>Asks the portal for a trial; the answer carries "http" and, when pending, checkout_url and claim_token.</summary>
    public Task<JsonObject> StartTrialAsync(string email, string plan, string productSlug, string locale)
    {
        JsonObject payload = this.Payload();
        payload["product"] = productSlug;
        payload["email"] = email;
        payload["plan"] = plan;
        payload["locale"] = locale;
        return this.StartAsync("trial", payload);
    }

    /// <summary>Asks the portal for a checkout; answered like <see cref="StartTrialAsync"/>.</summary>
    public Task<JsonObject> StartCheckoutAsync(string email, string kind, string productSlug, string? licenseKey, string locale)
    {
        JsonObject payload = this.Payload(licenseKey);
        payload["product"] = productSlug;
        payload["email"] = email;
        payload["kind"] = kind;
        payload["locale"] = locale;
        return this.StartAsync("checkout", payload);
    }

    /// <summary>Activates the pasted key, or the stored one when blank.</summary>
    public Task<string> ActivateAsync(string key)
    {
        string? use = string.IsNullOrWhiteSpace(key) ? this.State.LicenseKey : key.Trim();
        if (string.IsNullOrEmpty(use))
        {
            return this.None(Localizer.Pick("Nicio cheie de licență introdusă sau salvată.", "No licence key was entered or stored."));
        }

        return this.ExchangeAsync("activate", this.Payload(use), r =>
        {
            this.State.LicenseKey = use;
            this.Merge(r);
            return Task.FromResult("activated");
        });
    }

    /// <summary>Checks the stored key with the portal now.</summary>
    public Task<string> ManualCheckAsync()
    {
        if (string.IsNullOrEmpty(this.State.LicenseKey))
        {
            return this.NoKey();
        }

        this.State.LastCheckAt = DateTimeOffset.UtcNow;
        return this.ExchangeAsync("check", this.Payload(), r =>
        {
            this.State.LastCheckOkAt = DateTimeOffset.UtcNow;
            this.Merge(r);
            return Task.FromResult("checked");
        });
    }

    /// <summary>Removes this server from the stored key's activations.</summary>
    public Task<string> DeactivateAsync()
    {
        if (string.IsNullOrEmpty(this.State.LicenseKey))
        {
            return this.NoKey();
        }

        return this.ExchangeAsync("deactivate", this.Payload(), _ =>
        {
            this.State.LicenseKey = null;
            this.DropLease();
            return Task.FromResult("deactivated");
        });
    }

    /// <summary>Redeems the pending claim token of a trial or checkout.</summary>
    public Task<string> ClaimAsync()
    {
        if (string.IsNullOrEmpty(this.State.ClaimToken))
        {
            return this.None(Localizer.Pick("Nicio cerere de licență în așteptare.", "No licence claim is pending."));
        }

        JsonObject payload = this.Payload();
        payload["claim_token"] = this.State.ClaimToken;
        return this.ExchangeAsync("claim", payload, r =>
        {
            this.State.ClaimToken = null;
            this.Merge(r);
            return Task.FromResult("claimed");
        });
    }

    /// <summary>Installs the newer version that the portal allows.</summary>
    public Task<string> UpdateAsync()
        => this.ExchangeAsync("update", this.Payload(), r => this.InstallAsync(r, "installed"));

    /// <summary>Installs the previous version that the portal allows.</summary>
    public Task<string> RollbackAsync()
    {
        if (!this.State.RollbackAllowed && !(this.IsLocked && this.State.RollbackUrl != null))
        {
            return this.None(Localizer.Pick("Revenirea la versiunea anterioară nu este permisă.", "Rolling back is not allowed."));
        }

        JsonObject payload = this.Payload();
        payload["version"] = this.State.RollbackVersion;
        return this.ExchangeAsync("rollback", payload, r => this.InstallAsync(r, "rolled-back"));
    }

    /// <summary>Drops the lease and keeps the key: back to limbo.</summary>
    public void Forget()
    {
        this.DropLease();
        this.Save();
    }

    private JsonObject Payload(string? licenseKey = null) => new()
    {
        ["product"] = LicenseConfig.ProductSlug,
        ["plugin_version"] = LicenseConfig.PluginVersion,
        ["server_id"] = this.State.ServerId,
        ["license_key"] = licenseKey ?? this.State.LicenseKey,
    };

    private async Task<JsonObject> PostAsync(string action, JsonObject payload)
    {
        using HttpResponseMessage response = await this._http
            .PostAsJsonAsync($"{LicenseConfig.PortalUrl}/api/{action}", payload, Wire).ConfigureAwait(false);
        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonObject answer = (string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject) ?? new JsonObject();
        answer["http"] = (int)response.StatusCode;
        return answer;
    }

    private static bool Unreachable(Exception e) => e is HttpRequestException or TaskCanceledException or JsonException;

    private async Task<JsonObject> StartAsync(string action, JsonObject payload)
    {
        JsonObject r;
        try
        {
            r = await this.PostAsync(action, payload).ConfigureAwait(false);
        }
        catch (Exception e) when (Unreachable(e))
        {
            return new JsonObject { ["status"] = "error", ["message"] = e.Message };
        }

        if ((int)r["http"]! is >= 200 and < 300)
        {
            this.State.CheckoutUrl = (string?)r["checkout_url"];
            this.State.ClaimToken = (string?)r["claim_token"];
            this.Save();
        }

        return r;
    }

    private async Task<string> ExchangeAsync(string action, JsonObject payload, Func<JsonObject, Task<string>> accepted)
    {
        string outcome;
        try
        {
            JsonObject r = await this.PostAsync(action, payload).ConfigureAwait(false);
            if ((int)r["http"]! is < 200 or >= 300)
            {
                this.ActionError = this.State.LastError = (string?)r["message"] ?? $"HTTP {r["http"]}";
                outcome = "refused";
            }
            else
            {
                this.ActionError = this.State.LastError = null;
                outcome = await accepted(r).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (Unreachable(e) || e is IOException or InvalidDataException)
        {
            this.ActionError = this.State.LastError = e.Message;
            outcome = "failed";
        }

        this.Save();
        return outcome;
    }

    private async Task<string> InstallAsync(JsonObject r, string outcome)
    {
        string? version = (string?)r["version"];
        string? url = (string?)r["download_url"];
        if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(url))
        {
            return await this.None(Localizer.Pick("Portalul nu a indicat nicio versiune de instalat.", "The portal named no version to install.")).ConfigureAwait(false);
        }

        byte[] zip = await this._http.GetByteArrayAsync(url).ConfigureAwait(false);
        // The host loads the new folder at its next start.
        string target = Path.Combine(this._pluginsPath, $"{typeof(LicenseClient).Assembly.GetName().Name}_{version}");
        using var archive = new ZipArchive(new MemoryStream(zip));
        archive.ExtractToDirectory(target, overwriteFiles: true);
        return outcome;
    }

    private void Merge(JsonObject answer)
    {
        JsonObject current = JsonSerializer.SerializeToNode(this.State, Wire)!.AsObject();
        foreach (string name in Merged)
        {
            if (answer.TryGetPropertyValue(name, out JsonNode? value))
            {
                current[name] = value?.DeepClone();
            }
        }

        this.State = current.Deserialize<LicenseState>(Wire)!;
    }

    private void DropLease()
    {
        this.State.License = null;
        this.State.Kind = null;
        this.State.Products = [];
        this.State.ExpiresAt = null;
        this.State.GraceUntil = null;
        this.State.UpdatesUntil = null;
    }

    private Task<string> NoKey()
        => this.None(Localizer.Pick("Nicio cheie de licență salvată.", "No licence key is stored."));

    private Task<string> None(string reason)
    {
        this.ActionError = reason;
        return Task.FromResult("none");
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(this._statePath)!);
        File.WriteAllText(this._statePath, JsonSerializer.Serialize(this.State, Wire));
    }
}
