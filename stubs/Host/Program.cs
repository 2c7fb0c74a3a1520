// Stand-in for the Jellyfin server: loads the plug-in as the server does, serves its controllers,
// the branding the login screen shows, and the licence portal stand-in under /portal.
// Arguments: --data FOLDER (default ./host-data), --culture UICULTURE (default en-US), --urls.
using Host;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Model.Branding;
using MediaBrowser.Model.Serialization;
using Registration;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
string dataPath = Path.GetFullPath(builder.Configuration["data"] ?? "host-data");
var paths = new ApplicationPaths(dataPath);
var xml = new XmlSerializerStandIn();
var serverConfig = new ServerConfigurationManager(dataPath, builder.Configuration["culture"] ?? "en-US");

// The plug-in talks to this host's portal stand-in unless told otherwise.
if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("REGISTRATION_PORTAL_URL")))
{
    string self = (builder.Configuration["urls"] ?? "http://localhost:5000").Split(';')[0].TrimEnd('/');
    Environment.SetEnvironmentVariable("REGISTRATION_PORTAL_URL", self + "/portal");
}

builder.Services.AddSingleton<IApplicationPaths>(paths);
builder.Services.AddSingleton<IXmlSerializer>(xml);
builder.Services.AddSingleton<IServerConfigurationManager>(serverConfig);
builder.Services.AddHttpClient();
builder.Services.AddControllers()
    .AddApplicationPart(typeof(Plugin).Assembly)
    .AddJsonOptions(o => o.JsonSerializerOptions.PropertyNamingPolicy = null);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);

// The server's admin check; this stand-in lets every local caller in.
builder.Services.AddAuthorization(o => o.AddPolicy("RequiresElevation", p => p.RequireAssertion(_ => true)));

_ = new Plugin(paths, xml, serverConfig);
// The registrator ignores the application host, which this stand-in doesn't have.
new PluginServiceRegistrator().RegisterServices(builder.Services, null!);

WebApplication app = builder.Build();
app.UseAuthorization();
app.MapControllers();
app.MapGet("/Branding/Configuration", () => serverConfig.GetConfiguration<BrandingOptions>("branding"));
app.MapGroup("/portal").MapPortal();
app.Run();
