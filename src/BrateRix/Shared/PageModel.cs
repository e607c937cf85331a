using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateRix.Shared;

// A settings page as a mod hands it over, by place: [section, items, knobs, how each knob
// combines with the item it builds on, the item shown now, a way to show one]. The items are asked
// for afresh each time, so those the mod finds later show; each is [id, group, title, note, base
// id, section, stem, showable], and its settings are "stem - knob" in its section.
internal sealed class PageModel
{
    public string Name;
    public string Title;
    public string[] Knobs;
    public string[] KnobTitles;
    public string[] Combine;

    private Func<object[]> _items;
    private Func<string> _now;
    private Action<string> _show;
    private Func<string, string> _say;

    /// <summary>The page, its words put through say; null where the shape is not a page's.</summary>
    public static PageModel Read(object page, Func<string, string> say)
    {
        if (page is not object[] p || p.Length < 4 || p[0] is not string section || p[1] is not Func<object[]> items || p[2] is not string[] knobs)
            return null;
        var combine = p[3] as string[] ?? new string[0];
        return new PageModel
        {
            Name = section,
            Title = say(section),
            Knobs = knobs,
            KnobTitles = knobs.Select(say).ToArray(),
            // A knob the mod says nothing about multiplies.
            Combine = knobs.Select((_, k) => k < combine.Length ? combine[k] : "mul").ToArray(),
            _items = items,
            _now = p.Length > 4 ? p[4] as Func<string> : null,
            _show = p.Length > 5 ? p[5] as Action<string> : null,
            _say = say,
        };
    }

    /// <summary>The page's items as the mod lists them now; entries of the wrong shape are left out.</summary>
    public List<PageItem> Items()
    {
        var items = new List<PageItem>();
        foreach (object o in _items() ?? new object[0])
        {
            if (o is not object[] i || i.Length < 8 || i[0] is not string id || i[5] is not string section || i[6] is not string stem) continue;
            items.Add(new PageItem
            {
                Id = id,
                Group = i[1] is string g ? _say(g) : null,
                Title = _say(i[2] as string ?? id),
                Note = i[3] is string n ? _say(n) : null,
                BaseId = i[4] as string,
                Section = section,
                Stem = stem,
                Showable = i[7] is true,
                Knobs = Knobs,
            });
        }
        return items;
    }

    /// <summary>The id of the item the world shows now; null where there is no world.</summary>
    public string Now()
    {
        try { return _now?.Invoke(); }
        catch (Exception) { return null; }
    }

    /// <summary>Shows an item in the world; null stops showing it.</summary>
    public void Show(string id) => _show?.Invoke(id);
}

/// <summary>One item of a page: a set of settings, one per knob.</summary>
internal sealed class PageItem
{
    public string Id, Group, Title, Note, BaseId, Section, Stem;
    public bool Showable;
    public string[] Knobs;

    /// <summary>The key of the item's setting for knob k.</summary>
    public string Key(int k) => Stem + " - " + Knobs[k];

    /// <summary>The item's settings, knob by knob; null for one the mod has not bound.</summary>
    public SettingItem[] Settings(ModModel mod) =>
        Knobs.Select((_, k) => mod?.Find(Section, Key(k))).ToArray();
}
