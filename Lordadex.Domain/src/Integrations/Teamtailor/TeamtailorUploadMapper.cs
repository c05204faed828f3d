/*
 * Converts between the service's values and the request and result shapes. BuildUploadRequest
 * nests the candidate id, file name and transient URI into the JSON:API upload document.
 * ToExternalResult copies a CV upload result field by field into the provider-neutral result,
 * always tagged with Teamtailor as the provider.
 */
using Lordadex.Domain.Integrations.Teamtailor.Contracts.V1;

namespace Lordadex.Domain.Integrations.Teamtailor;

internal static class TeamtailorUploadMapper
{
    public static UploadRequestDocument BuildUploadRequest(string candidateId, string fileName, string transientUri)
    {
        // The resource type "uploads" and the relationship type "candidates" are fixed strings,
        // and only the id, file name and URI vary between calls.
        return new UploadRequestDocument(
            new UploadRequestData(
                Type: "uploads",
                Attributes: new UploadRequestAttributes(TransientUri: transientUri, Filename: fileName),
                Relationships: new UploadRequestRelationships(
                    Candidate: new UploadRequestCandidateRelationship(
                        Data: new UploadRequestCandidateData(Id: candidateId, Type: "candidates")))));
    }

    public static ExternalDocumentUploadResult ToExternalResult(TeamtailorCvUploadResult result)
    {
        return new ExternalDocumentUploadResult(
            ExternalRecruitmentProvider.Teamtailor,
            result.Success,
            result.UploadId,
            result.UploadedFileUrl,
            result.ErrorMessage,
            result.HttpStatusCode);
    }
}
