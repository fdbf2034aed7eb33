using System;
using System.Diagnostics;
using System.IO;
using MineTec.Models;

namespace MineTec.Services
{
    /// <summary>
    /// Tells whether a game is running by looking for a process named after its executable.
    /// </summary>
    public class GameStatusService
    {
        public void UpdateGameStatus(Game game)
        {
            var executablePath = game.GetExecutablePath();
            var isRunning = !string.IsNullOrEmpty(executablePath) && IsProcessRunning(Path.GetFileNameWithoutExtension(executablePath));
            // A new GameStatus is assigned only on a change, so bindings are not refreshed every tick.
            if (game.Status.IsRunning != isRunning)
                game.Status = new GameStatus { IsRunning = isRunning };
        }

        private static bool IsProcessRunning(string processName)
        {
            var processes = Process.GetProcessesByName(processName);
            foreach (var process in processes)
                process.Dispose();
            return processes.Length > 0;
        }
    }
}
