using MineTec.Models;

namespace MineTec.Services
{
    /// <summary>
    /// Provides user-friendly error message generation for path resolution issues.
    /// Each message includes the affected path and a descriptive reason for failure.
    /// </summary>
    public static class PathErrorMessages
    {
        /// <summary>
        /// Generates a user-friendly error message for a path resolution error.
        /// </summary>
        /// <param name="error">The type of path resolution error.</param>
        /// <param name="path">The path that failed to resolve.</param>
        /// <returns>A descriptive error message suitable for display to users.</returns>
        public static string GetMessage(PathResolutionError error, string? path = null)
        {
            // Every message still names a path, so a null path shows a placeholder instead of an
            // empty slot.
            var pathInfo = path ?? "Unknown path";
            
            // Unlisted enum values, including future ones, fall to the generic message rather than
            // throwing.
            return error switch
            {
                PathResolutionError.PathNotFound =>
                    $"The path could not be found: {pathInfo}",
                
                PathResolutionError.BrokenSymlink =>
                    $"The path appears to be a broken symbolic link or junction. " +
                    $"The target it points to no longer exists. Path: {pathInfo}",
                
                PathResolutionError.CircularReference =>
                    $"A circular symbolic link was detected. The path references itself " +
                    $"through a chain of symlinks. Path: {pathInfo}",
                
                PathResolutionError.AccessDenied =>
                    $"Access was denied to the path. This may happen with symlinks pointing " +
                    $"to protected locations or paths on different drives. Path: {pathInfo}",
                
                PathResolutionError.MaxDepthExceeded =>
                    $"The symbolic link chain is too deep. There may be too many nested " +
                    $"symlinks. Path: {pathInfo}",
                
                PathResolutionError.InvalidPath =>
                    $"The path is invalid or contains illegal characters. Path: {pathInfo}",
                
                _ =>
                    $"An unknown error occurred while resolving the path: {pathInfo}"
            };
        }

        /// <summary>
        /// Generates an error message for a path that appears to be on a different drive (cross-drive).
        /// </summary>
        /// <param name="sourcePath">The source path.</param>
        /// <param name="targetPath">The target path.</param>
        /// <returns>A descriptive error message for cross-drive symlink issues.</returns>
        public static string GetCrossDriveSymlinkMessage(string sourcePath, string targetPath)
        {
            // Returned text has blank-line breaks meant for a dialog body, not a single-line
            // status bar.
            return $"The game directory is a symbolic link pointing to a different drive. " +
                   $"Some operations may fail due to cross-drive restrictions.\n\n" +
                   $"Source: {sourcePath}\n" +
                   $"Target: {targetPath}\n\n" +
                   $"Consider moving the game to the same drive as the symlink, " +
                   $"or installing directly to the target location.";
        }

        /// <summary>
        /// Generates an error message for write permission issues.
        /// </summary>
        /// <param name="path">The path that cannot be written to.</param>
        /// <returns>A descriptive error message for write permission issues.</returns>
        public static string GetWritePermissionMessage(string path)
        {
            // The listed causes are guesses shown to the player; the path is printed after them so
            // it stays visible at the end.
            return $"Cannot write to the game directory. This may be because:\n\n" +
                   $"• The directory is read-only\n" +
                   $"• The path is a symlink to a protected location\n" +
                   $"• You don't have permission to write to the target drive\n" +
                   $"• The game is installed in a system-protected folder\n\n" +
                   $"Path: {path}\n\n" +
                   $"Try running the application as administrator, or move the game " +
                   $"to a writable location.";
        }

        /// <summary>
        /// Generates an error message for when game detection fails due to symlink issues.
        /// </summary>
        /// <param name="gameName">The name of the game that couldn't be detected.</param>
        /// <param name="path">The path that failed detection.</param>
        /// <returns>A descriptive error message for detection failures.</returns>
        public static string GetBrokenSymlinkDetectionMessage(string gameName, string path)
        {
            return $"The game '{gameName}' could not be detected because its directory is a " +
                   $"broken symbolic link.\n\n" +
                   $"Path: {path}\n\n" +
                   $"The target directory no longer exists. You may need to:\n" +
                   $"• Restore the target directory\n" +
                   $"• Remove the broken symlink\n" +
                   $"• Reinstall the game";
        }

        /// <summary>
        /// Generates a summary message for multiple path issues during detection.
        /// </summary>
        /// <param name="issueCount">The number of path issues encountered.</param>
        /// <returns>A summary message for multiple issues.</returns>
        public static string GetMultipleIssuesSummary(int issueCount)
        {
            // Zero yields an empty string so callers can show nothing without a separate check.
            if (issueCount == 0)
                return string.Empty;
            
            // One issue gets its own wording to avoid "1 games".
            if (issueCount == 1)
                return "1 game could not be detected due to a path issue.";
            
            return $"{issueCount} games could not be detected due to path issues " +
                   $"(broken symlinks, missing directories, etc.).";
        }
    }
}
