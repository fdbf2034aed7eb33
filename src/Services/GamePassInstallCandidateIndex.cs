/*
 * Keeps the directories of one Game Pass install with their package identity names so that
 * directories belonging to optional content can be excluded from the base-game candidates. Every
 * package must be added before MarkOptionalPackage is called, because marking only finds
 * identities that were already added.
 */
using System.Collections.Generic;

namespace MineTec.Services;

/// <summary>
/// Owns one Game Pass installation snapshot while DLC packages are scanned.
/// </summary>
public sealed class GamePassInstallCandidateIndex
{
    /// <summary>
    /// Identities compare case-insensitively, and a later Add with the same identity replaces the
    /// earlier directory.
    /// </summary>
    private readonly Dictionary<string, string> _directoriesByIdentity = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly List<(string DirectoryPath, string IdentityName)> _candidates = [];
    private readonly HashSet<string> _optionalContentDirectories = new(System.StringComparer.OrdinalIgnoreCase);

    public void Add(string directoryPath, string identityName)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
            return;

        // A candidate with a blank identity is still enumerated, but it can never be looked up or
        // marked.
        _candidates.Add((directoryPath, identityName));
        if (!string.IsNullOrWhiteSpace(identityName))
            _directoriesByIdentity[identityName] = directoryPath;
    }

    public bool TryGetDirectory(string identityName, out string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(identityName))
        {
            directoryPath = null;
            return false;
        }

        return _directoriesByIdentity.TryGetValue(identityName, out directoryPath);
    }

    public void MarkOptionalPackage(string identityName)
    {
        if (TryGetDirectory(identityName, out var directoryPath) && directoryPath != null)
            _optionalContentDirectories.Add(directoryPath);
    }

    public IEnumerable<(string DirectoryPath, string IdentityName)> EnumerateBaseGameCandidates()
    {
        foreach (var candidate in _candidates)
        {
            // Exclusion goes by directory, so any other identity that shares an optional package's
            // directory is skipped too, in insertion order.
            if (!_optionalContentDirectories.Contains(candidate.DirectoryPath))
                yield return candidate;
        }
    }
}
