/*
 * Builds the settings pages a mod declares in its record and draws them inside the window shell,
 * with a list of items on the left and a card for the chosen item on the right. When the shell
 * makes its tabs, each page is read into a PageModel, the settings its items hold are taken out of
 * the plain tabs, and one tab per page is added after them. Choosing an item rebuilds the card
 * through SettingRows, passing a note function that shows what each value comes to with its base
 * item. Marks redraws the changed dots, the chosen and hovered highlights and the changed count
 * whenever a setting changes or the choice moves. Reset and copy go through the host's
 * SettingWriter between Begin and End, with End in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrateRix.Shared;

// Settings pages whose items all share the same knobs. The left lists the items, the right edits the chosen
// one. An item can build on another by adding or multiplying that one's values, and the right shows the result.
internal sealed class PagePanel
{
    /// <summary>
    /// Width of the item list; the divider and the card are placed relative to it.
    /// </summary>
    const float ItemsWidth = 230;

    readonly WindowShell _w;
    readonly SettingRows _rows;

    /// <summary>
    /// The page on screen, or null before the first Show; Marks does nothing while it is null.
    /// </summary>
    PageModel _page;
    /// <summary>
    /// _chosen is the chosen item id and is kept across Show calls, _shown is the item whose
    /// weather is shown in the game, and _over is the hovered row.
    /// </summary>
    string _chosen, _shown, _over;
    List<PageItem> _items = new List<PageItem>();
    RectTransform _list, _card, _copy;
    TextMeshProUGUI _changed, _showLabel;
    /// <summary>
    /// Per item id: the changed dot, the title text and the row image whose colour is the
    /// highlight. Show clears it and ItemRow refills it.
    /// </summary>
    readonly Dictionary<string, (Image Mark, TextMeshProUGUI Title, Image Highlight)> _marks = new Dictionary<string, (Image, TextMeshProUGUI, Image)>();

    // The item title each setting held by a page belongs to.
    readonly Dictionary<(string Section, string Key), string> _heldBy = new Dictionary<(string, string), string>();
    /// <summary>
    /// Every page read by the last MakeTabs, searched by ItemOf.
    /// </summary>
    readonly List<PageModel> _pages = new List<PageModel>();

    /// <summary>
    /// Hooks the shell. Tabs are rebuilt on TabsMade. On close the copy box goes and any shown
    /// weather is stopped on the page that started it. Any setting change redraws the marks.
    /// </summary>
    public PagePanel(WindowShell w, SettingRows rows)
    {
        _w = w;
        _rows = rows;
        w.TabsMade += MakeTabs;
        w.Closed += () =>
        {
            CloseCopy();
            if (_shown != null)
            {
                _shownBy?.Show(null);
                _shown = null;
            }
        };
        rows.Changed += (_ => Marks());
    }

    void MakeTabs(WindowShell w)
    {
        // Both lookups are rebuilt from scratch, so pages from an earlier call are not kept. If
        // Record[6] is not an object array, no page tabs are added and the plain tabs stay whole.
        _heldBy.Clear();
        _pages.Clear();
        if (w.Mod?.Record[6] is not object[] pages) return;

        var held = new HashSet<(string Section, string Key)>();
        var read = new List<TabEntry>();

        foreach (object page in pages)
        {
            var mod = w.Mod;
            // A page that Read turns into null is skipped. Texts go to mod.Say with a "page/"
            // prefix, and the plain text is the second argument.
            PageModel p = PageModel.Read(page, s => mod.Say("page/" + s, s));
            if (p == null) continue;
            _pages.Add(p);
            foreach (PageItem i in p.Items())
                for (int k = 0; k < p.Knobs.Length; k++)
                {
                    // Every knob of every item adds one (section, key) pair. If two items share a
                    // pair, the later title wins in _heldBy.
                    held.Add((i.Section, i.Key(k)));
                    _heldBy[(i.Section, i.Key(k))] = i.Title;
                }
            // The tab counts as changed while any held setting of any item is changed. This is
            // read afresh each time it is asked.
            read.Add(new TabEntry { Title = p.Title, Name = p.Name, Page = p, ChangedNow = () => p.Items().Any(i => i.Settings(_w.Mod).Any(s => s != null && s.Changed)) });
        }

        if (held.Count > 0) // settings held by a page are taken out of the plain tabs
            for (int t = w.Tabs.Count - 1; t >= 0; t--)
            {
                // Walking backwards keeps the indices of unvisited tabs valid when RemoveAt drops
                // one. Tabs holding no page setting are left as they are.
                SettingTab clone = w.Tabs[t].Settings;
                if (clone?.Items.Any(i => held.Contains((i.Section, i.Key))) != true) continue;
                // A new SettingTab is built rather than editing the old one. Groups left empty are
                // dropped, and a tab with no groups left is removed.
                var kept = new SettingTab { Section = clone.Section, Title = clone.Title, Name = clone.Name };
                foreach (SettingGroup g in clone.Groups)
                {
                    List<SettingItem> rest = g.Items.Where(i => !held.Contains((i.Section, i.Key))).ToList();
                    if (rest.Count > 0) kept.Groups.Add(new SettingGroup { Title = g.Title, Items = rest });
                }
                if (kept.Groups.Count == 0) w.Tabs.RemoveAt(t);
                else w.Tabs[t].Settings = kept;
            }
        // Page tabs go after all plain tabs, in record order.
        w.Tabs.AddRange(read);
    }

    // The item a setting belongs to: the one holding it, or else the key without its knob suffix.
    public string ItemOf(string section, string key)
    {
        if (_heldBy.TryGetValue((section, key), out string own)) return own;
        // Fallback example: key "Rain - Density" with knob "Density", in a section that holds page
        // settings, gives "Rain". The knob and the three characters of " - " are cut off. The
        // method returns null when neither way matches.
        foreach (PageModel p in _pages)
            foreach (string knob in p.Knobs)
                if (key.EndsWith(" - " + knob, StringComparison.Ordinal)
                    && _heldBy.Keys.Any(h => h.Section == section))
                    return key.Substring(0, key.Length - knob.Length - 3);
        return null;
    }

    /// <summary>
    /// Gives the index of the page tab whose item holds the setting, with that item's id in id.
    /// When no page holds it, the result is -1 and id is null. Only tabs with a Page are searched.
    /// </summary>
    public int TabOf(SettingItem s, out string id)
    {
        id = null;
        for (int t = 0; t < _w.Tabs.Count; t++)
            if (_w.Tabs[t].Page is PageModel page)
                foreach (PageItem i in page.Items())
                    for (int k = 0; k < page.Knobs.Length; k++)
                        if (i.Section == s.Section && i.Key(k) == s.Key) { id = i.Id; return t; }
        return -1;
    }

    // Remembers the item to choose, and chooses it now if its page is open.
    public void Go(string id)
    {
        _chosen = id;
        // When another tab is open, the id waits in _chosen and Show picks it up.
        if (_page != null && _w.Tab?.Page == _page) Choose(id);
    }

    // One settings page. The left lists its items under their group headers, the right the chosen one.
    public void Show(PageModel page)
    {
        _page = page;
        _items = page.Items();
        // A remembered id that is not on this page falls back to the first item. On an empty page
        // it becomes null.
        if (_chosen == null || _items.All(i => i.Id != _chosen))
            _chosen = _items.FirstOrDefault()?.Id;
        // Old entries are dropped before ItemRow adds this page's rows.
        _marks.Clear();

        RectTransform area = _w.ListArea;
        RectTransform left = Theme.Place(Theme.Rect(area, "Items"), 0, 0, 0, 1, 0, 0, -ItemsWidth, 0);
        Theme.Place(Theme.Image(area, "Divide", Theme.Line).rectTransform, 0, 0, 0, 1, ItemsWidth + 6, 0, -(ItemsWidth + 7), 0);
        _card = Theme.Place(Theme.Rect(area, "Card"), 0, 0, 1, 1, ItemsWidth + 16, 0, 0, 0);

        _list = Theme.Scroll(left, out _);
        _list.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(0, 4, 0, 8);
        Theme.Ground(_list.gameObject);
        // Now is read once here, for the "now" tag on the rows.
        string now = page.Now();

        string group = null;
        foreach (PageItem item in _items)
        {
            // A header is written each time the group changes, so items of one group must come
            // together. A group met twice gets two headers.
            if (item.Group != group)
            {
                group = item.Group;
                SettingRows.Header(_list, group ?? "");
            }
            ItemRow(item, now);
        }

        Card();
    }

    void ItemRow(PageItem item, string now)
    {
        // The clear image gives the row a raycast area for clicks and hover. Marks later sets its
        // colour as the highlight.
        Image row = Theme.Image(_list, "Item " + item.Id, UnityEngine.Color.clear);
        row.raycastTarget = true;
        Theme.Size(row, -1, 34, -1);

        var click = row.gameObject.AddComponent<Button>();
        click.transition = Selectable.Transition.None;
        click.onClick.AddListener(() => Choose(item.Id));

        row.gameObject.AddComponent<Hover>().Changed = over =>
        {
            // On leave, _over is cleared only if it still names this row. That way a leave
            // arriving after the next row's enter does not wipe that row's hover.
            _over = over ? item.Id : (_over == item.Id ? null : _over);
            Marks();
        };

        var line = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        line.padding = new RectOffset(6, 6, 0, 0);
        line.spacing = 7;
        line.childAlignment = TextAnchor.MiddleLeft;
        line.childControlWidth = line.childControlHeight = true;
        line.childForceExpandWidth = line.childForceExpandHeight = false;

        RectTransform mark = Theme.Rect(row.transform, "Mark");
        Theme.Size(mark, 12, 12, -1);
        Image dot = Theme.Diamond(mark, Theme.Ember, 7);
        dot.GetComponent<LayoutElement>().ignoreLayout = true;

        TextMeshProUGUI title = Theme.Text(row.transform, item.Title, 17, Theme.Label, align: TextAlignmentOptions.Left);
        Theme.Size(title, 0, -1, 1);

        // The tag shows only on a showable item whose id equals the page's Now value.
        if (item.Showable && now != null && now == item.Id)
        {
            Theme.Size(Theme.Image(row.transform, "Now", Theme.Ember, Theme.Round), 7, 7, -1);
            Theme.Text(row.transform, SettingsText.Now, 15, Theme.Ember, align: TextAlignmentOptions.Left);
        }

        _marks[item.Id] = (dot, title, row);
    }

    /// <summary>
    /// Null when _chosen is null or names no item of this page.
    /// </summary>
    PageItem Chosen => _items.FirstOrDefault(i => i.Id == _chosen);

    public void Choose(string id)
    {
        // The copy box lies over the old card, so it closes first.
        CloseCopy();
        _chosen = id;
        Card();
    }

    // The chosen item: its title and note, the item it builds on, its own settings and the buttons below.
    void Card()
    {
        WindowShell.Clear(_card);
        // Marks runs before the null check so the list highlight moves even when no item is
        // chosen.
        Marks();

        PageItem item = Chosen;
        if (item == null) return;
        ModModel model = _w.Mod;
        SettingItem[] knobs = item.Settings(model);
        // The base item is looked up on this page only. If BaseId is not found here, baseItem
        // stays null, and no chip and no sums are shown.
        PageItem baseItem = item.BaseId != null ? _items.FirstOrDefault(i => i.Id == item.BaseId) : null;

        Theme.Ground(Theme.Place(Theme.Rect(_card, "Head ground"), 0, 1, 1, 1, 0, -116, 0, 0).gameObject);
        RectTransform head = Theme.Place(Theme.Rect(_card, "Head"), 0, 1, 1, 1, 0, -108, 0, 0);
        var name = Theme.Text(head, item.Title, 26, Theme.Accent, true, TextAlignmentOptions.Left);
        Theme.Place(name.rectTransform, 0, 1, 1, 1, 0, -34, 0, 0);
        var note = Theme.Text(head, item.Note ?? "", 15, Theme.Muted, align: TextAlignmentOptions.Left);
        note.textWrappingMode = TextWrappingModes.Normal;
        Theme.Place(note.rectTransform, 0, 1, 1, 1, 0, -72, 0, 34);

        HorizontalLayoutGroup chips = Theme.Row(head, "Chips", 10);
        Theme.Place(chips.GetComponent<RectTransform>(), 0, 0, 1, 0, 0, 0, 0, -32);
        if (baseItem != null)
        {
            PageItem back = baseItem;
            Theme.Button(chips.transform, baseItem.Group + " › " + baseItem.Title, () => Choose(back.Id), 0, 32);
        }
        // Marks fills this with the changed count of this item.
        _changed = Theme.Text(chips.transform, "", 15, Theme.Muted, align: TextAlignmentOptions.Left);
        Theme.Size(_changed, 0, -1, 1);

        RectTransform rest = Theme.Place(Theme.Rect(_card, "Knobs"), 0, 0, 1, 1, 0, 44, 0, 116);
        var one = new SettingTab { Section = item.Section, Title = item.Title };
        var group = new SettingGroup();
        for (int k = 0; k < knobs.Length; k++)
            if (knobs[k] != null) group.Items.Add(knobs[k].Named(_page.KnobTitles[k]));
        one.Groups.Add(group);

        // Without a base item, the note function gives null for every row.
        _rows.Build(one, rest, baseItem == null ? _ => null : s => Sum(item, baseItem, s));

        HorizontalLayoutGroup buttons = Theme.Row(_card, "Buttons", 8);
        Theme.Place(buttons.GetComponent<RectTransform>(), 0, 0, 1, 0, 0, 4, 0, -36);
        // The show button appears only for showable items while the page reports a Now value. Its
        // label follows _shown.
        if (item.Showable && _page.Now() != null)
        {
            Button show = Theme.Shrinks(Theme.Button(buttons.transform,
                _shown == item.Id ? SettingsText.StopWeather : SettingsText.ShowWeather, () => ShowNow(item), 0, 32), 120);
            _showLabel = show.GetComponentInChildren<TextMeshProUGUI>();
        }
        Theme.Shrinks(Theme.Button(buttons.transform, SettingsText.CopyFrom, () => OpenCopy(item), 0, 32), 100);
        Theme.Shrinks(Theme.Button(buttons.transform, string.Format(SettingsText.Reset, item.Title), () => Reset(new[] { item }), 0, 32), 72).name = "Button Reset " + item.Id;

        // Run again so the new _changed text gets its count.
        Marks();
    }

    // What a setting of <paramref name="item"/> comes to with the item it builds on. A colour is multiplied,
    // a value either added or multiplied as the page says.
    string Sum(PageItem item, PageItem baseItem, SettingItem s)
    {
        // k is the knob whose key matches s; with duplicate keys the last one wins. The method
        // returns null when s is not a knob of the item, or when the base item lacks that knob's
        // setting.
        int k = -1;
        for (int i = 0; i < _page.Knobs.Length; i++) if (item.Key(i) == s.Key) k = i;
        if (k < 0) return null;
        SettingItem b = _w.Mod.Find(baseItem.Section, baseItem.Key(k));
        if (b == null) return null;

        if (s.Entry.BoxedValue is Color by && b.Entry.BoxedValue is Color bx)
        {
            // Example: a base red of 0.5 times an own red of 0.8 gives 0.4. Alpha is always 1.
            var sum = new Color(bx.r * by.r, bx.g * by.g, bx.b * by.b, 1);
            return "× " + baseItem.Title + " #" + ColorUtility.ToHtmlStringRGB(bx) + " → #" + ColorUtility.ToHtmlStringRGB(sum);
        }

        // Other values are read as floats in the invariant culture.
        float f = Convert.ToSingle(s.Entry.BoxedValue, CultureInfo.InvariantCulture);
        float bs = Convert.ToSingle(b.Entry.BoxedValue, CultureInfo.InvariantCulture);
        if (_page.Combine[k] == "add")
        {
            // Example: base 0.30 plus own -0.10 shows +0.30 and +0.20. The result is clamped to
            // s's range only when Min is below Max.
            float n = Mathf.Clamp(bs + f, s.Min < s.Max ? s.Min : float.MinValue, s.Min < s.Max ? s.Max : float.MaxValue);
            return string.Format(SettingsText.With, baseItem.Title, Signed(bs), Signed(n));
        }
        // Example: base 1.50 times own 2 shows "× Title 1.50 → 3.00".
        return "× " + baseItem.Title + " " + bs.ToString("0.00", CultureInfo.InvariantCulture) + " → " + (bs * f).ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The format has positive, negative and zero sections: 0.3 gives "+0.30", -0.25 gives "-0.25"
    /// and 0 gives "0.00".
    /// </summary>
    static string Signed(float v) => v.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture);

    // Which items are changed, in ember, and which one is chosen or hovered.
    void Marks()
    {
        if (_page == null) return;
        ModModel model = _w.Mod;
        foreach (PageItem item in _items)
        {
            // Items without a row, or whose dot image is gone, are skipped.
            if (!_marks.TryGetValue(item.Id, out var m) || m.Mark == null) continue;
            m.Mark.enabled = item.Settings(model).Any(s => s != null && s.Changed);
            bool chosen = item.Id == _chosen;
            // Chosen wins over hovered.
            m.Highlight.color = chosen ? Theme.Selected : item.Id == _over ? Theme.Hovered : UnityEngine.Color.clear;
            m.Title.color = chosen ? Theme.Accent : Theme.Label;
        }
        PageItem c = Chosen;
        if (c != null && _changed != null)
        {
            SettingItem[] knobs = c.Settings(model);
            // The total is the page's knob count, null settings included, while the count takes
            // only the non-null changed ones.
            _changed.text = string.Format(SettingsText.ChangedOf, knobs.Count(x => x != null && x.Changed), _page.Knobs.Length);
        }
    }

    // Shows the item's weather in the game; a second press on the same item stops it.
    void ShowNow(PageItem item)
    {
        // Show(null) stops the weather.
        if (_shown == item.Id) { _page.Show(null); _shown = null; }
        else { _page.Show(item.Id); _shown = item.Id; _shownBy = _page; }
        if (_showLabel != null) _showLabel.text = _shown == item.Id ? SettingsText.StopWeather : SettingsText.ShowWeather;
    }

    PageModel _shownBy;

    // Sets the changed settings of the items back to their defaults, written together.
    public void Reset(IEnumerable<PageItem> items)
    {
        // End runs in the finally block, even when a Set throws.
        SettingWriter writer = _w.Host.Writer;
        writer.Begin(_w.Mod.Config);
        try
        {
            // Only changed settings are written, each with its default text. Null knobs are
            // skipped.
            foreach (PageItem item in items)
                foreach (SettingItem s in item.Settings(_w.Mod))
                    if (s != null && s.Changed) writer.Set(s.Entry, s.DefaultText);
        }
        finally { writer.End(); }
    }

    // Sets back every item of the open page.
    public void ResetPage() { if (_page != null) Reset(_items); }

    // A list of the other items to copy the chosen one's settings from.
    public bool CopyOpen => _copy != null && _copy.gameObject.activeSelf;
    /// <summary>
    /// Setting _copy to null lets CopyOpen and the next OpenCopy treat the box as closed.
    /// </summary>
    public void CloseCopy() { if (_copy != null) UnityEngine.Object.Destroy(_copy.gameObject); _copy = null; }

    void OpenCopy(PageItem to)
    {
        // Only one copy box exists at a time.
        CloseCopy();
        Image box = Theme.Image(_card, "Copy from", Theme.Hex(0x170F08));
        box.raycastTarget = true;
        Theme.Frame(box, Theme.Bronze);
        _copy = box.rectTransform;
        Theme.Place(_copy, 0, 0, 1, 1, 0, 44, 0, 0);

        RectTransform rows = Theme.Scroll(Theme.Fill(Theme.Rect(_copy, "List"), 8), out _);
        string group = null;
        foreach (PageItem item in _items)
        {
            // The target item is left out of its own list.
            if (item.Id == to.Id) continue;
            if (item.Group != group)
            {
                group = item.Group;
                SettingRows.Header(rows, group ?? "");
            }
            PageItem from = item;
            // from is a per-loop copy for the lambda. After the copy, the box closes.
            Button b = Theme.Button(rows, item.Title, () => { Copy(from, to); CloseCopy(); }, 0, 32);
            b.name = "Copy " + item.Id;
            b.GetComponentInChildren<TextMeshProUGUI>().alignment = TextAlignmentOptions.Left;
        }
    }

    void Copy(PageItem from, PageItem to)
    {
        ModModel model = _w.Mod;
        SettingItem[] a = from.Settings(model), b = to.Settings(model);
        SettingWriter writer = _w.Host.Writer;
        writer.Begin(model.Config);
        try
        {
            // Settings pair up by knob index, up to the shorter array. A pair with a null side is
            // skipped, and the source's text is written into the target's entry.
            for (int k = 0; k < a.Length && k < b.Length; k++)
                if (a[k] != null && b[k] != null) writer.Set(b[k].Entry, a[k].Text);
        }
        finally { writer.End(); }
    }
}
