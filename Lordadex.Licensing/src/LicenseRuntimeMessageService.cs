/*
 * Fetches server-sent runtime messages for a commercial license and filters them down to those
 * this installation has not yet shown. GetPendingMessagesAsync gets the installation id from the
 * state store and passes it to TryGetMessagesAsync. TryGetMessagesAsync calls the client and turns
 * transient errors into a Failed result. The returned messages are then filtered against the
 * shown-id list kept under the storage folder. MarkMessagesAsShown merges new ids into that same
 * stored list, so later fetches leave those messages out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace Lordadex.Licensing;

[SupportedOSPlatform("windows")]
public sealed class LicenseRuntimeMessageService
{
    private readonly LicenseCallHomeOptions _options;
    private readonly ILicenseCallHomeClient _client;
    private readonly LicenseCallHomeStateStore _stateStore;
    private readonly TimeProvider _timeProvider;

    public LicenseRuntimeMessageService(
        LicenseCallHomeOptions options,
        ILicenseCallHomeClient client,
        LicenseCallHomeStateStore stateStore,
        TimeProvider? timeProvider = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<LicenseRuntimeMessageFetchResult> GetPendingMessagesAsync(
        LicenseFile localLicense,
        string storageFolderPath,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(localLicense);
        ArgumentException.ThrowIfNullOrWhiteSpace(storageFolderPath);

        // An inactive configuration, a non-commercial license or a blank license id returns
        // Skipped before any installation id is read or any request is sent.
        if (!_options.IsActive || localLicense.LicenseType != LicenseType.Commercial || string.IsNullOrWhiteSpace(localLicense.LicenseId))
        {
            return LicenseRuntimeMessageFetchResult.Skipped();
        }

        string installationId = _stateStore.GetOrCreateInstallationId(storageFolderPath);
        LicenseRuntimeMessageFetchResult fetchResult = await TryGetMessagesAsync(localLicense, installationId, cancellationToken).ConfigureAwait(false);
        // A non-success result is passed through unchanged, and the shown-message state is never
        // loaded for it.
        if (fetchResult.Status != LicenseRuntimeMessageFetchStatus.Success)
        {
            return fetchResult;
        }

        // The comparer is case-insensitive, as in MarkMessagesAsShown, so an id saved as "Msg1"
        // also hides a message whose id is "msg1".
        HashSet<string> shownIds = new(
            LicenseCallHomeStateStore.LoadRuntimeMessagesState(storageFolderPath).ShownMessageIds,
            StringComparer.OrdinalIgnoreCase);
        DateTime nowUtc = _timeProvider.GetUtcNow().UtcDateTime;
        // A message is kept only if all of these hold: its id is not blank, its expiry is unset or
        // strictly later than now (an expiry equal to now drops it), its InstallationId is blank
        // or matches this installation, and it has not been shown. Survivors are ordered newest
        // first.
        return LicenseRuntimeMessageFetchResult.Success(fetchResult.Messages
            .Where(message => !string.IsNullOrWhiteSpace(message.Id))
            .Where(message => !message.ExpiresAtUtc.HasValue || message.ExpiresAtUtc.Value > nowUtc)
            .Where(message => string.IsNullOrWhiteSpace(message.InstallationId)
                || string.Equals(message.InstallationId, installationId, StringComparison.OrdinalIgnoreCase))
            .Where(message => !shownIds.Contains(message.Id))
            .OrderByDescending(message => message.CreatedAtUtc)
            .ToArray());
    }

    public static void MarkMessagesAsShown(string storageFolderPath, IEnumerable<string> messageIds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storageFolderPath);
        ArgumentNullException.ThrowIfNull(messageIds);

        string[] normalizedIds = messageIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // If every id is blank, the method returns without reading or writing the state file.
        if (normalizedIds.Length == 0)
        {
            return;
        }

        HashSet<string> shownIds = new(
            LicenseCallHomeStateStore.LoadRuntimeMessagesState(storageFolderPath).ShownMessageIds,
            StringComparer.OrdinalIgnoreCase);
        shownIds.UnionWith(normalizedIds);
        // The merged set is saved in case-insensitive sorted order, so the stored list comes out
        // the same whatever order ids were marked in.
        LicenseCallHomeStateStore.SaveRuntimeMessagesState(
            storageFolderPath,
            new LicenseRuntimeMessagesState
            {
                ShownMessageIds = shownIds
                    .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
            });
    }

    private async Task<LicenseRuntimeMessageFetchResult> TryGetMessagesAsync(
        LicenseFile localLicense,
        string installationId,
        CancellationToken cancellationToken)
    {
        try
        {
            var request = new LicenseRuntimeMessagesRequest(
                LicenseKey: localLicense.LicenseId!,
                ProductCode: "Lordadex",
                InstallationId: installationId);
            IReadOnlyList<LicenseRuntimeMessage> messages = await _client
                .GetMessagesAsync(request, cancellationToken)
                .ConfigureAwait(false);
            return LicenseRuntimeMessageFetchResult.Success(messages);
        }
        catch (Exception exception) when (IsTransient(exception))
        {
            // Only exceptions that IsTransient accepts become Failed; any other exception
            // propagates to the caller.
            return LicenseRuntimeMessageFetchResult.Failed(exception.Message);
        }
    }

    /// <summary>
    /// Walks the InnerException chain, so an exception that wraps an HttpRequestException still
    /// counts as transient. TaskCanceledException matches here too, so cancellation through the
    /// caller's token yields Failed instead of throwing.
    /// </summary>
    private static bool IsTransient(Exception exception)
    {
        Exception? current = exception;
        while (current is not null)
        {
            if (current is HttpRequestException
                or TaskCanceledException
                or TimeoutException
                or IOException
                or AuthenticationException
                or LicenseCallHomeTransientException)
            {
                return true;
            }

            current = current.InnerException;
        }

        return false;
    }
}
