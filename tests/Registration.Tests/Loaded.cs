using Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Registration.Tests;

/// <summary>Loads the plug-in as the host stand-in does, on a fresh data folder.</summary>
internal static class Loaded
{
    public static (Plugin Plugin, ApplicationPaths Paths, ServerConfigurationManager Config) Plugin(string culture = "en-US")
    {
        string folder = Directory.CreateTempSubdirectory("registration-tests").FullName;
        var paths = new ApplicationPaths(folder);
        var config = new ServerConfigurationManager(folder, culture);
        return (new Plugin(paths, new XmlSerializerStandIn(), config), paths, config);
    }
}
