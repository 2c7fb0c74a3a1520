// Stand-in for the Jellyfin server: the paths, XML serializer and server configuration that it hands the plug-in.
using System.Text.Json;
using System.Xml.Serialization;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Model.Branding;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Serialization;

namespace Host;

/// <summary>The server's folders, under one data folder; only the plug-in folders are served.</summary>
public sealed class ApplicationPaths(string dataPath) : IApplicationPaths
{
    public string PluginsPath => Path.Combine(dataPath, "plugins");

    public string PluginConfigurationsPath => Path.Combine(this.PluginsPath, "configurations");

    public string ProgramDataPath => throw new NotSupportedException();

    public string WebPath => throw new NotSupportedException();

    public string ProgramSystemPath => throw new NotSupportedException();

    public string DataPath => throw new NotSupportedException();

    public string ImageCachePath => throw new NotSupportedException();

    public string LogDirectoryPath => throw new NotSupportedException();

    public string ConfigurationDirectoryPath => throw new NotSupportedException();

    public string SystemConfigurationFilePath => throw new NotSupportedException();

    public string CachePath => throw new NotSupportedException();

    public string TempDirectory => throw new NotSupportedException();

    public string VirtualDataPath => throw new NotSupportedException();

    public string TrickplayPath => throw new NotSupportedException();

    public string BackupPath => throw new NotSupportedException();

    public void MakeSanityCheckOrThrow() => throw new NotSupportedException();

    public void CreateAndCheckMarker(string path, string markerName, bool recursive = false) => throw new NotSupportedException();
}

/// <summary>The server's XML serializer, on System.Xml.Serialization.</summary>
public sealed class XmlSerializerStandIn : IXmlSerializer
{
    public object? DeserializeFromStream(Type type, Stream stream) => new XmlSerializer(type).Deserialize(stream);

    public void SerializeToStream(object obj, Stream stream) => new XmlSerializer(obj.GetType()).Serialize(stream, obj);

    public object? DeserializeFromFile(Type type, string file)
    {
        using FileStream stream = File.OpenRead(file);
        return this.DeserializeFromStream(type, stream);
    }

    public void SerializeToFile(object obj, string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using FileStream stream = File.Create(file);
        this.SerializeToStream(obj, stream);
    }

    public object? DeserializeFromBytes(Type type, byte[] buffer) => throw new NotSupportedException();
}

/// <summary>
/// The server's configuration: the UI culture, and the named configuration "branding" kept in
/// branding.json in the data folder.
/// </summary>
public sealed class ServerConfigurationManager(string dataPath, string uiCulture) : IServerConfigurationManager
{
    private string BrandingPath => Path.Combine(dataPath, "branding.json");

#pragma warning disable CS0067 // The plug-in subscribes to none of them.
    public event EventHandler<ConfigurationUpdateEventArgs>? NamedConfigurationUpdating;

    public event EventHandler<EventArgs>? ConfigurationUpdated;

    public event EventHandler<ConfigurationUpdateEventArgs>? NamedConfigurationUpdated;
#pragma warning restore CS0067

    public ServerConfiguration Configuration { get; } = new() { UICulture = uiCulture };

    public IServerApplicationPaths ApplicationPaths => throw new NotSupportedException();

    public IApplicationPaths CommonApplicationPaths => throw new NotSupportedException();

    public BaseApplicationConfiguration CommonConfiguration => this.Configuration;

    public object GetConfiguration(string key) => key == "branding"
        ? (File.Exists(this.BrandingPath) ? JsonSerializer.Deserialize<BrandingOptions>(File.ReadAllText(this.BrandingPath)) : null) ?? new BrandingOptions()
        : throw new NotSupportedException(key);

    public void SaveConfiguration(string key, object configuration)
    {
        if (key != "branding")
        {
            throw new NotSupportedException(key);
        }

        Directory.CreateDirectory(dataPath);
        File.WriteAllText(this.BrandingPath, JsonSerializer.Serialize((BrandingOptions)configuration));
    }

    public void SaveConfiguration() => throw new NotSupportedException();

    public void ReplaceConfiguration(BaseApplicationConfiguration newConfiguration) => throw new NotSupportedException();

    public void RegisterConfiguration<T>()
        where T : IConfigurationFactory => throw new NotSupportedException();

    public ConfigurationStore[] GetConfigurationStores() => throw new NotSupportedException();

    public Type GetConfigurationType(string key) => throw new NotSupportedException();

    public void AddParts(IEnumerable<IConfigurationFactory> factories) => throw new NotSupportedException();
}
