using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lordadex.Licensing;

/// <summary>
/// Represents the structure of a license file. This includes metadata about the license, 
/// the set of enabled modules, and an optional Ed25519 signature for verification. 
/// </summary>
/// <remarks>
/// The Signature property is base64-encoded and is computed over the canonical
/// bytes of all fields except Signature itself. We use JsonExtensionData to capture
/// any unknown fields during deserialization, so that future versions of the license format
/// can add new fields without breaking older clients. When verifying a license file, 
/// the signature should be computed by re-serializing the file without the Signature 
/// field and verifying that against the provided signature.
/// </remarks>
public sealed class LicenseFile
{
    /// <summary>
    /// The version of the license file schema. This allows for future changes to the license format while maintaining backward compatibility. 
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; }

    /// <summary>
    /// The product this license is issued for. This allows for licenses that are structured
    /// generically, but issued for specific products.
    /// </summary>
    [JsonPropertyName("product")]
    public string Product { get; init; } = string.Empty;

    /// <summary>
    /// The signing algorithm used for the signature. This is a constant string that MUST be "Ed25519"
    /// for this library. This field is included in the signature computation to prevent
    /// downgrade attacks where an attacker could change the algorithm to a weaker one.
    /// </summary>
    [JsonPropertyName("alg")]
    public string Alg { get; init; } = string.Empty;

    /// <summary>
    /// An identifier for the signing key used. This allows for key rotation.
    /// </summary>
    [JsonPropertyName("keyId")]
    public string KeyId { get; init; } = string.Empty;

    /// <summary>
    /// The customer this license is issued to. This is informational only, and is included in the
    /// signature computation to prevent tampering.
    /// </summary>
    [JsonPropertyName("customer")]
    public string Customer { get; init; } = string.Empty;

    /// <summary>
    /// A unique identifier for this license. This is informational only, and is included in the
    /// signature computation to prevent tampering.
    /// </summary>
    [JsonPropertyName("licenseId")]
    public string LicenseId { get; init; } = string.Empty;

    /// <summary>
    /// The type of license (full or trial). This affects how the license is
    /// treated by the client (e.g., trial licenses may have different UI).
    /// </summary>
    [JsonPropertyName("licenseType")]
    public LicenseType LicenseType { get; init; }

    /// <summary>
    /// The expiration date of the license. After this date, the license is no longer valid and
    /// a new license must be issued.
    /// </summary>
    [JsonPropertyName("validUntil")]
    public DateTimeOffset ValidUntil { get; init; }

    /// <summary>
    /// The date the license was issued. This is informational only, and is included in the
    /// signing to prevent backdating of licenses.
    /// </summary>
    [JsonPropertyName("issuedAtUtc")]
    public DateTime IssuedAtUtc { get; init; }  

    /// <summary>
    /// The list of modules that are enabled by this license. This is a subset of the defined modules, and can be empty.
    /// </summary>
    [JsonPropertyName("enabledModules")]
    public List<ModuleId> EnabledModules { get; init; } = new();

    /// <summary>
    /// The Ed25519 signature of the license file. This is a detached Ed25519 signature 
    /// over a canonical serialization of all fields except this one.
    /// </summary>
    [JsonPropertyName("signature")]
    public string Signature { get; init; } = string.Empty;

    /// <summary>
    /// Allows for future fields to be added to the license file without breaking backward compatibility. 
    /// Any unknown fields found during deserialization will be captured here and can be re-serialized
    /// when writing the file back out, preserving data that older clients don't understand.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }

    /// <summary>
    /// Produces a copy of this license with an updated enabled-module set. The
    /// existing signature is carried over unchanged; callers are expected to sign
    /// the modified payload afterwards.
    /// </summary>
    public LicenseFile WithEnabledModules(IEnumerable<ModuleId> enabledModules)
    {
        // Only a null sequence is rejected here; an empty sequence is accepted and yields a
        // licence with no modules enabled.
        ArgumentNullException.ThrowIfNull(enabledModules);

        // Every field is copied by assignment, so the new licence shares the ExtensionData
        // dictionary instance with this one rather than holding its own copy. The Signature is
        // copied as is, so it was computed over the old module list and will not verify against
        // the new one until the copy is signed again. If a field is added to the class, it must
        // also be added here, or the copy will silently drop it.
        return new LicenseFile
        {
            SchemaVersion = SchemaVersion,
            Product = Product,
            Alg = Alg,
            KeyId = KeyId,
            Customer = Customer,
            LicenseId = LicenseId,
            LicenseType = LicenseType,
            ValidUntil = ValidUntil,
            IssuedAtUtc = IssuedAtUtc,
            EnabledModules = enabledModules.Where(module => module != ModuleId.Unknown).ToList(),
            Signature = Signature,
            ExtensionData = ExtensionData,
        };
    }
}
