using Calsatix.Nori.Cli.Generated;
using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Merges the structured 評価観点 results from the sub-agent chunks into a per-agent list, in the
/// agent's own objective order. Unlike findings — which are deduplicated across chunks and combined
/// with severity ranking — objectives are deliberately not merged: the first result returned for an
/// objective by its own evaluator is taken as it is. The host only overrides the one thing it can
/// verify for itself: a claimed evidence path.
/// </summary>
public static class ObjectiveReconciler
{
    /// <summary>
    /// Marker a consumer (e.g. the orchestrating skill relaying this report) uses to delimit the
    /// objective detail section.
    /// </summary>
    public const string DetailMarker = "<!-- nori:objective-detail -->";

    /// <summary>
    /// Returns one entry per assigned objective id, in first-declaration order, and nothing else. A
    /// result for an objective no agent declares is dropped. So is a result from an agent the
    /// objective was not assigned to. Ids are matched case-insensitively throughout.
    /// </summary>
    public static List<ObjectiveAssessmentDto> Reconcile(
        IEnumerable<AgentDefinitionDto> evalAgents,
        IEnumerable<SubAgentFinding> results,
        string projectRootPath,
        bool scopeGiven = false)
    {
        // Which objectives are actually assigned, deduplicated per objectiveId; the first declaration wins.
        var assigned = evalAgents
            .SelectMany(a => a.Objectives ?? new List<AgentObjectiveDto>())
            .Where(o => !string.IsNullOrWhiteSpace(o.ObjectiveId))
            .Select(o => new AssignedObjective(o.ObjectiveId, o.Name ?? string.Empty, o.Advisory))
            .GroupBy(o => o.ObjectiveId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        // With nothing assigned there is nothing to reconcile. ClassifyBlock treats the resulting
        // empty list as no block.
        if (assigned.Count == 0)
        {
            return new List<ObjectiveAssessmentDto>();
        }

        // Every objective's assignees by id. This is the complete assignment, not the `assigned` list
        // above — which keeps only the first declaration of an id that more than one agent re-declares.
        var assignedTo = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Built from every agent, so an objective that two agents declare accepts a result from
        // either. An objective declared only by agents with no id gets no entry here. Every report
        // of it is then rejected and it is recorded as unverifiable.
        foreach (var agent in evalAgents)
        {
            foreach (var o in agent.Objectives ?? new List<AgentObjectiveDto>())
            {
                if (!string.IsNullOrWhiteSpace(o.ObjectiveId) && !string.IsNullOrWhiteSpace(agent.Id))
                {
                    if (!assignedTo.TryGetValue(o.ObjectiveId, out var agents))
                    {
                        assignedTo[o.ObjectiveId] = agents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    }
                    agents.Add(agent.Id!);
                }
            }
        }

        // When several accepted reports share an id, the first in enumeration order over `results`
        // wins and the rest are discarded, not merged.
        var byId = results
            .SelectMany(r => (r.Objectives ?? new List<ObjectiveAssessmentDto>())
                .Where(o => IsFromItsOwnEvaluator(o.ObjectiveId, r.AgentId, assignedTo)))
            .GroupBy(o => o.ObjectiveId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.First(),
                StringComparer.OrdinalIgnoreCase);

        var merged = new List<ObjectiveAssessmentDto>();
        foreach (var o in assigned)
        {
            // Name and Advisory always come from the declaration, never from the report. Only
            // verdict, rationale, scope and evidence are taken from the evaluator.
            if (byId.TryGetValue(o.ObjectiveId, out var reported))
            {
                merged.Add(new ObjectiveAssessmentDto
                {
                    ObjectiveId = o.ObjectiveId,
                    Name = o.Name,
                    Verdict = reported.Verdict,
                    Rationale = reported.Rationale,
                    SynthesizedByHost = false,
                    Advisory = o.Advisory,
                    Scope = BuildScope(reported.Scope, scopeGiven),
                    Evidence = ValidateClaims(reported.Evidence, projectRootPath),
                });
            }
            else
            {
                // The evaluator did not report this objective at all: it is recorded as unverifiable, never omitted.
                merged.Add(new ObjectiveAssessmentDto
                {
                    ObjectiveId = o.ObjectiveId,
                    Name = o.Name,
                    Verdict = ObjectiveVerdict.Unverifiable,
                    Rationale = "The evaluator did not report a result for this objective.",
                    SynthesizedByHost = true,
                    Advisory = o.Advisory,
                });
            }
        }

        return merged;
    }

    /// <summary>
    /// The evaluator's own scope commitment. A dispute of the recorded scope only counts when a scope
    /// was given.
    /// </summary>
    private static ObjectiveScopeDto? BuildScope(ObjectiveScopeDto? reported, bool scopeGiven)
    {
        // No scope reported means no scope recorded. Nothing is synthesized in its place.
        if (reported is null)
        {
            return null;
        }

        // A new instance, so the evaluator's DTO is not modified. DisputesRecordedScope is
        // recomputed rather than copied, so a dispute without a given scope reads false.
        return new ObjectiveScopeDto
        {
            Duty = reported.Duty,
            RecordedScopeRelation = reported.RecordedScopeRelation,
            Basis = reported.Basis,
            Citation = reported.Citation,
            CitationStated = reported.CitationStated,
            DisputesRecordedScope = scopeGiven && reported.RecordedScopeRelation == RecordedScopeRelation.Disputes,
        };
    }

    /// <summary>
    /// A result counts only when the objective was assigned and the agent that reported it is one of
    /// the agents the objective was assigned to. A report that does not name its agent counts for any
    /// assigned objective.
    /// </summary>
    private static bool IsFromItsOwnEvaluator(
        string? objectiveId, string? reportingAgentId, Dictionary<string, HashSet<string>> assignedTo)
    {
        if (string.IsNullOrWhiteSpace(objectiveId))
        {
            return false;
        }

        if (!assignedTo.TryGetValue(objectiveId, out var assignees))
        {
            return false;
        }

        // A report without an agent id is accepted for any objective that is assigned to someone.
        if (string.IsNullOrWhiteSpace(reportingAgentId))
        {
            return true;
        }

        return assignees.Contains(reportingAgentId);
    }

    /// <summary>
    /// Re-checks each claimed path against the project. Nothing the evaluator asserts is taken on its
    /// own authority.
    /// </summary>
    private static List<EvidenceClaimDto> ValidateClaims(List<EvidenceClaimDto>? claims, string projectRootPath)
    {
        if (claims is null || claims.Count == 0)
        {
            return new List<EvidenceClaimDto>();
        }

        // Claims with no path are dropped. ProviderVerifiedRead is always reset to false: the host
        // only checks that the path exists, not that it was read.
        return claims
            .Where(c => c is not null && !string.IsNullOrWhiteSpace(c.Path))
            .Select(c => new EvidenceClaimDto
            {
                Path = c.Path!.Trim(),
                Status = ClassifyPath(c.Path!.Trim(), projectRootPath),
                ProviderVerifiedRead = false,
            })
            .ToList();
    }

    private static EvidenceClaimStatus ClassifyPath(string path, string projectRootPath)
    {
        // Only the file part of the location is resolved. The second part of the split is ignored
        // here.
        var (file, _) = FindingTaxonomy.SplitLocation(path);
        var present = FindingTaxonomy.PathResolves(file, projectRootPath);
        // A null from PathResolves stays distinct from false. It means the path could not be
        // checked, not that the file is absent.
        return present switch
        {
            true => EvidenceClaimStatus.ClaimedAndPresent,
            false => EvidenceClaimStatus.ClaimedButAbsentAtRevision,
            null => EvidenceClaimStatus.NotValidatable,
        };
    }

    public static bool BlocksPass(IReadOnlyList<ObjectiveAssessmentDto> objectives)
        => ClassifyBlock(objectives) != ObjectiveBlockReason.None;

    /// <summary>
    /// The check order sets precedence: Unverifiable, then cited-but-absent evidence, then all not
    /// applicable. An empty list never blocks.
    /// </summary>
    public static ObjectiveBlockReason ClassifyBlock(IReadOnlyList<ObjectiveAssessmentDto> objectives)
    {
        if (objectives.Count == 0)
        {
            return ObjectiveBlockReason.None;
        }
        if (objectives.Any(o => o.Verdict == ObjectiveVerdict.Unverifiable))
        {
            return ObjectiveBlockReason.Unestablished;
        }
        if (objectives.Any(CitesOnlyEvidenceThatIsNotThere))
        {
            return ObjectiveBlockReason.EvidenceNotPresent;
        }
        // Reached only when no objective is unverifiable. Two NotApplicable objectives block; one
        // NotApplicable and one Satisfied do not.
        if (objectives.All(o => o.Verdict == ObjectiveVerdict.NotApplicable))
        {
            return ObjectiveBlockReason.AllNotApplicable;
        }

        return ObjectiveBlockReason.None;
    }

    /// <summary>
    /// A compliance verdict resting only on evidence absent at the pinned revision is unverified, however
    /// confident its rationale.
    /// </summary>
    private static bool CitesOnlyEvidenceThatIsNotThere(ObjectiveAssessmentDto o)
        => o.Verdict == ObjectiveVerdict.Satisfied
           && o.Evidence.Any(e => e.Status == EvidenceClaimStatus.ClaimedButAbsentAtRevision)
           && !o.Evidence.Any(e => e.Status == EvidenceClaimStatus.ClaimedAndPresent);

    /// <summary>
    /// Independent of ClassifyBlock. A list can both violate and block, so callers check both.
    /// </summary>
    public static bool HasViolation(IReadOnlyList<ObjectiveAssessmentDto> objectives)
        => objectives.Any(o => o.Verdict == ObjectiveVerdict.Violated);

    /// <summary>
    /// The share of objectives the evaluator actually returned a verdict for. Objectives the host
    /// synthesized to fill a gap (the evaluator returned nothing for them) do not count toward it.
    /// With no objectives the rate is 1.
    /// </summary>
    public static double ComplianceRate(IReadOnlyList<ObjectiveAssessmentDto> objectives)
        => objectives.Count == 0
            ? 1.0
            : (double)objectives.Count(o => !o.SynthesizedByHost) / objectives.Count;

    private sealed record AssignedObjective(string ObjectiveId, string Name, bool Advisory);
}
