/*
 * A read-only row of networking-contact data with dates kept in UTC, plus two text properties that
 * turn the optional last and next contact dates into local-time strings in the shared date format
 * for display.
 */
using Lordadex.Shared;

namespace Lordadex.Domain.NetworkContact
{
    public sealed class NetworkingContactRow
    {
        public Guid Id { get; init; }

        public DateTime? LastContactUtc { get; init; }
        public DateTime? NextContactUtc { get; init; }
        public DateTime UpdatedAtUtc { get; init; }
        /// <summary>
        /// Converts with the machine's local time zone on each read, so the same row can show
        /// different text on hosts in different zones; a null date gives an empty string.
        /// </summary>
        public string LastContactLocal
        {
            get
            {
                if (LastContactUtc is not null)
                    return LastContactUtc.Value.ToLocalTime().ToString(Formats.FormatDate);
                else
                    return string.Empty;

            }
        }

        public string NextContactLocal
        {
            get
            {
                if (NextContactUtc is not null)
                    return NextContactUtc.Value.ToLocalTime().ToString(Formats.FormatDate);
                else
                    return string.Empty;

            }
        }
        public string ContactName { get; init; } = string.Empty;
        public string ReferredTo { get; init; } = string.Empty;
        public string ReferredBy { get; init; } = string.Empty;
        public string Company { get; init; } = string.Empty;
        public string Role { get; init; } = string.Empty;
        public string Channel { get; init; } = string.Empty;
    }
}
