using System.Net.Http;
using System.Text.Json;
using SnipLingo.Core.Backend;

namespace SnipLingo.Services;

/// <summary>
/// Polls the backend's licence state every two minutes and raises LicenseStateChanged when it
/// differs from the last one seen. While the client is offline each poll first tries to
/// reconnect; a poll that brings it back online raises the event too. Usage counts alone are no
/// change. The event is raised on the context that called Start (the UI thread), as its
/// subscribers read window state.
/// </summary>
internal sealed class StatusWatcher : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(2);

    private readonly BackendClient _backend;
    private readonly CancellationTokenSource _cancellation = new();
    private System.Threading.Timer? _timer;
    private SynchronizationContext? _context;
    private BootstrapVersionResponse? _last;
    private int _polling;
    private volatile bool _disposed;

    public StatusWatcher(BackendClient backend)
    {
        _backend = backend;
    }

    public event EventHandler<LicenseStateChangedEventArgs>? LicenseStateChanged;

    /// <summary>Does nothing when no backend address is set.</summary>
    public void Start()
    {
        if (_disposed || _timer is not null || !_backend.IsConfigured) return;
        _context = SynchronizationContext.Current;
        _timer = new System.Threading.Timer(static state => _ = ((StatusWatcher)state!).PollAsync(), this,
            PollInterval, PollInterval);
    }

    private async Task PollAsync()
    {
        // A tick that overlaps a running poll is skipped.
        if (_disposed || Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            var wasOnline = _backend.IsOnline && _backend.Bootstrap is not null;
            if (!wasOnline)
            {
                await _backend.TryReconnectAsync(_cancellation.Token).ConfigureAwait(false);
                if (!_backend.IsOnline) return;
            }
            var state = await _backend.GetBootstrapVersionAsync(_cancellation.Token).ConfigureAwait(false);
            var previous = _last;
            _last = state;
            var changed = previous is null
                ? !wasOnline
                : previous with { MtUsed = state.MtUsed, AiUsed = state.AiUsed } != state;
            if (changed && !_disposed)
            {
                var args = new LicenseStateChangedEventArgs(state);
                if (_context is null) LicenseStateChanged?.Invoke(this, args);
                else _context.Post(_ => LicenseStateChanged?.Invoke(this, args), null);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or BackendRequestException
            or JsonException or OperationCanceledException)
        {
        }
        finally
        {
            Volatile.Write(ref _polling, 0);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer?.Dispose();
        _cancellation.Cancel();
    }
}
