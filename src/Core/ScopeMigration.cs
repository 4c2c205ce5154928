namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// The migration that follows a narrowed scope term onto a project.
///
/// A narrowed term does not change what the controls it supported ask about: it
/// narrows <em>which</em> projects engage them. Transparency obligations are now
/// reachable only through a specific Article 50 trigger.
///
/// A project that followed the old guidance holds a profile tagged plain
/// <c>transparency</c> with no answer to those trigger questions. Read against
/// the narrowed scope, an absent answer would count as "no". This migration
/// exists so that a legacy broad tag forces the declaration instead: a missing
/// trigger answer means the question has not been decided, not that the
/// obligation does not apply.
/// </summary>
public static class ScopeMigration
{
  /// <summary>The legacy broad scope term for transparency obligations.</summary>
  public const string LegacyTransparencyTag = "transparency";

  /// <summary>The marker recorded once the trigger questions have been asked.</summary>
  public const string TriggersAssessedTag = $"{LegacyTransparencyTag}-triggers-assessed";

  /// <summary>
  /// The prefix shared by the narrowed forms of the obligation.
  /// </summary>
  public const string NarrowedTransparencyPrefix = $"{LegacyTransparencyTag}-";

  /// <summary>
  /// Explanation for a control that NeedsRetriage flags. It writes the legacy term as the literal
  /// 'transparency' instead of using LegacyTransparencyTag, so renaming the tag leaves this text
  /// out of date. The text describes the conditions NeedsRetriage checks: the broad tag is present
  /// and the trigger questions have no answer. In code, that missing answer is the absence of
  /// TriggersAssessedTag, so change the two together.
  /// </summary>
  public const string RetriageReason =
      "This control's scope was narrowed to a specific Article 50 trigger, and this project's profile predates " +
      "that change: it records the broad 'transparency' scope but no answer to the trigger questions. Nori will " +
      "not read a missing answer as 'no', so the control is reported as not assessed. Re-run the classification " +
      "triage to record the Article 50 trigger facts.";

  /// <summary>
  /// Whether a control currently in scope needs the Article 50 trigger
  /// questions to be asked before its scope can be trusted.
  ///
  /// True only when the profile is tagged with the legacy broad scope term, has
  /// not had its triggers assessed, and the control itself reaches a narrowed
  /// term. A control that does not reach a narrowed term needs no re-triage.
  /// </summary>
  public static bool NeedsRetriage(
      IEnumerable<string> controlApplicability,
      IReadOnlySet<string> activeTags) =>
      activeTags.Contains(LegacyTransparencyTag)
      && !activeTags.Contains(TriggersAssessedTag)
      && controlApplicability.Any(t =>
          t.StartsWith(NarrowedTransparencyPrefix, StringComparison.Ordinal)
          && !string.Equals(t, TriggersAssessedTag, StringComparison.Ordinal));
}
