/*
 * Translates between the generic upload types and the Webcruiter contract types. Outgoing content
 * is read in full into memory and base64-encoded. Incoming responses become a result whose HTTP
 * status is derived only from the success flag.
 */
using System;
using System.IO;
using Lordadex.Domain.Integrations.Webcruiter.Contracts.V1;

namespace Lordadex.Domain.Integrations.Webcruiter;

internal static class WebcruiterUploadMapper
{
    public static WebcruiterUploadRequest ToProviderRequest(ExternalDocumentUploadRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Content);

        // A seekable stream is rewound so the whole document is encoded even if it was already
        // read, and its position is restored afterwards so the caller sees no change; a
        // non-seekable stream is copied from its current position and left at its end.
        var originalPosition = request.Content.CanSeek ? request.Content.Position : -1L;
        if (request.Content.CanSeek)
            request.Content.Seek(0, SeekOrigin.Begin);

        using var ms = new MemoryStream();
        request.Content.CopyTo(ms);
        var bytes = ms.ToArray();

        if (request.Content.CanSeek && originalPosition >= 0)
            request.Content.Seek(originalPosition, SeekOrigin.Begin);

        return new WebcruiterUploadRequest(
            CandidateExternalId: request.CandidateExternalId,
            FileName: request.FileName,
            DocumentType: request.DocumentType,
            FileContentBase64: Convert.ToBase64String(bytes)
        );
    }

    public static ExternalDocumentUploadResult ToExternalResult(WebcruiterUploadResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);

        return new ExternalDocumentUploadResult
        (
            provider: ExternalRecruitmentProvider.Webcruiter,
            success: response.Success,
            uploadId: response.UploadId,
            fileUrl: response.FileUrl,
            message: response.Message,
            statusCode: response.Success ? System.Net.HttpStatusCode.OK : System.Net.HttpStatusCode.BadRequest
        );
    }
}
