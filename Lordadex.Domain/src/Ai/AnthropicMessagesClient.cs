/*
 * Builds a single-turn request for the Anthropic Messages API, posts it through a caller-supplied
 * HttpClient and turns the reply into an AnthropicMessagesResult. SendAsync assembles the JSON
 * body and headers, returns early on a non-success status, and otherwise hands the body to Parse,
 * which joins text blocks and reads the stop reason and token usage through TryReadInt. Every
 * result keeps the raw response body.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lordadex.Domain.Ai;

public static class AnthropicMessagesClient
{
    public const string DefaultEndpoint = "https://api.anthropic.com/v1/messages";
    private const string AnthropicVersion = "2023-06-01";

    public static async Task<AnthropicMessagesResult> SendAsync(
        HttpClient httpClient,
        AnthropicMessagesRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(request);

        // The prompt is sent as one user message, and MaxTokens falls back to 1024 when the
        // request leaves it null.
        var requestBody = new JsonObject
        {
            ["model"] = request.Model.Trim(),
            ["max_tokens"] = request.MaxTokens ?? 1024,
            ["system"] = request.SystemInstruction,
            ["messages"] = new JsonArray
            {
                new JsonObject
                {
                    ["role"] = "user",
                    ["content"] = request.UserPrompt,
                },
            },
        };

        if (request.Temperature is { } temperature)
        {
            requestBody["temperature"] = temperature;
        }

        // The schema is deep-cloned because a JsonNode can have only one parent, so attaching the
        // caller's node directly could throw.
        if (request.OutputSchema is not null)
        {
            requestBody["output_config"] = new JsonObject
            {
                ["format"] = new JsonObject
                {
                    ["type"] = "json_schema",
                    ["schema"] = request.OutputSchema.DeepClone(),
                },
            };
        }

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, request.Endpoint)
        {
            Content = new StringContent(requestBody.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        httpRequest.Headers.Add("x-api-key", request.ApiKey);
        httpRequest.Headers.Add("anthropic-version", AnthropicVersion);

        using var response = await httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that error responses keep their payload.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Failures skip parsing, so content, stop reason and token counts stay null.
            return new AnthropicMessagesResult(false, (int)response.StatusCode, null, null, null, null, null, responseBody);
        }

        return Parse(responseBody, (int)response.StatusCode);
    }

    private static AnthropicMessagesResult Parse(string responseBody, int statusCode)
    {
        try
        {
            var node = JsonNode.Parse(responseBody);
            string? content = null;
            // Non-blank text blocks are concatenated with no separator: blocks "Hel" and "lo" give
            // "Hello".
            if (node?["content"] is JsonArray contentItems)
            {
                foreach (var item in contentItems)
                {
                    var text = item?["text"]?.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        content = string.IsNullOrWhiteSpace(content) ? text : content + text;
                    }
                }
            }

            var stopReason = node?["stop_reason"]?.GetValue<string>();
            var inputTokens = TryReadInt(node?["usage"]?["input_tokens"]);
            var outputTokens = TryReadInt(node?["usage"]?["output_tokens"]);
            // The total is set only when both counts were read, so 12 and 30 give 42, and a
            // missing count gives null.
            return new AnthropicMessagesResult(
                true,
                statusCode,
                content,
                stopReason,
                inputTokens,
                outputTokens,
                inputTokens is null || outputTokens is null ? null : inputTokens + outputTokens,
                responseBody);
        }
        catch (JsonException)
        {
            // Malformed JSON from a successful status still reports success, but with every parsed
            // field null.
            return new AnthropicMessagesResult(true, statusCode, null, null, null, null, null, responseBody);
        }
    }

    /// <summary>
    /// Accepts a JSON integer or a string holding one, such as "42"; missing nodes, objects and
    /// other values give null.
    /// </summary>
    private static int? TryReadInt(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }

        if (value.TryGetValue<int>(out var intValue))
        {
            return intValue;
        }

        return value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text) && int.TryParse(text, out var parsedIntValue)
            ? parsedIntValue
            : null;
    }
}
