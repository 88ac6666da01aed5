using QuateBex.App.Auth;

namespace QuateBex.App.Tests;

public class SingleInstanceTests
{
    [Fact]
    public async Task SecondInstanceHandsItsLinkToTheFirst()
    {
        using var first = new SingleInstanceCoordinator();
        using var second = new SingleInstanceCoordinator();
        Assert.True(first.IsFirstInstance);
        Assert.False(second.IsFirstInstance);

        var received = new TaskCompletionSource<string>();
        first.CallbackUrlReceived += callbackUrl => received.TrySetResult(callbackUrl);
        first.StartCallbackServer();
        second.SendToFirstInstance("quatebex://auth/callback?code=abc");

        Assert.Equal("quatebex://auth/callback?code=abc", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
