/*
 * Builds the preset user interface for one mod: a small menu that opens from the window's Preset
 * button, plus modal screens for saving to a .cfg file or the clipboard, choosing a saved file,
 * and previewing an import before it is applied. Only one of these exists at a time, because the
 * menu and every screen begin by calling Close, which destroys the previous overlay and clears
 * _dialog, _panel and _main. Preset text is produced and parsed through PresetPlan and PresetText,
 * and a planned import is written only when Apply is clicked. Enter lets a key handler press the
 * button that Main last marked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrateRix.Shared;

/// <summary>Everything the Preset button opens: a menu with Save to file, Load from file,
/// Copy text and Paste text, then the screens those open. Machine dependent settings are
/// offered separately, never assumed.</summary>
internal sealed class PresetDialogs
{
    private const string MenuName = "Preset menu";

    private readonly WindowShell _w;
    private readonly PagePanel _pages;
    /// <summary>
    /// _dialog is the full-window overlay that roots whatever is open, _panel is the framed box
    /// inside it, and _main is the button Enter presses; all three are null while nothing is open.
    /// </summary>
    private RectTransform _dialog, _panel;
    private Button _main;

    /// <summary>
    /// Hooks the window's Preset action so the menu opens only when a mod is selected, and closes
    /// any open menu or screen whenever the window closes.
    /// </summary>
    public PresetDialogs(WindowShell w, PagePanel pages)
    {
        _w = w; _pages = pages;
        w.PresetMenu = () => { if (w.Mod != null) Menu(w.Mod); };
        w.Closed += Close;
    }

    public bool IsOpen => _dialog != null;

    public void Close()
    {
        // Destroy takes effect at the end of the frame, so the overlay is deactivated first to
        // hide it and stop it taking clicks at once.
        if (_dialog != null) { _dialog.gameObject.SetActive(false); UnityEngine.Object.Destroy(_dialog.gameObject); }
        _dialog = _panel = null;
        _main = null;
    }

    /// <summary>Choose the dialog's main button.</summary>
    public bool Enter()
    {
        // Returns false when no main button is set, or it is disabled or hidden by an inactive
        // parent, so the caller can treat the key some other way.
        if (_main == null || !_main.IsInteractable() || !_main.gameObject.activeInHierarchy) return false;
        _main.onClick.Invoke();
        return true;
    }

    /// <summary>
    /// Each mod gets its own subfolder under the BepInEx config folder, named by its Guid, so
    /// presets of different mods never mix.
    /// </summary>
    public static string Folder(ModModel m) => Path.Combine(Paths.ConfigPath, "presets", m.Guid);

    /// <summary>The file name a typed name is saved under: readable, never a hostile path.</summary>
    public static string FileName(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Every character the platform forbids in file names becomes '_', then spaces and trailing
        // dots are cut: "  a/b. " gives "a_b"; null or "..." ends empty and falls back to
        // "preset".
        var clean = new string((name ?? "").Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return clean.Length > 0 ? clean : "preset";
    }

    private void Menu(ModModel m)
    {
        Close();
        // The overlay is transparent but still catches clicks, and its Button closes the menu when
        // the user clicks anywhere outside the panel.
        var overlay = Theme.Image(_w.Overlay, MenuName, Color.clear);
        overlay.raycastTarget = true;
        _dialog = overlay.rectTransform; Theme.Fill(_dialog);
        var off = overlay.gameObject.AddComponent<Button>();
        off.transition = Selectable.Transition.None;
        off.onClick.AddListener(Close);

        var box = Theme.Image(_dialog, "Panel", Theme.Panel);
        box.raycastTarget = true;
        Theme.Frame(box, Theme.Bronze, 1);
        _panel = box.rectTransform;
        _panel.pivot = Vector2.zero;
        _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
        // GetWorldCorners lists bottom-left, top-left, top-right, bottom-right, so corners[1] is
        // the Preset button's top-left; with the pivot at zero the panel's bottom-left sits 6
        // units above it.
        var corners = new Vector3[4];
        _w.PresetButton.GetWorldCorners(corners);
        var below = _dialog.InverseTransformPoint(corners[1]);
        _panel.anchoredPosition = new Vector2(below.x, below.y + 6f);

        var col = box.gameObject.AddComponent<VerticalLayoutGroup>();
        col.padding = new RectOffset(6, 6, 6, 6);
        col.spacing = 2f;
        col.childControlWidth = col.childControlHeight = true;
        col.childForceExpandWidth = true; col.childForceExpandHeight = false;
        var fit = box.gameObject.AddComponent<ContentSizeFitter>();
        // Fitting both axes to preferred size makes the panel as wide as its 250-wide items plus
        // padding and as tall as the four rows.
        fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Save and Load open screens that close the menu themselves through Dialog; Copy shows no
        // screen, so it closes the menu explicitly; Paste previews whatever text the system
        // clipboard holds.
        Item(col.transform, SettingsText.SaveToFile, () => Export(m));
        Item(col.transform, SettingsText.LoadFromFile, () => Files(m));
        Item(col.transform, SettingsText.CopyText, () => { Close(); Copy(m); });
        Item(col.transform, SettingsText.PasteText, () => Import(m, GUIUtility.systemCopyBuffer, null));
    }

    private static void Item(Transform parent, string label, Action click)
    {
        var image = Theme.Image(parent, "Button " + SettingsText.English(label), Color.white);
        image.raycastTarget = true;
        var b = image.gameObject.AddComponent<Button>();
        b.targetGraphic = image;
        var colors = b.colors;
        colors.normalColor = Color.clear;
        // Colour multiplication is per channel, so this keeps the theme's selected tint and
        // doubles its alpha for pressed, selected and hovered items.
        colors.selectedColor = colors.pressedColor = Theme.Selected * new Color(1f, 1f, 1f, 2f);
        colors.highlightedColor = colors.selectedColor;
        colors.fadeDuration = 0.05f;
        b.colors = colors;
        b.onClick.AddListener(() => click());
        Theme.Size(image, 250f, 34f, -1f);
        var t = Theme.Text(image.transform, label, 17f, Theme.Label, false, TextAlignmentOptions.Left);
        Theme.Fill(t.rectTransform);
        t.margin = new Vector4(12f, 0f, 12f, 0f);
    }

    private void Copy(ModModel m)
    {
        // The quick copy always leaves machine-dependent settings out and names the preset after
        // the mod.
        GUIUtility.systemCopyBuffer = PresetText.Write(PresetPlan.Export(m.Records(), m.Guid, m.Version, m.Name + " preset", false));
        _w.Note(SettingsText.Copied, false);
    }

    // ── export: name and file, or copy ─────────────────────────────────────
    public void Export(ModModel m)
    {
        // The name field and the machine checkbox feed the local function text() at click time, so
        // Save and Copy always use the current name and checkbox state.
        var box = Dialog(SettingsText.Export + " · " + m.Name, 560f);
        Theme.Text(box.transform, SettingsText.Name, 15f, Theme.Muted, false, TextAlignmentOptions.Left);
        var name = Theme.Input(box.transform, "", -1f, 30f, 17f);
        name.text = m.Name + " preset";
        var machine = false;
        Check(box.transform, SettingsText.IncludeMachine, false, on => machine = on);
        var said = Theme.Text(box.transform, "", 15f, Theme.Muted, false, TextAlignmentOptions.Left);
        said.name = "Said";
        said.textWrappingMode = TextWrappingModes.Normal;
        // Said reports where the file went, a copy, or an error message; its minimum height keeps
        // the buttons from jumping when text appears.
        Theme.Size(said, -1f, -1f, -1f).minHeight = 40f;

        var row = Buttons(box.transform);
        // Save is the main button, so Enter saves. Folder creation and writing run inside the
        // handler; a failure such as a permission error is shown in Said in the error colour
        // instead of escaping.
        Main(Theme.Button(row.transform, SettingsText.SaveFile, () =>
        {
            try
            {
                var folder = Folder(m);
                Directory.CreateDirectory(folder);
                // A file with the same cleaned name is overwritten without asking.
                var path = Path.Combine(folder, FileName(name.text) + ".cfg");
                File.WriteAllText(path, text());
                said.color = Theme.Muted;
                said.text = string.Format(SettingsText.Saved, path);
            }
            catch (Exception e) { said.color = Theme.Error; said.text = e.Message; }
        }, 0f, 32f));
        Theme.Button(row.transform, SettingsText.CopyText, () =>
        {
            GUIUtility.systemCopyBuffer = text();
            said.color = Theme.Muted;
            said.text = SettingsText.Copied;
        }, 0f, 32f);
        // An empty Gap rect is placed between the copy and cancel buttons.
        Theme.Size(Theme.Rect(row.transform, "Gap"), 0f, 0f, 1f);
        Theme.Button(row.transform, SettingsText.Cancel, Close, 0f, 32f);
        name.ActivateInputField();

        string text() => PresetText.Write(PresetPlan.Export(m.Records(), m.Guid, m.Version, name.text.Trim(), machine));
    }

    // ── load: choose a file or paste, preview, apply ───────────────────────
    private void Files(ModModel m)
    {
        var box = Dialog(SettingsText.Presets + " · " + m.Name, 520f);
        // Files are listed newest first by last write time; a missing folder is treated the same
        // as an empty one.
        var files = Directory.Exists(Folder(m))
            ? Directory.GetFiles(Folder(m), "*.cfg").OrderByDescending(File.GetLastWriteTimeUtc).ToArray()
            : Array.Empty<string>();
        if (files.Length == 0)
        {
            // With nothing saved yet, the message names the folder so the user knows where presets
            // are expected.
            var t = Theme.Text(box.transform, string.Format(SettingsText.NoPresets, Folder(m)), 16f, Theme.Muted,
                false, TextAlignmentOptions.Left);
            t.textWrappingMode = TextWrappingModes.Normal;
        }
        else
        {
            var list = Box(box.transform, "Files", out var room);
            list.GetComponent<VerticalLayoutGroup>().spacing = 4f;
            foreach (var file in files)
            {
                // The file is read only when its button is clicked; a read failure is passed to
                // Import as readError, which shows it in place of a preview.
                var button = Theme.Button(list, Path.GetFileNameWithoutExtension(file), () =>
                {
                    string text;
                    try { text = File.ReadAllText(file); }
                    catch (Exception e) { Import(m, null, e.Message); return; }
                    Import(m, text, null);
                }, 0f, 32f);
                button.name = "File " + Path.GetFileNameWithoutExtension(file);
                var label = button.GetComponentInChildren<TextMeshProUGUI>();
                label.alignment = TextAlignmentOptions.Left;
                label.margin = new Vector4(8f, 0f, 8f, 0f);
            }
            FitBox(list, room, 360f);
        }
        var buttons = Buttons(box.transform);
        Theme.Size(Theme.Rect(buttons.transform, "Gap"), 0f, 0f, 1f);
        Theme.Button(buttons.transform, SettingsText.Cancel, Close, 0f, 32f);
    }

    /// <summary>
    /// Public entry point: every import starts with machine-dependent settings withheld.
    /// </summary>
    public void Import(ModModel m, string text, string readError = null) => Import(m, text, readError, false);

    private void Import(ModModel m, string text, string readError, bool applyMachine)
    {
        var box = Dialog(SettingsText.Import + " · " + m.Name, 660f);
        var error = readError;
        Preset preset = null;
        List<PresetChange> changes = null;
        // Planning runs only if no read error came in and the text parses. It binds settings
        // without the final flag and checks each value against the mod's config entry through
        // Valid.
        if (error == null && PresetText.TryRead(text, out preset, out error))
            PresetPlan.TryPlan(preset, m.Guid, m.Records(), applyMachine,
                (s, k) => m.Bind(s, k, false), (s, k, v) => Valid(m, s, k, v), out changes, out error);
        // The preset's name is shown as a heading only when parsing and planning both succeeded
        // and the name is not empty.
        var title = preset != null && changes != null && !string.IsNullOrEmpty(preset.Name) ? preset.Name : null;
        if (title != null) Theme.Text(box.transform, title, 20f, Theme.Label, true, TextAlignmentOptions.Left);
        var list = Box(box.transform, "Changes", out var room);
        var row = Buttons(box.transform);

        if (changes == null)
        {
            // A failed read, parse or plan leaves changes null and shows the error, or "?" if none
            // was given.
            var t = Theme.Text(list, error ?? "?", 16f, Theme.Error, false, TextAlignmentOptions.Left);
            t.name = "Error";
            t.textWrappingMode = TextWrappingModes.Normal;
        }
        else
        {
            // Machine-dependent changes are split off into their own block: skipped ones always,
            // and when applying them, the machine ones that would apply, so they stay grouped
            // under the machine header.
            var shown = changes.Where(c => c.Kind != ChangeKind.MachineSkipped
                && (!applyMachine || !IsMachine(m, c))).ToList();
            var withholding = changes.Where(c => c.Kind == ChangeKind.MachineSkipped
                || (applyMachine && IsMachine(m, c))).ToList();
            if (!shown.Any(Applies) && !withholding.Any(Applies))
                Theme.Text(list, SettingsText.NoChanges, 16f, Theme.Muted, false, TextAlignmentOptions.Left);
            Changes(m, list, shown);
            // The machine block appears only for presets marked Machine, and stays visible after
            // opting in so the checkbox can be turned off again.
            if (preset.Machine && (withholding.Count > 0 || applyMachine))
            {
                SettingRows.Header(list, SettingsText.MachineBlock);
                // Toggling rebuilds the whole screen from the same text with the new choice, since
                // the plan itself depends on applyMachine.
                Check(list, SettingsText.ApplyMachine, applyMachine, on => Import(m, text, null, on));
                foreach (var c in withholding) Line(m, list, c, 0);
            }
            var apply = changes;
            // Apply hands the full planned list to the Writer, closes, and rebuilds the settings
            // pages if the model became stale; it stays disabled unless at least one change
            // applies.
            Main(Theme.Button(row.transform, SettingsText.Apply, () =>
            {
                _w.Host.Writer.Apply(m, apply);
                Close();
                if (m.Stale) SettingsParts.Refresh(_w);
            }, 0f, 32f)).interactable = changes.Any(Applies);
        }
        Theme.Size(Theme.Rect(row.transform, "Gap"), 0f, 0f, 1f);
        Theme.Button(row.transform, SettingsText.Cancel, Close, 0f, 32f);
        FitBox(list, room, 440f);
    }

    /// <summary>
    /// Set, Reset and Unbound are real changes; Unknown, Invalid and MachineSkipped are shown for
    /// information only.
    /// </summary>
    private static bool Applies(PresetChange c) =>
        c.Kind == ChangeKind.Set || c.Kind == ChangeKind.Reset || c.Kind == ChangeKind.Unbound;

    private static bool IsMachine(ModModel m, PresetChange c)
    {
        // A visible item's own Machine flag wins; otherwise hidden settings are checked, and a key
        // found in neither counts as not machine-dependent.
        var known = m.Find(c.Section, c.Key);
        return known?.Machine ?? m.Hidden.Any(h => h.Section == c.Section && h.Key == c.Key && h.Machine);
    }

    private static bool Valid(ModModel m, string section, string key, string text)
    {
        // Keys with no config entry pass; otherwise the text must be acceptable to SettingWriter
        // for that entry.
        var e = SettingWriter.Entry(m.Config, section, key);
        return e == null || SettingWriter.Valid(e, text);
    }

    /// <summary>The changes to apply, grouped by tab and then by item; each item's changes fold
    /// under one heading.</summary>
    private void Changes(ModModel m, RectTransform list, List<PresetChange> changes)
    {
        // Changes are grouped by tab title first, then by the page item that owns each key.
        foreach (var tab in changes.GroupBy(c => TabTitle(m, c.Section, c.Key)))
        {
            SettingRows.Header(list, tab.Key);
            foreach (var word in tab.GroupBy(c => _pages.ItemOf(c.Section, c.Key) ?? "\u0001" + c.Key))
            {
                if (word.Key[0] == '\u0001') { foreach (var c in word) Line(m, list, c, 0); continue; }
                var many = word.ToList();
                var fold = Theme.Button(list, word.Key + " · "
                    + (many.Count == 1 ? SettingsText.OneChange : string.Format(SettingsText.Changes, many.Count)),
                    null, 0f, 30f);
                fold.name = "Fold " + word.Key;
                var heading = fold.GetComponentInChildren<TextMeshProUGUI>();
                heading.alignment = TextAlignmentOptions.Left;
                heading.margin = new Vector4(8f, 0f, 8f, 0f);
                // Each item's lines go in a column under its heading, indented by 18 and hidden
                // until the heading is clicked, which toggles it.
                var open = Theme.Column(list, "Open " + word.Key, 2f);
                foreach (var c in many) Line(m, open.transform, c, 18);
                open.gameObject.SetActive(false);
                fold.onClick.AddListener(() => open.gameObject.SetActive(!open.gameObject.activeSelf));
            }
        }
    }

    private static string TabTitle(ModModel m, string section, string key)
    {
        // The title falls back from the item's tab, to the first tab for that section, to the raw
        // section name.
        return m.Find(section, key)?.Tab?.Title
            ?? m.Tabs.FirstOrDefault(t => t.Section == section)?.Title ?? section;
    }

    private static void Line(ModModel m, Transform list, PresetChange c, int indent)
    {
        var item = m.Find(c.Section, c.Key);
        var name = item?.Title ?? c.Key;
        // A Set on an item titled Speed reads "Speed 1 → 2"; an Unbound change has no old value,
        // so it shows only the new one.
        string text = c.Kind switch
        {
            ChangeKind.Unknown => name + " · " + SettingsText.Unknown,
            ChangeKind.Invalid => name + " " + Short(c.To) + " · " + SettingsText.Invalid,
            ChangeKind.Unbound => name + " → " + ir(c.To),
            _ => name + " " + ir(c.From) + " → " + ir(c.To),
        };
        // Raw values go through the item's Shown, when the item is known, so the preview shows the
        // same wording as the settings page.
        string ir(string v) => Short(item != null && v != null ? item.Shown(v) : v);
        var t = Theme.Text(list, text, 16f,
            c.Kind == ChangeKind.Unknown || c.Kind == ChangeKind.Invalid || c.Kind == ChangeKind.MachineSkipped
                ? Theme.Muted : Theme.Label, false, TextAlignmentOptions.Left);
        t.name = "Change " + c.Section + "/" + c.Key;
        t.margin = new Vector4(6f + indent, 0f, 0f, 0f);
        Theme.Size(t, -1f, 26f, -1f);
    }

    /// <summary>
    /// Strings over 40 characters keep their first 39 plus an ellipsis, so a 50-character value
    /// becomes 40; null becomes empty.
    /// </summary>
    private static string Short(string s) => s != null && s.Length > 40 ? s.Substring(0, 39) + "…" : s ?? "";

    private VerticalLayoutGroup Dialog(string title, float width)
    {
        Close();
        // Unlike the menu, the dimmed overlay has no click-to-close; the screen goes away only
        // through its buttons or Close.
        var overlay = Theme.Image(_w.Overlay, "Preset dialog", new Color(0, 0, 0, 0.55f));
        overlay.raycastTarget = true;
        _dialog = overlay.rectTransform; Theme.Fill(_dialog);

        var box = Theme.Image(_dialog, "Panel", Theme.Panel);
        box.raycastTarget = true;
        Theme.Frame(box, Theme.Bronze, 1);
        _panel = box.rectTransform;
        _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
        _panel.pivot = new Vector2(0.5f, 0.5f);
        // Width is capped at the overlay width minus 80, so 660 on a 600-wide overlay gives 520.
        _panel.sizeDelta = new Vector2(Mathf.Min(width, _w.Overlay.rect.width - 80f), 0f);
        var col = box.gameObject.AddComponent<VerticalLayoutGroup>();
        col.padding = new RectOffset(20, 20, 16, 18);
        col.spacing = 10f;
        col.childControlWidth = col.childControlHeight = true;
        col.childForceExpandWidth = true;
        col.childForceExpandHeight = false;
        var fit = box.gameObject.AddComponent<ContentSizeFitter>();
        // Only height is fitted; the width stays the one set just above.
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        Theme.Text(col.transform, title, 24f, Theme.Accent, true, TextAlignmentOptions.Left);
        return col;
    }

    /// <summary>A scrolling list whose height FitBox sets once its rows are in.</summary>
    private static RectTransform Box(Transform parent, string name, out LayoutElement room)
    {
        var list = Theme.Rect(parent, name);
        // The list starts 60 high as a placeholder until its rows exist.
        room = Theme.Size(list, -1f, 60f, -1f);
        return Theme.Scroll(list, out _, false);
    }

    private void FitBox(RectTransform list, LayoutElement room, float most)
    {
        // The panel is rebuilt first so the list has its final width, then the list, before its
        // preferred height is read.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_panel);
        LayoutRebuilder.ForceRebuildLayoutImmediate(list);
        var h = LayoutUtility.GetPreferredHeight(list);
        // The cap follows the screen: with most 440 and an overlay 600 high it is min(440, 340) =
        // 340; on a 300-high overlay it is raised to the floor of 120. Heights below 40 are raised
        // to 40.
        var cap = Mathf.Max(120f, Mathf.Min(most, _w.Overlay.rect.height - 260f));
        room.preferredHeight = room.minHeight = Mathf.Clamp(h, 40f, cap);
    }

    /// <summary>
    /// Whatever button was marked last becomes the one Enter presses.
    /// </summary>
    private Button Main(Button button) { _main = Theme.Main(button); return button; }

    private static HorizontalLayoutGroup Buttons(Transform parent)
    {
        var row = Theme.Row(parent, "Buttons", 8f, TextAnchor.MiddleLeft);
        Theme.Size(row, -1f, 32f, -1f);
        return row;
    }

    private static void Check(Transform parent, string label, bool on, Action<bool> changed)
    {
        var row = Theme.Row(parent, "Check " + label, 10f, TextAnchor.MiddleLeft);
        Theme.Size(row, -1f, 30f, -1f);
        // The clear Image makes the whole row clickable, and the box's own hit area ignores rays
        // so clicks reach the row's Button.
        var hit = row.gameObject.AddComponent<Image>();
        hit.color = Color.clear;
        hit.raycastTarget = true;
        var box = OnOff.Check(row.transform, 22f);
        box.Hit.raycastTarget = false;
        box.Show(on);
        Theme.Text(row.transform, label, 16f, Theme.Label, false, TextAlignmentOptions.Left);
        // now holds the checkbox state between clicks; each click flips it, redraws the box and
        // reports the new value.
        var now = on;
        var button = row.gameObject.AddComponent<Button>();
        button.transition = Selectable.Transition.None;
        button.onClick.AddListener(() => { now = !now; box.Show(now); changed(now); });
    }
}
