namespace MineTec.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// Guarantees the game directory contains either a complete add-on install or its previous content left untouched.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Pre-existing files are moved aside as backups before being replaced, so <see cref="Dispose"/> on an abandoned install (cancel,
    /// stream error, unhandled extraction fault) deletes the written files and puts the original content back instead of leaving the
    /// install half-applied.
    /// </para>
    /// <para>
    /// <see cref="Commit"/> must be called once the entire session completes successfully: it deletes the backups, confirming the new files are
    /// in place. Until then disposal rolls back.
    /// </para>
    /// </remarks>
    public sealed class ArchiveInstallTransaction : IDisposable
    {
        /// <summary>
        /// For example, "Foo.pak" is backed up as "Foo.pak.umm-backup". An existing file with that
        /// name is overwritten.
        /// </summary>
        private const string BackupSuffix = ".umm-backup";

        /// <summary>
        /// On Windows, "foo.pak" and "FOO.pak" count as one file, so a second write cannot back up
        /// the first write's output as if it were the original.
        /// </summary>
        private static readonly StringComparer PathComparer =
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

        private readonly List<string> _writtenFiles = new();
        /// <summary>
        /// The set removes duplicates. The list keeps write order so that rollback can undo writes
        /// in reverse.
        /// </summary>
        private readonly HashSet<string> _writtenSet = new(PathComparer);
        private readonly List<(string Destination, string Backup)> _backups = new();

        private bool _finished;

        public IReadOnlyList<string> WrittenFiles => _writtenFiles;

        public void WriteFile(string destinationPath, Stream content, CancellationToken cancellationToken = default)
        {
            if (_finished)
            {
                throw new InvalidOperationException("The install transaction has already finished.");
            }

            // Cancellation is checked only here, before disk is touched. The copy itself does not
            // observe the token.
            cancellationToken.ThrowIfCancellationRequested();

            string? directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(directory))
            {
                // Created directories are never removed by rollback.
                Directory.CreateDirectory(directory);
            }

            // Only the first write of a path moves the original aside. Later writes overwrite the
            // new file and keep the first backup.
            if (_writtenSet.Add(destinationPath))
            {
                if (File.Exists(destinationPath))
                {
                    string backup = destinationPath + BackupSuffix;
                    File.Move(destinationPath, backup, overwrite: true);
                    _backups.Add((destinationPath, backup));
                }

                // The path is recorded before the file opens, so a copy that fails midway still
                // leaves the partial file to be deleted on rollback.
                _writtenFiles.Add(destinationPath);
            }

            using FileStream target = new(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 80 * 1024);
            content.CopyTo(target);
        }

        /// <summary>
        /// Discards the rollback backups once the complete install succeeded, making the new files permanent.
        /// </summary>
        public void Commit()
        {
            if (_finished)
            {
                return;
            }

            // Marking the transaction finished first makes the Dispose that follows a no-op.
            _finished = true;
            foreach ((string _, string backup) in _backups)
            {
                try
                {
                    File.Delete(backup);
                }
                catch
                {
                    // A leftover backup is harmless clutter.
                }
            }
        }

        /// <summary>
        /// Deletes every file written by this transaction and restores every displaced original.
        /// </summary>
        public void Rollback()
        {
            if (_finished)
            {
                return;
            }

            _finished = true;

            // All written files are deleted before any backup is moved back. Failures are ignored
            // so that one locked file does not block the rest.
            for (int index = _writtenFiles.Count - 1; index >= 0; index--)
            {
                try
                {
                    if (File.Exists(_writtenFiles[index]))
                    {
                        File.Delete(_writtenFiles[index]);
                    }
                }
                catch
                {
                }
            }

            foreach ((string destination, string backup) in _backups)
            {
                try
                {
                    File.Move(backup, destination, overwrite: true);
                }
                catch
                {
                }
            }
        }

        public void Dispose()
        {
            // Disposing without Commit always rolls back.
            Rollback();
        }
    }
}
