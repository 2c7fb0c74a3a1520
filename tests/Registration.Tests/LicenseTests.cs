/*
 * Drives the plug-in's licence actions through LicenseController against a fake portal and checks
 * the status or flow result each action returns. Start loads a plug-in on a new temporary folder,
 * starts LicenseEntryPoint with a Portal handler that is also its IHttpClientFactory, and only
 * then creates the controller, which takes no arguments. The handler passes every request to one
 * function keyed by the last URL segment, so a single lambda plays each portal endpoint and the
 * release download. The theory at the end skips the controller and builds a LicenseClient on a
 * hand-written license.json.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Registration.Licensing;

namespace Registration.Tests;

public class LicenseTests
{
    /// <summary>The licence portal, played here by a handler.</summary>
    private sealed class Portal(Func<string, JsonObject, HttpResponseMessage> answer) : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// Every client name gets a client over this same handler; disposeHandler false keeps a
        /// disposed client from disposing the handler that later clients still use.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        /// <summary>
        /// The last path segment picks the answer, as "activate" for a call ending in /api/activate
        /// or "release.zip" for the download address; a request with no content is passed an empty
        /// object, and any body sent must parse as a JSON object.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => answer(request.RequestUri!.Segments[^1], request.Content is null
                ? new JsonObject()
                : JsonNode.Parse(await request.Content.ReadAsStringAsync(cancellationToken))!.AsObject());
    }

    /// <summary>
    /// The int status is cast to HttpStatusCode, so tests can write 201 or 422 directly; the body
    /// is sent as JSON.
    /// </summary>
    private static HttpResponseMessage Answer(int status, JsonObject body) => new((HttpStatusCode)status) { Content = JsonContent.Create(body) };

    // Billing opens an unpaid checkout (no status word: Flow reads the 201), licence calls are refused.
    private static HttpResponseMessage Refusing(string call, JsonObject body) => call switch
    {
        "trial" or "checkout" when ((string?)body["email"])!.Contains('@')
            => Answer(201, new() { ["checkout_url"] = "https://portal.test/checkout/1", ["claim_token"] = "claim-1" }),
        "trial" or "checkout" => Answer(422, new() { ["message"] = "invalid", ["errors"] = new JsonObject { ["email"] = new JsonArray("bad email") } }),
        _ => Answer(403, new() { ["message"] = "refused " + call }),
    };

    /// <summary>
    /// Each call makes a new data folder through Loaded, so each test begins on an empty folder;
    /// StartAsync is awaited before the controller is created.
    /// </summary>
    private static async Task<LicenseController> Start(Func<string, JsonObject, HttpResponseMessage> portal)
    {
        var (_, paths, _) = Loaded.Plugin();
        await new LicenseEntryPoint(new Portal(portal), paths, NullLogger<LicenseEntryPoint>.Instance).StartAsync(default);
        return new LicenseController();
    }

    /// <summary>
    /// Controller actions return object; a result of another type fails this cast with
    /// InvalidCastException.
    /// </summary>
    private static LicenseStatusDto Status(object answer) => (LicenseStatusDto)answer;

    [Fact]
    public async Task TrialAndCheckoutOpenAnUnpaidCheckoutThatOutlivesARestart()
    {
        LicenseController controller = await Start(Refusing);
        // Before any checkout is opened, a claim is expected to report "none".
        Assert.Equal("none", Status(await controller.PostPostLicenseClaim(new())).LastAction);

        // The portal sent no status word, so "pending" is expected to come from the 201 alone, and
        // the returned claim token is expected to leave a claim pending.
        var trial = (LicenseFlowResult)await controller.PostPostLicenseTrial(new() { Email = " a@b.test " });
        Assert.Equal("pending", trial.Status);
        Assert.Equal("https://portal.test/checkout/1", trial.CheckoutUrl);
        Assert.True(Status(controller.GetGetLicenseStatus(new())).ClaimPending);

        // "ab.test" has no '@', so the portal's 422 comes back as an "error" result holding its
        // field errors.
        var bad = (LicenseFlowResult)await controller.PostPostLicenseCheckout(new() { Email = "ab.test" });
        Assert.Equal("error", bad.Status);
        Assert.Equal(["bad email"], bad.Errors!["email"]);

        // The portal refuses the claim, yet the token is expected to stay stored: a new
        // LicenseClient read from the plug-in's data folder still finds "claim-1".
        Assert.Equal("refused", Status(await controller.PostPostLicenseClaim(new())).LastAction);
        Assert.Equal("claim-1", new LicenseClient(new HttpClient(), Plugin.Instance!.DataFolderPath, string.Empty).State.ClaimToken);
    }

    [Fact]
    public async Task RefusedActivationStoresNoKeyAndOtherCallsNeedWhatIsMissing()
    {
        LicenseController controller = await Start(Refusing);
        // A refused activation keeps the portal's message as the action error, stores no key and
        // leaves the server in Limbo.
        LicenseStatusDto refused = Status(await controller.PostPostLicenseActivate(new() { Key = "KEY-1234567890" }));
        Assert.Equal("refused", refused.LastAction);
        Assert.Equal("refused activate", refused.ActionError);
        Assert.Null(refused.KeyMasked);
        Assert.Equal("Limbo", refused.Mode);

        // With no key given and none stored, activate, check, deactivate and rollback are each
        // expected to stop at "none"; update is the one that still reaches the portal and is
        // refused.
        LicenseStatusDto blank = Status(await controller.PostPostLicenseActivate(new()));
        Assert.Equal(("none", "No licence key was entered or stored."), (blank.LastAction, blank.ActionError));
        Assert.Equal("none", Status(await controller.PostPostLicenseCheck(new())).LastAction);
        Assert.Equal("none", Status(await controller.PostPostLicenseDeactivate(new())).LastAction);
        Assert.Equal("none", Status(await controller.PostPostLicenseRollback(new())).LastAction);
        Assert.Equal("refused", Status(await controller.PostPostLicenseUpdate(new())).LastAction);
        // Forget is synchronous and is expected to answer "forgotten" even with nothing stored.
        Assert.Equal("forgotten", Status(controller.PostPostLicenseForget(new())).LastAction);
    }

    [Fact]
    public async Task UnreachablePortalFailsWithTheReason()
    {
        // A throwing handler stands for a portal that can't be reached; the exception message is
        // expected as the reason.
        LicenseController controller = await Start((_, _) => throw new HttpRequestException("no route"));
        var trial = (LicenseFlowResult)await controller.PostPostLicenseTrial(new() { Email = "a@b.test" });
        Assert.Equal(("error", "no route"), (trial.Status, trial.Message));
        // A transport failure is expected as "failed", kept apart from the "refused" that a portal
        // answer gives.
        LicenseStatusDto failed = Status(await controller.PostPostLicenseActivate(new() { Key = "KEY-1234567890" }));
        Assert.Equal(("failed", "no route"), (failed.LastAction, failed.ActionError));
    }

    [Fact]
    public async Task AcceptedActivationMergesTheLeaseAndUpdateUnpacksTheRelease()
    {
        // Paid, for this test alone: the portal accepts and serves a release.
        string grace = DateTimeOffset.UtcNow.AddDays(7).ToString("O");
        // The archive holds one empty entry; leaveOpen lets disposing the archive finish the zip
        // data while the stream stays readable for ToArray.
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            archive.CreateEntry("Registration.dll");
        }

        // The release address ends in release.zip, so that segment serves the archive; "update"
        // names version 2.0.0 and that address, and every other call, deactivate included, gets
        // the same active lease with server id srv-1 and a grace date seven days ahead.
        LicenseController controller = await Start((call, _) => call switch
        {
            "release.zip" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(zip.ToArray()) },
            "update" => Answer(200, new() { ["version"] = "2.0.0", ["download_url"] = "https://portal.test/release.zip" }),
            _ => Answer(200, new() { ["server_id"] = "srv-1", ["license"] = new JsonObject { ["status"] = "active" }, ["grace_until"] = grace }),
        });

        LicenseStatusDto active = Status(await controller.PostPostLicenseActivate(new() { Key = "KEY-1234567890" }));
        // The 14-character key is expected masked as its first nine characters "KEY-12345", an
        // ellipsis and its last five "67890".
        Assert.Equal(("activated", "Full", "srv-1", "KEY-12345…67890"), (active.LastAction, active.Mode, active.ServerId, active.KeyMasked));
        Assert.NotNull(Status(await controller.PostPostLicenseCheck(new())).LastCheckOkAt);

        Assert.Equal("installed", Status(await controller.PostPostLicenseUpdate(new())).LastAction);
        // The release is expected unpacked into Registration_2.0.0, one level above the data
        // folder.
        Assert.True(File.Exists(Path.Combine(Plugin.Instance!.DataFolderPath, "..", "Registration_2.0.0", "Registration.dll")));

        // Deactivation still receives the active-lease answer, yet the server is expected back in
        // Limbo with no key kept.
        LicenseStatusDto gone = Status(await controller.PostPostLicenseDeactivate(new()));
        Assert.Equal(("deactivated", "Limbo", null), (gone.LastAction, gone.Mode, gone.KeyMasked));
    }

    /// <summary>
    /// Mode is read from license.json alone: each row writes one and names the limited cause
    /// expected, null meaning Full. Going by the rows, a passed grace_until limits the server even
    /// with expires_at far ahead, a future grace_until lets a passed expires_at through, without
    /// grace_until the expires_at decides, with neither date an active licence counts as expired,
    /// and a suspended status limits it even with a future grace_until.
    /// </summary>
    [Theory]
    [InlineData("{}", "no_license")]
    [InlineData("""{"license":{"status":"suspended"},"grace_until":"2999-01-01T00:00:00Z"}""", "inactive")]
    [InlineData("""{"license":{"status":"active"},"expires_at":"2999-01-01T00:00:00Z","grace_until":"2000-01-01T00:00:00Z"}""", "expired")]
    [InlineData("""{"license":{"status":"active"}}""", "expired")]
    [InlineData("""{"license":{"status":"active"},"expires_at":"2000-01-01T00:00:00Z","grace_until":"2999-01-01T00:00:00Z"}""", null)]
    [InlineData("""{"license":{"status":"active"},"expires_at":"2999-01-01T00:00:00Z"}""", null)]
    public void ModeFollowsTheStoredLicenseAndItsDates(string stored, string? cause)
    {
        // Each row gets its own temporary folder, passed as both folders the client takes.
        string folder = Directory.CreateTempSubdirectory("registration-tests").FullName;
        File.WriteAllText(Path.Combine(folder, "license.json"), stored);
        var client = new LicenseClient(new HttpClient(), folder, folder);
        Assert.Equal(cause, client.LimitedCause);
        Assert.Equal(cause is null ? LicenseMode.Full : LicenseMode.Limbo, client.Mode);
    }
}
