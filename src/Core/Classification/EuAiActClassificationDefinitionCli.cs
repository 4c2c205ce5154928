using System;
using System.Collections.Generic;
using System.Linq;
using Calsatix.Nori.Cli.Core.Agents;
using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core.Classification;

/// <summary>
/// nori.cli's in-memory classification definition for the EU AI Act.
/// It turns outcomes, roles and confirmed trigger facts into applicability tags.
///
/// The outcome and role vocabularies are static in this definition and exposed as
/// <see cref="ICliClassificationDefinition.KnownOutcomes"/> /
/// <see cref="ICliClassificationDefinition.KnownRoles"/>.
/// <see cref="ICliClassificationDefinition.IsProducibleTagSet"/> enumerates
/// combos(outcomes) × combos(roles) × combos(facts).
/// </summary>
public sealed class EuAiActClassificationDefinitionCli : ICliClassificationDefinition
{
    /// <summary>
    /// Exposed as DefinitionVersion and stored with each resolved proposal, so it names the rule
    /// set that produced those tags.
    /// </summary>
    public const string DefinitionVersionValue = "eu-ai-act-classification/4";

    /// <summary>Synthetic audio, image, video or text generation (Art 50(2)).</summary>
    public const string TriggerSyntheticContent = "art50-synthetic-content-generation";
    /// <summary>Emotion recognition or biometric categorisation (Art 50(3)).</summary>
    public const string TriggerEmotionOrBiometric = "art50-emotion-or-biometric-categorisation";
    /// <summary>Deepfakes or public-interest text (Art 50(4)).</summary>
    public const string TriggerDeepfakeOrPublicInterestText = "art50-deepfake-or-public-interest-text";

    public const string TagProviderSynthetic = "transparency-provider-synthetic";
    public const string TagDeployerBiometric = "transparency-deployer-biometric";
    public const string TagDeployerDeepfake = "transparency-deployer-deepfake";
    public const string TagTriggersAssessed = "transparency-triggers-assessed";
    /// <summary>Marks that an agent analysed the out-of-scope exclusion grounds, so an empty scope section is
    /// known to mean a deliberate "no objective applies" — not "the scope control didn't run".</summary>
    public const string TagScopeExclusionAssessed = "scope-exclusion-assessed";

    /// <summary>Marks a high-risk Annex III system reported under the Art 6(3) derogation.
    /// Granted to the provider (or where no role was specified), never to a bare deployer.</summary>
    public const string TagDerogatedProvider = "annex-iii-derogated-provider";

    /// <summary>Marks a high-risk Annex III system the deployer operates AS a public authority or
    /// public-service body. Paired with the confirmed <see cref="TriggerPublicAuthorityDeployer"/> fact and the
    /// deployer role.</summary>
    public const string TagPublicAuthorityDeployer = "annex-iii-public-authority-deployer";

    /// <summary>Marks a high-risk system a deployer, importer or distributor is downstream of, so the
    /// Article 25 provider-identification surface is active.</summary>
    public const string TagDownstreamOperator = "annex-iii-downstream-operator";

    /// <summary>The fourth corroborable fact: <c>true</c> only where the person operates the system/service AS a
    /// public authority or a public-service body — NOT where it merely works for one under contract.</summary>
    public const string TriggerPublicAuthorityDeployer = "art49-deployer-is-public-authority";

    /// <summary>The fifth corroborable fact: the system is used in critical infrastructure (Annex III(2)).
    /// When confirmed it suppresses <see cref="TagPublicAuthorityDeployer"/>.</summary>
    public const string TriggerAnnexIiiPointTwo = "annex-iii-point-2-critical-infrastructure";

    public string DefinitionVersion => DefinitionVersionValue;

