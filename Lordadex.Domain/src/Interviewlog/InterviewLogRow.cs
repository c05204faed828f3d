/*
 * Holds one interview record with UTC timestamps, local-time display strings derived from them,
 * and a link to an application; CreateNew seeds a fresh row and Clone makes a shallow copy.
 */
using Lordadex.Data.Entities;
using System.ComponentModel;
using Lordadex.Shared;

namespace Lordadex.Domain.Interviewlog
{
    public sealed class InterviewLogRow
    {
        [Browsable(false)] public Guid Id { get; set; }

        public DateTime? DateUtc { get; set; }

        /// <summary>
        /// Recomputed from DateUtc on every read; a null date gives an empty string, and
        /// Browsable(false) keeps it out of property browsers.
        /// </summary>
        [Browsable(false)]
        public string DateLocal =>
            DateUtc?.ToLocalTime().ToString(Formats.FormatDateTime) ?? string.Empty;

        public string? Company { get; set; }
        public string? RoleTitle { get; set; }
        public string? InterviewType { get; set; }
        public string? Participants { get; set; }
        public string? Notes { get; set; }
        public string? NextStep { get; set; }

        public int? RoundNumber { get; set; }
        public string? Outcome { get; set; }
        public string? Recommendation { get; set; }

        // Follow-up scheduling & tracking
        public DateTime? NextStepDueAtUtc { get; set; }

        [Browsable(false)]
        public string NextStepDueLocal =>
            NextStepDueAtUtc?.ToLocalTime().ToString(Formats.FormatDateTime) ?? string.Empty;

        [Browsable(false)] public DateTime UpdatedAtUtc { get; set; }

        // Link to application
        [Browsable(false)] public Guid ApplicationId { get; init; }
        [Browsable(false)] public Lordadex.Data.Entities.Application? application { get; set; }

        // Display text for linked application (if loaded)
        [Browsable(false)] public string? ApplicationDisplay { get; set; }

        /// <summary>
        /// Each DateTime.UtcNow is read separately, so the two timestamps can differ slightly.
        /// </summary>
        public static InterviewLogRow CreateNew(Guid? applicationId = null) => new()
        {
            Id = Guid.NewGuid(),
            ApplicationId = applicationId ?? Guid.Empty,
            DateUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow
        };

        /// <summary>
        /// MemberwiseClone is shallow: the copy shares the same application object instead of
        /// getting its own.
        /// </summary>
        public InterviewLogRow Clone() => (InterviewLogRow)MemberwiseClone();
    }
}
