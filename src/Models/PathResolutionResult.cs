/*
 * Carries the outcome of one path resolution: Ok gives success with the resolved and original
 * paths, and Fail keeps the original path with an error kind and message.
 */
namespace MineTec.Models
{
    /// <summary>
    /// Result of path resolution including the resolved path and any metadata
    /// </summary>
    public class PathResolutionResult
    {
        public bool Success { get; init; }
        public string? ResolvedPath { get; init; }
        public string? OriginalPath { get; init; }
        /// <summary>
        /// Null on success, because Ok never sets it.
        /// </summary>
        public PathResolutionError? Error { get; init; }
        public string? ErrorMessage { get; init; }
        
        public static PathResolutionResult Ok(string resolved, string original)
            => new() { Success = true, ResolvedPath = resolved, OriginalPath = original };
            
        public static PathResolutionResult Fail(string original, PathResolutionError error, string message)
            => new() { Success = false, OriginalPath = original, Error = error, ErrorMessage = message };
    }
}
