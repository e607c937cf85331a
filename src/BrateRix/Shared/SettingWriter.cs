using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace BrateRix.Shared;

// The write side of the settings editor. Writes are grouped into steps. Each step records, per
// entry, the value it had when the step began. Undo puts those values back, however often the
// entry was written inside the step. Values go through BepInEx's own serialized text.
internal sealed class SettingWriter
{
    /// <summary>
    /// Set is true when this writer wrote the entry; false marks a cascade, an entry that moved
    /// during the step without being written here.
    /// </summary>
    private sealed class Change
    {
        public ConfigEntryBase Entry;
        public string          Before;
        public bool            Set;
    }

    private List<Change> _step;                                     // the step open now
    private List<(ConfigEntryBase, string)> _found;                 // values seen when the step began
    private ConfigFile _cfg;
    private bool _saveWas;

    private readonly List<List<Change>> _undo = new();              // most recent last
    public  bool InStep  => _cfg != null;
    public  event Action Changed;

    // ---- steps ------------------------------------------------------------------------------

    // Ends a step still open first. Saving on every set is switched off until End, and the
    // baseline of every entry in the file is taken.
    public void Begin(ConfigFile cfg)
    {
        // Closing the open step first restores its file's SaveOnConfigSet before _saveWas is
        // overwritten.
        if (_cfg != null) End();
        _cfg    = cfg;
        _saveWas = cfg.SaveOnConfigSet; cfg.SaveOnConfigSet = false;
        _step   = new();
        _found  = new();
        // The baseline covers every entry, not just written ones, so End can find entries moved as
        // a side effect.
        foreach (var kv in cfg) _found.Add((kv.Value, kv.Value.GetSerializedValue()));
    }

    // False when the text does not pass Valid; nothing is written then. Outside a step the write
    // is a step of its own.
    public bool Set(ConfigEntryBase e, string text)
    {
        if (!Valid(e, text)) return false;
        bool own = _cfg == null;
        if (own) Begin(e.ConfigFile);

        var before = e.GetSerializedValue();
        // Writing the same text records nothing.
        if (before != text)
        {
            // One Change per entry per step, however often it is written.
            var c = _step.Find(s => s.Entry == e);
            if (c == null) _step.Add(new Change { Entry = e, Before = before, Set = true });
            else c.Set = true;
            e.SetSerializedValue(text);
        }

        if (own) End();
        return true;
    }

    // Closes the step. Every change gets the value from when the step began. Entries that moved
    // without being written here are recorded too. Whatever ends up equal to its baseline is
    // dropped.
    public void End()
    {
        if (_cfg == null) return;
        // _cfg is cleared before anything else, so a second End, even from a Changed handler,
        // returns at once.
        var cfg  = _cfg; _cfg = null;
        cfg.SaveOnConfigSet = _saveWas;

        foreach (var (e, before) in _found)
        {
            var c = _step.Find(s => s.Entry == e);
            // The baseline replaces the value seen at the write, since a cascade earlier in the
            // step may have moved the entry first.
            if (c != null) { c.Before = before; continue; }                  // value until our one
            if (e.GetSerializedValue() != before)
                _step.Add(new Change { Entry = e, Before = before });        // a cascade
        }
        _found = null;
        // Written A, then B, then A again within one step leaves nothing to undo.
        _step.RemoveAll(s => s.Entry.GetSerializedValue() == s.Before);

        // An empty step is neither kept nor saved.
        if (_step.Count > 0)
        {
            _undo.Add(_step);
            if (_saveWas) cfg.Save();             // saving was held back during the step: save it once
        }
        _step = null;
        Changed?.Invoke();
    }

    // A preset's plan for one mod, written inside one step, so it is one undo entry.
    public void Apply(ModModel m, List<PresetChange> plan)
    {
        Begin(m.Config);
        try
        {
            foreach (var c in plan)
            {
                ConfigEntryBase e = c.Kind switch
                {
                    ChangeKind.Set or ChangeKind.Reset   => Entry(m.Config, c.Section, c.Key),
                    ChangeKind.Unbound                   => m.Bind(c.Section, c.Key, true) ? Entry(m.Config, c.Section, c.Key) : null,
                    _                                    => null
                };
                // A text that Valid rejects is passed over and the rest of the plan still applies.
                if (e != null) Set(e, c.To);
            }
        }
        finally { End(); }
    }

