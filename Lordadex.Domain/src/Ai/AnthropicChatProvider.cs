/*
 * Sends a chat request through the Anthropic messages client, using the configured endpoint or the
 * client's default, and converts the result into an AiChatResponse. When the request carries an
 * output schema and the fallback rule approves, it retries once with the schema removed.
 */
namespace Lordadex.Domain.Ai;

public sealed class AnthropicChatProvider : IAiChatProvider
{
    public bool CanHandle(string providerName)
    {
        return string.Equals(providerName, AiProviders.Anthropic, StringComparison.OrdinalIgnoreCase);
    }

    public async Task<AiChatResponse> SendAsync(
        AiChatConfig config,
        string apiKey,
        AiChatRequest request,
        CancellationToken cancellationToken = default)
    {
        // A client is created for each call and disposed at the end; its timeout applies
        // separately to each of up to two requests.
        using var httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds)
        };

        var endpoint = string.IsNullOrWhiteSpace(config.Endpoint)
            ? AnthropicMessagesClient.DefaultEndpoint
            : config.Endpoint!.Trim();

        var providerRequest = new AnthropicMessagesRequest(
            endpoint,
            apiKey,
            request.SystemInstruction,
            request.UserPrompt,
            config.Model,
            request.Temperature,
            request.MaxTokens,
            request.OutputSchema?.CreateSchemaCopy());
        var result = await AnthropicMessagesClient
            .SendAsync(httpClient, providerRequest, cancellationToken)
            .ConfigureAwait(false);
        if (request.OutputSchema is not null &&
            StructuredOutputFallback.ShouldRetryWithoutSchema(result.Success, result.StatusCode))
        {
            result = await AnthropicMessagesClient
                .SendAsync(httpClient, providerRequest with { OutputSchema = null }, cancellationToken)
                .ConfigureAwait(false);
        }

        return new AiChatResponse(
            result.Success,
            result.Content,
            result.StatusCode,
            result.Success ? null : $"AI request failed with status {result.StatusCode}.",
            result.FinishReason,
            result.PromptTokens,
            result.CompletionTokens,
            result.TotalTokens,
            result.RawResponseBody);
    }
}
