/*
 * Tests UsageTracker's monthly quota. With no usage file, or one from an old month, it reports the
 * full 300 000 machine and 100 000 AI characters; a current-month file with a bad signature, or
 * unparsable content, yields zero of both. HasQuota matches that: one MT character needs any MT
 * quota left, and 100 000 AI characters fit only when the full AI allowance remains.
 */
using System.Globalization;
using SnipLingo.Licensing;

namespace SnipLingo.Tests;

public sealed class UsageTrackerTests
{
    [Theory]
    [InlineData(null, 300_000L, 100_000L)]
    [InlineData("""{"month":"2000-01","mtCharsUsed":5,"aiCharsUsed":5}""", 300_000L, 100_000L)]
    [InlineData("""{"month":"MONTH","mtCharsUsed":5,"aiCharsUsed":5,"signature":"forged"}""", 0L, 0L)]
    [InlineData("not json", 0L, 0L)]
    public void RemainingQuota_MonthlyPlanResetsMonthlyAndDistrustsUnsignedFiles(string? file, long mt, long ai)
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        if (file is not null)
        {
            // MONTH is replaced with the current UTC month so that the forged file counts as this
            // month's and is judged by its signature.
            var month = DateTime.UtcNow.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            File.WriteAllText(Path.Combine(directory, "usage.json"), file.Replace("MONTH", month));
        }
        var tracker = new UsageTracker(directory, "machine");

        Assert.Equal((mt, ai), tracker.RemainingQuota());
        Assert.Equal(mt > 0, tracker.HasQuota(TranslationType.MachineTranslation, 1));
        Assert.Equal(ai >= 100_000, tracker.HasQuota(TranslationType.AiTranslation, 100_000));
    }
}
