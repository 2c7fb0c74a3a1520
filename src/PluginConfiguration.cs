using MediaBrowser.Model.Plugins;

namespace Registration;

/// <summary>
/// Setarile pluginului, salvate de server in fisierul XML al pluginului.
/// </summary>
public sealed class PluginConfiguration : BasePluginConfiguration
{
    /// <summary>Adresa publica a serverului (fara / la final); goala pentru adresa curenta.</summary>
    public string? PublicUrl { get; set; }

    /// <summary>Serverul sta in spatele Cloudflare.</summary>
    public bool BehindCloudflare { get; set; }

    /// <summary>Proxy-urile de incredere: IP-uri sau CIDR-uri, separate prin virgula, punct si virgula sau spatiu.</summary>
    public string? TrustedProxies { get; set; }

    /// <summary>Instaleaza singur versiunile noi permise de portal.</summary>
    public bool AutoUpdate { get; set; }
}
