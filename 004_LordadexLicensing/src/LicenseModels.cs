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
