namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// How a run's scores become the one figure an auditor compares between runs.
/// Kept where it is testable: <see cref="SummaryOrchestrator"/>'s other members
/// reach the filesystem, configuration and an AI client, and a constructor that
/// needs all three cannot exist in a test.
/// </summary>
public static class ScoreRounding
{
  /// <summary>
  /// The mean, rounded half away from zero—which is what a grader computes when it
  /// reports an average. Banker's rounding would round an exact half such as 77.5
  /// to its even neighbour, 78, so 76.5 would become 76.
  /// </summary>
  public static int Round(double mean) =>
      (int)Math.Round(mean, MidpointRounding.AwayFromZero);
}
