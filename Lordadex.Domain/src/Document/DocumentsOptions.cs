namespace Lordadex.Domain.Document
{
    /// <summary>
    /// Central place for document storage options.
    /// Configure (optional) once at app startup, then read via DocumentsOptions.Current.
    /// </summary>
    public sealed class DocumentsOptions
    {
        /// <summary>
        /// Starts with defaults, so reading works even if Configure is never called.
        /// </summary>
        public static DocumentsOptions Current { get; private set; } = new();

        /// <summary>
        /// If true, attempts to overwrite file bytes with zeros before deleting.
        /// Note: on SSDs/journaling filesystems this is not guaranteed.
        /// Full disk encryption remains the robust solution.
        /// </summary>
        public bool SecureDelete { get; init; } = false;

        public static void Configure(DocumentsOptions options)
        {
            // Passing null resets to defaults, so Current is never null and SecureDelete falls
            // back to false.
            Current = options ?? new DocumentsOptions();
        }
    }
}
