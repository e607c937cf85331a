using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrateRix.Shared;

// The detail pane's editor for a color, drawn in the pane's own body. It has a hue wheel, a
// brightness bar beside it and a grid of swatches. Each press, drag and release is one undo step.
internal sealed partial class ColorWheel
{
    // The wheel's square: hue by angle, saturation by radius. The bar beside it sets brightness.
    const float Side = 170f, Bar = 18f;

    // Five fixed colors. They are shown after the entry's default. A click moves the wheel and
    // writes the color.
    static readonly Color[] Swatches =
    {
        Theme.Hex(0xFFF1DC, 1), Theme.Hex(0xFFB04A, 1), Theme.Hex(0xBCD4FF, 1),
        Theme.Hex(0x5A6F9A, 1), Theme.Hex(0x7D8A5A, 1)
    };
    /// <summary>
    /// Swatches sit in two columns: column i % 2, row i / 2. For i = 3 that is x = 170 + 18 + 18 +
    /// 14 + 60 = 280 and y = -4 - 60 = -64.
    /// </summary>
    const float Cell = 50f, Gap = 14f, CellGap = 10f;

    readonly WindowShell _w;
    readonly SettingItem _item;
    readonly RectTransform _wheelRect, _mark, _bar, _knob;
    readonly Image _barColor;
    float _h, _s, _v;
    string _shown;

    public static bool Edit(WindowShell w, DetailPanel panel, SettingItem item, RectTransform area)
    {
        var c = new ColorWheel(w, item, area);
        panel.Changed = c.Sync;
        return true;
    }

