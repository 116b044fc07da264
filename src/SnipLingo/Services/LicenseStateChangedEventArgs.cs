using SnipLingo.Core.Backend;

namespace SnipLingo.Services;

/// <summary>
/// Raised by StatusWatcher when the backend reports a licence state different from the last one
/// it saw.
/// </summary>
internal sealed class LicenseStateChangedEventArgs : EventArgs
{
    public LicenseStateChangedEventArgs(BootstrapVersionResponse state)
    {
        State = state;
    }

    public BootstrapVersionResponse State { get; }
}
