namespace WinMX.Tests;

/// <summary>
/// Mono's Windows Forms ties controls and their synchronization context to the thread that made
/// the first one, so every test that makes controls runs on this one STA thread.
/// </summary>
static class UiThread
{
    static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new();

    static UiThread()
    {
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            while (true)
            {
                Application.DoEvents();
                if (Work.TryTake(out var action, 5)) action();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    internal static void Run(Action body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() => { try { body(); } catch (Exception e) { failure = e; } finally { done.Set(); } });
        done.Wait();
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
