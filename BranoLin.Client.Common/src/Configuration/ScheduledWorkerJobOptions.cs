/*
 * Holds a worker job's run interval in minutes, defaulting to ten, plus a shared default instance.
 */
namespace BranoLin.Client.Common.Configuration;

public class ScheduledWorkerJobOptions
{
    public int IntervalInMinutes { get; set; } = 10;

    public static ScheduledWorkerJobOptions Default { get; } = new();
}
