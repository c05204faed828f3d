/*
 * Holds the cached lease and the list of runtime message IDs already shown, both persisted by the
 * state store. The validator compares ProductCode, InstallationId, AllowedModulesJson and the
 * three lease timestamps with the signed token's claims, so these fields must keep the token's
 * exact values.
 */
using System;
using System.Collections.Generic;

namespace Lordadex.Licensing;

public sealed class LicenseLeaseCacheState
{
    public string SignedLeaseToken { get; init; } = string.Empty;

    public DateTime LeaseIssuedAtUtc { get; init; }

    public DateTime LeaseExpiresAtUtc { get; init; }

    public DateTime GraceUntilUtc { get; init; }

    public DateTime MetadataFetchedAtUtc { get; init; }

    public string ProductCode { get; init; } = string.Empty;

    public string LicenseId { get; init; } = string.Empty;

    public string KeyId { get; init; } = string.Empty;

    public string InstallationId { get; init; } = string.Empty;

    /// <summary>
    /// Compared as a raw string, so reformatting the JSON, even only its whitespace, causes a
    /// payload mismatch.
    /// </summary>
    public string AllowedModulesJson { get; init; } = string.Empty;

    public LeaseTokenValidationMetadata? ValidationMetadata { get; init; }
}

public sealed class LicenseRuntimeMessagesState
{
    /// <summary>
    /// Starts empty so that a new or unreadable state file yields a usable list.
    /// </summary>
    public List<string> ShownMessageIds { get; init; } = [];
}
