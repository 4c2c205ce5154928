/*
 * Checks the generated NoriApiClient against the cloud service started by StandIn. It reads the
 * sample policy and one of its controls, then expects an ApiException for an unknown control and
 * for an unknown policy.
 */
using Calsatix.Nori.Cli.Generated;

namespace Calsatix.Nori.Tests;

public class CloudApiTests
{
    [Fact]
    public async Task NoriApiClient_reads_the_catalog_from_the_replacement_and_throws_on_an_unknown_id()
    {
        var dir = NoriProcess.TempDir();
        using var cloud = await StandIn.StartCloudAsync(Path.Combine(dir, "telemetry.jsonl"));
        // The trailing slash keeps the base address a folder, so relative request paths are
        // appended to it instead of replacing its last segment.
        using var http = new HttpClient { BaseAddress = new Uri(cloud.BaseUrl + "/") };
        http.DefaultRequestHeaders.Add("x-api-key", "local");
        var client = new NoriApiClient(string.Empty, http);
        var policyId = Guid.Parse(StandIn.SamplePolicyId);

        var policy = await client.PoliciesAsync(policyId);
        Assert.Equal(policyId, policy.Id);
        Assert.Contains(policy.Controls, c => c.ControlIdentifier == "AIA-GOV-02" && c.Category == "Governance");

        var control = await client.ControlsAsync(policyId, "AIA-GOV-02");
        Assert.Equal("AIA-GOV-02", control.ControlId);
        Assert.Contains(control.EvidenceRequirements, r => r.Obligation == EvidenceObligation.Required);
        Assert.All(control.SubAgents, a => Assert.Contains("{{ProjectDirectory}}", a.PromptTemplate));

        // An unknown control must surface as an ApiException carrying HTTP 404; for the random
        // policy id only the exception type is checked.
        var missing = await Assert.ThrowsAsync<ApiException>(() => client.ControlsAsync(policyId, "NO-SUCH-CONTROL"));
        Assert.Equal(404, missing.StatusCode);
        await Assert.ThrowsAsync<ApiException>(() => client.PoliciesAsync(Guid.NewGuid()));
    }
}
