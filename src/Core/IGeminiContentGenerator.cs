/*
 * Produces a Google GenAI content response from a model name, contents and a config.
 */
using Google.GenAI.Types;

namespace Calsatix.Nori.Cli.Core;

public interface IGeminiContentGenerator
{
    System.Threading.Tasks.Task<GenerateContentResponse> GenerateAsync(string model, List<Content> contents, GenerateContentConfig config, CancellationToken ct);
}
