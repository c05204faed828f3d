/*
 * Decides at startup whether a commercial local license is confirmed by the licensing server. The
 * result is a LicenseStartupResolution that keeps the local license, applies the server's enabled
 * modules, or denies. ResolveAsync sends a verify request and validates the returned signed lease
 * token against validation metadata, which comes from the state store cache or a fresh fetch. A
 * validated lease is saved to the lease cache in the storage folder. When the server is
 * unreachable or its answer cannot be validated, a cached lease that still validates is used;
 * otherwise the mode chooses between denial and local fallback.
 */
using System.Text.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Lordadex.Licensing;

[SupportedOSPlatform("windows")]
public sealed class LicenseStartupCallHomeService
{
   private readonly LicenseCallHomeOptions _options;
   private readonly ILicenseCallHomeClient _client;
   private readonly LicenseCallHomeStateStore _stateStore;
   private readonly LicenseCallHomeLeaseTokenValidator _leaseTokenValidator;
   private readonly TimeProvider _timeProvider;
   private readonly Func<string> _machineFingerprintProvider;
   private readonly Func<string> _clientVersionProvider;

   /// <summary>
   /// The four collaborators are required. Time, machine fingerprint and client version are
   /// optional and default to the system clock, LicenseCallHomeMachineFingerprint.Create and
   /// "unknown".
   /// </summary>
   public LicenseStartupCallHomeService(
      LicenseCallHomeOptions options,
      ILicenseCallHomeClient client,
      LicenseCallHomeStateStore stateStore,
      LicenseCallHomeLeaseTokenValidator leaseTokenValidator,
      TimeProvider? timeProvider = null,
      Func<string>? machineFingerprintProvider = null,
      Func<string>? clientVersionProvider = null)
   {
      _options = options ?? throw new ArgumentNullException(nameof(options));
      _client = client ?? throw new ArgumentNullException(nameof(client));
      _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
      _leaseTokenValidator = leaseTokenValidator ?? throw new ArgumentNullException(nameof(leaseTokenValidator));
      _timeProvider = timeProvider ?? TimeProvider.System;
      _machineFingerprintProvider = machineFingerprintProvider ?? LicenseCallHomeMachineFingerprint.Create;
      _clientVersionProvider = clientVersionProvider ?? (() => "unknown");
   }

