using System.Text.Json.Serialization;

namespace Calsatix.Nori.Cli;

/// <summary>
/// A per-phase model override. Only the non-empty fields are applied over the global
/// <see cref="ExecutorConfig.Model"/> — every field left blank keeps the inherited value, so a
/// phase can override just, e.g., the model id while using the same CLI for everything else.
/// </summary>
public class ModelOverrideConfig
{
    /// <summary>
    /// The JSON key is "type", not "provider". Renaming this property does not change the key that
    /// config files must use.
    /// </summary>
    [JsonPropertyName("type")]
    public string Provider { get; set; } = "";

    /// <summary>
    /// Blank keeps the inherited global model id, like every other field here.
    /// </summary>
    public string ModelId { get; set; } = "";

    /// <summary>
    /// Literal API key, or a ${ENV_VAR} reference that is resolved at startup.
    /// </summary>
    [JsonIgnore]
    public string ApiKey { get; set; } = "";

    /// <summary>
    /// Custom endpoint override. Empty or null means use provider default.
    /// </summary>
    public string Endpoint { get; set; } = "";

    /// <summary>
    /// Connection type: "CLI" or "API". Empty or null means "API".
    /// CLI requires a local binary; API uses HTTP endpoint.
    /// </summary>
    public string ConnectionType { get; set; } = "";
}
