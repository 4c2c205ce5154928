/*
 * Creates a Microsoft.Extensions.AI chat client from a model configuration and a working
 * directory.
 */
using Microsoft.Extensions.AI;

namespace Calsatix.Nori.Cli.Core;

public interface IChatClientFactory
{
    IChatClient CreateClient(ModelConfig model, string workingDirectory);
}
