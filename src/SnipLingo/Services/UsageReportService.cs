/*
 * Keeps a bounded, disk-backed queue of usage events and sends them to the backend one at a time.
 * Report checks an event, appends it under the lock, rewrites the outbox file and starts a flush.
 * A timer also starts a flush every 30 seconds, and the constructor reloads whatever the file
 * held. Only one flush runs at once: it copies up to 16 queued events, sends each with retries,
 * and removes an event from the head once it is sent or refused for good.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using SnipLingo.Core.Backend;

namespace SnipLingo.Services;

internal sealed class UsageReportService : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names, null token counts are left out, and dates in the outbox
    /// file pass through UtcDateTimeJsonConverter.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new UtcDateTimeJsonConverter() }
    };
    /// <summary>
    /// When the queue is full, Report evicts the oldest events, so the newest 256 survive a long
    /// outage.
    /// </summary>
    private const int MaximumQueueLength = 256;
    private const string OutboxFileName = "usage-outbox.json";

    private readonly BackendClient _backend;
    private readonly string _outboxPath;
    /// <summary>
    /// Guards _pending and every write of the outbox file; _flushGate separately stops a second
    /// flush from starting while one is sending.
    /// </summary>
    private readonly object _lock = new();
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private readonly Queue<UsageReportRequest> _pending = new();
    private readonly System.Threading.Timer _retryTimer;
    private bool _disposed;

    public UsageReportService(BackendClient backend, string? dataDirectory = null)
    {
        _backend = backend;
        string directory = string.IsNullOrWhiteSpace(dataDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SnipLingo")
            : dataDirectory;
        Directory.CreateDirectory(directory);
        _outboxPath = Path.Combine(directory, OutboxFileName);
        LoadOutbox();
        // Each tick starts a flush and discards its task. The first tick comes 30 seconds after
        // construction, after the outbox has been loaded.
        _retryTimer = new System.Threading.Timer(static state => _ = ((UsageReportService)state!).FlushAsync(), this,
            TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    public void Report(string type, int inputChars, int outputChars, string provider,
        long? inputTokens = null, long? outputTokens = null)
    {
        // Out-of-range input is ignored silently rather than thrown, for example inputChars 0, a
        // provider longer than 64 characters after trimming, or a type other than mt or ai.
        if (_disposed || inputChars is <= 0 or > 1_000_000 || outputChars is < 0 or > 1_000_000
            || string.IsNullOrWhiteSpace(provider) || provider.Any(char.IsControl)
            || provider.Trim().Length > 64
            || (type is not ("mt" or "ai"))
            || inputTokens is < 0 or > 10_000_000 || outputTokens is < 0 or > 10_000_000)
        {
            return;
        }

        var report = new UsageReportRequest
        {
            ClientVersion = _backend.ClientVersion,
            EventId = Guid.NewGuid().ToString("N"),
            Type = type,
            Provider = provider.Trim(),
            Source = "direct",
            InputChars = inputChars,
            OutputChars = outputChars,
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
            OccurredAt = DateTime.UtcNow
        };

        lock (_lock)
        {
            // The whole queue is rewritten to disk before the lock is released, so the file
            // matches memory.
            while (_pending.Count >= MaximumQueueLength)
                _pending.Dequeue();
            _pending.Enqueue(report);
            PersistOutboxLocked();
        }

        _ = FlushAsync();
    }

    public Task FlushAsync(CancellationToken cancellationToken = default)
    {
        return _disposed ? Task.CompletedTask : FlushCoreAsync(cancellationToken);
    }

    private async Task FlushCoreAsync(CancellationToken cancellationToken)
    {
        // A zero timeout makes a caller that finds a flush in progress return at once; the running
        // flush still picks up new events, since it keeps taking batches until the queue is empty.
        if (!await _flushGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return;
        try
        {
            if (!_backend.IsOnline || _backend.Bootstrap is null)
                await _backend.TryReconnectAsync(cancellationToken).ConfigureAwait(false);
            while (!_disposed)
            {
                UsageReportRequest[] batch;
                lock (_lock)
                {
                    if (_pending.Count == 0) return;
                    // A copy is taken so that sending happens outside the lock; Report may enqueue
                    // or evict in the meantime.
                    batch = _pending.Take(16).ToArray();
                }
                foreach (var report in batch)
                {
                    // Retry means all five attempts failed: the event stays at the head, and the
                    // flush stops until the next tick or Report.
                    if (await SendWithRetryAsync(report, cancellationToken).ConfigureAwait(false) == ReportSendResult.Retry)
                        return;
                    lock (_lock)
                    {
                        // The head is removed only if it is still this event. If Report evicted it
                        // during the send, the queue is left alone, so no other event is removed
                        // by mistake.
                        if (_pending.Count > 0 && string.Equals(_pending.Peek().EventId, report.EventId, StringComparison.Ordinal))
                        {
                            _pending.Dequeue();
                            PersistOutboxLocked();
                        }
                    }
                }
            }
        }
        finally
        {
            _flushGate.Release();
        }
    }

    private async Task<ReportSendResult> SendWithRetryAsync(UsageReportRequest report, CancellationToken cancellationToken)
    {
        // Up to five attempts, with waits of 1, 2, 4 and 8 seconds between them (the 30-second cap
        // is never reached).
        for (int attempt = 0; attempt < 5 && !_disposed; attempt++)
        {
            try
            {
                if (!_backend.IsOnline || _backend.Bootstrap is null)
                    await _backend.TryReconnectAsync(cancellationToken).ConfigureAwait(false);
                if (!_backend.IsOnline || _backend.Bootstrap is null)
                    throw new BackendRequestException(HttpStatusCode.ServiceUnavailable, "后台暂时离线。");
                await _backend.ReportUsageAsync(report, cancellationToken).ConfigureAwait(false);
                return ReportSendResult.Sent;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
            }
            catch (BackendRequestException ex) when (!IsTransient(ex.StatusCode))
            {
                // A non-transient status such as 400 drops the event, and the flush then removes
                // it as if it had been sent.
                return ReportSendResult.Dropped;
            }
            catch (BackendRequestException)
            {
            }
            catch (HttpRequestException)
            {
            }
            catch (JsonException)
            {
            }

            // Cancellation by the caller's token is not caught and ends the flush. Other
            // cancellations, network or JSON errors and transient statuses fall through to this
            // back-off.
            if (attempt == 4) break;
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, attempt))), cancellationToken)
                .ConfigureAwait(false);
        }
        return ReportSendResult.Retry;
    }

    private static bool IsTransient(HttpStatusCode statusCode)
    {
        // 401, 408, 429 and every 5xx are retried. Any other status drops the report.
        return statusCode is HttpStatusCode.Unauthorized
            or HttpStatusCode.RequestTimeout
            or HttpStatusCode.TooManyRequests
            or HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable
            or HttpStatusCode.GatewayTimeout
            || (int)statusCode >= 500;
    }

    private void LoadOutbox()
    {
        try
        {
            // Files over 2,000,000 bytes are ignored, and any read or parse error leaves the queue
            // empty instead of failing construction.
            if (!File.Exists(_outboxPath) || new FileInfo(_outboxPath).Length > 2_000_000)
                return;
            var items = JsonSerializer.Deserialize<List<UsageReportRequest>>(File.ReadAllText(_outboxPath), JsonOptions);
            if (items is null) return;
            // Only the first 256 entries are read, and entries that fail IsValid never reach the
            // queue.
            foreach (var item in items.Take(MaximumQueueLength))
            {
                if (IsValid(item)) _pending.Enqueue(item);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    private void PersistOutboxLocked()
    {
        try
        {
            // Writing a temporary file and then moving it over the outbox replaces the file as a
            // whole. If either step fails, the error is swallowed and the queue lives on in memory
            // only.
            string tempPath = _outboxPath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(_pending.ToArray(), JsonOptions));
            File.Move(tempPath, _outboxPath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    /// <summary>
    /// Repeats Report's checks for events read back from disk. It also requires a non-empty id of
    /// at most 128 characters and the direct source.
    /// </summary>
    private static bool IsValid(UsageReportRequest report) =>
        !string.IsNullOrWhiteSpace(report.EventId) && report.EventId.Length <= 128
        && report.Type is "mt" or "ai" && report.Source == "direct"
        && report.InputChars is > 0 and <= 1_000_000
        && report.OutputChars is >= 0 and <= 1_000_000
        && !string.IsNullOrWhiteSpace(report.Provider) && report.Provider.Length <= 64;

    public void Dispose()
    {
        if (_disposed) return;
        // Setting the flag first makes Report, FlushAsync and the send loops stop taking new work;
        // the final persist saves what is still queued.
        _disposed = true;
        _retryTimer.Dispose();
        lock (_lock) PersistOutboxLocked();
        // A flush still sending holds the gate and releases it when it ends, so the gate is
        // disposed only when it is free.
        if (_flushGate.Wait(0)) _flushGate.Dispose();
    }

    /// <summary>
    /// Sent and Dropped both let the flush remove the event; Retry leaves it queued.
    /// </summary>
    private enum ReportSendResult { Sent, Dropped, Retry }
}
