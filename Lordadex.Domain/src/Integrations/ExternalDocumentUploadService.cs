/*
 * Routes document upload requests to the provider registered for the requested recruitment system.
 * Unregistered systems come back as a failed result instead of an exception. The constructor
 * builds a lookup keyed by each provider's Provider value. Every other method only reads that
 * lookup, so the enabled list, the default choice and upload routing all reflect the providers
 * supplied at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lordadex.Domain.Integrations;

public sealed class ExternalDocumentUploadService:IExternalDocumentUploadService
{
    private readonly IReadOnlyDictionary<ExternalRecruitmentProvider, IExternalDocumentUploadProvider> _providers;
    private readonly ExternalRecruitmentProvider _defaultProvider;

    public ExternalDocumentUploadService
    (
        IEnumerable<IExternalDocumentUploadProvider> providers,
        ExternalRecruitmentProvider defaultProvider = ExternalRecruitmentProvider.Teamtailor
    )
    {
        // When several providers report the same Provider value, only the first in enumeration
        // order is kept, so ToDictionary never throws on a duplicate key.
        _providers = providers.GroupBy(x => x.Provider)
            .Select(x => x.First())
            .ToDictionary(x => x.Provider, x => x);

        _defaultProvider = defaultProvider;
    }

    public IReadOnlyList<ExternalRecruitmentProvider> GetEnabledProviders()
    {
        var enabled = new List<ExternalRecruitmentProvider>();
        enabled.AddRange(_providers.Keys.OrderBy(x => x));

        return enabled.AsReadOnly();
    }

    public ExternalRecruitmentProvider GetDefaultProvider()
    {
        if (_providers.Count == 0)
            return _defaultProvider;

        if (_providers.ContainsKey(_defaultProvider))
            return _defaultProvider;

        // The configured default wins when it is registered or when nothing is registered;
        // otherwise the lowest enum value present is used, e.g. default Teamtailor with only
        // Webcruiter registered yields Webcruiter.
        return _providers.Keys.OrderBy(x => x).First();
    }

    public async Task<ExternalDocumentUploadResult> UploadAsync(ExternalDocumentUploadRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (!_providers.TryGetValue(request.Provider, out var provider))
        {
            // Callers must check success, since an unknown provider yields NotImplemented rather
            // than throwing.
            return new ExternalDocumentUploadResult(
                provider: request.Provider,
                success: false,
                uploadId: null,
                fileUrl: null,
                message: $"Upload provider '{request.Provider}' is not enabled.",
                statusCode: System.Net.HttpStatusCode.NotImplemented);
        }

        return await provider.UploadAsync(request, ct).ConfigureAwait(false);
    }
}
