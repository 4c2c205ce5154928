namespace Calsatix.Nori.Cli.Models;

/// <summary>
/// In-memory representation of the sandbox-probe result cache.
/// </summary>
public class SandboxProbeCache
{
    /// <summary>
    /// Version of the cache format, separate from each entry's CliVersion.
    /// </summary>
    public string Version { get; set; } = "1.0";
    /// <summary>
    /// Lookups match on (Provider, WorkingDirectory, PostureHash). Nothing in this type stops two
    /// entries from sharing that key.
    /// </summary>
    public List<SandboxProbeCacheEntry> Entries { get; set; } = new();
}

/// <summary>
/// One cached probe result. Match key is (Provider, WorkingDirectory, PostureHash).
/// </summary>
public class SandboxProbeCacheEntry
{
    /// <summary>Provider id.</summary>
    public string Provider { get; set; } = string.Empty;

    /// <summary>
    /// The cwd the probe ran against. Empty when the caller had no cwd to pin.
    /// </summary>
    public string WorkingDirectory { get; set; } = string.Empty;

    /// <summary>Hash of the config fields the probe depends on.</summary>
    public string PostureHash { get; set; } = string.Empty;

    /// <summary>
    /// Binary path the probe's fingerprint was computed from.
    /// </summary>
    public string CliBinaryPath { get; set; } = string.Empty;

    /// <summary>Cached CLI version.</summary>
    public string CliVersion { get; set; } = string.Empty;

    /// <summary>UTC timestamp the probe ran.</summary>
    public DateTimeOffset CheckedUtc { get; set; }

    /// <summary>Probe outcome.</summary>
    public string Result { get; set; } = "pass";
}
