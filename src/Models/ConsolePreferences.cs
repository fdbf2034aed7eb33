/*
 * Stores whether the console is on and its key names; deserialization fails if either property is
 * absent from the JSON.
 */
using System.Text.Json.Serialization;

namespace MineTec.Models;

public sealed class ConsolePreferences
{
    [JsonRequired] public bool Enabled { get; set; }
    [JsonRequired] public string[] Keys { get; set; }
}
