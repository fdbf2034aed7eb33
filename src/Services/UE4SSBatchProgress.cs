/*
 * Progress of a batch: how many items are completed, the total, and the current game's name.
 */
namespace MineTec.Services
{
    public class UE4SSBatchProgress
    {
        public int Completed { get; set; }
        public int Total { get; set; }
        public string CurrentGame { get; set; }
    }
}
