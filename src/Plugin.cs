using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Model.Serialization;
using Registration.Localization;
using Registration.Net;

namespace Registration;

/// <summary>
/// Pluginul, asa cum il incarca serverul.
/// </summary>
public sealed class Plugin : BasePlugin<PluginConfiguration>
{
    /// <summary>
    /// Calea de incarcare: retine instanta, limba serverului si dosarul configurarilor de plugin.
    /// </summary>
    public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer, IServerConfigurationManager serverConfig)
        : base(applicationPaths, xmlSerializer)
    {
        Instance = this;
        Localizer.UseServerCulture(() => serverConfig.Configuration.UICulture);
        ProxySettings.ConfigurationsPath = applicationPaths.PluginConfigurationsPath;
    }

    /// <summary>Pluginul incarcat; null inainte de incarcare.</summary>
    public static Plugin? Instance { get; private set; }

    /// <inheritdoc />
    public override string Name => Localizer.Product;

    /// <inheritdoc />
    public override Guid Id => new("715fb7c6-5c2c-4e8c-8585-30d28ac7f94e");
}
