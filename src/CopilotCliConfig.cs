using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace Calsatix.Nori.Cli;

/// <summary>
/// Configuration for GitHub Copilot CLI (`copilot`) invocation.
///
/// Tool ACL: a fixed allowlist of read tools plus `create`/`edit` is made available,
/// and `shell` and `write` are always denied on top of any configured extras, so the
/// analysis session cannot execute processes.
/// `--reasoning-effort` accepts none|minimal|low|medium|high|xhigh|max.
/// </summary>
public class CopilotCliConfig
{
    /// <summary>
    /// Lookup uses Array.IndexOf after lowercasing, so it is case-sensitive here. Entries must stay
    /// lowercase or they can never match.
    /// </summary>
    private static readonly string[] SupportedEfforts =
        ["none", "minimal", "low", "medium", "high", "xhigh", "max"];

    /// <summary>
    /// Normalized `--reasoning-effort` value, or null for the provider default.
    /// Any unrecognized or empty value falls back to the default.
    /// </summary>
    [JsonIgnore]
    public string? EffectiveEffort
    {
        get
        {
            // Null is treated as empty. Trimming and lowercasing turn " High " into "high".
            var raw = (EffortLevel ?? string.Empty).Trim().ToLowerInvariant();
            // Anything not in the list, such as "ultra", becomes null, so it never reaches
            // --reasoning-effort as-is.
            return raw.Length > 0 && Array.IndexOf(SupportedEfforts, raw) >= 0 ? raw : null;
        }
    }

    /// <summary>Tool kinds made available in the Copilot session.</summary>
    internal static readonly string[] MandatoryAvailableTools =
        ["view", "grep", "rg", "glob", "create", "edit"];

    /// <summary>
    /// Content-read tools the analysis depends on. See <see cref="EffectiveDeniedTools"/>.
    /// </summary>
    internal static readonly string[] RequiredContentReadTools = ["view", "grep", "rg"];

    /// <summary>Kinds that may never be denied — denying a reader leaves the analysis unable to read.</summary>
    internal static readonly string[] UndeniableTools = ["read", "view", "grep", "rg", "glob"];

    /// <summary>
    /// Tool kinds always denied on top of whatever config holds — `write` and `shell` make
    /// the analysis read-only by construction. A profile could not relax these anyway: an
    /// empty deny list would silently hand Copilot a writable session.
    /// </summary>
    internal static readonly string[] MandatoryDeniedTools = ["write", "shell"];

    /// <summary>
    /// Write-capable tool kinds among <see cref="MandatoryAvailableTools"/>.
    /// </summary>
    internal static readonly string[] WriteToolNames = ["create", "edit"];

    /// <summary>
    /// Deny entries reach Copilot verbatim as a shell argument, so only plain tool kinds
    /// are accepted — `shell(rm -rf *)` is a pattern form Nori has not validated, and an
    /// arbitrary string would let a configuration file steer the CLI it is meant to constrain.
    /// </summary>
    private static readonly Regex SafeToolPattern = new(
        @"^[A-Za-z0-9_-]+$",
        RegexOptions.Compiled,
        TimeSpan.FromSeconds(2)
    );

    /// <summary>
    /// Built-in tools made available for this session.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> EffectiveAvailableTools { get; } = Array.AsReadOnly(MandatoryAvailableTools.ToArray());

    /// <summary>
    /// Built-in tools to deny for this session. The kinds in
    /// <see cref="MandatoryDeniedTools"/> are always included, followed by the configured
    /// extras that match <see cref="SafeToolPattern"/>, trimmed, deduplicated and ordered
    /// ordinally. Every other extra is dropped; <see cref="DiffersFromRawConfig"/> reports it.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> EffectiveDeniedTools
    {
        get
        {
            // Seeded with the mandatory kinds and compared case-insensitively, so a configured
            // "Shell" or "WRITE" is not added a second time.
            var seen = new HashSet<string>(MandatoryDeniedTools, StringComparer.OrdinalIgnoreCase);
            // The mandatory kinds always come first and are added unconditionally, so the result
            // is never empty, even when DeniedTools is null or empty.
            var denied = new List<string>(MandatoryDeniedTools);
            // Entries are trimmed before the pattern check, so " fetch " is kept as "fetch". The
            // ordinal sort is case-sensitive while dedup is not, so the uppercase spelling wins.
            // For example, ["fetch", "Fetch", "shell(rm)", " web "] gives ["write", "shell",
            // "Fetch", "web"].
            foreach (var entry in (DeniedTools ?? new List<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim())
                .Where(t => SafeToolPattern.IsMatch(t))
                .OrderBy(t => t, StringComparer.Ordinal))
            {
                // HashSet.Add returns false for a case-insensitive duplicate, so only the first
                // spelling after sorting is kept.
                if (seen.Add(entry)) { denied.Add(entry); }
            }
            // A fresh list is built on every read, so callers never share or mutate a cached
            // instance.
            return denied;
        }
    }

