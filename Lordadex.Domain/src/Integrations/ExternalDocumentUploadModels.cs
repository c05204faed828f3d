using System.Net;

namespace Lordadex.Domain.Integrations;

/// <summary>
/// A document to upload to a candidate in an external recruitment system. The stream stays owned
/// by the caller.
/// </summary>
public sealed record ExternalDocumentUploadRequest(
    ExternalRecruitmentProvider Provider,
    string CandidateExternalId,
    string FileName,
    Stream Content,
    string? DocumentType = null);

public sealed class ExternalDocumentUploadResult(
    ExternalRecruitmentProvider provider,
    bool success,
    string? uploadId,
    string? fileUrl,
    string? message,
    HttpStatusCode? statusCode)
{
    public ExternalRecruitmentProvider Provider { get; } = provider;
    public bool Success { get; } = success;
    public string? UploadId { get; } = uploadId;
    public string? FileUrl { get; } = fileUrl;
    public string? Message { get; } = message;
    public HttpStatusCode? StatusCode { get; } = statusCode;
}

/// <summary>
/// The last upload of a document to one provider, as it is stored beside the document.
/// </summary>
public sealed record ExternalDocumentUploadStatus(
    bool Success,
    string? UploadId,
    string? FileUrl,
    string? Message,
    DateTime LastAttemptedAtUtc);
