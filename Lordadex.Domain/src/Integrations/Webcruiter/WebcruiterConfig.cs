/*
 * Carries the Webcruiter on/off switch, which is false unless configured.
 */
namespace Lordadex.Domain.Integrations.Webcruiter;

public sealed class WebcruiterConfig
{
    public bool Enabled { get; init; }
}
