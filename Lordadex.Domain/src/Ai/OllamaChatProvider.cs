/*
 * Adapts the shared chat request to Ollama's generate client, choosing the endpoint and output
 * format from config and request. When a schema was given and StructuredOutputFallback says so, it
 * resends with plain JSON format.
 */
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Lordadex.Domain.Ai;

public sealed class OllamaChatProvider : IAiChatProvider
{
    public bool CanHandle(string providerName)
        => string.Equals(providerName, AiProviders.Ollama, StringComparison.OrdinalIgnoreCase);

    public async Task<AiChatResponse> SendAsync(
        AiChatConfig config,
        string? apiKey,
        AiChatRequest request,
        CancellationToken cancellationToken = default)
    {
        // A client is created per call so that each call gets its own timeout from
        // config.TimeoutSeconds.
        using var httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds)
        };

        var endpoint = string.IsNullOrWhiteSpace(config.Endpoint)
            ? OllamaGenerateClient.DefaultEndpoint
            : config.Endpoint.Trim();

        // A schema takes priority; the plain "json" format is used only when there is no schema
        // and JSON is required, and otherwise format stays null.
        JsonNode? format = request.OutputSchema?.CreateSchemaCopy();
        if (format is null && request.RequireJsonResponse)
        {
            format = JsonValue.Create("json");
        }

        var providerRequest = new OllamaGenerateRequest(
            endpoint,
            config.Model,
            request.SystemInstruction,
            request.UserPrompt,
            false,
            format,
            request.Temperature,
            request.MaxTokens);

        var result = await OllamaGenerateClient.SendAsync(httpClient, providerRequest, cancellationToken).ConfigureAwait(false);

        if (request.OutputSchema is not null && StructuredOutputFallback.ShouldRetryWithoutSchema(result.IsSuccess, result.StatusCode))
        {
            // The retry keeps every other field and replaces only the format, and its result
            // overwrites the first one.
            var fallbackRequest = providerRequest with { Format = JsonValue.Create("json") };
            result = await OllamaGenerateClient.SendAsync(httpClient, fallbackRequest, cancellationToken).ConfigureAwait(false);
        }

        return new AiChatResponse(
            result.IsSuccess,
            result.Response,
            result.StatusCode,
            result.IsSuccess ? null : $"AI request failed with status {result.StatusCode}.",
            result.DoneReason,
            result.PromptEvalCount,
            result.EvalCount,
            result.TotalTokens,
            result.ResponseBody);
    }
}
