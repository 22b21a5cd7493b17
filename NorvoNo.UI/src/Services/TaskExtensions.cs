/*
 * Lets a task run without being awaited while still logging its failure as a warning.
 */
using Microsoft.Extensions.Logging;

namespace NorvoNo.UI.Services;

internal static class TaskExtensions
{
    public static void FireAndForget(this Task task, ILogger logger)
    {
        // The continuation runs only when the task faults; success and cancellation are ignored,
        // and the continuation itself is not returned.
        task.ContinueWith(
            t => logger.LogWarning(t.Exception, "Fire-and-forget task failed"),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }
}
