namespace BrateRix.Shared;

using System.Collections.Generic;
using System.Linq;

/// <summary>What to do with one value a preset holds.</summary>
internal enum ChangeKind
{
    Set,
    Reset,
    Unbound,
    Unknown,
    Invalid,
    MachineSkipped,
}

/// <summary>One step of a preset plan: the setting, its value before and after, and what happens to it.</summary>
internal sealed class PresetChange
{
    public string Section;
    public string Key;
    public string From;
    public string To;
    public ChangeKind Kind;
}

/// <summary>
/// A snapshot of a mod's settings, kept in a file of its own and shared at will.
/// </summary>
internal sealed class Preset
{
    /// <summary>The mod the preset is for, its version and the preset's name.</summary>
    public string Mod;
    public string Version;
    public string Name;

    /// <summary>Whether the preset carries the settings of the world's host, or left them out.</summary>
    public bool Machine;

    /// <summary>The values to make, the section, the key and the value's own text, in the mod's order.</summary>
    public List<(string Section, string Key, string Value)> Values = [];
}

/// <summary>
/// A preset's text form: a head of comments with the preset's own parts, then the sections and their keys.
/// </summary>
internal static class PresetText
{
    /// <summary>Writes a preset out, with its own parts as the comments of its head.</summary>
    public static string Write(Preset p)
    {
        // The head's parts go out as "# tag = value" lines, the same " = " form TryRead splits its
        // head tags on.
        var sb = new System.Text.StringBuilder();
        sb.Append("## Mod settings preset\n");
        sb.Append("# mod = ").Append(p.Mod).Append('\n');
        sb.Append("# version = ").Append(p.Version).Append('\n');
        sb.Append("# name = ").Append(p.Name).Append('\n');
        sb.Append("# machine = ").Append(p.Machine ? "yes" : "no").Append('\n');
        // Starts null so the first value's section gets a header. A section is written again
        // whenever adjacent values differ in section, so a section's values out of order get a
        // second header, and TryRead reads both under that one section.
        string current = null;
        foreach ((string section, string key, string value) in p.Values)
        {
            if (section != current)
            {
                // The blank line sets each section off from the head or the section before it.
                sb.Append('\n').Append('[').Append(section).Append("]\n");
            }

            current = section;
            sb.Append(key).Append(" = ").Append(value).Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>Reads a preset out of its text, the head's comments as its parts, a later value of a key taking the key's place rather than a second line of it.</summary>
    public static bool TryRead(string text, out Preset preset, out string error)
    {
        preset = null;
        error = null;
        if (text == null)
        {
            error = SettingsLanguage.Pick("The preset is empty.", "Пресет пуст.");
            return false;
        }

        Preset p = new();
        var place = new Dictionary<(string, string), int>();
        string section = null;
        bool head = true;
        // CRLF, lone CR and LF all split alike, so n + 1 is the line number the errors report.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int n = 0; n < lines.Length; n++)
        {
            string line = lines[n].Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith("#"))
            {
                // Comments count as the head's parts only before the first other line; a later "#"
                // line is skipped, so a key starting with "#" can never be read.
                if (!head)
                {
                    continue;
                }

                string word = line.TrimStart('#').Trim();
                // Head tags need spaces round the "=": "# mod=x" is skipped and leaves the mod
                // unset.
                int eq = word.IndexOf(" = ", System.StringComparison.Ordinal);
                if (eq < 0)
                {
                    continue;
                }

                string tag = word.Substring(0, eq).Trim();
                // 3 is the length of " = ".
                string body = word.Substring(eq + 3).Trim();
                switch (tag)
                {
                    case "mod": p.Mod = body; break;
                    case "version": p.Version = body; break;
                    case "name": p.Name = body; break;
                    // Anything but exactly "yes" reads as no.
                    case "machine": p.Machine = body == "yes"; break;
                }

                continue;
            }

            head = false;
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }

            // The first "=" splits, so a value may hold "=" but a key cannot; an empty key (at ==
            // 0) is an error.
            int at = line.IndexOf('=');
            if (at <= 0)
            {
                error = string.Format(SettingsLanguage.Pick("Line {0} is not \"Key = value\": {1}", "Строка {0} не вида «Ключ = значение»: {1}"), n + 1, line);
                return false;
            }

            if (section == null)
            {
                error = string.Format(SettingsLanguage.Pick("Line {0} comes before any [Section]: {1}", "Строка {0} стоит раньше любого [Раздела]: {1}"), n + 1, line);
                return false;
            }

            (string, string, string) pair = (section, line.Substring(0, at).Trim(), line.Substring(at + 1).Trim());

            // A repeated key keeps its first place and takes the later value: "a = 1", "b = 2", "a
            // = 3" reads as a = 3, b = 2.
            if (place.TryGetValue((pair.Item1, pair.Item2), out int found))
            {
                p.Values[found] = pair;
            }
            else
            {
                place[(pair.Item1, pair.Item2)] = p.Values.Count;
                p.Values.Add(pair);
            }
        }

        // The mod is the one required part; TryPlan matches presets on it.
        if (string.IsNullOrEmpty(p.Mod))
        {
            error = SettingsLanguage.Pick("The preset does not say which mod it is for (# mod = ...).", "В пресете не сказано, для какого он мода (# mod = ...).");
            return false;
        }

        preset = p;
        return true;
    }
}

