/*
 * Sends one chat request to an OpenAI-style chat completions endpoint, including Azure
 * deployments, and maps the reply to an OpenAiCompatibleChatResult. SendAsync validates the
 * endpoint and key, builds the body with BuildPayload and adds credentials with
 * ApplyAuthentication. It reads the whole body before checking the status, so failed calls keep
 * the server's text. Successful bodies go to ParseChatCompletionResult, which reads only the first
 * choice and the usage counts through TryReadInt. BuildAzureChatCompletionsEndpoint is a
 * standalone helper that composes a deployment URL suitable for the request's Endpoint, and
 * nothing is stored between calls.
 */
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lordadex.Domain.Ai;

public static class OpenAiCompatibleChatClient
{
    public const string DefaultOpenAiChatCompletionsEndpoint = "https://api.openai.com/v1/chat/completions";
    /// <summary>
    /// This value is compared case-insensitively with the request's AuthHeaderName to choose
    /// key-header authentication, and it is also the header name actually sent.
    /// </summary>
    public const string AzureApiKeyHeaderName = "api-key";

    public static async Task<OpenAiCompatibleChatResult> SendAsync(
        HttpClient httpClient,
        OpenAiCompatibleChatRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(request);
        // A blank endpoint or key fails fast with an exception instead of returning a failed
        // result, and this happens before any request is built.
        if (string.IsNullOrWhiteSpace(request.Endpoint))
        {
            throw new ArgumentException("Endpoint cannot be empty.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.ApiKey))
        {
            throw new ArgumentException("ApiKey cannot be empty.", nameof(request));
        }

        var payload = BuildPayload(request);
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, request.Endpoint)
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")
        };

        // Credentials go on this message's headers, not on the HttpClient's defaults, so a shared
        // client keeps no key between calls.
        ApplyAuthentication(httpRequest, request);

        using var response = await httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // A non-success status returns a failed result instead of throwing, and the raw body is
        // kept for diagnosis.
        if (!response.IsSuccessStatusCode)
        {
            return new OpenAiCompatibleChatResult(
                IsSuccess: false,
                StatusCode: (int)response.StatusCode,
                Content: null,
                FinishReason: null,
                PromptTokens: null,
                CompletionTokens: null,
                TotalTokens: null,
                ResponseBody: body);
        }

        return ParseChatCompletionResult(body, (int)response.StatusCode);
    }

