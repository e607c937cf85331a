/*
 * Builds the small UGUI pieces a settings panel is made of: pointer forwarding, slider and on/off
 * visuals, scroll content sizing, hover and interactability watchers, shortcut key capture, and
 * custom line and band meshes. SliderLook and OnOff create their child images through Theme
 * helpers and expose a transparent, raycast-taking Hit image with an input component (Drag or
 * Button) that callers wire up; their look changes when a caller calls Show. KeyCapture keeps at
 * most one running capture in static state. LineGraphic and BandGraphic take points as 0..1
 * fractions of their rectangle and rebuild their mesh after Set marks vertices dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrateRix.Shared;

// Small interaction parts and controls the settings panel builds its rows out of.

/// <summary>Pointer events for one graphic, forwarded to whoever listens.</summary>
internal sealed class Drag : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, IPointerUpHandler
{
    /// <summary>
    /// Each callback is optional, and a null one drops its event. Begin and end drag are accepted
    /// but ignored, so only Move is raised while dragging.
    /// </summary>
    public Action<PointerEventData> Down, Move, Up, Click;
    public void OnPointerDown(PointerEventData e) => Down?.Invoke(e);
    public void OnPointerUp(PointerEventData e) => Up?.Invoke(e);
    public void OnPointerClick(PointerEventData e) => Click?.Invoke(e);
    public void OnBeginDrag(PointerEventData e) { }
    public void OnDrag(PointerEventData e) => Move?.Invoke(e);
    public void OnEndDrag(PointerEventData e) { }

    /// <summary>Where a pointer is along r's rectangle, each axis 0 at the bottom-left edge and 1 at the top-right,
    /// clamped so a pointer outside the rectangle lands on its nearest edge.</summary>
    public static Vector2 At(RectTransform r, PointerEventData e)
    {
        // The local point is in r's own space, so subtracting xMin and yMin measures from the
        // bottom-left corner. For example, with width 200 and xMin -100, a local x of 0 gives (0 +
        // 100) / 200 = 0.5.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(r, e.position, e.pressEventCamera, out var p);
        var flat = r.rect;
        return new Vector2(Mathf.Clamp01((p.x - flat.xMin) / flat.width), Mathf.Clamp01((p.y - flat.yMin) / flat.height));
    }
}

/// <summary>A slider's look: a thin track, an ember fill up to the value, and a knob with a soft glow around it.</summary>
internal sealed class SliderLook
{
    public readonly Image Hit;
    public readonly Drag Pointer;
    private readonly RectTransform _track;
    private readonly Image _fill, _glow, _knob;

    public SliderLook(Transform parent, string name = "Slider")
    {
        // Hit is transparent but takes raycasts, so the whole slider area, not only the thin
        // track, feeds the Drag added at the end.
        Hit = Theme.Image(parent, name, Color.clear, null, false);
        Hit.raycastTarget = true;
        _track = Theme.Image(Hit.transform, "Track", Theme.Hex(0x86734F, 1f), null, false).rectTransform;
        Theme.Place(_track, 0f, 0.5f, 1f, 0.5f, 8f, -2f, 8f, -2f);
        _fill = Theme.Image(_track, "Fill", Theme.Ember, null, false);
        // Glow and knob are children of the track, so the anchors Show gives them are fractions of
        // the track. The glow is created first and draws behind the knob.
        _glow = Theme.Image(_track, "Glow", new Color(Theme.Ember.r, Theme.Ember.g, Theme.Ember.b, 0.22f), Theme.Round, false);
        _glow.rectTransform.sizeDelta = new Vector2(24f, 24f);
        _knob = Theme.Image(_track, "Knob", Theme.Accent, Theme.Round, false);
        _knob.rectTransform.sizeDelta = new Vector2(14f, 14f);
        Pointer = Hit.gameObject.AddComponent<Drag>();
    }

    /// <summary>Where a pointer is along this slider's track, 0..1.</summary>
    public float At(PointerEventData e) => Drag.At(_track, e).x;

    /// <summary>Shows a 0..1 fraction: the knob at it, ember filled from zero to it.</summary>
    public void Show(float t, float zero = 0f)
    {
        Theme.Place(_fill.rectTransform, Mathf.Min(zero, t), 0f, Mathf.Max(zero, t), 1f, 0f, 0f, 0f, 0f);
        foreach (var mark in new[] { _glow, _knob })
        {
            var r = mark.rectTransform;
            // Both marks are anchored at the value and mid-height, and their offset is reset so
            // they center exactly on that point.
            r.anchorMin = r.anchorMax = new Vector2(t, 0.5f);
            r.anchoredPosition = Vector2.zero;
        }
    }
}

/// <summary>A two-state control, drawn either as a sliding switch or as a check box.</summary>
internal sealed class OnOff
{
    public readonly Image Hit;
    public readonly Button Button;
    /// <summary>
    /// Set by Switch or Check, the only callers of the private constructor, so Show has a drawing
    /// action on every instance they return.
    /// </summary>
    private Action<bool> _show;
    public const float SwitchWidth = 46f;

    private OnOff(Transform parent, float width, float height)
    {
        Hit = Theme.Image(parent, "Toggle", Color.clear, null, false);
        Hit.raycastTarget = true;
        var rect = Hit.rectTransform;
        // Pivot and anchors sit at left-middle, so the control extends rightward from its parent's
        // left edge at mid-height.
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
        rect.sizeDelta = new Vector2(width, height);
        Theme.Size(Hit, width, height, -1f);
        Button = Hit.gameObject.AddComponent<Button>();
        // With no transition, a click leaves the look unchanged. The caller decides the new state
        // and calls Show.
        Button.transition = Selectable.Transition.None;
    }

    public void Show(bool on) => _show(on);

    public static OnOff Switch(Transform parent)
    {
        var toggle = new OnOff(parent, SwitchWidth, 26f);
        var track = Theme.Image(toggle.Hit.transform, "Track", Theme.Dark, Theme.Pill, false);
        Theme.Place(track.rectTransform, 0f, 0.5f, 1f, 0.5f, 2f, -11f, 2f, -11f);
        var edge = Theme.Image(track.transform, "Edge", Theme.Muted, Theme.PillEdge, false);
        Theme.Fill(edge.rectTransform, 0f);
        var knob = Theme.Image(track.transform, "Knob", Theme.Muted, Theme.Round, false);
        var k = knob.rectTransform;
        k.sizeDelta = new Vector2(16f, 16f);
        k.anchorMin = k.anchorMax = new Vector2(0f, 0.5f);
        toggle._show = on =>
        {
            track.color = on ? Theme.Lit : Theme.Dark;
            edge.color = on ? Theme.Ember : Theme.Muted;
            knob.color = on ? Theme.Accent : Theme.Muted;
            // The knob is anchored at the track's left edge and moves 20 px between its off and on
            // positions.
            k.anchoredPosition = new Vector2(on ? 31f : 11f, 0f);
        };
        return toggle;
    }

    public static OnOff Check(Transform parent, float size = 24f)
    {
        var toggle = new OnOff(parent, size, size);
        var box = Theme.Image(toggle.Hit.transform, "Box", Theme.Dark, null, false);
        Theme.Fill(box.rectTransform, 1f);
        Theme.Frame(box, Theme.Muted, 1);
        // The tick is a LineGraphic filling the box with an inset. Its three fractional points
        // draw a short stroke down and a long stroke up.
        var tick = Theme.Fill(Theme.Rect(box.transform, "Tick"), 4f).gameObject.AddComponent<LineGraphic>();
        tick.color = Theme.Accent;
        tick.Thickness = 2.4f;
        // Raycasts go through the tick, so clicks on it still reach the Button on Hit.
        tick.raycastTarget = false;
        tick.Set(new[] { new Vector2(0.08f, 0.5f), new Vector2(0.4f, 0.16f), new Vector2(0.94f, 0.86f) });
        toggle._show = on => tick.enabled = on;
        return toggle;
    }
}

/// <summary>Keeps a scroll view's content at least as tall as its viewport.</summary>
internal sealed class FillView : MonoBehaviour
{
    private RectTransform _content;
    private LayoutElement _least;
    private bool _changed;

    public static void On(ScrollRect scroll)
    {
        // Sits on the viewport so it hears the viewport's size changes. It reuses the content's
        // LayoutElement if there is one.
        var view = scroll.viewport.gameObject.AddComponent<FillView>();
        view._content = scroll.content;
        view._least = scroll.content.GetComponent<LayoutElement>() ?? scroll.content.gameObject.AddComponent<LayoutElement>();
        view.Fit();
    }

    /// <summary>
    /// Only flags the change. The layout edit is deferred to LateUpdate rather than made inside
    /// this callback.
    /// </summary>
    private void OnRectTransformDimensionsChange() => _changed = true;

    private void LateUpdate()
    {
        if (!_changed) return;
        _changed = false;
        Fit();
    }

    private void Fit()
    {
        // Guards a FillView added without On, where no fields were set.
        if (_least == null) return;
        var height = ((RectTransform)transform).rect.height;
        // A half-pixel tolerance skips rebuilds over tiny float differences.
        if (Mathf.Abs(_least.minHeight - height) < 0.5f) return;
        _least.minHeight = height;
        LayoutRebuilder.MarkLayoutForRebuild(_content);
    }
}

/// <summary>Tracks whether the pointer is over a graphic; leaving also counts when the graphic is disabled.</summary>
internal sealed class Hover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Action<bool> Changed;
    public bool Over { get; private set; }

    public void OnPointerEnter(PointerEventData e)
    {
        Over = true;
        Changed?.Invoke(true);
    }

    public void OnPointerExit(PointerEventData e)
    {
        Over = false;
        Changed?.Invoke(false);
    }

    /// <summary>
    /// If the graphic is disabled while hovered, listeners are told the pointer left so no hover
    /// state is left on. Nothing fires if it was not over.
    /// </summary>
    private void OnDisable()
    {
        if (!Over) return;
        Over = false;
        Changed?.Invoke(false);
    }
}

/// <summary>A panel-colored backing whose opacity follows the theme's ground setting; hidden when fully clear.</summary>
internal sealed class GroundMark : MonoBehaviour
{
    public Image Image;

    /// <summary>
    /// Refreshes on each enable, so a ground alpha changed while hidden shows on return. Other
    /// changes need an explicit Show.
    /// </summary>
    private void OnEnable() => Show();

    public void Show()
    {
        if (Image == null) return;
        var alpha = Theme.GroundAlpha;
        Image.color = new Color(Theme.Panel.r, Theme.Panel.g, Theme.Panel.b, alpha);
        // At 0.001 or below, the image is disabled instead of being drawn fully clear.
        Image.enabled = alpha > 0.001f;
    }
}

/// <summary>Reports when the selectable on the same object becomes interactable or stops being so.</summary>
internal sealed class Interactable : MonoBehaviour
{
    public Action<bool> Changed;
    private Selectable _selectable;
    /// <summary>
    /// -1 means nothing has been reported yet, so the first LateUpdate always raises Changed with
    /// the current state.
    /// </summary>
    private int _was = -1;

    private void Awake() => _selectable = GetComponent<Selectable>();

    private void LateUpdate()
    {
        // Polled each frame. A missing Selectable counts as not interactable.
        var now = _selectable != null && _selectable.IsInteractable() ? 1 : 0;
        if (now == _was) return;
        _was = now;
        Changed?.Invoke(now == 1);
    }
}

/// <summary>Waits for the next key press and hands it back as a shortcut with the modifiers held. Escape is ignored,
/// Backspace clears the shortcut, and cancelling hands back null.</summary>
internal sealed class KeyCapture : MonoBehaviour
{
    public static KeyCapture Active;
    /// <summary>
    /// The frame a key was last taken, so other code can tell that a press on that frame was used
    /// up here.
    /// </summary>
    public static int TakenFrame = -1;
    private static readonly KeyCode[] Modifiers =
    {
        KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt,
    };
    private Action<KeyboardShortcut?> _done;
    private int _since;

    public static void Start(GameObject on, Action<KeyboardShortcut?> done)
    {
        // Any earlier capture is cancelled first, which hands its callback null.
        Cancel();
        Active = on.GetComponent<KeyCapture>() ?? on.AddComponent<KeyCapture>();
        Active._done = done;
        // Update skips this frame, so the press that started the capture is not captured itself.
        Active._since = Time.frameCount;
        Active.enabled = true;
    }

    public static bool Cancel()
    {
        if (Active == null) return false;
        var capture = Active;
        // State is cleared before the callback runs, so a callback that starts a new capture is
        // not undone.
        Active = null;
        capture.enabled = false;
        capture._done?.Invoke(null);
        return true;
    }

    private void OnDisable()
    {
        // Disabling the component any other way clears Active without calling the callback.
        if (Active == this) Active = null;
    }

    private void Update()
    {
        if (Active != this || Time.frameCount == _since || !Input.anyKeyDown) return;
        // Scans every KeyCode once a new key is down. Mouse buttons and Escape are skipped, so
        // clicking or pressing Escape leaves the capture waiting.
        foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
        {
            if (key == KeyCode.None || key == KeyCode.Escape) continue;
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) continue;
            // A modifier alone never completes a capture; modifiers are only recorded as held
            // alongside the first other key.
            if (Array.IndexOf(Modifiers, key) >= 0 || !Input.GetKeyDown(key)) continue;

            var held = new List<KeyCode>();
            foreach (var modifier in Modifiers)
                if (Input.GetKey(modifier)) held.Add(modifier);
            // The callback is copied before state is cleared, so it is still available when
            // invoked below.
            var done = _done;
            Active = null;
            enabled = false;
            TakenFrame = Time.frameCount;
            // Backspace yields KeyboardShortcut.Empty, a cleared binding, which differs from the
            // null a cancel sends.
            done?.Invoke(key == KeyCode.Backspace ? KeyboardShortcut.Empty : new KeyboardShortcut(key, held.ToArray()));
            return;
        }
    }
}

/// <summary>A polyline through points given as fractions of its rectangle, solid or dashed.</summary>
internal sealed class LineGraphic : MaskableGraphic
{
    public readonly List<Vector2> Points = new List<Vector2>();
    public float Thickness = 2f;
    public float Dash;

    public void Set(IEnumerable<Vector2> points)
    {
        Points.Clear();
        Points.AddRange(points);
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        // Fewer than two points draw nothing. Segments shorter than 0.01 are skipped below.
        if (Points.Count < 2) return;
        var rect = rectTransform.rect;
        // Maps a fraction to local coordinates. With xMin -50 and width 100, x 0.25 gives -25.
        Vector2 P(Vector2 p) => new Vector2(rect.xMin + p.x * rect.width, rect.yMin + p.y * rect.height);

        // travelled carries the dash phase across segments, so the pattern continues around
        // corners.
        var travelled = 0f;
        for (var i = 1; i < Points.Count; i++)
        {
            var from = P(Points[i - 1]);
            var to = P(Points[i]);
            var length = Vector2.Distance(from, to);
            if (length < 0.01f) continue;
            if (Dash <= 0f)
            {
                Quad(vh, from, to);
                continue;
            }
            var along = 0f;
            while (along < length)
            {
                // With Dash 4 and travelled 6, the phase is 6, which is in the gap. The step is 8
                // - 6 = 2, capped by what is left of the segment, and nothing is drawn. The next
                // phase of 0 draws a 4-long dash.
                var phase = travelled % (2f * Dash);
                var step = Mathf.Min((phase < Dash ? Dash : 2f * Dash) - phase, length - along);
                if (phase < Dash)
                    Quad(vh, Vector2.Lerp(from, to, along / length), Vector2.Lerp(from, to, (along + step) / length));
                along += step;
                travelled += step;
            }
        }
    }

    private void Quad(VertexHelper vh, Vector2 a, Vector2 b)
    {
        // side is the perpendicular at half thickness. cap extends each end by half thickness, so
        // joined segments overlap at corners.
        var side = new Vector2(a.y - b.y, b.x - a.x).normalized * (Thickness * 0.5f);
        var cap = (b - a).normalized * (Thickness * 0.5f);
        a -= cap;
        b += cap;
        var start = vh.currentVertCount;
        var vertex = UIVertex.simpleVert;
        vertex.color = color;
        vertex.position = a - side;
        vh.AddVert(vertex);
        vertex.position = a + side;
        vh.AddVert(vertex);
        vertex.position = b + side;
        vh.AddVert(vertex);
        vertex.position = b - side;
        vh.AddVert(vertex);
        vh.AddTriangle(start, start + 1, start + 2);
        vh.AddTriangle(start + 2, start + 3, start);
    }
}

/// <summary>A filled band between two edges of matching point counts, given as fractions of its rectangle.</summary>
internal sealed class BandGraphic : MaskableGraphic
{
    private readonly List<Vector2> _sideA = new List<Vector2>();
    private readonly List<Vector2> _sideB = new List<Vector2>();

    public void Set(List<Vector2> sideA, List<Vector2> sideB)
    {
        _sideA.Clear();
        _sideB.Clear();
        // Edges with mismatched counts leave both lists empty, so nothing is drawn.
        if (sideA.Count == sideB.Count)
        {
            _sideA.AddRange(sideA);
            _sideB.AddRange(sideB);
        }
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        var rect = rectTransform.rect;
        var vertex = UIVertex.simpleVert;
        vertex.color = color;
        // Vertices interleave, with side A at 2i and side B at 2i+1. Each pair after the first
        // closes a quad with the previous pair. For i = 1, the triangles are (0,1,3) and (3,2,0).
        for (var i = 0; i < _sideA.Count; i++)
        {
            vertex.position = new Vector2(rect.xMin + _sideA[i].x * rect.width, rect.yMin + _sideA[i].y * rect.height);
            vh.AddVert(vertex);
            vertex.position = new Vector2(rect.xMin + _sideB[i].x * rect.width, rect.yMin + _sideB[i].y * rect.height);
            vh.AddVert(vertex);
            if (i == 0) continue;
            var at = 2 * i;
            vh.AddTriangle(at - 2, at - 1, at + 1);
            vh.AddTriangle(at + 1, at, at - 2);
        }
    }
}

/// <summary>One tab of the settings panel and whether anything on it has changed.</summary>
internal sealed class TabEntry
{
    public string Title;
    public string Name;
    public SettingTab Settings;
    public object Page;
    public Func<bool> ChangedNow;

    /// <summary>
    /// ChangedNow, when set, decides alone. Otherwise any changed item in Settings counts. With
    /// neither set, the result is false.
    /// </summary>
    public bool Changed => ChangedNow != null ? ChangedNow() : Settings != null && Settings.Items.Any(i => i.Changed);
}