    ColorWheel(WindowShell w, SettingItem item, RectTransform area)
    {
        _w    = w;
        _item = item;
        // The height is Side plus 4 above and 4 below. Three rows of swatches need 170, which
        // fits.
        Theme.Size(area, -1, Side + 8);

        // Wheel.
        var wheel = Theme.Image(area, "Wheel", Color.white, Wheel());
        wheel.raycastTarget = true;
        _wheelRect = wheel.rectTransform;
        _wheelRect.anchorMin = _wheelRect.anchorMax = _wheelRect.pivot = new Vector2(0, 1);
        _wheelRect.sizeDelta = new Vector2(Side, Side);
        _wheelRect.anchoredPosition = new Vector2(4f, -4f);
        var mark = Theme.Image(_wheelRect, "Mark", Color.white, Theme.Round);
        Theme.Outline(mark.gameObject, Theme.Dark);
        _mark = mark.rectTransform;
        _mark.sizeDelta = new Vector2(12, 12);
        Gesture(wheel.gameObject, e =>
        {
            // This maps the point to a wheel centred on the origin with radius 1, the inverse of
            // Sync's * 0.5 + 0.5.
            var p = Drag.At(_wheelRect, e) * 2f - Vector2.one;
            _s = Mathf.Clamp01(p.magnitude);
            // Atan2 spans -π to π. Repeat folds it into 0 to 1, so straight down, -π/2, gives
            // 0.75.
            _h = Mathf.Repeat(Mathf.Atan2(p.y, p.x) / (2 * Mathf.PI), 1f);
            // Near black a new hue would not show, so brightness jumps to full.
            if (_v < 0.05f) _v = 1f;
            Write();
        });

        // Brightness bar.
        _barColor = Theme.Image(area, "Brightness", Color.white);
        _barColor.raycastTarget = true;
        _bar = _barColor.rectTransform;
        _bar.anchorMin = _bar.anchorMax = _bar.pivot = new Vector2(0, 1);
        _bar.sizeDelta = new Vector2(Bar, Side);
        _bar.anchoredPosition = new Vector2(Side + 18f, -4f);
        Theme.Frame(_barColor, Theme.Edge, 1);
        Theme.Fill(Theme.Image(_bar, "Shade", Color.white, Shade()).rectTransform);
        var knob = Theme.Image(_bar, "Knob", Theme.Accent, Theme.Round);
        _knob = knob.rectTransform;
        _knob.sizeDelta = new Vector2(12, 12);
        Gesture(_barColor.gameObject, e => { _v = Drag.At(_bar, e).y; Write(); });

        // Swatches: the entry's default first, outlined in the accent, then the five.
        var all = new[] { (Color)TomlTypeConverter.ConvertToValue(item.DefaultText, typeof(Color)) }
                  .Concat(Swatches).ToArray();
        for (int i = 0; i < all.Length; i++)
        {
            var c = all[i];
            var s = Theme.Image(area, i == 0 ? "Swatch default" : "Swatch", new Color(c.r, c.g, c.b, 1));
            s.raycastTarget = true;
            Theme.Frame(s, i == 0 ? Theme.Accent : Theme.Edge, 1);
            var rt = s.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1);
            rt.sizeDelta = new Vector2(Cell, Cell);
            rt.anchoredPosition = new Vector2(Side + 18f + Bar + Gap + i % 2 * (Cell + CellGap), -4f - i / 2 * (Cell + CellGap));
            s.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                Color.RGBToHSV(c, out _h, out _s, out _v);
                Write();
            });
        }

        Sync();
    }

    // Called when the value may have moved without the picker (preset, reset).
    public void Sync()
    {
        // HSV is reread only when the text changed. This keeps hue and saturation where black or
        // grey would lose them on the way back from RGB.
        if (_item.Text != _shown)
        {
            _shown = _item.Text;
            Color.RGBToHSV((Color)_item.Entry.BoxedValue, out _h, out _s, out _v);
        }
        // With h = 0.25 and s = 1, p = (0.5, 1), the top centre.
        var p = new Vector2(Mathf.Cos(_h * 2 * Mathf.PI), Mathf.Sin(_h * 2 * Mathf.PI)) * _s * 0.5f + new Vector2(0.5f, 0.5f);
        _mark.anchorMin = _mark.anchorMax = p;
        _mark.anchoredPosition = Vector2.zero;
        // The bar shows the current hue at full brightness. The Shade sprite darkens it toward the
        // bottom.
        _barColor.color = Color.HSVToRGB(_h, _s, 1f);
        _knob.anchorMin = _knob.anchorMax = new Vector2(0.5f, _v);
        _knob.anchoredPosition = Vector2.zero;
    }

    // Writes the wheel's colour, keeping the entry's own alpha, through the window's writer. The
    // text is taken as shown first, so the Sync the write sets off keeps the wheel's hue and
    // saturation rather than reading them back from RGB.
    void Write()
    {
        var c = Color.HSVToRGB(_h, _s, _v);
        c.a = ((Color)_item.Entry.BoxedValue).a;
        var text = TomlTypeConverter.ConvertToString(c, typeof(Color));
        var was = _shown;
        _shown = text;
        if (!_w.Host.Writer.Set(_item.Entry, text)) _shown = was;
        Sync();
    }

    void Gesture(GameObject go, System.Action<PointerEventData> at)
    {
        var g = go.AddComponent<Drag>();
        g.Down = e =>
        {
            // Only the left button opens a step. End on release returns at once when none is open.
            if (e.button != PointerEventData.InputButton.Left) return;
            // A press opens the step and the release closes it, so a whole drag is one undo entry
            // and one save.
            _w.Host.Writer.Begin(_item.Entry.ConfigFile);
            _w.Smoke(true);
            at(e);
        };
        g.Move = at;
        g.Up   = e => { _w.Host.Writer.End(); _w.Smoke(false); };
    }

    // ---- pixels -------------------------------------------------------------------------------

    static Sprite _wheel, _shade;    // made once each

    static Sprite Wheel() => _wheel ??= Theme.Made(128, 128, (x, y) =>
    {
        var d = new Vector2(x + .5f - 64, y + .5f - 64) / 64f;
        float r = d.magnitude;
        var c = Color.HSVToRGB(Mathf.Repeat(Mathf.Atan2(d.y, d.x) / (2 * Mathf.PI), 1f), Mathf.Clamp01(r), 1f);
        // Alpha drops from 1 to 0 over the last 1/64 of the radius, one pixel.
        c.a = Mathf.Clamp01((1f - r) * 64f);    // 1px antialiased rim, crisp otherwise
        return c;
    });

    /// <summary>
    /// Alpha runs from 1 at y = 0 down to 0 at y = 63.
    /// </summary>
    static Sprite Shade() => _shade ??= Theme.Made(1, 64, (x, y) => new(0, 0, 0, 1f - y / 63f));
}
