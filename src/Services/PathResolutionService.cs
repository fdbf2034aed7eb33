using System;
using System.Collections.Generic;
using System.IO;

namespace MineTec.Services
{
    /// <summary>
    /// Service for resolving paths, including handling symbolic links, junctions, and reparse points.
    /// Implements caching to avoid repeated expensive symlink resolution.
    /// </summary>
    public class PathResolutionService : IPathResolutionService
    {
        /// <summary>
        /// Keys and values are normalized full paths compared case-insensitively, matching Windows
        /// path semantics.
        /// </summary>
        private readonly Dictionary<string, string> _cache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the paths currently being resolved on each thread, since ResolvePathInternal can
        /// recurse into ResolvePath for parent directories.
        /// </summary>
        private readonly ThreadLocal<HashSet<string>> _resolutionStack = new(() => new(StringComparer.OrdinalIgnoreCase));
        /// <summary>
        /// Caps the number of paths in flight on one thread; the 33rd nested entry is refused.
        /// </summary>
        private const int MaxResolutionDepth = 32;

        /// <summary>
        /// Resolves a path by following all symbolic links and junctions to find the actual target.
        /// Uses caching to avoid repeated expensive resolution operations.
        /// </summary>
        /// <param name="path">The path to resolve.</param>
        /// <returns>The resolved path, or null if resolution fails.</returns>
        public string? ResolvePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            // Normalize the path first
            var normalized = NormalizePath(path);
            if (normalized == null)
                return null;

            // Check cache first
            lock (_cache)
            {
                if (_cache.TryGetValue(normalized, out var cachedResult))
                    return cachedResult;
            }

            // Check for circular references
            lock (_resolutionStack)
            {
                // A path already in flight means a parent lookup has come back to itself, so the
                // call returns null instead of recursing forever.
                if (!_resolutionStack.Value.Add(normalized))
                {
                    // Circular reference detected
                    LogCircularReference(normalized);
                    return null;
                }
                
                // Enforce max depth to prevent stack overflow
                if (_resolutionStack.Value.Count > MaxResolutionDepth)
                {
                    LogMaxDepthExceeded(normalized);
                    // The path was added just above, so it must be removed here or it would block
                    // every later call as a false cycle.
                    _resolutionStack.Value.Remove(normalized);
                    return null;
                }
            }

            try
            {
                // The raw path is resolved while the normalized form is used as the key; failures
                // are not cached, so they are retried on every call.
                var result = ResolvePathInternal(path);
                
                // Cache the result if successful
                if (result != null)
                {
                    // Normalize the result before caching
                    result = NormalizePath(result);
                    
                    lock (_cache)
                    {
                        _cache[normalized] = result;
                    }
                }
                
                return result;
            }
            catch (Exception ex)
            {
                LogResolutionError(path, ex);
                return null;
            }
            finally
            {
                lock (_resolutionStack)
                {
                    // Always leaves the stack, including on exceptions, so a failed resolution
                    // cannot poison later calls.
                    _resolutionStack.Value.Remove(normalized);
                }
            }
        }

