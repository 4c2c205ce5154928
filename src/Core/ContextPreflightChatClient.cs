using System.Text;
using Calsatix.Nori.Cli.Utils;
using Microsoft.Extensions.AI;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// A delegating <see cref="IChatClient"/> that fails loud when a prompt would not fit the
/// configured model window, instead of letting the endpoint silently front-truncate it.
///
/// <para>The prompt size is estimated locally, so the check stays vendor-agnostic and never
/// relies on a reported <c>PromptTokens</c> value for correctness.</para>
/// </summary>
public sealed class ContextPreflightChatClient : DelegatingChatClient
{
    /// <summary>Floor reserve held back for the model's OUTPUT, in estimated tokens.</summary>
    internal const int MinReserveTokens = 2048;

    /// <summary>
    /// Output reserve as a fraction of the window. The larger of this share and
    /// <see cref="MinReserveTokens"/> is held back; a prompt that leaves less than that fails loud.
    /// </summary>
    internal const double ReserveFraction = 0.15;

    /// <summary>
    /// Zero or negative turns the preflight off entirely; the messages are still snapshotted.
    /// </summary>
    private readonly int _windowTokens;

    public ContextPreflightChatClient(IChatClient innerClient, int windowTokens)
        : base(innerClient)
    {
        _windowTokens = windowTokens;
    }

    public override Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Enumerate the caller's sequence only once, so a lazy or one-shot source is not read
        // twice.
        var materialized = Materialize(messages);
        Preflight(materialized, options);
        return base.GetResponseAsync(materialized, options, cancellationToken);
    }

    public override IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Eager: the guard fires at call time, even if the caller never enumerates the stream.
        var materialized = Materialize(messages);
        Preflight(materialized, options);
        return base.GetStreamingResponseAsync(materialized, options, cancellationToken);
    }

    // Snapshot before preflight so the estimate and the forwarded request see the same messages.
    // Materialized regardless of window (window ≤ 0 disables the verdict, not the snapshot).
    private static IReadOnlyList<ChatMessage> Materialize(IEnumerable<ChatMessage> messages) =>
        messages as IReadOnlyList<ChatMessage> ?? messages.ToList();

    internal void Preflight(IReadOnlyList<ChatMessage> messages, ChatOptions? options)
    {
        if (_windowTokens <= 0) return;
        var estimated = EstimatePromptTokens(messages, options);
        // The reserve is the larger of the floor and 15% of the window. For a 32768 window the
        // reserve is 4915; for 8192 it is 2048, because 1228 is below the floor.
        var reserve = Math.Max(MinReserveTokens, (int)(_windowTokens * ReserveFraction));
        if (estimated + reserve > _windowTokens)
            throw new ContextWindowExceededException(estimated, reserve, _windowTokens);
    }

    /// <summary>Whole-request estimate: message contents plus tool names, descriptions and schemas.</summary>
    internal static int EstimatePromptTokens(IReadOnlyList<ChatMessage> messages, ChatOptions? options)
    {
        var sb = new StringBuilder();
        foreach (var m in messages)
        {
            foreach (var c in m.Contents)
                AppendContent(sb, c);
            // Messages are separated by a newline so the texts of adjacent messages are not joined
            // into one run.
            sb.Append('\n');
        }
        if (options?.Tools is { Count: > 0 } tools)
            foreach (var t in tools)
            {
                sb.Append(t.Name).Append(' ').Append(t.Description).Append(' ');
                // Only AIFunction tools add a schema; any other tool counts by its name and
                // description alone.
                if (t is AIFunction f)
                    sb.Append(f.JsonSchema.GetRawText());
                sb.Append('\n');
            }

        // The check relies only on this local count of the concatenated text, never on usage
        // reported by the endpoint.
        return TokenEstimator.Count(sb.ToString());
    }

    private static void AppendContent(StringBuilder sb, AIContent content)
    {
        switch (content)
        {
            case TextContent t:
                sb.Append(t.Text);
                break;
            case FunctionCallContent fc:
                sb.Append(fc.Name);
                // Arguments count as their key=value text, so large argument values grow the
                // estimate.
                if (fc.Arguments is { Count: > 0 } args)
                    foreach (var kv in args)
                        sb.Append(kv.Key).Append('=').Append(kv.Value).Append(' ');
                break;
            case FunctionResultContent fr:
                // A null result adds nothing.
                sb.Append(fr.Result?.ToString());
                break;
            default:
                // Any other content type counts by whatever its ToString returns.
                sb.Append(content.ToString());
                break;
        }
    }

}
