/*
 * Plain data holder for one release asset, pairing a file name and download URL with a size stored
 * as a long.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace MineTec.Services
{
    public class UE4SSReleaseAsset
    {
        public string FileName { get; set; }
        public string DownloadUrl { get; set; }
        public long Size { get; set; }
    }
}
