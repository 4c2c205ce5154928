namespace Calsatix.Nori.Cli.Core
{
    using global::System;
    using global::Microsoft.Extensions.Logging;

    static partial class ApplicableControlResolverLogs
    {
        /// <summary>
        /// Applicability fetch failed for control '{ControlId}' — {Action}. {Message}
        /// </summary>
        [LoggerMessage(LogLevel.Warning, "Applicability fetch failed for control \'{ControlId}\' — {Action}. {Message}")]
        public static partial void ApplicabilityFetchFailed(this ILogger logger, string controlId, string action, string message);
    }
}
