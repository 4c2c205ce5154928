//----------------------
// Client for the Calsatix cloud API, in the shape of the NSwag client the DTOs in this namespace
// were generated with. Only the operations the CLI calls send requests; every other operation of
// INoriApiClient throws NotSupportedException.
//----------------------

namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    /// <summary>
    /// Talks to the Calsatix cloud API over HTTP with System.Text.Json.
    /// </summary>
    /// <remarks>
    /// Request URIs are built from <c>baseUrl</c> when it is non-empty, otherwise relative to the
    /// <see cref="System.Net.Http.HttpClient.BaseAddress"/> of the client handed in (which carries the
    /// <c>x-api-key</c> / bearer and <c>AUTH_TENANT_ID</c> headers). A base address with a path is
    /// treated as a folder, so <c>http://host/prefix</c> and <c>http://host/prefix/</c> both lead to
    /// <c>http://host/prefix/api/...</c>. A non-success answer throws <see cref="ApiException"/>
    /// carrying the status code and the body.
    /// </remarks>
    [System.CodeDom.Compiler.GeneratedCode("NSwag", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class NoriApiClient : INoriApiClient
    {
        private readonly string _baseUrl;
        private readonly System.Net.Http.HttpClient _httpClient;

        private static readonly System.Lazy<System.Text.Json.JsonSerializerOptions> _settings =
            new System.Lazy<System.Text.Json.JsonSerializerOptions>(CreateSerializerSettings, true);

        public NoriApiClient(string baseUrl, System.Net.Http.HttpClient httpClient)
        {
            _baseUrl = baseUrl ?? string.Empty;
            _httpClient = httpClient ?? throw new System.ArgumentNullException(nameof(httpClient));
        }

        /// <summary>
        /// camelCase names, enums as their names (the DTOs' own [JsonConverter] attributes win where
        /// present), case-insensitive reads.
        /// </summary>
        private static System.Text.Json.JsonSerializerOptions CreateSerializerSettings()
        {
            var settings = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true,
            };
            settings.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
            return settings;
        }

        // ---- Operations the CLI uses ----------------------------------------------------------

        /// <summary>GET api/policies/{id}: the policy and its controls.</summary>
        public virtual System.Threading.Tasks.Task<PolicyDetailsDto> PoliciesAsync(System.Guid id) =>
            PoliciesAsync(id, System.Threading.CancellationToken.None);

        public virtual System.Threading.Tasks.Task<PolicyDetailsDto> PoliciesAsync(System.Guid id, System.Threading.CancellationToken cancellationToken) =>
            SendAsync<PolicyDetailsDto>(System.Net.Http.HttpMethod.Get, "api/policies/" + Segment(id), null, cancellationToken);

        /// <summary>GET api/policies/{id}/controls/{controlId}: the control's task definition.</summary>
        public virtual System.Threading.Tasks.Task<ControlTaskDto> ControlsAsync(System.Guid id, string controlId) =>
            ControlsAsync(id, controlId, System.Threading.CancellationToken.None);

        public virtual System.Threading.Tasks.Task<ControlTaskDto> ControlsAsync(System.Guid id, string controlId, System.Threading.CancellationToken cancellationToken)
        {
            if (controlId == null)
                throw new System.ArgumentNullException(nameof(controlId));
            return SendAsync<ControlTaskDto>(System.Net.Http.HttpMethod.Get, "api/policies/" + Segment(id) + "/controls/" + System.Uri.EscapeDataString(controlId), null, cancellationToken);
        }

        /// <summary>POST api/policies/{id}/wiki-dependencies: the wiki topics the named controls need.</summary>
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<string>> WikiDependenciesAsync(System.Guid id, System.Collections.Generic.IEnumerable<string> body) =>
            WikiDependenciesAsync(id, body, System.Threading.CancellationToken.None);

        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<string>> WikiDependenciesAsync(System.Guid id, System.Collections.Generic.IEnumerable<string> body, System.Threading.CancellationToken cancellationToken)
        {
            if (body == null)
                throw new System.ArgumentNullException(nameof(body));
            return SendAsync<System.Collections.Generic.ICollection<string>>(System.Net.Http.HttpMethod.Post, "api/policies/" + Segment(id) + "/wiki-dependencies", System.Linq.Enumerable.ToList(body), cancellationToken);
        }

        /// <summary>GET api/policies/{id}/wiki-topics: the policy's wiki topics.</summary>
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<WikiTopicDto>> WikiTopicsAsync(System.Guid id) =>
            WikiTopicsAsync(id, System.Threading.CancellationToken.None);

        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<WikiTopicDto>> WikiTopicsAsync(System.Guid id, System.Threading.CancellationToken cancellationToken) =>
            SendAsync<System.Collections.Generic.ICollection<WikiTopicDto>>(System.Net.Http.HttpMethod.Get, "api/policies/" + Segment(id) + "/wiki-topics", null, cancellationToken);

        /// <summary>GET api/policies/{id}/classification: the policy's classification knowledge.</summary>
        public virtual System.Threading.Tasks.Task<PolicyClassificationDto> ClassificationAsync(System.Guid id) =>
            ClassificationAsync(id, System.Threading.CancellationToken.None);

        public virtual System.Threading.Tasks.Task<PolicyClassificationDto> ClassificationAsync(System.Guid id, System.Threading.CancellationToken cancellationToken) =>
            SendAsync<PolicyClassificationDto>(System.Net.Http.HttpMethod.Get, "api/policies/" + Segment(id) + "/classification", null, cancellationToken);

        /// <summary>POST api/telemetry/analysis-runs: reports a finished analysis run.</summary>
        public virtual System.Threading.Tasks.Task AnalysisRunsAsync(AnalysisRunTelemetryDto body) =>
            AnalysisRunsAsync(body, System.Threading.CancellationToken.None);

        public virtual System.Threading.Tasks.Task AnalysisRunsAsync(AnalysisRunTelemetryDto body, System.Threading.CancellationToken cancellationToken)
        {
            if (body == null)
                throw new System.ArgumentNullException(nameof(body));
            return SendAsync(System.Net.Http.HttpMethod.Post, "api/telemetry/analysis-runs", body, cancellationToken);
        }

        /// <summary>POST api/telemetry/wiki-runs: reports a finished wiki run.</summary>
        public virtual System.Threading.Tasks.Task WikiRunsAsync(WikiRunTelemetryDto body) =>
            WikiRunsAsync(body, System.Threading.CancellationToken.None);

        public virtual System.Threading.Tasks.Task WikiRunsAsync(WikiRunTelemetryDto body, System.Threading.CancellationToken cancellationToken)
        {
            if (body == null)
                throw new System.ArgumentNullException(nameof(body));
            return SendAsync(System.Net.Http.HttpMethod.Post, "api/telemetry/wiki-runs", body, cancellationToken);
        }

        // ---- Operations the CLI does not use ---------------------------------------------------

        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<TenantAnalyticsSummaryDto>> TenantsAsync() => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<TenantAnalyticsSummaryDto>> TenantsAsync(System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<AnalyticsOverviewDto> OverviewAsync(System.Guid? tenantId, System.Guid? projectId, RunStatus? status, System.DateTimeOffset? from, System.DateTimeOffset? to) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<AnalyticsOverviewDto> OverviewAsync(System.Guid? tenantId, System.Guid? projectId, RunStatus? status, System.DateTimeOffset? from, System.DateTimeOffset? to, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<PagedAnalysisRunsDto> RunsAsync(System.Guid? tenantId, System.Guid? projectId, RunStatus? status, System.DateTimeOffset? from, System.DateTimeOffset? to, int? skip, int? take) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<PagedAnalysisRunsDto> RunsAsync(System.Guid? tenantId, System.Guid? projectId, RunStatus? status, System.DateTimeOffset? from, System.DateTimeOffset? to, int? skip, int? take, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<PagedAdminFeedbackDto> FeedbackGETAsync(FeedbackType? feedbackType, FeedbackStatus? status, System.Guid? tenantId, System.Guid? projectId, string search, bool? hasArtifact, int? page, int? pageSize) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<PagedAdminFeedbackDto> FeedbackGETAsync(FeedbackType? feedbackType, FeedbackStatus? status, System.Guid? tenantId, System.Guid? projectId, string search, bool? hasArtifact, int? page, int? pageSize, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<FeedbackDto> FeedbackPOSTAsync(CreateFeedbackRequest body) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<FeedbackDto> FeedbackPOSTAsync(CreateFeedbackRequest body, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task ArtifactGETAsync(System.Guid id) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task ArtifactGETAsync(System.Guid id, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<FeedbackArtifactDto> ArtifactPOSTAsync(System.Guid id, FileParameter @file) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<FeedbackArtifactDto> ArtifactPOSTAsync(System.Guid id, FileParameter @file, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<TelemetryDashboardDto> DashboardAsync(System.Guid? projectId) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<TelemetryDashboardDto> DashboardAsync(System.Guid? projectId, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<ApiKeyDto>> ApiKeysAllAsync(System.Guid? projectId) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<ApiKeyDto>> ApiKeysAllAsync(System.Guid? projectId, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<CreateApiKeyResponse> ApiKeysPOSTAsync(CreateApiKeyRequest body) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<CreateApiKeyResponse> ApiKeysPOSTAsync(CreateApiKeyRequest body, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task ApiKeysDELETEAsync(System.Guid id) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task ApiKeysDELETEAsync(System.Guid id, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task BuildAsync() => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task BuildAsync(System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<StripeUrlDto> CheckoutSessionAsync(CreateCheckoutRequestDto body) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<StripeUrlDto> CheckoutSessionAsync(CreateCheckoutRequestDto body, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<BillingDetailsDto> BillingDetailsAsync() => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<BillingDetailsDto> BillingDetailsAsync(System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<OpenInvoiceDto>> OpenAsync() => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<OpenInvoiceDto>> OpenAsync(System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<InvoiceCreatedDto> InvoiceAsync(CreateInvoiceRequestDto body) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<InvoiceCreatedDto> InvoiceAsync(CreateInvoiceRequestDto body, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<StripeUrlDto> PortalSessionAsync() => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<StripeUrlDto> PortalSessionAsync(System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<EntitlementsResponseDto> EntitlementsAsync() => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<EntitlementsResponseDto> EntitlementsAsync(System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<EntitlementsResponseDto> ReconcileAsync() => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<EntitlementsResponseDto> ReconcileAsync(System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task SyncCatalogAsync() => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task SyncCatalogAsync(System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<CatalogReconcileDto> CatalogReconcileAsync() => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<CatalogReconcileDto> CatalogReconcileAsync(System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<string> DepthInstructionsAsync(AnalysisDepth depth) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<string> DepthInstructionsAsync(AnalysisDepth depth, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<PolicyDto>> PoliciesAllAsync() => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<PolicyDto>> PoliciesAllAsync(System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<PolicyEvidenceRequirementDto>> EvidenceRequirementsAsync(System.Guid id) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<PolicyEvidenceRequirementDto>> EvidenceRequirementsAsync(System.Guid id, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<PolicyApplicabilityTagDto>> ApplicabilityTagsAsync(System.Guid id) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<PolicyApplicabilityTagDto>> ApplicabilityTagsAsync(System.Guid id, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<string>> ResolveTagsAsync(System.Guid id, ResolveClassificationTagsRequestDto body) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<string>> ResolveTagsAsync(System.Guid id, ResolveClassificationTagsRequestDto body, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<PolicyControlDto> PolicyControlsAsync(System.Guid id) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<PolicyControlDto> PolicyControlsAsync(System.Guid id, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<ProjectDto>> ProjectsAllAsync() => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.ICollection<ProjectDto>> ProjectsAllAsync(System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<ProjectDto> ProjectsPOSTAsync(ProjectDto body) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<ProjectDto> ProjectsPOSTAsync(ProjectDto body, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<ProjectDto> ProjectsGETAsync(System.Guid id) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<ProjectDto> ProjectsGETAsync(System.Guid id, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task ProjectsPATCHAsync(System.Guid id, ProjectDto body) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task ProjectsPATCHAsync(System.Guid id, ProjectDto body, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task ProjectsDELETEAsync(System.Guid id) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task ProjectsDELETEAsync(System.Guid id, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<DevProvisionResponse> ProvisionAsync(DevProvisionRequest body) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<DevProvisionResponse> ProvisionAsync(DevProvisionRequest body, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<RegisterUserResponse> RegistrationsAsync(RegisterUserRequest body) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<RegisterUserResponse> RegistrationsAsync(RegisterUserRequest body, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<ConfirmEmailResponse> ConfirmAsync(ConfirmEmailRequest body) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<ConfirmEmailResponse> ConfirmAsync(ConfirmEmailRequest body, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<ResendVerificationResponse> ResendVerificationAsync(ResendVerificationRequest body) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<ResendVerificationResponse> ResendVerificationAsync(ResendVerificationRequest body, System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task WebhookAsync() => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task WebhookAsync(System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<UserDto> MeAsync() => throw new System.NotSupportedException();
        public virtual System.Threading.Tasks.Task<UserDto> MeAsync(System.Threading.CancellationToken cancellationToken) => throw new System.NotSupportedException();

        // ---- Transport ------------------------------------------------------------------------

        private static string Segment(System.Guid id) =>
            System.Uri.EscapeDataString(id.ToString("D", System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>
        /// The request URI for <paramref name="route"/> (which has no leading slash): under
        /// the configured base URL when set, else under the HttpClient's base address, else relative.
        /// </summary>
        private System.Uri BuildUri(string route)
        {
            if (!string.IsNullOrWhiteSpace(_baseUrl))
            {
                return new System.Uri(_baseUrl.TrimEnd('/') + "/" + route, System.UriKind.RelativeOrAbsolute);
            }

            var baseAddress = _httpClient.BaseAddress;
            if (baseAddress != null && baseAddress.IsAbsoluteUri)
            {
                var text = baseAddress.GetLeftPart(System.UriPartial.Path);
                if (!text.EndsWith("/", System.StringComparison.Ordinal))
                {
                    text += "/";
                }
                return new System.Uri(new System.Uri(text, System.UriKind.Absolute), route);
            }

            return new System.Uri(route, System.UriKind.Relative);
        }

        private async System.Threading.Tasks.Task<T> SendAsync<T>(System.Net.Http.HttpMethod method, string route, object? body, System.Threading.CancellationToken cancellationToken)
        {
            using (var response = await SendCoreAsync(method, route, body, cancellationToken).ConfigureAwait(false))
            {
                var status = (int)response.StatusCode;
                var text = response.Content == null
                    ? string.Empty
                    : await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(text))
                {
                    throw new ApiException("Response was null which was not expected.", status, text, null);
                }

                T? result;
                try
                {
                    result = System.Text.Json.JsonSerializer.Deserialize<T>(text, _settings.Value);
                }
                catch (System.Text.Json.JsonException exception)
                {
                    var message = "Could not deserialize the response body to " + typeof(T).Name + ": " + exception.Message;
                    throw new ApiException(message, status, text, exception);
                }

                if (result == null)
                {
                    throw new ApiException("Response was null which was not expected.", status, text, null);
                }
                return result;
            }
        }

        private async System.Threading.Tasks.Task SendAsync(System.Net.Http.HttpMethod method, string route, object? body, System.Threading.CancellationToken cancellationToken)
        {
            using (await SendCoreAsync(method, route, body, cancellationToken).ConfigureAwait(false))
            {
            }
        }

        /// <summary>
        /// Sends the request and returns the response when its status is a success; otherwise throws
        /// <see cref="ApiException"/> with the status code and the response body.
        /// </summary>
        private async System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendCoreAsync(System.Net.Http.HttpMethod method, string route, object? body, System.Threading.CancellationToken cancellationToken)
        {
            using (var request = new System.Net.Http.HttpRequestMessage(method, BuildUri(route)))
            {
                request.Headers.Accept.Add(System.Net.Http.Headers.MediaTypeWithQualityHeaderValue.Parse("application/json"));
                if (body != null)
                {
                    var json = System.Text.Json.JsonSerializer.Serialize(body, body.GetType(), _settings.Value);
                    request.Content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
                }

                var response = await _httpClient.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return response;
                }

                using (response)
                {
                    var status = (int)response.StatusCode;
                    var text = response.Content == null
                        ? string.Empty
                        : await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    throw new ApiException(
                        "The HTTP status code of the response was not expected (" + status + ") for " + method.Method + " " + route + ".",
                        status,
                        text,
                        null);
                }
            }
        }
    }

    /// <summary>A non-success answer of the cloud API, or an answer that could not be read.</summary>
    [System.CodeDom.Compiler.GeneratedCode("NSwag", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class ApiException : System.Exception
    {
        /// <summary>The HTTP status code of the answer.</summary>
        public int StatusCode { get; private set; }

        /// <summary>The body of the answer, if any.</summary>
        public string? Response { get; private set; }

        public ApiException(string message, int statusCode, string? response, System.Exception? innerException)
            : base(message + "\n\nStatus: " + statusCode + "\nResponse: \n" + (response == null ? "(null)" : response.Substring(0, response.Length >= 512 ? 512 : response.Length)), innerException)
        {
            StatusCode = statusCode;
            Response = response;
        }

        public override string ToString() => string.Format("HTTP Response: \n\n{0}\n\n{1}", Response, base.ToString());
    }

    // ---- DTOs the CLI reads ----------------------------------------------------------------

    /// <summary>One control as the policy lists it (GET api/policies/{id}).</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class PolicyControlLightDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("controlIdentifier")]
        public string ControlIdentifier { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("title")]
        public string Title { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public string Description { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("category")]
        public string Category { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("severity")]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<ControlSeverity>))]
        public ControlSeverity Severity { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("clauseIdentifier")]
        public string ClauseIdentifier { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("clauseTitle")]
        public string ClauseTitle { get; set; }

        /// <summary>Optional on the wire; compared against a cached result's control version.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public string Version { get; set; }

        /// <summary>Applicability tags; the control applies if any is active. Empty = always.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("applicability")]
        public System.Collections.Generic.ICollection<string> Applicability { get; set; }
    }

    /// <summary>An objective an evaluating sub-agent is assigned.</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class AgentObjectiveDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("objectiveId")]
        public string ObjectiveId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>An advisory objective's violation is clamped to a warning unless its evidence carries a failure.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("advisory")]
        public bool Advisory { get; set; }
    }

    /// <summary>A wiki topic of a policy (GET api/policies/{id}/wiki-topics).</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class WikiTopicDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("identifier")]
        public string Identifier { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public string Description { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("category")]
        public string Category { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public string Version { get; set; }
    }

    // ---- DTOs only named in INoriApiClient signatures ----------------------------------------

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class PagedAnalysisRunsDto { }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class PagedAdminFeedbackDto { }

    [System.CodeDom.Compiler.GeneratedCode("NSwag", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class FileParameter { }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class CreateApiKeyResponse { }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class BillingDetailsDto { }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class BillingProductDto { }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class OpenInvoiceDto { }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class PolicyApplicabilityTagDto { }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class PolicyControlDto { }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class ResendVerificationRequest { }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class UserDto { }
}
