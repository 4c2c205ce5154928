/*
 * Turns a Microsoft.Extensions.AI chat request into Gemini content and keeps calling the content
 * generator until the model answers in text. System messages become one system instruction, and
 * every other message becomes a single text turn. Each AIFunction tool is declared to the model
 * through GeminiSchemaConverter. When the model asks for function calls, its turn and a user turn
 * of function responses are appended to the same contents list, and the next request resends the
 * whole list. Token counts are summed over every turn into the one response returned.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Calsatix.Nori.Cli.Core;
using Google.GenAI.Types;
using Microsoft.Extensions.AI;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// IChatClient backed by Google Gen AI. Handles the full multi-turn tool loop:
/// sends messages, dispatches function calls through NORI's registered AIFunction
/// tools, appends function responses, and repeats until the model produces a text answer.
/// This class owns the loop so the caller receives a clean, complete response.
/// </summary>
public sealed class GeminiChatClient : IChatClient
{
    /// <summary>
    /// Caps the number of model requests. If all 100 responses still contain function calls,
    /// GetResponseAsync throws instead of returning.
    /// </summary>
    private const int MaxToolIterations = 100;
    private readonly IGeminiContentGenerator _generator;
    private readonly string                  _modelId;

    public GeminiChatClient(IGeminiContentGenerator generator, string modelId)
    {
        _generator = generator;
        _modelId   = modelId;
    }

    public ChatClientMetadata Metadata =>
        new("GeminiNative", new Uri("https://generativelanguage.googleapis.com"), _modelId);

    public async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var contents = new List<Content>();
        Content?       systemContent = null;

        foreach (var msg in messages)
        {
            // Only the message's text reaches Gemini, and a message with no text still becomes a
            // turn with an empty text part.
            var text = msg.Text ?? "";
            if (msg.Role == ChatRole.System)
            {
                // System messages found anywhere in the list are collected in order as parts of
                // one Content, which is sent as the system instruction and not as a turn.
                systemContent ??= new Content { Role = "user", Parts = [] };
                systemContent.Parts!.Add(Part.FromText(text));
            }
            else
            {
                // Any role other than Assistant, including Tool, is sent as "user".
                var geminiRole = msg.Role == ChatRole.Assistant ? "model" : "user";
                contents.Add(new Content
                {
                    Role  = geminiRole,
                    Parts = [Part.FromText(text)]
                });
            }
        }

        var tools   = options?.Tools?.OfType<AIFunction>().ToList() ?? [];
        // Two tools with the same Name make ToDictionary throw before any request is sent.
        var toolMap = tools.ToDictionary(f => f.Name, f => f);

        var config = new GenerateContentConfig();
        if (systemContent != null)
            config.SystemInstruction = systemContent;

        if (tools.Count > 0)
        {
            // All functions are declared inside a single Tool, one declaration per function, with
            // its JSON schema converted to a Gemini Schema.
            config.Tools = [new Tool
            {
                FunctionDeclarations = tools.Select(f => new FunctionDeclaration
                {
                    Name        = f.Name,
                    Description = f.Description,
                    Parameters  = GeminiSchemaConverter.Convert(f.JsonSchema)
                }).ToList()
            }];
        }

        // These totals cover every request in the loop, not just the last one.
        long totalInput = 0, totalOutput = 0, totalCached = 0, totalThoughts = 0;
        int  numTurns   = 0;
        string? finalText = null;

        for (int iteration = 0; iteration < MaxToolIterations; iteration++)
        {
            numTurns++;
            var response = await _generator.GenerateAsync(_modelId, contents, config, cancellationToken);

            var usage = response.UsageMetadata;
            if (usage != null)
            {
                totalInput    += usage.PromptTokenCount        ?? 0;
                totalOutput   += usage.CandidatesTokenCount    ?? 0;
                totalCached   += usage.CachedContentTokenCount ?? 0;
                totalThoughts += usage.ThoughtsTokenCount      ?? 0;
            }

            // Only the first candidate is read. A response with no candidate or no content yields
            // no calls, so the loop ends with empty text.
            var candidate    = response.Candidates?.FirstOrDefault();
            var modelContent = candidate?.Content;
            var functionCalls = modelContent?.Parts?
                .Where(p => p.FunctionCall != null)
                .Select(p => p.FunctionCall!)
                .ToList() ?? [];

            // A turn without calls ends the loop. For example, if turn 1 asks for two tools and
            // turn 2 returns text, numTurns is 2.
            if (functionCalls.Count == 0)
            {
                finalText = CollectText(modelContent);
                break;
            }

            // Append model turn
            if (modelContent != null)
                contents.Add(modelContent);

            // Dispatch tool calls and collect responses
            var responseParts = new List<Part>();

            foreach (var call in functionCalls)
            {
                // A call without a name gets an empty string, which normally matches no tool and
                // produces the "not available" reply.
                var name = call.Name ?? "";
                string responseText;

                if (toolMap.TryGetValue(name, out var toolFn))
                {
                    try
                    {
                        // Gemini's argument dictionary is copied entry by entry into the arguments
                        // the AIFunction reads.
                        var args = new AIFunctionArguments();
                        if (call.Args != null)
                            foreach (var kv in call.Args)
                                args[kv.Key] = kv.Value;

                        var result = await toolFn.InvokeAsync(args, cancellationToken);
                        responseText = result?.ToString() ?? "";
                    }
                    catch (Exception ex)
                    {
                        // A failing tool is reported back to the model as text, so the loop goes
                        // on and lets the model react to the error.
                        responseText = $"Error invoking tool '{name}': {ex.Message}";
                    }
                }
                else
                {
                    responseText = $"Error: tool '{name}' is not available.";
                }

                // Response must be a Struct (JSON object) per API contract
                responseParts.Add(Part.FromFunctionResponse(
                    name,
                    new Dictionary<string, object> { ["result"] = responseText }));
            }

            // All responses for one model turn travel in one user Content, in the same order as
            // the calls.
            contents.Add(new Content { Role = "user", Parts = responseParts });
        }

        // finalText stays null only when the loop ran out of iterations.
        if (finalText is null)
            throw new InvalidOperationException($"Gemini still requested tool calls after {MaxToolIterations} turns and gave no answer.");

        // Thought tokens are counted as output, and cost and cache-creation values are fixed at
        // zero.
        return new ChatResponse(new ChatMessage(ChatRole.Assistant, finalText))
        {
            Usage = new UsageDetails
            {
                InputTokenCount  = totalInput,
                OutputTokenCount = totalOutput + totalThoughts
            },
            AdditionalProperties = new AdditionalPropertiesDictionary
            {
                ["cache_read_input_tokens"]     = totalCached,
                ["cache_creation_input_tokens"] = 0L,
                ["cost_usd"]                    = 0.0,
                ["num_turns"]                   = numTurns
            }
        };
    }

    /// <summary>
    /// Joins the text parts and skips those flagged as thoughts. For example, parts "A", thought
    /// "x", "B" give "AB".
    /// </summary>
    private static string CollectText(Content? content)
    {
        if (content?.Parts == null) return "";
        return string.Concat(
            content.Parts
                .Where(p => p.Text != null && p.Thought != true)
                .Select(p => p.Text!));
    }

    public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Streaming not supported");

    /// <summary>
    /// Always returns null, so no inner service is exposed.
    /// </summary>
    public object? GetService(System.Type serviceType, object? serviceKey = null) => null;

    /// <summary>Releases the underlying content generator.</summary>
    public void Dispose() => (_generator as IDisposable)?.Dispose();
}
