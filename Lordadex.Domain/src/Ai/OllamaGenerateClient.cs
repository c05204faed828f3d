/*
 * Posts one generation request to an Ollama generate endpoint and turns the reply into an
 * OllamaGenerateResult. SendAsync builds the JSON payload from the request, adding format and an
 * options object only when their values are set. It reads the whole body before checking the
 * status, so failed calls keep the server's text. Successful bodies go through Parse, which reads
 * the reply text, the stop reason and the token counts through TryReadInt. The class holds no
 * state between calls.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lordadex.Domain.Ai;

public static class OllamaGenerateClient
{
    public const string DefaultEndpoint = "http://localhost:11434/api/generate";

    public static async Task<OllamaGenerateResult> SendAsync(
        HttpClient httpClient,
        OllamaGenerateRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(request);

        // Model is trimmed before sending, while the system and prompt text go out unchanged.
        var payload = new JsonObject
        {
            ["model"] = request.Model.Trim(),
            ["system"] = request.SystemInstruction,
            ["prompt"] = request.UserPrompt,
            ["stream"] = request.Stream
        };

        if (request.Format is not null)
        {
            // A JsonNode can belong to only one parent, so the caller's format node is cloned
            // rather than attached, which leaves request.Format untouched and free to reuse.
            payload["format"] = request.Format.DeepClone();
        }

        var options = new JsonObject();
        if (request.Temperature is { } temperature)
        {
            options["temperature"] = temperature;
        }

        if (request.MaxTokens is { } maxTokens)
        {
            options["num_predict"] = maxTokens;
        }
        // Options is added only when temperature or num_predict was set, so a request with neither
        // sends no options key at all.
        if (options.Count > 0)
        {
            payload["options"] = options;
        }

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, request.Endpoint)
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")
        };

        using var response = await httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that an error result still carries the
        // server's text in ResponseBody.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return new OllamaGenerateResult(
                IsSuccess: false,
                StatusCode: (int)response.StatusCode,
                Response: null,
                DoneReason: null,
                PromptEvalCount: null,
                EvalCount: null,
                TotalTokens: null,
                ResponseBody: body);
        }

        return Parse(body, (int)response.StatusCode);
    }

    private static OllamaGenerateResult Parse(string responseBody, int statusCode)
    {
        try
        {
            // Malformed JSON throws JsonException here and lands in the catch below; a missing
            // field just yields null through the null-conditional reads.
            var root = JsonNode.Parse(responseBody);
            var promptEval = TryReadInt(root?["prompt_eval_count"]);
            var evalCount = TryReadInt(root?["eval_count"]);
            int? totalTokens = null;
            // The total is a sum only when both counts exist: prompt 12 and eval 30 give 42. If
            // either count is missing, the total stays null.
            if (promptEval.HasValue && evalCount.HasValue)
            {
                totalTokens = promptEval.Value + evalCount.Value;
            }

            return new OllamaGenerateResult(
                IsSuccess: true,
                StatusCode: statusCode,
                Response: root?["response"]?.GetValue<string>(),
                DoneReason: root?["done_reason"]?.GetValue<string>(),
                PromptEvalCount: promptEval,
                EvalCount: evalCount,
                TotalTokens: totalTokens,
                ResponseBody: responseBody);
        }
        catch (JsonException)
        {
            // The HTTP call succeeded, so IsSuccess stays true even though nothing could be read;
            // callers must check Response for null and can fall back to ResponseBody.
            return new OllamaGenerateResult(
                IsSuccess: true,
                StatusCode: statusCode,
                Response: null,
                DoneReason: null,
                PromptEvalCount: null,
                EvalCount: null,
                TotalTokens: null,
                ResponseBody: responseBody);
        }
    }

    private static int? TryReadInt(JsonNode? node)
    {
        // A null or missing node, or an object or array node, yields null.
        if (node is not JsonValue value)
        {
            return null;
        }

        if (value.TryGetValue<int>(out var directInt))
        {
            return directInt;
        }

        // Counts sent as strings are accepted too: "57" parses to 57, while "5.5" or blank text
        // gives null.
        if (value.TryGetValue<string>(out var raw) &&
            !string.IsNullOrWhiteSpace(raw) &&
            int.TryParse(raw, out var parsed))
        {
            return parsed;
        }

        return null;
    }
}