    public IReadOnlyList<string> ResolveTags(
        CliRiskOutcome outcomes,
        CliOperatorRole roles,
        IReadOnlyCollection<string> confirmedTriggers)
    {
        // A null collection counts as no facts. Duplicates collapse, and the ordinal comparer
        // makes a case variant a different id, which is then rejected as unknown.
        var facts = new HashSet<string>(confirmedTriggers ?? Array.Empty<string>(), StringComparer.Ordinal);

        // Validation runs before the None early return, so an unknown fact throws even when no
        // outcome is set.
        var unknown = facts.Where(t => !TriggerFactsInPlay.Contains(t, StringComparer.Ordinal)).ToList();
        if (unknown.Count > 0)
            throw new ArgumentException(
                $"Unrecognised Article 50 trigger fact(s): {string.Join(", ", unknown)}. " +
                $"Known: {string.Join(", ", TriggerFactsInPlay)}.",
                nameof(confirmedTriggers));

        var tags = new HashSet<string>(StringComparer.Ordinal);
        // No outcome bits yields an empty tag list whatever the roles and facts are.
        if (outcomes == CliRiskOutcome.None) return tags.ToList();

        // OutOfScope records that the Regulation's scope and exclusion provisions were assessed and found to
        // keep the project out; no obligation-bearing tag applies, so it is emitted alone.
        if (outcomes.HasFlag(CliRiskOutcome.OutOfScope))
        {
            // OutOfScope overrides every other bit. For example, OutOfScope|HighRisk|Transparency
            // yields only scope-exclusion-assessed, and roles and facts are ignored.
            tags.Add(TagScopeExclusionAssessed);
            return tags.ToList();
        }

        if (outcomes.HasFlag(CliRiskOutcome.Prohibited)
            || outcomes.HasFlag(CliRiskOutcome.HighRisk)
            || outcomes.HasFlag(CliRiskOutcome.HighRiskDerogated)
            || outcomes.HasFlag(CliRiskOutcome.Transparency)
            || outcomes.HasFlag(CliRiskOutcome.MinimalRisk))
        {
            // A GPAI-only outcome does not get ai-system. GpaiModel alone resolves to just
            // gpai-model.
            tags.Add("ai-system");
        }

        if (outcomes.HasFlag(CliRiskOutcome.Prohibited))
        {
            tags.Add("prohibited");
        }

        if (outcomes.HasFlag(CliRiskOutcome.HighRisk))
        {
            var provider = roles.HasFlag(CliOperatorRole.Provider);
            var deployer = roles.HasFlag(CliOperatorRole.Deployer);
            // Unspecified ⇒ treat as provider (the obligation-bearing reading).
            if (provider || (!provider && !deployer)) tags.Add("high-risk-provider");
            // Importer alone has neither flag, so it gets high-risk-provider plus the downstream
            // tag. Provider|Deployer gets both role tags plus the downstream tag.
            if (deployer) tags.Add("high-risk-deployer");

            // Downstream status ADDS the Art 25 tag, it never substitutes for deployer.
            if (deployer || roles.HasFlag(CliOperatorRole.Importer) || roles.HasFlag(CliOperatorRole.Distributor))
                tags.Add(TagDownstreamOperator);

            // Rides only on a confirmed fact together with the deployer role, and not for critical infrastructure.
            if (deployer && facts.Contains(TriggerPublicAuthorityDeployer) && !facts.Contains(TriggerAnnexIiiPointTwo))
                tags.Add(TagPublicAuthorityDeployer);
        }

        if (outcomes.HasFlag(CliRiskOutcome.HighRiskDerogated))
        {
            // The derogation is provider-owned: provider explicitly, or provider not ascribed — an empty role set
            // keeps deriving as provider, mirroring high-risk — but never a bare Deployer.
            var provider = roles.HasFlag(CliOperatorRole.Provider);
            var deployer = roles.HasFlag(CliOperatorRole.Deployer);
            // Provider|Deployer still qualifies. Importer or Distributor alone falls under the
            // unspecified reading and qualifies too.
            if (provider || (!provider && !deployer)) tags.Add(TagDerogatedProvider);
        }

        if (outcomes.HasFlag(CliRiskOutcome.Transparency))
        {
            // These two tags are added even when no trigger fact is confirmed.
            tags.Add("transparency");
            // Marks that the trigger facts were assessed.
            tags.Add(TagTriggersAssessed);

            // A trigger alone never mints a tag — it is paired with the role that owes the disclosure.
            var provider = roles.HasFlag(CliOperatorRole.Provider);
            var deployer = roles.HasFlag(CliOperatorRole.Deployer);
            // Importer or Distributor without Provider or Deployer also counts as noRole here.
            var noRole = !provider && !deployer; // unspecified ⇒ grant both trigger tags, like high-risk

            // With noRole, all three trigger tags can be granted together.
            if (facts.Contains(TriggerSyntheticContent) && (provider || noRole)) tags.Add(TagProviderSynthetic);
            if (facts.Contains(TriggerEmotionOrBiometric) && (deployer || noRole)) tags.Add(TagDeployerBiometric);
            if (facts.Contains(TriggerDeepfakeOrPublicInterestText) && (deployer || noRole)) tags.Add(TagDeployerDeepfake);
        }

        if (outcomes.HasFlag(CliRiskOutcome.GpaiModel) || outcomes.HasFlag(CliRiskOutcome.GpaiSystemicRisk))
        {
            // GpaiSystemicRisk alone also yields gpai-model.
            tags.Add("gpai-model");
        }

        if (outcomes.HasFlag(CliRiskOutcome.GpaiSystemicRisk))
        {
            tags.Add("gpai-systemic-risk");
        }

        // HashSet order is not defined, so the list order carries no meaning; IsProducibleTagSet
        // compares through Canonicalize.
        return tags.ToList();
    }

