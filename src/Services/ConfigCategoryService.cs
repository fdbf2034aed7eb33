/*
 * Groups a flat list of config settings into named categories, using a mapping from category name
 * to setting keys. The mapping is loaded at construction and again by Reload. The
 * ui_categories.json cache in the data folder is tried first, then the embedded resource, then an
 * empty mapping, and DataSource records which was used as "Cache", "Embedded" or "Empty".
 * CategorizeSettings walks that mapping and puts every unmapped setting in a final "Other" group,
 * each group returned as a ConfigCategory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using MineTec.Models;

namespace MineTec.Services
{
    public class ConfigCategoryService
    {
        private Dictionary<string, List<string>> _categories;
        private string _dataSource = "Empty";

        private readonly string _cacheFileName = "ui_categories.json";

        public ConfigCategoryService()
        {
            _categories = new Dictionary<string, List<string>>();
            LoadCategories();
        }

        public string DataSource => _dataSource;

        public void Reload()
        {
            LoadCategories();
        }

        private void LoadCategories()
        {
            string cachePath = Path.Combine(PathService.GetDataPath(), _cacheFileName);

            // A cache file that is unreadable, invalid JSON or the literal null makes
            // TryLoadFromFile return false without touching the current mapping, so the embedded
            // resource then replaces it.
            if (File.Exists(cachePath))
            {
                if (TryLoadFromFile(cachePath))
                {
                    _dataSource = "Cache";
                    return;
                }
            }

            LoadFromEmbeddedResource();
        }

        private bool TryLoadFromFile(string path)
        {
            try
            {
                string json = File.ReadAllText(path);
                // Trailing commas are accepted in the cache file, but not in the embedded
                // resource, which is parsed with default options.
                var options = new JsonSerializerOptions
                {
                    AllowTrailingCommas = true
                };
                var categories = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(json, options);
                if (categories != null)
                {
                    _categories = categories;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void LoadFromEmbeddedResource()
        {
            try
            {
                string resourceName = "MineTec.src.Data.NorviViaSettings_UI.json";
                var assembly = Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            string json = reader.ReadToEnd();
                            _categories = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(json) 
                                          ?? new Dictionary<string, List<string>>();
                            _dataSource = "Embedded";
                        }
                    }
                    else
                    {
                         _categories = new Dictionary<string, List<string>>();
                         _dataSource = "Empty";
                    }
                }
            }
            catch (Exception)
            {
                _categories = new Dictionary<string, List<string>>();
                _dataSource = "Empty";
            }
        }

        public List<ConfigCategory> CategorizeSettings(List<ConfigSetting> settings)
        {
            var result = new List<ConfigCategory>();
            var categorizedKeys = new HashSet<string>();
            // Duplicate setting keys make ToDictionary throw an ArgumentException, so each key
            // must appear only once in the input list.
            var settingsDict = settings.ToDictionary(s => s.Key, s => s);

            foreach (var category in _categories)
            {
                var categorySettings = new List<ConfigSetting>();
                foreach (var key in category.Value)
                {
                    // A key listed under two categories puts the same setting in both, because
                    // categorizedKeys only decides what is left for "Other". Within a group,
                    // settings follow the category's key order.
                    if (settingsDict.TryGetValue(key, out var setting))
                    {
                        categorySettings.Add(setting);
                        categorizedKeys.Add(key);
                    }
                }

                // Categories whose keys match no setting are left out of the result.
                if (categorySettings.Any())
                {
                    result.Add(new ConfigCategory { Name = category.Key, Settings = categorySettings });
                }
            }

            // Example: mapping Graphics to [Fov, Vsync] with settings Fov and Gamma gives Graphics
            // holding Fov, then Other holding Gamma; Other keeps the input order.
            var uncategorized = settings.Where(s => !categorizedKeys.Contains(s.Key)).ToList();
            if (uncategorized.Any())
            {
                result.Add(new ConfigCategory { Name = "Other", Settings = uncategorized });
            }

            return result;
        }
    }

    public class ConfigCategory
    {
        public string Name { get; set; }
        public List<ConfigSetting> Settings { get; set; } = new();
    }
}
