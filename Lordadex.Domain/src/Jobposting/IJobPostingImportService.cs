/*
 * Imports a job posting from a URL and, as a separate call, creates and saves an import profile
 * for a URL; both are cancellable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lordadex.Domain.Jobposting
{
    public interface IJobPostingImportService
    {
        Task<JobPostingImportResult> ImportFromUrlAsync(string url,CancellationToken ct = default);
        Task<JobPostingImportProfileCreationResult> CreateAndSaveProfileForUrlAsync(
            string url,
            CancellationToken ct = default);
    }

}
