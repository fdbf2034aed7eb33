/*
 * Manages the editable list of console key bindings, from one to eight keys. The choices are a
 * fixed standard list plus any installed keys not in it. Passing null marks the feature
 * unsupported, which blocks adding and removing. GetKeyNames validates the selection and joins the
 * key names into one comma-separated string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MineTec.Models;

/// <summary>
/// ToString returns the label, so list controls show DisplayName rather than the record's member
/// dump.
/// </summary>
public sealed record ConsoleKeyOption(string KeyName, string DisplayName)
{
    public override string ToString() => DisplayName;
}

public sealed class ConsoleKeySelection
{
    public const int MaximumBindings = 8;

    /// <summary>
    /// Built once and shared; each instance copies it before appending unknown installed keys.
    /// </summary>
    private static readonly IReadOnlyList<ConsoleKeyOption> StandardChoices = CreateStandardChoices();

    private readonly List<ConsoleKeyOption> _selected = [];

    public IReadOnlyList<ConsoleKeyOption> Choices { get; }
    public IReadOnlyList<ConsoleKeyOption> Selected => _selected.AsReadOnly();
    public bool IsSupported { get; }
    public bool CanAdd => IsSupported && _selected.Count < MaximumBindings;
    public bool CanRemove => IsSupported && _selected.Count > 1;

    public ConsoleKeySelection(string[]? installedKeys)
    {
        IsSupported = installedKeys is not null;

        var choices = StandardChoices.ToList();
        // Installed keys match standard choices case-insensitively. Unknown keys become extra
        // choices labelled as existing bindings, or marked as reserved for F12 spellings. Every
        // installed key is selected, duplicates included; for example ["f10", "Foo"] selects the
        // F10 option and a new Foo option.
        foreach (var key in installedKeys ?? [])
        {
            var choice = choices.FirstOrDefault(choice => choice.KeyName.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (choice is null)
            {
                choice = new ConsoleKeyOption(key, IsReserved(key)
                    ? "F12 — reserved for mod keybind; choose another key"
                    : $"Existing binding ({key})");
                choices.Add(choice);
            }
            _selected.Add(choice);
        }

        Choices = choices.AsReadOnly();
        // A supported but empty installation starts with one binding, the first choice (Tilde).
        if (IsSupported && _selected.Count == 0) Add();
    }

    public void Add()
    {
        if (!CanAdd) return;
        // Picks the first choice not yet selected, using record value equality. The standard list
        // has far more than eight entries, so a free choice exists whenever CanAdd holds.
        _selected.Add(Choices.First(choice => !_selected.Contains(choice)));
    }
    public void Remove(int index)
    {
        // At least one binding always remains; the index is not range-checked here.
        if (CanRemove) _selected.RemoveAt(index);
    }
    /// <summary>
    /// Replacing a binding may duplicate another one; GetKeyNames rejects such a selection later.
    /// </summary>
    public void Select(int index, ConsoleKeyOption option)
    {
        if (!Choices.Contains(option))
            throw new ArgumentException("Select a key from the list.");
        _selected[index] = option;
    }

    /// <summary>
    /// The reserved-key check runs before the duplicate check. Duplicates compare
    /// case-insensitively, so "Insert" and "insert" clash. F10 plus Insert yields "F10, Insert"; an
    /// empty selection yields "".
    /// </summary>
    public string GetKeyNames()
    {
        if (_selected.Any(option => IsReserved(option.KeyName)))
            throw new ArgumentException(
                "F12 is reserved for a default mod keybind. Choose another console key, such as F10 or Insert.");

        if (_selected.Select(option => option.KeyName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != _selected.Count)
            throw new ArgumentException("Each console binding must use a different key. Remove the duplicate or choose another key.");

        return string.Join(", ", _selected.Select(option => option.KeyName));
    }

    private static bool IsReserved(string key) => key.Equals("F12", StringComparison.OrdinalIgnoreCase);

    private static IReadOnlyList<ConsoleKeyOption> CreateStandardChoices()
    {
        List<ConsoleKeyOption> choices =
        [
            new("Tilde", "Backtick / tilde (` / ~)"),
            new("F10", "F10"),
            new("Insert", "Insert")
        ];

        for (int number = 1; number <= 12; number++)
        {
            // F10 is skipped because it is already listed near the top.
            if (number is 10 or 12) continue; // Keep F12 reserved for editable mod keybinds.
            choices.Add(new($"F{number}", $"F{number}"));
        }

        choices.AddRange(
        [
            new("Home", "Home"), new("End", "End"), new("PageUp", "Page Up"),
            new("PageDown", "Page Down"), new("Delete", "Delete"), new("Pause", "Pause / Break"),
            new("ScrollLock", "Scroll Lock"), new("BackSpace", "Backspace"), new("Tab", "Tab"),
            new("Enter", "Enter / Return"), new("CapsLock", "Caps Lock"), new("Escape", "Escape (Esc)"),
            new("SpaceBar", "Space bar"), new("Up", "Up arrow (↑)"), new("Down", "Down arrow (↓)"),
            new("Left", "Left arrow (←)"), new("Right", "Right arrow (→)")
        ]);

        for (char letter = 'A'; letter <= 'Z'; letter++)
            choices.Add(new(letter.ToString(), letter.ToString()));

        // Key names use spelled-out digits; number-row keys get bare names and keypad keys the
        // NumPad prefix.
        string[] digitNames = ["Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine"];
        for (int digit = 0; digit < digitNames.Length; digit++)
            choices.Add(new(digitNames[digit], $"{digit} (number row)"));
        for (int digit = 0; digit < digitNames.Length; digit++)
            choices.Add(new($"NumPad{digitNames[digit]}", $"Numpad {digit}"));

        choices.AddRange(
        [
            new("Hyphen", "Minus / hyphen (-)"), new("Equals", "Equals (=)"),
            new("LeftBracket", "Left bracket ([)"), new("RightBracket", "Right bracket (])"),
            new("Backslash", "Backslash (\\)"), new("Semicolon", "Semicolon (;)"),
            new("Apostrophe", "Apostrophe (')"), new("Comma", "Comma (,)"),
            new("Period", "Period / full stop (.)"), new("Slash", "Slash (/)"),
            new("Add", "Numpad +"), new("Subtract", "Numpad −"), new("Multiply", "Numpad ×"),
            new("Divide", "Numpad ÷"), new("Decimal", "Numpad decimal point")
        ]);

        return choices.AsReadOnly();
    }
}
