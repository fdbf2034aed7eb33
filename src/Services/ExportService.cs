/*
 * Writes a game's settings list to a timestamped .xlsm workbook. SettingsToXlsm runs the work on
 * the thread pool, builds the target path, turns each setting into a six-string row in header
 * order, and hands the rows to WriteWorkbook, which builds a one-sheet package. Errors come back
 * as a false result with a message rather than as an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MineTec.Models;

namespace MineTec.Services
{
    /// <summary>
    /// Writes a game's mod settings to an Excel workbook in the data folder's Exports folder.
    /// </summary>
    public static class ExportService
    {
        /// <summary>
        /// Becomes the first row, so its order must match the value order built for each setting
        /// below.
        /// </summary>
        private static readonly string[] Headers = ["Key", "Name", "Value", "Default", "Category", "Description"];

        public static Task<(bool success, string message)> SettingsToXlsm(string gameKey, List<ConfigSetting> settings)
        {
            return Task.Run(() =>
            {
                try
                {
                    var folder = Path.Combine(PathService.GetDataPath(), "Exports");
                    Directory.CreateDirectory(folder);
                    // Splitting on each invalid file-name character and joining with "_" swaps
                    // every such character for an underscore; "a:b" becomes "a_b", and a null key
                    // becomes "Unknown".
                    var safeKey = string.Join("_", (gameKey ?? "Unknown").Split(Path.GetInvalidFileNameChars()));
                    var path = Path.Combine(folder, $"{safeKey}_settings_{DateTime.Now:yyyyMMdd_HHmmss}.xlsm");

                    var rows = settings.Select(setting => new[]
                    {
                        setting.Key, setting.DisplayName, setting.Value, setting.DefaultValue, setting.Category, setting.Description
                    });
                    WriteWorkbook(path, rows.Prepend(Headers));
                    // The count covers the settings only, not the header row.
                    return (true, $"Exported {settings.Count} settings to:\n{path}");
                }
                catch (Exception ex)
                {
                    // Every exception inside the task, including a failure to create the folder,
                    // ends up here, so awaiting the result does not throw.
                    return (false, $"Could not export the settings: {ex.Message}");
                }
            });
        }

        private static void WriteWorkbook(string path, IEnumerable<string?[]> rows)
        {
            // A macro-enabled package, as the .xlsm name says; the workbook itself holds no macros.
            using var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.MacroEnabledWorkbook);
            var workbookPart = document.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();
            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();

            var sheetData = new SheetData();
            foreach (var values in rows)
            {
                // Inline strings keep every value as text, so "1.0" is not turned into the number 1.
                sheetData.Append(new Row(values.Select(value => new Cell
                {
                    DataType = CellValues.InlineString,
                    InlineString = new InlineString(new Text(value ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve })
                })));
            }
            worksheetPart.Worksheet = new Worksheet(sheetData);

            // The sheet entry ties the worksheet part to the workbook through its relationship id.
            workbookPart.Workbook.AppendChild(new Sheets(new Sheet
            {
                Id = workbookPart.GetIdOfPart(worksheetPart),
                SheetId = 1,
                Name = "Settings"
            }));
        }
    }
}
