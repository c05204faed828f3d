/*
 * Defines the contract between the licensing startup logic and the call-home server: a client
 * interface for verifying a license, fetching lease-token validation metadata and fetching runtime
 * messages, plus the enums that describe modes, outcomes, license types and modules. The two JSON
 * converters make parsing of server payloads tolerant. ModuleIdJsonConverter accepts module ids as
 * names or numbers, maps unrecognised values to Unknown, and writes camel-case names.
 * StringOrNumberJsonConverter lets a string property accept a JSON number.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lordadex.Licensing;

public interface ILicenseCallHomeClient
{
   Task<LicenseCallHomeVerifyResult> VerifyAsync(LicenseCallHomeVerifyRequest request, CancellationToken cancellationToken);

   Task<LeaseTokenValidationMetadata> GetLeaseTokenValidationMetadataAsync(CancellationToken cancellationToken);

   Task<IReadOnlyList<LicenseRuntimeMessage>> GetMessagesAsync(LicenseRuntimeMessagesRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// In the startup service, only Enforced turns an offline or untrusted outcome into a denial; any
/// other mode falls back to the local license.
/// </summary>
public enum LicenseCallHomeMode
{
   Disabled,
   ObserveOnly,
   Enforced
}

public enum LicenseCallHomeConfigIssue
{
   BaseUrlInvalid,
   VerifyTimeoutInvalid,
   MetadataRefreshInvalid,
   LeaseCacheFileNameMissing,
   InstallationIdFileNameMissing
}

public enum LicenseStartupStatus
{
   Skipped,
   ApprovedOnline,
   ApprovedOfflineLeaseCache,
   ObserveOnlyOfflineNoCache,
   RejectedOnline,
   DeniedOfflineNoCache,
   UntrustedOnlineResponse
}

public enum LicenseRuntimeMessageFetchStatus
{
   Skipped,
   Success,
   Failed
}

/// <summary>
/// Values start at 1, so a default (zero) value is not a defined license type; the startup service
/// calls home only for Commercial.
/// </summary>
public enum LicenseType
{
   Trial = 1,
   Internal = 2,
   Commercial = 3
}

/// <summary>
/// Because the converter is attached to the enum itself, every ModuleId the serializer handles goes
/// through it unless options override it.
/// </summary>
[JsonConverter(typeof(ModuleIdJsonConverter))]
public enum ModuleId
{
   Unknown = 0,
   InterviewLogs = 1,
   CasesAndTasks = 2,
   SalaryAndOfferNegotiation = 3,
   CompetenceProfile = 4,
   Networking = 5,
   Dashboard = 6,
   JobPostings = 7,
   Applications = 8,
   Documents = 9,
   Timeline = 10
}

internal sealed class ModuleIdJsonConverter : JsonConverter<ModuleId>
{
   public override ModuleId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
   {
      if (reader.TokenType == JsonTokenType.String)
      {
         var raw = reader.GetString();
         if (string.IsNullOrWhiteSpace(raw))
         {
            return ModuleId.Unknown;
         }

         // A name is matched case-insensitively, so "jobPostings" becomes JobPostings.
         // Enum.TryParse also accepts numeric text, and IsDefined rejects numbers with no member,
         // so "42" ends as Unknown.
         if (Enum.TryParse<ModuleId>(raw, ignoreCase: true, out var byName) && Enum.IsDefined(byName) && byName != ModuleId.Unknown)
         {
            return byName;
         }

         // Numeric text such as "7" becomes JobPostings here.
         if (int.TryParse(raw, out var numericFromString) && Enum.IsDefined(typeof(ModuleId), numericFromString))
         {
            return (ModuleId)numericFromString;
         }

         return ModuleId.Unknown;
      }

      // A number that does not fit an Int32, such as 3.5, fails TryGetInt32 and reaches the
      // exception below, as do tokens such as booleans.
      if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var numeric))
      {
         return Enum.IsDefined(typeof(ModuleId), numeric) ? (ModuleId)numeric : ModuleId.Unknown;
      }

      throw new JsonException("Unable to parse module identifier.");
   }

   /// <summary>
   /// The output round-trips through Read: JobPostings is written as "jobPostings", and Unknown as
   /// "unknown".
   /// </summary>
   public override void Write(Utf8JsonWriter writer, ModuleId value, JsonSerializerOptions options) =>
      writer.WriteStringValue(ToCamelCase(value.ToString()));

   private static string ToCamelCase(string value)
   {
      if (string.IsNullOrEmpty(value) || char.IsLower(value[0]))
      {
         return value;
      }

      return char.ToLowerInvariant(value[0]) + value.Substring(1);
   }
}

internal sealed class StringOrNumberJsonConverter : JsonConverter<string>
{
   public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
   {
      // A number is read as a decimal and rendered with the invariant culture, so 42 becomes "42"
      // regardless of machine locale. A string token that yields null becomes empty.
      return reader.TokenType switch
      {
         JsonTokenType.String => reader.GetString() ?? string.Empty,
         JsonTokenType.Number => reader.GetDecimal().ToString(System.Globalization.CultureInfo.InvariantCulture),
         _ => throw new JsonException("Expected a string or number.")
      };
   }

   public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) =>
      writer.WriteStringValue(value);
}
