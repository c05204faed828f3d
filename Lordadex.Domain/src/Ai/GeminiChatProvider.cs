/*
 * Sends Gemini chat requests through GeminiGenerateContentClient, creating a fresh HttpClient per
 * call with the configured timeout. It maps the shared AiChatRequest onto a Gemini request,
 * retries once without the schema when StructuredOutputFallback says so, and converts the reply
 * into an AiChatResponse.
 */
namespace Lordadex.Domain.Ai;

public sealed class GeminiChatProvider : IAiChatProvider
{
    public bool CanHandle(string providerName)
        => string.Equals(providerName, AiProviders.Gemini, StringComparison.OrdinalIgnoreCase);

    public async Task<AiChatResponse> SendAsync(AiChatConfig config, string apiKey, AiChatRequest request, CancellationToken cancellationToken = default)
    {
        using var httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds),
        };
        // A blank endpoint falls back to the client's default base endpoint, and any other value
        // is trimmed.
        var endpoint = string.IsNullOrWhiteSpace(config.Endpoint)
            ? GeminiGenerateContentClient.DefaultBaseEndpoint
            : config.Endpoint.Trim();
        // A JSON response is requested when asked for explicitly or whenever a schema is supplied.
        var providerRequest = new GeminiGenerateContentRequest(
            endpoint,
            apiKey,
            config.Model,
            request.SystemInstruction,
            request.UserPrompt,
            request.Temperature,
            request.MaxTokens,
            request.RequireJsonResponse || request.OutputSchema is not null,
            request.OutputSchema?.CreateSchemaCopy());
        var providerResponse = await GeminiGenerateContentClient.SendAsync(httpClient, providerRequest, cancellationToken).ConfigureAwait(false);
        // The retry clears only OutputSchema, so the JSON-response flag stays set, and its result
        // replaces the first.
        if (request.OutputSchema is not null && StructuredOutputFallback.ShouldRetryWithoutSchema(providerResponse.Success, providerResponse.StatusCode))
        {
            providerResponse = await GeminiGenerateContentClient.SendAsync(httpClient, providerRequest with { OutputSchema = null }, cancellationToken).ConfigureAwait(false);
        }

        // The error message exists only on failure and is built from the status code alone.
        return new AiChatResponse(
            providerResponse.Success,
            providerResponse.Content,
            providerResponse.StatusCode,
            providerResponse.Success ? null : $"AI request failed with status {providerResponse.StatusCode}.",
            providerResponse.FinishReason,
            providerResponse.PromptTokens,
            providerResponse.CompletionTokens,
            providerResponse.TotalTokens,
            providerResponse.RawResponseBody);
    }
}
