/*
 * Adds to Task a time-limited wait that returns true once the task has finished and false when the
 * limit passes or the token cancels first; a limit of -1 waits with no limit.
 */
namespace Garrato.CsUtils.Actor
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    internal static class TaskExtensions
    {
        public static async Task<bool> WaitAsync(this Task task, int timelimit = -1, CancellationToken ct = default)
        {
            if (task.IsCompleted || task.IsFaulted)
                return true;
            CancellationTokenSource localCts = new CancellationTokenSource();
            var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, localCts.Token);
            if (task != await Task.WhenAny(task, Task.Delay(timelimit, cts.Token)))
                return false;
            localCts.Cancel();
            return true;
        }
    }
}
