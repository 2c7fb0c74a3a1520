/*
 * Checks rules the plug-in applies on their own: picking the host's and the visitor's language,
 * keeping secrets encrypted in a store, matching addresses against IP lists, proof of work, and
 * when a country header is believed. Most tests call static helpers directly on values they build;
 * the language and proxy tests first load a plug-in through Loaded and expect those helpers to see
 * the culture or configuration it carries.
 */
using System.Net;
using Registration.Localization;
using Registration.Net;
using Registration.Secrets;
using Registration.Security;

namespace Registration.Tests;

public class RuleTests
{
    [Fact]
    public void LanguagesOfTheHostAndTheVisitor()
    {
        // A Romanian host culture gives the Romanian product name. For visitors, fr is expected to
        // be passed over so ro;q=0.8 wins; the wildcard picks ro while fr;q=0 rules French out;
        // and en-GB, with its implied weight of 1, beats ro;q=0.5 and comes back as its base
        // language en.
        Loaded.Plugin("ro-RO");
        Assert.Equal("Înregistrare", Localizer.Product);
        Assert.Equal("ro", Localizer.VisitorLanguage("fr, ro;q=0.8"));
        Assert.Equal("ro", Localizer.VisitorLanguage("*, fr;q=0"));
        Assert.Equal("en", Localizer.VisitorLanguage("ro;q=0.5, en-GB"));
    }

    private sealed class Settings
    {
        public string? Smtp { get; set; }
        public string? Token { get; set; }
    }

    /// <summary>
    /// Each field ties a name in the store to a getter and setter on Settings, which lets Absorb
    /// read a value and blank it afterwards.
    /// </summary>
    private static readonly SecretField<Settings>[] Fields =
    [
        new("smtp", s => s.Smtp, (s, v) => s.Smtp = v),
        new("token", s => s.Token, (s, v) => s.Token = v),
    ];

    [Fact]
    public void SecretsAreKeptEncryptedAndClearedOnRequest()
    {
        string folder = Directory.CreateTempSubdirectory("registration-tests").FullName;
        var settings = new Settings { Smtp = " pass ", Token = "tok" };
        // Absorb reports whether anything was stored and the names it stored; the padded " pass "
        // is expected back as "pass", both settings are blanked, and the file on disk is expected
        // not to hold the plain text.
        Assert.Equal((true, "smtp,token"), SecretIntake.Absorb(settings, new SecretStore(folder, "srv", "p"), Fields, null));
        Assert.Equal((string.Empty, string.Empty), (settings.Smtp, settings.Token));
        Assert.DoesNotContain("pass", File.ReadAllText(Path.Combine(folder, SecretStore.FileName)));

        var reopened = new SecretStore(folder, "srv", "p");
        Assert.Equal("pass", reopened.Get("smtp"));

        // A blank field with a clear request removes; a value wins over its clear request.
        settings.Token = "new";
        // The clear list "smtp, token" removes smtp, which is blank, while the new token is
        // stored, and only "token" is expected in the reported names.
        Assert.Equal((true, "token"), SecretIntake.Absorb(settings, reopened, Fields, "smtp, token"));
        Assert.Equal("new", new SecretStore(folder, "srv", "p").Get("token"));

        // A read that fails once, while another holds the file, loses nothing on the next Set.
        var busy = new SecretStore(folder, "srv", "p");
        // FileShare.None holds the file so the store's read fails and Get is expected to give an
        // empty string; the Set that follows must still keep the token written earlier.
        using (File.Open(Path.Combine(folder, SecretStore.FileName), FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert.Equal(string.Empty, busy.Get("token"));
        }

        busy.Set("smtp", "again");
        Assert.Equal("new", busy.Get("token"));

        // The same folder opened under another server id is expected to give nothing for the token
        // and to raise a Warning.
        var elsewhere = new SecretStore(folder, "other-server", "p");
        string? warning = null;
        elsewhere.Warning += w => warning = w;
        Assert.Equal(string.Empty, elsewhere.Get("token"));
        Assert.NotNull(warning);
    }

    [Fact]
    public void IpListMatchesAddressesAndRanges()
    {
        var list = new IpList(["10.0.0.0/8", "172.16.0.0/12", "192.168.1.5", "2001:db8::/32", "8.8.8.8/33", "nonsense", ""]);
        Assert.True(list.Contains(IPAddress.Parse("10.200.1.1")));
        Assert.True(list.Contains(IPAddress.Parse("172.31.255.255")));
        Assert.False(list.Contains(IPAddress.Parse("172.32.0.0")));
        Assert.True(list.Contains(IPAddress.Parse("192.168.1.5")));
        Assert.False(list.Contains(IPAddress.Parse("192.168.1.6")));
        Assert.True(list.Contains(IPAddress.Parse("::ffff:10.1.2.3")));
        Assert.True(list.Contains(IPAddress.Parse("2001:db8:ffff::1")));
        Assert.False(list.Contains(IPAddress.Parse("2001:db9::1")));
        Assert.False(list.Contains(IPAddress.Parse("8.8.8.8")));
    }

    [Fact]
    public void ProofOfWorkVerifiesOnlyARealSolution()
    {
        // A solution at 10 bits verifies only for the token it was solved for and only as given.
        // The last check counts bits: two zero bytes give 16, and 0x1F is 00011111, three more
        // zeros, for 19.
        string solution = ProofOfWork.Solve("token", 10);
        Assert.True(ProofOfWork.Verify("token", solution, 10));
        Assert.False(ProofOfWork.Verify("other-token", solution, 10));
        Assert.False(ProofOfWork.Verify("token", "x" + solution, 10));
        Assert.Equal(19, ProofOfWork.LeadingZeroBits(new byte[] { 0x00, 0x00, 0x1F }));
    }

    [Fact]
    public void CountryIsTrustedOnlyFromCloudflareOrAConfiguredProxy()
    {
        var cloudflare = IPAddress.Parse("104.16.0.1");
        var outside = IPAddress.Parse("203.0.113.9");
        var behind = new ProxyTrust { BehindCloudflare = true };
        Assert.Equal("DE", ProxySettings.Country(cloudflare, " de ", behind));
        Assert.Null(ProxySettings.Country(outside, "DE", behind));
        Assert.Null(ProxySettings.Country(cloudflare, "DE", new ProxyTrust()));
        Assert.Equal("T1", ProxySettings.Country(cloudflare, "T1", behind));
        Assert.Null(ProxySettings.Country(outside, "T1", behind));

        // The operator's proxies and the edge-shield plug-in reach the snapshot.
        var (plugin, paths, _) = Loaded.Plugin();
        plugin.Configuration.TrustedProxies = "198.51.100.0/24; 192.0.2.1";
        File.WriteAllText(Path.Combine(paths.PluginConfigurationsPath, "Jellyfin.Plugin.EdgeShield.xml"), "<PluginConfiguration><Enabled>true</Enabled></PluginConfiguration>");
        ProxyTrust current = ProxySettings.Current();
        Assert.True(current.BehindCloudflare);
        Assert.Equal("FR", ProxySettings.Country(IPAddress.Parse("198.51.100.7"), "fr", current));
    }
}
