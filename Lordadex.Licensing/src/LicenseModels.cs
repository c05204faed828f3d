using System.Text.Json.Serialization;

namespace Lordadex.Licensing;

/// <summary>
/// JsonPropertyName fixes the wire names, so renaming these properties leaves the JSON unchanged.
/// </summary>
public sealed record LicenseCallHomeVerifyRequest(
    [property: JsonPropertyName("licenseKey")] string LicenseKey,
    [property: JsonPropertyName("productCode")] string ProductCode,
    [property: JsonPropertyName("installationId")] string InstallationId,
    [property: JsonPropertyName("machineFingerprint")] string MachineFingerprint,
    [property: JsonPropertyName("clientVersion")] string ClientVersion);

/// <summary>
/// With no attributes, these JSON names follow the serializer's naming policy.
/// </summary>
public sealed record LicenseRuntimeMessagesRequest(
    string LicenseKey,
    string ProductCode,
    string InstallationId);

/// <summary>
/// The server's answer to a verify call: a rejection carries only its reason code, an approval the
/// signed lease and the modules it enables.
/// </summary>
public sealed record LicenseCallHomeVerifyResponse(
    string? ReasonCode,
    string? SignedLeaseToken,
    DateTime? LeaseIssuedAtUtc,
    DateTime? LeaseExpiresAtUtc,
    DateTime? GraceUntilUtc,
    string? EnabledModulesJson);

/// <summary>
/// The issuer, audience and public keys that a signed lease token is checked against.
/// </summary>
public sealed record LeaseTokenValidationMetadata(
    string Issuer,
    string Audience,
    string Algorithm,
    IReadOnlyList<LeaseTokenValidationKey> Keys);

public sealed record LeaseTokenValidationKey(
    string KeyId,
    string Algorithm,
    string PublicKeyPem);

/// <summary>
/// A message from the licensing server; a blank InstallationId targets every installation.
/// </summary>
public sealed record LicenseRuntimeMessage(
    string Id,
    string? InstallationId,
    DateTime CreatedAtUtc,
    DateTime? ExpiresAtUtc,
    string Text);

public sealed record LicenseRuntimeMessageFetchResult(
    LicenseRuntimeMessageFetchStatus Status,
    IReadOnlyList<LicenseRuntimeMessage> Messages,
    string? ErrorMessage)
{
    public static LicenseRuntimeMessageFetchResult Skipped() => new(LicenseRuntimeMessageFetchStatus.Skipped, [], null);

    public static LicenseRuntimeMessageFetchResult Success(IReadOnlyList<LicenseRuntimeMessage> messages) =>
        new(LicenseRuntimeMessageFetchStatus.Success, messages, null);

    public static LicenseRuntimeMessageFetchResult Failed(string message) =>
        new(LicenseRuntimeMessageFetchStatus.Failed, [], message);
}
