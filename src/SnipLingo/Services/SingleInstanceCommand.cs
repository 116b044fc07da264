namespace SnipLingo.Services;

/// <summary>
/// Commands sent from a second launch to the running instance.
/// </summary>
internal enum SingleInstanceCommand
{
    ShowSettings,
}
