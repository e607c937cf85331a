using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrateRix.Shared
{
    // Draws a tab and owns its selection. A tab lists its entries in several sections, each with a heading.
    // The switch column appears in every row when some entry in the tab has an On/Off switch.
    internal sealed class SettingRows
    {
        private readonly WindowShell _w;
        private ConfigFile _cfg;
        private SettingTab _tab;
        private ScrollRect _scroll;
        private Func<SettingItem, string> _note;
        private bool _switches;
        private const float Dim = 0.5f;

        public SettingItem Current { get; private set; }
        public event Action<SettingItem> Selected;
        public event Action<SettingItem> Changed;          // a setting changed
        public event Action<SettingItem, string> Refused;   // a typed title or number the config refused

        private readonly List<Row> _rows = new List<Row>();

        public SettingRows(WindowShell w)
        {
            _w = w;
            w.Closed += Detach;   // drop the config handler when the window closes
        }

        public void Build(SettingTab tab, RectTransform list, Func<SettingItem, string> note = null)
        {
            // This drops the previous page's subscription and any key capture left running before
            // the new rows are built.
            Detach();
            _tab = tab;
            _note = note;
            _rows.Clear();
            Current = null;
            var content = Theme.Scroll(Theme.Fill(Theme.Rect(list, "Rows")), out _scroll);
            content.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(2, 4, 0, 10);
            Theme.Ground(content.gameObject);   // the hover's backdrop rides on the panel, not the page
            _switches = tab.Items.Any(i => i.Switch != null);

            foreach (var section in tab.Groups)
            {
                if (!string.IsNullOrEmpty(section.Title)) Header(content, section.Title);
                // Only an entry that is its own listed entry gets a row. Its hidden twins are
                // reached through that row's Both.
                foreach (var item in section.Items) if (item.Listed == item) _rows.Add(MakeRow(content, item));
            }
            _cfg = _w.Mod.Config;
            // The handler is subscribed only after every row exists, since OnChanged walks the
            // full row list.
            _cfg.SettingChanged += OnChanged;
            // An empty tab leaves nothing selected.
            if (_rows.Count > 0) Select(_rows[0].Item);
        }

        // Unhook from the live BepInEx config. The page rebuilds on every tab click and title change, so
        // without this every old page would stay subscribed and post to a list that no longer exists.
        public void Detach()
        {
            if (_cfg != null) _cfg.SettingChanged -= OnChanged;
            _cfg = null;
            if (KeyCapture.Active != null) KeyCapture.Cancel();
        }

        public void Select(SettingItem item)
        {
            // A null item clears the selection; Selected is then raised with null.
            item = item?.Listed;   // a row keeps only its displayed entry; the hidden twins answer through it
            Current = item;
            foreach (var r in _rows) Paint(r);
            Selected?.Invoke(item);
        }

        private void Paint(Row r)
        {
            var on = r.Item == Current;
            var active = (r.Item.Switch ?? r.Item).Active;   // the switch speaks for both when one is fused on
            // Held wins over selected, selected over hover, and hover over nothing.
            r.Back.color = r.Held ? Held : on ? Theme.Selected : r.Over ? Theme.Hovered : Color.clear;
            r.Title.color = on ? Theme.Accent : Theme.Label;
            r.Name.alpha = active ? 1f : Dim;
            // The control dims on its own entry's state, while the title and switch follow the
            // switch.
            if (r.Control != null) r.Control.alpha = r.Item.Active ? 1f : Dim;
            if (r.Switch != null) r.Switch.alpha = active ? 1f : Dim;
        }

        // While a value is being dragged the row ignores its parent groups and paints as held.
        private void Keep(Row r, bool on)
        {
            if (r.Back == null) return;
            // The group is added once, on the first drag, and reused by every later drag of the
            // same row.
            var g = r.Back.GetComponent<CanvasGroup>() ?? r.Back.gameObject.AddComponent<CanvasGroup>();
            g.ignoreParentGroups = on;
            r.Held = on;
            Paint(r);
        }

        // Put a setting's row on screen: select it and scroll its row into view.
        public void Reveal(SettingItem item)
        {
            var listed = item.Listed;
            // Rows are matched by section and key, not by reference, so any entry for the same
            // setting finds its row.
            var row = _rows.FirstOrDefault(r => r.Item.Section == listed.Section && r.Item.Key == listed.Key);
            if (row == null) return;
            Select(row.Item);
            Canvas.ForceUpdateCanvases();   // the list grew a moment ago; its geometry is not settled until then
            var content = _scroll.content;
            // This aims the row's middle 40 units below the top of the view. The clamp keeps it
            // between the top of the list (0) and the last full screen. A list 1000 tall in a
            // viewport 400 tall can scroll at most 600, and a list shorter than its viewport does
            // not scroll at all.
            var target = -row.Back.rectTransform.anchoredPosition.y - row.Back.rectTransform.rect.height * 0.5f - 40f;
            var max = Mathf.Max(0f, content.rect.height - _scroll.viewport.rect.height);
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, Mathf.Clamp(target, 0f, max));
        }

        // Any value changing, however it got there — elsewhere in the mod, or this row's own control.
        private void OnChanged(object sender, SettingChangedEventArgs e)
        {
            // This stays null when the changed entry belongs to no row on this tab, and Changed is
            // then raised with null.
            var changed = _rows.FirstOrDefault(r => r.Item.Both.Any(b => b.Entry == e.ChangedSetting));
            if (changed != null) changed.Show();
            foreach (var r in _rows)
            {
                // Every row's mark and dimming are re-read here, not only the changed row's.
                r.Mark.enabled = r.Item.Both.Any(b => b.Changed);
                Paint(r);
            }
            Changed?.Invoke(changed?.Item);
            _w.ShowChanged();
        }

        public static void Header(RectTransform content, string title)
        {
            var block = Theme.Rect(content, "Group " + title);
            Theme.Size(block, -1f, 38f, -1f);
            var text = Theme.Text(block, title.ToUpperInvariant(), 14f, Theme.Ember, false, TextAlignmentOptions.Left);
            text.characterSpacing = 6f;
            Theme.Place(text.rectTransform, 0f, 0f, 1f, 1f, 6f, 5f, 0f, 12f);
            var separator = Theme.Get("panel_separator");
            var line = Theme.Image(block, "Line", separator != null ? new Color(1f, 1f, 1f, 0.5f) : Theme.Line, separator ?? Theme.Fade);
            Theme.Place(line.rectTransform, 0f, 0f, 1f, 0f, 0f, 2f, 0f, -3f);
        }

        private Row MakeRow(RectTransform content, SettingItem item)
        {
            var row = new Row { Item = item };
            row.Back = Theme.Image(content, "Row " + item.Section + "/" + item.Key, Color.clear);
            row.Back.raycastTarget = true;
            // A row with a note needs 48 units for its two lines; otherwise it is 38.
            Theme.Size(row.Back, -1f, _note != null ? 48f : 38f, -1f);

            // Clicking anywhere *between* the controls must still select the row, so the whole row is a
            // Selectable with its own feedback switched off; the controls on the right sit above it and
            // keep their own clicks.
            var pick = row.Back.gameObject.AddComponent<Button>();
            pick.transition = Selectable.Transition.None;
            pick.onClick.AddListener(() => Select(item));

            // Hover draws nothing itself: a backdrop, if wanted, belongs in Theme.Ground on the panel
            // behind the page.
            var hover = row.Back.gameObject.AddComponent<Hover>();
            hover.Changed = over => { row.Over = over; Paint(row); };

            var group = row.Back.gameObject.AddComponent<HorizontalLayoutGroup>();
            group.padding = new RectOffset(6, 6, 0, 0);
            group.spacing = 8f;
            group.childAlignment = TextAnchor.MiddleLeft;
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = group.childForceExpandHeight = false;

            // The changed-from-default mark, kept out of the row's layout.
            var diamond = Theme.Rect(row.Back.transform, "Mark");
            Theme.Size(diamond, 12f, 12f, -1f);
            row.Mark = Theme.Diamond(diamond, Theme.Ember, 7f);
            ((RectTransform)row.Mark.transform).GetComponent<LayoutElement>().ignoreLayout = true;

            // With a note there are two lines, and the row is told how tall to be at all.
            if (_note == null)
            {
                row.Title = Theme.Text(row.Back.transform, Named(item), 19f, Theme.Label, false, TextAlignmentOptions.Left);
                Theme.Size(row.Title, 0f, -1f, 1f);
            }
            else
            {
                var text = Theme.Column(row.Back.transform, "Names", 1f);
                text.childAlignment = TextAnchor.MiddleLeft;
                text.childControlHeight = text.childControlWidth = true;
                text.childForceExpandWidth = true;   // measured to the wider line, never the narrower
                Theme.Size(text, 0f, -1f, 1f);
                row.Title = Theme.Text(text.transform, Named(item, item.Title), 19f, Theme.Label, false, TextAlignmentOptions.Left);
                row.Sum = Theme.Text(text.transform, "", 14f, Theme.Muted, false, TextAlignmentOptions.Left);
                row.Sum.name = "Sum";
            }

            Action showSwitch = null;
            if (_switches)
            {
                var field = Theme.Rect(row.Back.transform, "Switch");
                // The field is reserved in every row so that the controls line up in one column.
                Theme.Size(field, 46f, 26f, -1f);   // only a row that has a switch is not empty there
                if (item.Switch != null)
                {
                    row.Switch = field.gameObject.AddComponent<CanvasGroup>();
                    showSwitch = Toggle(item.Switch, field);
                }
            }

            // The title dims on its own group.
            row.Name = row.Title.gameObject.AddComponent<CanvasGroup>();

            var box = Theme.Rect(row.Back.transform, "Control");
            // The switch column costs 54 units: its 46-unit field plus the row's 8-unit spacing.
            // With a note and switches the control is 220 - 54 = 166 wide; with neither it is 320.
            Theme.Size(box, (_note != null ? 220 : 320) - (_switches ? 54f : 0f), 30f, -1f);
            row.Control = box.gameObject.AddComponent<CanvasGroup>();
            var show = Control(item, box, row);

            var note = _note;
            row.Show = () =>
            {
                row.Mark.enabled = item.Both.Any(b => b.Changed);
                // A null note shows as an empty line.
                if (row.Sum != null) row.Sum.text = note(item) ?? "";
                showSwitch?.Invoke();
                show();
            };
            row.Show();
            return row;
        }

        // The ember diamond owns changed-from-default, so a setting's restart need — the other fact a
        // title can wear — must be said somewhere that does not compete with it: a muted second mark
        // after the name.
        private static string Named(SettingItem item, string title = null)
        {
            var name = title ?? item.PairTitle ?? item.Title;   // a split switch shows the shared stem
            if (!item.Both.Any(b => b.Restart)) return name;
            // The restart mark is added as rich text, in the muted colour at 80% size.
            return name + " <size=80%><color=#" + ColorUtility.ToHtmlStringRGB(Theme.Muted)
                + ">· " + SettingsText.RestartMark + "</color></size>";
        }

        // Builds the control for one entry's kind and returns its repaint.
        private Action Control(SettingItem item, RectTransform box, Row row)
        {
            switch (item.Kind)
            {
                case SettingKind.Toggle: return Toggle(item, box);
                case SettingKind.Slider:
                case SettingKind.IntSlider: return Slider(item, box, row);
                case SettingKind.Choice: return Choice(item, box);
                case SettingKind.Curve: return CurvePreview(item, box);
                case SettingKind.Color: return Swatch(item, box);
                case SettingKind.Shortcut: return Shortcut(item, box);
                default: return Field(item, box);
            }
        }

        private SettingWriter Writer => _w.Host.Writer;

        // On and off on one switch: the knob says where the setting is, a tap anywhere flips it.
        private Action Toggle(SettingItem item, RectTransform box)
        {
            var look = OnOff.Switch(box);
            look.Button.onClick.AddListener(() => Flip(item));
            return () => look.Show((bool)item.Entry.BoxedValue);
        }

        private void Flip(SettingItem item)
        {
            Select(item);
            // The flipped value goes through the writer as TOML text, like every other control's
            // write.
            Writer.Set(item.Entry, TomlTypeConverter.ConvertToString(!(bool)item.Entry.BoxedValue, typeof(bool)));
        }

        // The value drags along the slider; the number at its right end doubles as the keyboard fallback.
        private Action Slider(SettingItem item, RectTransform box, Row row)
        {
            var look = new SliderLook(box, "Slider");
            Theme.Place(look.Hit.rectTransform, 0f, 0f, 1f, 1f, 0f, 0f, 84f, 0f);   // leave room for the number on the right
            var value = Theme.Input(box, "", -1f, 30f, 17f);
            Theme.Place(value.GetComponent<RectTransform>(), 1f, 0f, 1f, 1f, -80f, 0f, 0f, 0f);
            Theme.Place(value.textViewport, 0f, 0f, 1f, 1f, 6f, 2f, 2f, 2f);
            value.textComponent.alignment = TextAlignmentOptions.Right;
            value.textComponent.color = Theme.Accent;
            var back = value.GetComponent<Image>();
            var frame = value.transform.Find("Frame").GetComponent<Image>();
            var hover = value.gameObject.AddComponent<Hover>();

            bool editing = false;
            void Bound()
            {
                back.color = editing ? Theme.Dark : Color.clear;
                frame.enabled = editing || hover.Over;
            }
            hover.Changed = _ => Bound();
            // Editing starts from the stored text, not the display label, so an automatic value is
            // edited as what it really is.
            value.onSelect.AddListener(_ => { Select(item); editing = true; value.SetTextWithoutNotify(item.Text); Bound(); });
            value.onEndEdit.AddListener(text =>
            {
                // The field is reset from the stored value after every commit, so a refused number
                // is replaced by the value still in force.
                editing = false; Commit(item, text); value.SetTextWithoutNotify(Shown()); Bound();
                var events = EventSystem.current;
                // Focus is cleared only if this field still holds it and no other selection is in
                // progress. Leaving focus alone otherwise means a click that moved focus to
                // another control is not undone.
                if (events != null && !events.alreadySelecting && events.currentSelectedGameObject == value.gameObject)
                    events.SetSelectedGameObject(null);
            });
            Bound();

            // The automatic value reads as its own label; any other as the number, read back so a
            // refusal shows the truth again.
            string Shown()
            {
                var v = Convert.ToSingle(item.Entry.BoxedValue, CultureInfo.InvariantCulture);
                return item.Auto != null && item.Text == item.Auto ? item.Shown(item.Text)
                    : item.Kind == SettingKind.IntSlider ? v.ToString("0", CultureInfo.InvariantCulture)
                    : v.ToString("0.####", CultureInfo.InvariantCulture);
            }

            void Slide(PointerEventData e) =>
                Writer.Set(item.Entry, SliderText(item, Mathf.Lerp(item.Min, item.Max, look.At(e))));

            // Begin opens before the first write and End closes on release, so every write of one
            // drag falls inside them. Down writes straight away, so a tap without moving still
            // sets the value.
            look.Pointer.Down = e => { Select(item); Writer.Begin(item.Entry.ConfigFile); _w.Smoke(true, on => Keep(row, on)); Slide(e); };
            look.Pointer.Move = e => Slide(e);
            look.Pointer.Up = e => { Writer.End(); _w.Smoke(false, null); };

            return () =>
            {
                var v = Convert.ToSingle(item.Entry.BoxedValue, CultureInfo.InvariantCulture);
                // This is the fill fraction of the value within its range. Min -10, Max 10 and
                // value 5 give 0.75. An empty or inverted range reads as 0 rather than dividing by
                // zero.
                var pos = item.Max > item.Min ? Mathf.Clamp01((v - item.Min) / (item.Max - item.Min)) : 0f;
                // This is where zero sits on the track, used only when the range straddles it. Min
                // -10 and Max 10 put it at 0.5; a range wholly on one side reports 0.
                var zero = item.Min < 0f && item.Max > 0f ? -item.Min / (item.Max - item.Min) : 0f;
                look.Show(pos, zero);
                // While the number is being typed, repaints leave its text alone.
                if (!editing) value.SetTextWithoutNotify(Shown());
            };
        }

        private bool Commit(SettingItem item, string text)
        {
            // Unchanged text counts as accepted without a write, so leaving a field untouched
            // neither writes nor raises Refused.
            if (text == item.Text || Writer.Set(item.Entry, text)) return true;
            Refused?.Invoke(item, text);
            return false;
        }

        public static string SliderText(SettingItem item, float v)
        {
            var type = item.Entry.SettingType;
            // Integer settings are rounded to the nearest whole number. Unity's RoundToInt takes
            // halves to the even neighbour, so 2.5 becomes 2.
            if (type == typeof(int)) return TomlTypeConverter.ConvertToString(Mathf.RoundToInt(v), type);
            // The slider's step is derived from the range and the default value, and the position
            // is placed on that step.
            var step = ValueStep.Slider(item.Min, item.Max, Convert.ToSingle(item.Entry.DefaultValue, CultureInfo.InvariantCulture));
            var place = ValueStep.Place(item.Min, item.Max, step, v);
            // A double is rounded to six decimals before it is written.
            return type == typeof(double) ? TomlTypeConverter.ConvertToString(Math.Round(place, 6), type)
                : TomlTypeConverter.ConvertToString(place, type);
        }

        // Cycles through the fixed options, wrapping at either end.
        private Action Choice(SettingItem item, RectTransform box)
        {
            var row = Theme.Row(box, "Choice", 4f, TextAnchor.MiddleCenter);
            Theme.Fill(row.GetComponent<RectTransform>());
            TextMeshProUGUI value = null;

            void Step(int by)
            {
                Select(item);
                var options = item.Options ?? new string[0];
                if (options.Length == 0) return;
                var at = Array.IndexOf(options, item.Text);
                // The double modulo keeps the index in range for both directions, since C# % keeps
                // the sign of the left side. With three options, stepping back from index 0 gives
                // ((-1 % 3) + 3) % 3 = 2, the last option. When the current text is not among the
                // options, either arrow lands on option 0.
                Writer.Set(item.Entry, options[((at < 0 ? 0 : at + by) % options.Length + options.Length) % options.Length]);
            }

            Theme.Step(row.transform, -90f, () => Step(-1));
            value = Theme.Text(row.transform, "", 17f, Theme.Accent, false, TextAlignmentOptions.Center);
            Theme.Size(value, 0f, -1f, 1f);
            Theme.Step(row.transform, 90f, () => Step(+1));
            return () => value.text = item.Shown(item.Text);
        }

        private Action Field(SettingItem item, RectTransform box)
        {
            var field = Theme.Input(box, "", 300f, 30f, 17f);
            Theme.Fill(field.GetComponent<RectTransform>());
            var back = field.GetComponent<Image>();
            field.onSelect.AddListener(_ => Select(item));
            field.onEndEdit.AddListener(text =>
            {
                if (Commit(item, text)) return;
                field.SetTextWithoutNotify(item.Text);
                // The refused text is replaced by the stored one, and the field turns red until
                // the next keystroke.
                back.color = Theme.Hex(0x3A1208, 1f);
            });
            field.onValueChanged.AddListener(_ => back.color = Theme.Dark);
            // A field that has focus is never overwritten, so a repaint cannot wipe text while it
            // is being typed.
            return () => { if (!field.isFocused) field.text = item.Text; };
        }

        // A read-only chart of a Curve setting.
        private Action CurvePreview(SettingItem item, RectTransform box)
        {
            // The graph is the whole row: a tap anywhere on it selects the setting, exactly as on the
            // slider and swatch. One thin frame gives it the box every editable control sits in; the
            // gradient plot does not say where the row's area starts or ends on its own.
            var plot = Theme.Image(box, "Curve", Theme.Hex(0x0C0805, 0.55f));
            plot.raycastTarget = true;
            Theme.Fill(plot.rectTransform);
            Theme.Frame(plot, Theme.Edge);
            plot.gameObject.AddComponent<Button>().onClick.AddListener(() => Select(item));

            var area = Theme.Fill(Theme.Rect(plot.transform, "Plot"), 3f);
            LineGraphic partner = null;
            if (item.Partner != null)
                partner = PreviewLine(area, new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, 0.7f), 1.2f);
            var line = PreviewLine(area, Theme.Ember, 1.6f);
            return () =>
            {
                line.Set(CurvePoints(item, 64));
                partner?.Set(CurvePoints(item.Partner, 64));
            };
        }

        private static LineGraphic PreviewLine(RectTransform plot, Color color, float thickness)
        {
            var line = Theme.Fill(Theme.Rect(plot, "Line")).gameObject.AddComponent<LineGraphic>();
            line.color = color;
            line.Thickness = thickness;
            line.raycastTarget = false;   // the plot's own tap must reach the row above it
            return line;
        }

        // Normalised 0-1 points across the curve's own X span; empty when the text is not a curve.
        public static List<Vector2> CurvePoints(SettingItem item, int n, string text = null)
        {
            var result = new List<Vector2>();
            var limits = item.Limits;
            // Text that does not parse as a curve gives an empty list.
            if (!Curve.TryParse(text ?? item.Text, limits, out var curve, out _)) return result;
            for (var i = 0; i < n; i++)
            {
                // The first sample falls on MinX and the last on MaxX, so n must be at least 2.
                // With n = 64 the points step by 1/63 of the span.
                var x = Mathf.Lerp(limits.MinX, limits.MaxX, i / (n - 1f));
                result.Add(new Vector2(i / (n - 1f),
                    limits.MaxY > limits.MinY ? Mathf.Clamp01((curve.At(x) - limits.MinY) / (limits.MaxY - limits.MinY)) : 0.5f));
            }
            return result;
        }

        // A square of the colour itself with the hex beside it; tapping the swatch selects the setting.
        private Action Swatch(SettingItem item, RectTransform box)
        {
            var swatch = Theme.Image(box, "Swatch", Color.white);
            swatch.raycastTarget = true;
            Theme.Frame(swatch, Theme.Edge);
            swatch.rectTransform.pivot = swatch.rectTransform.anchorMin = swatch.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            swatch.rectTransform.sizeDelta = new Vector2(48f, 22f);
            swatch.gameObject.AddComponent<Button>().onClick.AddListener(() => Select(item));

            var hex = Theme.Text(box, "", 15f, Theme.Muted, false, TextAlignmentOptions.Left);
            Theme.Place(hex.rectTransform, 0f, 0f, 1f, 1f, 58f, 0f, 0f, 0f);
            // Alpha is forced to 1 so that even a transparent colour shows its hue.
            return () => { var c = (Color)item.Entry.BoxedValue; swatch.color = new Color(c.r, c.g, c.b, 1f); hex.text = item.Shown(item.Text); };
        }

        // Listens for a new binding and writes it when one is chosen.
        private Action Shortcut(SettingItem item, RectTransform box)
        {
            TextMeshProUGUI label = null;
            var button = Theme.Button(box, "", null, 300f, 30f);
            Theme.Fill(button.GetComponent<RectTransform>());
            label = button.GetComponentInChildren<TextMeshProUGUI>();
            button.onClick.AddListener(() =>
            {
                Select(item);
                label.text = SettingsText.PressKey;
                KeyCapture.Start(button.gameObject, chosen =>
                {
                    // A cancelled capture arrives without a value and leaves the binding as it
                    // was; the label is restored either way.
                    if (chosen.HasValue) Writer.Set(item.Entry, TomlTypeConverter.ConvertToString(chosen.Value, typeof(KeyboardShortcut)));
                    label.text = Shown(item);
                });
            });
            return () => label.text = Shown(item);
        }

        private static string Shown(SettingItem item) => KeyText(item.Text);

        // An empty or "None" binding reads as the word for no key.
        internal static string KeyText(string text) =>
            string.IsNullOrEmpty(text) || text == "None" ? SettingsText.None : text;

        /// <summary>
        /// Selected is translucent. Blending it onto Panel by its own alpha gives the same look as
        /// a selected row over the panel, but opaque. With an alpha of 0.3 this is 70% panel and
        /// 30% selection colour.
        /// </summary>
        private static readonly Color Held = Color.Lerp(Theme.Panel, new Color(Theme.Selected.r, Theme.Selected.g, Theme.Selected.b, 1f), Theme.Selected.a);

        private sealed class Row
        {
            public SettingItem Item;
            public Image Back;
            public Image Mark;
            public TextMeshProUGUI Title;
            public TextMeshProUGUI Sum;      // the small muted line under it, when the tab wants one
            public CanvasGroup Name;
            public CanvasGroup Control;      // dimmed when the setting is inactive
            public CanvasGroup Switch;       // dimmed with the title when the switch is off
            public Action Show;              // repaint to the setting's current state — anyone's
            public bool Over;
            public bool Held;                // pulled out of the list's hands while its drag is live
        }
    }
}
