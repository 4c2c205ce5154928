/*
 * Preflight status of a provider: Ok, Failed or Unknown, with Ok as the default.
 */
namespace Calsatix.Nori.Cli.Core.Preflight;

public enum ProviderPreflightStatus
{
    Ok,
    Failed,
    Unknown,
}
