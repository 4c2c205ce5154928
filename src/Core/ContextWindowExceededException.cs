namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Thrown BEFORE a request leaves the process when the estimated prompt (plus the output reserve)
/// would not fit the configured model window. Failing here beats the endpoint's silent front-truncation,
/// which drops the control instruction + grounding and lets the model fabricate.
/// </summary>
public sealed class ContextWindowExceededException : Exception
{
    /// <summary>
    /// The three figures are exposed so callers can report or react without parsing the message.
    /// </summary>
    public int EstimatedTokens { get; }
    public int ReserveTokens { get; }
    public int WindowTokens { get; }

    public ContextWindowExceededException(int estimatedTokens, int reserveTokens, int windowTokens)
        : base(BuildMessage(estimatedTokens, reserveTokens, windowTokens))
    {
        EstimatedTokens = estimatedTokens;
        ReserveTokens = reserveTokens;
        WindowTokens = windowTokens;
    }

    /// <summary>
    /// This is static because it runs inside the base constructor call, before any field is
    /// assigned.
    /// </summary>
    private static string BuildMessage(int estimatedTokens, int reserveTokens, int windowTokens) =>
        $"Prompt is too large for the configured model context window: ~{estimatedTokens} estimated tokens " +
        $"+ {reserveTokens} reserve > {windowTokens} window. The endpoint would silently truncate it from the " +
        $"front (dropping the control instruction and wiki grounding), so the run is stopped instead. " +
        $"Increase the served context (e.g. OLLAMA_CONTEXT_LENGTH and model.contextWindowTokens), reduce " +
        $"analysis.maxObjectivesPerAgent, or enable analysis.compressWikiContext.";
}
