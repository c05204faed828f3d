// The call-home tests below return before the Windows-only state store is touched.
#pragma warning disable CA1416
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lordadex.Licensing;

namespace Lordadex.Tests;

/// <summary>
/// Tests licence loading and signature checks, per-module limits, ModuleId JSON handling, call-home
/// option validation, lease token validation, and the cases where the call-home services skip their
/// work.
/// </summary>
public class LicensingTests
{
    /// <summary>
    /// Base64url as used in token segments: padding is removed, '+' becomes '-' and '/' becomes
    /// '_'.
    /// </summary>
    private static string B64Url(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Shared commercial licence with id L1. It is only built in memory and is never loaded from
    /// disk.
    /// </summary>
    private static readonly LicenseFile Commercial = new() { LicenseType = LicenseType.Commercial, LicenseId = "L1", Product = "Lordadex" };

    /// <summary>A call-home client that refuses every call.</summary>
    private sealed class RefusingClient : ILicenseCallHomeClient
    {
        /// <summary>
        /// Rejects every verify call. The other two calls throw a transient error, so any test that
        /// reached them would see a failure instead of a skip.
        /// </summary>
        public Task<LicenseCallHomeVerifyResult> VerifyAsync(LicenseCallHomeVerifyRequest request, CancellationToken cancellationToken) =>
            Task.FromResult(LicenseCallHomeVerifyResult.Rejected(new LicenseCallHomeVerifyResponse("refused", null, null, null, null, null)));
        public Task<LeaseTokenValidationMetadata> GetLeaseTokenValidationMetadataAsync(CancellationToken cancellationToken) =>
            throw new LicenseCallHomeTransientException("offline");
        public Task<IReadOnlyList<LicenseRuntimeMessage>> GetMessagesAsync(LicenseRuntimeMessagesRequest request, CancellationToken cancellationToken) =>
            throw new LicenseCallHomeTransientException("offline");
    }

    [Fact]
    public void First_LoadOrCreate_writes_a_14_day_trial_whose_limits_apply()
    {
        var folder = TestSupport.NewFolder();
        var start = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);

        // With no licence file in the folder, LoadOrCreate writes one and returns it.
        var license = LicenseManager.LoadOrCreate(folder, start);

        Assert.True(File.Exists(Path.Combine(folder, LicenseManager.DefaultLicenseFileName)));
        Assert.Equal(LicenseType.Trial, license.LicenseType);
        // The licence runs 14 days from the given start.
        Assert.Equal(start.AddDays(14), license.ValidUntil);
        Assert.Equal(license.LicenseId, LicenseManager.Load(Path.Combine(folder, LicenseManager.DefaultLicenseFileName)).LicenseId);
        var none = new Dictionary<ModuleId, LicenseLimitsConfig.LimitOverride>();
        // A trial licence caps CasesAndTasks at 5 items.
        Assert.Equal(new LicenseManager.ModuleLimit(5), LicenseManager.GetEffectiveLimit(ModuleId.CasesAndTasks, license, none));
        // A null licence gets the same trial table. Documents has two limits: 5 items and a second
        // value of 2,000,000.
        Assert.Equal(new LicenseManager.ModuleLimit(5, 2_000_000), LicenseManager.GetEffectiveLimit(ModuleId.Documents, null, none));
        // InterviewLogs has no trial cap, and a commercial licence lifts the CasesAndTasks cap.
        Assert.Equal(int.MaxValue, LicenseManager.GetEffectiveLimit(ModuleId.InterviewLogs, license, none).MaxItems);
        Assert.Equal(int.MaxValue, LicenseManager.GetEffectiveLimit(ModuleId.CasesAndTasks, Commercial, none).MaxItems);
        // The expiry boundary is inclusive: the licence is still valid one tick before ValidUntil
        // and expired exactly at it.
        Assert.False(LicenseManager.IsExpired(license, license.ValidUntil.AddTicks(-1)));
        Assert.True(LicenseManager.IsExpired(license, license.ValidUntil));
        Assert.True(LicenseManager.IsExpired(license, license.ValidUntil.AddDays(1)));
    }

    [Fact]
    public void Saved_limit_overrides_win_over_the_trial_table()
    {
        var path = Path.Combine(TestSupport.NewFolder(), "limits.json");
        // One override sets only the item count (7); the other sets only the second value (100).
        LicenseLimitsConfig.SaveOverrides(new() { [ModuleId.CasesAndTasks] = new(7, null), [ModuleId.Documents] = new(null, 100) }, path);

        var overrides = LicenseLimitsConfig.LoadOverrides(path);
        var trial = LicenseManager.CreateTrialLicense();

        Assert.Equal(new LicenseManager.ModuleLimit(7), LicenseManager.GetEffectiveLimit(ModuleId.CasesAndTasks, trial, overrides));
        // A null item count in an override gives int.MaxValue, not the trial table's 5.
        Assert.Equal(new LicenseManager.ModuleLimit(int.MaxValue, 100), LicenseManager.GetEffectiveLimit(ModuleId.Documents, trial, overrides));
        // A corrupt overrides file loads as empty instead of throwing.
        File.WriteAllText(path, "{ not json");
        Assert.Empty(LicenseLimitsConfig.LoadOverrides(path));
    }

