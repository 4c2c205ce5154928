/*
 * Flattens the findings of every earlier sub-agent into one camelCase JSON array and substitutes
 * it for the {{$findings}} placeholder in the definition's prompt template. The result is
 * optionally compressed and handed to the inherited scan/evaluate execution.
 */
using System.Text.Json;
using Calsatix.Nori.Cli.Generated;
using Calsatix.Nori.Cli.Models;
using Microsoft.Extensions.AI;

namespace Calsatix.Nori.Cli.Core.Agents;

public class SummarizeAgent : PhaseAgentBase
{
    public SummarizeAgent(IChatClient chatClient) : base(chatClient) { }

    /// <summary>
    /// Executes the summarize agent with all accumulated findings injected into its prompt template.
    /// </summary>
    public Task<SubAgentFinding> SummarizeAsync(
        AgentDefinitionDto definition,
        List<SubAgentFinding> allFindings,
        string projectPath,
        bool compressPrompt,
        CancellationToken ct)
    {
        // Sub-agents whose Findings list is null are skipped rather than failing inside
        // SelectMany.
        var allFindingItems = allFindings.Where(f => f.Findings is not null).SelectMany(f => f.Findings).ToList();
        
        // With no items the placeholder still receives a valid empty JSON array.
        var findingsJson = allFindingItems.Any()
            ? JsonSerializer.Serialize(allFindingItems, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase })
            : "[]";
            
        // Build the full prompt from the agent definition's template
        var prompt = (definition.PromptTemplate ?? string.Empty)
            .Replace("{{$findings}}", findingsJson);
        
        if (compressPrompt)
            prompt = WikiCompressor.Compress(prompt);

        return ExecuteScanOrEvaluateAsync(definition, prompt, ct);
    }
}
