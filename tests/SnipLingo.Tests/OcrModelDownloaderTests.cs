/*
 * Tests OcrModelDownloader against a fake handler and a temporary root folder that Dispose
 * deletes. Definition() describes a test language "xx" with two files, each carrying a size, a
 * SHA-256 and a list of download URLs. EnsureAsync fetches them into the definition's subfolder.
 * The tests then check the written files, the order of requests, the progress values and the
 * status row that GetStatuses reports. A third test covers the constructor without explicit
 * definitions, which falls back to OcrModelCatalog.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using SnipLingo.Services;

namespace SnipLingo.Tests;

public sealed class OcrModelDownloaderTests : IDisposable
{
    private static readonly byte[] Model = Encoding.ASCII.GetBytes("onnx model bytes");
    private static readonly byte[] Dictionary = Encoding.ASCII.GetBytes("a\nb\nc\n");
    /// <summary>
    /// The GUID makes the folder unique, and xUnit builds a new instance for each test, so each
    /// test gets its own root.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sniplingo-models-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Download_TriesEachUrlInTurn_AndMakesTheModelReady()
    {
        // The model's first URL ends in /missing and gets a 404, which forces the downloader on to
        // its second URL.
        var handler = new FakeHttpMessageHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/model.onnx" => Bytes(Model),
            "/dict.txt" => Bytes(Dictionary),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        var definition = Definition(Sha256(Model));
        using var downloader = new OcrModelDownloader(new HttpClient(handler), _root, [definition]);
        var progress = new ListProgress();

        Assert.False(downloader.IsLanguageModelReady("xx"));
        await downloader.EnsureAsync("xx", progress, CancellationToken.None);

        Assert.True(downloader.IsLanguageModelReady("xx"));
        var directory = downloader.GetLanguageModelDirectory("xx");
        Assert.Equal(Path.Combine(_root, "xx-dir"), directory);
        Assert.Equal(Model, File.ReadAllBytes(Path.Combine(directory, "model.onnx")));
        Assert.Equal(Dictionary, File.ReadAllBytes(Path.Combine(directory, "dict.txt")));
        // The order shows the failed URL tried first, then the working model URL, then the
        // dictionary.
        Assert.Equal(new[] { "/missing", "/model.onnx", "/dict.txt" }, handler.Requests.Select(entry => entry.Request.RequestUri!.AbsolutePath));
        Assert.Equal(1.0, progress.Values[^1]);
        // Progress values stay between 0 and 1 and end at exactly 1.0 when the download completes.
        Assert.All(progress.Values, value => Assert.InRange(value, 0, 1));
        var status = Assert.Single(downloader.GetStatuses(), row => row.LanguageTag == "xx");
        Assert.Equal(OcrLanguageModelState.Ready, status.State);

        // A second call finds the files and fetches nothing.
        await downloader.EnsureAsync("xx", null, CancellationToken.None);
        // Still three requests: once the files exist, the second call with null progress fetches
        // nothing.
        Assert.Equal(3, handler.Requests.Count);
    }

    [Fact]
    public async Task Download_WithWrongSha256_IsRejectedAndLeavesNoModel()
    {
        // Every request succeeds, but the definition expects the dictionary's hash for model.onnx,
        // so the model bytes fail verification.
        var handler = new FakeHttpMessageHandler(request =>
            Bytes(request.RequestUri!.AbsolutePath == "/dict.txt" ? Dictionary : Model));
        using var downloader = new OcrModelDownloader(new HttpClient(handler), _root, [Definition(Sha256(Dictionary))]);

        await Assert.ThrowsAsync<OcrModelDownloadException>(() => downloader.EnsureAsync("xx", null, CancellationToken.None));

        Assert.False(downloader.IsLanguageModelReady("xx"));
        // No file anywhere under the root survives the rejected download; the failure shows only
        // in the status row and its message.
        Assert.Empty(Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories));
        var status = Assert.Single(downloader.GetStatuses(), row => row.LanguageTag == "xx");
        Assert.Equal(OcrLanguageModelState.Failed, status.State);
        Assert.False(string.IsNullOrEmpty(status.ErrorMessage));
    }

    [Fact]
    public void Statuses_ListBuiltInRowsAndEveryCatalogModel()
    {
        // Without definitions the downloader uses the catalog: built-in rows come first, followed
        // by every downloadable model in catalog order.
        using var downloader = new OcrModelDownloader(new HttpClient(), _root);

        var tags = downloader.GetStatuses().Select(status => status.LanguageTag).ToList();

        Assert.Equal(
            OcrModelCatalog.BuiltInStatuses.Select(status => status.LanguageTag)
                .Concat(OcrModelCatalog.DownloadableModels.Select(model => model.LanguageTag)),
            tags);
        Assert.Contains("ko", tags);
        // "ko" resolves to the v5 folder under the root and is not ready while the root is empty.
        Assert.Equal(Path.Combine(_root, "v5"), downloader.GetLanguageModelDirectory("ko"));
        Assert.False(downloader.IsLanguageModelReady("ko"));
    }

    private static OcrLanguageModelDefinition Definition(string modelSha256) => new(
        "xx",
        "Test",
        "xx-dir",
        [
            new OcrModelFile("model.onnx", Model.Length, modelSha256, ["https://mirror.test/missing", "https://models.test/model.onnx"]),
            new OcrModelFile("dict.txt", Dictionary.Length, Sha256(Dictionary), ["https://models.test/dict.txt"]),
        ]);

    /// <summary>
    /// Lower-case hex digest, the form these tests hand to the definitions.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static HttpResponseMessage Bytes(byte[] bytes) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };

    /// <summary>
    /// Records each value synchronously; Progress&lt;T&gt; would post callbacks through a
    /// synchronization context or the thread pool, so values could arrive after the assertions.
    /// </summary>
    private sealed class ListProgress : IProgress<double>
    {
        public List<double> Values { get; } = [];

        public void Report(double value) => Values.Add(value);
    }
}
