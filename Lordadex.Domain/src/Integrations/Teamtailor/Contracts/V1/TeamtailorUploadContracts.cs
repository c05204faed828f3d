/*
 * The upload calls' bodies are nested records whose JsonPropertyName attributes fix every wire
 * name, so renaming a C# property leaves the JSON unchanged. A request wraps data, which holds the
 * type, the attributes with the transient URI and file name, and the candidate relationship.
 * Response members are all nullable, so a missing field reads as null and the caller must check it
 * before use.
 */
using System.Text.Json.Serialization;

namespace Lordadex.Domain.Integrations.Teamtailor.Contracts.V1;

// JSON:API documents of the Teamtailor upload calls.

/// <summary>The body of POST /v1/uploads.</summary>
public sealed record UploadRequestDocument([property: JsonPropertyName("data")] UploadRequestData Data);

public sealed record UploadRequestData(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("attributes")] UploadRequestAttributes Attributes,
    [property: JsonPropertyName("relationships")] UploadRequestRelationships Relationships);

/// <summary>
/// The wire names are hyphenated, and the C# Filename property maps to file-name.
/// </summary>
public sealed record UploadRequestAttributes(
    [property: JsonPropertyName("transient-uri")] string TransientUri,
    [property: JsonPropertyName("file-name")] string Filename);

public sealed record UploadRequestRelationships([property: JsonPropertyName("candidate")] UploadRequestCandidateRelationship Candidate);

public sealed record UploadRequestCandidateRelationship([property: JsonPropertyName("data")] UploadRequestCandidateData Data);

/// <summary>
/// This Type names the candidate resource and is separate from the Type on the upload data.
/// </summary>
public sealed record UploadRequestCandidateData(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("type")] string Type);

/// <summary>The answer of POST /v1/files.</summary>
public sealed record TransientUploadResponse([property: JsonPropertyName("uri")] string? Uri);

/// <summary>The answer of POST /v1/uploads.</summary>
public sealed record CreateUploadResponseDocument([property: JsonPropertyName("data")] CreateUploadResponseData? Data);

public sealed record CreateUploadResponseData(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("attributes")] CreateUploadResponseAttributes? Attributes);

/// <summary>
/// Url stays null when the answer has no url attribute.
/// </summary>
public sealed record CreateUploadResponseAttributes([property: JsonPropertyName("url")] string? Url);
