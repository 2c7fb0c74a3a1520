using MediaBrowser.Common.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Registration.Flow;

namespace Registration.Licensing;

/// <summary>
/// Starts licensing with the host: creates the client, checks the stored key at start and every
/// 12 hours, and with AutoUpdate on installs a newer version that the portal allows.
/// </summary>
public sealed class LicenseEntryPoint : IHostedService, IDisposable
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IApplicationPaths _applicationPaths;
    private readonly ILogger<LicenseEntryPoint> _logger;
    private Timer? _timer;

    public LicenseEntryPoint(IHttpClientFactory httpClientFactory, IApplicationPaths applicationPaths, ILogger<LicenseEntryPoint> logger)
    {
        this._httpClientFactory = httpClientFactory;
        this._applicationPaths = applicationPaths;
        this._logger = logger;
    }

    /// <summary>The running entry point; null before the host starts it.</summary>
    public static LicenseEntryPoint? Instance { get; private set; }

    /// <summary>The automatic update switch from the plugin's settings.</summary>
    public bool AutoUpdate => RegistrationManager.Settings.AutoUpdate;

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        Instance = this;
        LicenseGate.Client = new LicenseClient(
            this._httpClientFactory.CreateClient(),
            Plugin.Instance!.DataFolderPath,
            this._applicationPaths.PluginsPath);
        this._timer = new Timer(_ => _ = this.CheckAsync(LicenseGate.Client), null, TimeSpan.Zero, TimeSpan.FromHours(12));
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        this._timer?.Change(Timeout.Infinite, Timeout.Infinite);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void Dispose() => this._timer?.Dispose();

    private async Task CheckAsync(LicenseClient client)
    {
        if (string.IsNullOrEmpty(client.State.LicenseKey))
        {
            return;
        }

        string outcome = await client.ManualCheckAsync().ConfigureAwait(false);
        this._logger.LogInformation("Licenta: verificare {Outcome} {Error}", outcome, client.ActionError);
        if (this.AutoUpdate && client.State.LatestDownloadAllowed
            && Version.TryParse(client.State.LatestVersion, out Version? latest)
            && Version.TryParse(LicenseConfig.PluginVersion, out Version? self)
            && latest > self)
        {
            outcome = await client.UpdateAsync().ConfigureAwait(false);
            this._logger.LogInformation("Licenta: actualizare automata {Outcome} {Error}", outcome, client.ActionError);
        }
    }
}
