/*
 * Runs the command-line tool. The hook command is dispatched first; otherwise a `-` scope payload
 * is swapped for stdin text and the raw arguments are pre-scanned for log settings and a
 * model-only scope. Next `config.json` in the working directory is required, except for model-only
 * scopes. A generic host is then built with layered configuration, Serilog and the services that
 * commands resolve. That host is handed to the execute command before the arguments are parsed and
 * invoked.
 */
using Calsatix.Nori.Cli.Commands;
using Calsatix.Nori.Cli.Core;
using Calsatix.Nori.Cli.Core.Logging;
using Calsatix.Nori.Cli.Generated;
using System.CommandLine;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Formatting.Display;

namespace Calsatix.Nori.Cli;

internal static class Program
{
    /// <summary>
    /// Template for the optional run log file; unlike the console template it adds the date,
    /// milliseconds and time-zone offset.
    /// </summary>
    private const string FileOutputTemplate =
        "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} {Level:u3}] [Thread {ThreadId}] {Message:lj} {Properties}{NewLine}{Exception}";

    // Model-only preflight scopes (provider/model reachability probes) have no
    // run to log. Anything else (e.g. explicit segment scopes) must have a valid config.json or fail.
    internal static bool IsModelOnlyScope(string[] args)
    {
        // Checks every `--scope-json` value and stops before the last argument, so a trailing flag
        // with no value is skipped. The match is a substring test for either quoted name, so the
        // value must already be JSON text rather than the stdin dash.
        for (var a = 0; a + 1 < args.Length; a++)
        {
            if (args[a] != "--scope-json") continue;
            var scope = args[a + 1];
            if (scope.Contains("\"TestConnection\"") || scope.Contains("\"ProviderPreflight\""))
            {
                return true;
            }
        }

        return false;
    }

    // `--scope-json -` reads the scope payload from stdin, so the raw payload never
    // appears on the command line, where it would be visible via process-list and shell history.
    internal static string[] WithScopeFromStdin(string[] args, System.IO.TextReader stdin)
    {
        // Only the first `--scope-json` counts; args come back unchanged unless it is followed by
        // exactly a single dash.
        var i = Array.IndexOf(args, "--scope-json");
        if (i < 0 || i + 1 >= args.Length || args[i + 1] != "-")
            return args;
        // The clone leaves the caller's array untouched; `ReadToEnd` blocks until stdin closes.
        var patched = (string[])args.Clone();
        patched[i + 1] = stdin.ReadToEnd();
        return patched;
    }

    private static async Task<int> Main(string[] args)
    {
        // Checked before anything else, so the hook runs on raw stdin and stdout with no config
        // check, host or logging.
        if (args.Length > 0 && args[0] == Calsatix.Nori.Cli.Core.Cli.AntigravityReadOnlyHook.HookCommandName)
        {
            return Calsatix.Nori.Cli.Core.Cli.AntigravityReadOnlyHook.RunHookProcess(
                args,
                Console.OpenStandardInput(),
                Console.OpenStandardOutput());
        }

        // Must precede `IsModelOnlyScope` and the host build, which both need the real payload in
        // place of the dash.
        args = WithScopeFromStdin(args, Console.In);

        bool useJson = false;
        bool isModelOnlyScope = IsModelOnlyScope(args);
        string? explicitLogFile = null;
        
        // Read from raw args because logging is configured during the host build, before the
        // parser runs; any json value switches to JSON and the last `--log-file` wins.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--output-format" && i + 1 < args.Length)
            {
                if (args[i+1] == "json") useJson = true;
            }

            if (args[i] == "--log-file" && i + 1 < args.Length)
            {
                explicitLogFile = args[i + 1];
            }
        }

        // Resolved against the working directory, while the appsettings files are resolved against
        // the executable's directory; if the file is missing, the run exits with code 1.
        var configPath = Path.Combine(Environment.CurrentDirectory, "config.json");
        if (!isModelOnlyScope && !File.Exists(configPath))
        {
            Console.WriteLine($"Error: Required configuration file 'config.json' not found at {Environment.CurrentDirectory}");
            return 1;
        }

        DeferredRunLogSink? runLogSink = null;
        if (!string.IsNullOrEmpty(explicitLogFile))
        {
            // Created before the host so one instance serves as both Serilog sink and singleton
            // service; it is closed when the process exits.
            runLogSink = new DeferredRunLogSink(
                explicitLogFile,
                new MessageTemplateTextFormatter(FileOutputTemplate));
            AppDomain.CurrentDomain.ProcessExit += (_, _) => runLogSink.Close();
        }