/// <summary>
/// The two directions between a mod's settings and a preset.
/// </summary>
internal static class PresetPlan
{
    /// <summary>The mod's settings as one preset: every shown value that moved off its default, the host's settings only when asked for.</summary>
    public static Preset Export(System.Collections.Generic.IEnumerable<SettingRecord> all, string mod, string version, string name, bool includeMachine)
    {
        return new Preset
        {
            Mod = mod,
            Version = version,
            Name = name,
            Machine = includeMachine,
            Values = all
                .Where(r => r.Changed && !r.Hidden && (includeMachine || !r.Machine))
                .Select(r => (r.Section, r.Key, r.ValueText))
                .ToList(),
        };
    }

    /// <summary>
    /// What a preset does to a mod: values set, changed values the preset does not hold reset to their defaults, the host's settings skipped unless applied with them, invalid values reported and reset, keys the mod does not know listed apart. Returns false, with the reason, when the preset is for another mod.
    /// </summary>
    public static bool TryPlan(Preset p, string mod, System.Collections.Generic.IReadOnlyList<SettingRecord> all, bool applyMachine, System.Func<string, string, bool> canBind, System.Func<string, string, string, bool> valid, out List<PresetChange> plan, out string error)
    {
        plan = null;
        error = null;
        // Ordinal comparison: a mod name differing only in case counts as another mod.
        if (p.Mod != mod)
        {
            error = string.Format(SettingsLanguage.Pick("This preset is for {0}, not for this mod.", "Этот пресет для {0}, а не для этого мода."), p.Mod);
            return false;
        }

        var from = new Dictionary<(string, string), string>();
        foreach ((string section, string key, string value) in p.Values)
        {
            from[(section, key)] = value;
        }

        // Host settings are applied only when asked for and the preset says it carries them. A
        // preset written without them would otherwise reset every host setting as "not held".
        var doMachine = applyMachine && p.Machine;

        plan = [];
        var known = new HashSet<(string, string)>();
        foreach (var r in all)
        {
            // Recorded before the Hidden check, so a hidden key the preset holds is neither
            // applied nor listed as unknown.
            known.Add((r.Section, r.Key));
            if (r.Hidden)
            {
                continue;
            }

            bool holds = from.TryGetValue((r.Section, r.Key), out string text);
            if (r.Machine && !doMachine)
            {
                // A skipped host setting is reported only when the preset's value differs, and it
                // is never reset.
                if (holds && text != r.ValueText)
                {
                    plan.Add(Change(r.Section, r.Key, r.ValueText, text, ChangeKind.MachineSkipped));
                }
            }
            else if (!holds)
            {
                if (r.Changed)
                {
                    plan.Add(Change(r.Section, r.Key, r.ValueText, r.DefaultText, ChangeKind.Reset));
                }
            }
            else if (!valid(r.Section, r.Key, text))
            {
                plan.Add(Change(r.Section, r.Key, r.ValueText, text, ChangeKind.Invalid));
                // An invalid value is reported, then the setting is reset if it had moved, so one
                // key can take two steps in this order.
                if (r.Changed)
                {
                    plan.Add(Change(r.Section, r.Key, r.ValueText, r.DefaultText, ChangeKind.Reset));
                }
            }
            else if (text != r.ValueText)
            {
                plan.Add(Change(r.Section, r.Key, r.ValueText, text, ChangeKind.Set));
            }
        }

        foreach ((string section, string key, string text) in p.Values)
        {
            if (!known.Contains((section, key)))
            {
                // Keys the mod does not have: Unknown where they cannot be bound, Unbound where
                // they could be and the value is valid, Invalid otherwise. They have no current
                // value, so From is null. They come after the mod's own settings, in the preset's
                // order.
                ChangeKind why = !canBind(section, key) ? ChangeKind.Unknown : (valid(section, key, text) ? ChangeKind.Unbound : ChangeKind.Invalid);
                plan.Add(Change(section, key, null, text, why));
            }
        }

        return true;
    }

    private static PresetChange Change(string section, string key, string from, string to, ChangeKind kind)
    {
        return new PresetChange { Section = section, Key = key, From = from, To = to, Kind = kind };
    }
}
