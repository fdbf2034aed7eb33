namespace MineTec.Services
{
    /// <summary>
    /// Progress of an archive download or extraction. <see cref="TotalBytes"/> is zero when the total cannot be known
    /// (a server that omits the content length), so determinate consumers must check <see cref="IsDeterminate"/> first.
    /// </summary>
    public readonly record struct ArchiveTransferProgress(
        ArchiveTransferStage Stage,
        long CompletedBytes,
        long TotalBytes)
    {
        /// <summary>Whether a meaningful percentage can be shown.</summary>
        public bool IsDeterminate => TotalBytes > 0;

        /// <summary>Completion from 0 to 100, or 0 when <see cref="IsDeterminate"/> is false.</summary>
        public double Percent =>
            IsDeterminate ? System.Math.Min(100d, CompletedBytes * 100d / TotalBytes) : 0d;

        /// <summary>"Downloading: 384.2 MB / 387.6 MB (98%)" / "Extracting: 387.6 MB" rendering for status text.</summary>
        public string Describe()
        {
            string label = Stage == ArchiveTransferStage.Downloading ? "Downloading" : "Extracting";
            // Divides by 1024 × 1024, so 402,653,184 bytes displays as "384.0 MB".
            double done = CompletedBytes / 1048576.0;
            if (!IsDeterminate)
            {
                return $"{label}: {done:F1} MB";
            }

            double total = TotalBytes / 1048576.0;
            // Flooring keeps 99.9% displayed as 99% until the transfer is actually done.
            return $"{label}: {done:F1} MB / {total:F1} MB ({System.Math.Floor(Percent):F0}%)";
        }
    }

    /// <summary>
    /// Throttles high-rate stream callbacks into progress updates roughly every 0.5% of the total (at least 256 KB apart),
    /// always reporting the first update and the one that reaches the total.
    /// </summary>
    internal sealed class ArchiveTransferProgressReporter
    {
        private const long MinimumStep = 256L * 1024;

        private readonly ArchiveTransferStage _stage;
        private readonly long _totalBytes;
        private readonly System.IProgress<ArchiveTransferProgress>? _progress;
        private readonly long _step;
        private long _lastReported = -1;

        public ArchiveTransferProgressReporter(
            ArchiveTransferStage stage,
            long totalBytes,
            System.IProgress<ArchiveTransferProgress>? progress)
        {
            _stage = stage;
            // A negative total is treated as unknown (zero).
            _totalBytes = System.Math.Max(0, totalBytes);
            _progress = progress;
            // The step is 0.5% of the total with a floor of 256 KB. For example, 400 MB gives 2 MB
            // steps, while 10 MB or an unknown total gives 256 KB.
            _step = System.Math.Max(_totalBytes / 200, MinimumStep);
        }

        public void Report(long completedBytes)
        {
            if (_progress is null)
            {
                return;
            }

            bool first = _lastReported < 0;
            // Reaching the total is reported once, even inside a step. It never fires when the
            // total is unknown.
            bool finished = _totalBytes > 0 && completedBytes >= _totalBytes && _lastReported < _totalBytes;
            // The distance is measured from the last reported value, not from the previous call.
            if (!first && !finished && (completedBytes - _lastReported) < _step)
            {
                return;
            }

            _lastReported = completedBytes;
            _progress.Report(new ArchiveTransferProgress(_stage, completedBytes, _totalBytes));
        }

        public void Complete(long completedBytes)
        {
            // Skips only when this exact value was already sent, so an unknown-total transfer
            // still gets its final report.
            if (_progress is null || completedBytes == _lastReported)
            {
                return;
            }

            _lastReported = completedBytes;
            _progress.Report(new ArchiveTransferProgress(_stage, completedBytes, _totalBytes));
        }
    }
}
