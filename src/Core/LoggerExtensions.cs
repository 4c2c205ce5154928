using Microsoft.Extensions.Logging;
using System.ClientModel;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Provides extension methods for <see cref="ILogger"/> to handle categorized log messages.
/// </summary>
/// <remarks>This class extends <see cref="ILogger"/> by offering methods to log messages with specific
/// categories, such as technical or informational logs. The category is attached to the log scope
/// using the key "LogCategory".
/// These extension methods simplify the process of categorizing logs for better organization and filtering.</remarks>
public static class LoggerExtensions {
   /// <summary>
   /// This key is part of the structured shape of every categorized entry, so anything filtering on
   /// it must change with it.
   /// </summary>
   private const string LogCategoryKey = "LogCategory";

   /// <summary>Logs an informational message in the technical category.</summary>
   public static void LogExecutorTechnical(this ILogger logger, string message, params object[] args) {
      using (logger.BeginScope(new Dictionary<string, object> { [LogCategoryKey] = "technical" })) {
         // Log the details with technical category
         logger.LogInformation(message, args);
      }
   }

   /// <summary>Logs an informational message in the info category.</summary>
   public static void LogExecutorInfo(this ILogger logger, string message, params object[] args) {
      using (logger.BeginScope(new Dictionary<string, object> { [LogCategoryKey] = "info" })) {
         // Log the details with info category
         logger.LogInformation(message, args);
      }
   }

   /// <summary>Emits a progress milestone through the custom log-category extension, carrying the
   /// percentage as a structured property for the progress sink to pick up.</summary>
   public static void LogExecutorProgress(this ILogger logger, int percentage, string message, params object[] args) {
      var scope = new Dictionary<string, object> {
         [LogCategoryKey] = "progress",
         ["ProgressPct"] = percentage
      };
      // The scope covers only the one call inside it, so the percentage never carries over to
      // later log lines.
      using (logger.BeginScope(scope))
         logger.LogInformation(message, args);
   }

   /// <summary>
   /// Emits one line of the "waiting for the model to clear" countdown the rate-limit wait renders
   /// in place. <paramref name="attempt"/> and <paramref name="interval"/> ride as structured
   /// properties — the same shape as <see cref="LogExecutorProgress"/> — so the console sink can
   /// rewrite one line instead of scrolling, while a file capturing the same log keeps a readable
   /// per-attempt record. Tagged <c>LimitWait=waiting</c> so the sink knows to open the countdown.
   /// </summary>
   public static void LogExecutorLimitWait(this ILogger logger, int attempt, TimeSpan interval, string message, params object[] args) {
      var scope = new Dictionary<string, object> {
         [LogCategoryKey] = "info",
         ["LimitWait"] = "waiting",
         ["LimitResumeAttempt"] = attempt,
         ["LimitPollMinutes"] = interval.TotalMinutes
      };
      using (logger.BeginScope(scope))
         logger.LogInformation(message, args);
   }

   /// <summary>Marks the end of a rate-limit wait: the phase is retrying. Tagged
   /// <c>LimitWait=resumed</c> so the sink settles the countdown's final state instead of bleeding
   /// the next phase onto the same line.</summary>
   public static void LogExecutorLimitResume(this ILogger logger, string message, params object[] args) {
      var scope = new Dictionary<string, object> {
         [LogCategoryKey] = "info",
         ["LimitWait"] = "resumed"
      };
      using (logger.BeginScope(scope))
         logger.LogInformation(message, args);
   }

   /// <summary>When an error occurs, log the exception along with a message.</summary>
   /// <remarks>The exception's full chain is flattened into the logged message: the model provider's
   /// <c>ClientResultException</c> carries no detail of its own and tucks the real reason (quota,
   /// rate limit, bad request, …) into its response body, which may sit below an
   /// <c>AggregateException</c> wrapper — so the body of every <c>ClientResultException</c> found
   /// anywhere in the chain is appended to its message.</remarks>
   public static void LogExecutorError(this ILogger logger, Exception? exception, string message, params object[] args) {
      using (logger.BeginScope(new Dictionary<string, object> { [LogCategoryKey] = "error" })) {
         // Log the exception only when one was actually passed.
         if (exception is not null) {
            // Attach the flattened chain as an extra field rather than interpolating it into the
            // template, since the provider's text may carry braces of its own.
            object[] properties = [.. args, DescribeException(exception)];
            // The exception object is still passed so providers that record stack traces keep
            // them.
            logger.LogError(exception, message + " — {ErrorDetail}", properties);
         } else
            logger.LogError(message, args);
      }
   }

   /// <summary>
   /// Flattens an exception chain into one readable line per distinct cause. Surfaces the response
   /// body of any <c>ClientResultException</c> in the chain — where model providers keep the real
   /// failure detail — and drops blank lines and duplicated causes so a provider that repeats its
   /// 400 verbatim across <c>ClientResultException</c> and its <c>AggregateException</c> wrapper
   /// reads once.
   /// </summary>
   public static string DescribeException(Exception ex) {
      List<string> details = [];

      // Only InnerException is followed, so of an AggregateException's inner exceptions just the
      // first is visited.
      for (Exception? current = ex; current is not null; current = current.InnerException) {
         string? detail;
         if (current is ClientResultException clientResultException) {
            // The response body holds the provider's failure detail, so append it to the
            // exception's own message when there is one.
            string? responseContent = clientResultException.GetRawResponse()?.Content?.ToString();
            detail = string.IsNullOrWhiteSpace(responseContent)
               ? clientResultException.Message
               : $"{clientResultException.Message.TrimEnd()} — {responseContent.Trim()}";
         } else if (current is AggregateException) {
            // The wrapper adds no cause beyond what the inner exceptions already carry.
            continue;
         } else
            detail = current.Message;

         // Duplicates are matched by exact text, so a cause repeated with different whitespace or
         // casing still appears twice.
         if (!string.IsNullOrWhiteSpace(detail) && !details.Contains(detail))
            details.Add(detail);
      }

      // When every message in the chain is blank, or the chain holds only AggregateExceptions, the
      // top-level message is returned as is, even if it is blank.
      return details.Count > 0 ? string.Join(" — ", details) : ex.Message;
   }
}
