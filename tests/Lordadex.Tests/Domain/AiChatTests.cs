/*
 * Drives AiChatService through the four provider classes against the stub server from StubFixture,
 * one service per test configured with an endpoint on that server. The tests check reply text,
 * finish reason and token counts for each wire format, JSON and schema output, the second send
 * without a schema that a refusing model gets, that a failing status is sent once, the order of
 * configuration refusals, and how the Azure endpoint is built. Differences in the server's
 * RequestCount count the HTTP calls a single send made. A second class checks that configured
 * model lists replace the providers' defaults and that a null list restores them.
 */
using System.Text.Json.Nodes;
using Lordadex.Domain.Ai;

namespace Lordadex.Tests.Domain;

public class AiChatTests(StubFixture stub) : IClassFixture<StubFixture>
{
    private static readonly IAiChatProvider[] Providers =
        [new OpenAiCompatibleChatProvider(), new AnthropicChatProvider(), new GeminiChatProvider(), new OllamaChatProvider()];

    /// <summary>
    /// The full path is given for OpenAI, Anthropic and Ollama, the server root for Azure, which
    /// gets the deployment path added, and a base for Gemini, which gets the model and
    /// :generateContent appended as the stub's catch-all route expects; any other provider gets no
    /// endpoint.
    /// </summary>
    private AiChatConfig Config(string provider, string model = "m1") => new()
    {
        Enabled = true,
        Provider = provider,
        Model = model,
        Endpoint = provider switch
        {
            AiProviders.OpenAi => stub.Server.BaseUrl + "/v1/chat/completions",
            AiProviders.AzureOpenAi => stub.Server.BaseUrl,
            AiProviders.Anthropic => stub.Server.BaseUrl + "/v1/messages",
            AiProviders.Gemini => stub.Server.BaseUrl + "/v1beta/models",
            AiProviders.Ollama => stub.Server.BaseUrl + "/api/generate",
            _ => null,
        },
    };

    /// <summary>
    /// A null key takes the stub's key; the empty key given for Ollama in the first test shows
    /// Ollama is used without one.
    /// </summary>
    private AiChatService Service(string provider, string model = "m1", string? key = null) =>
        new(Config(provider, model), key ?? stub.Server.ApiKey, Providers);

    private static readonly AiChatOutputSchema Schema = new("reply", new JsonObject { ["type"] = "object" });

    [Theory]
    [InlineData(AiProviders.OpenAi, "stop")]
    [InlineData(AiProviders.AzureOpenAi, "stop")]
    [InlineData(AiProviders.Anthropic, "end_turn")]
    [InlineData(AiProviders.Gemini, "STOP")]
    [InlineData(AiProviders.Ollama, "stop")]
    public async Task A_prompt_returns_the_reply_finish_reason_and_token_counts(string provider, string finishReason)
    {
        var service = Service(provider, key: provider == AiProviders.Ollama ? "" : null);
        Assert.True(service.IsConfigured);

        // The system text is two words and the prompt three, so the stub reports 5 prompt tokens,
        // 3 completion tokens for the reversed words and 8 in all.
        var response = await service.SendAsync(new AiChatRequest("Svar kort", "one two three"));

        Assert.True(response.Success, response.RawResponseBody);
        // Each provider reports a normal stop in its own word, which the service passes through
        // unchanged.
        Assert.Equal(("three two one", finishReason, 200), (response.Content, response.FinishReason, response.StatusCode));
        Assert.Equal((5, 3, 8), (response.PromptTokens, response.CompletionTokens, response.TotalTokens));
    }

