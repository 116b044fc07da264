/*
 * Tests how backend reply and request records map to and from JSON under the web defaults. Times
 * read from replies are converted to UTC whatever offset they carry, and a time with no offset is
 * taken as UTC. Missing required members or an unparsable time raise JsonException. Quota
 * snapshots expose computed remaining counts that never go below zero and are not written out.
 * Absent optional members fall back to record defaults, which the tests check through record value
 * equality.
 */
using System.Text.Json;
using SnipLingo.Core.Backend;

namespace SnipLingo.Tests;

public sealed class BackendRecordsTests
{
    /// <summary>
    /// JsonSerializerDefaults.Web gives camelCase names and case-insensitive matching, which fits
    /// the lower-camel keys in the JSON below.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Shared quota: mt usage of 120 exceeds its limit of 100, so MtRemaining clamps to 0, while AI
    /// leaves 50 − 5 = 45. The expiry carries a −08:00 offset so that the conversion to UTC shows
    /// in the result.
    /// </summary>
    private const string Quota =
        """{"status":"active","isBuyout":true,"expiresAt":"2025-06-30T16:00:00-08:00","mtUsed":120,"mtLimit":100,"aiUsed":5,"aiLimit":50}""";

    [Fact]
    public void Bootstrap_reply_reads_server_times_and_quota_as_utc()
    {
        // With $$, {{Quota}} is the interpolation hole, so the single braces of the JSON stay
        // literal.
        var json = $$"""{"serverTime":"2025-03-01T08:30:00","configVersion":"7","niuTransProxyEnabled":true,"aiProxyEnabled":false,"quota":{{Quota}}}""";

        var reply = JsonSerializer.Deserialize<BootstrapResponse>(json, Web)!;

        Assert.Equal(new DateTime(2025, 3, 1, 8, 30, 0, DateTimeKind.Utc), reply.ServerTime);
        Assert.Equal(DateTimeKind.Utc, reply.ServerTime.Kind);
        Assert.Equal("7", reply.ConfigVersion);
        Assert.True(reply.NiuTransProxyEnabled);
        Assert.Null(reply.AiModel);
        // 16:00 at −08:00 is 24:00 UTC, so the expiry rolls over to midnight of the following day.
        Assert.Equal(new DateTime(2025, 7, 1, 0, 0, 0, DateTimeKind.Utc), reply.Quota.ExpiresAt);
        Assert.Equal(DateTimeKind.Utc, reply.Quota.ExpiresAt!.Value.Kind);
        Assert.True(reply.Quota.IsBuyout);
        Assert.Equal(0, reply.Quota.MtRemaining);
        Assert.Equal(45, reply.Quota.AiRemaining);
    }

