/*
 * Builds an interactive plot for a setting whose text is a list of X:Y points, and keeps the plot
 * and the text in step both ways. Edit constructs the editor and hooks the panel's change callback
 * to Sync, which re-parses each track's text, redraws its line, and moves or rebuilds its
 * draggable dots. Pointer handlers on the dots and on the empty plot change a track's Points list,
 * then Write turns it back into text through the host's config writer. An optional partner setting
 * appears as a second editable track, with a shaded band between the two curves. The shared drag
 * state (_heldTrack, _held) stops Sync from rebuilding the dots of the track being dragged.
 */
#nullable disable
// Curve dots live as children of the plot: % positions map straight onto its box,
// so no window resize drags them away. Sync moves dots that merely exist already.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BrateRix.Shared
{
    internal sealed class CurveEditor
    {
        readonly WindowShell _w;
        readonly RectTransform _plot;
        /// <summary>
        /// Axis ranges and steps come from the main item and are also used to parse and place the
        /// partner's points.
        /// </summary>
        readonly CurveLimits _limits;

        /// <summary>
        /// One curve on the plot: its setting, its solid line, and the dots that match Points index
        /// for index. Points is the working copy that drags and clicks change before Write turns it
        /// into text.
        /// </summary>
        sealed class Track
        {
            public SettingItem Item;
            public LineGraphic Line;
            public string DotName;
            public Color DotColor;
            public float DotSize;
            public List<Vector2> Points = new List<Vector2>();
            public readonly List<Image> Dots = new List<Image>();
        }

        readonly Track _main;
        readonly Track _partner;

        readonly BandGraphic _band;
        readonly TextMeshProUGUI _tip;
        Track _heldTrack;
        /// <summary>
        /// Index of the dragged dot in _heldTrack.Points, or -1 when nothing is held; it is set
        /// with _heldTrack on a left press and cleared on release.
        /// </summary>
        int _held = -1;

        /// <summary>
        /// Always returns true; after this, each panel change re-syncs the plot from the settings'
        /// text.
        /// </summary>
        public static bool Edit(WindowShell w, DetailPanel panel, SettingItem item, RectTransform area)
        {
            var editor = new CurveEditor(w, item, area);
            panel.Changed = editor.Sync;
            return true;
        }

        CurveEditor(WindowShell w, SettingItem item, RectTransform area)
        {
            _w = w;
            _limits = item.Limits;
            var l = item.Limits;
            Theme.Size(area, -1, 280, -1).flexibleHeight = 1;

            var panel = Theme.Image(area, "Curve editor", Theme.Hex(0x0C0805, 0.55f), null, false);
            Theme.Place(panel.rectTransform, 0, 0, 1, 1, 50, 80, 8, 22);
            Theme.Frame(panel, Theme.Edge, 1);
            _plot = Theme.Fill(Theme.Rect(panel.transform, "Plot"), 6);

            // Tick marks use the limits and the step that fit on, so the
            // axes always agree with what the text and the game accept.
            Ticks(true, l.MinX, l.MaxX, CurveLimits.Grid(l.MaxX - l.MinX, l.StepX, 10));
            Ticks(false, l.MinY, l.MaxY, CurveLimits.Grid(l.MaxY - l.MinY, l.StepY, 5));

            var xl = Label(area, item.XMeaning, TextAlignmentOptions.Center);
            Theme.Place(xl.rectTransform, 0.25f, 0, 0.75f, 0, 0, 40, 0, -58);
            var yl = Label(area, item.YMeaning, TextAlignmentOptions.Left);
            Theme.Place(yl.rectTransform, 0, 1, 0.6f, 1, 50, -20, 0, 0);
            var hint = Label(area, string.Format(SettingsText.CurveHelp,
                item.XMeaning, Num(l.MinX), Num(l.MaxX), item.YMeaning, Num(l.MinY), Num(l.MaxY), Num(l.StepX), Num(l.StepY)),
                TextAlignmentOptions.Left);
            hint.textWrappingMode = TextWrappingModes.Normal;
            hint.fontSize = 14;
            Theme.Place(hint.rectTransform, 0, 0, 1, 0, 0, 0, 0, -36);

            var pair = item.Partner;
            if (pair != null)
            {
                // The band is only created when there is a partner, so Sync may use _partner
                // whenever _band is set.
                _band = Theme.Fill(Theme.Rect(_plot, "Band"), 0).gameObject.AddComponent<BandGraphic>();
                _band.color = new Color(Theme.Ember.r, Theme.Ember.g, Theme.Ember.b, 0.20f);
                _band.raycastTarget = false;
                var legend = Theme.Row(area, "Legend", 14, TextAnchor.MiddleRight);
                Theme.Place(legend.GetComponent<RectTransform>(), 0.4f, 1, 1, 1, 0, -20, 8, 0);
                Label(legend.transform, "— " + (item.OwnTitle ?? item.Title), TextAlignmentOptions.Right).color = Theme.Ember;
                Label(legend.transform, "— " + (pair.OwnTitle ?? pair.Title), TextAlignmentOptions.Right).color = Theme.Accent;
            }

            // Dashed reference line sampled from the default text at 96 points; it is drawn once
            // here and Sync never redraws it.
            var line = Theme.Fill(Theme.Rect(_plot, "Default"), 0).gameObject.AddComponent<LineGraphic>();
            line.color = new Color(Theme.Muted.r, Theme.Muted.g, Theme.Muted.b, 0.7f);
            line.Thickness = 1.4f;
            line.Dash = 5;
            line.raycastTarget = false;
            line.Set(SettingRows.CurvePoints(item, 96, item.DefaultText));

            // A transparent Image gives the empty plot a raycast target so its Drag receives
            // clicks; lines and band turn raycasts off so they never block it or the dots.
            var pickup = _plot.gameObject.AddComponent<Image>();
            pickup.color = Color.clear;
            pickup.raycastTarget = true;
            _plot.gameObject.AddComponent<Drag>().Click = e =>
            {
                if (e.button == PointerEventData.InputButton.Left && e.clickCount == 2) Add(Drag.At(_plot, e));
            };

            // Partner first, so the editable curve stays on top of it.
            if (pair != null) _partner = NewTrack(pair, "Partner", new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, 0.85f), 1.8f, "Partner point", 11);
            // The main line is Ember, matching its legend entry, while its dots use Accent so they
            // stand out from the line.
            _main = NewTrack(item, "Curve", Theme.Ember, 2.2f, "Point", 14);
            _main.DotColor = Theme.Accent;

            _tip = Theme.Text(_plot, "", 15f, Theme.Label, false, TextAlignmentOptions.Center);
            _tip.rectTransform.sizeDelta = new Vector2(124, 20);
            _tip.gameObject.SetActive(false);
            // Dots are first created here, since every track starts with zero dots and a count
            // mismatch triggers a rebuild.
            Sync();
        }

        Track NewTrack(SettingItem item, string line, Color color, float thickness, string dot, float dotSize)
        {
            var t = new Track { Item = item, DotName = dot, DotColor = color, DotSize = dotSize };
            // The partner's line object is named "Partner curve"; any other name is used as given.
            t.Line = Theme.Fill(Theme.Rect(_plot, line == "Partner" ? "Partner curve" : line), 0).gameObject.AddComponent<LineGraphic>();
            t.Line.color = color;
            t.Line.Thickness = thickness;
            t.Line.raycastTarget = false;
            return t;
        }

        static TextMeshProUGUI Label(Transform parent, string text, TextAlignmentOptions align)
        {
            return Theme.Text(parent, text ?? "", 15f, Theme.Muted, false, align);
        }

        void Ticks(bool x, float min, float max, float every)
        {
            // With min 0, max 100 and every 25, count is 4, giving labels 0, 25, 50, 75, 100. The
            // last label always uses max exactly, so float drift never shifts it.
            var count = every > 0 ? Mathf.RoundToInt((max - min) / every) : 1;
            for (int i = 0; i <= count; i++)
            {
                var value = i == count ? max : min + i * every;
                var t = max > min ? (value - min) / (max - min) : 0f;
                if (t > 1.0001f) break;
                // Grid lines are skipped at both ends, since those fall on the plot's edges; only
                // the labels appear there.
                if (i > 0 && i < count)
                {
                    var marker = Theme.Image(_plot, x ? "Grid x" : "Grid y", Theme.Line, null, false);
                    // One pixel broad, across the whole plot.
                    if (x) Theme.Place(marker.rectTransform, t, 0, t, 1, 0, 0, -1, 0);
                    else Theme.Place(marker.rectTransform, 0, t, 1, t, 0, 0, 0, -1);
                }

                var tick = Label(_plot, Num(value), x ? TextAlignmentOptions.Center : TextAlignmentOptions.Right);
                tick.name = x ? "Tick x" : "Tick y";
                var r = tick.rectTransform;
                r.anchorMin = r.anchorMax = x ? new Vector2(t, 0) : new Vector2(0, t);
                r.pivot = x ? new Vector2(0.5f, 1) : new Vector2(1, 0.5f);
                r.sizeDelta = new Vector2(x ? 46 : 44, 18);
                r.anchoredPosition = x ? new Vector2(0, -8) : new Vector2(-10, 0);
            }
        }

        static string Num(float v)
        {
            // Invariant culture keeps '.' as the decimal point, so a value never adds a comma that
            // would clash with the ", " between pairs in Write. 1.23456 becomes "1.235" and 3
            // becomes "3".
            return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        public void Sync()
        {
            if (_partner != null) Sync(_partner);
            Sync(_main);
            if (_band != null) _band.Set(SettingRows.CurvePoints(_main.Item, 128),
                SettingRows.CurvePoints(_partner.Item, 128));
            // Later siblings draw on top: partner dots, then main dots, then the tip, all above
            // the lines and the band.
            if (_partner != null) foreach (var d in _partner.Dots) d.transform.SetAsLastSibling();
            foreach (var d in _main.Dots) d.transform.SetAsLastSibling();
            _tip.transform.SetAsLastSibling();
        }

        void Sync(Track t)
        {
            Curve curve;
            string _;
            // If the text fails to parse, Points keeps its last good values, so the dots stay
            // where they were.
            if (Curve.TryParse(t.Item.Text, _limits, out curve, out _))
            {
                t.Points = new List<Vector2>();
                for (int i = 0; i < curve.Count; i++) t.Points.Add(new Vector2(curve.X(i), curve.Y(i)));
            }

            t.Line.Set(SettingRows.CurvePoints(t.Item, 128));
            // Dots are rebuilt only when the count changes, and never for the held track, so the
            // dot under the pointer keeps its Drag handlers during a drag.
            if (!ReferenceEquals(_heldTrack, t) && t.Dots.Count != t.Points.Count)
            {
                foreach (var d in t.Dots) Object.Destroy(d.gameObject);
                t.Dots.Clear();
                for (int i = 0; i < t.Points.Count; i++) t.Dots.Add(Dot(t));
            }

            for (int i = 0; i < t.Dots.Count && i < t.Points.Count; i++)
            {
                var r = t.Dots[i].rectTransform;
                r.anchorMin = r.anchorMax = Unit(t.Points[i]);
                r.anchoredPosition = Vector2.zero;
            }
        }

        // Placed by relation to the plot, so any size the window takes fits.
        Vector2 Unit(Vector2 p)
        {
            var l = _limits;
            // With MinX 0 and MaxX 200, x = 50 maps to 0.25; an empty range puts the point in the
            // middle.
            return new Vector2(l.MaxX > l.MinX ? (p.x - l.MinX) / (l.MaxX - l.MinX) : 0.5f,
                l.MaxY > l.MinY ? (p.y - l.MinY) / (l.MaxY - l.MinY) : 0.5f);
        }

        Vector2 Value(Vector2 unit)
        {
            var l = _limits;
            // Inverse of Unit: a 0–1 plot position becomes a value, snapped to the axis step and
            // clamped to the limits.
            return new Vector2(
                Mathf.Clamp(CurveLimits.Snap(Mathf.Lerp(l.MinX, l.MaxX, unit.x), l.StepX), l.MinX, l.MaxX),
                Mathf.Clamp(CurveLimits.Snap(Mathf.Lerp(l.MinY, l.MaxY, unit.y), l.StepY), l.MinY, l.MaxY));
        }

        // Enough digits for the step, no more.
        static string Shown(float v, float step)
        {
            if (step >= 1) return v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            // A step of 0.05 gives ceil(1.301) = 2 decimals ("0.00"). With step 0.1 the small
            // offset turns a float result just above 1 into 1 decimal instead of 2.
            var decimals = Mathf.Clamp(Mathf.CeilToInt(-Mathf.Log10(step) - 0.0001f), 1, 3);
            return v.ToString("0." + new string('0', decimals), System.Globalization.CultureInfo.InvariantCulture);
        }

        // Fixed pixels + anchor % = scales with the plot.
        Image Dot(Track t)
        {
            var dot = Theme.Image(_plot, t.DotName, t.DotColor, Theme.Round, false);
            dot.raycastTarget = true;
            dot.rectTransform.sizeDelta = new Vector2(t.DotSize, t.DotSize);
            var drag = dot.gameObject.AddComponent<Drag>();
            drag.Down = e =>
            {
                // The index is looked up at press time because Sync may have rebuilt or reordered
                // the list since this dot was made.
                var i = t.Dots.IndexOf(dot);
                if (i < 0) return;
                if (e.button == PointerEventData.InputButton.Right) { Remove(t, i); return; }
                if (e.button != PointerEventData.InputButton.Left) return;
                _heldTrack = t;
                _held = i;
                // Begin here pairs with End on release, so all Set calls during one drag fall
                // between them.
                _w.Host.Writer.Begin(t.Item.Entry.ConfigFile);
                _w.Smoke(true, on => Theme.Keep(_tip, on));
                Tip(t, i);
            };
            drag.Move = e =>
            {
                if (!ReferenceEquals(_heldTrack, t) || _held < 0) return;
                var v = Value(Drag.At(_plot, e));
                // One step apart at least, and the game curve stays a function;
                // TryParse rejects anything else and the drag would do nothing.
                var step = _limits.StepX;
                // With neighbours at x 10 and 30 and step 5, x may range over 15–25, and a pointer
                // at 40 gives 25. With neighbours at 10 and 15, lo exceeds hi and x stays put
                // while y still follows.
                var lo = _held > 0 ? t.Points[_held - 1].x + step : _limits.MinX;
                var hi = _held < t.Points.Count - 1 ? t.Points[_held + 1].x - step : _limits.MaxX;
                v.x = lo <= hi ? Mathf.Clamp(CurveLimits.Snap(Mathf.Clamp(v.x, lo, hi), step), _limits.MinX, _limits.MaxX) : t.Points[_held].x;
                t.Points[_held] = v;
                // The text is rewritten on every move, not only on release.
                Write(t);
                Tip(t, _held);
            };
            drag.Up = e =>
            {
                if (!ReferenceEquals(_heldTrack, t) || _held < 0) return;
                _held = -1;
                _heldTrack = null;
                _w.Host.Writer.End();
                _w.Smoke(false, null);
                _tip.gameObject.SetActive(false);
                // After release, a full Sync rebuilds this track's dots if needed and moves them
                // to the values parsed back from the text.
                Sync();
            };
            return dot;
        }

        void Tip(Track t, int i)
        {
            _tip.gameObject.SetActive(true);
            _tip.text = Shown(t.Points[i].x, _limits.StepX) + " : " + Shown(t.Points[i].y, _limits.StepY);
            var r = _tip.rectTransform;
            var unit = Unit(t.Points[i]);
            r.anchorMin = r.anchorMax = unit;
            // The tip sits 18 px above the point, or below it in the top fifth. It shifts 46 px
            // inward in the left or right fifth so it stays inside the plot.
            r.anchoredPosition = new Vector2(unit.x > 0.8f ? -46 : unit.x < 0.2f ? 46 : 0, unit.y > 0.8f ? -18 : 18);
        }

        // The nearer curve takes the new point; the main one when they are level.
        void Add(Vector2 unit)
        {
            var v = Value(unit);
            // Each curve is compared with the click by the vertical distance, as a fraction of the
            // Y range, between the clicked point and the curve's value at that x.
            var t = _partner != null && Gap(_partner, unit) < Gap(_main, unit) ? _partner : _main;
            // With step 5 and a point at x 20, a new point at 22 is refused, since |2| < 2.5.
            if (t.Points.Any(p => Mathf.Abs(p.x - v.x) < _limits.StepX * 0.5f)) return;
            t.Points.Add(v);
            // Sorting keeps x ascending, the order the text and the drag limits assume.
            t.Points.Sort((a, b) => a.x.CompareTo(b.x));
            Write(t);
        }

        float Gap(Track t, Vector2 unit)
        {
            var l = _limits;
            Curve c;
            string _;
            // An empty Y range or text that won't parse gives the largest gap, so that curve never
            // takes the point.
            if (l.MaxY <= l.MinY || !Curve.TryParse(t.Item.Text, l, out c, out _)) return float.MaxValue;
            return Mathf.Abs((c.At(Mathf.Lerp(l.MinX, l.MaxX, unit.x)) - l.MinY) / (l.MaxY - l.MinY) - unit.y);
        }

        void Remove(Track t, int i)
        {
            // A curve keeps at least two points; a right-click on one of the last two does
            // nothing.
            if (t.Points.Count <= 2) return;
            t.Points.RemoveAt(i);
            Write(t);
        }

        // X:Y pairs, comma separated.
        void Write(Track t)
        {
            // Points (0,1) and (50,2.5) become "0:1, 50:2.5".
            _w.Host.Writer.Set(t.Item.Entry, string.Join(", ", t.Points.Select(p => Num(p.x) + ":" + Num(p.y))));
            // The partner's dots must follow its new values.
            if (t == _partner) Sync();
        }
    }
}
