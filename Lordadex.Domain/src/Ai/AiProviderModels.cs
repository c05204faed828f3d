/*
 * Holds one record pair per provider wire format: OpenAI-compatible chat, Anthropic messages,
 * Gemini generate-content and Ollama generate. Each request carries what that format's call needs.
 * Each result reports success, HTTP status, text, stop reason, token counts and the body as
 * received.
 */
using System.Text.Json.Nodes;

namespace Lordadex.Domain.Ai;

/// <summary>
/// Only this request has IncludeModelInBody and AuthHeaderName, and only it takes its format as a
/// JsonObject rather than a JsonNode.
/// </summary>
public sealed record OpenAiCompatibleChatRequest(
    string Endpoint,
    string ApiKey,
    string? SystemInstruction,
    string? UserPrompt,
    string Model,
    double? Temperature,
    int? MaxTokens,
    bool IncludeModelInBody,
    string? AuthHeaderName,
    JsonObject? ResponseFormat);

/// <summary>
/// This result and Ollama's use IsSuccess and ResponseBody, while Anthropic and Gemini use Success
/// and RawResponseBody, so code that treats all four alike must map each by hand.
/// </summary>
public sealed record OpenAiCompatibleChatResult(
    bool IsSuccess,
    int StatusCode,
    string? Content,
    string? FinishReason,
    int? PromptTokens,
    int? CompletionTokens,
    int? TotalTokens,
    string ResponseBody);

public sealed record AnthropicMessagesRequest(
    string Endpoint,
    string ApiKey,
    string? SystemInstruction,
    string? UserPrompt,
    string Model,
    double? Temperature,
    int? MaxTokens,
    JsonNode? OutputSchema);

public sealed record AnthropicMessagesResult(
    bool Success,
    int StatusCode,
    string? Content,
    string? FinishReason,
    int? PromptTokens,
    int? CompletionTokens,
    int? TotalTokens,
    string RawResponseBody);

/// <summary>
/// Gemini takes a base endpoint and the model separately, plus both a JSON flag and a schema.
/// </summary>
public sealed record GeminiGenerateContentRequest(
    string BaseEndpoint,
    string ApiKey,
    string Model,
    string? SystemInstruction,
    string? UserPrompt,
    double? Temperature,
    int? MaxOutputTokens,
    bool RequireJsonResponse,
    JsonNode? OutputSchema);

public sealed record GeminiGenerateContentResult(
    bool Success,
    int StatusCode,
    string? Content,
    string? FinishReason,
    int? PromptTokens,
    int? CompletionTokens,
    int? TotalTokens,
    string RawResponseBody);

/// <summary>
/// This is the only request with no ApiKey and the only one with a Stream flag.
/// </summary>
public sealed record OllamaGenerateRequest(
    string Endpoint,
    string Model,
    string? SystemInstruction,
    string? UserPrompt,
    bool Stream,
    JsonNode? Format,
    double? Temperature,
    int? MaxTokens);

public sealed record OllamaGenerateResult(
    bool IsSuccess,
    int StatusCode,
    string? Response,
    string? DoneReason,
    int? PromptEvalCount,
    int? EvalCount,
    int? TotalTokens,
    string ResponseBody);
