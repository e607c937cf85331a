using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BrateRix.Shared
{
    /// <summary>How a setting is edited: the control its row gets.</summary>
    enum SettingKind
    {
        Text,
        Toggle,
        Slider,
        IntSlider,
        Number,
        Choice,
        Curve,
        Color,
        Shortcut,
    }

    /// <summary>
    /// One setting, with what the settings window needs about it: where it
    /// lives, what it does in one line, how it is edited. Everything comes from
    /// the entry the mod bound its config with, through the Configuration
    /// Manager's attributes and the entry's own tags.
    /// </summary>
    sealed class SettingItem
    {
        public ConfigEntryBase Entry;

        public SettingKind Kind;

        public string Section;
        public string Key;
        public string Title;
        public string Description;

        /// <summary>
        /// Whether the entry is marked as the machine's own, by its tags or by the mod.
        /// </summary>
        public bool Machine;

        // The group heading the entry is listed under; null for none.
        public string Group;

        // Kept out of the tabs' groups: the master switch and the settings window key.
        public bool Apart;

        // Whether a change takes effect only after a restart, as the entry's tags declare.
        public bool Restart;

        // The value shown as automatic rather than as itself, as the entry's tags declare.
        public string Auto;

        // The toggle that must be on for the setting to act; null where nothing gates it.
        public SettingItem Needs;

        // The other end of a Low/High curve pair; the lead carries the shared title and
        // each end its own. Switch is the toggle shown with this setting, SwitchOf the
        // setting a toggle is shown with.
        public SettingItem Partner;
        public bool Lead;
        public string PairTitle, OwnTitle;
        public SettingItem Switch;
        public SettingItem SwitchOf;

        public SettingTab Tab;
        public float Min, Max;
        public string[] Options;
        public string[] OptionTitles;
        public CurveLimits Limits;
        public string XMeaning, YMeaning;

        // The default the mod computes for a section and key; where it is missing,
        // gives null or fails, the bound default is used.
        public Func<string, string, string> Defaults;

        /// <summary>
        /// Only a toggle holding true counts as on. Any other kind is never on, so it gates
        /// whatever names it as off.
        /// </summary>
        public bool On => Kind == SettingKind.Toggle && Entry.BoxedValue is bool b && b;

        /// <summary>Whether nothing in its chain is switched off.</summary>
        public bool Active => Off == null;

        /// <summary>The farthest switched-off toggle in the setting's chain of conditions,
        /// looked at up to sixteen deep.</summary>
        public SettingItem Off
        {
            get
            {
                SettingItem off = null;
                int guard = 0;
                // Later off toggles overwrite earlier ones, so the deepest wins. The guard bounds
                // the walk even if a chain loops.
                for (SettingItem step = Needs; step != null && ++guard <= 16; step = step.Needs)
                    if (!step.On) off = step;
                return off;
            }
        }

        /// <summary>The entries shown as one row: this with its partner, or its switch before it.</summary>
        public IEnumerable<SettingItem> Both => Partner == null
            ? (Switch == null ? new[] { this } : new[] { Switch, this })
            : new[] { this, Partner };

        /// <summary>The printed row this entry is read as: the lead of a pair, the
        /// setting a switch belongs to, itself otherwise.</summary>
        public SettingItem Listed => SwitchOf ?? (Partner != null && !Lead ? Partner : this);

        /// <summary>Its value to write back: the config file's own text.</summary>
        public string Text => Entry.GetSerializedValue();

        /// <summary>The entry's bound default as config text.</summary>
        public string BoundText => TomlTypeConverter.ConvertToString(Entry.DefaultValue, Entry.SettingType);

        public string DefaultText
        {
            get
            {
                if (Defaults == null) return BoundText;
                // A defaults source that returns null or throws falls back to the bound default,
                // so one failing key never breaks the window.
                try { return Defaults(Section, Key) ?? BoundText; }
                catch (Exception) { return BoundText; }
            }
        }

        /// <summary>
        /// Compared against DefaultText, so a value equal to the mod's computed default shows as
        /// unchanged even when it differs from the bound one.
        /// </summary>
        public bool Changed => Text != DefaultText;

        /// <summary>A value as the window shows it: automatic, on or off, a color without
        /// a full alpha, or an option's title.</summary>
        public string Shown(string text)
        {
            if (Auto != null && text == Auto) return SettingsText.Auto;
            if (Kind == SettingKind.Toggle) return text == "true" ? SettingsText.On
                : text == "false" ? SettingsText.Off : text;
            // Config text for a color is eight hex digits with alpha last. "FF8000FF" shows as
            // "#FF8000", while a partly transparent color keeps all eight.
            if (Kind == SettingKind.Color && text != null) return "#" + (text.Length == 8 && text.EndsWith("FF", StringComparison.OrdinalIgnoreCase)
                ? text.Substring(0, 6) : text);
            int at = Kind == SettingKind.Choice && Options != null && OptionTitles != null
                ? Array.IndexOf(Options, text) : -1;
            // Text outside the options, or past the titles, is shown raw.
            return at < 0 || at >= OptionTitles.Length ? text : OptionTitles[at];
        }

        /// <summary>A copy of this item under a title of its own, for one of its
        /// enum's options presented as a setting of its own.</summary>
        public SettingItem Named(string title)
        {
            // The copy is shallow: it shares Entry, Needs, Partner and Tab with the original, so
            // editing it writes the same config entry.
            var copy = (SettingItem)MemberwiseClone();
            copy.Title = title;
            return copy;
        }
    }

    /// <summary>
    /// A run of a tab's entries under one heading; a null title is no heading.
    /// </summary>
    sealed class SettingGroup
    {
        public string Title;
        public List<SettingItem> Items = new List<SettingItem>();
    }

    /// <summary>
    /// One tab of a mod's settings: its groups, and <see cref="Items"/>, their
    /// entries in order.
    /// </summary>
    sealed class SettingTab
    {
        /// <summary>The section of the entry that opened the tab.</summary>
        public string Section;

        /// <summary>The tab's name as shown, translated.</summary>
        public string Title;

        /// <summary>The Category the tab's entries carry, or their Section where none was
        /// given, without a leading number.</summary>
        public string Name;

        /// <summary>The number leading the Category or Section, as in "2 - Name", for
        /// ordering tabs the mod does not name.</summary>
        public int? Number;

        public List<SettingGroup> Groups = new List<SettingGroup>();
        public IEnumerable<SettingItem> Items => Groups.SelectMany(g => g.Items);
    }

    /// <summary>
    /// One mod as the settings window shows it: its tabs, its settings, the
    /// entries it hides, and the words it is shown in.
    /// </summary>
    sealed class ModModel
    {
        /// <summary>The record the mod registered with.</summary>
        public object[] Record;

        public string Guid;
        public string Name;
        public string Version;
        public ConfigFile Config;
        public Color[] Colors;
        public int Place;
        public string Motif;
        public readonly List<SettingTab> Tabs = new List<SettingTab>();
        public readonly List<SettingItem> Items = new List<SettingItem>();
        public readonly List<SettingRecord> Hidden = new List<SettingRecord>();

        /// <summary>
        /// The mod's master switch: the Enabled toggle of its General section.
        /// </summary>
        public SettingItem Master;

        /// <summary>Whether the window shows Russian; read when the model is built.</summary>
        public bool Russian;

        Func<string, string, string> _words;

        /// <summary>
        /// Packed as 0xRRGGBB, with alpha left at 1. 0xFF8000 gives (1, 0.502, 0).
        /// </summary>
        private static Color Rgb(int rgb) => new Color(
            ((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);

        /// <summary>
        /// A text in Russian by identifier: the mod's own words first, then the common
        /// ones; an option that is a number stays as it is, and an identifier with no
        /// translation is collected in <see cref="Untranslated"/> and shown in English.
        /// </summary>
        public string Say(string id, string english)
        {
            // Outside Russian nothing is looked up or collected.
            if (!Russian || english == null) return english;
            string text = null;
            // A failing words source only logs, and the lookup goes on to the common words.
            try { text = _words?.Invoke("Russian", id); }
            catch (Exception e) { Debug.LogWarning($"[Settings] {Name}'s words for {id} failed: {e.Message}"); }
            text = text ?? SettingsText.Common(id) ?? (Numeral(id) ? english : null);
            // Numbered options and common words are not collected. The set keeps each identifier
            // once, however often it is asked.
            if (text == null) Untranslated.Add(id);
            return text ?? english;
        }

        /// <summary>Whether the identifier is an option that is a number.</summary>
        static bool Numeral(string id) =>
            id.StartsWith("option/", StringComparison.Ordinal) &&
            double.TryParse(id.Substring(7), NumberStyles.Float, CultureInfo.InvariantCulture, out _);

        /// <summary>
        /// Every identifier with no Russian text found.
        /// </summary>
        public readonly HashSet<string> Untranslated = new HashSet<string>();

        /// <summary>
        /// Whether the config file's number of entries has changed since the model was built.
        /// </summary>
        public bool Stale => Config.Count != _count;

        private int _count;

        /// <summary>Passes the binding or unbinding of an entry to the mod.</summary>
        public bool Bind(string section, string key, bool doBind) =>
            Record[7] is Func<string, string, bool, bool> revive && revive(section, key, doBind);

        /// <summary>One mod's entries, read through the Configuration Manager's
        /// attributes and the entries' own tags.</summary>
        public static ModModel Build(object[] record)
        {
            // Indices up to 8 are read without a length check, so a record needs at least nine
            // elements. Index 1 must be a string, and indices 9 to 13 may be absent.
            var model = new ModModel
            {
                Record = record,
                Guid = (string)record[1],
                Name = record[2] as string ?? (string)record[1],
                Version = record[3] as string ?? "",
                Config = (ConfigFile)record[4],
                Colors = (record.Length > 11 ? record[11] as int[] : null)?.Select(Rgb).ToArray(),
                Russian = SettingsLanguage.Russian,
                _words = record.Length > 9 ? record[9] as Func<string, string, string> : null,
            };
            // Records from older mods may be shorter; a missing place sorts last.
            model.Place = record.Length > 12 && record[12] is int legacy ? legacy : int.MaxValue;
            model.Motif = record.Length > 13 ? record[13] as string : null;
            var defaults = record.Length > 10 ? record[10] as Func<string, string, string> : null;
            var masterOf = record[8] as Func<string, string, bool>;
            // With no tab list, tab order comes from numbers and discovery alone.
            var tags = record[5] as string[] ?? new string[0];
            var byKey = new Dictionary<string, SettingTab>();
            // Settings with their tab, declared order and place in the file, to be grouped once every entry is read.
            var declared = new List<(SettingTab tab, int order, int seen, SettingItem item)>();
            var after = new Dictionary<SettingItem, (string Needs, string Switch)>();
            foreach (var e in Entries(model.Config))
            {
                var definition = e.Definition;
                var attributes = Tag(e, "ConfigurationManagerAttributes");
                var tags0 = Tag(e, "SettingTags");
                // Machine by the entry's tags or by the mod's own test.
                bool mustAsk = Field(tags0, "Machine") is true || (masterOf != null && masterOf(definition.Section, definition.Key));
                // Browsable is honoured only for entries without SettingTags. A tagged entry is
                // always shown.
                object browsable = tags0 == null ? Field(attributes, "Browsable") : null;
                if (browsable is bool show && !show)
                {
                    // Hidden entries never become items. They can't be found, paired or gated, but
                    // still reach Records.
                    model.Hidden.Add(new SettingRecord
                    {
                        Section = definition.Section,
                        Key = definition.Key,
                        Hidden = true,
                        Machine = mustAsk,
                        DefaultText = TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType),
                        ValueText = e.GetSerializedValue()
                    });
                    continue;
                }
                var item = new SettingItem
                {
                    Entry = e,
                    Defaults = defaults,
                    Section = definition.Section,
                    Key = definition.Key,
                    Machine = mustAsk,
                    Restart = Field(tags0, "Restart") is true,
                    Auto = Field(tags0, "Auto") as string,
                    Title = model.Say("title/" + definition.Section + "/" + definition.Key,
                        Field(attributes, "DispName") as string ?? definition.Key),
                    Description = model.Say("description/" + definition.Section + "/" + definition.Key,
                        e.Description?.Description ?? ""),
                    Group = Field(tags0, "Group") is string headed
                        ? model.Say("group/" + headed, headed) : null,
                };
                // Kind runs before the item is listed; it also sets options, limits and translated
                // axis names.
                model.Kind(item);
                model.Items.Add(item);
                // Needs and Switch are only names here. They are resolved after every entry is
                // read, since they may point at entries bound later.
                after[item] = (Field(tags0, "Needs") as string, Field(tags0, "Switch") as string);
                var category = Field(attributes, "Category") as string;
                string tabName = TabTitle(category, definition.Section);
                // Tabs are keyed by the stripped title, so "1 - General" and "General" from
                // different sections share one tab, whose Section is the first entry's.
                if (!byKey.TryGetValue(tabName, out SettingTab tab))
                    byKey[tabName] = tab = new SettingTab
                    {
                        Section = definition.Section,
                        Name = tabName,
                        Title = model.Say("tab/" + tabName, tabName),
                        Number = Number(category) ?? Number(definition.Section)
                    };
                item.Tab = tab;
                // A missing Order counts as 0. The running index keeps binding order as the last
                // tie-break.
                declared.Add((tab, (Field(attributes, "Order") as int?) ?? 0, declared.Count, item));
            }
            // The master switch is the Enabled toggle of the section whose tab title is General.
            model.Master = model.Items.FirstOrDefault(i =>
                i.Key == "Enabled" && i.Kind == SettingKind.Toggle && TabTitle(null, i.Section) == "General");

            // The master switch and the settings window key stay out of the tabs.
            foreach (var item in model.Items)
                item.Apart = item == model.Master || (item.Section == "General" && item.Key == "SettingsWindowKey");

            // Pairing must come first, because Link refuses a switch for any item that already has
            // a partner.
            model.Pair();
            model.Link(after);

            // Tabs the mod names come first, in the order it names them.
            foreach (var name in tags)
                foreach (var tab in byKey.Values)
                    if ((tab.Section == name || tab.Name == name) && !model.Tabs.Contains(tab))
                        model.Tabs.Add(tab);
            // The rest follow by their number, then in the order they were found.
            model.Tabs.AddRange(byKey.Values
                .Where(t => !model.Tabs.Contains(t))
                .Select((t, i) => (tab: t, i))
                .OrderBy(x => x.tab.Number ?? int.MaxValue).ThenBy(x => x.i)
                .Select(x => x.tab));
            // Ungrouped settings first, then by declared Order, highest first, then as
            // bound; a new group opens wherever the heading changes.
            foreach (var p in declared.Where(p => !p.item.Apart).OrderBy(p => p.item.Group != null).ThenByDescending(p => p.order).ThenBy(p => p.seen))
            {
                var groups = p.tab.Groups;
                var group = groups.Count > 0 ? groups[groups.Count - 1] : null;
                // Only the tab's last group is compared, so one heading split by another in this
                // sort opens two groups of the same title.
                if (group == null || group.Title != p.item.Group)
                    groups.Add(group = new SettingGroup { Title = p.item.Group });
                group.Items.Add(p.item);
            }
            // Tabs left with no entries, such as one holding only Apart items, are dropped before
            // folding.
            model.Tabs.RemoveAll(t => t.Groups.Count == 0);
            model.FoldGeneral();
            // The count is taken last; Stale then reports only entries added or removed since.
            model._count = model.Config.Count;
            return model;
        }

        /// <summary>
        /// A General tab whose entries make a single row joins the next tab as its
        /// first group, and the next tab's untitled first group takes that tab's title.
        /// </summary>
        void FoldGeneral()
        {
            var general = Tabs.FirstOrDefault(t => t.Name == "General");
            var rest = Tabs.FirstOrDefault(t => t != general);
            // A pair, or a switch with its setting, counts as one row through Listed. General must
            // not be the only tab.
            if (general == null || rest == null || general.Items.Select(i => i.Listed).Distinct().Count() != 1) return;
            var saved = general.Items.ToList();
            foreach (var item in saved) item.Tab = rest;
            // The next tab's untitled group gets that tab's name, so its entries still sit under a
            // heading below the folded General group.
            if (rest.Groups.Count > 0 && string.IsNullOrEmpty(rest.Groups[0].Title))
                rest.Groups[0].Title = rest.Title;
            rest.Groups.Insert(0, new SettingGroup { Title = general.Title, Items = saved });
            Tabs.Remove(general);
        }

        /// <summary>The number leading a "N - Name" label; null where there is none.</summary>
        private static int? Number(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // The number must fill everything before " - " with plain digits. "2 - Combat" gives
            // 2, while " 2 - Combat" and "-2 - Combat" give null.
            int end = s.IndexOf(" - ", StringComparison.Ordinal);
            return end > 0 && int.TryParse(
                s.Substring(0, end), NumberStyles.None, CultureInfo.InvariantCulture, out int number)
                ? number : (int?)null;
        }

        /// <summary>Every entry's default and value, shown ones first, then the hidden ones.</summary>
        public List<SettingRecord> Records()
        {
            // Records carry the bound default, not the mod's computed one.
            var records = Items.Select(i => new SettingRecord
            {
                Section = i.Section, Key = i.Key,
                DefaultText = i.BoundText,
                ValueText = i.Text,
                Machine = i.Machine,
            }).ToList();
            records.AddRange(Hidden);
            return records;
        }

        /// <summary>The item bound to a section and key.</summary>
        public SettingItem Find(string section, string key) =>
            Items.FirstOrDefault(i => i.Section == section && i.Key == key);

        /// <summary>
        /// Curve entries of one section whose keys end in Low and High, with the same
        /// limits, become one pair led by the Low end, under the title the two share.
        /// </summary>
        void Pair()
        {
            foreach (var item in Items)
            {
                // Only Low ends start a pair, and the High end is found through the key. Items
                // already paired are skipped.
                if (item.Kind != SettingKind.Curve || item.Partner != null || !item.Key.EndsWith("Low", StringComparison.Ordinal)) continue;
                var other = Find(item.Section, CurvePair.Partner(item.Key));
                // Limits must match exactly, or the two stay separate rows.
                if (other == null || other.Kind != SettingKind.Curve || other.Partner != null || !CurvePair.SameLimits(item.Limits, other.Limits)) continue;
                item.Partner = other;
                other.Partner = item;
                item.Lead = true;
                // Both ends carry the same heading; each end gets its own remainder through the
                // out parameters.
                item.PairTitle = other.PairTitle = CurvePair.Title(item.Title, other.Title, out item.OwnTitle, out other.OwnTitle);
            }
        }

        /// <summary>
        /// Wires each setting to the toggle that gates it: its switch, the toggle it
        /// declares, or else its section's Enabled toggle and otherwise the master
        /// switch; shortcuts and the master switch take no such default. Chains that
        /// loop or run too deep are cut.
        /// </summary>
        void Link(Dictionary<SettingItem, (string Needs, string Switch)> declared)
        {
            var master = Master;

            // Switches first, so Needs can take them.
            foreach (var item in Items)
            {
                string gates = declared[item].Switch;
                SettingItem switched = Toggle(item.Section, gates);
                // A toggle serves one setting and a setting takes one switch. Both must be on the
                // same tab, and paired settings or switches themselves never take one.
                if (switched != null && switched != item && switched.SwitchOf == null && switched.Switch == null
                    && switched.Tab == item.Tab
                    && item.Partner == null && item.SwitchOf == null)
                {
                    item.Switch = switched;
                    switched.SwitchOf = item;
                }
            }
            foreach (var item in Items)
            {
                // A declared Needs that names no toggle leaves the setting ungated. It does not
                // fall back to Enabled or the master switch.
                string declaredNeeds = declared[item].Needs;
                if (item.Switch != null)
                    item.Needs = item.Switch;
                else if (declaredNeeds != null)
                    item.Needs = Toggle(item.Section, declaredNeeds);
                else if (item.Kind != SettingKind.Shortcut && item != master)
                {
                    // The section's Enabled toggle never gates itself; such a toggle falls back to
                    // the master switch, which may be null.
                    SettingItem enabled = Find(item.Section, "Enabled");
                    item.Needs = enabled != null && enabled != item && enabled.Kind == SettingKind.Toggle
                        ? enabled : master;
                }
            }
            foreach (var item in Items)
            {
                // A chain that returns to the item, or runs past sixteen hops, as when it feeds
                // into a loop further on, loses this item's own link.
                int hops = 0;
                for (SettingItem chain = item.Needs; chain != null; chain = chain.Needs)
                    if (chain == item || ++hops > 16) { item.Needs = null; break; }
            }
        }

        /// <summary>A toggle named as "Key" in the section or as "Section/Key"; null otherwise.</summary>
        private SettingItem Toggle(string section, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Splits at the first slash. A name that finds no toggle, or finds another kind of
            // setting, gives null.
            int slash = name.IndexOf('/');
            SettingItem item = slash < 0 ? Find(section, name) : Find(name.Substring(0, slash), name.Substring(slash + 1));
            return item != null && item.Kind == SettingKind.Toggle ? item : null;
        }

        private static IEnumerable<ConfigEntryBase> Entries(ConfigFile cfg)
        {
            // Copied first, so callbacks made while reading can bind entries without disturbing an
            // enumeration of the file itself.
            var bound = new System.Collections.Generic.List<ConfigEntryBase>();
            foreach (var pair in cfg) bound.Add(pair.Value);
            return bound;
        }

        /// <summary>How the entry is edited, from its acceptable values and its type,
        /// with its options' titles translated.</summary>
        private void Kind(SettingItem item)
        {
            var entry = item.Entry;
            Type t = entry.SettingType;
            var acceptable = entry.Description?.AcceptableValues;
            string name = acceptable?.GetType().Name ?? "";
            // Matched by type name, so a curve range type from any assembly is recognised.
            if (name == "AcceptableCurve")
            {
                item.Kind = SettingKind.Curve;
                var l = Field(acceptable, "Limits");
                // A limit that is missing or not a float reads as 0.
                item.Limits = new CurveLimits(F(l, "MinX"), F(l, "MaxX"), F(l, "MinY"), F(l, "MaxY"));
                // One name per axis, translated.
                string xMeaning = Field(acceptable, "XMeaning") as string ?? "x";
                string yMeaning = Field(acceptable, "YMeaning") as string ?? "y";
                item.XMeaning = Say("axis/" + xMeaning, xMeaning);
                item.YMeaning = Say("axis/" + yMeaning, yMeaning);
            }
            else if (t == typeof(bool)) item.Kind = SettingKind.Toggle;
            else if (t.IsEnum)
            {
                item.Kind = SettingKind.Choice;
                item.Options = Enum.GetNames(t);
            }
            else if (name.StartsWith("AcceptableValueList", StringComparison.Ordinal))
            {
                item.Kind = SettingKind.Choice;
                // A list of any element type, read through reflection since its type parameter is not this window's concern.
                var values = (acceptable.GetType().GetProperty("AcceptableValues")?.GetValue(acceptable)) as Array;
                // Options are config text, the same form as Text, so Shown can find the current
                // value among them.
                item.Options = values?.Cast<object>().Select(v => TomlTypeConverter.ConvertToString(v, t)).ToArray() ?? new string[0];
            }
            else if (name.StartsWith("AcceptableValueRange", StringComparison.Ordinal)
                && (t == typeof(float) || t == typeof(int) || t == typeof(double)))
            {
                // Whole-number ranges get a slider. Float and double ranges get a number field
                // with the same Min and Max.
                item.Kind = t == typeof(int) ? SettingKind.IntSlider : SettingKind.Number;
                item.Min = Convert.ToSingle(acceptable.GetType().GetProperty("MinValue")?.GetValue(acceptable));
                item.Max = Convert.ToSingle(acceptable.GetType().GetProperty("MaxValue")?.GetValue(acceptable));
            }
            else if (t == typeof(float) || t == typeof(int) || t == typeof(double)) item.Kind = SettingKind.Number;
            else if (t == typeof(Color)) item.Kind = SettingKind.Color;
            else if (t == typeof(KeyboardShortcut)) item.Kind = SettingKind.Shortcut;
            else item.Kind = SettingKind.Text;
            // Titles line up index for index with Options; Shown relies on that.
            if (item.Options != null)
                item.OptionTitles = item.Options.Select(o => Say("option/" + o, o)).ToArray();
        }

        /// <summary>The category, or the section where there is none, with a leading
        /// "N - " number stripped.</summary>
        private static string TabTitle(string category, string section)
        {
            string title = string.IsNullOrEmpty(category) ? section : category;
            // "2 - Combat" becomes "Combat". A label without a leading number is kept whole.
            return Number(title).HasValue ? title.Substring(title.IndexOf(" - ", StringComparison.Ordinal) + 3) : title;
        }

        /// <summary>The first of an entry's tags of a type, read without referencing
        /// the Configuration Manager.</summary>
        private static object Tag(ConfigEntryBase e, string typeName) =>
            e.Description?.Tags?.FirstOrDefault(t => t != null && t.GetType().Name == typeName);

        /// <summary>A field or property of an object by name, privates included.</summary>
        internal static object Field(object o, string name)
        {
            if (o == null) return null;
            var type = o.GetType();
            // A field wins over a property of the same name.
            var field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null) return field.GetValue(o);
            return type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(o);
        }

        /// <summary>
        /// Only a boxed float counts; a double, or a missing member, gives 0.
        /// </summary>
        private static float F(object o, string name) => Field(o, name) is float f ? f : 0f;

    }

    /// <summary>
    /// Values chosen by presets for entries, asked in the order the sources were added.
    /// </summary>
    sealed class PresetDefaults
    {
        /// <summary>Adds a source of entries with the values it chooses for them.</summary>
        public PresetDefaults Add(Func<IEnumerable<(ConfigEntryBase entry, object value)>> chosen)
        {
            _presets.Add(chosen);
            return this;
        }

        /// <summary>A setting's value from the first source that has it, as config
        /// text; null where none does.</summary>
        public string Of(string section, string key)
        {
            // Each source is asked afresh on every lookup, so a changed preset shows at once. The
            // first match wins over later sources.
            foreach (var bound in _presets)
            {
                // A source giving null is skipped rather than ending the search.
                var chosen = bound();
                if (chosen == null) continue;
                foreach (var (entry, value) in chosen)
                    if (entry.Definition.Section == section && entry.Definition.Key == key)
                        return TomlTypeConverter.ConvertToString(value, entry.SettingType);
            }
            return null;
        }

        private readonly List<Func<IEnumerable<(ConfigEntryBase entry, object value)>>> _presets = new List<Func<IEnumerable<(ConfigEntryBase entry, object value)>>>();
    }

#if OLDER_COPIES // repeat of PresetChange (PresetPlan.cs holds the built one)
    sealed class PresetChange
    {
        public string Section, Key;
        public string From, To;                      // text, for display
        public ChangeKind Kind;
    }
#endif
}
