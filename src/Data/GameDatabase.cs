/*
 * Static access point over one shared GameDataService; each read of either dictionary goes to that
 * service, so after ReloadGameData callers see whatever the service then holds.
 */
using System.Collections.Generic;
using MineTec.Models;
using MineTec.Services;

namespace MineTec.Data
{
    public static class GameDatabase
    {
        private static GameDataService _gameDataService = new();

        public static Dictionary<string, GameConfig> SupportedGames => _gameDataService.SupportedGames;
        public static Dictionary<string, string[]> GameSearchTerms => _gameDataService.GameSearchTerms;

        public static void ReloadGameData()
        {
            _gameDataService.ReloadGameData();
        }
    }
}
