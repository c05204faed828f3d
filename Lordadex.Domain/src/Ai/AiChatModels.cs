using System.Text.Json.Nodes;

namespace Lordadex.Domain.Ai;

/// <summary>
/// Which provider, model and endpoint the AI chat uses. A blank endpoint means the provider's
/// public one; Azure OpenAI has none and needs its resource endpoint.
/// </summary>
public sealed class AiChatConfig
{
    public bool Enabled { get; init; }
    public string Provider { get; init; } = AiProviders.OpenAi;
    public string Model { get; init; } = AiProviders.GetDefaultModel(AiProviders.OpenAi);
    public string? Endpoint { get; init; }
    public string ApiVersion { get; init; } = "2024-10-21";
    public int TimeoutSeconds { get; init; } = 60;

    /// <summary>
    /// Lists every problem found; the provider name itself is checked where a provider is chosen.
    /// </summary>
    public bool TryValidate(out IReadOnlyList<string> errors)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(Provider))
        {
            list.Add("AI provider is missing.");
        }

        if (string.IsNullOrWhiteSpace(Model))
        {
            list.Add("AI model is missing.");
        }

        if (TimeoutSeconds is < 1 or > 600)
        {
            list.Add("AI timeout must be between 1 and 600 seconds.");
        }

        if (!string.IsNullOrWhiteSpace(Endpoint)
            && (!Uri.TryCreate(Endpoint.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)))
        {
            list.Add("AI endpoint is not a valid URL.");
        }

        if (string.Equals(Provider?.Trim(), AiProviders.AzureOpenAi, StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(Endpoint))
            {
                list.Add("Azure OpenAI needs an endpoint.");
            }

            if (string.IsNullOrWhiteSpace(ApiVersion))
            {
                list.Add("Azure OpenAI needs an API version.");
            }
        }

        errors = list;
        return list.Count == 0;
    }
}

/// <summary>
/// One prompt: the system instruction and the user's text, with optional sampling, length and
/// output format.
/// </summary>
public sealed record AiChatRequest(string SystemInstruction, string UserPrompt)
{
    public double? Temperature { get; init; }
    public int? MaxTokens { get; init; }
    public bool RequireJsonResponse { get; init; }
    public AiChatOutputSchema? OutputSchema { get; init; }
}

/// <summary>
/// A named JSON schema that the reply must follow.
/// </summary>
public sealed record AiChatOutputSchema(string Name, JsonObject Schema)
{
    /// <summary>A copy that a request body can own.</summary>
    public JsonObject CreateSchemaCopy() => (JsonObject)Schema.DeepClone();
}

public sealed record AiChatResponse(
    bool Success,
    string? Content = null,
    int? StatusCode = null,
    string? ErrorMessage = null,
    string? FinishReason = null,
    int? PromptTokens = null,
    int? CompletionTokens = null,
    int? TotalTokens = null,
    string? RawResponseBody = null);
