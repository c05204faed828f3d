// Part of the stand-in server (see StubServer): the AI chat providers' endpoints. The reply is the
// user prompt's words in reverse order, or a JSON object holding it when JSON output is asked for;
// token counts are word counts. A model named "no-schema" refuses a JSON schema with 400.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Lordadex.Stubs;

internal static class AiProviderStub
{
    public const string NoSchemaModel = "no-schema";

    private sealed record Reply(string Text, int PromptTokens, int CompletionTokens, bool Truncated);

    public static void Map(WebApplication app, string apiKey)
    {
        app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
        {
            if (request.Headers.Authorization.ToString() != "Bearer " + apiKey)
            {
                // The error body holds only error.message, where OpenAI's also carries type, param
                // and code.
                return StubServer.Error(401, "Incorrect API key provided.");
            }

            var body = await ReadJsonAsync(request);
            var model = body["model"]?.GetValue<string>();
            return string.IsNullOrWhiteSpace(model)
                ? StubServer.Error(400, "You must provide a model parameter.")
                : ChatCompletion(body, model);
        });

        app.MapPost("/openai/deployments/{deployment}/chat/completions", async (HttpRequest request, string deployment) =>
        {
            if (request.Headers["api-key"].ToString() != apiKey)
            {
                return StubServer.Error(401, "Access denied due to invalid subscription key.");
            }

            if (string.IsNullOrWhiteSpace(request.Query["api-version"]))
            {
                return StubServer.Error(404, "Resource not found.");
            }

            return ChatCompletion(await ReadJsonAsync(request), deployment);
        });

