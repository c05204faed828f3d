// Stand-in for servers this machine cannot reach: the AI chat providers (OpenAI, Azure OpenAI,
// Anthropic, Gemini, Ollama) and Teamtailor's upload API. One HTTP server on 127.0.0.1 that answers
// the paths and wire formats the project's own clients send and parse, computing each answer from
// the request. Not the real services: no model runs here and uploads live in memory.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Lordadex.Stubs;

public sealed class StubServer : IAsyncDisposable
{
    public const string DefaultApiKey = "stub-key";

    private readonly WebApplication _app;

    private StubServer(WebApplication app, string apiKey, TeamtailorStub teamtailor)
    {
        _app = app;
        ApiKey = apiKey;
        Teamtailor = teamtailor;
        BaseUrl = app.Urls.First().TrimEnd('/');
    }

    /// <summary>Like http://127.0.0.1:5123, with no trailing slash.</summary>
    public string BaseUrl { get; }

    /// <summary>The key every keyed route expects.</summary>
    public string ApiKey { get; }

    public TeamtailorStub Teamtailor { get; }

    /// <summary>How many requests the server has answered.</summary>
    public int RequestCount => _requestCount;

    private int _requestCount;

    public static async Task<StubServer> StartAsync(int port = 0, string apiKey = DefaultApiKey)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var teamtailor = new TeamtailorStub(apiKey);
        StubServer? server = null;
        app.Use(async (context, next) =>
        {
            Interlocked.Increment(ref server!._requestCount);
            await next(context);
        });
        AiProviderStub.Map(app, apiKey);
        teamtailor.Map(app);
        await app.StartAsync().ConfigureAwait(false);
        return server = new StubServer(app, apiKey, teamtailor);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }

    internal static IResult Error(int status, string message) =>
        Results.Json(new { error = new { message } }, statusCode: status);
}
