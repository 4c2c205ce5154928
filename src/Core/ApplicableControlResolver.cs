using System.Collections.Concurrent;
using Calsatix.Nori.Cli.Generated;
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Resolves which controls in a policy apply to the current project, so wiki builds process only applicable controls.
/// </summary>
public static class ApplicableControlResolver
{
    /// <summary>
    /// Returns the set of control ids that are applicable to the project (those whose <see cref="ControlOutDto.Applicability"/> selectors match the
    /// active tags). Controls whose applicability cannot be fetched are treated as applicable when <paramref name="includeOnFetchFailure"/> is true,
    /// and excluded otherwise.
    /// </summary>
    public static async Task<HashSet<string>> ResolveApplicableControlIdsAsync(
        INoriApiClient apiClient,
        Guid policyId,
        IReadOnlyCollection<string> candidateControlIds,
        IReadOnlySet<string> activeTags,
        int maxDegreeOfParallelism,
        ILogger logger,
        CancellationToken ct,
        bool includeOnFetchFailure = true)
    {
        // Used as a concurrent set because the loop body runs on several workers at once. It is
        // case-insensitive, so "ctl-1" and "CTL-1" count once, and the byte value is never read.
        var applicable = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        var distinctControls = candidateControlIds
            .Where(id => !string.IsNullOrEmpty(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Empty or all-blank input returns an empty set without any API calls.
        if (distinctControls.Count == 0) return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A zero or negative degree of parallelism falls back to 5. For example, 0 runs at most 5
        // fetches at a time.
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = maxDegreeOfParallelism > 0 ? maxDegreeOfParallelism : 5,
            CancellationToken = ct
        };
        await Parallel.ForEachAsync(distinctControls, parallelOptions, async (cid, token) =>
        {
            // Each control's failure is contained here, so one bad fetch neither stops the loop
            // nor affects the other controls.
            try
            {
                // A null response passes null applicability through to IsApplicable.
                var full = await apiClient.ControlsAsync(policyId, cid, token);
                if (EvidenceGateCli.IsApplicable(full?.Applicability, activeTags)) applicable.TryAdd(cid, 0);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.ApplicabilityFetchFailed(
                    cid,
                    includeOnFetchFailure ? "treating as applicable (its wiki will be built)" : "excluding from required wikis (best-effort evaluation)",
                    ex.Message);
                // With includeOnFetchFailure true, a control whose fetch failed ends up in the
                // result exactly as if it had matched.
                if (includeOnFetchFailure) applicable.TryAdd(cid, 0);
            }
        });
        // The copy keeps the case-insensitive comparer, so callers get the same lookup semantics.
        return new HashSet<string>(applicable.Keys, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves the wiki topics needed for the controls the project is subject to, using the platform's wiki dependencies for the
    /// applicable controls. Returns an empty list when the policy has no controls or none of them is applicable.
    /// </summary>
    public static async Task<List<string>> ResolveApplicableWikiTopicsAsync(
        INoriApiClient apiClient,
        Guid policyId,
        IReadOnlySet<string> activeTags,
        int maxDegreeOfParallelism,
        ILogger logger,
        CancellationToken ct)
    {
        var details = await apiClient.PoliciesAsync(policyId, ct);
        // Null Controls is treated as empty and blank identifiers are dropped. Duplicates are left
        // for ResolveApplicableControlIdsAsync to collapse.
        var allControlIds = (details.Controls ?? [])
            .Select(c => c.ControlIdentifier)
            .Where(id => !string.IsNullOrEmpty(id))
            .ToList();
        if (allControlIds.Count == 0) return [];

        // A control whose applicability can't be fetched is treated as applicable (its wiki is built) rather than dropped.
        var applicable = await ResolveApplicableControlIdsAsync(apiClient, policyId, allControlIds, activeTags, maxDegreeOfParallelism, logger, ct);
        if (applicable.Count == 0)
        {
            logger.LogExecutorInfo("Scoped wiki build: 0 of {Total} controls applicable to this project — no wikis to build.", allControlIds.Count);
            return [];
        }

        // Expand the applicable controls into the full set of wiki topics they need, using the platform's wiki dependencies.
        var wikis = await apiClient.WikiDependenciesAsync(policyId, applicable, ct);
        // A null dependency list counts as empty. Distinct uses the default ordinal comparison, so
        // topics differing only in case are kept separately.
        var topics = (wikis ?? [])
            .Where(t => !string.IsNullOrEmpty(t))
            .Distinct()
            .ToList();

        // Skipped is total minus applicable. For example, 20 controls with 14 applicable logs 6
        // skipped.
        logger.LogExecutorInfo("Scoped wiki build to {Topics} topics for {Applicable} of {Total} controls ({Skipped} NotApplicable skipped).",
            topics.Count, applicable.Count, allControlIds.Count, allControlIds.Count - applicable.Count);
        return topics;
    }
}
