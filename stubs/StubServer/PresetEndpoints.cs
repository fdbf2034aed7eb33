// Stand-in for the preset-sharing API (https://presets.example/prod): POST /presets stores the
// posted JSON and answers {"code": "<code>"} with a new code; GET /presets/{code} answers what was
// stored under that code, 404 for a code never given out. Kept in memory while the server runs.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MineTec.Stubs;

public static class PresetEndpoints
{
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static void MapPresetEndpoints(this IEndpointRouteBuilder app)
    {
        var store = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        app.MapPost("/presets", async (HttpRequest request) =>
        {
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            try
            {
                using var _ = JsonDocument.Parse(body);
            }
            catch (JsonException)
            {
                return Results.BadRequest("The body is not JSON.");
            }

            // A fresh random code per share; one already given out is drawn again.
            string code;
            do
            {
                code = RandomNumberGenerator.GetString(CodeAlphabet, 8);
            }
            while (!store.TryAdd(code, body));
            return Results.Json(new { code });
        });

        app.MapGet("/presets/{code}", (string code) =>
            store.TryGetValue(code, out var body)
                ? Results.Text(body, "application/json")
                : Results.NotFound());
    }
}
