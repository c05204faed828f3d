/*
 * Loads, verifies, saves and creates license files, and works out usage limits for each module.
 * LoadOrCreate holds a shared lock while it first resolves an install stamp and then either writes
 * a new trial license dated from that stamp or loads the existing file. When it loads a trial, it
 * caps the expiry at the stamp plus the trial period. Loading rewrites the enabledModules array to
 * known numeric modules before deserializing, then checks an RS256 signature over a canonical
 * payload built from the module values in the original text. GetEffectiveLimit applies configured
 * overrides first, then a built-in trial table, and otherwise imposes no item limit.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lordadex.Shared;
using Lordadex.SharedResources;

namespace Lordadex.Licensing;

/// <summary>
/// Every member is static, so callers use the type directly and all state is the static fields
/// below.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>
    /// Standard lisensfilnavn brukt i appmappe.
    /// </summary>
    public const string DefaultLicenseFileName = "license.lordadex-license";
    /// <summary>
    /// File name of the install stamp, used for both the primary and the secondary stamp location.
    /// </summary>
    public const string DefaultInstallStampFileName = "install.lordadex-stamp";
    /// <summary>
    /// Added to the trial start both when a trial is created and when an existing trial's expiry is
    /// capped.
    /// </summary>
    public const int TrialPeriodDays = 14;
    /// <summary>
    /// The only signed algorithm accepted; it is compared case-insensitively against the license's
    /// Alg.
    /// </summary>
    private const string SignatureAlgorithm = "RS256";

    /// <summary>
    /// Selects the PEM public key by the license's KeyId with a case-sensitive ordinal match; a
    /// signed license whose KeyId is not listed fails to load.
    /// </summary>
    private static readonly Dictionary<string, string> PublicKeysByKeyId = new(StringComparer.Ordinal)
    {
        ["prod-2025-02"] = "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAlDwP0nuLjIZnqddHzTSu\nE5s9sqmMSss28u/AqdcapcrCXhZ03/addPRHZyN/ADHqppjbkmIVGB6cij69Rx71\nTco+oHIUnetIX+ITjScuxvp/Gx03bLex+2h4cj3s1tsJ86GSNBGFdKER5GHa4wjD\nu9LcsFA4veYDRf+4kK1tQ6Llg0Ex/m27Dx2vr9GnXMfXYMVhHrXNhk37ujisHNB+\nQ1hzKk/lZDqUy9qSlcLjAO1gpMIdVCD6TBSmgVbtkZMDRXapmUUhXlC4jGDUAV5S\nbAYTxDa0CBt61ugRRlQ1nfEDGItVfEfw87z7iGVQCXN1OVbGddwdsO2+DqBKa0bs\nxQIDAQAB\n-----END PUBLIC KEY-----"
    };

    /// <summary>
    /// Compact output matters because the exact payload text is what the signature covers, so
    /// changing these options changes every verification result.
    /// </summary>
    private static readonly JsonSerializerOptions SignatureJsonOptions = new(JsonSerializerDefaults.General)
    {
        WriteIndented = false
    };

    /// <summary>
    /// Used for both reading and writing the stamp JSON, so both sides agree on property names.
    /// </summary>
    private static readonly JsonSerializerOptions InstallStampJsonOptions = new(JsonSerializerDefaults.General)
    {
        WriteIndented = false
    };

    /// <summary>
    /// Process-wide lock taken by LoadOrCreate, Load and Save so that reading, capping and writing
    /// the license file do not interleave between threads of one process.
    /// </summary>
    private static readonly Lock LicenseFileSync = new();

    /// <summary>
    /// Item counts, plus an optional byte limit, that apply to trial licenses only; a module
    /// missing from the table gets int.MaxValue items.
    /// </summary>
    private static readonly Dictionary<ModuleId, ModuleLimit> TrialModuleLimits = new()
    {
        [ModuleId.JobPostings] = new ModuleLimit(3),
        [ModuleId.Applications] = new ModuleLimit(3),
        [ModuleId.Documents] = new ModuleLimit(5, 2_000_000),
        [ModuleId.Timeline] = new ModuleLimit(25),
        [ModuleId.CasesAndTasks] = new ModuleLimit(5),
        [ModuleId.CompetenceProfile] = new ModuleLimit(15),
        [ModuleId.Networking] = new ModuleLimit(30),
        [ModuleId.SalaryAndOfferNegotiation] = new ModuleLimit(5)
    };

    /// <summary>
    /// Returner effektiv grense for én modul.
    /// For trial brukes innebygd begrensningstabell.
    /// </summary>
    public static ModuleLimit GetEffectiveLimit(ModuleId module, LicenseFile? license = null)
    {
        // Overrides are read from configuration on every call rather than cached here.
        return GetEffectiveLimit(module, license, LicenseLimitsConfig.LoadOverrides());
    }

    /// <summary>
    /// Returner effektiv grense for én modul, med eksplisitt oppsett for overstyringer.
    /// </summary>
    public static ModuleLimit GetEffectiveLimit(
        ModuleId module,
        LicenseFile? license,
        IReadOnlyDictionary<ModuleId, LicenseLimitsConfig.LimitOverride> overrides)
    {
        ArgumentNullException.ThrowIfNull(overrides);

        // A missing license is treated as a fresh trial, so callers without a license get trial
        // limits.
        var effectiveLicense = license ?? CreateTrialLicense();

        // An override wins for every license type, including non-trial ones; a null MaxItems
        // becomes int.MaxValue and MaxBytes is passed through unchanged, including null.
        if (overrides.TryGetValue(module, out var overrideLimit))
        {
            return new ModuleLimit(
                overrideLimit.MaxItems ?? int.MaxValue,
                overrideLimit.MaxBytes);
        }

        if (effectiveLicense.LicenseType == LicenseType.Trial)
        {
            // Example: a trial with no override for Documents yields MaxItems 5 and MaxBytes
            // 2_000_000.
            return TrialModuleLimits.TryGetValue(module, out var limit)
                ? limit
                : new ModuleLimit(int.MaxValue);
        }

        // Non-trial licenses without an override have no item limit and no byte limit.
        return new ModuleLimit(int.MaxValue);
    }

    /// <summary>
    /// Returnerer standard lisensfilsti i gitt appmappe.
    /// </summary>
    public static string GetDefaultLicensePath(string folderPath)
    {
        // Blank or whitespace paths are rejected before any directory is created.
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            throw new ArgumentException("Folder path cannot be null or empty.", nameof(folderPath));
        }

        // Ensures the folder exists so later writes to the returned path can succeed; it does
        // nothing if the folder is already there.
        Directory.CreateDirectory(folderPath);
        return Path.Combine(folderPath, DefaultLicenseFileName);
    }

    /// <summary>
    /// Laster lisens fra standard sti, eller oppretter ny trial fra installasjonsstempel første kjøring.
    /// </summary>
    public static LicenseFile LoadOrCreate(string folderPath, DateTimeOffset? now = null)
    {
        var defaultPath = GetDefaultLicensePath(folderPath);

        using (LicenseFileSync.EnterScope())
        {
            // The stamp is resolved before the license so that a new or capped trial is dated from
            // the recorded install time; this throws if the two stamp copies disagree.
            var installStamp = LoadOrCreateInstallStamp(folderPath, now);

            if (!File.Exists(defaultPath))
            {
                // First run: the trial expires at the stamp time plus TrialPeriodDays and is
                // written unsigned.
                var license = CreateTrialLicense(installStamp.CreatedAtUtc);
                SaveCore(defaultPath, license);
                return license;
            }

            // Propagates InvalidDataException for unreadable JSON or a failed signature check.
            var current = LoadCore(defaultPath);
            if (current.LicenseType == LicenseType.Trial)
            {
                // Example: with a stamp at 1 March and a file expiry of 30 March, the result
                // expires on 15 March and is written back; a file expiry of 10 March is kept and
                // nothing is written.
                var normalized = NormalizeTrialLicense(current, installStamp.CreatedAtUtc);
                if (normalized.ValidUntil != current.ValidUntil)
                {
                    SaveCore(defaultPath, normalized);
                }

                return normalized;
            }

            // Non-trial licenses come back as loaded; expiry is not checked here, so callers use
            // IsExpired for that.
            return current;
        }
    }

    /// <summary>
    /// Laster en gitt lisensfil fra et sted på disk.
    /// </summary>
    public static LicenseFile Load(string path)
    {
        using (LicenseFileSync.EnterScope())
        {
            // Only parses and verifies the file; no stamp handling or trial capping happens on
            // this path.
            return LoadCore(path);
        }
    }

    private static LicenseFile LoadCore(string path)
    {
        var json = File.ReadAllText(path);
        // Module values are captured from the raw text before sanitizing, because sanitizing drops
        // unknown entries and turns names into numbers, while the signature is checked against the
        // values as written.
        var originalEnabledModules = GetEnabledModuleValues(json);
        var deserialized = JsonSerializer.Deserialize<LicenseFile>(SanitizeLegacyLicenseJson(json), JsonSerializerOptionHelper.Options)
            ?? throw new InvalidDataException("Ugyldig lisensfil: kunne ikke tolke JSON.");

        // The returned license is the one rebuilt through WithEnabledModules, and that object is
        // what gets verified.
        var normalized = deserialized.WithEnabledModules(deserialized.EnabledModules);
        EnsureSignatureValid(normalized, originalEnabledModules);
        return normalized;
    }

    /// <summary>
    /// Lagrer lisensfil til disk.
    /// </summary>
    public static void Save(string path, LicenseFile license)
    {
        using (LicenseFileSync.EnterScope())
        {
            SaveCore(path, license);
        }
    }

    private static void SaveCore(string path, LicenseFile license)
    {
        // Writes the license exactly as given, with no signing, overwriting any existing file.
        var json = JsonSerializer.Serialize(license, JsonSerializerOptionHelper.Options);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// Oppretter trial-lisensobjekt med default verdier.
    /// </summary>
    public static LicenseFile CreateTrialLicense()
    {
        // Used by GetEffectiveLimit when no license is supplied.
        return CreateTrialLicense(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Oppretter trial-lisensobjekt med gitt startpunkt.
    /// </summary>
    public static LicenseFile CreateTrialLicense(DateTimeOffset trialStartUtc)
    {
        // Alg "none" and no Signature make this an unsigned license, which EnsureSignatureValid
        // accepts only because the type is Trial; each call produces a new random LicenseId as 32
        // hex digits without hyphens.
        return new LicenseFile
        {
            SchemaVersion = 1,
            Product = "Lordadex",
            Alg = "none",
            KeyId = "trial",
            Customer = "Trial",
            LicenseId = Guid.NewGuid().ToString("N"),
            LicenseType = LicenseType.Trial,
            ValidUntil = trialStartUtc.AddDays(TrialPeriodDays),
            IssuedAtUtc = trialStartUtc.UtcDateTime,
            EnabledModules = new List<ModuleId>()
        };
    }

    /// <summary>
    /// Returnerer true dersom lisensen er utløpt relativt til oppgitt tidspunkt.
    /// </summary>
    public static bool IsExpired(LicenseFile license, DateTimeOffset? now = null)
    {
        var currentTime = now ?? DateTimeOffset.UtcNow;
        // Expiry is inclusive: a ValidUntil exactly equal to the current time already counts as
        // expired.
        return license.ValidUntil <= currentTime;
    }

    /// <summary>
    /// Returnerer true dersom lisensen er en intern lisens.
    /// </summary>
    public static bool IsInternal(LicenseFile license)
    {
        return license.LicenseType == LicenseType.Internal;
    }

    /// <summary>
    /// Bygger canonical payload for RS256-signatur.
    /// </summary>
    public static string BuildSignaturePayload(LicenseFile license)
    {
        // The public form builds the payload from the license's own EnabledModules.
        return BuildSignaturePayload(license, null);
    }

    private static string BuildSignaturePayload(
        LicenseFile license,
        IReadOnlyList<int>? enabledModulesOverride)
    {
        ArgumentNullException.ThrowIfNull(license);
        var modulesForPayload = new List<int>();

        // LoadCore supplies the file's original module values here. Without them, the enum values
        // of the deserialized list are used, and a null list gives an empty array.
        if (enabledModulesOverride is not null)
        {
            modulesForPayload.AddRange(enabledModulesOverride);
        }
        else
        {
            if (license.EnabledModules is not null)
            {
                foreach (var module in license.EnabledModules)
                {
                    modulesForPayload.Add((int)module);
                }
            }
        }

        // Property names, their order and the integer form of licenseType define the signed text,
        // so renaming or reordering them breaks verification of existing signatures; Signature and
        // ExtensionData are not part of the payload.
        var payload = new
        {
            schemaVersion = license.SchemaVersion,
            product = license.Product,
            alg = license.Alg,
            keyId = license.KeyId,
            customer = license.Customer,
            licenseId = license.LicenseId,
            licenseType = (int)license.LicenseType,
            validUntil = license.ValidUntil,
            issuedAtUtc = license.IssuedAtUtc,
            enabledModules = modulesForPayload
        };

        return JsonSerializer.Serialize(payload, SignatureJsonOptions);
    }

    private static void EnsureSignatureValid(LicenseFile license, IReadOnlyList<int>? originalEnabledModuleValues = null)
    {
        // An empty Alg or "none" is accepted only for Trial licenses, and in that case no key or
        // signature is checked.
        if (string.IsNullOrWhiteSpace(license.Alg) || license.Alg.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            if (license.LicenseType != LicenseType.Trial)
            {
                throw new InvalidDataException("Ugyldig lisensfil: usignert lisens er bare tillatt for Trial.");
            }

            return;
        }

        // Any named algorithm other than RS256 is rejected before any key lookup.
        if (!license.Alg.Equals(SignatureAlgorithm, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Ugyldig lisensfil: ukjent signaturalgoritme '{license.Alg}'.");
        }

        if (!PublicKeysByKeyId.TryGetValue(license.KeyId, out var publicKeyPem))
        {
            throw new InvalidDataException($"Ugyldig lisensfil: ukjent keyId '{license.KeyId}'.");
        }

        if (string.IsNullOrWhiteSpace(license.Signature))
        {
            throw new InvalidDataException("Ugyldig lisensfil: mangler signatur.");
        }

        byte[] signatureBytes;
        try
        {
            // A malformed base64 signature is reported as invalid license data rather than as a
            // FormatException.
            signatureBytes = Convert.FromBase64String(license.Signature);
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException("Ugyldig lisensfil: signatur er ikke gyldig base64.", ex);
        }

        // The values may be null when the file had no enabledModules array, in which case the
        // deserialized list is used.
        var payload = BuildSignaturePayload(license, originalEnabledModuleValues);
        var payloadBytes = Encoding.UTF8.GetBytes(payload);

        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        // Verifies an RSA PKCS#1 v1.5 signature with SHA-256 over the UTF-8 bytes of the payload.
        var verified = rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (!verified)
        {
            throw new InvalidDataException("Ugyldig lisensfil: signatur stemmer ikke.");
        }
    }

    private static string SanitizeLegacyLicenseJson(string json)
    {
        // Blank, unparsable, non-object JSON, or JSON without an enabledModules array is returned
        // unchanged so that the deserializer reports or handles it.
        if (string.IsNullOrWhiteSpace(json))
        {
            return json;
        }

        JsonNode rootNode;
        try
        {
            rootNode = JsonNode.Parse(json)!;
        }
        catch
        {
            return json;
        }

        if (rootNode is not JsonObject rootObject)
        {
            return json;
        }

        if (rootObject["enabledModules"] is not JsonArray enabledModulesNode)
        {
            return json;
        }

        // Keeps only entries that resolve to a defined module other than Unknown, in their
        // original order and with duplicates kept; for example, a valid number, a module name
        // string and an unrecognized string give two integers.
        var normalized = new JsonArray();
        foreach (var moduleNode in enabledModulesNode)
        {
            if (TryParseModuleId(moduleNode, out var mod) && mod != ModuleId.Unknown)
            {
                normalized.Add((int)mod);
            }
        }

        rootObject["enabledModules"] = normalized;
        return rootObject.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }

    private static List<int>? GetEnabledModuleValues(string json)
    {
        // Returns null when there is no array to read, so the payload falls back to the
        // deserialized modules.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        JsonNode rootNode;
        try
        {
            rootNode = JsonNode.Parse(json)!;
        }
        catch
        {
            return null;
        }

        if (rootNode is not JsonObject rootObject || rootObject["enabledModules"] is not JsonArray enabledModulesNode)
        {
            return null;
        }

        // Unlike sanitizing, this keeps any integer, including undefined values and Unknown, so
        // the payload matches the values in the file.
        var modules = new List<int>();
        foreach (var moduleNode in enabledModulesNode)
        {
            if (TryParseModuleValue(moduleNode, out var moduleValue))
            {
                modules.Add(moduleValue);
            }
        }

        return modules;
    }

    private static bool TryParseModuleId(JsonNode? moduleNode, out ModuleId moduleId)
    {
        moduleId = ModuleId.Unknown;
        if (moduleNode is null)
        {
            return false;
        }

        // A JSON integer is accepted only if it is a defined ModuleId value.
        if (moduleNode is JsonValue numberNode && numberNode.TryGetValue<int>(out var numberValue))
        {
            if (Enum.IsDefined(typeof(ModuleId), numberValue))
            {
                moduleId = (ModuleId)numberValue;
                return true;
            }

            return false;
        }

        // A string is tried first as a case-insensitive enum name, then as a numeric string; both
        // must give a defined value.
        if (moduleNode is JsonValue textNode && textNode.TryGetValue<string>(out var textValue))
        {
            if (string.IsNullOrWhiteSpace(textValue))
            {
                return false;
            }

            if (Enum.TryParse<ModuleId>(textValue, ignoreCase: true, out var parsed) && Enum.IsDefined(parsed))
            {
                moduleId = parsed;
                return true;
            }

            if (int.TryParse(textValue, out var textNumberValue) && Enum.IsDefined(typeof(ModuleId), textNumberValue))
            {
                moduleId = (ModuleId)textNumberValue;
                return true;
            }
        }

        return false;
    }

    private static bool TryParseModuleValue(JsonNode? moduleNode, out int moduleValue)
    {
        moduleValue = 0;
        if (moduleNode is null)
        {
            return false;
        }

        // Any JSON integer is accepted here without a range check.
        if (moduleNode is JsonValue numberNode && numberNode.TryGetValue<int>(out var numberValue))
        {
            moduleValue = numberValue;
            return true;
        }

        if (moduleNode is JsonValue textNode && textNode.TryGetValue<string>(out var textValue) && !string.IsNullOrWhiteSpace(textValue))
        {
            if (int.TryParse(textValue, out numberValue))
            {
                moduleValue = numberValue;
                return true;
            }

            // The text "playbooks" maps to the fixed value 11 before enum names are tried.
            if (textValue.Equals("playbooks", StringComparison.OrdinalIgnoreCase))
            {
                moduleValue = 11;
                return true;
            }

            if (Enum.TryParse<ModuleId>(textValue, ignoreCase: true, out var parsed) && Enum.IsDefined(parsed))
            {
                moduleValue = (int)parsed;
                return true;
            }
        }

        return false;
    }

    private static LicenseFile NormalizeTrialLicense(LicenseFile license, DateTimeOffset trialStartUtc)
    {
        var expectedExpiration = trialStartUtc.AddDays(TrialPeriodDays);
        // Trial expiry is only ever moved earlier; an expiry at or before the stamp plus the trial
        // period returns the same instance.
        if (license.ValidUntil <= expectedExpiration)
        {
            return license;
        }

        // Copies every field and replaces only ValidUntil.
        return new LicenseFile
        {
            SchemaVersion = license.SchemaVersion,
            Product = license.Product,
            Alg = license.Alg,
            KeyId = license.KeyId,
            Customer = license.Customer,
            LicenseId = license.LicenseId,
            LicenseType = license.LicenseType,
            ValidUntil = expectedExpiration,
            IssuedAtUtc = license.IssuedAtUtc,
            EnabledModules = license.EnabledModules,
            Signature = license.Signature,
            ExtensionData = license.ExtensionData
        };
    }

    private static InstallStamp LoadOrCreateInstallStamp(string folderPath, DateTimeOffset? now = null)
    {
        var (primaryPath, secondaryPath, hardenPrimaryDirectoryAcl) = GetStampPaths(folderPath);

        // Outside Windows no stamp is stored, so every call uses the current time and a loaded
        // trial is capped at the current time plus the trial period.
        if (!OperatingSystem.IsWindows())
        {
            return new InstallStamp(now ?? DateTimeOffset.UtcNow);
        }

        InstallStamp? primaryStamp = null;
        if (File.Exists(primaryPath))
        {
            // A primary copy that cannot be read or decrypted is treated as absent.
            try
            {
                primaryStamp = LoadInstallStamp(primaryPath);
            }
            catch
            {
                // Fallback sjekkes deretter.
            }
        }

        InstallStamp? secondaryStamp = null;
        if (File.Exists(secondaryPath))
        {
            try
            {
                secondaryStamp = LoadInstallStamp(secondaryPath);
            }
            catch
            {
                // Ignorer korrupte fallback-stempler.
            }
        }

        // Two readable copies must agree; outside the default folder both paths name the same
        // file, so they always do.
        if (primaryStamp is not null && secondaryStamp is not null && primaryStamp.CreatedAtUtc != secondaryStamp.CreatedAtUtc)
        {
            throw new InvalidDataException("Ugyldig installasjonsstempel: mismatch mellom primært og sekundært stempel.");
        }

        // Preference order is primary, then secondary, then the current time.
        var selected = primaryStamp ?? secondaryStamp ?? new InstallStamp(now ?? DateTimeOffset.UtcNow);
        TryEnsureStampPaths((primaryPath, secondaryPath, hardenPrimaryDirectoryAcl));
        // A missing or unreadable copy is rewritten from the selected stamp so both copies agree
        // on the next run.
        if (primaryStamp is null)
        {
            TrySaveInstallStamp(primaryPath, selected);
        }
        if (secondaryStamp is null)
        {
            TrySaveInstallStamp(secondaryPath, selected);
        }

        return selected;
    }

    private static (string PrimaryPath, string SecondaryPath, bool HardenPrimaryDirectoryAcl) GetStampPaths(string folderPath)
    {
        var defaultLicenseFolder = GetDefaultLicenseFolder();
        // This is an exact, case-insensitive string comparison, so a different spelling of the
        // same folder, such as one with a trailing separator, takes the same-folder branch.
        var isDefaultLicenseFolder = string.Equals(folderPath, defaultLicenseFolder, StringComparison.OrdinalIgnoreCase);

        if (!isDefaultLicenseFolder)
        {
            // For a non-default folder, a single stamp sits beside the license and no access
            // hardening is done.
            var sameFolderPath = Path.Combine(folderPath, DefaultInstallStampFileName);
            return (sameFolderPath, sameFolderPath, false);
        }

        // The primary copy goes under the machine-wide application data folder, and the secondary
        // under the per-user folder that also holds the default license.
        var primaryFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Resource1.Companyname,
            Resource1.Appname);
        var primaryPath = Path.Combine(primaryFolder, DefaultInstallStampFileName);

        var secondaryFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Resource1.Companyname,
            Resource1.Appname);
        var secondaryPath = Path.Combine(secondaryFolder, DefaultInstallStampFileName);

        return (primaryPath, secondaryPath, true);
    }

    private static string GetDefaultLicenseFolder()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Resource1.Companyname,
            Resource1.Appname);
    }

    private sealed record InstallStamp(DateTimeOffset CreatedAtUtc);

    /// <summary>
    /// Each directory is attempted separately, so a failure for the primary still lets the
    /// secondary be created.
    /// </summary>
    private static void TryEnsureStampPaths((string PrimaryPath, string SecondaryPath, bool HardenPrimaryDirectoryAcl) stampPaths)
    {
        try
        {
            var primaryDir = Path.GetDirectoryName(stampPaths.PrimaryPath);
            if (!string.IsNullOrWhiteSpace(primaryDir))
            {
                Directory.CreateDirectory(primaryDir);
                // Access rules are replaced only for the primary folder, and only in
                // default-folder mode.
                if (stampPaths.HardenPrimaryDirectoryAcl && OperatingSystem.IsWindows())
                {
                    TryHardenDirectoryAcl(primaryDir);
                }
            }
        }
        catch
        {
            // Best effort: bruk fallback.
        }

        try
        {
            var secondaryDir = Path.GetDirectoryName(stampPaths.SecondaryPath);
            if (!string.IsNullOrWhiteSpace(secondaryDir))
            {
                Directory.CreateDirectory(secondaryDir);
            }
        }
        catch
        {
            // Best effort.
        }
    }

    private static void TrySaveInstallStamp(string path, InstallStamp stamp)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            SaveInstallStamp(path, stamp);
            // The file is hidden only after a successful write.
            TryHideStamp(path);
        }
        catch
        {
            // Best effort.
        }
    }

    private static void TryHideStamp(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            var attrs = File.GetAttributes(path);
            // Adds the Hidden and System attributes while keeping any attributes already set.
            attrs |= FileAttributes.Hidden | FileAttributes.System;
            File.SetAttributes(path, attrs);
        }
        catch
        {
            // Best effort.
        }
    }

    [SupportedOSPlatform("windows")]
    private static void TryHardenDirectoryAcl(string directoryPath)
    {
        try
        {
            var security = new DirectorySecurity();
            // Turns off inherited rules so that only the explicit rules added below apply to the
            // folder.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            var adminsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            // The current user's SID can be null, in which case only Administrators and SYSTEM
            // receive access.
            var currentUserSid = WindowsIdentity.GetCurrent().User;

            const FileSystemRights rights = FileSystemRights.FullControl;
            // The rules also apply to subfolders and files created inside the folder.
            const InheritanceFlags inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            const PropagationFlags propagation = PropagationFlags.None;

            security.AddAccessRule(new FileSystemAccessRule(adminsSid, rights, inheritance, propagation, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(systemSid, rights, inheritance, propagation, AccessControlType.Allow));
            if (currentUserSid is not null)
            {
                security.AddAccessRule(new FileSystemAccessRule(currentUserSid, rights, inheritance, propagation, AccessControlType.Allow));
            }

            // Replaces the folder's access rules; failures, for example from missing rights, are
            // ignored.
            new DirectoryInfo(directoryPath).SetAccessControl(security);
        }
        catch
        {
            // Best effort.
        }
    }

    [SupportedOSPlatform("windows")]
    private static InstallStamp LoadInstallStamp(string path)
    {
        // The file holds base64 text of a DPAPI blob in CurrentUser scope, so a stamp written by
        // another Windows user fails to decrypt, and the caller treats it as missing.
        var encrypted = Convert.FromBase64String(File.ReadAllText(path));
        var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
        var json = Encoding.UTF8.GetString(decrypted);
        return JsonSerializer.Deserialize<InstallStamp>(json, InstallStampJsonOptions)
            ?? throw new InvalidDataException("Ugyldig installasjonsstempel.");
    }

    [SupportedOSPlatform("windows")]
    private static void SaveInstallStamp(string path, InstallStamp stamp)
    {
        var json = JsonSerializer.Serialize(stamp, InstallStampJsonOptions);
        var bytes = Encoding.UTF8.GetBytes(json);
        // Encrypted for the current Windows user before being stored as base64 text.
        var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, Convert.ToBase64String(encrypted));
    }

    /// <summary>
    /// Effektiv grense per modul.
    /// </summary>
    public sealed record ModuleLimit(int MaxItems, long? MaxBytes = null);
}