    /// <summary>
    /// Throws if any deny entry names a read tool (<see cref="UndeniableTools"/>), matched by
    /// the entry's tool kind up to any "(args)" suffix.
    /// </summary>
    internal void ValidateOrThrow()
    {
        // This checks raw entries, including pattern forms that EffectiveDeniedTools would drop,
        // so "view(src)" is rejected too. Kinds compare case-insensitively. "create" and "edit"
        // are not undeniable, so denying them passes.
        var undeniable = (DeniedTools ?? new List<string>())
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .Where(t => UndeniableTools.Contains(KindOf(t), StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (undeniable.Count > 0)
        {
            // Lists every offending entry in trimmed form, so one run reports all of them.
            throw new ArgumentException(
                "Model.Copilot.DeniedTools may not deny the read tools " + string.Join(", ", undeniable) +
                ". Denies exist to tighten the write bound; denying a reader would leave it visible in the tool list (so the posture check still passes) while the analysis silently read nothing and every control reported 'no evidence found'. Remove those entries.",
                nameof(DeniedTools));
        }
    }

    /// <summary>
    /// The tool name of a deny entry, up to any "(args)" suffix.
    /// </summary>
    private static string KindOf(string entry)
    {
        // Only the first '(' counts. An entry without one is its own kind, "grep (x)" gives
        // "grep", and "(x)" gives an empty kind that matches no undeniable tool.
        var open = entry.IndexOf('(');
        return (open < 0 ? entry : entry[..open]).Trim();
    }

    /// <summary>
    /// Whether <see cref="EffectiveDeniedTools"/> drops unsupported deny values relative to
    /// Model.Copilot.DeniedTools. <paramref name="detail"/> lists the dropped values, or is
    /// empty when nothing was dropped.
    /// </summary>
    internal bool DiffersFromRawConfig(out string detail)
    {
        // Uses the same blank filter, trim and pattern as EffectiveDeniedTools, so this reports
        // exactly the entries that property drops. Blank entries are ignored silently in both.
        var unsupported = (DeniedTools ?? new List<string>())
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .Where(t => !SafeToolPattern.IsMatch(t))
            .ToList();

        // Never null. It is the empty string when nothing was dropped.
        detail = unsupported.Count == 0
            ? string.Empty
            : "dropped unsupported deny value(s) " + string.Join(", ", unsupported.Select(d => $"\"{d}\"")) +
                " — only plain tool kinds (letters, digits, _ and -) are supported here; pattern forms such as \"shell(rm)\" are not, and the mandatory shell/write denies already cover them";
        // True exactly when detail is non-empty.
        return unsupported.Count > 0;
    }

    /// <summary>
    /// Extra tools to deny beyond <see cref="MandatoryDeniedTools"/> — any built-in
    /// capability this session should be prevented from using, for example "fetch".
    /// </summary>
    public List<string> DeniedTools { get; set; } = new();

    /// <summary>
    /// When enabled, Nori validates that the report does not describe source paths
    /// as write/create targets.
    /// </summary>
    public bool ValidateWriteClamp { get; set; } = true;

    /// <summary>
    /// Reasoning effort to pass to Copilot CLI via --reasoning-effort.
    /// Empty string = not specified (CLI uses its own default).
    /// <see cref="EffectiveEffort"/> normalizes and validates this before use.
    /// </summary>
    public string EffortLevel { get; set; } = "";

}
