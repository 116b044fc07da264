/*
 * Exercises BackendClient against a fake HTTP handler that plays the backend, with the session
 * token held by an in-memory CredentialStore subclass. Server() sends registration and bootstrap
 * to canned JSON and hands any other path to a per-test callback. Client() sets the backend-URL
 * environment variable before building the client, so a test's url argument decides whether the
 * client has an address at all. Each test drives StartAsync, TranslateAsync, TryReconnectAsync,
 * RefreshBootstrapAsync or ActivateAsync, then checks the recorded requests, the stored token, the
 * online flag and the quota. Client, Server and Reply are internal static so other test classes
 * can reuse them.
 */
using System.Net;
using System.Text;
using SnipLingo.Core.Backend;
using SnipLingo.Infrastructure;
using SnipLingo.Licensing;
using SnipLingo.Services;

namespace SnipLingo.Tests;

/// <summary>Keeps the session token in memory instead of Windows Credential Manager.</summary>
internal sealed class MemoryCredentialStore : CredentialStore
{
    /// <summary>
    /// Tests preset this to simulate an existing session; the start test leaves it null and sees
    /// registration happen before bootstrap.
    /// </summary>
    public string? Token { get; set; }
    public override string? ReadBackendSessionToken() => Token;
    public override void WriteBackendSessionToken(string? token) => Token = token;
}

/// <summary>The client reads SNIPLINGO_BACKEND_URL when built, so these tests run one at a time.</summary>
[Collection("Backend")]
public sealed class BackendClientTests
{
    /// <summary>
    /// Quota JSON embedded in both canned replies; mtUsed 100 of mtLimit 50000 gives the
    /// MtRemaining of 49 900 that the start test checks.
    /// </summary>
    private const string Quota = """{"status":"trial","mtUsed":100,"mtLimit":50000,"aiUsed":7,"aiLimit":30000}""";

    private static readonly ProxyTranslateRequest Request = new()
    {
        Type = "mt", Text = "hello", TargetLanguage = "zh-Hans", RequestId = "r1"
    };

