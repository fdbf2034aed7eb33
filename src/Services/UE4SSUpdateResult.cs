/*
 * Outcome of updating one game: a success flag, its display name and a message.
 */
namespace MineTec.Services
{
    public class UE4SSUpdateResult
    {
        public bool Success { get; set; }
        public string GameDisplayName { get; set; }
        public string Message { get; set; }
    }
}
