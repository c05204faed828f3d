/*
 * Gates chat requests behind configuration checks and hands each one to the first registered
 * provider that accepts the configured provider name. SendAsync returns a failure response rather
 * than throwing when a check fails. IsConfigured evaluates the same conditions without sending
 * anything.
 */
namespace Lordadex.Domain.Ai;

public sealed class AiChatService : IAiChatService
{
    private readonly string? _apiKey;
    private readonly AiProviderFactory _providerFactory;

    public AiChatService(AiChatConfig config, string? apiKey, params IAiChatProvider[] providers)
    {
        // Blank keys become null, so both key checks treat them as missing. A null key is later
        // passed as an empty string, which is what keyless providers such as Ollama receive.
        _apiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim();
        _providerFactory = new AiProviderFactory(providers ?? []);
        Config = config ?? new AiChatConfig();
    }

    public bool IsConfigured =>
        Config.Enabled &&
        Config.TryValidate(out _) &&
        (!AiProviders.RequiresApiKey(Config.Provider) || !string.IsNullOrWhiteSpace(_apiKey)) &&
        _providerFactory.Resolve(Config.Provider) is not null;

    public AiChatConfig Config { get; }

    public async Task<AiChatResponse> SendAsync(AiChatRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (!Config.Enabled)
        {
            return new AiChatResponse(false, ErrorMessage: "AI is disabled.");
        }

        // The key check runs before validation, so a missing key is reported even when the config
        // also has errors.
        if (AiProviders.RequiresApiKey(Config.Provider) && string.IsNullOrWhiteSpace(_apiKey))
        {
            return new AiChatResponse(false, ErrorMessage: "AI API key is missing.");
        }

        if (!Config.TryValidate(out var validationErrors))
        {
            return new AiChatResponse(false, ErrorMessage: string.Join("; ", validationErrors));
        }

        var provider = _providerFactory.Resolve(Config.Provider);
        if (provider is null)
        {
            return new AiChatResponse(false, ErrorMessage: $"Unsupported AI provider: {Config.Provider}");
        }

        return await provider.SendAsync(Config, _apiKey ?? string.Empty, request, cancellationToken);
    }
}

internal sealed class AiProviderFactory(IEnumerable<IAiChatProvider> providers)
{
    private readonly IReadOnlyList<IAiChatProvider> _providers = providers.ToList();

    public IAiChatProvider? Resolve(string providerName)
    {
        // Ties are broken by constructor order: the first provider whose CanHandle accepts the
        // name wins.
        return _providers.FirstOrDefault(provider => provider.CanHandle(providerName));
    }
}
