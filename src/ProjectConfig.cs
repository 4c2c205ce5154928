namespace Calsatix.Nori.Cli;

/// <summary>
/// Identifies the current test project and specifies where source evidence lives.
/// All ID fields are cloud-assigned — they must match registered policies in Calsatix Cloud.
/// </summary>
public class ProjectConfig
{
    /// <summary>
    /// Cloud-assigned project ID. Must match a project registered in Calsatix Cloud.
    /// </summary>
    public Guid ProjectId { get; set; }

    /// <summary>
    /// Cloud-assigned policy ID. Determines which policy checks to run.
    /// </summary>
    public Guid PolicyId { get; set; }

    /// <summary>
    /// Human-readable project name, used in reports and the catalog.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Root directory of the test project source code. Default: "./src".
    /// </summary>
    public string RootDirectory { get; set; } = "./src";

    /// <summary>
    /// Directory for output artifacts and state. Default: ".nori".
    /// </summary>
    public string DataDirectory { get; set; } = ".nori";

    /// <summary>
    /// Applicability tags used by Calsatix Cloud to auto-select relevant policy sets.
    /// </summary>
    public List<string> ApplicabilityTags { get; set; } = [];

    /// <summary>
    /// Evidence sources — explicit file paths and directories. Directories are scanned recursively.
    /// </summary>

    public List<string> ProvidedEvidence { get; set; } = [];

    /// <summary>
    /// Initialized eagerly, so a config that omits this section still gets the
    /// SandboxProbeCacheConfig defaults: enabled, with a 24-hour TTL. An explicit JSON null would
    /// replace it with null.
    /// </summary>
    public SandboxProbeCacheConfig ProbeCache { get; set; } = new();
}
