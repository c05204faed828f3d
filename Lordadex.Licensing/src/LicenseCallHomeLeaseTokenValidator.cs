/*
 * Checks a signed lease token against trusted metadata, the cached lease state and the local
 * license file. The token has three dot-separated Base64Url parts: a header, a payload and a
 * signature. TryValidate rejects blank input and turns parse and crypto exceptions into one
 * failure reason, then hands off to TryValidateCore. TryValidateCore runs its checks in a fixed
 * order: metadata trust, header fields, key lookup by kid, the RSA signature, and then payload
 * claims and timestamps compared with the cache. The first check that fails sets failureReason and
 * returns false. On success failureReason stays null.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lordadex.Licensing;

public sealed class LicenseCallHomeLeaseTokenValidator
{
    public const string ExpectedIssuer = "SC-BriraVel";
    public const string ExpectedAudience = "runtime-clients";
    public const string ExpectedAlgorithm = "RS256";
    private const string ExpectedTokenType = "SCLT";

    /// <summary>
    /// Only the token and metadata are checked for null here. Any exception type not listed in the
    /// filter below propagates to the caller.
    /// </summary>
    public static bool TryValidate(
        string signedLeaseToken,
        LeaseTokenValidationMetadata metadata,
        LicenseLeaseCacheState cache,
        LicenseFile localLicense,
        DateTimeOffset now,
        out string? failureReason)
    {
        failureReason = null;

        if (string.IsNullOrWhiteSpace(signedLeaseToken)
            || metadata is null)
        {
            failureReason = "missing_token_or_metadata";
            return false;
        }

        try
        {
            return TryValidateCore(signedLeaseToken, metadata, cache, localLicense, now, out failureReason);
        }
        catch (Exception ex) when (
            ex is ArgumentException
            or CryptographicException
            or FormatException
            or InvalidOperationException
            or JsonException
            or KeyNotFoundException)
        {
            failureReason = "malformed_token_or_metadata";
            return false;
        }
    }

    private static bool TryValidateCore(
        string signedLeaseToken,
        LeaseTokenValidationMetadata metadata,
        LicenseLeaseCacheState cache,
        LicenseFile localLicense,
        DateTimeOffset now,
        out string? failureReason)
    {
        failureReason = null;

        // The metadata must carry exactly these constants, compared ordinally and
        // case-sensitively, before any of its keys are used.
        if (!string.Equals(metadata.Issuer, ExpectedIssuer, StringComparison.Ordinal)
            || !string.Equals(metadata.Audience, ExpectedAudience, StringComparison.Ordinal)
            || !string.Equals(metadata.Algorithm, ExpectedAlgorithm, StringComparison.Ordinal)
            || metadata.Keys is null)
        {
            failureReason = "untrusted_metadata";
            return false;
        }

        // Exactly two dots are required: "a.b.c" gives three parts and passes, while "a.b" and
        // "a.b.c.d" fail.
        var parts = signedLeaseToken.Split('.');
        if (parts.Length != 3)
        {
            failureReason = "invalid_token_format";
            return false;
        }

        // Disposing the documents releases their pooled buffers, so header and payload elements
        // are valid only until this method returns.
        using var headerDocument = ParseBase64UrlJson(parts[0]);
        using var payloadDocument = ParseBase64UrlJson(parts[1]);
        var signature = Base64UrlDecode(parts[2]);
        var header = headerDocument.RootElement;
        var payload = payloadDocument.RootElement;

        var alg = header.GetProperty("alg").GetString();
        var typ = header.GetProperty("typ").GetString();
        var kid = header.GetProperty("kid").GetString();
        // The header algorithm is compared with the constant rather than with a token value, so
        // the token cannot choose a different algorithm.
        if (!string.Equals(ExpectedAlgorithm, alg, StringComparison.Ordinal))
        {
            failureReason = "algorithm_mismatch";
            return false;
        }

        if (!string.Equals(ExpectedTokenType, typ, StringComparison.Ordinal))
        {
            failureReason = "token_type_mismatch";
            return false;
        }

        // If several keys share the same ID, the first one in list order is used.
        var key = metadata.Keys.FirstOrDefault(item => string.Equals(item.KeyId, kid, StringComparison.Ordinal));
        if (key is null)
        {
            failureReason = "missing_key";
            return false;
        }

        if (!string.Equals(key.Algorithm, ExpectedAlgorithm, StringComparison.Ordinal))
        {
            failureReason = "key_algorithm_mismatch";
            return false;
        }

        using var rsa = RSA.Create();
        rsa.ImportFromPem(key.PublicKeyPem);
        // The signed bytes are the header and payload text exactly as received, not re-serialized
        // JSON. Any change to those characters makes verification fail.
        var signingInput = Encoding.UTF8.GetBytes($"{parts[0]}.{parts[1]}");
        if (!rsa.VerifyData(signingInput, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            failureReason = "invalid_signature";
            return false;
        }

        // productCode is compared twice, so the cache and the local license must both hold the
        // token's value. A claim that is missing yields false. A claim that is not a string makes
        // GetString throw, which is reported as malformed.
        if (!Matches(payload, "iss", metadata.Issuer)
            || !Matches(payload, "aud", metadata.Audience)
            || !Matches(payload, "productCode", cache.ProductCode)
            || !Matches(payload, "productCode", localLicense.Product)
            || !Matches(payload, "productKeyId", localLicense.KeyId)
            || !Matches(payload, "licenseId", localLicense.LicenseId)
            || !Matches(payload, "installationId", cache.InstallationId)
            || !Matches(payload, "allowedModulesJson", cache.AllowedModulesJson))
        {
            failureReason = "payload_mismatch";
            return false;
        }

        // DateTime equality compares ticks, so the cached instant must match the token value
        // exactly, down to the tick.
        if (!payload.TryGetProperty("issuedAtUtc", out var issuedElement)
            || !issuedElement.TryGetDateTime(out var tokenIssuedAt)
            || cache.LeaseIssuedAtUtc != tokenIssuedAt)
        {
            failureReason = "issued_mismatch";
            return false;
        }

        // The grace deadline is inclusive. With graceUntilUtc at 10:00:00Z, a call at exactly
        // 10:00:00 passes and one at 10:00:01 fails.
        if (!payload.TryGetProperty("graceUntilUtc", out var graceElement)
            || !graceElement.TryGetDateTime(out var tokenGraceUntil)
            || cache.GraceUntilUtc != tokenGraceUntil
            || now.UtcDateTime > tokenGraceUntil)
        {
            failureReason = "grace_expired";
            return false;
        }

        // Expiry is only matched against the cache here. The clock is checked against the grace
        // deadline alone.
        if (!payload.TryGetProperty("expiresAtUtc", out var expiresElement)
            || !expiresElement.TryGetDateTime(out var tokenExpiresAt)
            || cache.LeaseExpiresAtUtc != tokenExpiresAt)
        {
            failureReason = "expires_mismatch";
            return false;
        }

        return true;
    }

    /// <summary>
    /// A JSON null value makes GetString return null, which never equals a non-null expected
    /// string.
    /// </summary>
    private static bool Matches(JsonElement payload, string propertyName, string expected)
        => payload.TryGetProperty(propertyName, out var element)
            && string.Equals(element.GetString(), expected, StringComparison.Ordinal);

    private static JsonDocument ParseBase64UrlJson(string encoded)
        => JsonDocument.Parse(Encoding.UTF8.GetString(Base64UrlDecode(encoded)));

    /// <summary>
    /// Converts the URL-safe alphabet to standard Base64 and restores the stripped padding. For
    /// example, a length of 6 leaves a remainder of 2, so two '=' are added to make 8 characters. A
    /// remainder of 1 cannot be valid, so FromBase64String throws FormatException.
    /// </summary>
    private static byte[] Base64UrlDecode(string data)
    {
        var normalized = data.Replace('-', '+').Replace('_', '/');
        var padding = normalized.Length % 4;
        if (padding > 0)
        {
            normalized = normalized.PadRight(normalized.Length + (4 - padding), '=');
        }

        return Convert.FromBase64String(normalized);
    }
}
