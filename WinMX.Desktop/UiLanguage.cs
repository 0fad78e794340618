using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace WinMX.Desktop;

/// <summary>One option shown in the language picker.</summary>
internal sealed record UiLanguageChoice(string Code, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// Minimal built-in localisation.  English (UK) text is the identity fallback.
/// Languages sit beside the application as JSON files named en.json, fr.json,
/// nl.json, and so on: a friend can translate WinMX 4u simply by copying en.json,
/// editing each right-hand value, saving UTF8 and restarting.  New files appear
/// automatically in the picker -- no code or rebuild is needed.  A missing,
/// corrupt, or incomplete file falls back to English for everything not
/// (fully) translated.
/// </summary>
internal static class UiLanguage
{
    /// <summary>One file: display name in that language plus english -> text pairs.</summary>
    private sealed record Pack(string Name, Dictionary<string, string> Text);

    /// <summary>
    /// Weak keys let disposed controls be collected while still marking each observed control, so
    /// its event handlers are attached only once.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, object> Observed = new();
    private static Dictionary<string, string> translations = new();
    private static Dictionary<string, string> fallback = new();

    private static string DirectoryPath => System.IO.Path.Combine(AppContext.BaseDirectory, "Languages");

    /// <summary>
    /// The application's supported user interface languages: automatic and
    /// English (UK) first, then every readable Languages\*.json file (ordered by
    /// file name).
    /// </summary>
    internal static IEnumerable<UiLanguageChoice> Choices()
    {
        // This label goes through T, so it shows in the loaded language only after Initialize has
        // run.
        yield return new UiLanguageChoice("auto", T("Automatic (Windows language)"));
        yield return new UiLanguageChoice("en", "English (UK)");
        if (!System.IO.Directory.Exists(DirectoryPath))
        {
            yield break;
        }

        foreach (string file in System.IO.Directory.EnumerateFiles(DirectoryPath, "*.json").Order())
        {
            string code = System.IO.Path.GetFileNameWithoutExtension(file);
            // English is already offered as a fixed entry above, so en.json is not listed twice.
            if (code == "en")
            {
                continue;
            }

            Pack? pack = TryRead(code);
            if (pack is not null)
            {
                yield return new UiLanguageChoice(code, pack.Name);
            }
        }
    }

    /// <summary>
    /// Loads the translations for the selected language once, before any forms are
    /// created.  Missing, invalid, or incomplete language files fall back to the built-in English (UK);
    /// untranslated strings continue to display in English (UK).
    /// </summary>
    internal static void Initialize(string? selection)
    {
        // The fallback loads first; T checks the selected pack, then en.json, then the key itself.
        fallback = TryRead("en")?.Text ?? new();
        string code = LanguageSelection.Choose(
            selection,
            System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName,
            System.Globalization.CultureInfo.CurrentUICulture.Name,
            candidate => TryRead(candidate) is not null);
        // If the chosen file cannot be read, translations stay empty and every string falls
        // through to English.
        translations = TryRead(code)?.Text ?? new();
    }

    /// <summary>
    /// Reads Languages\{code}.json; null when it is missing, too large, unreadable,
    /// not an object, or lacks a non-empty name.  Only bare file-name characters are
    /// accepted, so no code can escape the folder.
    /// </summary>
    private static Pack? TryRead(string code)
    {
        // Only ASCII letters, digits and hyphens pass, so the combined path cannot leave the
        // Languages folder; an empty code is rejected.
        if (code.Length == 0 || !code.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
        {
            return null;
        }

        try
        {
            string path = System.IO.Path.Combine(DirectoryPath, code + ".json");
            // Files over 1 MiB (1,048,576 bytes) are skipped before anything is read.
            if (new System.IO.FileInfo(path) is not { Exists: true, Length: <= 1024 * 1024 })
            {
                return null;
            }

            Pack? pack = JsonSerializer.Deserialize<Pack>(System.IO.File.ReadAllText(path));
            // Deserialize returns null for a JSON null, and a file without Text or with a blank
            // Name is not a usable pack.
            return pack?.Text is not null && !string.IsNullOrWhiteSpace(pack.Name) ? pack : null;
        }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>T(text) translates a string.  Example: buttonOK.Text = UiLanguage.T("&amp;OK").</summary>
    internal static string T(string text) =>
        translations.GetValueOrDefault(text) ?? fallback.GetValueOrDefault(text) ?? text;

    /// <summary>
    /// Translates a control hierarchy: the text of buttons, labels, group boxes and
    /// forms, menu and tool strip items with their ToolTips, accessible names, and
    /// column headings.  It also follows children and context menus added later.
    /// </summary>
    internal static void Observe(Control control)
    {
        // Controls reached again through ControlAdded, a context menu change or recursion return
        // here, which keeps handlers from doubling up.
        if (Observed.TryGetValue(control, out _))
        {
            return;
        }

        Observed.Add(control, new());
        // Only these control types get their Text translated; every other control keeps its Text.
        if (control is ButtonBase or Label or GroupBox or Form)
        {
            TranslateControlText(control);
            // Text set later in English is translated again whenever it changes.
            control.TextChanged += (_, _) => TranslateControlText(control);
        }

        string? accessible = control.AccessibleName;
        // Assign only on a real change; a null AccessibleName is left as is.
        if (accessible is not null && T(accessible) != accessible)
        {
            control.AccessibleName = T(accessible);
        }

        control.ControlAdded += (_, args) =>
        {
            if (args.Control is not null)
            {
                Observe(args.Control);
            }
        };
        control.ContextMenuStripChanged += (_, _) =>
        {
            if (control.ContextMenuStrip is not null)
            {
                Observe(control.ContextMenuStrip);
            }
        };
        if (control.ContextMenuStrip is { } menu)
        {
            Observe(menu);
        }

        if (control is ContextMenuStrip context)
        {
            // Translate again on every opening so items changed at run time
            // cannot escape translation.
            context.Opening += (_, _) => TranslateItems(context.Items);
        }

        if (control is ToolStrip strip)
        {
            TranslateItems(strip.Items);
        }

        // Translate the settings dialog's tree of sections, limited to the
        // nodes already present now.
        if (control is TreeView tree && control.FindForm() is SettingsForm)
        {
            TranslateNodes(tree.Nodes);
        }

        if (control is DataGridView grid)
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                // Headers are translated once, when the grid is first observed; columns added
                // afterwards keep their text.
                if (T(column.HeaderText) != column.HeaderText)
                {
                    column.HeaderText = T(column.HeaderText);
                }
            }
        }

        if (control is ListView list)
        {
            foreach (ColumnHeader column in list.Columns)
            {
                if (T(column.Text) != column.Text)
                {
                    column.Text = T(column.Text);
                }
            }
        }

        foreach (Control child in control.Controls)
        {
            Observe(child);
        }
    }

    private static void TranslateControlText(Control control)
    {
        // Only assign when the translation differs, so the TextChanged handler
        // does not keep re-entering itself.
        string text = T(control.Text);
        if (text != control.Text)
        {
            control.Text = text;
        }
    }

    private static void TranslateItems(ToolStripItemCollection items)
    {
        foreach (ToolStripItem item in items)
        {
            // The Text of these items is editable content rather than a caption, so it is left
            // untouched.
            if (item is ToolStripTextBox or ToolStripComboBox)
            {
                continue;
            }

            if (item.Text is { } text && T(text) != text)
            {
                item.Text = T(text);
            }

            if (item.ToolTipText is { } tip && T(tip) != tip)
            {
                item.ToolTipText = T(tip);
            }

            if (item is ToolStripDropDownItem dropdown && dropdown.HasDropDownItems)
            {
                // Nested drop-downs are walked recursively, so every submenu level is covered.
                TranslateItems(dropdown.DropDownItems);
            }
        }
    }

    private static void TranslateNodes(TreeNodeCollection nodes)
    {
        foreach (TreeNode node in nodes)
        {
            if (T(node.Text) != node.Text)
            {
                node.Text = T(node.Text);
            }

            TranslateNodes(node.Nodes);
        }
    }
}
