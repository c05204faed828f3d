/*
 * Chat entry point that exposes its config and readiness and sends requests without a
 * caller-supplied key.
 */
namespace Lordadex.Domain.Ai;

public interface IAiChatService
{
    bool IsConfigured { get; }

    AiChatConfig Config { get; }

    Task<AiChatResponse> SendAsync(AiChatRequest request, CancellationToken cancellationToken = default);
}
