/*
 * Tests that description and name overrides come from a cache file when one exists and otherwise
 * from the copy embedded in the program. The description cache sits in the shared data folder, so
 * Dispose deletes that file. The name service takes its cache path in its constructor, so that
 * cache lives in a temp folder, and Reload makes the service see a file written after it was
 * built.
 */
using MineTec.Services;
using Xunit;

namespace MineTec.Tests;

public class SettingOverrideTests : IDisposable
{
    private readonly string _descriptionCache = Path.Combine(PathService.GetDataPath(), "description_overrides.json");
    private readonly string _nameCache = Path.Combine(Directory.CreateTempSubdirectory("minetec-names-").FullName, "name_overrides.json");

    public void Dispose()
    {
        File.Delete(_descriptionCache);
        Directory.Delete(Path.GetDirectoryName(_nameCache)!, true);
    }

    [Fact]
    public void Description_overrides_come_from_the_cache_file_else_the_embedded_copy()
    {
        var embedded = new DescriptionOverrideService();
        Assert.Equal("Embedded", embedded.DataSource);
        Assert.Equal("Turns the mod's keyboard shortcuts on or off.", embedded.GetOverride("EnableKeybinds"));

        // The JSON ends with a trailing comma that the service must accept. The '!draft' entry
        // counts as an override but shows no text, and a whitespace-only value gives null.
        File.WriteAllText(_descriptionCache, """{ "EnableKeybinds": "!draft", "Blank": " ", "Sharpness": "Crisper edges", }""");
        var cached = new DescriptionOverrideService();

        Assert.Equal("Cache", cached.DataSource);
        Assert.Equal("Crisper edges", cached.GetOverride("Sharpness"));
        Assert.Null(cached.GetOverride("EnableKeybinds"));
        Assert.True(cached.HasOverride("EnableKeybinds"));
        Assert.Null(cached.GetOverride("Blank"));
        Assert.Null(cached.GetOverride("Missing"));
    }

    [Fact]
    public void Name_overrides_come_from_the_cache_file_else_the_embedded_copy()
    {
        var service = new SettingNameOverrideService(_nameCache);
        Assert.Equal("Enable Keybinds", service.GetDisplayName("EnableKeybinds"));

        File.WriteAllText(_nameCache, """{ "Sharpness": "Sharpness Amount", "Blank": "" }""");
        service.Reload();

        Assert.Equal("Sharpness Amount", service.GetDisplayName("Sharpness"));
        // Lookup is case-sensitive: lower-case 'sharpness' finds nothing, and the key comes back
        // as it was given.
        Assert.Equal("sharpness", service.GetDisplayName("sharpness"));
        // An empty name falls back to the key.
        Assert.Equal("Blank", service.GetDisplayName("Blank"));
        // The cache replaces the embedded names rather than adding to them.
        Assert.Equal("EnableKeybinds", service.GetDisplayName("EnableKeybinds"));
    }
}
