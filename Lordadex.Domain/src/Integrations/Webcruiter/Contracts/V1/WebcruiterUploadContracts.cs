/*
 * Records for a Webcruiter upload: a request carrying Base64 file content for a candidate, and the
 * response it gets.
 */
namespace Lordadex.Domain.Integrations.Webcruiter.Contracts.V1;

public sealed record WebcruiterUploadRequest(
    string CandidateExternalId,
    string FileName,
    string? DocumentType,
    string FileContentBase64);

public sealed record WebcruiterUploadResponse(
    bool Success,
    string? UploadId,
    string? FileUrl,
    string? Message);
