/*
 * Two coordinators share one id: the first becomes primary and listens, the second finds it is not
 * primary and forwards ShowSettings, which must reach the first one's CommandReceived event within
 * five seconds.
 */
using SnipLingo.Services;

namespace SnipLingo.Tests;

public sealed class SingleInstanceCoordinatorTests
{
    [Fact]
    public async Task SecondInstanceSendsItsCommandToTheFirst()
    {
        // A fresh id on each run keeps the test from reaching a running app or another test's
        // coordinator.
        var id = "SnipLingo.Tests." + Guid.NewGuid().ToString("N");
        using var first = new SingleInstanceCoordinator(id);
        // RunContinuationsAsynchronously keeps the awaiting test code from running on the
        // listener's thread inside TrySetResult.
        var received = new TaskCompletionSource<SingleInstanceCommand>(TaskCreationOptions.RunContinuationsAsynchronously);
        first.CommandReceived += (_, eventArgs) => received.TrySetResult(eventArgs.Command);
        first.StartListening();

        using var second = new SingleInstanceCoordinator(id);
        await second.TrySendCommandAsync(SingleInstanceCommand.ShowSettings, TimeSpan.FromSeconds(5));

        Assert.True(first.IsPrimaryInstance);
        Assert.False(second.IsPrimaryInstance);
        Assert.Equal(SingleInstanceCommand.ShowSettings, await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
