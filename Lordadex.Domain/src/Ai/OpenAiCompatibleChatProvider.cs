/*
 * Sends a chat request to OpenAI or Azure OpenAI through a shared client. SendAsync builds the
 * endpoint and authentication style from the config and picks a response format from the request:
 * strict JSON schema, plain JSON object, or none. It then sends once. If a schema request fails
 * with 400, 404 or 422, it retries once with a JSON-object format on the same HttpClient before
 * mapping the result to AiChatResponse.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Lordadex.Domain.Ai;

public sealed class OpenAiCompatibleChatProvider : IAiChatProvider
{
    public bool CanHandle(string providerName)
    {
        return string.Equals(providerName, AiProviders.OpenAi, StringComparison.OrdinalIgnoreCase)
            || string.Equals(providerName, AiProviders.AzureOpenAi, StringComparison.OrdinalIgnoreCase);
    }

    public async Task<AiChatResponse> SendAsync(
        AiChatConfig config,
        string apiKey,
        AiChatRequest request,
        CancellationToken cancellationToken = default)
    {
        // A new HttpClient is created per call and disposed on return, and its timeout from
        // config.TimeoutSeconds applies to each send, including the retry.
        using var httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds)
        };

        // Azure is detected from config.Provider, not from the name given to CanHandle, and it
        // changes the endpoint, the auth header and whether the model goes in the body.
        var isAzure = string.Equals(config.Provider, AiProviders.AzureOpenAi, StringComparison.OrdinalIgnoreCase);
        // Azure builds its URL from endpoint, model and API version; otherwise a blank endpoint
        // falls back to the default OpenAI URL and a non-blank one is trimmed.
        var endpoint = isAzure
            ? OpenAiCompatibleChatClient.BuildAzureChatCompletionsEndpoint(config.Endpoint, config.Model, config.ApiVersion)
            : string.IsNullOrWhiteSpace(config.Endpoint)
                ? OpenAiCompatibleChatClient.DefaultOpenAiChatCompletionsEndpoint
                : config.Endpoint.Trim();

        JsonObject? responseFormat = null;
        // A schema takes precedence over RequireJsonResponse; with neither, ResponseFormat stays
        // null and no format is requested.
        if (request.OutputSchema is not null)
        {
            responseFormat = new JsonObject
            {
                ["type"] = "json_schema",
                ["json_schema"] = new JsonObject
                {
                    ["name"] = request.OutputSchema.Name,
                    ["strict"] = true,
                    ["schema"] = request.OutputSchema.CreateSchemaCopy()
                }
            };
        }
        else if (request.RequireJsonResponse)
        {
            responseFormat = new JsonObject { ["type"] = "json_object" };
        }

        // Azure already passes the model into the URL builder, so it is left out of the body, and
        // Azure uses its own key header instead of Authorization.
        var chatRequest = new OpenAiCompatibleChatRequest(
            endpoint,
            apiKey,
            request.SystemInstruction,
            request.UserPrompt,
            config.Model,
            request.Temperature,
            request.MaxTokens,
            IncludeModelInBody: !isAzure,
            AuthHeaderName: isAzure ? OpenAiCompatibleChatClient.AzureApiKeyHeaderName : "Authorization",
            ResponseFormat: responseFormat);

        var result = await OpenAiCompatibleChatClient.SendAsync(httpClient, chatRequest, cancellationToken).ConfigureAwait(false);

        // The retry runs only when a schema was sent and the first call failed with a status
        // accepted below, so there is at most one retry.
        if (request.OutputSchema is not null &&
            StructuredOutputFallback.ShouldRetryWithoutSchema(result.IsSuccess, result.StatusCode))
        {
            // The with-copy keeps endpoint, key, prompts and limits and only swaps the format to
            // json_object.
            var retryRequest = chatRequest with
            {
                ResponseFormat = new JsonObject { ["type"] = "json_object" }
            };

            result = await OpenAiCompatibleChatClient.SendAsync(httpClient, retryRequest, cancellationToken)
                .ConfigureAwait(false);
        }

        // Reflects the last attempt; the error text is null on success, otherwise for example "AI
        // request failed with status 400."
        return new AiChatResponse(
            result.IsSuccess,
            result.Content,
            result.StatusCode,
            result.IsSuccess ? null : $"AI request failed with status {result.StatusCode}.",
            result.FinishReason,
            result.PromptTokens,
            result.CompletionTokens,
            result.TotalTokens,
            result.ResponseBody);
    }
}

internal static class StructuredOutputFallback
{
    /// <summary>
    /// Only some deployed models support json_schema. Retry with json_object on parameter/validation errors.
    /// </summary>
    public static bool ShouldRetryWithoutSchema(bool success, int statusCode)
    {
        if (success)
        {
            return false;
        }

        // A 401 or 500, for example, returns false, so auth and server errors are not retried.
        return statusCode is 400 or 404 or 422;
    }
}