        app.MapPost("/v1/messages", async (HttpRequest request) =>
        {
            if (request.Headers["x-api-key"].ToString() != apiKey)
            {
                // Anthropic sends errors as an object with type "error" and an inner error with
                // its own type and message; this stub sends only error.message.
                return StubServer.Error(401, "invalid x-api-key");
            }

            if (string.IsNullOrWhiteSpace(request.Headers["anthropic-version"]))
            {
                return StubServer.Error(400, "anthropic-version header is required.");
            }

            var body = await ReadJsonAsync(request);
            // A missing model or max_tokens is accepted here, while Anthropic's Messages API
            // refuses a request lacking either with 400.
            var model = body["model"]?.GetValue<string>() ?? string.Empty;
            var schema = body["output_config"]?["format"]?["schema"];
            if (schema is not null && model == NoSchemaModel)
            {
                return StubServer.Error(400, "output_config.format is not supported for this model.");
            }

            var reply = Compute(body["system"]?.GetValue<string>(), body["messages"]?[0]?["content"]?.GetValue<string>(), schema is not null, body["max_tokens"]?.GetValue<int>());
            return Results.Json(new JsonObject
            {
                ["id"] = "msg_stub",
                ["type"] = "message",
                ["role"] = "assistant",
                ["model"] = model,
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = reply.Text }),
                ["stop_reason"] = reply.Truncated ? "max_tokens" : "end_turn",
                ["usage"] = new JsonObject { ["input_tokens"] = reply.PromptTokens, ["output_tokens"] = reply.CompletionTokens },
            });
        });

        // No stream field is read and one JSON object always comes back, while Ollama streams its
        // answer line by line unless stream is false.
        app.MapPost("/api/generate", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request);
            var model = body["model"]?.GetValue<string>() ?? string.Empty;
            var format = body["format"];
            if (format is JsonObject && model == NoSchemaModel)
            {
                return Results.Json(new { error = "format schema is not supported by this model" }, statusCode: 400);
            }

            var reply = Compute(body["system"]?.GetValue<string>(), body["prompt"]?.GetValue<string>(), format is not null, body["options"]?["num_predict"]?.GetValue<int>());
            return Results.Json(new JsonObject
            {
                ["model"] = model,
                ["response"] = reply.Text,
                ["done"] = true,
                ["done_reason"] = reply.Truncated ? "length" : "stop",
                ["prompt_eval_count"] = reply.PromptTokens,
                ["eval_count"] = reply.CompletionTokens,
            });
        });

        // Gemini: POST {base}/{model}:generateContent
        app.MapPost("/{**path}", async (HttpRequest request, string path) =>
        {
            const string suffix = ":generateContent";
            if (!path.EndsWith(suffix, StringComparison.Ordinal))
            {
                return StubServer.Error(404, "Not found.");
            }

            if (request.Headers["x-goog-api-key"].ToString() != apiKey)
            {
                return StubServer.Error(403, "API key not valid.");
            }

            var model = path[(path.LastIndexOf('/') + 1)..^suffix.Length];
            var body = await ReadJsonAsync(request);
            var config = body["generationConfig"];
            if (config?["responseJsonSchema"] is not null && model == NoSchemaModel)
            {
                return StubServer.Error(400, "responseJsonSchema is not supported for this model.");
            }

            var json = config?["responseMimeType"]?.GetValue<string>() == "application/json";
            var reply = Compute(
                body["systemInstruction"]?["parts"]?[0]?["text"]?.GetValue<string>(),
                body["contents"]?[0]?["parts"]?[0]?["text"]?.GetValue<string>(),
                json,
                config?["maxOutputTokens"]?.GetValue<int>());
            return Results.Json(new JsonObject
            {
                ["candidates"] = new JsonArray(new JsonObject
                {
                    ["content"] = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray(new JsonObject { ["text"] = reply.Text }) },
                    ["finishReason"] = reply.Truncated ? "MAX_TOKENS" : "STOP",
                }),
                ["usageMetadata"] = new JsonObject
                {
                    ["promptTokenCount"] = reply.PromptTokens,
                    ["candidatesTokenCount"] = reply.CompletionTokens,
                    ["totalTokenCount"] = reply.PromptTokens + reply.CompletionTokens,
                },
            });
        });
    }

    /// <summary>The OpenAI chat completion answer, shared by OpenAI and Azure OpenAI.</summary>
    private static IResult ChatCompletion(JsonObject body, string model)
    {
        var format = body["response_format"]?["type"]?.GetValue<string>();
        if (format == "json_schema" && model == NoSchemaModel)
        {
            return StubServer.Error(400, "response_format json_schema is not supported with this model.");
        }

        var messages = body["messages"]?.AsArray() ?? [];
        string? Message(string role) => messages.FirstOrDefault(m => m?["role"]?.GetValue<string>() == role)?["content"]?.GetValue<string>();
        var reply = Compute(Message("system"), Message("user"), format is not null, body["max_tokens"]?.GetValue<int>());
        return Results.Json(new JsonObject
        {
            ["id"] = "chatcmpl-stub",
            ["object"] = "chat.completion",
            ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = reply.Text },
                ["finish_reason"] = reply.Truncated ? "length" : "stop",
            }),
            ["usage"] = new JsonObject
            {
                ["prompt_tokens"] = reply.PromptTokens,
                ["completion_tokens"] = reply.CompletionTokens,
                ["total_tokens"] = reply.PromptTokens + reply.CompletionTokens,
            },
        });
    }

    /// <summary>
    /// The prompt's words reversed, cut to maxTokens words; as {"reply": "...", "words": N} when JSON
    /// is asked for.
    /// </summary>
    private static Reply Compute(string? system, string? prompt, bool json, int? maxTokens)
    {
        // The system text only counts toward prompt tokens, and temperature and other sampling
        // settings are never read, so the reply does not depend on them.
        var words = Words(prompt).Reverse().ToList();
        var truncated = maxTokens is { } max && words.Count > max;
        if (truncated)
        {
            words = words.Take(maxTokens!.Value).ToList();
        }

        var text = string.Join(' ', words);
        if (json)
        {
            text = new JsonObject { ["reply"] = text, ["words"] = words.Count }.ToJsonString();
        }

        return new Reply(text, Words(system).Length + Words(prompt).Length, words.Count, truncated);
    }

    private static string[] Words(string? text) =>
        (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    private static async Task<JsonObject> ReadJsonAsync(HttpRequest request) =>
        await JsonNode.ParseAsync(request.Body) as JsonObject ?? [];
}
