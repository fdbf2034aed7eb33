/*
 * Checks that ExportService.SettingsToXlsm writes settings as a one-sheet macro-enabled workbook
 * in the Exports folder under the data path. It also checks that the method reports a failure
 * message instead of throwing when that folder cannot be created. The success test reads the file
 * back with the Open XML SDK and compares the cell text of each row.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MineTec.Models;
using MineTec.Services;
using Xunit;

namespace MineTec.Tests;

public class ExportServiceTests : IDisposable
{
    /// <summary>
    /// The folder sits in the shared data path, so Dispose deletes it whether a test left a
    /// directory or a plain file in its place.
    /// </summary>
    private readonly string _exports = Path.Combine(PathService.GetDataPath(), "Exports");

    public void Dispose()
    {
        if (Directory.Exists(_exports))
            Directory.Delete(_exports, true);
        // File.Delete does nothing on a missing path, so this line only matters after the test
        // that puts a file where the folder belongs.
        File.Delete(_exports);
    }

    [Fact]
    public async Task Writes_every_setting_to_a_macro_enabled_workbook_in_the_data_folder()
    {
        var settings = new List<ConfigSetting>
        {
            new() { Key = "Sharpen", FriendlyName = "Sharpening", Value = "0.50", DefaultValue = "0.3", Category = "Image", Description = "Sharpens " },
            new() { Key = "Fog", Value = "1", DefaultValue = "1" }
        };

        var (success, message) = await ExportService.SettingsToXlsm("Alpha", settings);

        Assert.True(success, message);
        // The file name starts with the game name and "_settings_" followed by a varying part, so
        // a wildcard finds the one file.
        var path = Assert.Single(Directory.GetFiles(_exports, "Alpha_settings_*.xlsm"));
        Assert.Contains(path, message);
        using var document = SpreadsheetDocument.Open(path, false);
        Assert.Equal(SpreadsheetDocumentType.MacroEnabledWorkbook, document.DocumentType);
        var workbookPart = document.WorkbookPart!;
        var sheet = Assert.Single(workbookPart.Workbook!.Sheets!.Elements<Sheet>());
        var rows = ((WorksheetPart)workbookPart.GetPartById(sheet.Id!)).Worksheet!
            .Descendants<Row>().Select(row => row.Elements<Cell>().Select(cell => cell.InnerText).ToArray()).ToArray();
        Assert.Equal(new[] { "Key", "Name", "Value", "Default", "Category", "Description" }, rows[0]);
        Assert.Equal(new[] { "Sharpen", "Sharpening", "0.50", "0.3", "Image", "Sharpens " }, rows[1]);
        // Fog has no FriendlyName, so the name column falls back to its Key, and the missing
        // category and description come out as empty cells.
        Assert.Equal(new[] { "Fog", "Fog", "1", "1", "", "" }, rows[2]);
        Assert.Equal(3, rows.Length);
    }

    [Fact]
    public async Task Answers_failure_when_the_export_folder_cannot_be_made()
    {
        // A file with the folder's name blocks directory creation, which SettingsToXlsm turns into
        // a false result with the message prefix.
        File.WriteAllText(_exports, "in the way");

        var (success, message) = await ExportService.SettingsToXlsm("Alpha", []);

        Assert.False(success);
        Assert.StartsWith("Could not export the settings:", message);
    }
}
