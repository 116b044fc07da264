// A plain stand-in for the SnipLingo backend. It is NOT the real server: it only answers every
// call that the app's BackendClient makes, so the app's online paths can be run on this machine.
//
//   dotnet run --project stubs/backend -- --urls http://127.0.0.1:5080
//   then start the app with SNIPLINGO_BACKEND_URL=http://127.0.0.1:5080/
//
// It keeps devices and usage in memory (lost when it stops), counts usage against its own
// trial-sized limits and returns the quota with every reply, answers every device as unpaid
// (trial status), always refuses activation and licence verification, and issues no licence.
// Its "translation" is no translator: it reverses each line of the text it got and marks the
// result "[stand-in]".

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using SnipLingo.Core.Backend;

const long MtLimit = 50_000;
const long AiLimit = 30_000;
const string ConfigVersion = "stand-in-1";
var trialLength = TimeSpan.FromDays(7);

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options =>
    options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
var app = builder.Build();

var devicesByCode = new ConcurrentDictionary<string, Device>(StringComparer.Ordinal);
var devicesByToken = new ConcurrentDictionary<string, Device>(StringComparer.Ordinal);

// A device registering again keeps its usage and gets a fresh session token.
app.MapPost("/api/devices/register", (DeviceRegisterRequest body) =>
{
    if (string.IsNullOrWhiteSpace(body.DeviceCode) || body.DeviceCode.Length > 128)
        return Fail(400, "设备码无效。");
    var device = devicesByCode.GetOrAdd(body.DeviceCode, code => new Device(code));
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    devicesByToken[token] = device;
    var quota = Quota(device);
    return Results.Ok(new DeviceRegisterResponse
    {
        DeviceId = device.Id,
        SessionToken = token,
        ServerTime = DateTime.UtcNow,
        ConfigVersion = ConfigVersion,
        Status = quota.Status,
        SignedLicense = null,
        Quota = quota
    });
});

app.MapGet("/api/bootstrap", (HttpRequest request) =>
    Authenticate(request) is { } device
        ? Results.Ok(new BootstrapResponse
        {
            ServerTime = DateTime.UtcNow,
            ConfigVersion = ConfigVersion,
            NiuTransProxyEnabled = true,
            AiProxyEnabled = true,
            AiProvider = "stand-in",
            AiModel = "stand-in",
            Quota = Quota(device)
        })
        : Unauthorized());

app.MapGet("/api/bootstrap/version", (HttpRequest request) =>
{
    if (Authenticate(request) is not { } device) return Unauthorized();
    var quota = Quota(device);
    return Results.Ok(new BootstrapVersionResponse
    {
        DeviceCode = device.Code,
        Version = ConfigVersion,
        LicenseStatus = quota.Status,
        ExpiresAt = quota.ExpiresAt,
        MtQuota = MtLimit,
        AiQuota = AiLimit,
        MtUsed = quota.MtUsed,
        AiUsed = quota.AiUsed
    });
});

app.MapPost("/api/translate", (HttpRequest request, ProxyTranslateRequest body) =>
{
    if (Authenticate(request) is not { } device) return Unauthorized();
    if (body.Type is not ("mt" or "ai") || string.IsNullOrEmpty(body.Text) || body.Text.Length > 10_000)
        return Fail(400, "翻译请求无效。");
    if (Quota(device).Status != "trial") return Fail(403, "试用已结束。");
    if (!TryCharge(device, body.Type, body.Text.Length)) return Fail(429, "替身服务的额度已用完。");
    var output = "[stand-in] " + string.Join('\n', body.Text.Split('\n')
        .Select(line => string.Concat(line.TrimEnd('\r').EnumerateRunes().Reverse())));
    return Results.Ok(new ProxyTranslateResponse
    {
        TranslatedText = output,
        Usage = new UsageSummary
        {
            Type = body.Type,
            Provider = "stand-in",
            InputChars = body.Text.Length,
            OutputChars = output.Length
        },
        Quota = Quota(device)
    });
});

// Usage of the user's own services is counted too; a resent report (same eventId) is accepted
// again but counted once.
app.MapPost("/api/usage", (HttpRequest request, UsageReportRequest body) =>
{
    if (Authenticate(request) is not { } device) return Unauthorized();
    if (body.Type is not ("mt" or "ai") || body.InputChars < 1 || string.IsNullOrWhiteSpace(body.EventId))
        return Fail(400, "用量报告无效。");
    lock (device)
    {
        if (device.SeenEvents.Add(body.EventId))
        {
            if (body.Type == "mt") device.MtUsed += body.InputChars;
            else device.AiUsed += body.InputChars;
        }
    }
    return Results.Ok(new UsageReportResponse
    {
        Accepted = true,
        Usage = new UsageSummary
        {
            Type = body.Type,
            Provider = body.Provider,
            InputChars = body.InputChars,
            OutputChars = body.OutputChars,
            InputTokens = body.InputTokens ?? 0,
            OutputTokens = body.OutputTokens ?? 0
        },
        Quota = Quota(device)
    });
});

app.MapPost("/api/activate", () => Fail(403, "这是后台的替身服务，不受理激活。"));

app.MapPost("/api/license/verify", (HttpRequest request) =>
    Authenticate(request) is { } device
        ? Results.Ok(new LicenseVerifyResponse
        {
            Valid = false,
            ServerTime = DateTime.UtcNow,
            Status = Quota(device).Status,
            SignedLicense = null,
            Quota = Quota(device)
        })
        : Unauthorized());

// No update source: an empty reply.
app.MapGet("/api/updates/check", () => Results.Ok(new UpdateCheckResponse()));

app.Run();

Device? Authenticate(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal)
        && devicesByToken.TryGetValue(header["Bearer ".Length..].Trim(), out var device)
        ? device
        : null;
}

QuotaSnapshot Quota(Device device)
{
    var expiresAt = device.RegisteredAt + trialLength;
    lock (device)
    {
        return new QuotaSnapshot
        {
            Status = DateTime.UtcNow < expiresAt ? "trial" : "expired",
            ExpiresAt = expiresAt,
            MtUsed = device.MtUsed,
            MtLimit = MtLimit,
            AiUsed = device.AiUsed,
            AiLimit = AiLimit
        };
    }
}

bool TryCharge(Device device, string type, long chars)
{
    lock (device)
    {
        if (type == "mt" ? device.MtUsed + chars > MtLimit : device.AiUsed + chars > AiLimit) return false;
        if (type == "mt") device.MtUsed += chars;
        else device.AiUsed += chars;
        return true;
    }
}

static IResult Unauthorized() => Fail(401, "会话无效，请重新注册设备。");

static IResult Fail(int status, string message) => Results.Json(new { message }, statusCode: status);

sealed class Device(string code)
{
    public string Code { get; } = code;
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public DateTime RegisteredAt { get; } = DateTime.UtcNow;
    public long MtUsed { get; set; }
    public long AiUsed { get; set; }
    public HashSet<string> SeenEvents { get; } = new(StringComparer.Ordinal);
}
