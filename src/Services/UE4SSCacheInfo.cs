/*
 * Holds a single file name as its whole cache information.
 */
namespace MineTec.Services
{
    public class UE4SSCacheInfo
    {
        public string FileName { get; set; }
    }
}
