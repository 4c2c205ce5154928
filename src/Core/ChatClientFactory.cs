using System.ClientModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Calsatix.Nori.Cli.Core.Cli;
using Calsatix.Nori.Cli.Providers.Gemini;
using Google.GenAI;
using Google.GenAI.Types;
using GoogleContent = Google.GenAI.Types.Content;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenAI;
using MeaiContent = Microsoft.Extensions.AI.AIContent;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Creates <see cref="IChatClient"/> instances from <see cref="ModelConfig.ConnectionType"/> (DirectAPI, CLI).
/// Gemini DirectAPI uses an in-process <see cref="GeminiSdkContentGenerator"/> wrapping the official .NET Google Gen AI SDK (AP-233).
/// </summary>
public class ChatClientFactory : IChatClientFactory
{
    private readonly IServiceProvider _serviceProvider;

    public ChatClientFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    // CLI provider adapters (ATM-T-21): selection is by declared capability, not substring/switch
    // dispatch. Adding a provider is one [ICliProviderAdapter] class; see Core/Cli/.
    private static readonly IReadOnlyList<ICliProviderAdapter> CliAdapters =
    [
        new ClaudeCliAdapter(),
        new CodexCliAdapter(null),
        new AntigravityCliAdapter(null),
        new CursorCliAdapter(),
        new CopilotCliAdapter(),
    ];

    /// <summary>
    /// Exactly one adapter must claim the model. None gives NotSupportedException, and two or more
    /// give InvalidOperationException naming the adapter types. Overlapping CanHandle rules
    /// therefore fail when the client is created instead of resolving by list order.
    /// </summary>
    internal static ICliProviderAdapter SelectAdapter(ModelConfig model)
    {
        // Every adapter is evaluated rather than stopping at the first match, so ambiguity is
        // always detected.
        var matches = CliAdapters.Where(a => a.CanHandle(model)).ToList();
        if (matches.Count == 1) return matches[0];
        if (matches.Count == 0)
        {
            throw new NotSupportedException(
                $"No CLI provider adapter handles provider '{model.Provider}' (connectionType '{model.ConnectionType}').");
        }

        throw new InvalidOperationException(
            $"Ambiguous CLI provider adapters for '{model.Provider}': {string.Join(", ", matches.Select(a => a.GetType().Name))}.");
    }

