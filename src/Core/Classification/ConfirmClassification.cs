/*
 * Holds the outcome of confirming a classification: a code, a message and an optional record.
 */
using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core.Classification;

public sealed record ConfirmClassificationResult(
    ConfirmClassificationCode Code,
    string Message,
    ClassificationRecord? Record = null)
{
    public bool Succeeded => Code == ConfirmClassificationCode.Success;
}
