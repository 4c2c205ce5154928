using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsatix.Nori.Cli.Core.Preflight;

/// <summary>One provider-neutral capability check in a configured model's preflight.</summary>
public sealed record ProviderPreflightStep(
    string Name,
    ProviderPreflightStatus Status,
    string? Detail = null,
    string? Remedy = null)
{
    /// <summary>A step that validated successfully.</summary>
    public static ProviderPreflightStep Ok(string name, string? detail = null)
        => new(name, ProviderPreflightStatus.Ok, detail);

    /// <summary>A definite, actionable capability mismatch.</summary>
    public static ProviderPreflightStep Failed(string name, string detail, string remedy)
        => new(name, ProviderPreflightStatus.Failed, detail, remedy);

    /// <summary>An ambiguous signal that must not block an otherwise valid configuration.</summary>
    public static ProviderPreflightStep Unknown(string name, string detail)
        => new(name, ProviderPreflightStatus.Unknown, detail);
}

/// <summary>The complete outcome of one configured model's generic capability preflight.</summary>
public sealed class ProviderPreflightResult
{
    public ProviderPreflightResult(
        string provider,
        string? modelId,
        string? transport,
        IReadOnlyList<ProviderPreflightStep> steps)
    {
        Provider = provider;
        ModelId = modelId;
        Transport = transport;
        // The list is kept as given, not copied. Status, Ok and FirstFailure rescan it on every
        // read.
        Steps = steps;
    }

    public string Provider { get; }
    public string? ModelId { get; }
    public string? Transport { get; }
    public IReadOnlyList<ProviderPreflightStep> Steps { get; }

    // Any definite failure wins; otherwise any ambiguous step makes the result unknown.
    public ProviderPreflightStatus Status =>
        Steps.Any(s => s.Status == ProviderPreflightStatus.Failed)
            ? ProviderPreflightStatus.Failed
            : Steps.Any(s => s.Status == ProviderPreflightStatus.Unknown)
                ? ProviderPreflightStatus.Unknown
                : ProviderPreflightStatus.Ok;

    /// <summary>
    /// Ok is true for Unknown as well as Ok, so ambiguous steps never block an otherwise valid
    /// configuration. Only a Failed step makes it false.
    /// </summary>
    public bool Ok => Status != ProviderPreflightStatus.Failed;

    /// <summary>
    /// This is the earliest Failed step in list order. It is null when no step failed, including
    /// results that are only Unknown, so Message and Remedy are null too.
    /// </summary>
    public ProviderPreflightStep? FirstFailure =>
        Steps.FirstOrDefault(s => s.Status == ProviderPreflightStatus.Failed);

    public string? Message => FirstFailure?.Detail;
    public string? Remedy => FirstFailure?.Remedy;

    /// <summary>
    /// A one-line description of the preflight outcome for the configured model.
    /// </summary>
    public string Describe()
    {
        // A blank or whitespace ModelId leaves the provider alone, e.g. "p". Otherwise the label
        // is "p/m".
        string label = string.IsNullOrWhiteSpace(ModelId) ? Provider : Provider + "/" + ModelId;
        return Status switch
        {
            ProviderPreflightStatus.Failed =>
                $"AI provider preflight failed for {label}: {Message} Remedy: {Remedy}",
            ProviderPreflightStatus.Unknown =>
                $"AI provider preflight could not confirm every check for {label}: " +
                 string.Join("; ", Steps.Where(s => s.Status == ProviderPreflightStatus.Unknown)
                     .Select(s => $"{s.Name} — {s.Detail}")),
            _ => $"AI provider preflight passed for {label}.",
        };
    }

    /// <summary>
    /// The member names here become the envelope's field names. Statuses appear as enum names, such
    /// as "Failed".
    /// </summary>
    public object ToEnvelope() => new
    {
        ok = Ok,
        status = Status.ToString(),
        provider = Provider,
        model = ModelId,
        transport = Transport,
        message = Message,
        remedy = Remedy,
        steps = Steps.Select(s => new
        {
            step = s.Name,
            outcome = s.Status.ToString(),
            detail = s.Detail,
            remedy = s.Remedy,
        }).ToList(),
    };
}

/// <summary>A configured model failed a provider-neutral capability contract before use.</summary>
public sealed class ProviderPreflightException : Exception
{
    /// <summary>
    /// The message is built once from Describe here. Later reads of Result recompute Status from
    /// Steps.
    /// </summary>
    public ProviderPreflightException(ProviderPreflightResult result) : base(result.Describe()) =>
        Result = result;

    public ProviderPreflightResult Result { get; }
}
