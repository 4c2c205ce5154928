namespace Calsatix.Nori.Cli.Core.Classification;

/// <summary>
/// AP-265 — resolves a policy to the CLI mapping for it.
/// </summary>
/// <remarks>
/// A policy with no entry gets no tag derivation and no scope validation.
/// </remarks>
public static class CliClassificationRegistry
{
    /// <summary>EU AI Act 2024/1689.</summary>
    public static readonly Guid EuAiActPolicyId = Guid.Parse("74d6d5e3-c7a9-ca54-a7b6-64276b506524");

    private static readonly Dictionary<Guid, ICliClassificationDefinition> _byPolicyId = new()
    {
        [EuAiActPolicyId] = new EuAiActClassificationDefinitionCli()
    };

    /// <summary>
    /// The IDs are sorted for a stable order, and each call builds a new list.
    /// </summary>
    public static IReadOnlyCollection<Guid> RegisteredPolicyIds => _byPolicyId.Keys.OrderBy(g => g).ToList();

    /// <summary>
    /// On a miss, definition is null despite its type, so check the return value first.
    /// </summary>
    public static bool TryGet(Guid policyId, out ICliClassificationDefinition definition) =>
        _byPolicyId.TryGetValue(policyId, out definition!);
}
