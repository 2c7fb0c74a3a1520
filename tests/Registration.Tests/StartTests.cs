/*
 * Checks that the plug-in starts from its service registrator and manages the login-page link. The
 * first test builds a service container the way a host would, lets the registrator add its
 * services, starts every hosted service and then reads the licence status. The other tests go
 * through LoginButton, which loads a plug-in for a culture, sets its PublicUrl, saves a branding
 * disclaimer and returns a LoginButtonController over that same configuration, so Disclaimer can
 * read back what each call wrote.
 */
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Branding;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Registration.Api;
using Registration.Branding;
using Registration.Licensing;
using Host;

namespace Registration.Tests;

public class StartTests
{
    [Fact]
    public async Task RegistratorStartsLicensingAndStatusAnswers()
    {
        var (_, paths, _) = Loaded.Plugin();
        IServiceCollection services = new ServiceCollection().AddLogging().AddHttpClient().AddSingleton<IApplicationPaths>(paths);
        new PluginServiceRegistrator().RegisterServices(services, null!);
        using ServiceProvider provider = services.BuildServiceProvider();
        // Each hosted service is started and awaited in turn before the controller is asked for
        // status.
        foreach (IHostedService service in provider.GetServices<IHostedService>())
        {
            await service.StartAsync(default);
        }

        // With no licence stored, the status is expected to be Limbo with Full not allowed and a
        // reason saying no licence is activated.
        var status = (LicenseStatusDto)new LicenseController().GetGetLicenseStatus(new());
        Assert.Equal("Limbo", status.Mode);
        Assert.False(status.AllowsFull);
        Assert.Equal("No licence is activated on this server.", status.Reason);
    }

    private static (LoginButtonController Controller, ServerConfigurationManager Config) LoginButton(string culture, string? disclaimer)
    {
        var (plugin, _, config) = Loaded.Plugin(culture);
        // The trailing slash is expected not to double in the page address.
        plugin.Configuration.PublicUrl = "https://media.test/";
        config.SaveConfiguration("branding", new BrandingOptions { LoginDisclaimer = disclaimer });
        return (new LoginButtonController(config, NullLogger<LoginButtonController>.Instance), config);
    }

    private static string? Disclaimer(ServerConfigurationManager config) => config.GetConfiguration<BrandingOptions>("branding").LoginDisclaimer;

    [Fact]
    public void LoginLinkIsAddedOnceAndRemovedKeepingOtherText()
    {
        var (controller, config) = LoginButton("en-US", "Welcome");
        // Done is 1 when the disclaimer changed. The link goes after the old text and a blank
        // line, between the LoginLink.Start and LoginLink.End markers, and carries the page
        // address with the host's language.
        Assert.Equal(1, controller.PostSetLoginButton(new() { Enable = true }).Done);
        string shown = Disclaimer(config)!;
        Assert.StartsWith("Welcome\n\n" + LoginLink.Start, shown);
        Assert.EndsWith(LoginLink.End, shown);
        Assert.Contains("href=\"https://media.test/Registration/Page?lang=en\"", shown);
        Assert.Contains("Create an account", shown);

        // A second enable is expected to find the marked link and change nothing, returning 0;
        // disable then removes the link and the blank line, giving back "Welcome" exactly.
        Assert.Equal(0, controller.PostSetLoginButton(new() { Enable = true }).Done);
        Assert.Equal(1, controller.PostSetLoginButton(new() { Enable = false }).Done);
        Assert.Equal("Welcome", Disclaimer(config));
    }

    [Fact]
    public void RomanianHostGetsRomanianLinkAndRemovalLeavesNothing()
    {
        // With no disclaimer before, the Romanian link is added and removal is expected to leave
        // null, not an empty string.
        var (controller, config) = LoginButton("ro-RO", null);
        controller.PostSetLoginButton(new() { Enable = true });
        Assert.Contains("Creează cont nou", Disclaimer(config));
        controller.PostSetLoginButton(new() { Enable = false });
        Assert.Null(Disclaimer(config));
    }

    [Fact]
    public void PageAddressComesFromPublicUrlElseTheRequest()
    {
        var (controller, _) = LoginButton("en-US", null);
        // GetGetLoginButton's Text is the page address built from PublicUrl; once that is null,
        // the request's scheme and host, port included, take its place.
        Assert.Equal("https://media.test/Registration/Page", controller.GetGetLoginButton(new()).Text);

        Plugin.Instance!.Configuration.PublicUrl = null;
        controller.ControllerContext.HttpContext = new DefaultHttpContext { Request = { Scheme = "http", Host = new HostString("tv.local:8096") } };
        Assert.Equal("http://tv.local:8096/Registration/Page", controller.GetGetLoginButton(new()).Text);
    }
}
