using System.Linq;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Signals that a model call failed because the provider's usage limit was reached.
/// </summary>
public sealed class UsageLimitException : Exception
{
    public UsageLimitException(string message) : base(message)
    {
    }

    /// <summary>
    /// True when the exception, one of its inner exceptions, or any exception aggregated
    /// inside it is a <see cref="UsageLimitException"/>.
    /// </summary>
    public static bool Represents(Exception? ex) => ex switch
    {
        null => false,
        UsageLimitException => true,
        AggregateException aggregate => aggregate.InnerExceptions.Any(Represents),
        _ => Represents(ex.InnerException)
    };
}

/// <summary>
/// Settings for the "hit the usage limit mid-run, wait for the reset, then resume where we
/// left off" policy.
/// </summary>
public sealed class UsageLimitResumeOptions
{
    /// <summary>
    /// When disabled, Build leaves PollInterval and MaxWait at zero. The loop returns before it
    /// reads them.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>How often to re-check the usage limit while waiting. At least 1 minute.</summary>
    public TimeSpan PollInterval { get; init; }

    /// <summary>Total wall-clock budget across every wait for this run, not per wait.</summary>
    public TimeSpan MaxWait { get; init; }

    /// <param name="enabled">whether to wait for the limit reset at all</param>
    /// <param name="pollMinutes">must be &gt;= 1 when enabled</param>
    /// <param name="maxWaitMinutes">must be &gt;= <paramref name="pollMinutes"/> when enabled</param>
    public static UsageLimitResumeOptions Build(bool enabled, int pollMinutes, int maxWaitMinutes)
    {
        // When disabled, validation is skipped, so any minute values are accepted, e.g.
        // Build(false, 0, -5).
        if (!enabled)
            return new UsageLimitResumeOptions { Enabled = false };
        if (pollMinutes < 1)
            throw new ArgumentException(
                $"limitPollMinutes must be >= 1 when waitForLimitReset is enabled (was {pollMinutes}).");
        // Equal values are allowed. With poll 5 and max 5, exactly one wait happens, because the
        // budget check runs before each wait.
        if (maxWaitMinutes < pollMinutes)
            throw new ArgumentException(
                $"maxLimitWaitMinutes ({maxWaitMinutes}) must be >= limitPollMinutes ({pollMinutes}).");
        return new UsageLimitResumeOptions
        {
            Enabled = true,
            PollInterval = TimeSpan.FromMinutes(pollMinutes),
            MaxWait = TimeSpan.FromMinutes(maxWaitMinutes)
        };
    }
}

/// <summary>
/// One attempted pass over a phase: its FINAL incomplete-unit count after any inline retry
/// cycle finished, and whether any attempt of that pass hit claude's usage limit.
/// </summary>
public readonly record struct ResumePassResult(int IncompleteCount, bool UsageLimitSeen);

/// <summary>
/// Wait-for-reset-then-resume loop shared by the phases. The caller supplies the pass
/// itself; each resumed pass is expected to redo only the units that are still incomplete.
/// </summary>
public static class UsageLimitResumeLoop
{
    /// <summary>
    /// The initial call here always passes resume=false; every pass after a wait passes
    /// resume=true.
    /// </summary>
    /// <param name="runPass">invoke the phase</param>
    /// <param name="onWaitStart">
    /// called before each wait with the attempt number (1-based), the incomplete count,
    /// and the poll interval.
    /// </param>
    /// <param name="onWaitEnd">
    /// called after each wait with the incomplete count, so every call to
    /// <paramref name="onWaitStart"/> is matched by one call here.
    /// </param>
    /// <param name="ct">
    /// Cancels the wait between passes and is handed to every pass. The total waiting time is
    /// bounded by <see cref="UsageLimitResumeOptions.MaxWait"/>, checked by the loop itself.
    /// </param>
    public static async Task RunAsync(
        UsageLimitResumeOptions options,
        Func<bool, CancellationToken, Task<ResumePassResult>> runPass,
        Func<int, int, TimeSpan, Task>? onWaitStart,
        Func<int, Task>? onWaitEnd,
        CancellationToken ct)
    {
        var result = await runPass(false, ct);
        // When resumption is disabled, the first pass's leftovers are left to the caller with no
        // retry.
        if (result.IncompleteCount == 0 || !options.Enabled)
            return;

        // The clock starts after the first pass, so that pass does not count against MaxWait, but
        // later passes do.
        var start = DateTimeOffset.UtcNow;
        var attempt = 0;
        // This is null on the first check, so the first wait happens only if the initial pass saw
        // the usage limit.
        int? previousIncomplete = null;

        while (result.IncompleteCount > 0)
        {
            // Stop when a pass neither hit the usage limit nor made forward progress: retrying
            // the same set again would never get any further.
            var progressedPreviousPass = previousIncomplete is { } p && result.IncompleteCount < p;
            // The budget is checked before each wait, so the run can exceed MaxWait by up to one
            // poll plus one pass. With a MaxWait of 60 and a poll of 15, an elapsed time of 59
            // still waits and runs again.
            if ((!result.UsageLimitSeen && !progressedPreviousPass) ||
                DateTimeOffset.UtcNow - start >= options.MaxWait)
                break;

            attempt++;
            if (onWaitStart != null)
                await onWaitStart(attempt, result.IncompleteCount, options.PollInterval);

            // Cancellation during the delay throws out of the loop before onWaitEnd runs.
            await Task.Delay(options.PollInterval, ct);
            if (onWaitEnd != null)
                await onWaitEnd(result.IncompleteCount);

            // This is recorded before the next pass, so a pass that lowers the count without
            // hitting the limit still earns another wait.
            previousIncomplete = result.IncompleteCount;
            result = await runPass(true, ct);
        }
    }
}
