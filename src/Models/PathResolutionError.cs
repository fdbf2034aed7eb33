using MineTec.Services;

namespace MineTec.Models
{
    /// <summary>
    /// Specifies the error that occurred during path resolution.
    /// </summary>
    public enum PathResolutionError
    {
        /// <summary>
        /// The specified path was not found.
        /// </summary>
        PathNotFound,

        /// <summary>
        /// A symbolic link or junction points to a non-existent target.
        /// </summary>
        BrokenSymlink,

        /// <summary>
        /// A circular reference was detected in the symbolic link chain.
        /// </summary>
        CircularReference,

        /// <summary>
        /// Access to the path was denied due to insufficient permissions.
        /// </summary>
        AccessDenied,

        /// <summary>
        /// The maximum depth for following symbolic links was exceeded.
        /// </summary>
        MaxDepthExceeded,

        /// <summary>
        /// The path is invalid or contains illegal characters.
        /// </summary>
        InvalidPath
    }

}
