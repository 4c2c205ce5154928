/*
 * Adds a usage record to one entry and to the run-wide totals of a run state, for controls,
 * documents or wiki topics. ApplyControlUsage also counts turns and both provider-reported flags,
 * and it holds a lock on the run state while doing so. The three probe methods skip records with
 * nothing to add. They then pick a target: the first requested key present in the state, otherwise
 * the state's first key, otherwise nothing. The document and topic variants ignore turns and the
 * turns-reported flag.
 */
using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core.Usage;

/// <summary>
/// 使用量の実行状態への帰属。
/// 各オーケストレーターが制御・文書・話題ごとに実行した際の計上を一か所に集約する。
/// </summary>
internal static class UsageAttribution
{
    /// <summary>制御ごとのターンレスポンスを帰属する。</summary>
    internal static void ApplyControlUsage(AnalysisRunState runState, string cid, AgentUsage usage)
    {
        lock (runState)
        {
            // The indexer needs cid to be a key of Controls, and AttributeProbeUsage only passes
            // keys it has found there.
            var state = runState.Controls[cid];
            AddCounters(state, usage);
            state.NumTurns += usage.NumTurns;
            AddCounters(runState, usage);
            runState.TotalNumTurns += usage.NumTurns;
            runState.CostReportedByProvider |= usage.CostReported;
            runState.TurnsReportedByProvider |= usage.TurnsReported;
        }
    }

    /// <summary>
    /// エージェントが帰属対象を解決できなかったレスポンスの使用量は、
    /// 要求した制御 ID のうち最初に存在するものへ付与する。
    /// 該当がなければ先頭の既知制御へ付与する。
    /// </summary>
    internal static void AttributeProbeUsage(AnalysisRunState runState, IEnumerable<string> requestedCids, AgentUsage probe)
    {
        if (probe.PromptTokens == 0 && probe.CompletionTokens == 0
            && probe.CacheReadTokens == 0 && probe.CacheCreationTokens == 0
            && probe.NumTurns == 0 && probe.CostUsd == 0
            && probe.EstimatedPromptTokens == 0 && probe.EstimatedCompletionTokens == 0
            && !probe.CostReported && !probe.TurnsReported)
        {
            return;
        }
        // With requested ["c9", "c2"] and only c2 in Controls, the usage goes to c2. If neither is
        // present, it goes to whichever key Controls enumerates first.
        var cid = requestedCids.FirstOrDefault(id => runState.Controls.ContainsKey(id))
                  ?? runState.Controls.Keys.FirstOrDefault();
        // This is null only when Controls is empty, and in that case the usage is dropped.
        if (cid is null)
        {
            return;
        }

        ApplyControlUsage(runState, cid, probe);
    }

    /// <summary>
    /// エージェントが帰属対象を解決できなかった文書レスポンスの使用量は、
    /// 要求した文書キーのうち最初に存在するものへ付与する。
    /// ターン数は計上しない。
    /// </summary>
    internal static void AttributeDocProbeUsage(DocIndexRunState runState, IEnumerable<string> requestedDocKeys, AgentUsage probe)
    {
        // Unlike the control check, turns are not tested here, so a probe carrying only NumTurns
        // or TurnsReported is dropped.
        if (probe.PromptTokens == 0 && probe.CompletionTokens == 0
            && probe.CacheReadTokens == 0 && probe.CacheCreationTokens == 0
            && probe.CostUsd == 0 && !probe.CostReported
            && probe.EstimatedPromptTokens == 0 && probe.EstimatedCompletionTokens == 0)
        {
            return;
        }
        var key = requestedDocKeys.FirstOrDefault(id => runState.Documents.ContainsKey(id))
                  ?? runState.Documents.Keys.FirstOrDefault();
        // TryGetValue also fetches the entry, and key is null only when Documents is empty.
        if (key is null || !runState.Documents.TryGetValue(key, out var state))
        {
            return;
        }

        AddCounters(state, probe);
        AddCounters(runState, probe);
        runState.CostReportedByProvider |= probe.CostReported;
    }

    /// <summary>
    /// エージェントが帰属対象を解決できなかった話題レスポンスの使用量は、
    /// 要求した話題のうち最初に存在するものへ付与する。
    /// ターン数は計上しない。
    /// </summary>
    internal static void AttributeWikiProbeUsage(WikiRunState runState, IEnumerable<string> requestedTopics, AgentUsage probe)
    {
        if (probe.PromptTokens == 0 && probe.CompletionTokens == 0
            && probe.CacheReadTokens == 0 && probe.CacheCreationTokens == 0
            && probe.CostUsd == 0 && !probe.CostReported
            && probe.EstimatedPromptTokens == 0 && probe.EstimatedCompletionTokens == 0)
        {
            return;
        }
        var topic = requestedTopics.FirstOrDefault(id => runState.Topics.ContainsKey(id))
                    ?? runState.Topics.Keys.FirstOrDefault();
        // Same fallback as for documents: the first requested topic present in Topics, else the
        // first key, else the usage is dropped.
        if (topic is null || !runState.Topics.TryGetValue(topic, out var state))
        {
            return;
        }

        AddCounters(state, probe);
        AddCounters(runState, probe);
        runState.CostReportedByProvider |= probe.CostReported;
    }

    /// <summary>
    /// Covers tokens, cache, cost and estimates but not turns, which only ApplyControlUsage adds,
    /// to its entry and to TotalNumTurns.
    /// </summary>
    private static void AddCounters(IUsageCounters target, AgentUsage u)
    {
        target.PromptTokens += u.PromptTokens;
        target.CompletionTokens += u.CompletionTokens;
        target.CacheReadTokens += u.CacheReadTokens;
        target.CacheCreationTokens += u.CacheCreationTokens;
        target.CostUsd += u.CostUsd;
        target.EstimatedPromptTokens += u.EstimatedPromptTokens;
        target.EstimatedCompletionTokens += u.EstimatedCompletionTokens;
    }
}