    /// <summary>
    /// Each row pairs a keyId and signature with a fragment expected in the error message.
    /// </summary>
    [Theory]
    [InlineData("prod-2025-02", "", "mangler signatur")]
    [InlineData("prod-2025-02", "***", "ikke gyldig base64")]
    [InlineData("other-key", "AAAA", "ukjent keyId")]
    [InlineData("prod-2025-02", "AAAA", "stemmer ikke")]
    public void Load_refuses_a_commercial_licence_without_a_valid_signature(string keyId, string signature, string reason)
    {
        var path = Path.Combine(TestSupport.NewFolder(), "c.lordadex-license");
        // The $$ raw string keeps single braces as literal JSON, while {{keyId}} and {{signature}}
        // are interpolated.
        File.WriteAllText(path, $$"""
            {"schemaVersion":1,"product":"Lordadex","alg":"RS256","keyId":"{{keyId}}","customer":"C","licenseId":"L1",
             "licenseType":"commercial","validUntil":"2030-01-01T00:00:00+00:00","issuedAtUtc":"2026-01-01T00:00:00Z",
             "enabledModules":[1,2],"signature":"{{signature}}"}
            """);

        var ex = Assert.Throws<InvalidDataException>(() => LicenseManager.Load(path));
        Assert.Contains(reason, ex.Message);
    }

    [Fact]
    public void An_unsigned_licence_is_accepted_only_as_a_trial()
    {
        var path = Path.Combine(TestSupport.NewFolder(), "u.lordadex-license");
        // An unsigned file of type internal is refused.
        File.WriteAllText(path, """{"alg":"none","licenseType":"internal","enabledModules":["networking","playbooks",0]}""");
        Assert.Throws<InvalidDataException>(() => LicenseManager.Load(path));
    }

    [Fact]
    public void Manifest_lists_every_module_but_Unknown()
    {
        using var doc = JsonDocument.Parse(LicenseModuleManifest.CreateJson());
        var ids = doc.RootElement.GetProperty("modules").EnumerateArray().Select(m => m.GetProperty("id").GetString()).ToList();

        // Ids come out in enum declaration order, with Unknown left out.
        Assert.Equal(Enum.GetNames<ModuleId>().Where(n => n != "Unknown"), ids);
        Assert.Equal("lordadex", doc.RootElement.GetProperty("application").GetProperty("id").GetString());
    }

    [Fact]
    public void ParseModules_keeps_known_numbers_and_refuses_what_is_not_a_number_array()
    {
        // From [1, 0, 99, 10], only 1 and 10 are kept; 0 and 99 are dropped.
        Assert.Equal([ModuleId.InterviewLogs, ModuleId.Timeline], LicenseCallHomeModuleMapper.ParseModules("[1, 0, 99, 10]"));
        // A blank string, an object and an array of strings each throw.
        Assert.Throws<InvalidOperationException>(() => LicenseCallHomeModuleMapper.ParseModules(" "));
        Assert.Throws<InvalidOperationException>(() => LicenseCallHomeModuleMapper.ParseModules("{}"));
        Assert.Throws<InvalidOperationException>(() => LicenseCallHomeModuleMapper.ParseModules("[\"networking\"]"));
    }

    [Fact]
    public void ModuleId_json_reads_names_numbers_and_quoted_numbers_and_writes_camel_case()
    {
        ModuleId Read(string json) => JsonSerializer.Deserialize<ModuleId>(json);
        // Names are matched without regard to case, and a quoted "5" also reads as Networking.
        Assert.Equal(ModuleId.Networking, Read("\"NETWORKING\""));
        Assert.Equal(ModuleId.Networking, Read("\"5\""));
        // Unknown names, an empty string and the undefined number 42 read as Unknown; JSON null
        // throws.
        Assert.Equal(ModuleId.Unknown, Read("\"nonsense\""));
        Assert.Equal(ModuleId.Unknown, Read("\"\""));
        Assert.Equal(ModuleId.Timeline, Read("10"));
        Assert.Equal(ModuleId.Unknown, Read("42"));
        Assert.Throws<JsonException>(() => Read("null"));
        // Values are written as camelCase strings.
        Assert.Equal("\"salaryAndOfferNegotiation\"", JsonSerializer.Serialize(ModuleId.SalaryAndOfferNegotiation));
    }

