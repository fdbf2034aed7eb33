/*
 * Records path resolution failures and turns them into text for the user. PathIssue holds one
 * failure, with its error kind and an optional game name. PathResolutionLog collects issues under
 * a single lock, so adds, clears and reads from several threads are serialized. Its reports either
 * group the issues by error type or write one message that prefers issues naming a game.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MineTec.Models
{
    public class PathIssue
    {
        public string OriginalPath { get; init; }
        public PathResolutionError ErrorType { get; init; }
        public string Description { get; init; }
        public string? GameName { get; init; }
        /// <summary>
        /// Defaults to local time at creation unless an initializer sets it.
        /// </summary>
        public DateTime Timestamp { get; init; } = DateTime.Now;
    }

    /// <summary>
    /// Collects path resolution issues for user-facing reporting.
    /// </summary>
    public class PathResolutionLog
    {
        /// <summary>
        /// Every access to this list, including those inside GetSummary and GetUserMessage, holds
        /// _lock.
        /// </summary>
        private readonly List<PathIssue> _issues = new();
        private readonly object _lock = new();

        public void AddIssue(PathIssue issue)
        {
            lock (_lock)
            {
                _issues.Add(issue);
            }
        }

        /// <summary>
        /// A convenience overload that builds the issue and goes through the locked AddIssue.
        /// </summary>
        public void AddIssue(string originalPath, PathResolutionError errorType, string description, string? gameName = null)
        {
            AddIssue(new PathIssue
            {
                OriginalPath = originalPath,
                ErrorType = errorType,
                Description = description,
                GameName = gameName
            });
        }

        public IReadOnlyList<PathIssue> Issues
        {
            get
            {
                lock (_lock)
                {
                    // Copies the list under the lock, so the returned list does not change when
                    // issues are later added or cleared.
                    return _issues.ToList().AsReadOnly();
                }
            }
        }

        public bool HasIssues
        {
            get
            {
                lock (_lock)
                {
                    return _issues.Count > 0;
                }
            }
        }

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _issues.Count;
                }
            }
        }

        /// <summary>
        /// Gets a summary of issues grouped by type.
        /// </summary>
        public string? GetSummary()
        {
            lock (_lock)
            {
                if (_issues.Count == 0) return null;

                // GroupBy keeps the order in which each error kind first appears. Example: two
                // PathNotFound issues and one AccessDenied give "Path not found: 2 path(s)\nAccess
                // denied: 1 path(s)".
                var summary = _issues
                    .GroupBy(i => i.ErrorType)
                    .Select(g => $"{GetErrorTypeName(g.Key)}: {g.Count()} path(s)");

                // The query is lazy, and string.Join enumerates it here while the lock is still
                // held.
                return string.Join("\n", summary);
            }
        }

        /// <summary>
        /// Gets a user-friendly message about path issues.
        /// </summary>
        public string? GetUserMessage()
        {
            lock (_lock)
            {
                if (_issues.Count == 0) return null;

                if (_issues.Count == 1)
                {
                    var issue = _issues[0];
                    return string.IsNullOrEmpty(issue.GameName)
                        ? $"Path issue: {issue.Description}"
                        : $"Path issue for {issue.GameName}: {issue.Description}";
                }

                // With several issues, only those naming a game are counted and listed, five at
                // most. Example: seven game issues give five bullets and then "...and 2 more".
                var gameIssues = _issues.Where(i => !string.IsNullOrEmpty(i.GameName)).ToList();
                if (gameIssues.Count > 0)
                {
                    var gameList = string.Join("\n", gameIssues.Take(5).Select(i => $"• {i.GameName}: {i.Description}"));
                    var moreText = gameIssues.Count > 5 ? $"\n...and {gameIssues.Count - 5} more" : "";
                    return $"{gameIssues.Count} game path(s) could not be resolved:\n\n{gameList}{moreText}";
                }

                // Reached only when no issue names a game. GetSummary takes the same lock again,
                // which works because C# locks are reentrant for the owning thread.
                return $"{_issues.Count} path(s) could not be resolved.\n\n{GetSummary()}";
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _issues.Clear();
            }
        }

        /// <summary>
        /// Enum values without a mapping fall back to their ToString names.
        /// </summary>
        private static string GetErrorTypeName(PathResolutionError error) => error switch
        {
            PathResolutionError.PathNotFound => "Path not found",
            PathResolutionError.BrokenSymlink => "Broken symlink/junction",
            PathResolutionError.CircularReference => "Circular reference",
            PathResolutionError.AccessDenied => "Access denied",
            PathResolutionError.MaxDepthExceeded => "Too many nested links",
            PathResolutionError.InvalidPath => "Invalid path",
            _ => error.ToString()
        };
    }
}