    /// <summary>
    /// Entries must equal enum member names exactly, because ParseFlagsStrict passes
    /// vocabulary-checked names to Enum.Parse. None is absent, so a proposal cannot name it.
    /// </summary>
    public IReadOnlyList<string> KnownOutcomes { get; } =
    [
        nameof(CliRiskOutcome.OutOfScope),
        nameof(CliRiskOutcome.Prohibited),
        nameof(CliRiskOutcome.HighRisk),
        nameof(CliRiskOutcome.HighRiskDerogated),
        nameof(CliRiskOutcome.Transparency),
        nameof(CliRiskOutcome.GpaiModel),
        nameof(CliRiskOutcome.GpaiSystemicRisk),
        nameof(CliRiskOutcome.MinimalRisk)
    ];

    /// <summary>
    /// The Cra* roles are absent, so a proposal naming one is rejected, though IsProducibleTagSet
    /// still enumerates them from the enum.
    /// </summary>
    public IReadOnlyList<string> KnownRoles { get; } =
    [
        nameof(CliOperatorRole.Provider),
        nameof(CliOperatorRole.Deployer),
        nameof(CliOperatorRole.Importer),
        nameof(CliOperatorRole.Distributor)
    ];

    /// <summary>
    /// Every id ResolveTags accepts. Five ids give 2^5 = 32 fact subsets in IsProducibleTagSet.
    /// </summary>
    public IReadOnlyList<string> TriggerFactsInPlay { get; } =
    [
        TriggerSyntheticContent,
        TriggerEmotionOrBiometric,
        TriggerDeepfakeOrPublicInterestText,
        TriggerPublicAuthorityDeployer,
        TriggerAnnexIiiPointTwo
    ];

    /// <summary>
    /// ResolveTags does not consult this list, so it has to be kept in step with the tags that
    /// method can add.
    /// </summary>
    public IReadOnlyList<string> ApplicabilityTagsInPlay { get; } =
    [
        "ai-system",
        TagScopeExclusionAssessed,
        "prohibited",
        "high-risk-provider",
        "high-risk-deployer",
        TagDerogatedProvider,
        TagPublicAuthorityDeployer,
        TagDownstreamOperator,
        "transparency",
        TagTriggersAssessed,
        TagProviderSynthetic,
        TagDeployerBiometric,
        TagDeployerDeepfake,
        "gpai-model",
        "gpai-systemic-risk"
    ];
}