    // The changes to the given entries, newest step first. A step's cascades come along when it
    // wrote one of the entries and every write in it was to one of them.
    List<(List<Change>, Change)> Of(ICollection<ConfigEntryBase> entries)
    {
        var r = new List<(List<Change>, Change)>();                // step, change
        // Newest first, so Put writes the oldest Before last. If an entry went 1 to 2 in one step
        // and 2 to 3 in a later one, it ends at 1.
        for (int i = _undo.Count - 1; i >= 0; i--)
        {
            var step  = _undo[i];
            bool solo = step.TrueForAll(c => !c.Set || entries.Contains(c.Entry));
            foreach (var c in step)
            {
                if (!entries.Contains(c.Entry))
                {
                    // A cascade belongs to the request only when its step is solo and wrote one of
                    // the entries.
                    if (!solo || c.Set || !step.Exists(x => x.Set && entries.Contains(x.Entry))) continue;
                }
                r.Add((step, c));
            }
        }
        return r;
    }

    // True when Revert would put anything back.
    public bool CanRevert(ICollection<ConfigEntryBase> entries) => entries.Count > 0 && Of(entries).Count > 0;

    // Puts the recorded values back and removes those changes from the undo steps.
    public bool Revert(ICollection<ConfigEntryBase> entries)
    {
        // An open step is closed first so its changes can be reverted too.
        if (_cfg != null) End();
        var found = Of(entries);
        if (found.Count == 0) return false;
        Put(found.Select(o => o.Item2).ToList());
        foreach (var (step, c) in found) step.Remove(c);
        // Steps emptied by the removal are dropped.
        _undo.RemoveAll(s => s.Count == 0);
        Changed?.Invoke();
        return true;
    }

    // Writes the earlier values back with saving on set held off, then a second pass for any an
    // earlier write moved again. Afterwards each file saves once if it saves on set.
    static void Put(List<Change> changes)
    {
        var cfgs = changes.Select(c => c.Entry.ConfigFile).Distinct().ToList();
        var notice = cfgs.ToDictionary(f => f, f => f.SaveOnConfigSet);
        foreach (var f in cfgs) f.SaveOnConfigSet = false;
        try
        {
            foreach (var c in changes) c.Entry.SetSerializedValue(c.Before);
            var by = new Dictionary<ConfigEntryBase, string>();
            // The last Before per entry wins, which is the oldest value because the changes run
            // newest first.
            foreach (var c in changes) by[c.Entry] = c.Before;
            foreach (var kv in by)
                if (kv.Key.GetSerializedValue() != kv.Value) kv.Key.SetSerializedValue(kv.Value);
        }
        finally { foreach (var f in cfgs) f.SaveOnConfigSet = notice[f]; }
        // Saving waits until every write has gone through without throwing.
        foreach (var f in cfgs)
            if (notice[f]) f.Save();
    }

    // Closes any open step and drops every undo step.
    public void Clear()
    {
        End();
        _undo.Clear();
        Changed?.Invoke();
    }

    // Whether the text converts to the entry's type and passes its acceptable values: true
    // exactly when Set would write it. Range limits are not checked here.
    public static bool Valid(ConfigEntryBase e, string text)
    {
        if (text == null) return false;
        object v;
        try { v = TomlTypeConverter.ConvertToValue(text, e.SettingType); }
        catch (Exception)  { return false; }
        var acc = e.Description?.AcceptableValues;
        // Range types are matched by name prefix, so every AcceptableValueRange type passes
        // without a check.
        if (acc == null || acc.GetType().Name.StartsWith("AcceptableValueRange", StringComparison.Ordinal)) return true;
        try { return acc.IsValid(v); }
        catch (Exception)  { return false; }
    }

    // The entry, or null when the file has none under that section and key.
    internal static ConfigEntryBase Entry(ConfigFile cfg, string section, string key)
    {
        var def = new ConfigDefinition(section, key);
        // A missing key gives null instead of reaching the indexer.
        return cfg.ContainsKey(def) ? cfg[def] : null;
    }
}
