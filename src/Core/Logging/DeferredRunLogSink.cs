using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;

namespace Calsatix.Nori.Cli.Core.Logging;

/// <summary>
/// A Serilog sink that holds events in memory until a run commits to keeping
/// its log, then flushes them into the normal nori.log file.
///
/// Creating the log file before the workspace has been resolved to a real,
/// pre-existing directory would leave a file behind on that path, so events are
/// buffered until commit, then the buffer is flushed into nori.log.  If the run
/// never commits, the buffer is spilled to the uncommitted location.
/// </summary>
public sealed class DeferredRunLogSink : ILogEventSink, IDisposable
{
    /// <summary>Suffix for a log written next to an uncommitted workspace.</summary>
    public const string UncommittedLaunchSuffix = ".launch.log";

    /// <summary>Hard cap on buffered events, so a run stuck before the decision
    /// cannot grow without bound.</summary>
    internal const int MaxBufferedEvents = 4000;

    private readonly Lock _gate = new Lock();
    private readonly string _logFilePath;
    private readonly string _uncommittedPath;
    private readonly ITextFormatter _formatter;
    private readonly List<string> _pending = new List<string>();
    private TextWriter? _writer;
    private bool _committed;
    private bool _closed;
    private int _dropped;

    public DeferredRunLogSink(string logFilePath, ITextFormatter formatter)
    {
        // Resolved once, so the committed and uncommitted paths do not move if the current
        // directory changes later.
        _logFilePath = Path.GetFullPath(logFilePath);
        _formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        _uncommittedPath = UncommittedPathFor(_logFilePath);
    }

    /// <summary>The committed destination — the run's nori.log.</summary>
    internal string LogFilePath => _logFilePath;

    /// <summary>Where an uncommitted run keeps its log.</summary>
    internal string UncommittedPath => _uncommittedPath;

    /// <summary>True once commit has opened the destination file.</summary>
    internal bool IsCommitted { get { using (_gate.EnterScope()) { return _committed; } } }

    /// <summary>
    /// Where a run keeps its log when its workspace is never committed.
    ///
    /// When the log's directory already exists the log stays where it is; otherwise it
    /// goes beside that directory as "&lt;name&gt;.launch.log", so nothing is created on
    /// the workspace path itself.
    /// </summary>
    internal static string UncommittedPathFor(string logFilePath)
    {
        var full = Path.GetFullPath(logFilePath);
        var parent = Path.GetDirectoryName(full);
        // A log whose directory already exists, or that sits at a filesystem root, keeps its own
        // path.
        if (string.IsNullOrEmpty(parent) || Directory.Exists(parent))
            return full;

        var grandParent = Path.GetDirectoryName(parent);
        if (string.IsNullOrEmpty(grandParent))
            return full;

        // For example, /w/ws/nori.log with /w/ws missing spills to /w/ws.launch.log.
        return Path.Combine(grandParent, Path.GetFileName(parent) + UncommittedLaunchSuffix);
    }

    public void Emit(LogEvent logEvent)
    {
        if (logEvent is null)
            return;

        using (_gate.EnterScope())
        {
            if (_closed)
                return;

            string line;
            // Each event is formatted as it arrives, so the buffer holds finished text rather than
            // LogEvent objects.
            using (var sw = new StringWriter())
            {
                _formatter.Format(logEvent, sw);
                line = sw.ToString();
            }

            if (_committed)
            {
                var writer = _writer;
                if (writer is null)
                    return;

                writer.Write(line);
                return;
            }

            // Once the cap is reached, later events are only counted. For example, 4010 events
            // before commit keep 4000 lines and Flush writes one note saying 10 were dropped.
            if (_pending.Count >= MaxBufferedEvents)
            {
                _dropped++;
                return;
            }

            _pending.Add(line);
        }
    }

    /// <summary>
    /// The run committed to keeping its log: flush everything buffered so far to
    /// the committed destination (creating its directory), and keep writing there.
    /// </summary>
    public void Commit()
    {
        Open(_logFilePath);
    }

    /// <summary>The run ended without committing: spill the buffer to the
    /// uncommitted location so a failing run still leaves a log next to the
    /// workspace it refused to keep.</summary>
    public void Close()
    {
        using (_gate.EnterScope())
        {
            if (_closed)
                return;

            if (!_committed)
            {
                // A run that logged nothing before ending uncommitted creates no file at all.
                if (_pending.Count > 0)
                    OpenLocked(_uncommittedPath);
            }

            _closed = true;

            // A failing flush is swallowed so the writer is still disposed and cleared.
            try { _writer?.Flush(); } catch { }

            _writer?.Dispose();
            _writer = null;
            _pending.Clear();
        }
    }

    public void Dispose() => Close();

    private void Open(string path)
    {
        using (_gate.EnterScope())
        {
            // After Close, or after a first Commit, this does nothing, so the destination is
            // opened at most once.
            if (_closed || _committed)
                return;

            OpenLocked(path);
        }
    }

    private void OpenLocked(string path)
    {
        // Committed is set even when the open fails. Later events are then discarded, and Commit
        // does not try again.
        _committed = true;
        _writer = TryOpen(path);
        Flush();
    }

    private void Flush()
    {
        if (_writer is not null)
        {
            foreach (var line in _pending)
                _writer.Write(line);

            if (_dropped > 0)
                _writer.WriteLine($"[nori] {_dropped} earlier log line(s) were dropped: more than {MaxBufferedEvents} were written before this launch was committed.");
        }

        // The buffer and the dropped count are reset even when no writer opened, so those lines
        // are lost.
        _pending.Clear();
        _dropped = 0;
    }

    /// <summary>
    /// Opens a log destination for appending, creating its directory; null when it
    /// cannot be opened.
    /// </summary>
    private static TextWriter? TryOpen(string path)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // Append mode adds to an existing log instead of truncating it. ReadWrite sharing lets
            // other handles open the same file.
            var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // No BOM, so appending to an existing file never puts one mid-file. AutoFlush pushes
            // each event out as it is written.
            return new StreamWriter(stream, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
            {
                AutoFlush = true,
            };
        }
        catch (Exception)
        {
            return null;
        }
    }
}
