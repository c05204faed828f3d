/*
 * Persists the installation ID, the lease cache and the runtime-message state as files under a
 * folder the caller supplies. Each file is a JSON envelope holding Base64 data encrypted with
 * Windows DPAPI for the current user, using a different entropy value for each kind of state.
 * Reading needs the same entropy that was used for writing, so changing these arrays makes
 * existing files unreadable. Loading falls back to plain JSON when the envelope has no data, and
 * returns null for unreadable content.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.Versioning;

namespace Lordadex.Licensing;

[SupportedOSPlatform("windows")]
public sealed class LicenseCallHomeStateStore
{
    private static readonly byte[] InstallationIdEntropy = Encoding.UTF8.GetBytes("Lordadex.LicenseCallHome.InstallationId.v1");
    private static readonly byte[] LeaseCacheEntropy = Encoding.UTF8.GetBytes("Lordadex.LicenseCallHome.LeaseCache.v1");
    private static readonly byte[] RuntimeMessagesEntropy = Encoding.UTF8.GetBytes("Lordadex.LicenseCallHome.RuntimeMessages.v1");
    /// <summary>
    /// This file name is fixed rather than taken from the options, which is why the runtime-message
    /// methods can be static.
    /// </summary>
    private const string RuntimeMessagesStateFileName = "briravel-runtime-messages.json";

    private readonly LicenseCallHomeOptions _options;

    public LicenseCallHomeStateStore(LicenseCallHomeOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// A file that is missing, blank or cannot be decrypted, for example one written by another
    /// Windows user, is replaced with a new 32-digit hex GUID, and that new ID is returned.
    /// </summary>
    public string GetOrCreateInstallationId(string folderPath)
    {
        var path = Path.Combine(folderPath, _options.InstallationIdFileName);
        var state = LoadState<InstallationIdState>(path, InstallationIdEntropy);
        if (!string.IsNullOrWhiteSpace(state?.InstallationId))
        {
            return state.InstallationId.Trim();
        }

        var created = new InstallationIdState(Guid.NewGuid().ToString("N"));
        SaveState(path, created, InstallationIdEntropy);
        return created.InstallationId;
    }

    public LicenseLeaseCacheState? LoadLeaseCache(string folderPath)
    {
        var path = Path.Combine(folderPath, _options.LeaseCacheFileName);
        return LoadState<LicenseLeaseCacheState>(path, LeaseCacheEntropy);
    }

    public void SaveLeaseCache(string folderPath, LicenseLeaseCacheState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var path = Path.Combine(folderPath, _options.LeaseCacheFileName);
        SaveState(path, state, LeaseCacheEntropy);
    }

    public static LicenseRuntimeMessagesState LoadRuntimeMessagesState(string folderPath)
    {
        var path = Path.Combine(folderPath, RuntimeMessagesStateFileName);
        // Never returns null. A missing or unreadable file yields an empty state.
        return LoadState<LicenseRuntimeMessagesState>(path, RuntimeMessagesEntropy)
            ?? new LicenseRuntimeMessagesState();
    }

    public static void SaveRuntimeMessagesState(string folderPath, LicenseRuntimeMessagesState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var path = Path.Combine(folderPath, RuntimeMessagesStateFileName);
        SaveState(path, state, RuntimeMessagesEntropy);
    }

    /// <summary>
    /// The checks run in order. A missing file returns null. An envelope with data is decrypted and
    /// parsed, and a decryption, Base64 or JSON error returns null without falling back. I/O
    /// exceptions are not caught.
    /// </summary>
    private static T? LoadState<T>(string path, byte[] entropy) where T : class
    {
        if (!File.Exists(path))
        {
            return default;
        }

        try
        {
            var envelope = JsonSerializer.Deserialize<ProtectedStateEnvelope>(
                File.ReadAllText(path),
                Shared.JsonSerializerOptionHelper.PropertyNameCaseInsensitive);
            if (!string.IsNullOrWhiteSpace(envelope?.ProtectedDataBase64))
            {
                var encrypted = Convert.FromBase64String(envelope.ProtectedDataBase64);
                var raw = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(raw);
                return JsonSerializer.Deserialize<T>(json, Shared.JsonSerializerOptionHelper.PropertyNameCaseInsensitive);
            }
        }
        catch (CryptographicException)
        {
            return default;
        }
        catch (FormatException)
        {
            return default;
        }
        catch (JsonException)
        {
            return default;
        }

        // Reached when the envelope has no data, for example a plain state file that has no
        // ProtectedDataBase64 property. The same text is then read as an unencrypted T.
        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<T>(json, Shared.JsonSerializerOptionHelper.PropertyNameCaseInsensitive);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// Creates the folder if needed and then overwrites the whole file. It always writes the
    /// encrypted envelope, never plain JSON.
    /// </summary>
    private static void SaveState<T>(string path, T value, byte[] entropy)
    {
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        var json = JsonSerializer.Serialize(value, Shared.JsonSerializerOptionHelper.Options);
        var raw = Encoding.UTF8.GetBytes(json);
        var protectedData = ProtectedData.Protect(raw, entropy, DataProtectionScope.CurrentUser);
        var envelope = new ProtectedStateEnvelope(Convert.ToBase64String(protectedData));
        File.WriteAllText(path, JsonSerializer.Serialize(envelope, Shared.JsonSerializerOptionHelper.Options));
    }
}
