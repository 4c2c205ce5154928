/*
 * Immutable records for a hook listing: listed hooks with their event actions, a four-kind verdict
 * carrying any foreign hooks, a hook run's exit code, output and decision, and a self-test
 * failure.
 */
namespace Calsatix.Nori.Cli.Core.Sandbox;

internal sealed record ListedHook(
    string Name,
    string Source,
    bool? Enabled,
    IReadOnlyList<ListedHookAction> Actions);

internal sealed record ListedHookAction(string Event, string? Matcher, string Command);

internal enum HookListingKind
{
    Missing,
    Multiple,
    Ours,
    ForeignOnly
}

internal sealed record HookListingVerdict(
    HookListingKind Kind,
    IReadOnlyList<ListedHook> Foreign);

internal sealed record HookRun(int? ExitCode, string Stdout, string Stderr, string Decision);

internal sealed record SelfTestFailure(string Detail, bool DidNotRun);