        var host = Host.CreateDefaultBuilder(args)
            .ConfigureAppConfiguration((hostContext, config) =>
            {
                config.SetBasePath(AppContext.BaseDirectory);
                // Later sources override earlier ones: appsettings, local appsettings,
                // `config.json`, then environment variables.
                config.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
                config.AddJsonFile("appsettings.local.json", optional: true, reloadOnChange: true);
                if (!isModelOnlyScope)
                {
                    config.AddJsonFile(configPath, optional: false, reloadOnChange: false);
                }
                config.AddEnvironmentVariables();
            })
            .UseSerilog((context, services, configuration) =>
            {
                // Configured settings load first, then the console sink picked by the pre-scan,
                // then the run log sink if a file was given.
                configuration.ReadFrom.Configuration(context.Configuration)
                             .ReadFrom.Services(services)
                             .Enrich.FromLogContext()
                             .Enrich.WithThreadId();

                if (useJson)
                {
                    configuration.WriteTo.Console(new Serilog.Formatting.Json.JsonFormatter());
                }
                else
                {
                    configuration.WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] [Thread {ThreadId}] {Message:lj} {Properties}{NewLine}{Exception}");
                }

                if (runLogSink != null)
                {
                    configuration.WriteTo.Sink(runLogSink);
                }
            })
            .ConfigureServices((hostContext, services) =>
            {
                if (runLogSink != null)
                {
                    services.AddSingleton(runLogSink);
                }

                var executorConfig = new ExecutorConfig();
                hostContext.Configuration.Bind(executorConfig);
                services.AddSingleton(executorConfig);

                services.AddHttpClient("CloudApi", client =>
                {
                    ConfigureHttpClient(client, hostContext.Configuration, executorConfig);
                });
                services.AddTransient<INoriApiClient>(sp =>
                {
                    var httpClientFactory = sp.GetRequiredService<IHttpClientFactory>();
                    var client = httpClientFactory.CreateClient("CloudApi");
                    return new NoriApiClient(string.Empty, client);
                });
                services.AddSingleton<IChatClientFactory, ChatClientFactory>();
                services.AddHttpClient("ApiLlmProvider", client =>
                {
                    ConfigureHttpClient(client, hostContext.Configuration, executorConfig);
                });
                services.AddTransient<Orchestrator>();
                services.AddTransient<WikiOrchestrator>();
                services.AddTransient<DocIndexOrchestrator>();
                services.AddTransient<SummaryOrchestrator>();
                services.AddTransient<RegulatoryReportOrchestrator>();
                services.AddTransient<ClassificationOrchestrator>();
                services.AddSingleton<ILocalFileWriter, LocalFileWriter>();
                services.AddSingleton<IDocumentTextExtractor, DocumentTextExtractor>();
            })
            .Build();

        var rootCommand = new RootCommand("calsatix nori CLI");

        // Registered so the parser accepts them on any subcommand; their values were already taken
        // by the raw scan.
        var outputFormatOption = new Option<string>("--output-format")
        {
            Description = "The output format of logs (text or json)",
            Recursive = true
        };
        outputFormatOption.DefaultValueFactory = _ => "text";
        rootCommand.Add(outputFormatOption);

        var logFileOption = new Option<string?>("--log-file")
        {
            Description = "The log file to write to natively",
            Recursive = true
        };
        rootCommand.Add(logFileOption);
        rootCommand.Add(new ExecuteCommand(host));

        // Parses the patched args, so a stdin scope reaches the command as JSON; the invocation
        // result is the exit code.
        var result = rootCommand.Parse(args);
        
        return await result.InvokeAsync();
    }

    private static void ConfigureHttpClient(HttpClient client, Microsoft.Extensions.Configuration.IConfiguration configuration, ExecutorConfig executorConfig)
    {
        if (!string.IsNullOrEmpty(executorConfig.CloudApi.BaseUrl))
        {
            client.BaseAddress = new Uri(executorConfig.CloudApi.BaseUrl);
        }

        // An ApiKey from config comes first, then the `CALSATIX_API_KEY` key, sent as `x-api-key`.
        // Only if both are empty is `CALSATIX_ACCESS_TOKEN` sent as a Bearer token.
        var apiKey = executorConfig.CloudApi.ApiKey;
        if (string.IsNullOrEmpty(apiKey))
        {
            apiKey = configuration["CALSATIX_API_KEY"];
        }

        if (!string.IsNullOrEmpty(apiKey))
        {
            client.DefaultRequestHeaders.Add("x-api-key", apiKey);
        }
        else
        {
            var accessToken = configuration["CALSATIX_ACCESS_TOKEN"];
            if (!string.IsNullOrEmpty(accessToken))
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            }
        }

        // Same config-then-key fallback, added whichever credential was used.
        var tenantId = executorConfig.CloudApi.TenantId;
        if (string.IsNullOrEmpty(tenantId))
        {
            tenantId = configuration["CALSATIX_TENANT_ID"];
        }

        if (!string.IsNullOrEmpty(tenantId))
        {
            client.DefaultRequestHeaders.Add("AUTH_TENANT_ID", tenantId);
        }
    }
}
