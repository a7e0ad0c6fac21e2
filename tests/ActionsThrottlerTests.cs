/*
 * Tests ActionsThrottler's scheduling: priority order of queued actions, retries until the
 * action's check holds, one timeout callback after ten unanswered tries, and HasPendingAction
 * lookups on int keys. WaitFor polls a condition rather than sleeping a fixed time. Two tests also
 * wait a further fixed time to show that nothing more runs.
 */
using Drarerio.BBus.Core;
using Xunit;

public class ActionsThrottlerTests
{
    /// <summary>
    /// Polls every 20 ms until the deadline, then asserts the condition, so a timeout fails the
    /// test instead of hanging it.
    /// </summary>
    private static void WaitFor(Func<bool> condition, int ms = 8000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (!condition() && DateTime.Now < end)
        {
            Thread.Sleep(20);
        }
        Assert.True(condition());
    }

    [Fact]
    public void QueuedActionsRunInPriorityOrder()
    {
        var throttler = new ActionsThrottler();
        var order = new List<string>();
        // A check that does not hold when the action is made keeps its priority.
        Func<bool, bool> doneAfterRun = first => !first;
        // The actions are added inside lock(throttler) in the order background, high, normal,
        // while the expected run order is high, normal, background.
        lock (throttler)
        {
            throttler.AddAction("a", () => order.Add("background"), doneAfterRun, Priority.Background, false);
            throttler.AddAction("b", () => order.Add("high"), doneAfterRun, Priority.High, false);
            throttler.AddAction("c", () => order.Add("normal"), doneAfterRun, Priority.Normal, false);
        }
        WaitFor(() => order.Count == 3);
        Assert.Equal(new[] { "high", "normal", "background" }, order);
    }

    [Fact]
    public void ActionIsRetriedUntilItsCheckHolds()
    {
        var throttler = new ActionsThrottler();
        int runs = 0;
        // The check holds only on a later call (first false) once runs has reached 3. The extra
        // 1.5 s wait then shows that no fourth run happens.
        throttler.AddAction("k", () => runs++, first => !first && runs >= 3, Priority.High, true);
        WaitFor(() => runs >= 3);
        Thread.Sleep(1500);
        Assert.Equal(3, runs);
    }

    [Fact]
    public void TimeoutCallbackFiresOnceTheTriesAreUsedUp()
    {
        var throttler = new ActionsThrottler();
        int runs = 0;
        int timeouts = 0;
        // With a check that never holds, the test expects exactly ten runs and then a single
        // timeout callback, allowing up to 15 s.
        throttler.AddAction("k", () => runs++, _ => false, () => timeouts++, Priority.High, true);
        WaitFor(() => timeouts > 0, 15000);
        Thread.Sleep(1000);
        Assert.Equal(1, timeouts);
        Assert.Equal(10, runs);
    }

    [Fact]
    public void HasPendingActionSeesQueuedAndPendingKeysBoxedToo()
    {
        var throttler = new ActionsThrottler();
        var ran = new ManualResetEventSlim();
        lock (throttler)
        {
            throttler.AddAction(1, () => ran.Set(), _ => false, Priority.High, true);
            throttler.AddAction(2, () => { }, _ => false, Priority.Background, true);
            Assert.True(throttler.HasPendingAction(2));
        }
        Assert.True(ran.Wait(5000));
        // Key 1 counts as pending even after its action ran, because its check never holds.
        Assert.True(throttler.HasPendingAction(1));
        // A separately boxed 2 is still found, so keys are compared by value.
        Assert.True(throttler.HasPendingAction((object)2));
        Assert.False(throttler.HasPendingAction(3));
    }
}
