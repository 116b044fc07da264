using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SnipLingo.Core.Backend;
using SnipLingo.Core.Translation;
using SnipLingo.Infrastructure;

namespace SnipLingo.Services;

/// <summary>
/// Talks to the SnipLingo backend: registers the device for a session token (kept in
/// CredentialStore), keeps the latest bootstrap and quota, and carries hosted translation,
/// activation, update checks and usage reports. The address comes from SNIPLINGO_BACKEND_URL;
/// with none set the client stays offline and the app runs on its local trial and licence files.
/// </summary>
internal sealed class BackendClient : IDisposable
{
    internal const string BackendUrlVariable = "SNIPLINGO_BACKEND_URL";

    /// <summary>
    /// A refresh without force reuses a bootstrap younger than this, so opening a result window
    /// does not ask the server every time.
    /// </summary>
    private static readonly TimeSpan BootstrapMaxAge = TimeSpan.FromSeconds(30);

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _httpClient;
    private readonly CredentialStore _credentialStore;
    private readonly string _deviceCode;
    private readonly Action<string> _onLicenseIssued;
    private readonly Action _onUnauthorized;
    private readonly Uri? _baseAddress;
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    private string? _sessionToken;
    private bool _sessionTokenLoaded;
    private DateTime _bootstrapFetchedUtc;
    private volatile bool _isOnline;
    private volatile bool _disposed;

    public BackendClient(
        HttpClient httpClient,
        CredentialStore credentialStore,
        string deviceCode,
        string clientVersion,
        Action<string> onLicenseIssued,
        Action onUnauthorized)
    {
        _httpClient = httpClient;
        _credentialStore = credentialStore;
        _deviceCode = deviceCode;
        ClientVersion = clientVersion;
        _onLicenseIssued = onLicenseIssued;
        _onUnauthorized = onUnauthorized;
        // A missing or malformed address leaves the client offline.
        var configured = Environment.GetEnvironmentVariable(BackendUrlVariable);
        if (!string.IsNullOrWhiteSpace(configured) && EndpointValidator.TryValidate(configured, out var address, out _))
        {
            _baseAddress = address;
        }
    }

    public string ClientVersion { get; }

    /// <summary>True after the backend last answered; false offline, after a network failure, a 5xx or a 401.</summary>
    public bool IsOnline => _isOnline;

    /// <summary>The last bootstrap received; kept while offline.</summary>
    public BootstrapResponse? Bootstrap { get; private set; }

    /// <summary>The quota of the last reply that carried one; kept while offline.</summary>
    public QuotaSnapshot? RemoteQuota { get; private set; }

    internal bool IsConfigured => _baseAddress is not null;

    /// <summary>Registers if needed and fetches the bootstrap; network failures leave the client offline.</summary>
    public Task StartAsync(CancellationToken cancellationToken) => TryConnectAsync(cancellationToken);

    public Task TryReconnectAsync(CancellationToken cancellationToken) => TryConnectAsync(cancellationToken);

    /// <summary>
    /// Best effort like StartAsync. Without force a bootstrap fetched in the last 30 seconds is
    /// kept.
    /// </summary>
    public Task RefreshBootstrapAsync(CancellationToken cancellationToken, bool force = false)
    {
        if (!force && _isOnline && Bootstrap is not null
            && DateTime.UtcNow - _bootstrapFetchedUtc < BootstrapMaxAge)
        {
            return Task.CompletedTask;
        }
        return TryConnectAsync(cancellationToken);
    }

    /// <summary>Fetches the bootstrap now and throws when it cannot.</summary>
    public Task<BootstrapResponse> GetBootstrapAsync(CancellationToken cancellationToken = default)
        => ConnectAsync(cancellationToken);

    public async Task<ActivationResponse> ActivateAsync(string username, string activationCode,
        CancellationToken cancellationToken = default)
    {
        var reply = await SendAsync<ActivationResponse>(HttpMethod.Post, "api/activate", new ActivationRequest
        {
            DeviceCode = _deviceCode,
            ActivationCode = activationCode,
            ClientVersion = ClientVersion,
            Username = username
        }, cancellationToken).ConfigureAwait(false);
        SetSessionToken(reply.SessionToken);
        RemoteQuota = reply.Quota;
        if (!string.IsNullOrWhiteSpace(reply.SignedLicense))
        {
            _onLicenseIssued(reply.SignedLicense);
        }
        return reply;
    }

