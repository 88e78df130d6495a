namespace GalvaLor
{
    /// <summary>
    /// A file to attach. COM callers may pass their own objects with the same two names.
    /// </summary>
    public class Attachment
    {
        /// <summary>
        /// Path of the file to attach. Entries with a blank FileName are skipped.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// The name the recipient sees.
        /// </summary>
        public string DisplayName { get; set; }
    }
}
