namespace MineTec.Services
{
    /// <summary>Describes the download or extraction stage of an archive transfer.</summary>
    public enum ArchiveTransferStage
    {
        /// <summary>
        /// Stage names for reporting archive transfer progress.
        /// </summary>
        Downloading,
        Extracting
    }
}
