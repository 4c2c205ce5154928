using Calsatix.Nori.Cli.Generated;

namespace Calsatix.Nori.Cli.Models;

/// <summary>
/// Snapshot of the policy controls a wiki run was built against — the stable id plus the
/// methodology of each control, captured and persisted with the topic file.
/// </summary>
public class PolicySnapshot
{
    /// <summary>On-disk discriminator. Bumped only by a breaking field change.</summary>
    public int SchemaVersion { get; set; } = 1;
    public Guid PolicyId { get; set; }
    /// <summary>The policy's own name.</summary>
    public string PolicyName { get; set; } = string.Empty;
    /// <summary>
    /// Free text; nothing here compares or orders versions.
    /// </summary>
    public string PolicyVersion { get; set; } = string.Empty;
    public DateTimeOffset CapturedAt { get; set; }
    /// <summary>True only when every topic resolved its controls into this snapshot.</summary>
    public bool Complete { get; set; }
    /// <summary>
    /// Count of controls the policy snapshot carries.
    /// </summary>
    public int PolicyControlCount { get; set; }
    /// <summary>
    /// Find scans this list in order, so the order decides which duplicate is returned.
    /// </summary>
    public List<PolicySnapshotControl> Controls { get; set; } = new();

    /// <summary>
    /// Case-insensitive match on ControlIdentifier. With duplicates the first in list order wins,
    /// and no match returns null.
    /// </summary>
    public PolicySnapshotControl? Find(string controlId) =>
        Controls.FirstOrDefault(c => string.Equals(c.ControlIdentifier, controlId, StringComparison.OrdinalIgnoreCase));
}

/// <summary>One control: its id plus its header and methodology.</summary>
public class PolicySnapshotControl
{
    public string ControlIdentifier { get; set; } = string.Empty;

    // Control header.
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? Severity { get; set; }
    public string? ClauseIdentifier { get; set; }
    public string? ClauseTitle { get; set; }
    public string? Version { get; set; }

    /// <summary>The validation methodology captured with the control.</summary>
    public ControlTaskDto? Methodology { get; set; }
}
