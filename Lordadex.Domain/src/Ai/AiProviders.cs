/*
 * Holds the supported provider names, a built-in model list for each provider, and an optional
 * process-wide override installed by ApplyConfiguredModels. The override narrows
 * GetAvailableProviders to providers that have configured models. It also replaces those
 * providers' lists in GetModelsForProvider, while the other providers keep their built-in lists.
 */
namespace Lordadex.Domain.Ai;

public static class AiProviders
{
    public const string OpenAi = "OpenAI";
    public const string AzureOpenAi = "AzureOpenAI";
    public const string Anthropic = "Anthropic";
    public const string Gemini = "Gemini";
    public const string Ollama = "Ollama";

    /// <summary>
    /// Case-insensitive, so lookups such as "anthropic" match the canonical keys.
    /// </summary>
    private static readonly Dictionary<string, string[]> DefaultModelsByProvider = new(StringComparer.OrdinalIgnoreCase)
    {
        [OpenAi] = ["gpt-4.1-mini", "gpt-4.1", "gpt-4o-mini", "gpt-4o"],
        [AzureOpenAi] = ["gpt-4.1-mini", "gpt-4.1", "gpt-4o-mini", "gpt-4o"],
        [Anthropic] = ["claude-3-5-sonnet-latest", "claude-haiku-4-5-20251001"],
        [Gemini] = ["gemini-3.8-flash", "gemini-3-flash-preview", "gemini-1.5-pro", "gemini-2.5-flash-lite"],
        [Ollama] = ["llama3.1"]
    };

    private static Dictionary<string, string[]>? _configuredModelsByProvider;

    public static IReadOnlyList<string> All { get; } =
    [
        OpenAi,
        AzureOpenAi,
        Anthropic,
        Gemini,
        Ollama
    ];

    public static bool IsSupported(string? provider)
    {
        if (string.IsNullOrWhiteSpace(provider))
        {
            return false;
        }

        foreach (var item in All)
        {
            if (string.Equals(item, provider.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static bool RequiresApiKey(string? provider)
    {
        // Only Ollama is keyless; a null or blank name compares unequal to it and so still
        // requires a key.
        return !string.Equals(provider?.Trim(), Ollama, StringComparison.OrdinalIgnoreCase);
    }

    public static void ApplyConfiguredModels(IReadOnlyDictionary<string, string[]>? modelsByProvider)
    {
        if (modelsByProvider is null || modelsByProvider.Count == 0)
        {
            _configuredModelsByProvider = null;
            return;
        }

        var cleaned = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var provider in All)
        {
            // The lookup uses the caller's dictionary comparer, so keys must match the canonical
            // names under that comparer; names outside All are ignored.
            if (!modelsByProvider.TryGetValue(provider, out var models) || models is null)
            {
                continue;
            }

            // Drops blank entries, trims the rest and keeps the first spelling of case-insensitive
            // duplicates, e.g. [" llama3.1 ", "LLAMA3.1", ""] becomes ["llama3.1"].
            var normalized = models
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (normalized.Length > 0)
            {
                cleaned[provider] = normalized;
            }
        }

        // Providers left with no models are omitted, and if none remain the override is cleared
        // entirely.
        _configuredModelsByProvider = cleaned.Count > 0 ? cleaned : null;
    }

    public static IReadOnlyList<string> GetAvailableProviders()
    {
        if (_configuredModelsByProvider is null || _configuredModelsByProvider.Count == 0)
        {
            return All;
        }

        // Keeps the order of All, not the order of the configured dictionary.
        var providers = All
            .Where(provider => _configuredModelsByProvider.ContainsKey(provider))
            .ToArray();
        return providers.Length == 0 ? All : providers;
    }

    public static IReadOnlyList<string> GetModelsForProvider(string? providerName)
    {
        // A blank name means OpenAI, and unknown names fall back to the OpenAI defaults below.
        var normalized = string.IsNullOrWhiteSpace(providerName)
            ? OpenAi
            : providerName.Trim();
        if (_configuredModelsByProvider?.TryGetValue(normalized, out var configured) == true)
        {
            return configured;
        }

        return DefaultModelsByProvider.TryGetValue(normalized, out var models)
            ? models
            : DefaultModelsByProvider[OpenAi];
    }

    public static string GetDefaultModel(string? providerName)
    {
        var models = GetModelsForProvider(providerName);
        // Takes the first entry, so list order decides the default model.
        return models.Count > 0 ? models[0] : "gpt-4.1-mini";
    }
}
