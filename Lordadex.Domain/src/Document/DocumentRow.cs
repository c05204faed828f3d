using System;
using Lordadex.Shared;

namespace Lordadex.Domain.Document
{
    /// <summary>
    /// Rad som visas i klienttabellen (DataGridView).
    /// Används av WinForms-bindningarna för klient/kund.
    /// </summary>
    public sealed class DocumentRow
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string DocType { get; set; } = string.Empty;
        public string OriginalFileName { get; set; } = string.Empty;
        public string StorageRelPath { get; set; } = string.Empty;
        public DateTime UpdatedAtUtc { get; set; }
        public string ExternalStatus { get; set; } = string.Empty;

        // UX: gör att vi kan sortera på den visade tiden också
        public string UpdatedAtLocal
        {
            // Converts with the current machine's time zone on every read, and the fixed
            // "yyyy-MM-dd HH:mm" form sorts correctly as text. Example: 2024-03-01 23:30 UTC shown
            // in UTC+1 gives "2024-03-02 00:30".
            get
                => UpdatedAtUtc
                       .ToLocalTime()
                       .ToString(Formats.FormatDateTime); // utan sekunder
        }

        // Backwards-compatible alias
        public string TeamtailorStatus
        {
            // Reads and writes the same backing value as ExternalStatus, so setting either name
            // changes both.
            get => ExternalStatus;
            set => ExternalStatus = value;
        }


    }
}