    [Theory]
    [InlineData(AiProviders.OpenAi)]
    [InlineData(AiProviders.Anthropic)]
    [InlineData(AiProviders.Gemini)]
    [InlineData(AiProviders.Ollama)]
    public async Task Json_and_schema_requests_are_answered_in_json_and_max_tokens_cuts_the_reply(string provider)
    {
        var service = Service(provider);

        // A schema makes the stub wrap the reversed words in a JSON object under reply, with the
        // word count under words.
        var schema = await service.SendAsync(new AiChatRequest("s", "a b c") { OutputSchema = Schema });
        // MaxTokens 2 makes the stub keep the first two reversed words, c and b; Temperature is
        // sent but the stub never reads it.
        var cut = await service.SendAsync(new AiChatRequest("s", "a b c") { MaxTokens = 2, Temperature = 0.2 });

        Assert.Equal("c b a", JsonNode.Parse(schema.Content!)!["reply"]!.GetValue<string>());
        Assert.Equal(("c b", 2), (cut.Content, cut.CompletionTokens));
        // Anthropic is left out here because its stub route asks for JSON only when a schema is
        // present, so a JSON-only request gets plain words back.
        if (provider != AiProviders.Anthropic)
        {
            var json = await service.SendAsync(new AiChatRequest("s", "a b c") { RequireJsonResponse = true });
            Assert.Equal(3, JsonNode.Parse(json.Content!)!["words"]!.GetValue<int>());
        }
    }

    [Theory]
    [InlineData(AiProviders.OpenAi, true)]
    [InlineData(AiProviders.AzureOpenAi, true)]
    [InlineData(AiProviders.Anthropic, false)]
    [InlineData(AiProviders.Gemini, true)]
    [InlineData(AiProviders.Ollama, true)]
    public async Task A_refused_schema_is_sent_once_more_without_it(string provider, bool retryStillAsksForJson)
    {
        // The stub refuses a schema for the no-schema model with 400, so the service must send a
        // second request without it.
        var service = Service(provider, "no-schema");
        var before = stub.Server.RequestCount;

        var response = await service.SendAsync(new AiChatRequest("s", "a b c") { OutputSchema = Schema });

        Assert.True(response.Success, response.RawResponseBody);
        Assert.Equal(2, stub.Server.RequestCount - before);
        // Every provider but Anthropic still asks for JSON on the second send, so the stub wraps
        // the reply; Anthropic's second send has no schema and so gets plain words.
        Assert.Equal(retryStillAsksForJson ? "{\"reply\":\"c b a\",\"words\":3}" : "c b a", response.Content);
    }

    [Fact]
    public async Task A_failing_status_comes_back_with_its_body_and_is_not_retried()
    {
        var service = Service(AiProviders.OpenAi, key: "wrong");
        var before = stub.Server.RequestCount;

        // The request carries a schema, so a count of one shows this 401 did not trigger the send
        // without a schema.
        var response = await service.SendAsync(new AiChatRequest("s", "a") { OutputSchema = Schema });

        Assert.False(response.Success);
        Assert.Equal((401, "AI request failed with status 401."), (response.StatusCode, response.ErrorMessage));
        Assert.Contains("Incorrect API key", response.RawResponseBody);
        Assert.Equal(1, stub.Server.RequestCount - before);
    }

    [Fact]
    public async Task Refusals_come_in_order_and_IsConfigured_agrees()
    {
        var request = new AiChatRequest("s", "a");
        async Task<string?> Refusal(AiChatService service)
        {
            Assert.False(service.IsConfigured);
            var response = await service.SendAsync(request);
            Assert.False(response.Success);
            return response.ErrorMessage;
        }

        // Enabled is false, so this message comes first although the provider and model are also
        // wrong.
        Assert.Equal("AI is disabled.", await Refusal(new AiChatService(new AiChatConfig { Provider = "Nope", Model = "" }, null, Providers)));
        // The blank key is refused before the empty model is reported; the provider left at its
        // default needs a key.
        Assert.Equal("AI API key is missing.", await Refusal(new AiChatService(new AiChatConfig { Enabled = true, Model = "" }, " ", Providers)));
        // Model and timeout problems are reported together, joined by "; ", with the model's
        // message keeping its own full stop.
        Assert.Equal("AI model is missing.; AI timeout must be between 1 and 600 seconds.",
            await Refusal(new AiChatService(new AiChatConfig { Enabled = true, Model = " ", TimeoutSeconds = 0 }, "k", Providers)));
        // With key, model and timeout valid, Azure's missing endpoint is the next refusal.
        Assert.Equal("Azure OpenAI needs an endpoint.", await Refusal(new AiChatService(new AiChatConfig { Enabled = true, Provider = AiProviders.AzureOpenAi }, "k", Providers)));
        // An unknown provider name passes the earlier checks and is refused last.
        Assert.Equal("Unsupported AI provider: Nope", await Refusal(new AiChatService(new AiChatConfig { Enabled = true, Provider = "Nope" }, "k", Providers)));
        // A known provider still counts as unsupported when no provider class in the given list
        // handles it; only Ollama's is given here.
        Assert.Equal("Unsupported AI provider: Gemini", await Refusal(new AiChatService(Config(AiProviders.Gemini), "k", new OllamaChatProvider())));
        // Ollama is configured with a null key.
        Assert.True(new AiChatService(Config(AiProviders.Ollama), null, Providers).IsConfigured);
    }

