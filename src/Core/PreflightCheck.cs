namespace Calsatix.Nori.Cli.Core;

/// <summary>One check on the analysed tree, worded for a reader of the report.</summary>
public sealed record PreflightCheck(string Name, PreflightOutcome Outcome, string Detail);
