using System.Diagnostics;
using System.Text.Json;
using Calsatix.Nori.Cli.Core;
using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Marks a run directory as owned by the process currently analyzing it (the runs/
/// counterpart to the managed installation's activation lease).
///
/// The live set already treats "≥2 run directories with no close event" as a hung retirement
/// (<see cref="LiveRun"/>), and a repaired autosave makes that easy to reach: repair logs a
/// synthetic ProcessExited, after which an analysis still running on the original lineage
/// is indistinguishable, on cross-context evidence alone, from one the repair stranded.
/// Two lineages were indistinguishable by construction (nori 0.9.57): in one observed
/// incident the repair records timestamped 00:35:38.684Z, 00:36:29.295Z and 00:37:26.884Z
/// were the autosave still running on the original lineage through all three, not stranded.
///
/// The lease lives in the run's OWN directory rather than in the shared managed installation, so it
/// cannot bleed into the installation's release count or contend with activation's CAS on
/// <c>current</c>.
///
/// Presence is tagged with PID AND process start time. The start time closes the reuse hole PID alone leaves
/// open: a crashed process can leave a lease behind, and its PID can be reassigned to an unrelated process.
/// </summary>
public sealed class RunLease : IDisposable
{
    /// <summary>
    /// LiveHolder and Acquire both look for the lease under this name inside the run directory.
    /// Renaming it would make leases written under the old name invisible.
    /// </summary>
    public const string FileName = "run.lease";

    private readonly string _path;
    /// <summary>
    /// Dispose compares the PID stored in the file against this value, so it deletes only a lease
    /// this instance wrote.
    /// </summary>
    private readonly int _pid;

    private RunLease(string path, int pid)
    {
        _path = path;
        _pid = pid;
    }

    /// <summary>
    /// The live holder's PID, when a run directory is owned by another process that is still running.
    /// Null when there is no lease, the lease belongs to this process, or its holder is gone.
    /// </summary>
    public static int? LiveHolder(string? runsFolder, string runId)
    {
        // Without a runs folder there is nothing to look up, which is reported the same as no
        // lease.
        if (string.IsNullOrWhiteSpace(runsFolder)) return null;
        var path = Path.Combine(runsFolder, runId, FileName);
        if (!File.Exists(path)) return null;

        Holder? holder;
        try
        {
            // An unreadable or malformed lease is treated as absent rather than as a live holder.
            // A run directory is never blocked by a corrupt file.
            holder = JsonSerializer.Deserialize<Holder>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }

        // A JSON null deserializes to a null holder. A lease carrying this process's own PID is
        // not reported, so a process is never told it is blocked by itself.
        if (holder is null || holder.Pid == Environment.ProcessId) return null;
        // The holder must match on both PID and start time. A reused PID belonging to a newer
        // process does not count as the holder.
        return IsAlive(holder.Pid, holder.StartedUtc) ? holder.Pid : null;
    }

    /// <summary>Claims a run directory, replacing any stale lease.</summary>
    public static RunLease? Acquire(string? runsFolder, string runId)
    {
        // No runs folder means no lease. The caller receives null and has nothing to dispose.
        if (string.IsNullOrWhiteSpace(runsFolder)) return null;

        var dir = Path.Combine(runsFolder, runId);
        // This succeeds whether or not the run directory already exists.
        Directory.CreateDirectory(dir);

        // Id and StartTime are both read while the Process object is still undisposed.
        using var self = Process.GetCurrentProcess();
        var path = Path.Combine(dir, FileName);
        // The write overwrites whatever lease is present, live or stale. Acquire does not consult
        // LiveHolder. The start time is stored in UTC so IsAlive compares against the same clock
        // regardless of local time zone.
        File.WriteAllText(path, JsonSerializer.Serialize(new Holder(Pid: self.Id, StartedUtc: self.StartTime.ToUniversalTime())));
        return new RunLease(path, self.Id);
    }

    /// <summary>
    /// A process counts as alive only if it has not exited and its start time is within two seconds
    /// of the recorded one. For example, a recorded start 1.5 s off counts as alive, while a PID
    /// reassigned to a process started minutes later does not.
    /// </summary>
    internal static bool IsAlive(int pid, DateTime startedUtc)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has this id, and that
            // exception is handled below as not alive.
            using var process = Process.GetProcessById(pid);
            if (process.HasExited) return false;

            // Allow sub-second precision to differ across the serialization boundary.
            var drift = process.StartTime.ToUniversalTime() - startedUtc;
            // Math.Abs accepts drift in either direction across the serialization round trip.
            return Math.Abs(drift.TotalSeconds) < 2;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or
                                       System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // No such process, access denied, or not running (PID 0).
            return false;
        }
    }

    /// <summary>
    /// Dispose never throws for I/O, parse or permission failures. A lease left behind is judged
    /// later by IsAlive.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // If the lease was already removed, there is nothing to release.
            if (!File.Exists(_path)) return;
            // The file is re-read so that a lease overwritten by another Acquire after this one is
            // left in place. Only the PID is compared, not the start time.
            var holder = JsonSerializer.Deserialize<Holder>(File.ReadAllText(_path));
            // A release that lost the race must not delete the lease that beat it.
            if (holder?.Pid == _pid)
                File.Delete(_path);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// This record is the on-disk JSON shape. System.Text.Json binds by property name, so renaming
    /// Pid or StartedUtc would make existing leases unreadable, and they would then be treated as
    /// absent.
    /// </summary>
    private sealed record Holder(int Pid, DateTime StartedUtc);
}