    [Fact]
    public void Azure_endpoint_is_built_from_endpoint_deployment_and_api_version()
    {
        // Spaces and a trailing slash are trimmed from endpoint and deployment, and the default
        // api-version is added when none is given.
        Assert.Equal("https://x.openai.azure.com/openai/deployments/gpt/chat/completions?api-version=2024-10-21",
            OpenAiCompatibleChatClient.BuildAzureChatCompletionsEndpoint(" https://x.openai.azure.com/ ", " gpt "));
        // An endpoint that already holds the deployment path is kept, the deployment argument is
        // ignored and the given version is used.
        Assert.Equal("https://x/openai/deployments/d/chat/completions?api-version=v2",
            OpenAiCompatibleChatClient.BuildAzureChatCompletionsEndpoint("https://x/openai/deployments/d/chat/completions/", "ignored", "v2"));
        // A blank deployment throws ArgumentException when the endpoint holds no deployment path.
        Assert.Throws<ArgumentException>(() => OpenAiCompatibleChatClient.BuildAzureChatCompletionsEndpoint("https://x", " "));
    }
}

public class AiProvidersModels
{
    [Fact]
    public void Configured_models_replace_the_defaults_per_provider()
    {
        // ApplyConfiguredModels changes shared static state, so finally resets it with null to put
        // the defaults back for the checks after it.
        try
        {
            // Gemini's list is trimmed, has its blank dropped and G1 treated as a duplicate of g1;
            // Ollama's holds only a blank, and the unknown name is ignored.
            AiProviders.ApplyConfiguredModels(new Dictionary<string, string[]>
            {
                ["Gemini"] = [" g1 ", "", "G1", "g2"],
                ["Ollama"] = [" "],
                ["Unknown"] = ["x"],
            });

            // Only providers left with a non-empty configured list are offered, so Ollama and
            // every provider not listed drop out.
            Assert.Equal([AiProviders.Gemini], AiProviders.GetAvailableProviders());
            Assert.Equal(["g1", "g2"], AiProviders.GetModelsForProvider("Gemini"));
            // Ollama keeps its built-in default model although its configured list came out empty.
            Assert.Equal("llama3.1", AiProviders.GetDefaultModel("Ollama"));
            // An unknown provider name still gets a default model instead of an error.
            Assert.Equal("gpt-4.1-mini", AiProviders.GetDefaultModel("Unknown"));
            Assert.Equal("claude-3-5-sonnet-latest", AiProviders.GetDefaultModel(AiProviders.Anthropic));
        }
        finally
        {
            AiProviders.ApplyConfiguredModels(null);
        }

        // After the reset every provider is offered again, and names are matched without regard to
        // case or surrounding spaces.
        Assert.Equal(AiProviders.All, AiProviders.GetAvailableProviders());
        Assert.Equal("gemini-3.8-flash", AiProviders.GetDefaultModel(" gemini "));
        Assert.True(AiProviders.IsSupported(" azureopenai "));
        // Ollama is the provider that needs no API key.
        Assert.False(AiProviders.RequiresApiKey("ollama"));
    }
}
