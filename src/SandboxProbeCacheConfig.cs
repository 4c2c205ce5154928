namespace Calsatix.Nori.Cli;

/// <summary>
/// Configuration for reusing sandbox probe results when the Cursor config fingerprint
/// matches a prior successful run.
/// </summary>
public class SandboxProbeCacheConfig
{
    /// <summary>
    /// Enables Layer-B cache for successful sandbox-probe runs.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// TTL in hours. Cache entries older than this are ignored.
    /// </summary>
    public int? TtlHours { get; set; } = 24;
}
