/*
 * Builds a domain wiki article in one model call. The instruction markdown loses its frontmatter
 * and is combined with the topic, the project path and a data-directory guard into one prompt,
 * which is sent with the view_file tool. The raw reply is not post-processed, so it fills both
 * Markdown and RawResponse of the returned WikiBuildResult, alongside token and cost usage.
 */
using Calsatix.Nori.Cli.Models;
using Microsoft.Extensions.AI;

namespace Calsatix.Nori.Cli.Core.Agents;

/// <summary>
/// The estimate fields default to zero and CostReportedByProvider to false when a caller omits
/// them.
/// </summary>
public record WikiBuildResult(string Markdown, string Prompt, string RawResponse, 
    long PromptTokens, long CompletionTokens, long CacheReadTokens, long CacheCreationTokens, 
    double CostUsd, 
    long EstimatedPromptTokens = 0, long EstimatedCompletionTokens = 0, 
    bool CostReportedByProvider = false);

public class WikiBuilderAgent : PhaseAgentBase
{
    public WikiBuilderAgent(IChatClient chatClient) : base(chatClient) { }

    /// <summary>
    /// Builds a wiki article according to the provided configuration instructions, using tools if available.
    /// </summary>
    public async Task<WikiBuildResult> BuildWikiAsync(
        string topicName, 
        string instructionMarkdown, 
        string projectPath,
        string dataDirectory,
        int timeoutSeconds,
        bool compressPrompt,
        CancellationToken ct)
    {
        // Strip YAML frontmatter if present to prevent duplication or injection
        var coreInstructions = StripFrontmatter(instructionMarkdown);
        var promptGuard = DataDirectoryGuard.BuildPromptGuard(projectPath, dataDirectory, inspectionTask: false);

        var prompt = $"You are a Domain Wiki Builder Agent.\r\n"
            + $"Your topic is: {topicName}\r\n\r\n"
            + $"{coreInstructions}\r\n\r\n"
            + "Target Scope:\r\n"
            + $"Project Directory: {projectPath}\r\n\r\n"
            + "Note: Use your filesystem tools to explore the project directory, read manifests (like package.json, .csproj), and search the source code for relevant cryptography details.\r\n"
            + $"{promptGuard}\r\n\r\n"
            + "CRITICAL INSTRUCTION:\r\n"
            + $"Output ONLY the final structured markdown document starting with `# {topicName}`.\r\n"
            + "DO NOT include any conversational text (e.g. 'Here is the wiki', 'Agents are still running').\r\n"
            + "DO NOT wrap the output in ```markdown blocks, output the raw text directly.";

        // view_file is the only tool offered, matching the prompt's request to read manifests and
        // source under the project directory.
        var tools = new System.Collections.Generic.List<string> { "view_file" };
        var (raw, _, usage) = await GetChatResponseAsync(prompt, tools, ct, timeoutSeconds: timeoutSeconds, compressPrompt: compressPrompt);

        return new WikiBuildResult(raw, prompt, raw, 
            usage.PromptTokens, usage.CompletionTokens, usage.CacheReadTokens, usage.CacheCreationTokens, usage.CostUsd,
            EstimatedPromptTokens: usage.EstimatedPromptTokens,
            EstimatedCompletionTokens: usage.EstimatedCompletionTokens,
            CostReportedByProvider: usage.CostReported);
    }

    /// <summary>
    /// Example: ---\ntitle: x\n---\nBody finds the closing fence at index 12, slices from index 16
    /// and trims to Body. The search starts at 3 so the opening fence cannot match itself, and text
    /// with no closing fence is returned unchanged.
    /// </summary>
    private static string StripFrontmatter(string markdown)
    {
        if (markdown.StartsWith("---"))
        {
            var idx = markdown.IndexOf("\n---", 3);
            if (idx != -1)
            {
                return markdown[(idx + 4)..].TrimStart();
            }
        }
        return markdown;
    }
}
