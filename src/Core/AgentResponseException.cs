using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// An agent answered, but its reply could not be used. Carries the usage the call cost so the
/// caller can still charge it.
/// </summary>
public class AgentResponseException(string message, AgentUsage usage) : Exception(message)
{
    /// <summary>
    /// Read-only and fixed when the exception is created.
    /// </summary>
    public AgentUsage Usage { get; } = usage;
}
