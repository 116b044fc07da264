using System.ComponentModel;
using System.Diagnostics;
using System.Runtime;

namespace SnipLingo.Services;

/// <summary>
/// Raises the process priority and keeps blocking garbage collections away while start-up runs;
/// disposing the returned object puts both back.
/// </summary>
internal sealed class StartupPerformanceBoost : IDisposable
{
    private readonly ProcessPriorityClass? _previousPriority;
    private readonly GCLatencyMode _previousLatencyMode;

    private StartupPerformanceBoost()
    {
        _previousLatencyMode = GCSettings.LatencyMode;
        GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
        try
        {
            using var process = Process.GetCurrentProcess();
            var previous = process.PriorityClass;
            process.PriorityClass = ProcessPriorityClass.AboveNormal;
            _previousPriority = previous;
        }
        catch (Win32Exception)
        {
            // Start-up only runs a little slower without the higher priority.
        }
    }

    public static IDisposable Apply() => new StartupPerformanceBoost();

    public void Dispose()
    {
        GCSettings.LatencyMode = _previousLatencyMode;
        if (_previousPriority is { } priority)
        {
            try
            {
                using var process = Process.GetCurrentProcess();
                process.PriorityClass = priority;
            }
            catch (Win32Exception)
            {
            }
        }
    }
}
