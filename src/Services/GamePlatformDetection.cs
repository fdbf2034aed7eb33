/*
 * Guesses a game's distribution platform from its install path. Game Pass metadata or launcher
 * files on disk are checked first, then case-insensitive store folder names in a fixed order where
 * the first match decides; the caller's fallback is returned otherwise.
 */
using System;
using System.IO;

namespace MineTec.Services;

/// <summary>
/// Detects distribution platform from stable on-disk evidence.
/// </summary>
public static class GamePlatformDetection
{
    public static string Detect(string path, string fallbackPlatform)
    {
        if (string.IsNullOrWhiteSpace(path))
            return fallbackPlatform;

        // Microsoft metadata/helper files are stronger evidence than a folder name.
        var gamePassIndicators = new[]
        {
            Path.Combine(path, "MicrosoftGame.config"),
            Path.Combine(path, "Content", "MicrosoftGame.config"),
            Path.Combine(path, "Content", "GameLaunchHelper.exe")
        };
        if (Array.Exists(gamePassIndicators, File.Exists)) return "GamePass";
        // The Steam test matches only backslash-separated paths such as X\steamapps\common\Game.
        if (path.Contains("steamapps\\common", StringComparison.OrdinalIgnoreCase)) return "Steam";
        if (path.Contains("Epic Games", StringComparison.OrdinalIgnoreCase)) return "Epic";
        if (path.Contains("GOG Galaxy", StringComparison.OrdinalIgnoreCase)) return "GOG";
        if (path.Contains("EA Games", StringComparison.OrdinalIgnoreCase)) return "EA";
        if (path.Contains("Ubisoft", StringComparison.OrdinalIgnoreCase)) return "Ubisoft";

        return fallbackPlatform;
    }
}
