namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// A single disagreement between the control manifest -- the source of truth -- and the
/// per-control JSON files living next to it.
/// </summary>
/// <param name="ControlId">Id as it appears in the manifest's ordered list.</param>
/// <param name="Kind">What is wrong.</param>
/// <param name="Detail">Human-readable explanation.</param>
public sealed record ManifestDiscrepancy(
   string ControlId,
   ManifestDiscrepancyKind Kind,
   string Detail);