    public async Task<ProxyTranslateResponse> TranslateAsync(ProxyTranslateRequest request,
        CancellationToken cancellationToken)
    {
        if (GetSessionToken() is null)
        {
            await ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        var reply = await SendAsync<ProxyTranslateResponse>(HttpMethod.Post, "api/translate", request, cancellationToken)
            .ConfigureAwait(false);
        RemoteQuota = reply.Quota;
        return reply;
    }

    public Task<UpdateCheckResponse> CheckUpdateAsync(CancellationToken cancellationToken = default)
        => SendAsync<UpdateCheckResponse>(HttpMethod.Get,
            "api/updates/check?clientVersion=" + Uri.EscapeDataString(ClientVersion), null, cancellationToken);

    public async Task ReportUsageAsync(UsageReportRequest report, CancellationToken cancellationToken)
    {
        var reply = await SendAsync<UsageReportResponse>(HttpMethod.Post, "api/usage", report, cancellationToken)
            .ConfigureAwait(false);
        RemoteQuota = reply.Quota;
    }

    /// <summary>The licence state StatusWatcher polls.</summary>
    internal Task<BootstrapVersionResponse> GetBootstrapVersionAsync(CancellationToken cancellationToken)
        => SendAsync<BootstrapVersionResponse>(HttpMethod.Get, "api/bootstrap/version", null, cancellationToken);

    private async Task TryConnectAsync(CancellationToken cancellationToken)
    {
        if (_baseAddress is null || _disposed) return;
        try
        {
            await ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or BackendRequestException or JsonException)
        {
            // Offline: the last bootstrap and quota stay as they were.
        }
    }

    /// <summary>
    /// Registers the device when no session token is kept, then fetches the bootstrap. One
    /// connect runs at a time, so two callers never register twice.
    /// </summary>
    private async Task<BootstrapResponse> ConnectAsync(CancellationToken cancellationToken)
    {
        await _connectGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_baseAddress is not null && GetSessionToken() is null)
            {
                var registration = await SendAsync<DeviceRegisterResponse>(HttpMethod.Post, "api/devices/register",
                    new DeviceRegisterRequest { DeviceCode = _deviceCode, ClientVersion = ClientVersion },
                    cancellationToken).ConfigureAwait(false);
                SetSessionToken(registration.SessionToken);
                RemoteQuota = registration.Quota;
                if (!string.IsNullOrWhiteSpace(registration.SignedLicense))
                {
                    _onLicenseIssued(registration.SignedLicense);
                }
            }
            var bootstrap = await SendAsync<BootstrapResponse>(HttpMethod.Get, "api/bootstrap", null, cancellationToken)
                .ConfigureAwait(false);
            Bootstrap = bootstrap;
            RemoteQuota = bootstrap.Quota;
            _bootstrapFetchedUtc = DateTime.UtcNow;
            return bootstrap;
        }
        finally
        {
            _connectGate.Release();
        }
    }

    /// <summary>
    /// Sends one call with the session token. A network failure or a 5xx marks the client
    /// offline; a 401 also drops the token (the next connect registers again) and calls
    /// onUnauthorized. Any status other than success throws BackendRequestException.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        if (_baseAddress is null)
        {
            throw new BackendRequestException(HttpStatusCode.ServiceUnavailable, "未配置后台服务地址，官方服务不可用。");
        }

        using var request = new HttpRequestMessage(method, new Uri(_baseAddress, path));
        if (GetSessionToken() is { } token)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        if (body is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), JsonOptions),
                Encoding.UTF8, "application/json");
        }

        HttpStatusCode status;
        string text;
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            status = response.StatusCode;
            text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            _isOnline = false;
            throw;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient's own timeout, not the caller's cancellation.
            _isOnline = false;
            throw new BackendRequestException(HttpStatusCode.RequestTimeout, "后台请求超时。");
        }

        if ((int)status is < 200 or > 299)
        {
            if (status == HttpStatusCode.Unauthorized)
            {
                SetSessionToken(null);
                _isOnline = false;
                _onUnauthorized();
            }
            else if ((int)status >= 500)
            {
                _isOnline = false;
            }
            throw new BackendRequestException(status, ReadErrorMessage(text, status));
        }

        var value = JsonSerializer.Deserialize<T>(text, JsonOptions)
            ?? throw new JsonException("后台返回了空响应。");
        _isOnline = true;
        return value;
    }

    /// <summary>The server's error body is {"message": "..."}; anything else gets a generic message.</summary>
    private static string ReadErrorMessage(string text, HttpStatusCode status)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(message.GetString()))
            {
                return message.GetString()!;
            }
        }
        catch (JsonException)
        {
        }
        return $"后台请求失败（HTTP {(int)status}）。";
    }

    /// <summary>
    /// Credential Manager failures are not fatal: the token then lives only in memory for this
    /// run.
    /// </summary>
    private string? GetSessionToken()
    {
        if (!_sessionTokenLoaded)
        {
            try { _sessionToken = _credentialStore.ReadBackendSessionToken(); }
            catch (Win32Exception) { }
            _sessionTokenLoaded = true;
        }
        return string.IsNullOrEmpty(_sessionToken) ? null : _sessionToken;
    }

    private void SetSessionToken(string? token)
    {
        _sessionToken = token;
        _sessionTokenLoaded = true;
        try { _credentialStore.WriteBackendSessionToken(token); }
        catch (Win32Exception) { }
    }

    /// <summary>Stops later connects; the shared HttpClient belongs to the caller and stays open.</summary>
    public void Dispose()
    {
        _disposed = true;
    }
}
