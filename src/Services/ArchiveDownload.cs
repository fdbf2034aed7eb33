namespace MineTec.Services
{
    using System;
    using System.Buffers;
    using System.IO;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Streaming HTTP downloads with cancellation propagation and progress reporting.
    /// </summary>
    public static class ArchiveDownload
    {
        /// <summary>
        /// Reads are capped at this size even when the pool hands back a larger array.
        /// </summary>
        private const int BufferSize = 80 * 1024;

        /// <summary>
        /// Downloads the remote resource fully into memory, suitable for callers that process the payload themselves (for example a ZIP archive
        /// that is about to be opened from a byte array for entry extraction).
        /// </summary>
        /// <remarks>
        /// <paramref name="expectedBytes"/> is used as the initial capacity of the buffer and as the progress total when the server omits a
        /// content length. The returned array reuses the stream's backing storage when the payload length equals its capacity and is a copy otherwise.
        /// </remarks>
        /// <exception cref="OperationCanceledException">
        /// Thrown when the supplied token is cancelled or the configured timeout elapses.
        /// </exception>
        public static async Task<byte[]> DownloadBytesAsync(
            HttpClient client,
            string url,
            long expectedBytes,
            IProgress<ArchiveTransferProgress>? progress,
            CancellationToken cancellationToken = default)
        {
            using MemoryStream data = new(expectedBytes > 0 && expectedBytes <= int.MaxValue ? (int)expectedBytes : 0);
            // Sizes outside 1..int.MaxValue fall back to the stream's default growth.
            await CopyToAsync(client, url, data, expectedBytes, progress, cancellationToken);
            // GetBuffer avoids a copy only when the buffer is exactly full. Otherwise it would
            // return unused trailing bytes, so ToArray copies the exact length.
            return data.Length == data.Capacity ? data.GetBuffer() : data.ToArray();
        }

        /// <summary>
        /// Streams the remote resource directly to a pre-opened destination stream; bounded memory use regardless of download size.
        /// </summary>
        public static async Task CopyToAsync(
            HttpClient client,
            string url,
            Stream destination,
            long expectedBytes,
            IProgress<ArchiveTransferProgress>? progress,
            CancellationToken cancellationToken = default)
        {
            using CancellationTokenSource transfer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // With ResponseHeadersRead, the client timeout stops at the headers. The linked source
            // applies it to the body read as well, and expiry surfaces as
            // OperationCanceledException.
            if (client.Timeout != Timeout.InfiniteTimeSpan)
            {
                transfer.CancelAfter(client.Timeout);
            }

            CancellationToken token = transfer.Token;

            using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
            // A non-success status throws before any byte reaches the destination.
            response.EnsureSuccessStatusCode();

            // The server's length takes precedence. When both it and expectedBytes are missing or
            // zero, progress is reported as indeterminate.
            ArchiveTransferProgressReporter reporter = new(
                ArchiveTransferStage.Downloading,
                response.Content.Headers.ContentLength ?? expectedBytes,
                progress);

            using Stream content = await response.Content.ReadAsStreamAsync(token);
            byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
            try
            {
                long downloaded = 0;
                // Reporting zero first signals the start of the stage before the first chunk
                // arrives.
                reporter.Report(downloaded);
                int read;
                while ((read = await content.ReadAsync(buffer.AsMemory(0, BufferSize), token)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), token);
                    downloaded += read;
                    reporter.Report(downloaded);
                }

                // Forces the final total out even if throttling suppressed the last chunk's
                // report.
                reporter.Complete(downloaded);
            }
            finally
            {
                // The buffer goes back to the pool even on cancellation or a failed write.
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
    }
}
