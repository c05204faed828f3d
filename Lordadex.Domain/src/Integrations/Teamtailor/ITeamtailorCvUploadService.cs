/*
 * Extends the generic upload provider with a Teamtailor CV upload that takes a candidate id, a
 * file name and a content stream.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lordadex.Domain.Integrations.Teamtailor
{
    public interface ITeamtailorCvUploadService : IExternalDocumentUploadProvider
    {
        Task<TeamtailorCvUploadResult> UploadCandidateCvAsync(
            string candidateId,
            string fileName,
            Stream content,
            CancellationToken ct = default);
    }
}
