/*
 * Drives the CV upload path against a shared HTTP stub server from StubFixture, and against
 * scripted or never-answering message handlers. TeamtailorCvUploadService makes two requests per
 * upload: a transient file upload, then the upload record. ExternalDocumentUploadService routes
 * each request to the registered service for its provider. The fixture's server and request
 * counter are shared by every test in the class, so tests read RequestCount first and compare the
 * difference.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using Lordadex.Domain.Integrations;
using Lordadex.Domain.Integrations.Teamtailor;
using Lordadex.Domain.Integrations.Webcruiter;
using Lordadex.Shared;

namespace Lordadex.Tests.Domain;

public class CvUploadTests(StubFixture stub) : IClassFixture<StubFixture>
{
    /// <summary>
    /// ApiKey defaults to the stub's key. Passing another key, as the 401 test does, draws a
    /// refusal from the stub.
    /// </summary>
    private TeamtailorConfig Config(string? key = null) =>
        new() { Enabled = true, BaseUrl = stub.Server.BaseUrl + "/", ApiKey = key ?? stub.Server.ApiKey };

    private static MemoryStream Cv(string text = "Mitt CV") => new(Encoding.UTF8.GetBytes(text));

    /// <summary>Answers with the given statuses in turn and counts the sends.</summary>
    private sealed class ScriptedHandler(params Func<HttpResponseMessage>[] responses) : HttpMessageHandler
    {
        public int Sends { get; private set; }

        /// <summary>
        /// Math.Min clamps the index, so the last scripted answer repeats once the script runs out;
        /// with one entry, every send gets that answer. Each answer is built fresh by its factory,
        /// so no HttpResponseMessage is handed out twice.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(responses[Math.Min(Sends++, responses.Length - 1)]());
    }

    /// <summary>Never answers; a send ends only when its token is cancelled.</summary>
    private sealed class SilentHandler : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // An infinite Task.Delay ends only by throwing on cancellation, so the next line is
            // never reached.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            throw new UnreachableException();
        }
    }

    /// <summary>
    /// Returns a factory rather than a response, so ScriptedHandler can build a new message per
    /// send. A retryAfter value becomes a delta-seconds Retry-After header.
    /// </summary>
    private static Func<HttpResponseMessage> Status(HttpStatusCode code, TimeSpan? retryAfter = null, string body = "{}") => () =>
    {
        var response = new HttpResponseMessage(code) { Content = new StringContent(body) };
        if (retryAfter is { } delay)
        {
            response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(delay);
        }

        return response;
    };

    [Fact]
    public async Task A_cv_is_uploaded_to_a_candidate_in_two_steps()
    {
        var service = new TeamtailorCvUploadService(Config());
        var content = Cv("Kari Nordmann CV");
        // Moving the position to 5 does not shorten the upload. The stored bytes are the whole
        // text, so the service reads from the start.
        content.Position = 5;

        // The candidate id and file name are padded with spaces and come out trimmed.
        var result = await service.UploadCandidateCvAsync(" 42 ", " cv.pdf ", content);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(HttpStatusCode.Created, result.HttpStatusCode);
        var stored = Assert.Single(stub.Server.Teamtailor.Uploads, u => u.Id == result.UploadId);
        Assert.Equal(("42", "cv.pdf", "Kari Nordmann CV"), (stored.CandidateId, stored.FileName, Encoding.UTF8.GetString(stored.Content)));
        // The file URL is built from the stub's base URL, uploads, the upload id and the file
        // name.
        Assert.Equal($"{stub.Server.BaseUrl}/uploads/{result.UploadId}/cv.pdf", result.UploadedFileUrl);
    }

    [Fact]
    public async Task Upload_is_routed_to_the_registered_provider()
    {
        // Only the Teamtailor service is registered, while Webcruiter is passed as the default
        // provider.
        var uploads = new ExternalDocumentUploadService([new TeamtailorCvUploadService(Config())], ExternalRecruitmentProvider.Webcruiter);

        var result = await uploads.UploadAsync(new ExternalDocumentUploadRequest(ExternalRecruitmentProvider.Teamtailor, "7", "cv.pdf", Cv()));
        var missing = await uploads.UploadAsync(new ExternalDocumentUploadRequest(ExternalRecruitmentProvider.Webcruiter, "7", "cv.pdf", Cv()));

        Assert.Equal((ExternalRecruitmentProvider.Teamtailor, true, HttpStatusCode.Created), (result.Provider, result.Success, result.StatusCode));
        Assert.Contains(stub.Server.Teamtailor.Uploads, u => u.Id == result.UploadId && u.CandidateId == "7");
        Assert.NotNull(result.FileUrl);
        // A provider with no registered service gives a failed result with status 501 rather than
        // an exception.
        Assert.Equal((false, HttpStatusCode.NotImplemented), (missing.Success, missing.StatusCode));
        Assert.Equal([ExternalRecruitmentProvider.Teamtailor], uploads.GetEnabledProviders());
        // A registered provider is preferred as the default. With none registered, the given
        // default comes back.
        Assert.Equal(ExternalRecruitmentProvider.Teamtailor, uploads.GetDefaultProvider());
        Assert.Equal(ExternalRecruitmentProvider.Webcruiter, new ExternalDocumentUploadService([], ExternalRecruitmentProvider.Webcruiter).GetDefaultProvider());
        // A default IntegrationsConfig enables nothing. With both enabled, the list is Teamtailor
        // then Webcruiter.
        Assert.Empty(new IntegrationsConfig().GetEnabledProviders());
        Assert.Equal([ExternalRecruitmentProvider.Teamtailor, ExternalRecruitmentProvider.Webcruiter],
            new IntegrationsConfig { Webcruiter = new WebcruiterConfig { Enabled = true }, Teamtailor = Config() }.GetEnabledProviders());
    }

    [Fact]
    public async Task Refusals_come_before_any_call()
    {
        var before = stub.Server.RequestCount;
        async Task<string?> Refusal(TeamtailorConfig config, string candidate = "1", string file = "cv.pdf", Stream? content = null)
        {
            // A plain HttpClient is used. The unchanged counter at the end shows that each refusal
            // happens before any request.
            var result = await new TeamtailorCvUploadService(config, new HttpClient()).UploadCandidateCvAsync(candidate, file, content ?? Cv());
            Assert.False(result.Success);
            return result.ErrorMessage;
        }

        Assert.Equal("Teamtailor integration is disabled.", await Refusal(Config().WithEnabled(false)));
        // Every config problem is reported at once after a single prefix, joined by commas: a
        // blank base URL, an empty API version, no key, and a timeout of 0, which lies outside 1
        // to 300.
        Assert.Equal("Invalid Teamtailor configuration: Base URL is missing, API version is missing, API key is missing, Timeout seconds must be between 1 and 300.",
            await Refusal(new TeamtailorConfig { Enabled = true, BaseUrl = " ", ApiVersion = "", TimeoutSeconds = 0 }));
        // An http URL to example.com is refused as invalid, while the http loopback IPv6 URL with
        // a port below validates.
        Assert.Equal("Invalid Teamtailor configuration: Base URL is invalid.", await Refusal(new TeamtailorConfig { Enabled = true, BaseUrl = "http://example.com", ApiKey = "k" }));
        Assert.Equal("Candidate id is required.", await Refusal(Config(), candidate: " "));
        Assert.Equal("File name is required.", await Refusal(Config(), file: ""));
        // A null stream and a disposed one give separate messages; a disposed MemoryStream reports
        // CanRead as false.
        Assert.Equal("Content stream is required.", (await new TeamtailorCvUploadService(Config()).UploadCandidateCvAsync("1", "cv.pdf", null!)).ErrorMessage);
        var closed = Cv();
        closed.Dispose();
        Assert.Equal("Content stream is not readable.", await Refusal(Config(), content: closed));
        Assert.True(new TeamtailorConfig { Enabled = true, BaseUrl = "http://[::1]:8080", ApiKey = "k" }.TryValidate(out _));

        // A Webcruiter request sent to the Teamtailor service fails with 400, and the result
        // echoes the request's provider.
        var mismatch = await new TeamtailorCvUploadService(Config()).UploadAsync(new ExternalDocumentUploadRequest(ExternalRecruitmentProvider.Webcruiter, "1", "cv.pdf", Cv()));
        Assert.Equal((ExternalRecruitmentProvider.Webcruiter, false, HttpStatusCode.BadRequest), (mismatch.Provider, mismatch.Success, mismatch.StatusCode));
        Assert.Equal(before, stub.Server.RequestCount);
    }

    [Fact]
    public async Task A_wrong_key_is_refused_with_401_and_not_retried()
    {
        var before = stub.Server.RequestCount;
        var result = await new TeamtailorCvUploadService(Config("wrong")).UploadCandidateCvAsync("1", "cv.pdf", Cv());

        // The message shows the 401 comes from the first step, and the single request shows it is
        // not retried.
        Assert.Equal((false, HttpStatusCode.Unauthorized, "Teamtailor transient upload failed with status 401."), (result.Success, result.HttpStatusCode, result.ErrorMessage));
        Assert.Equal(1, stub.Server.RequestCount - before);
    }

    [Fact]
    public async Task Busy_answers_are_retried_up_to_three_sends_honouring_Retry_After()
    {
        // The one scripted 429 repeats on every send. The service stops after three sends and
        // reports the rate-limit message with status 429.
        var limited = new ScriptedHandler(Status(HttpStatusCode.TooManyRequests));
        var result = await new TeamtailorCvUploadService(Config(), new HttpClient(limited)).UploadCandidateCvAsync("1", "cv.pdf", Cv());
        Assert.Equal((3, HttpStatusCode.TooManyRequests), (limited.Sends, result.HttpStatusCode));
        Assert.Equal("Teamtailor rate limit reached during transient upload. Please try again shortly.", result.ErrorMessage);

        // The sends come in this order: 503 with a one-second Retry-After, 201 for the transient
        // step, 429 with no header, and 201 with the record. Four sends succeed although three is
        // the cap, so the cap applies to each step separately; the id and URL come from the data
        // object of the last answer.
        var recovering = new ScriptedHandler(
            Status(HttpStatusCode.ServiceUnavailable, TimeSpan.FromSeconds(1)),
            Status(HttpStatusCode.Created, body: """{"uri":"t1"}"""),
            Status(HttpStatusCode.TooManyRequests),
            Status(HttpStatusCode.Created, body: """{"data":{"id":"9","attributes":{"url":"u9"}}}"""));
        var clock = Stopwatch.StartNew();
        var ok = await new TeamtailorCvUploadService(Config(), new HttpClient(recovering)).UploadCandidateCvAsync("1", "cv.pdf", Cv());
        // The elapsed time must reach 1.4 s, so the retries do wait, for at least the one second
        // that Retry-After asks.
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(1.4), clock.Elapsed.ToString());
        Assert.Equal((true, "9", "u9", 4), (ok.Success, ok.UploadId, ok.UploadedFileUrl, recovering.Sends));

        // After a successful transient step, a 422 on the record step ends the upload at two
        // sends, so that status is not retried.
        var refused = new ScriptedHandler(Status(HttpStatusCode.Created, body: """{"uri":"t1"}"""), Status(HttpStatusCode.UnprocessableEntity));
        var failed = await new TeamtailorCvUploadService(Config(), new HttpClient(refused)).UploadCandidateCvAsync("1", "cv.pdf", Cv());
        Assert.Equal((2, "Teamtailor upload request failed with status 422."), (refused.Sends, failed.ErrorMessage));
    }

    [Fact]
    public async Task A_client_timeout_is_a_failed_result_and_only_the_callers_cancellation_throws()
    {
        // HttpClient's own 200 ms timeout comes back as a failed result whose message names
        // HttpClient.Timeout.
        var timedOut = await new TeamtailorCvUploadService(Config(), new HttpClient(new SilentHandler()) { Timeout = TimeSpan.FromMilliseconds(200) })
            .UploadCandidateCvAsync("1", "cv.pdf", Cv());
        Assert.False(timedOut.Success);
        Assert.Contains("HttpClient.Timeout", timedOut.ErrorMessage);

        // A caller's token that cancels after 200 ms is rethrown instead of being turned into a
        // result.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new TeamtailorCvUploadService(Config(), new HttpClient(new SilentHandler())).UploadCandidateCvAsync("1", "cv.pdf", Cv(), cancel.Token));
    }

    [Fact]
    public void The_upload_document_and_the_webcruiter_mapping()
    {
        // The expected JSON nests the type and the dashed attribute names under data, and links
        // the candidate through relationships.
        var json = JsonSerializer.Serialize(TeamtailorUploadMapper.BuildUploadRequest("42", "cv.pdf", "https://t/1"), JsonSerializerOptionHelper.PropertyNameCaseInsensitive);
        Assert.Equal("""{"data":{"type":"uploads","attributes":{"transient-uri":"https://t/1","file-name":"cv.pdf"},"relationships":{"candidate":{"data":{"id":"42","type":"candidates"}}}}}""", json);

        var content = Cv("abc");
        // With the position at 2, the base64 still covers all three bytes abc as YWJj, and the
        // position is 2 afterwards; the mapper reads from the start and restores the position.
        content.Position = 2;
        var request = WebcruiterUploadMapper.ToProviderRequest(new ExternalDocumentUploadRequest(ExternalRecruitmentProvider.Webcruiter, "c1", "cv.pdf", content, "CV"));
        Assert.Equal(("c1", "cv.pdf", "CV", "YWJj", 2L), (request.CandidateExternalId, request.FileName, request.DocumentType, request.FileContentBase64, content.Position));

        // Success maps to 200 with the id and URL, and failure maps to 400 and carries the
        // message.
        var ok = WebcruiterUploadMapper.ToExternalResult(new(true, "u1", "f1", null));
        var failed = WebcruiterUploadMapper.ToExternalResult(new(false, null, null, "nei"));
        Assert.Equal((ExternalRecruitmentProvider.Webcruiter, "u1", "f1", HttpStatusCode.OK), (ok.Provider, ok.UploadId, ok.FileUrl, ok.StatusCode));
        Assert.Equal((false, "nei", HttpStatusCode.BadRequest), (failed.Success, failed.Message, failed.StatusCode));
    }
}
