namespace Calsatix.Nori.Cli;

/// <summary>
/// Configuration for Antigravity CLI (<c>agy</c>) invocation.
/// </summary>
public class AntigravityCliConfig
{
    /// <summary>
    /// When enabled, Nori proves before a prompt that nori's read-only hook refuses a write.
    /// </summary>
    public bool ValidateWriteClamp { get; set; } = true;
}
