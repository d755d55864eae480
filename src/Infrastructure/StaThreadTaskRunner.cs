namespace Ember.Infrastructure;

/// <summary>
/// Runs work on a dedicated STA thread and returns its result as a Task.
/// </summary>
internal static class StaThreadTaskRunner
{
    public static Task<T> RunAsync<T>(Func<T> work)
    {
        // Continuations run asynchronously so awaiting code never resumes on this STA thread,
        // which ends as soon as work returns.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var sta = new Thread(() =>
        {
            try { tcs.SetResult(work()); }
            catch (Exception ex) { tcs.SetException(ex); }
        })
        { IsBackground = true };
        // Apartment state must be set before Start.
        sta.SetApartmentState(ApartmentState.STA);
        sta.Start();
        return tcs.Task;
    }
}
