using Google.GenAI;
using Google.GenAI.Types;
using Calsatix.Nori.Cli.Core;

namespace Calsatix.Nori.Cli.Providers.Gemini;

/// <summary>
/// Thin adapter over the Google.GenAI SDK <see cref="Client"/>: passes a content-generation request
/// through to the SDK's models endpoint.
/// </summary>
public sealed class GeminiSdkContentGenerator(Client client) : IGeminiContentGenerator, IDisposable
{
    public Task<GenerateContentResponse> GenerateAsync(string model,
        List<Content> contents, GenerateContentConfig config, CancellationToken ct)
        => client.Models.GenerateContentAsync(model, contents, config, ct);

    /// <summary>
    /// The adapter owns the client it was given and disposes it only when it implements
    /// IDisposable.
    /// </summary>
    public void Dispose() => (client as IDisposable)?.Dispose();
}
