namespace Calsatix.Nori.Cli;

/// <summary>
/// Configuration for connecting to the Calsatix Cloud API.
/// </summary>
public class CloudApiConfig
{
    /// <summary>
    /// Base URL of the cloud API.
    /// </summary>
    public string BaseUrl { get; set; } = "http://localhost:5000";

    /// <summary>
    /// The tenant ID to use for cloud operations.
    /// Can also be set via the CALSATIX_TENANT_ID environment variable.
    /// </summary>
    public string TenantId { get; set; } = "";

    /// <summary>
    /// API key for authentication with the Calsatix Cloud API.
    /// Sent via the X-Api-Key request header. Supports ${ENV_VAR} syntax.
    /// </summary>
    public string ApiKey { get; set; } = "";
}