    public IChatClient CreateClient(ModelConfig model, string workingDirectory)
    {
        // All provider comparisons below rely on this lowercasing, so "OpenAI" and "openai" take
        // the same branch.
        var normalizedProvider = model.Provider.ToLowerInvariant();
        var resolvedApiKey = model.GetResolvedApiKey();

        // Azure is checked first and ignores ConnectionType. Endpoint is required because new Uri
        // throws on null or malformed input.
        if (normalizedProvider is "azure-openai" or "azure" or "azureopenai")
        {
            if (string.IsNullOrWhiteSpace(resolvedApiKey))
            {
                throw new NotSupportedException("Azure OpenAI requires an API key.");
            }

            var azureOpenAiOptions = new OpenAIClientOptions
            {
                Endpoint = new Uri(model.Endpoint)
            };

            return new OpenAI.OpenAIClient(
                    new ApiKeyCredential(resolvedApiKey),
                    azureOpenAiOptions)
                .GetChatClient(model.ModelId)
                .AsIChatClient()
                .AsBuilder()
                .UseFunctionInvocation()
                .Build();
        }

        // An "openai" model with connection type CLI skips this branch and only reaches the CLI
        // transport check at the end.
        if (normalizedProvider == "openai" && !IsCli(model.ConnectionType))
        {
            if (string.IsNullOrWhiteSpace(resolvedApiKey))
            {
                throw new NotSupportedException(
                    "OpenAI (Direct API) requires an API key. To use the pre-authorized Codex CLI instead, " +
                    "set the model's connection type to CLI.");
            }

            return new OpenAI.OpenAIClient(resolvedApiKey)
                .GetChatClient(model.ModelId)
                .AsIChatClient()
                .AsBuilder()
                .UseFunctionInvocation()
                .Build();
        }

        // Local servers (Ollama, LM Studio, ...) speak the OpenAI chat-completions wire format,
        // so the official OpenAI client talks to them at a custom endpoint. No API key needed for
        // Ollama (the client still requires a non-empty key credential, so a placeholder is used).
        if (ModelConfig.IsLocalProvider(normalizedProvider))
        {
            if (string.IsNullOrWhiteSpace(model.Endpoint))
            {
                throw new NotSupportedException(
                    $"Provider '{model.Provider}' requires an Endpoint (e.g. http://localhost:11434/v1 for Ollama).");
            }

            var localKey = string.IsNullOrEmpty(resolvedApiKey) ? "no-key" : resolvedApiKey;
            var localOptions = new OpenAIClientOptions { Endpoint = new Uri(model.Endpoint) };
            // Local inference (e.g. CPU-bound llama.cpp) legitimately exceeds the 100s OpenAI SDK
            // default, which surfaces as a transport-level "Connection reset". Honour the
            // configured TimeoutSeconds, with a generous minimum floor for slow local models.
            localOptions.NetworkTimeout = TimeSpan.FromSeconds(Math.Max(model.TimeoutSeconds, 600));
            IChatClient localClient = new OpenAI.OpenAIClient(new ApiKeyCredential(localKey), localOptions)
                .GetChatClient(model.ModelId)
                .AsIChatClient();
            // Preflight oversized chats against the configured window so the 600s local SDK
            // timeout never silently swallows a context overflow (AP-180).
            if (model.ContextWindowTokens > 0)
            {
                // UseFunctionInvocation wraps this client, so every round trip it issues,
                // including those carrying tool results, passes the preflight.
                localClient = new ContextPreflightChatClient(localClient, model.ContextWindowTokens);
            }
            return localClient
                .AsBuilder()
                .UseFunctionInvocation()
                .Build();
        }

        // This throws for every connection type, so an "anthropic" model never reaches the CLI
        // transport branch.
        if (normalizedProvider == "anthropic")
        {
            // The removed raw-HTTP AnthropicClient is not used via this factory; a MEAI-backed
            // anthropic client would slot in here. Fail loudly until one is implemented.
            throw new NotSupportedException("Anthropic API is currently not supported without the legacy HTTP wrapper.");
        }

        // The gemini branch sits ahead of the CLI check, so a Gemini model configured as CLI gets
        // the explanatory error below, not a CLI client.
        if (normalizedProvider == "gemini")
        {
            // AP-229: the Gemini CLI transport (GeminiChatClient driving the residual `gemini` agent CLI) was
            // removed. Antigravity is the only local agent CLI now, so Gemini runs DirectAPI only — the
            // pre-AP-229 gemini branch fell through to the unsupported-provider throw for non-DirectAPI.
            if (!IsDirectApi(model.ConnectionType))
            {
                throw new NotSupportedException(
                    "The Gemini CLI transport has been removed (AP-229). Use the 'antigravity' provider for a local " +
                    "agent CLI, or set this Gemini model's connection type to DirectAPI to call the Gemini API " +
                    "directly.");
            }

            var httpOptions = new HttpOptions
            {
                Timeout = 600_000,
                ApiVersion = "v1beta",
            };
            if (!string.IsNullOrWhiteSpace(model.Endpoint))
            {
                httpOptions.BaseUrl = model.Endpoint;
            }

            var sdkClient = new Google.GenAI.Client(apiKey: resolvedApiKey, httpOptions: httpOptions);
            var generator = new GeminiSdkContentGenerator(sdkClient);
            return new GeminiChatClient(generator, model.ModelId);
        }

        // This is reached only by providers not claimed by any branch above.
        if (model.UsesCliTransport)
        {
            var cliLogger = _serviceProvider.GetRequiredService<ILogger<CliChatClient>>();
            // These dependencies are optional and may be null, while the logger is required and
            // throws if it is not registered.
            var executorConfig = _serviceProvider.GetService<ExecutorConfig>();
            // The cli-executor is now an in-process DLL (ATM-T-04); the factory talks to the writer
            // in-process, so there is no executor-process fallback to inject.
            var localFileWriter = _serviceProvider.GetService<ILocalFileWriter>();
            // ATM-T-21: the CLI transport is one generic client; the provider adapter (resolved by
            // capability) owns subprocess arguments, stream parsing, and failure handling.
            return new CliChatClient(model, workingDirectory, cliLogger, SelectAdapter(model), executorConfig, localFileWriter);
        }

        throw new NotSupportedException("Unsupported LLM Type: " + model.Provider);
    }

    /// <summary>
    /// The comparison is exact and case-insensitive, and a null connection type yields false.
    /// </summary>
    private static bool IsDirectApi(string connectionType) =>
        string.Equals(connectionType, "DirectAPI", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null connection type yields false, so an "openai" model without one is treated as
    /// DirectAPI.
    /// </summary>
    private static bool IsCli(string connectionType) =>
        string.Equals(connectionType, "CLI", StringComparison.OrdinalIgnoreCase);
}