    /// <summary>
    /// Wraps the JSON as UTF-8 application/json content; the status defaults to 200.
    /// </summary>
    internal static HttpResponseMessage Reply(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>Answers registration and bootstrap; any other path goes to <paramref name="other"/>.</summary>
    internal static Func<HttpRequestMessage, HttpResponseMessage> Server(Func<HttpRequestMessage, HttpResponseMessage>? other = null)
        => request => request.RequestUri!.AbsolutePath switch
        {
            "/api/devices/register" => Reply($$"""{"deviceId":"d1","sessionToken":"tok","serverTime":"2025-01-01T00:00:00Z","configVersion":"1","status":"trial","quota":{{Quota}}}"""),
            "/api/bootstrap" => Reply($$"""{"serverTime":"2025-01-01T00:00:00Z","configVersion":"1","niuTransProxyEnabled":true,"aiProxyEnabled":false,"quota":{{Quota}}}"""),
            _ => other?.Invoke(request) ?? Reply("{}", HttpStatusCode.NotFound)
        };

    /// <summary>
    /// The variable is set first because the client reads it while it is being constructed; a null
    /// url removes the variable. The callbacks default to no-ops, so a test supplies only the ones
    /// it counts.
    /// </summary>
    internal static BackendClient Client(FakeHttpMessageHandler handler, MemoryCredentialStore store,
        Action? onUnauthorized = null, Action<string>? onLicenseIssued = null, string? url = "http://backend.test/")
    {
        Environment.SetEnvironmentVariable(BackendClient.BackendUrlVariable, url);
        return new BackendClient(new HttpClient(handler), store, "device-1", "1.0.0",
            onLicenseIssued ?? (_ => { }), onUnauthorized ?? (() => { }));
    }

    [Fact]
    public async Task Start_RegistersAndBootstrapSetsQuota()
    {
        var store = new MemoryCredentialStore();
        var handler = new FakeHttpMessageHandler(Server());
        using var client = Client(handler, store);

        await client.StartAsync(CancellationToken.None);

        Assert.True(client.IsOnline);
        Assert.True(client.Bootstrap!.NiuTransProxyEnabled);
        Assert.Equal(49_900, client.RemoteQuota!.MtRemaining);
        Assert.Equal("tok", store.Token);
        // Registration must come first, because bootstrap is sent with the token that registration
        // returned as its Bearer header.
        Assert.Equal(["/api/devices/register", "/api/bootstrap"], handler.Requests.Select(r => r.Request.RequestUri!.AbsolutePath));
        Assert.Contains("\"deviceCode\":\"device-1\"", handler.Requests[0].Body);
        Assert.Equal("Bearer tok", handler.Requests[1].Request.Headers.Authorization!.ToString());
    }

    [Fact]
    public async Task Translate_ReturnsTextAndUpdatesQuota()
    {
        // This reply's quota has no AI fields. Because the token is preset, no register or
        // bootstrap runs (the single recorded request), so RemoteQuota comes from the translate
        // reply alone.
        var handler = new FakeHttpMessageHandler(Server(_ => Reply(
            """{"translatedText":"你好","usage":{"type":"mt","provider":"niutrans","inputChars":5,"outputChars":2},"quota":{"status":"trial","mtUsed":105,"mtLimit":50000}}""")));
        using var client = Client(handler, new MemoryCredentialStore { Token = "tok" });

        var reply = await client.TranslateAsync(Request, CancellationToken.None);

        Assert.Equal("你好", reply.TranslatedText);
        Assert.Equal(105, client.RemoteQuota!.MtUsed);
        var sent = Assert.Single(handler.Requests);
        Assert.Equal("/api/translate", sent.Request.RequestUri!.AbsolutePath);
        Assert.Contains("\"text\":\"hello\"", sent.Body);
    }

    [Fact]
    public async Task Unauthorized_CallsOnUnauthorizedDropsTokenAndNextConnectRegistersAgain()
    {
        var expired = true;
        var unauthorized = 0;
        var store = new MemoryCredentialStore { Token = "old" };
        // Answers 401 while expired is true, then acts as the normal server, so one client can
        // lose its session and then register again.
        var handler = new FakeHttpMessageHandler(r => expired
            ? Reply("""{"message":"会话无效"}""", HttpStatusCode.Unauthorized)
            : Server()(r));
        using var client = Client(handler, store, onUnauthorized: () => unauthorized++);

        var error = await Assert.ThrowsAsync<BackendRequestException>(() => client.TranslateAsync(Request, CancellationToken.None));

        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        Assert.Equal("会话无效", error.Message);
        // A single 401 means exactly one onUnauthorized call, a cleared stored token and an
        // offline client; the server's message becomes the exception message.
        Assert.Equal(1, unauthorized);
        Assert.Null(store.Token);
        Assert.False(client.IsOnline);

        // With the token gone, reconnecting registers again and stores the fresh token "tok".
        expired = false;
        await client.TryReconnectAsync(CancellationToken.None);
        Assert.True(client.IsOnline);
        Assert.Equal("tok", store.Token);
    }

    [Fact]
    public async Task NetworkFailure_GoesOfflineAndKeepsLastSnapshot()
    {
        var down = false;
        // Once down is set, every request throws as if the server were unreachable.
        var handler = new FakeHttpMessageHandler(r => down ? throw new HttpRequestException("down") : Server()(r));
        using var client = Client(handler, new MemoryCredentialStore());
        await client.StartAsync(CancellationToken.None);
        var (bootstrap, quota) = (client.Bootstrap, client.RemoteQuota);

        down = true;
        await client.RefreshBootstrapAsync(CancellationToken.None, force: true);
        await client.TryReconnectAsync(CancellationToken.None);

        Assert.False(client.IsOnline);
        // Assert.Same shows that the failed refresh and reconnect keep the very same snapshot
        // objects instead of clearing or replacing them.
        Assert.Same(bootstrap, client.Bootstrap);
        Assert.Same(quota, client.RemoteQuota);
        // While offline, translation surfaces the raw HttpRequestException rather than a
        // BackendRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.TranslateAsync(Request, CancellationToken.None));
    }

    /// <summary>
    /// A missing variable and an unparsable address give the same result: the client stays offline,
    /// sends no request, and activation fails with ServiceUnavailable.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("not an address")]
    public async Task WithoutAddress_StaysOfflineAndAsksNothing(string? url)
    {
        var handler = new FakeHttpMessageHandler(Server());
        using var client = Client(handler, new MemoryCredentialStore(), url: url);

        await client.StartAsync(CancellationToken.None);

        Assert.False(client.IsOnline);
        Assert.Null(client.RemoteQuota);
        var error = await Assert.ThrowsAsync<BackendRequestException>(() => client.ActivateAsync("user", "code"));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, error.StatusCode);
        Assert.Empty(handler.Requests);
    }

    [Theory]
    [InlineData(HttpStatusCode.Forbidden, """{"message":"不受理激活。"}""")]
    [InlineData(HttpStatusCode.OK, """{"sessionToken":"t2","serverTime":"2025-01-01T00:00:00Z","status":"active","signedLicense":"{\"machineCode\":\"x\",\"expiryDate\":\"2099-01-01T00:00:00Z\"}\nAAAA","quota":{"status":"active"}}""")]
    public async Task Activation_RefusedOrUnverifiable_LeavesLicenceUnlicensed(HttpStatusCode status, string reply)
    {
        // The licence store lives in a fresh temporary folder, so no earlier activation can leak
        // into the check.
        var licenses = new LicenseManager(Directory.CreateTempSubdirectory().FullName);
        var issued = 0;
        using var client = Client(FakeHttpMessageHandler.Json(reply, status), new MemoryCredentialStore(),
            onLicenseIssued: licence => { issued++; licenses.Activate(licence); });

        var error = await Record.ExceptionAsync(() => client.ActivateAsync("user", "code"));

        // A refused activation throws BackendRequestException with the server's message. An OK
        // reply does not fail that way, passes the signed licence to onLicenseIssued once, and
        // LicenseManager still neither licenses nor records an activation.
        Assert.Equal(status != HttpStatusCode.OK, error is BackendRequestException { Message: "不受理激活。" });
        Assert.Equal(status == HttpStatusCode.OK ? 1 : 0, issued);
        Assert.False(licenses.IsLicensed());
        Assert.False(licenses.HasEverActivated());
    }
}
