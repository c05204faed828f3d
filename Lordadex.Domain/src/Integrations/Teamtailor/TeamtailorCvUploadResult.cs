/*
 * Result of a CV upload: a success flag, upload id, file URL, error text and an optional HTTP
 * status.
 */
using System.Net;

namespace Lordadex.Domain.Integrations.Teamtailor;

public sealed record TeamtailorCvUploadResult(
    bool Success,
    string? UploadId,
    string? UploadedFileUrl,
    string? ErrorMessage,
    HttpStatusCode? HttpStatusCode = null);
