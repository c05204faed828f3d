/*
 * Sends one system instruction and one user prompt to a Gemini generateContent endpoint and turns
 * the reply into a GeminiGenerateContentResult. SendAsync builds the URL with BuildEndpoint, fills
 * an optional generation config, posts JSON with the API key header, and hands any successful body
 * to Parse. Parse joins the text parts of the first candidate and reads token counts through
 * TryReadInt. A non-success status skips parsing and returns only the status and raw body.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lordadex.Domain.Ai;

public static class GeminiGenerateContentClient
{
    public const string DefaultBaseEndpoint = "https://generativelanguage.googleapis.com/v1beta/models";

    public static async Task<GeminiGenerateContentResult> SendAsync(
        HttpClient httpClient,
        GeminiGenerateContentRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(request);

        var endpoint = BuildEndpoint(request.BaseEndpoint, request.Model);
        // Optional settings are added only when set, so with none of them the payload carries an
        // empty generationConfig object.
        var generationConfig = new JsonObject();
        if (request.Temperature is { } temperature)
        {
            generationConfig["temperature"] = temperature;
        }

        if (request.MaxOutputTokens is { } maxOutputTokens)
        {
            generationConfig["maxOutputTokens"] = maxOutputTokens;
        }

        if (request.RequireJsonResponse)
        {
            generationConfig["responseMimeType"] = "application/json";
        }

        if (request.OutputSchema is not null)
        {
            // The schema is cloned because a JsonNode can have only one parent, and attaching the
            // caller's node here would tie it to this payload.
            generationConfig["responseJsonSchema"] = request.OutputSchema.DeepClone();
        }

        var payload = new JsonObject
        {
            ["systemInstruction"] = new JsonObject
            {
                ["parts"] = new JsonArray
                {
                    new JsonObject
                    {
                        ["text"] = request.SystemInstruction
                    }
                }
            },
            ["contents"] = new JsonArray
            {
                new JsonObject
                {
                    ["role"] = "user",
                    ["parts"] = new JsonArray
                    {
                        new JsonObject
                        {
                            ["text"] = request.UserPrompt
                        }
                    }
                }
            },
            ["generationConfig"] = generationConfig
        };

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")
        };
        httpRequest.Headers.TryAddWithoutValidation("x-goog-api-key", request.ApiKey);

        using var response = await httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that failed calls still return the raw error
        // text.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return new GeminiGenerateContentResult(false, (int)response.StatusCode, null, null, null, null, null, responseBody);
        }

        return Parse(responseBody, (int)response.StatusCode);
    }

    public static string BuildEndpoint(string baseEndpoint, string model)
    {
        var trimmedEndpoint = baseEndpoint.Trim().TrimEnd('/');
        return $"{trimmedEndpoint}/{model.Trim()}:generateContent";
    }

    private static GeminiGenerateContentResult Parse(string responseBody, int statusCode)
    {
        try
        {
            var root = JsonNode.Parse(responseBody);
            // Only the first candidate is read; a missing or empty candidates array leaves content
            // and finish reason null.
            var firstCandidate = root?["candidates"]?[0];
            string? content = null;
            if (firstCandidate?["content"]?["parts"] is JsonArray parts)
            {
                foreach (var part in parts)
                {
                    var text = part?["text"]?.GetValue<string>();
                    // Whitespace-only parts are dropped and the rest are joined with no separator,
                    // so parts "Hel", " " and "lo" give "Hello".
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }

                    content = string.IsNullOrWhiteSpace(content) ? text : content + text;
                }
            }

            var promptTokens = TryReadInt(root?["usageMetadata"]?["promptTokenCount"]);
            var completionTokens = TryReadInt(root?["usageMetadata"]?["candidatesTokenCount"]);
            var totalTokens = TryReadInt(root?["usageMetadata"]?["totalTokenCount"]);

            return new GeminiGenerateContentResult(
                true,
                statusCode,
                content,
                firstCandidate?["finishReason"]?.GetValue<string>(),
                promptTokens,
                completionTokens,
                totalTokens,
                responseBody);
        }
        catch (JsonException)
        {
            // A body that is not valid JSON still reports success with the real status code,
            // leaving the raw body as the only content.
            return new GeminiGenerateContentResult(true, statusCode, null, null, null, null, null, responseBody);
        }
    }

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

        // Counts sent as numeric strings are accepted too: "42" gives 42, while a blank or
        // non-numeric string gives null.
        if (value.TryGetValue<string>(out var strValue) 
            && !string.IsNullOrWhiteSpace(strValue) 
            && int.TryParse(strValue, out var parsedIntValue))
        {
            return parsedIntValue;
        }

        return null;
    }
}
