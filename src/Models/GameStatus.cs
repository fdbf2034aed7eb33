namespace MineTec.Models
{
    /// <summary>
    /// Runtime state of a game, refreshed by GameStatusService.
    /// </summary>
    public class GameStatus
    {
        public bool IsRunning { get; set; }
    }
}
