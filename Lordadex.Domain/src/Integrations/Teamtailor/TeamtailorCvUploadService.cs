/*
 * Uploads a candidate's CV to the Teamtailor API in two steps. The file bytes are first posted to
 * /v1/files to obtain a transient URI, and then a JSON:API document naming the candidate and that
 * URI is posted to /v1/uploads. UploadCandidateCvAsync checks the config and arguments, runs both
 * steps, and turns every failure except the caller's cancellation into a result object.
 * UploadAsync adapts the generic external-document request to that method. Both steps share the
 * header and URI helpers and retry on 429 or 5xx, waiting as long as GetRetryDelay decides.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Lordadex.Domain.Integrations.Teamtailor.Contracts.V1;
using Lordadex.Logging;
using Lordadex.Shared;
using Lordadex.SharedResources;
using Microsoft.Extensions.Logging;

namespace Lordadex.Domain.Integrations.Teamtailor;

public sealed class TeamtailorCvUploadService : ITeamtailorCvUploadService, IExternalDocumentUploadProvider
{
    private static readonly JsonSerializerOptions JsonOptions = JsonSerializerOptionHelper.PropertyNameCaseInsensitive;
    /// <summary>
    /// This count includes the first attempt, so each step sends at most three requests and waits
    /// at most twice.
    /// </summary>
    private const int MaxRetryAttempts = 3;
    private static readonly TimeSpan DefaultBaseDelay = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(10);
    private readonly TeamtailorConfig _config;
    private readonly HttpClient _client;
    public ExternalRecruitmentProvider Provider => ExternalRecruitmentProvider.Teamtailor;
    private readonly ILogger _logger = AppLogger.CreateLogger<TeamtailorCvUploadService>();

    public TeamtailorCvUploadService(TeamtailorConfig config, HttpClient? httpClient = null)
    {
        // A null config falls back to the defaults, where Enabled is false, so every upload then
        // returns the disabled result without sending any request.
        _config = config ?? new TeamtailorConfig();
        // An injected client is used as given; the configured timeout is applied only to a client
        // created here.
        _client = httpClient ?? CreateClient(_config);
    }

    public async Task<TeamtailorCvUploadResult> UploadCandidateCvAsync(
        string candidateId,
        string fileName,
        Stream content,
        CancellationToken ct = default)
    {
        if (!_config.Enabled)
        {
            return new TeamtailorCvUploadResult(false, null, null, L("TeamtailorUploadIntegrationDisabled", "Teamtailor integration is disabled."));
        }

        // TryValidate collects all issues, so the message lists each one separated by commas, for
        // example "API key is missing, Timeout seconds must be between 1 and 300" when the
        // fallback texts are used.
        if (!_config.TryValidate(out var issues))
        {
            var errors = string.Join(", ", issues.Select(LocalizeConfigIssue));
            return new TeamtailorCvUploadResult(false, null, null, string.Format(L("TeamtailorUploadInvalidConfigFormat", "Invalid Teamtailor configuration: {0}."), errors));
        }

        if (string.IsNullOrWhiteSpace(candidateId))
        {
            return new TeamtailorCvUploadResult(false, null, null, L("TeamtailorUploadCandidateIdRequired", "Candidate id is required."));
        }

        if (string.IsNullOrWhiteSpace(fileName))
        {
            return new TeamtailorCvUploadResult(false, null, null, L("TeamtailorUploadFileNameRequired", "File name is required."));
        }

        if (content is null)
        {
            return new TeamtailorCvUploadResult(false, null, null, L("TeamtailorUploadContentRequired", "Content stream is required."));
        }

        if (!content.CanRead)
        {
            return new TeamtailorCvUploadResult(false, null, null, L("TeamtailorUploadContentNotReadable", "Content stream is not readable."));
        }

        try
        {
            var transientResult = await CreateTransientUploadAsync(fileName, content, ct).ConfigureAwait(false);
            // A successful response whose body has no URI also ends up here with no error text, so
            // the fallback message is returned together with that success status code.
            if (transientResult.TransientUri is null)
            {
                return new TeamtailorCvUploadResult(
                    false,
                    null,
                    null,
                    transientResult.ErrorMessage ?? L("TeamtailorUploadTransientCreateFailed", "Failed to create transient Teamtailor upload."),
                    transientResult.HttpStatusCode);
            }

            // The id and file name are trimmed only for the upload document; the transient step
            // above used fileName exactly as it was passed.
            return await CreateUploadAsync(candidateId.Trim(), fileName.Trim(), transientResult.TransientUri, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's cancellation is rethrown so the general catch does not turn it into a
            // failed result; a client timeout, which is also an OperationCanceledException, is not.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, including a client timeout or a JSON parse failure, becomes a
            // failed result that carries the exception message and no status code.
            if (_logger.IsEnabled(LogLevel.Warning))
            {
                _logger.LogWarning(ex, "Teamtailor CV upload failed for candidate {CandidateId}.", candidateId);
            }

            return new TeamtailorCvUploadResult(false, null, null, ex.Message);
        }
    }

    public async Task<ExternalDocumentUploadResult> UploadAsync(ExternalDocumentUploadRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A request for another provider is rejected with BadRequest as its status and never
        // reaches the API; only a null request throws.
        if (request.Provider != ExternalRecruitmentProvider.Teamtailor)
        {
            return new ExternalDocumentUploadResult(
                request.Provider,
                false,
                null,
                null,
                $"Provider mismatch. Expected {ExternalRecruitmentProvider.Teamtailor}.",
                HttpStatusCode.BadRequest);
        }

        var result = await UploadCandidateCvAsync(request.CandidateExternalId, request.FileName, request.Content, ct).ConfigureAwait(false);
        return TeamtailorUploadMapper.ToExternalResult(result);
    }

    private async Task<TransientUploadAttemptResult> CreateTransientUploadAsync(string fileName, Stream content, CancellationToken ct)
    {
        // A seekable stream is rewound so that content the caller already read is still sent in
        // full; a non-seekable stream is copied from its current position.
        if (content.CanSeek)
        {
            content.Seek(0, SeekOrigin.Begin);
        }

        // The whole file is buffered once, so each retry builds new request content from the same
        // bytes instead of reading the stream again.
        using var buffer = new MemoryStream();
        await content.CopyToAsync(buffer, ct).ConfigureAwait(false);
        var fileBytes = buffer.ToArray();

        HttpStatusCode? latestStatusCode = null;
        string? latestError = null;

        for (var attempt = 1; attempt <= MaxRetryAttempts; attempt++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, BuildUri("/v1/files"));
            ApplyCommonHeaders(request);

            // The request message and its content are created and disposed on every attempt,
            // because a request message that has been sent cannot be sent again.
            using var multipart = new MultipartFormDataContent();
            using var fileContent = new ByteArrayContent(fileBytes);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            multipart.Add(fileContent, "file", fileName);

            request.Content = multipart;

            using var response = await _client.SendAsync(request, ct).ConfigureAwait(false);
            latestStatusCode = response.StatusCode;
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                var parsed = JsonSerializer.Deserialize<TransientUploadResponse>(json, JsonOptions);
                return new TransientUploadAttemptResult(parsed?.Uri, null, response.StatusCode);
            }

            latestError = string.Format(L("TeamtailorUploadTransientFailedStatusFormat", "Teamtailor transient upload failed with status {0}."), (int)response.StatusCode);
            if (_logger.IsEnabled(LogLevel.Warning))
            {
                _logger.LogWarning(
                    "Teamtailor transient upload failed (attempt {Attempt}/{MaxAttempts}) with status {StatusCode}.",
                    attempt,
                    MaxRetryAttempts,
                    (int)response.StatusCode);
            }

            // Non-retryable statuses such as 400 or 401 end the loop at once, and the final
            // attempt also ends it here so that no delay follows it.
            if (!ShouldRetry(response.StatusCode) || attempt == MaxRetryAttempts)
            {
                break;
            }

            await Task.Delay(GetRetryDelay(response, attempt), ct).ConfigureAwait(false);
        }

        // This is reached only after a failed final response. A last status of 429 gets the
        // rate-limit text; any other status gets the message built from the last attempt's status.
        return new TransientUploadAttemptResult(
            null,
            latestStatusCode == HttpStatusCode.TooManyRequests
                ? L("TeamtailorUploadTransientRateLimit", "Teamtailor rate limit reached during transient upload. Please try again shortly.")
                : latestError,
            latestStatusCode);
    }

    private async Task<TeamtailorCvUploadResult> CreateUploadAsync(
        string candidateId,
        string fileName,
        string transientUri,
        CancellationToken ct)
    {
        // The payload is serialized once, outside the loop, and the same body string is sent on
        // every attempt.
        var payload = TeamtailorUploadMapper.BuildUploadRequest(candidateId, fileName, transientUri);
        var body = JsonSerializer.Serialize(payload, JsonOptions);
        HttpStatusCode? latestStatusCode = null;
        string? latestError = null;

        for (var attempt = 1; attempt <= MaxRetryAttempts; attempt++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, BuildUri("/v1/uploads"));
            ApplyCommonHeaders(request);
            request.Content = new StringContent(body, Encoding.UTF8, "application/vnd.api+json");

            using var response = await _client.SendAsync(request, ct).ConfigureAwait(false);
            latestStatusCode = response.StatusCode;
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                // A success with an empty or unexpected body still counts as success, with a null
                // upload id and a null URL.
                var parsed = JsonSerializer.Deserialize<CreateUploadResponseDocument>(json, JsonOptions);
                return new TeamtailorCvUploadResult(
                    true,
                    parsed?.Data?.Id,
                    parsed?.Data?.Attributes?.Url,
                    null,
                    response.StatusCode);
            }

            latestError = string.Format(L("TeamtailorUploadRequestFailedStatusFormat", "Teamtailor upload request failed with status {0}."), (int)response.StatusCode);
            if (_logger.IsEnabled(LogLevel.Warning))
            {
                _logger.LogWarning(
                    "Teamtailor upload creation failed (attempt {Attempt}/{MaxAttempts}) with status {StatusCode}.",
                    attempt,
                    MaxRetryAttempts,
                    (int)response.StatusCode);
            }

            if (!ShouldRetry(response.StatusCode) || attempt == MaxRetryAttempts)
            {
                break;
            }

            await Task.Delay(GetRetryDelay(response, attempt), ct).ConfigureAwait(false);
        }

        // Only the last attempt's status decides the message: a 503 followed by a 429 reports the
        // rate-limit text, while a 429 followed by a 503 reports the 503 status text.
        var message = latestStatusCode == HttpStatusCode.TooManyRequests
            ? L("TeamtailorUploadRateLimit", "Teamtailor rate limit reached. Please retry after a short delay.")
            : latestError ?? L("TeamtailorUploadFailed", "Teamtailor upload failed.");
        return new TeamtailorCvUploadResult(
            false,
            null,
            null,
            message,
            latestStatusCode);
    }

    private static string LocalizeConfigIssue(TeamtailorConfig.TeamtailorConfigIssue issue)
    {
        // Values outside the known cases fall back to the enum name.
        return issue switch
        {
            TeamtailorConfig.TeamtailorConfigIssue.BaseUrlMissing => L("TeamtailorConfigIssueBaseUrlMissing", "Base URL is missing"),
            TeamtailorConfig.TeamtailorConfigIssue.BaseUrlInvalid => L("TeamtailorConfigIssueBaseUrlInvalid", "Base URL is invalid"),
            TeamtailorConfig.TeamtailorConfigIssue.ApiVersionMissing => L("TeamtailorConfigIssueApiVersionMissing", "API version is missing"),
            TeamtailorConfig.TeamtailorConfigIssue.ApiKeyMissing => L("TeamtailorConfigIssueApiKeyMissing", "API key is missing"),
            TeamtailorConfig.TeamtailorConfigIssue.TimeoutInvalid => L("TeamtailorConfigIssueTimeoutInvalid", "Timeout seconds must be between 1 and 300"),
            _ => issue.ToString()
        };
    }

    private static string L(string key, string fallback) => ResourceText.L(key, fallback);

    private Uri BuildUri(string path)
    {
        var baseUrl = _config.BaseUrl.TrimEnd('/');
        return new Uri(baseUrl + path, UriKind.Absolute);
    }

    private void ApplyCommonHeaders(HttpRequestMessage request)
    {
        // Every request carries the API key in the Token scheme, the configured API version and a
        // JSON:API Accept header; the version header is added without format validation.
        request.Headers.Authorization = new AuthenticationHeaderValue("Token", $"token={_config.ApiKey}");
        request.Headers.TryAddWithoutValidation("X-Api-Version", _config.ApiVersion);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.api+json"));
    }

    private static HttpClient CreateClient(TeamtailorConfig config)
    {
        return new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds)
        };
    }

    private static bool ShouldRetry(HttpStatusCode statusCode)
    {
        // Only rate limiting (429) and server errors (500 and above) are retried; every other
        // failure status is final.
        return statusCode == HttpStatusCode.TooManyRequests || (int)statusCode >= 500;
    }

    private static TimeSpan GetRetryDelay(HttpResponseMessage response, int attempt)
    {
        // Server hints take priority over backoff, in this order: a positive Retry-After delta,
        // then a Retry-After date still in the future, then a positive integer X-Rate-Limit-Reset
        // read as seconds.
        if (response.Headers.RetryAfter?.Delta is { } deltaRetryAfter && deltaRetryAfter > TimeSpan.Zero)
        {
            return deltaRetryAfter;
        }

        if (response.Headers.RetryAfter?.Date is { } dateRetryAfter)
        {
            var delay = dateRetryAfter - DateTimeOffset.UtcNow;
            if (delay > TimeSpan.Zero)
            {
                return delay;
            }
        }

        if (response.Headers.TryGetValues("X-Rate-Limit-Reset", out var resetValues)
            && int.TryParse(resetValues.FirstOrDefault(), out var resetSeconds)
            && resetSeconds > 0)
        {
            return TimeSpan.FromSeconds(resetSeconds);
        }

        // The fallback delay doubles from 500 ms, so attempt 1 waits 500 ms and attempt 2 waits 1
        // s. The 10 s cap applies only to this computed value, not to delays taken from headers.
        var exponentialMultiplier = Math.Pow(2, Math.Max(0, attempt - 1));
        var fallbackDelay = TimeSpan.FromMilliseconds(DefaultBaseDelay.TotalMilliseconds * exponentialMultiplier);
        return fallbackDelay > MaxRetryDelay ? MaxRetryDelay : fallbackDelay;
    }

    /// <summary>
    /// Holds the outcome of the first step. A non-null TransientUri means success; otherwise the
    /// status code describes the last response, and ErrorMessage can still be null when a
    /// successful body carried no URI.
    /// </summary>
    private sealed record TransientUploadAttemptResult(string? TransientUri, string? ErrorMessage, HttpStatusCode? HttpStatusCode);
}
