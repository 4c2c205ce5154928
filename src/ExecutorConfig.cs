namespace Calsatix.Nori.Cli;

/// <summary>
/// Root configuration for the Nori Executor, loaded from config.json.
/// Configures the cloud API connection, project binding, and LLM model selection.
/// </summary>
public class ExecutorConfig
{
    /// <summary>
    /// Returns the model config for Wiki generation. Falls back to the global <see cref="Model"/>
    /// for any override field (provider/endpoint/connectionType/apiKey/modelId) the Wiki phase
    /// leaves blank.
    /// </summary>
    public ModelConfig GetWikiModel()
    {
        // Only the analysis getter passes an effort level. Wiki and DocIndex use the two-argument
        // form.
        return Model.ForPhase(Wiki.Model, Wiki.MaxBudgetUsd);
    }

    /// <summary>
    /// Returns the model config for Analysis. Falls back to the global <see cref="Model"/>
    /// for any override field (provider/endpoint/connectionType/apiKey/modelId) the Analysis phase leaves blank.
    /// </summary>
    public ModelConfig GetAnalysisModel()
    {
        // Every getter starts from the shared Model but passes its own phase's MaxBudgetUsd, so
        // budgets never carry over between phases.
        return Model.ForPhase(Analysis.Model, Analysis.MaxBudgetUsd, Analysis.EffortLevel);
    }

    /// <summary>
    /// Returns the model config for doc-index — there are no env-var defaults here, so only
    /// an explicit <c>Model</c> override takes precedence over the global <see cref="Model"/>.
    /// </summary>
    public ModelConfig GetDocIndexModel()
    {
        // The doc-index phase takes its budget from DocIndex alone, never from Wiki or Analysis.
        return Model.ForPhase(DocIndex.Model, DocIndex.MaxBudgetUsd);
    }

    /// <summary>
    /// Configuration schema version. Current: "1.0".
    /// Bump when adding/removing fields to keep the CLI self-describing.
    /// </summary>
    public string Version { get; set; } = "1.0";

    /// <summary>
    /// Cloud API connection settings for fetching policies and uploading analysis results.
    /// </summary>
    public CloudApiConfig CloudApi { get; set; } = new();

    /// <summary>
    /// Project identification and evidence source configuration.
    /// </summary>
    public ProjectConfig Project { get; set; } = new();

    /// <summary>
    /// LLM model configuration used when executing data collection tasks (AI CLI, etc.).
    /// </summary>
    public ModelConfig Model { get; set; } = new();

    /// <summary>
    /// Customer Policy Wiki generation phase settings.
    /// </summary>
    public WikiConfig Wiki { get; set; } = new();

    /// <summary>
    /// Read-only policy + test-code analysis phase settings.
    /// </summary>
    public AnalysisConfig Analysis { get; set; } = new();

    /// <summary>
    /// Documentation-indexing phase settings (<c>nori doc-index</c>).
    /// </summary>
    public DocIndexConfig DocIndex { get; set; } = new();
}
