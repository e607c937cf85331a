using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrateRix.Shared;

// The selected setting in full, in the window's details: its title and what it does, whether it
// acts, its value against its default, the editor of its kind where there is one, its value as
// text, and Default and Undo for it alone.
internal sealed class DetailPanel
{
    readonly WindowShell _w;
    SettingItem _item;
    TextMeshProUGUI _state, _idle, _refused;
    TMP_InputField _text;
    Button _default, _undo;

    /// <summary>Draws the editor of the setting's kind into the area; false where the kind has none.</summary>
    public Func<SettingItem, RectTransform, bool> DrawEditor;

    /// <summary>Set by the editor drawn, run on every refresh so the editor follows the value.</summary>
    public Action Changed;

    public DetailPanel(WindowShell w)
    {
        _w = w;
        // Undo's state follows every step the writer closes, clears or takes back.
        w.Host.Writer.Changed += Refresh;
        w.Closed += () => { _item = null; Changed = null; };
    }

    // The entries the setting shows as one: it with its partner or its switch.
    List<ConfigEntryBase> Entries => _item.Both.Select(b => b.Entry).ToList();

    public void Show(SettingItem item)
    {
        _item = item;
        Changed = null;
        _state = _idle = _refused = null;
        _text = null;
        _default = _undo = null;
        WindowShell.Clear(_w.DetailArea);
        if (item == null) return;

        var col = Theme.Column(_w.DetailArea, "Detail", 8f);
        Theme.Fill(col.GetComponent<RectTransform>(), 6f);
        Say(col, item.PairTitle ?? item.Title, Theme.HeadText, Theme.Accent, true);
        Say(col, item.Section + " › " + item.Key, Theme.MetaText, Theme.Muted);
        Say(col, item.Description, Theme.BodyText, Theme.Label);
        if (item.Both.Any(b => b.Restart)) Say(col, SettingsText.Restart, Theme.MetaText, Theme.Muted);
        if (item.Both.Any(b => b.Machine)) Say(col, SettingsText.Machine, Theme.MetaText, Theme.Muted);
        _idle = Say(col, "", Theme.MetaText, Theme.Ember);
        _state = Say(col, "", Theme.MetaText, Theme.Muted);

        var editor = Theme.Rect(col.transform, "Editor");
        if (DrawEditor == null || !DrawEditor(item, editor)) editor.gameObject.SetActive(false);

        Say(col, SettingsText.AsText, Theme.MetaText, Theme.Muted);
        _text = Theme.Input(col.transform, "", -1f, Theme.ControlHeight, Theme.InputText);
        _text.onEndEdit.AddListener(text =>
        {
            var shown = _item;
            // Text left as it was writes nothing; a refused text is said and the value in force
            // comes back into the box.
            if (shown == null || text == shown.Text) return;
            if (!_w.Host.Writer.Set(shown.Entry, text)) Refuse(shown, text);
            if (_text != null) _text.SetTextWithoutNotify(shown.Text);
        });
        _refused = Say(col, "", Theme.MetaText, Theme.Error);

        var buttons = Theme.Row(col.transform, "Buttons", 8f);
        Theme.Size(buttons, -1f, Theme.ButtonHeight, -1f);
        _default = Theme.Button(buttons.transform, SettingsText.Default, SetDefault, 0f, Theme.ButtonHeight);
        _undo = Theme.Button(buttons.transform, SettingsText.Undo, () => _w.Host.Writer.Revert(Entries), 0f, Theme.ButtonHeight);
        Refresh();
    }

    // Every entry of the setting back to its default, as one step.
    void SetDefault()
    {
        var writer = _w.Host.Writer;
        writer.Begin(_item.Entry.ConfigFile);
        try
        {
            foreach (var b in _item.Both)
                if (b.Changed) writer.Set(b.Entry, b.DefaultText);
        }
        finally { writer.End(); }
    }

    /// <summary>Says why a typed value was not taken, here and in the window's note.</summary>
    public void Refuse(SettingItem item, string text)
    {
        var said = string.Format(SettingsText.NotAValue, text, item.Shown(item.Text));
        _w.Note(said, true);
        if (_refused != null && _item != null && _item.Both.Contains(item)) _refused.text = said;
    }

    /// <summary>Shows the setting's value, state and buttons as they are now, and lets the editor follow.</summary>
    public void Refresh()
    {
        if (_item == null || _state == null) return;
        var off = _item.Off;
        _idle.text = off != null ? string.Format(SettingsText.Idle, off.PairTitle ?? off.Title) : "";
        _idle.gameObject.SetActive(off != null);
        _state.text = _item.Shown(_item.Text) + " · "
            + (_item.Both.Any(b => b.Changed) ? string.Format(SettingsText.Changed, _item.Shown(_item.DefaultText)) : SettingsText.Unchanged);
        if (!_text.isFocused) _text.SetTextWithoutNotify(_item.Text);
        _default.interactable = _item.Both.Any(b => b.Changed);
        _undo.interactable = _w.Host.Writer.CanRevert(Entries);
        Changed?.Invoke();
    }

    static TextMeshProUGUI Say(VerticalLayoutGroup col, string text, float size, Color color, bool title = false)
    {
        var t = Theme.Text(col.transform, text ?? "", size, color, title, TextAlignmentOptions.Left);
        t.textWrappingMode = TextWrappingModes.Normal;
        return t;
    }
}