    /// <summary>
    /// Each case breaks one rule: no serverTime, no quota, or a serverTime that is not a date.
    /// </summary>
    [Theory]
    [InlineData("""{"configVersion":"7","niuTransProxyEnabled":true,"aiProxyEnabled":false,"quota":{"status":"active"}}""")]
    [InlineData("""{"serverTime":"2025-03-01T08:30:00","configVersion":"7","niuTransProxyEnabled":true,"aiProxyEnabled":false}""")]
    [InlineData("""{"serverTime":"soon","configVersion":"7","niuTransProxyEnabled":true,"aiProxyEnabled":false,"quota":{"status":"active"}}""")]
    public void Bootstrap_reply_without_required_members_or_with_a_bad_time_is_rejected(string json)
    {
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<BootstrapResponse>(json, Web));
    }

    [Theory]
    [InlineData(100, 30, 70)]
    [InlineData(100, 100, 0)]
    [InlineData(100, 130, 0)]
    [InlineData(0, 0, 0)]
    public void Quota_remaining_is_clamped_at_zero(long limit, long used, long remaining)
    {
        var quota = new QuotaSnapshot { Status = "active", MtLimit = limit, MtUsed = used, AiLimit = limit, AiUsed = used };

        Assert.Equal(remaining, quota.MtRemaining);
        Assert.Equal(remaining, quota.AiRemaining);
        // The remaining counts are computed, so they must not appear in the serialized JSON; only
        // the stored used and limit values are written.
        Assert.DoesNotContain("Remaining", JsonSerializer.Serialize(quota, Web));
    }

    [Fact]
    public void Quota_without_optional_fields_reads_as_zero()
    {
        var quota = JsonSerializer.Deserialize<QuotaSnapshot>("""{"status":"expired","expiresAt":null}""", Web)!;

        // Missing counts read as 0 and a null expiresAt as null, so the result equals a record
        // built with only Status.
        Assert.Equal(new QuotaSnapshot { Status = "expired" }, quota);
    }

    [Fact]
    public void Absent_version_and_update_fields_take_their_defaults()
    {
        var version = JsonSerializer.Deserialize<BootstrapVersionResponse>("""{"mtQuota":500,"expiresAt":"2025-01-01T00:00:00+01:00"}""", Web)!;
        var update = JsonSerializer.Deserialize<UpdateCheckResponse>("{}", Web)!;

        // These are the defaults used when the members are absent: status active, an empty device
        // code and not revoked.
        Assert.Equal("active", version.LicenseStatus);
        Assert.Equal(string.Empty, version.DeviceCode);
        Assert.False(version.IsRevoked);
        Assert.Equal(500, version.MtQuota);
        // Midnight at +01:00 is 23:00 UTC on the previous day.
        Assert.Equal(new DateTime(2024, 12, 31, 23, 0, 0, DateTimeKind.Utc), version.ExpiresAt);
        Assert.Equal(new UpdateCheckResponse { LatestVersion = "", DownloadUrl = "" }, update);
    }

    [Fact]
    public void Licence_replies_read_times_as_utc_and_activation_needs_a_signed_licence()
    {
        var register = JsonSerializer.Deserialize<DeviceRegisterResponse>(
            $$"""{"deviceId":"d","sessionToken":"s","serverTime":"2025-03-01T10:00:00+02:00","configVersion":"1","status":"trial","quota":{{Quota}}}""", Web)!;
        var verify = JsonSerializer.Deserialize<LicenseVerifyResponse>(
            $$"""{"valid":false,"serverTime":"2025-03-01T08:00:00Z","status":"revoked","quota":{{Quota}}}""", Web)!;

        // 10:00 at +02:00 and 08:00Z are the same instant, so both replies report equal UTC times.
        Assert.Equal(new DateTime(2025, 3, 1, 8, 0, 0, DateTimeKind.Utc), register.ServerTime);
        Assert.Null(register.SignedLicense);
        Assert.Equal(register.ServerTime, verify.ServerTime);
        Assert.False(verify.Valid);
        // An activation reply without signedLicense is rejected. The register reply, by contrast,
        // allows SignedLicense to be null.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<ActivationResponse>(
            $$"""{"sessionToken":"s","serverTime":"2025-03-01T08:00:00Z","status":"active","quota":{{Quota}}}""", Web));
    }

    [Fact]
    public void Usage_report_is_written_with_utc_time_and_read_back()
    {
        // The report uses its own options: nulls are left out, and the UTC converter writes times
        // with a Z suffix.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            Converters = { new UtcDateTimeJsonConverter() }
        };
        var report = new UsageReportRequest
        {
            EventId = "e1", Type = "mt", Provider = "niutrans", Source = "capture", InputChars = 12,
            OccurredAt = new DateTime(2025, 3, 1, 8, 30, 0, DateTimeKind.Utc)
        };

        var json = JsonSerializer.Serialize(report, options);

        Assert.Contains("\"occurredAt\":\"2025-03-01T08:30:00Z\"", json);
        // InputTokens is null here, so WhenWritingNull omits the member instead of writing null.
        Assert.DoesNotContain("inputTokens", json);
        Assert.Equal(report, JsonSerializer.Deserialize<UsageReportRequest>(json, options));
        Assert.DoesNotContain("occurredAt", JsonSerializer.Serialize(report with { OccurredAt = null }, options));
    }

    [Fact]
    public void Translate_reply_reads_usage_and_quota()
    {
        var reply = JsonSerializer.Deserialize<ProxyTranslateResponse>(
            $$"""{"translatedText":"你好","usage":{"type":"ai","provider":"openai","inputChars":5,"inputTokens":9000000000,"costRmb":0.0123},"quota":{{Quota}}}""", Web)!;

        Assert.Equal("你好", reply.TranslatedText);
        // 9,000,000,000 exceeds int's maximum of about 2.1 billion, so this checks that
        // InputTokens holds a long. CostRmb reads as an exact decimal.
        Assert.Equal(9_000_000_000, reply.Usage.InputTokens);
        Assert.Equal(0.0123m, reply.Usage.CostRmb);
        Assert.Equal(45, reply.Quota.AiRemaining);
    }
}
