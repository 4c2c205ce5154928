namespace Calsatix.Nori.Cli.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Withdraws a control's on-disk findings from trust, without touching the
/// integrity hash or schema version the file ships with.
///
/// What is in question is whether the file still describes what the
/// *manifest* recorded about it, and that is a judgement made at load time
/// rather than something carried by the file itself.
/// </summary>
public sealed record ManifestIntegrityHold(HoldReason Reason, IReadOnlyList<ManifestDiscrepancyKind> Kinds)
{
	/// <summary>
	/// Uses HoldReason.NonTerminalRun with an empty Kinds list rather than null, so callers can
	/// enumerate Kinds without a null check.
	/// </summary>
	public static ManifestIntegrityHold NonTerminal()
		=> new(HoldReason.NonTerminalRun, Array.Empty<ManifestDiscrepancyKind>());
}
