namespace SnipLingo.Services;

/// <summary>
/// Carries a command passed to the running instance by another launch.
/// </summary>
internal sealed class SingleInstanceCommandEventArgs : EventArgs
{
    public SingleInstanceCommandEventArgs(SingleInstanceCommand command)
    {
        Command = command;
    }

    public SingleInstanceCommand Command { get; }
}