    [Fact]
    public void CallHome_options_validate_only_when_active()
    {
        // Options whose Mode is Disabled are valid no matter what other fields hold, and report no
        // issues.
        Assert.True(new LicenseCallHomeOptions { Enabled = true, Mode = LicenseCallHomeMode.Disabled, BaseUrl = "x" }.TryValidate(out var none));
        Assert.Empty(none);

        // Every field is broken at once: an http URL, a 0 timeout, 721 refresh hours and blank
        // file names. Together they produce every issue value, in declaration order.
        var bad = new LicenseCallHomeOptions { Enabled = true, Mode = LicenseCallHomeMode.Enforced, BaseUrl = "http://licensing.invalid", VerifyTimeoutSeconds = 0, MetadataRefreshHours = 721, LeaseCacheFileName = " ", InstallationIdFileName = "" };
        Assert.False(bad.TryValidate(out var issues));
        Assert.Equal(Enum.GetValues<LicenseCallHomeConfigIssue>(), issues);
        // With returns a copy that has those fields replaced, and that copy validates.
        Assert.True(bad.With(baseUrl: "https://licensing.invalid", verifyTimeoutSeconds: 5, metadataRefreshHours: 24, leaseCacheFileName: "a", installationIdFileName: "b").TryValidate(out _));
    }

    [Fact]
    public void Lease_token_validator_refuses_in_order()
    {
        // A fresh 2048-bit key. Only its public PEM goes into the trusted metadata.
        using var rsa = RSA.Create(2048);
        var trusted = new LeaseTokenValidationMetadata("SC-BriraVel", "runtime-clients", "RS256", [new LeaseTokenValidationKey("k1", "RS256", rsa.ExportSubjectPublicKeyInfoPem())]);
        var cache = new LicenseLeaseCacheState();
        var now = DateTimeOffset.UtcNow;
        // Asserts that validation fails, then returns the reason code.
        string Refusal(string token, LeaseTokenValidationMetadata metadata)
        {
            Assert.False(LicenseCallHomeLeaseTokenValidator.TryValidate(token, metadata, cache, Commercial, now, out var reason));
            return reason!;
        }
        // A well-formed three-part token: its header names kid, its payload is empty and its third
        // segment is not a real signature.
        string Token(string kid) => $"{B64Url($$"""{"alg":"RS256","typ":"SCLT","kid":"{{kid}}"}""")}.{B64Url("{}")}.{B64Url("not a signature")}";

        // Each case passes the earlier checks and fails a later one. Blank token, wrong issuer,
        // two segments, undecodable segments, unknown kid and a bad signature are refused in that
        // order.
        Assert.Equal("missing_token_or_metadata", Refusal(" ", trusted));
        Assert.Equal("untrusted_metadata", Refusal(Token("k1"), trusted with { Issuer = "someone" }));
        Assert.Equal("invalid_token_format", Refusal("a.b", trusted));
        Assert.Equal("malformed_token_or_metadata", Refusal("!.!.!", trusted));
        Assert.Equal("missing_key", Refusal(Token("k2"), trusted));
        Assert.Equal("invalid_signature", Refusal(Token("k1"), trusted));
    }

    [Fact]
    public async Task Startup_call_home_skips_a_trial_licence_and_inactive_options()
    {
        var active = new LicenseCallHomeOptions { Enabled = true, Mode = LicenseCallHomeMode.Enforced, BaseUrl = "https://licensing.invalid" };
        LicenseStartupCallHomeService Service(LicenseCallHomeOptions options) =>
            new(options, new RefusingClient(), new LicenseCallHomeStateStore(options), new LicenseCallHomeLeaseTokenValidator());
        var trial = LicenseManager.CreateTrialLicense();

        // A trial licence is skipped even with enforced options, so the refusing client is never
        // called.
        var trialResult = await Service(active).ResolveAsync(trial, TestSupport.NewFolder(), CancellationToken.None);
        // Disabled mode skips a commercial licence too, and the local licence is used as it is.
        var inactiveResult = await Service(active.With(mode: LicenseCallHomeMode.Disabled)).ResolveAsync(Commercial, TestSupport.NewFolder(), CancellationToken.None);

        Assert.Equal(LicenseStartupResolution.UseLocal(trial, LicenseStartupStatus.Skipped), trialResult);
        Assert.Equal(LicenseStartupResolution.UseLocal(Commercial, LicenseStartupStatus.Skipped), inactiveResult);
    }

    [Fact]
    public async Task Runtime_messages_skip_what_is_not_an_active_commercial_licence()
    {
        // ObserveOnly with Enabled counts as active here. The default options built below do not.
        var active = new LicenseCallHomeOptions { Enabled = true, Mode = LicenseCallHomeMode.ObserveOnly };
        LicenseRuntimeMessageService Service(LicenseCallHomeOptions options) =>
            new(options, new RefusingClient(), new LicenseCallHomeStateStore(options));

        var trial = await Service(active).GetPendingMessagesAsync(LicenseManager.CreateTrialLicense(), TestSupport.NewFolder(), CancellationToken.None);
        var inactive = await Service(new LicenseCallHomeOptions()).GetPendingMessagesAsync(Commercial, TestSupport.NewFolder(), CancellationToken.None);
        // A commercial licence with no LicenseId is skipped as well.
        var noId = await Service(active).GetPendingMessagesAsync(new LicenseFile { LicenseType = LicenseType.Commercial }, TestSupport.NewFolder(), CancellationToken.None);

        Assert.All([trial, inactive, noId], r => Assert.Equal(LicenseRuntimeMessageFetchStatus.Skipped, r.Status));
    }
}
