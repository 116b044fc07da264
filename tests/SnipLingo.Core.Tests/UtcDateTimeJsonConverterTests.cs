/*
 * Tests the DateTime JSON converter under web serializer defaults. Reading accepts several ISO
 * 8601 forms and yields a UTC DateTime, and writing emits a UTC string ending in Z.
 */
using System.Text.Json;
using SnipLingo.Core.Backend;

namespace SnipLingo.Tests;

public sealed class UtcDateTimeJsonConverterTests
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { Converters = { new UtcDateTimeJsonConverter() } };

    /// <summary>
    /// A time without an offset is taken as already UTC, while an offset is applied: 08:30 at
    /// +08:00 becomes 00:30 UTC. A space separator with no seconds is also accepted.
    /// </summary>
    [Theory]
    [InlineData("2025-03-01T08:30:00", "2025-03-01T08:30:00")]
    [InlineData("2025-03-01T08:30:00Z", "2025-03-01T08:30:00")]
    [InlineData("2025-03-01T08:30:00+08:00", "2025-03-01T00:30:00")]
    [InlineData("2025-03-01T01:30:00.25-05:00", "2025-03-01T06:30:00.25")]
    [InlineData("2025-03-01 08:30", "2025-03-01T08:30:00")]
    public void Reads_times_as_utc(string json, string expectedUtc)
    {
        var value = JsonSerializer.Deserialize<DateTime>($"\"{json}\"", Options);

        Assert.Equal(DateTimeKind.Utc, value.Kind);
        Assert.Equal(DateTime.Parse(expectedUtc, System.Globalization.CultureInfo.InvariantCulture), value);
    }

    /// <summary>
    /// Text that is not a time, an empty string and a JSON number all raise JsonException.
    /// </summary>
    [Theory]
    [InlineData("\"tomorrow\"")]
    [InlineData("\"\"")]
    [InlineData("123")]
    public void Rejects_values_that_are_not_times(string json)
    {
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<DateTime>(json, Options));
    }

    [Fact]
    public void Writes_iso_8601_utc_with_z()
    {
        var utc = new DateTime(2025, 3, 1, 8, 30, 0, DateTimeKind.Utc);

        Assert.Equal("\"2025-03-01T08:30:00Z\"", JsonSerializer.Serialize(utc, Options));
        // 1,234,567 ticks is 0.1234567 seconds, so seven fractional digits are written when a
        // fraction is present.
        Assert.Equal("\"2025-03-01T08:30:00.1234567Z\"", JsonSerializer.Serialize(utc.AddTicks(1_234_567), Options));
        // An Unspecified value is written as UTC without shifting, and a Local value is converted
        // back to the same UTC instant.
        Assert.Equal("\"2025-03-01T08:30:00Z\"", JsonSerializer.Serialize(DateTime.SpecifyKind(utc, DateTimeKind.Unspecified), Options));
        Assert.Equal("\"2025-03-01T08:30:00Z\"", JsonSerializer.Serialize(utc.ToLocalTime(), Options));
    }
}
