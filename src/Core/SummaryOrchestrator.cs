/*
 * Turns saved control findings into one LLM-written markdown summary per security category.
 * RunAsync checks that a model provider is configured, then loads every JSON file in the data
 * directory's findings folder. It sorts the controls into five categories by substrings of their
 * control IDs and flattens each control's active Failure findings. For each category that has any,
 * it sends a single prompt through one shared chat client and writes the reply to that category's
 * file. ExtractMarkdownFromJsonEnvelope unwraps a reply whose text is a JSON object carrying a
 * string `result` field.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Calsatix.Nori.Cli.Models;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Holds only immutable dependencies, so one instance can run repeatedly; all per-run data lives in
/// RunAsync locals.
/// </summary>
public class SummaryOrchestrator
{
  private readonly ExecutorConfig _config;
  // The injected chat-client factory resolves the wrapper for the model's
  // provider plus its tool-output middleware.
  private readonly IChatClientFactory _chatClientFactory;
  private readonly ILogger<SummaryOrchestrator> _logger;

  /// <summary>
  /// Dependencies are stored as given without null checks; a null config or factory surfaces later,
  /// inside RunAsync.
  /// </summary>
  public SummaryOrchestrator(ExecutorConfig config, IChatClientFactory chatClientFactory, ILogger<SummaryOrchestrator> logger)
  {
    _config = config;
    _chatClientFactory = chatClientFactory;
    _logger = logger;
  }

  /// <summary>
  /// An empty or null targetDir falls back to the data directory's `top10` folder. Existing
  /// category files there are overwritten.
  /// </summary>
  public async Task RunAsync(string runId, string targetDir, CancellationToken ct)
  {
    SummaryOrchestratorLogs.SummaryGenerationStarting(_logger);

    // The provider check runs before any directory is touched, so a misconfigured model creates no
    // output folder.
    if (string.IsNullOrWhiteSpace(_config.Model?.Provider))
      throw new InvalidOperationException("AI Model is not configured. Missing valid Model Provider in configuration.");

    // Remote findings record `repository/blob/<commit>/<file>`; folding that back to
    // the repository-relative path keeps the rendered report openable against the tree.
    var locationNormalizer = FindingLocationNormalizer.ForProject(_config.Project.RootDirectory, _config.Project.DataDirectory);

    var dataDir = _config.Project.DataDirectory;
    var findingsDir = Path.Combine(dataDir, "findings");
    var outputFolder = !string.IsNullOrEmpty(targetDir) ? targetDir : Path.Combine(dataDir, "top10");

    // The output folder is created before the findings check, so it exists even when the run ends
    // early with nothing written.
    Directory.CreateDirectory(outputFolder);

    if (!Directory.Exists(findingsDir))
    {
      SummaryOrchestratorLogs.FindingsFolderMissing(_logger, findingsDir);
      return;
    }

    var allFindingsFiles = new List<ControlFindingsFile>();
    // Only top-level `*.json` files are read; subfolders of the findings folder are not searched.
    var findingFiles = Directory.GetFiles(findingsDir, "*.json");

    foreach (var file in findingFiles)
    {
      try
      {
        // A read or parse failure is logged per file and skipped, so one corrupt file does not
        // stop the others.
        var raw = await File.ReadAllTextAsync(file, ct);
        // Property names match case-insensitively. A file whose JSON is the literal `null` yields
        // null and is dropped below.
        var dto = JsonSerializer.Deserialize<ControlFindingsFile>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (dto != null)
        {
          allFindingsFiles.Add(dto);
        }
      }
      catch (Exception ex)
      {
        SummaryOrchestratorLogs.FindingFileLoadFailed(_logger, ex, file);
      }
    }

    // Reached when the folder has no JSON files or none of them loaded; no chat client is created
    // in that case.
    if (!allFindingsFiles.Any())
    {
      SummaryOrchestratorLogs.NoFindingsToSummarize(_logger);
      return;
    }

    // Define our target categories and their associated control ID filter conditions
    var categories = new[]
    {
            new {
                Key = "crypto",
                Title = "Cryptography & KMS",
                SearchPattern = "Cryp",
                Filename = "top10-crypto.md",
                Description = "This document outlines the critical Cryptography and Key Management vulnerabilities, referencing BSI TR-02102-1."
            },
            new {
                Key = "auth",
                Title = "Auth & MFA",
                SearchPattern = "Auth",
                Filename = "top10-auth.md",
                Description = "This document details the critical Authentication, Authorization, and Multi-Factor Authentication (MFA) lifecycle vulnerabilities."
            },
            new {
                Key = "privacy-auditing",
                Title = "Privacy & Auditing",
                SearchPattern = "Data",
                Filename = "top10-privacy-auditing.md",
                Description = "This document details the critical Privacy, Data Handling, Consent Gating, and Auditing vulnerabilities under BSI TR-03161 and GDPR."
            },
            new {
                Key = "infrastructure",
                Title = "Infrastructure & Resilience",
                SearchPattern = "Resi|Ntwk",
                Filename = "top10-infrastructure.md",
                Description = "This document details the critical Infrastructure, Network Security, Tamper Detection, and Resilience control failures."
              },
            new {
                Key = "general",
                Title = "General & Architecture",
                SearchPattern = "Plat|Source|Arch",
                Filename = "top10-general.md",
                Description = "This document outlines the critical General Architecture, Platform, and Source Code Quality vulnerabilities."
            }
        };

    // We can create our client directly since this is internal AI summarizer analysis.
    // The summarizer runs in the current working directory.
    var summarizerCwd = Environment.CurrentDirectory;
    // A single client is built once and reused for every category request, in the current working
    // directory.
    var chatClient = _chatClientFactory.CreateClient(_config.Model, summarizerCwd);

    // Categories run one after another in the declared order, and each writes only its own
    // Filename.
    foreach (var cat in categories)
    {
      var catFindingsFiles = allFindingsFiles
          .Where(f =>
          {
            // The general bucket takes every control whose ID contains none of the other four
            // categories' substrings, compared case-insensitively. A control matching, say, both
            // "Auth" and "Data" is therefore summarized under both of those categories, but never
            // under general.
            if (cat.Key == "general")
            {
              return !f.ControlId.Contains("Cryp", StringComparison.OrdinalIgnoreCase) &&
                     !f.ControlId.Contains("Auth", StringComparison.OrdinalIgnoreCase) &&
                     !f.ControlId.Contains("Data", StringComparison.OrdinalIgnoreCase) &&
                     !f.ControlId.Contains("Resi", StringComparison.OrdinalIgnoreCase) &&
                     !f.ControlId.Contains("Ntwk", StringComparison.OrdinalIgnoreCase);
            }

            // For "Resi|Ntwk" this gives ["Resi", "Ntwk"], so a control ID containing "ntwk" in
            // any casing lands in infrastructure.
            var patterns = cat.SearchPattern.Split('|');
            return patterns.Any(p => f.ControlId.Contains(p, StringComparison.OrdinalIgnoreCase));
          })
          .ToList();

      var flatFindings = new List<object>();
      foreach (var f in catFindingsFiles)
      {
        // Only controls for which GateStatus returns null contribute findings; any other gate
        // result skips the whole control.
        if (ControlOutcomeResolver.GateStatus(f) is null)
        {
          // Severity must equal "Failure" exactly, since it uses ordinal, case-sensitive
          // comparison, and the finding must pass IsActive. A null Findings list counts as no
          // failures.
          var failures = f.Findings?.Where(finding => finding.Severity == "Failure" && ControlOutcomeResolver.IsActive(finding)).ToList() ?? [];
          if (failures.Count == 0)
            continue;

          foreach (var failure in failures)
          {
            // Each failure becomes its own entry that repeats its control's ID and score. The
            // prompt relies on this when it asks the model to count findings per control. Location
            // is normalized so blob URLs read as repository paths.
            flatFindings.Add(new
            {
              ControlId = f.ControlId,
              Score = f.Score,
              FindingId = failure.Id,
              Title = failure.Title,
              Description = failure.Description,
              Location = locationNormalizer.Normalize(failure.Location),
              Snippet = failure.Snippet
            });
          }
        }
      }

      // A category with no qualifying failures makes no model call and writes no file, so any
      // earlier file of that name is left as it was.
      if (!flatFindings.Any())
      {
        SummaryOrchestratorLogs.CategoryHasNoFailures(_logger, cat.Title);
        continue;
      }

      SummaryOrchestratorLogs.CategorySummaryGenerating(_logger, cat.Title, flatFindings.Count);

      // Anonymous-type property names become the JSON keys the prompt refers to (ControlId, Score,
      // FindingId, Location and the rest).
      var findingsJson = JsonSerializer.Serialize(flatFindings, new JsonSerializerOptions { WriteIndented = true });
      // Category title and description are interpolated twice: once in the task text and once in
      // the heading template the model is told to reproduce.
      var prompt = $@"You are a security analyst performing a BSI TR-03161 compliance audit review.
Your task is to analyze the following compliance findings for the category '{cat.Title}' and write a high-level technical management summary highlighting the most critical failures (up to the top 10 failures).

Category Description: {cat.Description}

Input Findings Data:
{findingsJson}

Requirements:
1. Analyze each finding, resolve duplicates or overlapping concerns, and select the top critical failures (up to 10).
2. Follow the clean, premium formatting style of BSI audit reports:
   - Start the document with:
     # {cat.Title} Technical KOs (Backend)
     
     {cat.Description}
     
     *Note: The audit findings have been consolidated to highlight the most critical failing controls across the application, resolving all overlaps and duplicates.*
     
     ---
   - For each failing control represented by the findings, write a header:
     ## [Control ControlId] ControlId
     * **Status:** FAIL
     * **Control Score:** [Score] / 100
     * **Failing Findings:** [Count of findings under this control in the list below]
     
   - Under each control, list its selected findings in numbered format (e.g. ### 1. Finding Title):
     ### 1. Finding Title
     *   **Finding ID:** `FindingId`
     *   **Location:** `Location`
     *   **Description:** [Detailed description of the finding, keep it as a clean single paragraph line without line breaks]
     *   **Snippet:**
     ```[detected_language]
     [Snippet Code Content]
     ```
     
     (Note: for the snippet block, detect the programming language block from the file extension in Location, e.g. use java for .java, typescript/javascript for JS/TS files, yaml for .yml/.yaml, python for .py, etc. If the location is binary or doesn't have code, still include the snippet inside the block.)

3. Provide high-quality, professional security analysis in the descriptions. Do not output any conversational introduction or wrapping backticks outside the markdown. Only return the final markdown content.
";

      try
      {
        // Sends one user message with no chat options and passes the token through, so
        // cancellation ends up in the catch below.
        var response = await chatClient.GetResponseAsync([new ChatMessage(ChatRole.User, prompt)], null, ct);
        // A null response text becomes an empty string, which is then written as an empty file.
        var content = response.Text ?? "";

        // If the LLM returned a raw JSON envelope, unwrap the `result` field.
        content = ExtractMarkdownFromJsonEnvelope(content);

        var outputFilePath = Path.Combine(outputFolder, cat.Filename);
        await File.WriteAllTextAsync(outputFilePath, content, ct);
        SummaryOrchestratorLogs.CategorySummarySaved(_logger, cat.Title, outputFilePath);
      }
      catch (Exception ex)
      {
        // A failed call or write is logged and the loop moves to the next category; the other
        // categories are unaffected.
        SummaryOrchestratorLogs.CategorySummaryFailed(_logger, ex, cat.Title);
      }
    }
  }

  /// <summary>
  /// If the LLM wrapped the markdown in a `{"type":"..","result":"..."}` block (a common
  /// default behaviour), extract the inner `result` string. Otherwise return content as-is.
  /// </summary>
  internal static string ExtractMarkdownFromJsonEnvelope(string content)
  {
    // Leading whitespace is ignored for the check, so "  {...}" is still treated as a possible
    // envelope.
    var trimmed = content.Trim();
    if (!trimmed.StartsWith('{'))
      return content;

    try
    {
      using var json = System.Text.Json.JsonDocument.Parse(trimmed);
      // Both conditions are needed: a missing `result`, or a non-string one such as a number or
      // object, falls through and the original text is kept.
      if (json.RootElement.TryGetProperty("result", out var result) && result.ValueKind == System.Text.Json.JsonValueKind.String)
      {
        // For input ` {"type":"x","result":" # Title "} ` this returns "# Title", trimmed. The
        // other exits return the original, untrimmed content.
        return result.GetString()?.Trim() ?? content;
      }
    }
    catch (System.Text.Json.JsonException)
    {
      // Not JSON; return as-is.
    }

    return content;
  }
}
