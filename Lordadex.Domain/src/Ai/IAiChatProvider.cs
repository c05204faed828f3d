/*
 * Contract for a chat backend that says which provider names it serves and sends requests.
 */
namespace Lordadex.Domain.Ai;

public interface IAiChatProvider
{
    bool CanHandle(string providerName);

    Task<AiChatResponse> SendAsync(
        AiChatConfig config,
        string apiKey,
        AiChatRequest request,
        CancellationToken cancellationToken = default);
}