    public static string BuildAzureChatCompletionsEndpoint(
        string endpoint,
        string deployment,
        string apiVersion = "2024-10-21")
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            throw new ArgumentException("Endpoint cannot be empty.", nameof(endpoint));
        }

        if (string.IsNullOrWhiteSpace(deployment))
        {
            throw new ArgumentException("Deployment cannot be empty.", nameof(deployment));
        }

        // Surrounding spaces and trailing slashes are removed, so a base URL ending in '/' does
        // not produce a doubled slash before /openai/deployments/.
        var trimmedEndpoint = endpoint.Trim().TrimEnd('/');
        // An endpoint that already names a deployment path is kept as is and only gets the
        // api-version query when it has none, so the deployment argument is ignored in that case.
        if (trimmedEndpoint.Contains("/openai/deployments/", StringComparison.OrdinalIgnoreCase))
        {
            // The api-version check is a case-insensitive substring match anywhere in the endpoint
            // text.
            return trimmedEndpoint.Contains("api-version=", StringComparison.OrdinalIgnoreCase)
                ? trimmedEndpoint
                : trimmedEndpoint + "?api-version=" + apiVersion;
        }

        // Only the deployment name is trimmed here; apiVersion is inserted exactly as given.
        return $"{trimmedEndpoint}/openai/deployments/{deployment.Trim()}/chat/completions?api-version={apiVersion}";
    }

    private static void ApplyAuthentication(HttpRequestMessage request, OpenAiCompatibleChatRequest options)
    {
        // Any other value, including null or empty, falls through to a Bearer Authorization header
        // that carries the same key.
        if (string.Equals(options.AuthHeaderName, AzureApiKeyHeaderName, StringComparison.OrdinalIgnoreCase))
        {
            request.Headers.Add(AzureApiKeyHeaderName, options.ApiKey);
            return;
        }

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options.ApiKey);
    }

    private static JsonObject BuildPayload(OpenAiCompatibleChatRequest request)
    {
        // Exactly two messages are sent, system first and user second, and their content values
        // are passed as given.
        var payload = new JsonObject
        {
            ["messages"] = new JsonArray
            {
                new JsonObject
                {
                    ["role"] = "system",
                    ["content"] = request.SystemInstruction
                },
                new JsonObject
                {
                    ["role"] = "user",
                    ["content"] = request.UserPrompt
                }
            }
        };

        if (request.Temperature is { } temperature)
        {
            payload["temperature"] = temperature;
        }

        // The model field is sent only when it is requested and non-blank, so endpoints that
        // identify the model another way can leave it out.
        if (request.IncludeModelInBody && !string.IsNullOrWhiteSpace(request.Model))
        {
            payload["model"] = request.Model.Trim();
        }

        if (request.MaxTokens is { } maxTokens)
        {
            payload["max_tokens"] = maxTokens;
        }

        if (request.ResponseFormat is not null)
        {
            // Round-tripping through JSON text gives a separate node with no parent, so the
            // caller's ResponseFormat is not moved into this payload.
            payload["response_format"] = JsonNode.Parse(request.ResponseFormat.ToJsonString());
        }

        return payload;
    }

    private static OpenAiCompatibleChatResult ParseChatCompletionResult(string responseBody, int statusCode)
    {
        try
        {
            var root = JsonNode.Parse(responseBody);
            // A body with no choices array, or with an empty one, still counts as success, but
            // every parsed field is null.
            if (root?["choices"] is not JsonArray choices || choices.Count == 0)
            {
                return new OpenAiCompatibleChatResult(
                    IsSuccess: true,
                    StatusCode: statusCode,
                    Content: null,
                    FinishReason: null,
                    PromptTokens: null,
                    CompletionTokens: null,
                    TotalTokens: null,
                    ResponseBody: responseBody);
            }

            // Only the first choice is read; any further choices remain visible only in
            // ResponseBody.
            var firstChoice = choices[0];
            var content = firstChoice?["message"]?["content"]?.GetValue<string>();
            var finishReason = firstChoice?["finish_reason"]?.GetValue<string>();
            // Each usage count is read on its own. total_tokens is taken as reported rather than
            // summed as in the Ollama client, so it can be present while the other two counts are
            // null.
            var promptTokens = TryReadInt(root["usage"]?["prompt_tokens"]);
            var completionTokens = TryReadInt(root["usage"]?["completion_tokens"]);
            var totalTokens = TryReadInt(root["usage"]?["total_tokens"]);

            return new OpenAiCompatibleChatResult(
                IsSuccess: true,
                StatusCode: statusCode,
                Content: content,
                FinishReason: finishReason,
                PromptTokens: promptTokens,
                CompletionTokens: completionTokens,
                TotalTokens: totalTokens,
                ResponseBody: responseBody);
        }
        catch (JsonException)
        {
            // Malformed JSON keeps IsSuccess true because the HTTP exchange succeeded; only
            // ResponseBody is filled.
            return new OpenAiCompatibleChatResult(
                IsSuccess: true,
                StatusCode: statusCode,
                Content: null,
                FinishReason: null,
                PromptTokens: null,
                CompletionTokens: null,
                TotalTokens: null,
                ResponseBody: responseBody);
        }
    }

    /// <summary>
    /// A JSON number or a numeric string is accepted, so "128" gives 128. Anything else gives null,
    /// including numbers outside int range.
    /// </summary>
    private static int? TryReadInt(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }

        if (value.TryGetValue<int>(out var directInt))
        {
            return directInt;
        }

        if (value.TryGetValue<string>(out var raw) &&
            !string.IsNullOrWhiteSpace(raw) &&
            int.TryParse(raw, out var parsed))
        {
            return parsed;
        }

        return null;
    }
}