   /// <summary>
   /// Exceptions other than transient ones, InvalidOperationException and JsonException propagate
   /// to the caller. TaskCanceledException counts as transient, so a cancelled verify call also
   /// leads to the lease-cache fallback.
   /// </summary>
   public async Task<LicenseStartupResolution> ResolveAsync(
      LicenseFile localLicense,
      string storageFolderPath,
      CancellationToken cancellationToken)
   {
      ArgumentNullException.ThrowIfNull(localLicense);
      ArgumentException.ThrowIfNullOrWhiteSpace(storageFolderPath);

      // Trial and Internal licenses, like inactive options, return here without touching the state
      // store or the network.
      if (!_options.IsActive || localLicense.LicenseType != LicenseType.Commercial)
      {
         return LicenseStartupResolution.UseLocal(localLicense, LicenseStartupStatus.Skipped);
      }

      // The persisted installation id goes both into the request and into any lease cache state
      // built from the response.
      var installationId = _stateStore.GetOrCreateInstallationId(storageFolderPath);
      var request = new LicenseCallHomeVerifyRequest(
         localLicense.LicenseId,
         "Lordadex",
         installationId,
         _machineFingerprintProvider(),
         _clientVersionProvider());

      try
      {
         var result = await _client.VerifyAsync(request, cancellationToken).ConfigureAwait(false);
         // A server rejection is final: the lease cache is not consulted, so an older lease cannot
         // override it. The reason code falls back to "rejected".
         if (result.IsRejected)
         {
            return LicenseStartupResolution.Denied(localLicense, result.Response?.ReasonCode ?? "rejected", LicenseStartupStatus.RejectedOnline);
         }

         // A missing response throws InvalidOperationException, which the second catch below turns
         // into an untrusted-response outcome.
         var response = result.Response ?? throw new InvalidOperationException("Verify response was missing.");
         var metadata = await ResolveValidationMetadataAsync(storageFolderPath, cancellationToken).ConfigureAwait(false);
         if (TryResolveApprovedOnlineResponse(localLicense, installationId, response, metadata, storageFolderPath, out var validationFailureReason) is { } approvedOnline)
         {
            return approvedOnline;
         }

         // Only the validator's "missing_key" failure earns a second attempt. That attempt fetches
         // metadata from the server, bypassing the cache age check. Any other failure goes
         // straight to the cache fallback.
         if (string.Equals(validationFailureReason, "missing_key", StringComparison.Ordinal))
         {
            metadata = await ResolveValidationMetadataAsync(storageFolderPath, cancellationToken, forceRefresh: true).ConfigureAwait(false);
            if (TryResolveApprovedOnlineResponse(localLicense, installationId, response, metadata, storageFolderPath, out _) is { } approvedAfterRefresh)
            {
               return approvedAfterRefresh;
            }
         }

         // An online response that could not be validated still lets a previously cached lease
         // approve startup.
         if (TryResolveFromLeaseCache(localLicense, storageFolderPath) is { } fromCache)
         {
            return fromCache;
         }

         return _options.Mode == LicenseCallHomeMode.Enforced
            ? LicenseStartupResolution.Denied(localLicense, "untrusted_online_response", LicenseStartupStatus.UntrustedOnlineResponse)
            : LicenseStartupResolution.UseLocal(localLicense, LicenseStartupStatus.UntrustedOnlineResponse);
      }
      catch (Exception ex) when (IsTransient(ex))
      {
         // Transient failures come from the verify call or from a metadata fetch with no cached
         // metadata to fall back on.
         if (TryResolveFromLeaseCache(localLicense, storageFolderPath) is { } fromCache)
         {
            return fromCache;
         }

         return _options.Mode == LicenseCallHomeMode.Enforced
            ? LicenseStartupResolution.Denied(localLicense, "offline_without_cache", LicenseStartupStatus.DeniedOfflineNoCache)
            : LicenseStartupResolution.UseLocal(localLicense, LicenseStartupStatus.ObserveOnlyOfflineNoCache);
      }
      catch (Exception ex) when (ex is InvalidOperationException or JsonException)
      {
         // Unlike the other failure paths, an unparseable or missing response does not consult the
         // lease cache.
         return _options.Mode == LicenseCallHomeMode.Enforced
            ? LicenseStartupResolution.Denied(localLicense, "untrusted_online_response", LicenseStartupStatus.UntrustedOnlineResponse)
            : LicenseStartupResolution.UseLocal(localLicense, LicenseStartupStatus.UntrustedOnlineResponse);
      }
   }

   /// <summary>
   /// Checks run in a fixed order: build the cache state, validate the token, then parse the
   /// modules. Each failure returns null with a reason: "missing_token_or_metadata", the
   /// validator's own reason, or "invalid_modules". The lease is saved only after every check
   /// passes.
   /// </summary>
   private LicenseStartupResolution? TryResolveApprovedOnlineResponse(
      LicenseFile localLicense,
      string installationId,
      LicenseCallHomeVerifyResponse response,
      LeaseTokenValidationMetadata? metadata,
      string storageFolderPath,
      out string? validationFailureReason)
   {
      validationFailureReason = null;
      var cacheState = CreateLeaseCacheState(localLicense, installationId, response, metadata);
      if (cacheState?.ValidationMetadata is null)
      {
         validationFailureReason = "missing_token_or_metadata";
         return null;
      }

      if (!LicenseCallHomeLeaseTokenValidator.TryValidate(
         cacheState.SignedLeaseToken,
         cacheState.ValidationMetadata,
         cacheState,
         localLicense,
         _timeProvider.GetUtcNow(),
         out validationFailureReason))
      {
         return null;
      }

      if (!TryParseModules(cacheState.AllowedModulesJson, out var enabledModules))
      {
         validationFailureReason = "invalid_modules";
         return null;
      }

      // Saving here is what later lets TryResolveFromLeaseCache approve startup while offline.
      _stateStore.SaveLeaseCache(storageFolderPath, cacheState);
      return LicenseStartupResolution.UseServer(localLicense.WithEnabledModules(enabledModules), LicenseStartupStatus.ApprovedOnline);
   }

