/*
 * Sends a game's configuration settings to a preset server and fetches them back by code.
 * SharePreset turns the settings list into a key-to-value map and posts it as JSON, together with
 * the game name and a Unix-seconds timestamp, then returns the code the server sends back.
 * ImportPreset gets a preset by that code and returns its settings map. Both methods share one
 * HttpClient and a base address that is fixed in the constructor, so the environment variable is
 * read once per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MineTec.Models;

namespace MineTec.Services
{
    public class PresetSharingService
    {
        private readonly HttpClient _httpClient;
        private readonly string API_BASE_URL;

        public PresetSharingService()
        {
            // MINETEC_PRESETS_URL points sharing at another server, such as the stub server.
            API_BASE_URL = Environment.GetEnvironmentVariable("MINETEC_PRESETS_URL") ?? "https://presets.example/prod";
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "MineTec/1.0");
        }

        public async Task<string> SharePreset(List<ConfigSetting> settings, string gameName)
        {
            // ToDictionary throws ArgumentException when two settings share a key, so keys must be
            // unique; two entries keyed "Fov" fail before any request is sent.
            var preset = new
            {
                gameName = gameName,
                settings = settings.ToDictionary(s => s.Key, s => s.Value),
                createdAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };

            var content = new StringContent(
                JsonSerializer.Serialize(preset),
                Encoding.UTF8,
                "application/json"
            );

            try
            {
                var response = await _httpClient.PostAsync($"{API_BASE_URL}/presets", content);
                var json = await response.Content.ReadAsStringAsync();
                
                // The body is read before the status check, but on failure only the status code
                // goes into the exception message.
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Failed to share preset: {response.StatusCode}");
                }

                // A success body must be a JSON object with a string "code" property, or
                // GetProperty throws KeyNotFoundException.
                var result = JsonDocument.Parse(json).RootElement;
                return result.GetProperty("code").GetString();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<Dictionary<string, string>> ImportPreset(string code)
        {
            var response = await _httpClient.GetAsync($"{API_BASE_URL}/presets/{code}");
            // Any non-success status throws HttpRequestException here, so only successful bodies
            // reach the parser.
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            var preset = JsonDocument.Parse(content).RootElement;
            var settings = preset.GetProperty("settings");
            
            // The settings object is re-serialized and read back as string-to-string, so each
            // value must be a JSON string; a number or boolean value makes Deserialize throw.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(settings.GetRawText());
        }
    }
} 
