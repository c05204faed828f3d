/*
 * Separates single upload providers, each reporting which recruitment service it is, from a front
 * service that lists enabled providers, names a default and uploads a request.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lordadex.Domain.Integrations
{
    /// <summary>
    /// Values start at 1, so default(ExternalRecruitmentProvider), which is 0, matches neither
    /// named member.
    /// </summary>
    public enum ExternalRecruitmentProvider
    {
        Teamtailor = 1,
        Webcruiter = 2
    }

    public interface IExternalDocumentUploadProvider
    {
        ExternalRecruitmentProvider Provider { get; }

        Task<ExternalDocumentUploadResult> UploadAsync(
            ExternalDocumentUploadRequest request,
            CancellationToken ct = default);
    }

    public interface IExternalDocumentUploadService
    {
        System.Collections.Generic.IReadOnlyList<ExternalRecruitmentProvider> GetEnabledProviders();

        ExternalRecruitmentProvider GetDefaultProvider();

        Task<ExternalDocumentUploadResult> UploadAsync(
            ExternalDocumentUploadRequest request,
            CancellationToken ct = default);
    }
}
