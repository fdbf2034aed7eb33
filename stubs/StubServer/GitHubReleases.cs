// Stand-in for the GitHub release API (https://api.github.com) that UE4SSUpdateService reads:
// GET /repos/{owner}/{repo}/releases/tags/{tag} answers a release whose assets are the files found
// in releases/{owner}/{repo}/{tag}/ under the served folder, each with its size and a
// browser_download_url on this server, which serves the file itself. A missing folder is a 404,
// as GitHub answers an unknown tag.
namespace MineTec.Stubs;

public static class GitHubReleases
{
    public static void MapGitHubReleases(this WebApplication app, string root)
    {
        app.MapGet("/repos/{owner}/{repo}/releases/tags/{tag}", (string owner, string repo, string tag, HttpRequest request) =>
        {
            var folder = Path.Combine(root, "releases", owner, repo, tag);
            if (!Directory.Exists(folder))
                return Results.NotFound(new { message = "Not Found" });

            var folderUrl = $"{request.Scheme}://{request.Host}/releases/{Uri.EscapeDataString(owner)}/{Uri.EscapeDataString(repo)}/{Uri.EscapeDataString(tag)}";
            var assets = new DirectoryInfo(folder).GetFiles()
                .OrderBy(file => file.Name, StringComparer.Ordinal)
                .Select(file => new
                {
                    name = file.Name,
                    size = file.Length,
                    updated_at = file.LastWriteTimeUtc,
                    browser_download_url = $"{folderUrl}/{Uri.EscapeDataString(file.Name)}"
                });
            return Results.Json(new { tag_name = tag, name = tag, assets });
        });
    }
}