        /// <summary>
        /// Internal implementation of path resolution without caching or cycle detection.
        /// </summary>
        private string? ResolvePathInternal(string path)
        {
            // Check if it's a directory or file entry
            if (Directory.Exists(path))
                return ResolveEntryTarget(new DirectoryInfo(path));

            if (File.Exists(path))
                return ResolveEntryTarget(new FileInfo(path));

            // Try to resolve parent directory in case it's a symlink-bearing path
            var parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(parent))
            {
                // A missing leaf under a linked parent still maps into the real target directory,
                // for example a file about to be created.
                var resolvedParent = ResolvePath(parent);
                if (resolvedParent != null)
                {
                    var fileName = Path.GetFileName(path);
                    if (!string.IsNullOrEmpty(fileName))
                        return Path.Combine(resolvedParent, fileName);
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves the target of a file system entry (file or directory) that might be a link.
        /// </summary>
        private string? ResolveEntryTarget(FileSystemInfo entry)
        {
            try
            {
                // Follows the whole chain; null means the entry itself is not a link.
                var finalEntry = entry.ResolveLinkTarget(returnFinalTarget: true);
                
                if (finalEntry == null)
                    return entry.FullName; // Not a link, return as-is
                
                // The link exists but its final target does not.
                if (!finalEntry.Exists)
                {
                    LogBrokenLink(entry.FullName);
                    return null; // Broken link
                }
                
                return finalEntry.FullName;
            }
            catch (IOException)
            {
                LogBrokenLink(entry.FullName);
                return null; // Broken link
            }
        }

        /// <summary>
        /// Checks if a path is a reparse point (symlink, junction, or other reserved file).
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns>True if the path is a reparse point, false otherwise.</returns>
        public bool IsReparsePoint(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            try
            {
                var attributes = File.GetAttributes(path);
                return (attributes & FileAttributes.ReparsePoint) != 0;
            }
            catch
            {
                // A missing or inaccessible path counts as not a reparse point.
                return false;
            }
        }

        /// <summary>
        /// Checks if a resolved path exists and is accessible.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <param name="isDirectory">True if the path should be a directory, false if it should be a file.</param>
        /// <returns>True if the resolved path exists and is accessible, false otherwise.</returns>
        public bool ExistsResolved(string path, bool isDirectory = true)
        {
            var resolved = ResolvePath(path);
            if (resolved == null)
                return false;

            if (!isDirectory)
                return File.Exists(resolved);

            return Directory.Exists(resolved);
        }

        /// <summary>
        /// Normalizes a file system path by converting all separators to the platform's own
        /// (backslashes on Windows) and removing trailing separators.
        /// </summary>
        /// <param name="path">The path to normalize.</param>
        /// <returns>The normalized path with consistent separators.</returns>
        public string? NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            try
            {
                // Normalize to full path
                var normalized = Path.GetFullPath(path);
                
                // Convert all separators to the platform's (backslashes on Windows)
                normalized = normalized.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                
                // Remove trailing separator (unless it's the root)
                if (normalized.Length > 3 && normalized.EndsWith(Path.DirectorySeparatorChar))
                    normalized = normalized.TrimEnd(Path.DirectorySeparatorChar);
                
                return normalized;
            }
            catch (Exception ex)
            {
                LogResolutionError(path, ex);
                return null;
            }
        }

        /// <summary>
        /// Gets the immediate target of a symbolic link without following further links.
        /// </summary>
        /// <param name="path">The path to the symbolic link.</param>
        /// <returns>The target path, or null if the path is not a symbolic link.</returns>
        public string? GetLinkTarget(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            try
            {
                if (Directory.Exists(path))
                {
                    var info = new DirectoryInfo(path);
                    // Gives the immediate target text exactly as stored, which may be relative and
                    // unresolved.
                    return info.LinkTarget; // May be null if not a link
                }
                
                if (File.Exists(path))
                {
                    var info = new FileInfo(path);
                    return info.LinkTarget; // May be null if not a link
                }
            }
            catch
            {
                // Fall through to return null
            }

            return null;
        }

        /// <summary>
        /// Checks if a resolved path is writable.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns>True if the path is writable, false otherwise.</returns>
        public bool IsWritable(string path)
        {
            var resolved = ResolvePath(path);
            if (resolved == null)
                return false;

            try
            {
                // For directories, check if we can create a file in it
                var testPath = Directory.Exists(resolved) ? resolved : Path.GetDirectoryName(resolved);
                if (string.IsNullOrEmpty(testPath))
                    return false;

                if (!Directory.Exists(testPath))
                    return false;

                // A random name avoids clobbering existing files and clashes between concurrent
                // probes.
                var testFile = Path.Combine(testPath, $".write_test_{Guid.NewGuid():N}");
                File.WriteAllText(testFile, "");
                File.Delete(testFile);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the internal resolution cache.
        /// </summary>
        public void ClearCache()
        {
            lock (_cache)
            {
                _cache.Clear();
            }
        }

        private void LogCircularReference(string path)
        {
        }

        private void LogBrokenLink(string path)
        {
        }

        private void LogMaxDepthExceeded(string path)
        {
        }

        private void LogResolutionError(string path, Exception ex)
        {
        }
    }
}
