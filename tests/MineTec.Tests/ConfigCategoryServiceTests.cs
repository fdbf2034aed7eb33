using MineTec.Models;
using MineTec.Services;
using Xunit;

namespace MineTec.Tests;

public class ConfigCategoryServiceTests : IDisposable
{
    /// <summary>
    /// The cache sits in the shared data folder. Dispose deletes it so other tests get the embedded
    /// map.
    /// </summary>
    private readonly string _cachePath = Path.Combine(PathService.GetDataPath(), "ui_categories.json");

    public void Dispose() => File.Delete(_cachePath);

    private static List<ConfigSetting> Settings(params string[] keys) => keys.Select(key => new ConfigSetting { Key = key }).ToList();

    private static string[] Describe(List<ConfigCategory> categories) =>
        categories.Select(c => c.Name + ":" + string.Join(",", c.Settings.Select(s => s.Key))).ToArray();

    [Fact]
    public void The_embedded_map_groups_known_keys_and_leaves_the_rest_in_Other()
    {
        var service = new ConfigCategoryService();

        Assert.Equal("Embedded", service.DataSource);
        // Known keys go to their embedded category. Unknown ones keep their input order, B before
        // A, in Other.
        Assert.Equal(["System:EnableKeybinds", "Other:B,A"], Describe(service.CategorizeSettings(Settings("B", "EnableKeybinds", "A"))));
    }

    [Fact]
    public void A_cache_file_in_the_data_folder_replaces_the_embedded_map()
    {
        // A trailing comma is accepted. "Empty" matches no given key, so it yields no category. A
        // key listed twice appears in both categories, in file order.
        File.WriteAllText(_cachePath, """{ "Look": ["A", "Gone"], "Empty": ["Gone"], "Also": ["A"], }""");
        var service = new ConfigCategoryService();

        Assert.Equal("Cache", service.DataSource);
        Assert.Equal(["Look:A", "Also:A", "Other:EnableKeybinds"], Describe(service.CategorizeSettings(Settings("EnableKeybinds", "A"))));

        // Unreadable JSON falls back to the embedded map instead of throwing.
        File.WriteAllText(_cachePath, "not json");
        service.Reload();
        Assert.Equal("Embedded", service.DataSource);
    }
}