   /// <summary>
   /// Returns null unless the response carries a non-blank token and all three timestamps.
   /// </summary>
   private LicenseLeaseCacheState? CreateLeaseCacheState(
      LicenseFile localLicense,
      string installationId,
      LicenseCallHomeVerifyResponse response,
      LeaseTokenValidationMetadata? metadata)
   {
      if (string.IsNullOrWhiteSpace(response.SignedLeaseToken) ||
          response.LeaseIssuedAtUtc is null ||
          response.LeaseExpiresAtUtc is null ||
          response.GraceUntilUtc is null)
      {
         return null;
      }

      return new LicenseLeaseCacheState
      {
         SignedLeaseToken = response.SignedLeaseToken!,
         LeaseIssuedAtUtc = response.LeaseIssuedAtUtc.Value,
         LeaseExpiresAtUtc = response.LeaseExpiresAtUtc.Value,
         GraceUntilUtc = response.GraceUntilUtc.Value,
         ProductCode = "Lordadex",
         LicenseId = localLicense.LicenseId,
         KeyId = localLicense.KeyId,
         InstallationId = installationId,
         AllowedModulesJson = response.EnabledModulesJson ?? "[]",
         MetadataFetchedAtUtc = _timeProvider.GetUtcNow().UtcDateTime,
         ValidationMetadata = metadata
      };
   }

   /// <summary>
   /// The same validator, run at the current time, decides whether the cached lease still counts.
   /// Its failure reason is discarded, and any failed step yields null.
   /// </summary>
   private LicenseStartupResolution? TryResolveFromLeaseCache(LicenseFile localLicense, string storageFolderPath)
   {
      var cache = _stateStore.LoadLeaseCache(storageFolderPath);
      if (cache?.ValidationMetadata is null)
      {
         return null;
      }

      if (!LicenseCallHomeLeaseTokenValidator.TryValidate(
         cache.SignedLeaseToken,
         cache.ValidationMetadata,
         cache,
         localLicense,
         _timeProvider.GetUtcNow(),
         out _))
      {
         return null;
      }

      if (!TryParseModules(cache.AllowedModulesJson, out var enabledModules))
      {
         return null;
      }

      return LicenseStartupResolution.UseServer(
         localLicense.WithEnabledModules(enabledModules),
         LicenseStartupStatus.ApprovedOfflineLeaseCache);
   }

   /// <summary>
   /// Cached metadata is reused while fetched time plus MetadataRefreshHours is still in the
   /// future. For example, with 24 hours and a fetch at 08:00, it is reused until just before 08:00
   /// the next day. forceRefresh skips this reuse.
   /// </summary>
   private async Task<LeaseTokenValidationMetadata?> ResolveValidationMetadataAsync(string storageFolderPath, CancellationToken cancellationToken, bool forceRefresh = false)
   {
      var cache = _stateStore.LoadLeaseCache(storageFolderPath);
      var utcNow = _timeProvider.GetUtcNow().UtcDateTime;
      if (!forceRefresh &&
          cache?.ValidationMetadata is not null &&
          cache.MetadataFetchedAtUtc.AddHours(_options.MetadataRefreshHours) > utcNow)
      {
         return cache.ValidationMetadata;
      }

      try
      {
         return await _client.GetLeaseTokenValidationMetadataAsync(cancellationToken).ConfigureAwait(false);
      }
      catch (Exception ex) when (IsTransient(ex))
      {
         // On a transient fetch failure the cached metadata is returned even when stale, or null
         // with no cache. Non-transient errors propagate to ResolveAsync.
         return cache?.ValidationMetadata;
      }
   }

   /// <summary>
   /// Only InvalidOperationException and JsonException become false; other exceptions from the
   /// mapper propagate.
   /// </summary>
   private static bool TryParseModules(string enabledModulesJson, out IReadOnlyList<ModuleId> modules)
   {
      try
      {
         modules = LicenseCallHomeModuleMapper.ParseModules(enabledModulesJson);
         return true;
      }
      catch (Exception ex) when (ex is InvalidOperationException or JsonException)
      {
         modules = [];
         return false;
      }
   }

   private static bool IsTransient(Exception ex)
   {
      // Walks the InnerException chain, so an InvalidOperationException wrapping an
      // HttpRequestException counts as transient. Because the transient catch in ResolveAsync
      // comes first, that case takes the offline path.
      for (var current = ex; current is not null; current = current.InnerException)
      {
         if (current is HttpRequestException or TaskCanceledException or TimeoutException or IOException or
            System.Security.Authentication.AuthenticationException or LicenseCallHomeTransientException)
         {
            return true;
         }
      }

      return false;
   }
}
