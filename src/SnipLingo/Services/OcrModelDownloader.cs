using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace SnipLingo.Services;

/// <summary>
/// Fetches the downloadable OCR models of OcrModelCatalog into one folder per model under the
/// root directory (%LocalAppData%\SnipLingo\models by default). A model is ready when every file
/// is present with its expected length; downloads are checked against length and SHA-256 and
/// land through a temporary file, so a half-written or wrong file never takes a model's name.
/// </summary>
internal sealed class OcrModelDownloader : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly bool _ownsHttpClient;
    private readonly string _rootDirectory;
    private readonly Dictionary<string, OcrLanguageModelDefinition> _definitions;
    private readonly IReadOnlyList<OcrLanguageModelDefinition> _orderedDefinitions;
    private readonly object _sync = new();
    private readonly Dictionary<string, SemaphoreSlim> _gates = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, double> _downloadProgress = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _failures = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _backgroundTags = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _disposeCancellation = new();
    private bool _disposed;

    /// <summary>
    /// The definitions default to the catalog's downloadable models; the HttpClient stays the
    /// caller's.
    /// </summary>
    internal OcrModelDownloader(
        HttpClient httpClient,
        string rootDirectory,
        IReadOnlyList<OcrLanguageModelDefinition>? definitions = null)
        : this(httpClient, rootDirectory, definitions, ownsHttpClient: false)
    {
    }

    private OcrModelDownloader(
        HttpClient httpClient,
        string rootDirectory,
        IReadOnlyList<OcrLanguageModelDefinition>? definitions,
        bool ownsHttpClient)
    {
        _httpClient = httpClient;
        _ownsHttpClient = ownsHttpClient;
        _rootDirectory = rootDirectory;
        _orderedDefinitions = definitions ?? OcrModelCatalog.DownloadableModels;
        // Throws ArgumentException if two definitions share a tag ignoring case.
        _definitions = _orderedDefinitions.ToDictionary(
            definition => definition.LanguageTag,
            StringComparer.OrdinalIgnoreCase);
    }

    internal static OcrModelDownloader CreateDefault() => new(
        AppRuntime.CreateHttpClient(),
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SnipLingo",
            "models"),
        definitions: null,
        ownsHttpClient: true);

    internal bool HasDefinition(string languageTag) => _definitions.ContainsKey(languageTag);

    internal OcrLanguageModelDefinition GetDefinition(string languageTag) =>
        _definitions.TryGetValue(languageTag, out var definition)
            ? definition
            : throw new ArgumentException($"没有可下载的 OCR 模型：{languageTag}", nameof(languageTag));

    /// <summary>
    /// The folder a model's files live in once installed; it need not exist yet.
    /// </summary>
    internal string GetLanguageModelDirectory(string languageTag) =>
        Path.Combine(_rootDirectory, GetDefinition(languageTag).DirectoryName);

    internal bool IsLanguageModelReady(string languageTag)
    {
        // An unknown tag reports not ready instead of throwing.
        if (!_definitions.TryGetValue(languageTag, out var definition))
        {
            return false;
        }

        var directory = Path.Combine(_rootDirectory, definition.DirectoryName);
        return definition.Files.All(file => IsFileReady(directory, file));
    }

    /// <summary>
    /// The built-in rows first, then one row per downloadable model in catalog order.
    /// </summary>
    internal IReadOnlyList<OcrLanguageModelStatus> GetStatuses()
    {
        // A copy, so adding rows never touches the shared catalog list.
        var statuses = OcrModelCatalog.BuiltInStatuses.ToList();
        foreach (var definition in _orderedDefinitions)
        {
            statuses.Add(GetStatus(definition));
        }

        return statuses;
    }

    /// <summary>
    /// Downloads whatever files of the model are missing, one file after another, trying each URL
    /// of a file in turn. Progress runs from 0 to 1 over the bytes of the whole model. Only one
    /// download of a model runs at a time; a caller that waited finds the files ready and returns.
    /// </summary>
    internal async Task EnsureAsync(string languageTag, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var definition = GetDefinition(languageTag);
        var gate = GetGate(definition.LanguageTag);
        // Cancelled while waiting, this throws before the try, so a gate that was never taken is
        // not released.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the gate: a caller that queued behind a finished download
            // returns here without fetching.
            if (IsLanguageModelReady(definition.LanguageTag))
            {
                progress?.Report(1);
                return;
            }

            // Makes GetStatus report Downloading before the first byte arrives.
            SetProgress(definition.LanguageTag, 0);
            // Linked so Dispose cancels downloads in flight.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _disposeCancellation.Token);
            try
            {
                await DownloadFilesAsync(definition, progress, linked.Token).ConfigureAwait(false);
                // Success clears progress and any earlier failure; status then follows from the
                // files on disk.
                lock (_sync)
                {
                    _downloadProgress.Remove(definition.LanguageTag);
                    _failures.Remove(definition.LanguageTag);
                }
            }
            catch (OcrModelDownloadException exception)
            {
                lock (_sync)
                {
                    _downloadProgress.Remove(definition.LanguageTag);
                    _failures[definition.LanguageTag] = exception.Message;
                }

                throw;
            }
            catch
            {
                // Cancellation and other errors drop progress but record nothing, so an earlier
                // failure message stays as it was.
                lock (_sync)
                {
                    _downloadProgress.Remove(definition.LanguageTag);
                }

                throw;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Starts a download nobody waits for; a model that is ready or already being fetched in the
    /// background is left alone. A failure shows only in GetStatuses.
    /// </summary>
    internal void EnsureInBackground(string languageTag)
    {
        // These checks are cheap early exits. The _backgroundTags set under the lock is what
        // prevents a second background run for the same tag.
        if (!HasDefinition(languageTag) || IsLanguageModelReady(languageTag))
        {
            return;
        }

        lock (_sync)
        {
            if (_disposed || !_backgroundTags.Add(languageTag))
            {
                return;
            }
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await EnsureAsync(languageTag, null, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Recorded as Failed (or dropped on cancellation) by EnsureAsync.
            }
            finally
            {
                lock (_sync)
                {
                    // Removed in finally so a later call can start again after a failure.
                    _backgroundTags.Remove(languageTag);
                }
            }
        });
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // Set under the lock that EnsureInBackground reads it under, so no background run
            // starts after this point; a second Dispose returns early.
            _disposed = true;
        }

        _disposeCancellation.Cancel();
        // Only a client created by CreateDefault is disposed here.
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }

    private OcrLanguageModelStatus GetStatus(OcrLanguageModelDefinition definition)
    {
        // Files on disk win over stale progress or failure entries, and an active download wins
        // over a recorded failure.
        if (IsLanguageModelReady(definition.LanguageTag))
        {
            return OcrModelCatalog.CreateStatus(definition, OcrLanguageModelState.Ready, 1);
        }

        lock (_sync)
        {
            if (_downloadProgress.TryGetValue(definition.LanguageTag, out var progress))
            {
                return OcrModelCatalog.CreateStatus(definition, OcrLanguageModelState.Downloading, progress);
            }

            return _failures.TryGetValue(definition.LanguageTag, out var error)
                ? OcrModelCatalog.CreateStatus(definition, OcrLanguageModelState.Failed, 0, error)
                : OcrModelCatalog.CreateStatus(definition, OcrLanguageModelState.NotInstalled, 0);
        }
    }

    private SemaphoreSlim GetGate(string languageTag)
    {
        lock (_sync)
        {
            // Created under the lock so concurrent callers for one tag share a single semaphore.
            // The key ignores case.
            if (!_gates.TryGetValue(languageTag, out var gate))
            {
                gate = new SemaphoreSlim(1, 1);
                _gates[languageTag] = gate;
            }

            return gate;
        }
    }

    private void SetProgress(string languageTag, double progress)
    {
        lock (_sync)
        {
            _downloadProgress[languageTag] = progress;
        }
    }

    private async Task DownloadFilesAsync(
        OcrLanguageModelDefinition definition,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        var directory = Path.Combine(_rootDirectory, definition.DirectoryName);
        try
        {
            Directory.CreateDirectory(directory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Wrapped so EnsureAsync records it as a failure shown in GetStatuses.
            throw new OcrModelDownloadException($"无法创建 OCR 模型目录：{directory}", exception);
        }

        // Clamped to at least 1 so progress never divides by zero when a model lists no files or
        // only zero lengths. For Tiny the total is 4_489_813 + 27_156 + 1_829_618 = 6_346_587
        // bytes, so a finished recognizer alone reports about 0.707.
        var totalBytes = Math.Max(1, definition.Files.Sum(file => file.ExpectedLength));
        long completedBytes = 0;
        foreach (var file in definition.Files)
        {
            // Resume works per file: a file already at its expected length is not fetched or
            // hashed again.
            if (!IsFileReady(directory, file))
            {
                // A copy, so the callback's base offset stays fixed while completedBytes moves on.
                var startBytes = completedBytes;
                await DownloadFileAsync(
                    directory,
                    file,
                    received => Report(definition.LanguageTag, progress, (double)(startBytes + received) / totalBytes),
                    cancellationToken).ConfigureAwait(false);
            }

            // Advances for skipped files too, so progress counts bytes already on disk as done.
            completedBytes += file.ExpectedLength;
            Report(definition.LanguageTag, progress, (double)completedBytes / totalBytes);
        }

        // With no files the loop reports nothing, and this is the only report.
        Report(definition.LanguageTag, progress, 1);
    }

    private void Report(string languageTag, IProgress<double>? progress, double value)
    {
        value = Math.Clamp(value, 0, 1);
        SetProgress(languageTag, value);
        progress?.Report(value);
    }

    private async Task DownloadFileAsync(
        string directory,
        OcrModelFile file,
        Action<long> reportReceived,
        CancellationToken cancellationToken)
    {
        Exception? lastError = null;
        foreach (var url in file.DownloadUrls)
        {
            // A fresh name per attempt, so the CreateNew below never collides with a leftover temp
            // file.
            var tempPath = Path.Combine(directory, $"{file.FileName}.{Guid.NewGuid():N}.tmp");
            try
            {
                await DownloadToTempAsync(url, tempPath, file, reportReceived, cancellationToken).ConfigureAwait(false);
                // Runs only after the length and hash checks passed. Overwrite replaces a
                // same-named file of the wrong length that a previous run left behind.
                File.Move(tempPath, Path.Combine(directory, file.FileName), overwrite: true);
                return;
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException
                or UnauthorizedAccessException or InvalidDataException
                || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                lastError = exception;
            }
            finally
            {
                // Also runs after a successful Move; the temp path is then gone and File.Delete
                // does nothing.
                TryDelete(tempPath);
            }
        }

        throw new OcrModelDownloadException(
            $"OCR 模型文件 {file.FileName} 下载失败：{lastError?.Message ?? "没有可用的下载地址。"}",
            lastError ?? new InvalidOperationException(file.FileName));
    }

    private async Task DownloadToTempAsync(
        string url,
        string tempPath,
        OcrModelFile file,
        Action<long> reportReceived,
        CancellationToken cancellationToken)
    {
        // ResponseHeadersRead streams the body instead of buffering whole files in memory.
        using var response = await _httpClient
            .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // A non-success status throws HttpRequestException, which moves on to the next URL.
        response.EnsureSuccessStatusCode();

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long received = 0;
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var target = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, useAsync: true))
        {
            var buffer = new byte[81_920];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                received += read;
                // A server sending more than the expected size is cut off early.
                if (received > file.ExpectedLength)
                {
                    throw new InvalidDataException($"文件大小超过预期的 {file.ExpectedLength} 字节。");
                }

                hash.AppendData(buffer, 0, read);
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                reportReceived(received);
            }
        }

        // A body cut short passes the loop, so it is rejected here.
        if (received != file.ExpectedLength)
        {
            throw new InvalidDataException($"文件大小为 {received} 字节，预期 {file.ExpectedLength} 字节。");
        }

        // ToHexString yields upper case; the comparison ignores case because catalog hashes are
        // lower case.
        var actual = Convert.ToHexString(hash.GetHashAndReset());
        if (!actual.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("文件校验（SHA-256）不一致。");
        }
    }

    private static bool IsFileReady(string directory, OcrModelFile file)
    {
        var info = new FileInfo(Path.Combine(directory, file.FileName));
        return info.Exists && info.Length == file.ExpectedLength;
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Errors are swallowed so failed cleanup never hides the outcome of the download.
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
