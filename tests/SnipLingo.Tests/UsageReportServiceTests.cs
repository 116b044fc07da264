/*
 * Checks that UsageReportService keeps a report it could not send in usage-outbox.json inside its
 * folder and sends it on a later FlushAsync. The first service uses a client whose every request
 * throws, reports once, and is disposed. A second service on the shared fake server then flushes
 * the same folder, posts to /api/usage, takes the returned quota and leaves an empty JSON array.
 */
using SnipLingo.Services;

namespace SnipLingo.Tests;

[Collection("Backend")]
public sealed class UsageReportServiceTests
{
    [Fact]
    public async Task FailedReport_StaysInOutboxAndIsSentLater()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var outbox = Path.Combine(directory, "usage-outbox.json");
        using (var offline = BackendClientTests.Client(
            new FakeHttpMessageHandler(_ => throw new HttpRequestException("down")), new MemoryCredentialStore()))
        {
            var failing = new UsageReportService(offline, directory);
            failing.Report("mt", 12, 8, "TencentCloud");
            // The outbox is read only after Dispose, by which point the unsent report must be on
            // disk.
            failing.Dispose();
        }
        Assert.Contains("TencentCloud", File.ReadAllText(outbox));

        var handler = new FakeHttpMessageHandler(BackendClientTests.Server(_ => BackendClientTests.Reply(
            """{"accepted":true,"usage":{"type":"mt","provider":"TencentCloud","inputChars":12},"quota":{"status":"trial","mtUsed":112,"mtLimit":50000}}""")));
        using var online = BackendClientTests.Client(handler, new MemoryCredentialStore());
        using var service = new UsageReportService(online, directory);

        await service.FlushAsync();

        var sent = Assert.Single(handler.Requests, r => r.Request.RequestUri!.AbsolutePath == "/api/usage");
        Assert.Contains("\"provider\":\"TencentCloud\"", sent.Body);
        Assert.Equal(112, online.RemoteQuota!.MtUsed);
        // The outbox is rewritten as an empty array rather than deleted once the report is
        // accepted.
        Assert.Equal("[]", File.ReadAllText(outbox));
    }
}
