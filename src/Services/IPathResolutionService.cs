namespace MineTec.Services
{
    /// <summary>
    /// Provides path resolution services for handling symbolic links, junctions, and normalized paths.
    /// </summary>
    public interface IPathResolutionService
    {
        /// <summary>
        /// Resolves a path by following symbolic links and junctions to determine the actual target.
        /// </summary>
        /// <param name="path">The path to resolve, which may contain symbolic links or relative references.</param>
        /// <returns>The resolved absolute path pointing to the actual file or directory.</returns>
        string ResolvePath(string path);

        /// <summary>
        /// Determines whether the specified path is a reparse point such as a symbolic link or junction.
        /// </summary>
        /// <param name="path">The path to examine for reparse point attributes.</param>
        /// <returns><c>true</c> if the path is a reparse point; otherwise, <c>false</c>.</returns>
        bool IsReparsePoint(string path);

        /// <summary>
        /// Checks whether the specified path exists, accounting for symbolic links and junction targets.
        /// </summary>
        /// <param name="path">The path to check for existence.</param>
        /// <param name="isDirectory"><c>true</c> to check for a directory; <c>false</c> to check for a file.</param>
        /// <returns><c>true</c> if the path exists and matches the specified type; otherwise, <c>false</c>.</returns>
        bool ExistsResolved(string path, bool isDirectory = true);

        /// <summary>
        /// Normalizes a path by resolving relative components and removing redundant separators.
        /// </summary>
        /// <param name="path">The path to normalize.</param>
        /// <returns>A normalized absolute path with consistent formatting.</returns>
        string NormalizePath(string path);

        /// <summary>
        /// Gets the target path that a symbolic link or junction points to.
        /// </summary>
        /// <param name="path">The path to the symbolic link or junction.</param>
        /// <returns>The target path that the link points to, or the original path if it is not a link.</returns>
        string GetLinkTarget(string path);

        /// <summary>
        /// Determines whether the specified path is writable by the application.
        /// </summary>
        /// <param name="path">The path to check for write permissions.</param>
        /// <returns><c>true</c> if the path is writable; otherwise, <c>false</c>.</returns>
        bool IsWritable(string path);

        /// <summary>
        /// Clears any cached path resolution data to force re-resolution of symbolic links.
        /// </summary>
        void ClearCache();
    }
}
