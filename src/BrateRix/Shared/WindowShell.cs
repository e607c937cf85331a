using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrateRix.Shared;

// The window everything else belongs to: the title bar, the mod cards, the tab strip and
// its arrows, the search box, the note, Presets and the reset, the corner handle that
// resizes it. The list and the details are filled by whoever listens on ShowBody; the shell
// lays them out with Split.
internal sealed class WindowShell
{
    public const float Width = 1300f;
    public const float Height = 800f;
    public const float MinWidth = 1100f;
    public const float MinHeight = 680f;

    // The range the scale slider spans.
    public const float LeastScale = 0.6f;
    public const float MostScale = 1.1f;

    private static readonly Color CardFace = Theme.Hex(1971468);
    private static readonly Color ShownFace = Theme.Hex(3877399);

    private SliderLook _scaleSlider;
    private TextMeshProUGUI _scaleValue;

    public readonly SettingsHost Host;
    public readonly List<TabEntry> Tabs = new();
    public GameObject Root;
    private bool _builtRussian;

    public RectTransform Window;
    public RectTransform Body;
    public RectTransform ListArea;
    public RectTransform DetailArea;
    public RectTransform Overlay;

    private readonly List<Card> _cards = new();
    public CanvasGroup Group;
    public ModModel Mod;              // the mod the window is showing
    public int TabIndex;              // which tab of its is open
    public bool Searching { get; private set; }   // on while the search box has words in it

    private RectTransform _tabRow;
    private RectTransform _cardRow;
    private Button _windowKey;
    private TextMeshProUGUI _windowKeyLabel;
    public TMP_InputField Search;
    public TextMeshProUGUI SearchCount;  // how many rows the search has left
    private GameObject _searchClear;
    private Button _resetTab;
    public RectTransform PresetButton;
    public Action<TabEntry> ShowBody;
    private TextMeshProUGUI _note;
    private float _noteUntil;

    private Canvas _canvas;
    private Action<float> _showBackdrop;
    private float _alpha = 1f;
    private float _alphaTarget = 1f;
    private int _placeAgain;
    private ScrollRect _tabScroll;
    private GameObject _moreLeft, _moreRight;
    private Action<bool> _kept;
    public TabEntry Tab => TabIndex >= 0 && TabIndex < Tabs.Count ? Tabs[TabIndex] : null;
    public bool IsOpen => Root != null && Root.activeSelf;

    public event Action<WindowShell> TabsMade;
    public event Action Built;
    public event Action Closed;

    // Where the list gives way to the details when the editor shows them side by side.
    public const float WideList = 0.62f;
    public const float NarrowDetails = 340f;
    private RectTransform _divide;

    private const float CardHeight = 40f;
    private const float CardText = 22f;
    private const float MotifShown = 0.16f;
    private const float MotifOther = 0.11f;
    private string _drawnMarks;
    public Action PresetMenu;
    public Action ResetTab;

    public WindowShell(SettingsHost host)
    {
        Host = host;
        // The reset button follows every write made through the writer, not only those from this
        // window.
        host.Writer.Changed += ShowReset;
    }

    // Show the window on this mod, everything else as it was left.
    public void Open(string guid)
    {
        SettingsText.ReadLanguage();
        // A window built in the other language is thrown away and built again, so every fixed
        // label reads in the current one.
        if (Root != null && _builtRussian != SettingsLanguage.Russian) Discard();
        if (Root == null) { Build(); _builtRussian = SettingsLanguage.Russian; }
        Root.SetActive(true);
        GameHooks.Opened();
        LoadPlace();
        _placeAgain = 2;
        // The host's models are rebuilt when any is stale, built in the other language, or when
        // the registry's count differs.
        if (Host.Mods.Any(m => m.Stale || m.Russian != SettingsLanguage.Russian) || Host.Mods.Count != SettingsRegistry.Mods().Count) Host.Rebuild();
        // Falls back from the asked-for mod to the one shown last, then to the first. It is null
        // only when there are no mods.
        var mod = Host.Mods.FirstOrDefault(m => m.Guid == guid) ?? Host.Mods.FirstOrDefault(m => m.Guid == Mod?.Guid) ?? Host.Mods.FirstOrDefault();
        Smoke(false);
        // The open tab is kept only when the same mod is opened again.
        ShowMod(mod, Mod != null && mod != null && mod.Guid == Mod.Guid ? TabIndex : 0);
        _alpha = 1f;
        Group.alpha = 1f;
        _showBackdrop(Host.Backdrop?.Value ?? 1f);
        ShowScale(-1f);
        ShowReset();
    }

    public void Close()
    {
        if (!IsOpen) return;
        Host.Writer.Clear();
        Root.SetActive(false);
        GameHooks.Closed();
        Closed?.Invoke();
    }

    // A rebuild under an open window must not half-run: the window the player was looking at
    // would keep its old panels holding controls that every later write misses.
    public void Discard()
    {
        try { Close(); }
        catch (Exception e) { Debug.LogWarning("[Settings] the broken window did not close cleanly: " + e.Message); }
        finally
        {
            // Runs even when Close threw, so a broken window is never left in the scene.
            if (Root != null) { Root.SetActive(false); UnityEngine.Object.Destroy(Root); }
            Root = null;
            GameHooks.Closed();
        }
    }

    // Fade the window back while something held over it goes on, the dropdown or the rebind;
    // whoever held it before is told it has lost it.
    public void Smoke(bool hold, Action<bool> keep = null)
    {
        _alphaTarget = hold ? 0.3f : 1f;
        // A different holder is told it lost the hold. Passing the same callback again only
        // repeats `true` to it.
        if (_kept != null && _kept != keep) _kept(false);
        _kept = hold ? keep : null;
        _kept?.Invoke(true);
    }

    public void Tick()
    {
        // Open sets this to 2. On the second tick after it, the place is loaded again and the tabs
        // redrawn, using whatever size the canvas reports by then.
        if (_placeAgain > 0 && --_placeAgain == 0) { LoadPlace(); DrawTabs(); ShowActiveTab(); }
        ShowMore();
        if (_noteUntil > 0 && Time.unscaledTime > _noteUntil) { _noteUntil = 0; if (_note != null) _note.text = ""; }
        if (Mathf.Approximately(_alpha, _alphaTarget)) return;
        // Unscaled time, so fading runs while the game is paused. A full 0→1 change takes 0.15 s.
        _alpha = Mathf.MoveTowards(_alpha, _alphaTarget, Time.unscaledDeltaTime / 0.15f);
        Group.alpha = _alpha;
    }

    // ----- what is showing -------------------------------------------------------------

    public void ShowMod(ModModel mod, int tab = 0)
    {
        Mod = mod;
        ShowCards();
        ShowWindowKey();
        Tabs.Clear();
        if (mod != null) foreach (var t in mod.Tabs) Tabs.Add(new TabEntry { Title = t.Title, Name = t.Name, Settings = t });
        // Listeners run before the index is clamped, so tabs they add or remove are counted.
        TabsMade?.Invoke(this);
        // Zero tabs gives index 0, which `Tab` reads as null, and then no body is shown.
        ShowTab(Mathf.Clamp(tab, 0, Math.Max(0, Tabs.Count - 1)));
    }

    // Lay the list and the details side by side: the list wide for the editor, otherwise the
    // details a narrow strip at the right, with the divide between.
    public void Split(bool editor)
    {
        if (editor)
        {
            Theme.Place(ListArea, 0f, 0f, WideList, 1f, 0f, 0f, 8f, 0f);
            Theme.Place(DetailArea, WideList, 0f, 1f, 1f, 10f, 0f, 0f, 0f);
            Theme.Place(_divide, WideList, 0f, WideList, 1f, 0f, 0f, -1f, 0f);
        }
        else
        {
            Theme.Place(ListArea, 0f, 0f, 1f, 1f, 0f, 0f, 348f, 0f);
            Theme.Place(DetailArea, 1f, 0f, 1f, 1f, -330f, 0f, 0f, 0f);
            Theme.Place(_divide, 1f, 0f, 1f, 1f, -340f, 0f, 339f, 0f);
        }
    }

    public void ShowTab(int index)
    {
        TabIndex = index;
        DrawTabs();
        ShowActiveTab();
        Clear(ListArea);
        Clear(DetailArea);
        if (Tab != null) ShowBody?.Invoke(Tab);
        ShowReset();
    }

    // Searching shows no tab as open, and with it leaves nothing for the reset to act on.
    public void SetSearching(bool on)
    {
        if (Searching == on) return;
        Searching = on;
        // Before the window is built only the flag is kept. The next DrawTabs reads it.
        if (Root == null) return;
        DrawTabs();
        ShowReset();
    }

    private void ShowReset()
    {
        if (_resetTab == null) return;
        var showing = Searching ? null : Tab;
        // With a settings tab, only changed items not marked `Machine` enable the reset. A tab
        // without settings uses its own changed flag.
        _resetTab.interactable = showing != null && (showing.Settings != null ? showing.Settings.Items.Any(i => i.Changed && !i.Machine) : showing.Changed);
    }

    // Rebuild the mod buttons only when the set of mods changed.
    private void ShowCards()
    {
        if (_cardRow == null) return;
        // Compared in order, so a reordered mod list also rebuilds the cards. After this every
        // card's guid is in `Host.Mods`, which the `First` below relies on.
        if (!_cards.Select(c => c.Guid).SequenceEqual(Host.Mods.Select(m => m.Guid))) MakeCards();
        foreach (var c in _cards)
        {
            var mod = Host.Mods.First(m => m.Guid == c.Guid);
            var shown = Mod != null && mod.Guid == Mod.Guid;
            var master = mod.Master;
            var on = master == null || (bool)master.Entry.BoxedValue;

            // Switched off, the whole card reads as off, not only the mark on its switch.
            var colors = CardColors(mod);
            var strong = colors.Item1;
            var light = colors.Item2;
            if (!on) { strong = Theme.Grey(strong); light = Theme.Grey(light); }
            // Cards not shown are pulled 35% toward the card face, after greying, so off and not
            // shown together fade most.
            if (!shown) { strong = Color.Lerp(strong, CardFace, 0.35f); light = Color.Lerp(light, CardFace, 0.35f); }
            c.Edge.sprite = Theme.CardEdge(strong, light, shown ? 3 : 2);
            if (c.Motif != null)
            {
                // The shown mod's motif is a little stronger than the others'.
                var k = shown ? MotifShown : MotifOther;
                c.Motif.Show(new Color(strong.r, strong.g, strong.b, k), new Color(light.r, light.g, light.b, k));
            }

            c.Back.color = shown ? ShownFace : CardFace;
            var colours = c.Button.colors;
            colours.normalColor = colours.selectedColor = Color.white;
            // The shown card is plain white on hover; the others tint above one.
            colours.highlightedColor = shown ? Color.white : new Color(1.5f, 1.5f, 1.5f, 1f);
            colours.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            c.Button.colors = colours;

            c.Name.color = !on ? Theme.Muted : shown ? Theme.Accent : Color.Lerp(Theme.Label, Theme.Muted, 0.4f);
            c.Switch.gameObject.SetActive(shown && master != null);
            if (shown && master != null) c.On.Show(on);
        }
    }

    private void MakeCards()
    {
        Clear(_cardRow);
        _cards.Clear();
        foreach (var mod in Host.Mods)
        {
            var guid = mod.Guid;
            var card = new Card { Guid = guid, Back = Theme.Image(_cardRow, "Mod " + guid, CardFace, Theme.CardFace) };
            card.Back.raycastTarget = true;
            var lay = card.Back.gameObject.AddComponent<HorizontalLayoutGroup>();
            lay.padding = new RectOffset(16, 16, 0, 0);
            lay.spacing = 12f;
            lay.childAlignment = TextAnchor.MiddleCenter;
            lay.childControlWidth = lay.childControlHeight = true;
            lay.childForceExpandWidth = lay.childForceExpandHeight = false;
            Theme.Size(card.Back, -1, CardHeight);
            card.Button = card.Back.gameObject.AddComponent<Button>();
            card.Button.targetGraphic = card.Back;

            // Where the mod has a motif, it lies behind the words, tinted by the card.
            var motif = Theme.Motif(mod.Motif);
            if (motif != null)
            {
                var pic = new GameObject("Card motif", typeof(RectTransform)) { layer = 5 }.AddComponent<RawImage>();
                pic.transform.SetParent(card.Back.transform, false);
                pic.texture = motif;
                pic.raycastTarget = false;
                Theme.Fill(pic.rectTransform, 2f);
                pic.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                card.Motif = pic.gameObject.AddComponent<MotifTint>();
            }

            card.Button.onClick.AddListener(() => { var m = Host.Mods.FirstOrDefault(x => x.Guid == guid); if (m != null && m.Guid != Mod?.Guid) ShowMod(m); });
            card.Name = Theme.Text(card.Back.transform, mod.Name.ToUpperInvariant(), CardText, Theme.Label, true, TextAlignmentOptions.Center);
            card.Name.enableAutoSizing = true;
            card.Name.fontSizeMin = 14f;
            card.Name.fontSizeMax = CardText;
            Theme.Size(card.Name.rectTransform).minWidth = 56f;
            card.Switch = Theme.Rect(card.Back.transform, "Mod switch");
            Theme.Size(card.Switch, 46f, 26f);
            card.On = OnOff.Switch(card.Switch);
            card.On.Button.onClick.AddListener(FlipMod);
            card.Edge = Theme.Image(card.Back.transform, "Card edge", Color.white);
            card.Edge.type = Image.Type.Sliced;
            Theme.Fill(card.Edge.rectTransform);
            card.Edge.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            _cards.Add(card);
        }
    }

    private sealed class Card
    {
        public string Guid;
        public Image Back, Edge;
        public MotifTint Motif;
        public Button Button;
        public TextMeshProUGUI Name;
        public RectTransform Switch;
        public OnOff On;
    }

    // The mod's motif beneath the card's words, tinted from one side of the card to the other.
    private sealed class MotifTint : BaseMeshEffect
    {
        private Color _left, _right;

        public void Show(Color left, Color right)
        {
            if (left == _left && right == _right) return;
            _left = left;
            _right = right;
            graphic.SetVerticesDirty();
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            // The texture is stretched to the card's height and cropped on the right. A 100×40
            // card (aspect 2.5) over a 1024×256 picture (aspect 4) shows the left 0.625 of it,
            // while a wider card shows all of it.
            var rect = graphic.rectTransform.rect;
            var tex = graphic.mainTexture;

            // Only as much of the picture's width as the card's shape allows is shown, from its
            // left edge, at its full height.
            var view = tex == null || rect.height <= 0f || tex.height == 0 ? 1f : Mathf.Min(1f, rect.width / rect.height / ((float)tex.width / tex.height));

            var v = default(UIVertex);
            for (var i = 0; i < vh.currentVertCount; i++)
            {
                vh.PopulateUIVertex(ref v, i);
                // The colour and the texture's u both follow the vertex's fraction across the
                // card. A zero-width card takes the left colour.
                var t = rect.width > 0f ? Mathf.Clamp01((v.position.x - rect.xMin) / rect.width) : 0f;
                v.color = Color.Lerp(_left, _right, t);
                v.uv0 = new Vector4(t * view, v.uv0.y, 0f, 0f);
                vh.SetUIVertex(v, i);
            }
        }
    }

    private static (Color, Color) CardColors(ModModel m)
    {
        Color main, light;
        if (m.Colors != null && m.Colors.Length > 0)
        {
            main = m.Colors[0];
            light = m.Colors.Length > 1 ? m.Colors[1] : Turned(main);
        }
        else
        {
            uint h = 2166136261;
            // FNV-1a over the guid's UTF-16 characters, wrapping on overflow, so a mod without
            // colours always gets the same hue.
            foreach (var ch in m.Guid) h = unchecked((h ^ ch) * 16777619u);
            // The hash modulo 360 picks the hue in whole degrees; saturation and value are fixed.
            main = Color.HSVToRGB((h % 360) / 360f, 0.4f, 0.8f);
            light = Turned(main);
        }

        return (Theme.OnWood(main), Theme.OnWood(light));
    }

    private static Color Turned(Color c)
    {
        Color.RGBToHSV(c, out var h, out var s, out var v);
        // The second colour is the first with its hue turned by 0.08 of the wheel, wrapping past
        // 1, and dimmed to 95%.
        return Color.HSVToRGB((h + 0.08f) % 1f, s, v * 0.95f);
    }

    // ----- the mod itself --------------------------------------------------------------

    // Flipping the mod's master switch refreshes the cards by hand.
    private void FlipMod()
    {
        var master = Mod?.Master; if (master == null) return;
        Host.Writer.Set(master.Entry, TomlTypeConverter.ConvertToString(!(bool)master.Entry.BoxedValue, typeof(bool)));
        ShowCards();
        if (master.Restart) Note(SettingsText.Restart);
    }
    // Which key opens the window: one from the shown mod's own config file first, otherwise
    // the first the host found.
    private ConfigEntry<KeyboardShortcut> WindowKey => Host.Keys.FirstOrDefault(k => k.ConfigFile == Mod?.Config) ?? Host.Keys.FirstOrDefault();

    private void ShowWindowKey()
    {
        if (_windowKey == null) return;
        // While this button is capturing a key, its "press a key" label is left alone.
        if (KeyCapture.Active != null && KeyCapture.Active.gameObject == _windowKey.gameObject) return;
        var entry = WindowKey;
        _windowKey.gameObject.SetActive(entry != null);
        if (entry == null) return;
        _windowKeyLabel.text = string.Format(SettingsText.WindowKey, SettingRows.KeyText(entry.GetSerializedValue()));
        Theme.Size(_windowKey, Theme.Wide(_windowKeyLabel));
    }

    private void SetWindowKey()
    {
        var key = WindowKey;
        if (key == null) return;
        _windowKeyLabel.text = SettingsText.PressKey;
        KeyCapture.Start(_windowKey.gameObject, pressed =>
        {
            // No value means the capture ended without a key, and the setting stays as it was.
            if (pressed.HasValue) Host.Writer.Set(key, TomlTypeConverter.ConvertToString(pressed.Value, typeof(KeyboardShortcut)));
            ShowWindowKey();
        });
    }

    // A few words toward the foot, ebbing away on their own. Red where the words are there
    // because something was refused.
    public void Note(string text, bool error = false)
    {
        if (_note == null) return;
        _note.text = text;
        _note.color = error ? Theme.Error : Theme.Muted;
        // Tick clears the words once this time passes. Zero means no note is up.
        _noteUntil = Time.unscaledTime + 4f;
    }

    public void ShowChanged()
    {
        ShowCards();
        ShowWindowKey();
        MarkTabs();
    }

    // The tab strip is drawn again only when a tab's changed mark differs from what was drawn.
    private void MarkTabs() { if (TabMarks() != _drawnMarks) DrawTabs(); }

    private string TabMarks() => string.Concat(Tabs.Select(t => t.Changed ? '1' : '0'));

    // ----- the tab strip ---------------------------------------------------------------

    public void DrawTabs()
    {
        _drawnMarks = TabMarks();
        Clear(_tabRow);
        var groups = new List<HorizontalLayoutGroup>();
        var natural = 0f;

        for (var i = 0; i < Tabs.Count; i++)
        {
            var at = i;
            var t = Tabs[i];
            var open = i == TabIndex && !Searching;

            var tab = Theme.Image(_tabRow, "Tab " + (t.Name ?? t.Title), Color.clear);
            tab.raycastTarget = true;
            Button b = tab.gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(() => ShowTab(at));
            var lay = tab.gameObject.AddComponent<HorizontalLayoutGroup>();
            lay.padding = new RectOffset(14, 14, 4, 10);
            lay.spacing = 6f;
            lay.childAlignment = TextAnchor.MiddleCenter;
            lay.childControlWidth = lay.childControlHeight = true;
            lay.childForceExpandWidth = lay.childForceExpandHeight = false;

            TextMeshProUGUI label = Theme.Text(tab.transform, t.Title, 19f, open ? Theme.Accent : Theme.Muted, false, TextAlignmentOptions.Left);
            label.overflowMode = TextOverflowModes.Overflow;
            if (!open) tab.gameObject.AddComponent<Hover>().Changed = over => label.color = over ? Theme.Label : Theme.Muted;
            groups.Add(lay);
            // An estimate made before layout: label, plus the default 14+14 padding, plus the 2 of
            // spacing. A changed mark adds its 8 width and 6 spacing.
            natural += label.preferredWidth + 28f + 2f;

            if (t.Changed)
            {
                var mark = Theme.Rect(tab.transform, "Changed");
                Theme.Size(mark, 8f, 8f);
                Theme.Diamond(mark, Theme.Ember, 6f).GetComponent<LayoutElement>().ignoreLayout = true;
                natural += 14f;
            }

            // A bar under the open tab that fades away at both ends.
            if (open)
            {
                var bar = Theme.Image(tab.transform, "Mark", Theme.Ember, Theme.Fade);
                bar.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                Theme.Place(bar.rectTransform, 0f, 0f, 1f, 0f, 4f, 3f, 4f, -6f);
            }
        }

        // Every tab's padding shrunk evenly, down to a floor, so the row fits where it can;
        // what still does not is reached by the arrows.
        var width = ((RectTransform)_tabRow.parent).rect.width;
        if (natural > width && groups.Count > 0)
        {
            // The overflow is shared over both sides of every tab. Ten tabs needing 1400 in 1272
            // give 128/20 = 6.4, rounded up to 7, so the padding drops to 7; it never goes below
            // 5.
            var pad = Mathf.Max(5, 14 - Mathf.CeilToInt((natural - width) / (2f * groups.Count)));
            foreach (var g in groups) g.padding = new RectOffset(pad, pad, 4, 10);
        }
    }

    // A fade over one end of the tab strip, with an arrow that slides the strip on.
    private GameObject More(RectTransform tabs, int side)
    {
        var bar = Theme.Rect(tabs, side < 0 ? "More left" : "More right");
        Theme.Place(bar, side >= 0 ? 1 : 0f, 0f, side >= 0 ? 1 : 0f, 1f, side < 0 ? 0f : -64f, 0f, side < 0 ? -64f : 0f, 0f);
        var fade = Theme.Image(bar, "Fade", Theme.Hex(1708813, 0.95f), Theme.Ramp);
        Theme.Fill(fade.rectTransform);
        // Turned half round so the fade darkens toward the left edge, as the right one does toward
        // the right.
        if (side < 0) fade.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 180f);

        var back = Theme.Image(bar, "Button More", Color.clear);
        back.raycastTarget = true;
        Theme.Place(back.rectTransform, side >= 0 ? 1 : 0f, 0f, side >= 0 ? 1 : 0f, 1f, side < 0 ? 0f : -30f, 6f, side < 0 ? -30f : 0f, 10f);

        // A drawn triangle rather than a glyph.
        var mark = Theme.Arrow(back.transform, Theme.Accent, 12f, side * 90);
        mark.rectTransform.anchorMin = mark.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        mark.rectTransform.sizeDelta = new Vector2(12f, 12f);
        var button = back.gameObject.AddComponent<Button>();
        button.targetGraphic = mark;
        // Each arrow moves the strip 60% of the visible width toward its own side.
        button.onClick.AddListener(() => ScrollTabs(side * _tabScroll.viewport.rect.width * 0.6f));

        bar.gameObject.SetActive(false);
        return bar.gameObject;
    }

    // Where along the strip the viewport stands, and how far it can go; both are zero where
    // the tabs all fit.
    private (float, float) TabsScrolled()
    {
        if (_tabScroll == null || _tabScroll.content == null) return (0, 0);
        var room = Mathf.Max(0, _tabScroll.content.rect.width - _tabScroll.viewport.rect.width);
        // Content scrolls left through a negative x, so the distance scrolled is its negation,
        // clamped to the room there is.
        return (Mathf.Clamp(-_tabScroll.content.anchoredPosition.x, 0, room), room);
    }

    // Slide the strip by this much, kept within its ends.
    private void ScrollTabs(float by)
    {
        var (at, room) = TabsScrolled();
        var content = _tabScroll.content;
        content.anchoredPosition = new Vector2(-Mathf.Clamp(at + by, 0, room), content.anchoredPosition.y);
    }

    private void ShowMore()
    {
        if (_moreLeft == null) return;
        var (at, room) = TabsScrolled();
        // One unit of slack so rounding at either end does not leave an arrow showing.
        var left = at > 1f;
        var right = at < room - 1f;
        if (_moreLeft.activeSelf != left) _moreLeft.SetActive(left);
        if (_moreRight.activeSelf != right) _moreRight.SetActive(right);
    }

    // Bring the open tab into view when it is cut off.
    private void ShowActiveTab()
    {
        if (_tabScroll == null) return;
        // Children removed by Clear are still there, inactive, until the frame ends. Counting only
        // active ones keeps indexes in line with the tabs just drawn.
        var tabs = _tabRow.Cast<Transform>().Where(t => t.gameObject.activeSelf).ToList();
        if (TabIndex < 0 || TabIndex >= tabs.Count) return;
        // Tabs made this frame have no positions until the layout runs.
        Canvas.ForceUpdateCanvases();
        var tab = (RectTransform)tabs[TabIndex];
        var (at, room) = TabsScrolled();
        if (room <= 0f) return;
        var width = _tabScroll.viewport.rect.width;
        var left = tab.offsetMin.x;
        var right = tab.offsetMax.x;
        // Forty units of margin keep the open tab clear of the end fades, on whichever side it is
        // cut off.
        if (left - 40f < at) ScrollTabs(left - 40f - at);
        else if (right + 40f > at + width) ScrollTabs(right + 40f - at - width);
    }

    public static void Clear(Transform t)
    {
        for (var i = t.childCount - 1; i >= 0; i--)
        {
            var c = t.GetChild(i).gameObject;
            // Off first, within the frame: `Destroy` runs only at the end of it, and the old
            // children would show until then.
            c.SetActive(false);
            UnityEngine.Object.Destroy(c);
        }
    }

    // ----- constructing ---------------------------------------------------------------

    private void Build()
    {
        Theme.Resolve();
        // An event system is made only when the game has none. It is kept across scenes like the
        // canvas.
        if (EventSystem.current == null) UnityEngine.Object.DontDestroyOnLoad(new GameObject("BrateRix.SettingsWindow.Events", typeof(EventSystem), typeof(StandaloneInputModule)));

        Root = new GameObject("BrateRix.SettingsWindow.Canvas", typeof(RectTransform)) { layer = 5 };
        UnityEngine.Object.DontDestroyOnLoad(Root);

        _canvas = Root.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorts above the game's own overlay canvases.
        _canvas.sortingOrder = 30000;
        var scaler = Root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        // Looked up by name so there is no hard reference. Without it, the scale is the screen
        // against 1920×1080 times the game's GUI scale; 2560×1440 at 1 gives 1.333.
        var guiScaler = Type.GetType("GuiScaler, assembly_guiutils");
        if (guiScaler != null) Root.AddComponent(guiScaler);
        else scaler.scaleFactor = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f) * PlatformPrefs.GetFloat("GuiScale", 1f);
        Root.AddComponent<GraphicRaycaster>();

        Window = Theme.Rect(Root.transform, "Window");
        Window.sizeDelta = new Vector2(Width, Height);
        Group = Window.gameObject.AddComponent<CanvasGroup>();

        Theme.Fill(Theme.Ring(Window, "Edge", Theme.Dark).rectTransform, 0f);
        Theme.Fill(Theme.Ring(Window, "Bronze", Theme.Bronze).rectTransform, 1f);
        Theme.Fill(Theme.Ring(Window, "Inner edge", Theme.Dark).rectTransform, 2f);

        var panel = Theme.Get("woodpanel_400_tileable");
        var back = Theme.Image(Window, "Oak", Theme.Oak, panel, panel != null);
        Theme.Fill(back.rectTransform, 3f);
        back.raycastTarget = true;
        Theme.Ground(Theme.Place(Theme.Rect(Window, "Head ground"), 0f, 1f, 1f, 1f, 3f, -106f, 3f, 3f).gameObject);

        // One bar for the whole head, so what is dragged by is what the window is seen by.
        var bar = Theme.Image(Window, "Move", BarTint(false));
        Theme.Place(bar.rectTransform, 0f, 1f, 1f, 1f, 3f, -64f, 3f, 3f);
        bar.raycastTarget = true;
        var rule = Theme.Image(Window, "Title bar edge", Theme.Line);
        Theme.Place(rule.rectTransform, 0f, 1f, 1f, 1f, 3f, -65f, 3f, 64f);
        var dots = Theme.Image(Window, "Grip", Theme.Muted, Theme.Grip);
        Theme.Place(dots.rectTransform, 0f, 1f, 0f, 1f, 8f, -42f, -16f, 28f);
        bar.gameObject.AddComponent<Hover>().Changed = over => { bar.color = BarTint(over); dots.color = over ? Theme.Accent : Theme.Muted; };

        // Dragged by the bar; the buttons on it keep their own clicks.
        Grab(bar.gameObject, (at, size, by) => (at + by, size));

        var bandRow = Theme.Row(Window, "Head", 18f, TextAnchor.MiddleLeft);
        var band = bandRow.GetComponent<RectTransform>();
        Theme.Place(band, 0f, 1f, 1f, 1f, CardText, -62f, 12f, 8f);

        _cardRow = (RectTransform)Theme.Row(band, "Mods", 8f, TextAnchor.MiddleLeft).transform;
        _cards.Clear();

        Theme.Size(Theme.Rect(band, "Gap"), 0f, -1f, 1f);
        Search = Theme.Input(band, SettingsText.Search, 270f, 30f, 17f);
        Search.gameObject.name = "Search";
        Search.textViewport.offsetMax = new Vector2(-62f, -2f);
        SearchCount = Theme.Text(Search.transform, "", 15f, Theme.Muted, false, TextAlignmentOptions.Right);
        SearchCount.name = "Found";
        Theme.Place(SearchCount.rectTransform, 1f, 0f, 1f, 1f, -62f, 0f, 30f, 0f);
        // The cross leaves the empty box there to be typed into again at once.
        var clear = Theme.Cross(Search.transform, "Clear search", () => { Search.text = ""; Search.ActivateInputField(); }, CardText);
        clear.GetComponent<LayoutElement>().ignoreLayout = true;
        Theme.Place((RectTransform)clear.transform, 1f, 0.5f, 1f, 0.5f, -28f, -11f, 6f, -11f);
        _searchClear = clear.gameObject;
        _searchClear.SetActive(false);
        Search.onValueChanged.AddListener(q => _searchClear.SetActive(!string.IsNullOrEmpty(q)));
        Theme.Cross(band, "Close", Close, 36f);

        var tabRow = Theme.Place(Theme.Rect(Window, "Tabs"), 0f, 1f, 1f, 1f, 14f, -106f, 14f, 64f);
        _tabRow = Theme.Scroll(tabRow, out _tabScroll, true);
        _tabRow.GetComponent<HorizontalLayoutGroup>().spacing = 2f;
        _moreLeft = More(tabRow, -1);
        _moreRight = More(tabRow, 1);
        Theme.Place(Theme.Image(Window, "Rule", new Color(Theme.Bronze.r, Theme.Bronze.g, Theme.Bronze.b, 0.9f), Theme.Fade).rectTransform, 0f, 1f, 1f, 1f, 10f, -107f, 10f, 106f);

        Body = Theme.Place(Theme.Rect(Window, "Body"), 0f, 0f, 1f, 1f, 14f, 60f, 14f, 112f);
        ListArea = Theme.Rect(Body, "List");
        DetailArea = Theme.Rect(Body, "Details");
        _divide = Theme.Image(Body, "Divide", Theme.Line).rectTransform;
        Split(true);
        Theme.Ground(Theme.Place(Theme.Rect(Window, "Foot ground"), 0f, 0f, 1f, 0f, 3f, 3f, 3f, -54f).gameObject);
        var footRow = Theme.Row(Window, "Foot", 8f, TextAnchor.MiddleLeft);
        Theme.Place(footRow.GetComponent<RectTransform>(), 0f, 0f, 1f, 0f, 18f, 14f, 18f, -46f);
        var preset = Theme.Button(footRow.transform, SettingsText.Presets, () => PresetMenu?.Invoke(), 0f, 32f);
        var presetWords = preset.GetComponentInChildren<TextMeshProUGUI>();
        Theme.Place(presetWords.rectTransform, 0f, 0f, 1f, 1f, 4f, 4f, 22f, 4f);
        Theme.Size(preset, Theme.Wide(presetWords) + 16f);
        // The pointing-down mark says the button opens something: a menu, here, rather than the
        // kind of button that simply does what it says when pushed.
        var presetArrow = Theme.Arrow(preset.transform, Theme.Accent, 9f, 180);
        presetArrow.GetComponent<LayoutElement>().ignoreLayout = true;
        Theme.Place(presetArrow.rectTransform, 1f, 0.5f, 1f, 0.5f, -24f, -4.5f, 15f, -4.5f);
        PresetButton = (RectTransform)preset.transform;
        _resetTab = Theme.Shrinks(Theme.Button(footRow.transform, SettingsText.ResetTab, () => ResetTab?.Invoke(), 0f, 32f), 110f);
        _note = Theme.Text(footRow.transform, "", 15f, Theme.Muted, false, TextAlignmentOptions.Left);
        _note.name = "Note";
        _note.textWrappingMode = TextWrappingModes.Normal;
        _note.enableAutoSizing = true;
        _note.fontSizeMin = 11f;
        _note.fontSizeMax = 15f;
        Theme.Size(_note.rectTransform, 0f, 32f, 1f);
        // Built once and moved to whichever mod is shown, rather than one of a handful fixed up
        // at the start for *this* mod's: a mod that brought in its own title after those were
        // written would have gone unwatched forever.
        _windowKey = Theme.Button(footRow.transform, "", SetWindowKey, 0f, 32f);
        _windowKey.name = "Window key";
        _windowKeyLabel = _windowKey.GetComponentInChildren<TextMeshProUGUI>();
        var backdrop = Theme.Row(footRow.transform, "Backdrop", 8f, TextAnchor.MiddleLeft);
        Theme.Size(backdrop, -1, 30f);
        Theme.Text(backdrop.transform, SettingsText.Backdrop, 15f, Theme.Muted, false, TextAlignmentOptions.Left);
        var bdBox = Theme.Rect(backdrop.transform, "Slider box");
        Theme.Size(bdBox, 96f, 30f);
        var backdropSlider = new SliderLook(bdBox, "Backdrop slider");
        Theme.Fill(backdropSlider.Hit.rectTransform);
        var backdropValue = Theme.Text(backdrop.transform, "", 15f, Theme.Accent, false, TextAlignmentOptions.Right);
        Theme.Size(backdropValue, 44f);
        var solid = 1f;
        _showBackdrop = a =>
        {
            solid = Mathf.Clamp01(a);
            back.color = new Color(Theme.Oak.r, Theme.Oak.g, Theme.Oak.b, solid);
            backdropSlider.Show(solid);
            backdropValue.text = Mathf.RoundToInt(solid * 100f) + "%";
            Theme.SetSolid(solid, Window);
        };
        // The backdrop moves in steps of 5%, and is written to the setting only on release and
        // only when it changed.
        backdropSlider.Pointer.Down = backdropSlider.Pointer.Move = e => _showBackdrop(Mathf.Round(backdropSlider.At(e) * 20f) / 20f);
        backdropSlider.Pointer.Up = e => { if (Host.Backdrop != null && !Mathf.Approximately(Host.Backdrop.Value, solid)) Host.Backdrop.Value = solid; };

        // How large the window is drawn, beside the backdrop's own slider.
        var scale = Theme.Row(footRow.transform, "Scale", 8f, TextAnchor.MiddleLeft);
        Theme.Size(scale, -1, 30f);
        Theme.Text(scale.transform, SettingsText.Scale, 15f, Theme.Muted, false, TextAlignmentOptions.Left);
        var scaleBox = Theme.Rect(scale.transform, "Slider box");
        Theme.Size(scaleBox, 96f, 30f);
        _scaleSlider = new SliderLook(scaleBox, "Scale slider");
        Theme.Fill(_scaleSlider.Hit.rectTransform);
        _scaleValue = Theme.Text(scale.transform, "", 15f, Theme.Accent, false, TextAlignmentOptions.Right);
        Theme.Size(_scaleValue, 44f);

        // While dragging, the slider only shows the scale picked; letting go refits the window
        // to exactly that.
        var picked = 1f;
        _scaleSlider.Pointer.Down = _scaleSlider.Pointer.Move = e =>
        {
            // Steps of 0.05 across 0.6 to 1.1; the middle of the slider gives 0.85.
            picked = Mathf.Round(Mathf.Lerp(LeastScale, MostScale, _scaleSlider.At(e)) * 20f) / 20f;
            ShowScale(picked);
        };
        // After the refit the slider shows the stored scale again, which differs from the pick
        // when there is no scale setting.
        _scaleSlider.Pointer.Up = e => { Rescale(picked); ShowScale(-1f); };

        // The corner the window is resized from; its top left stays where it is.
        var resize = Theme.Rect(Window, "Resize");
        resize.anchorMin = resize.anchorMax = resize.pivot = new Vector2(1f, 0f);
        resize.sizeDelta = new Vector2(14f, 14f);
        resize.anchoredPosition = new Vector2(-2f, 2f);
        var grip = resize.gameObject.AddComponent<Image>();
        grip.color = Color.clear;
        grip.raycastTarget = true;
        var strokes = new List<LineGraphic>();
        grip.gameObject.AddComponent<Hover>().Changed = over => { foreach (var s in strokes) s.color = over ? Theme.Accent : Theme.Muted; };
        for (var i = 0; i < 3; i++)
        {
            var stroke = Theme.Fill(Theme.Rect(resize, "Stroke"), 0f).gameObject.AddComponent<LineGraphic>();
            strokes.Add(stroke);
            stroke.color = Theme.Muted;
            stroke.Thickness = 1.5f;
            stroke.raycastTarget = false;
            // The three strokes reach 0.3, 0.65 and 1.0 of the corner.
            var reach = 0.3f + 0.35f * i;
            stroke.Set(new[] { new Vector2(1f - reach, 0f), new Vector2(1f, reach) });
        }
        Grab(resize.gameObject, (at, size, by) =>
        {
            // The pointer moving down is a negative screen y but should grow the height, hence the
            // flipped sign.
            var fitted = Fit(size + new Vector2(by.x, -by.y), Vector2.zero).Item2;
            // The centre moves by half of the fitted growth, so the top-left corner holds still.
            // Because the fitted size is used, a size clamped by Fit does not make the window
            // creep.
            return (at + new Vector2((fitted.x - size.x) / 2f, -(fitted.y - size.y) / 2f), fitted);
        });

        // Made last, so it draws over everything else in the window.
        Overlay = Theme.Fill(Theme.Rect(Window, "Overlay"), 0f);
        // Built hidden; Open shows it only after the place and the mod are set.
        Root.SetActive(false);
        Built?.Invoke();
    }

    private void Grab(GameObject handle, Func<Vector2, Vector2, Vector2, (Vector2, Vector2)> place)
    {
        var d = handle.AddComponent<Drag>();
        var pressed = default(Vector2);
        var at = default(Vector2);
        var size = default(Vector2);
        var held = false;
        // Only the left button drags. Position and size are captured at the press, and every move
        // is measured from there, so clamping on one frame leaves no drift in the next.
        d.Down = e => { held = e.button == PointerEventData.InputButton.Left; pressed = e.position; at = Window.anchoredPosition; size = Outer; };
        d.Move = e =>
        {
            if (!held) return;
            // Screen pixels are divided by the canvas scale to get canvas units.
            var r = place(at, size, (e.position - pressed) / CanvasScale);
            Apply(Fit(r.Item2, r.Item1));
        };
        // The tab strip's width changed with the window, so its padding is worked out again before
        // the place is saved.
        d.Up = e => { if (!held) return; held = false; DrawTabs(); SavePlace(); };
    }

    /// <summary>
    /// A zero scale factor would make drag distances infinite, so it counts as 1.
    /// </summary>
    private float CanvasScale => _canvas != null && _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;

    private static Color BarTint(bool over) => new(Theme.Bronze.r, Theme.Bronze.g, Theme.Bronze.b, over ? 0.3f : 0.16f);

    /// <summary>
    /// The window is only scaled evenly, so x stands for both axes.
    /// </summary>
    private Vector2 Outer => Window.sizeDelta * Window.localScale.x;

    /// <summary>
    /// Fits a size and a centre offset to the canvas. Returns the clamped offset, the outer size on
    /// screen, the size before scaling (`sizeDelta`), and the scale used. On a 1024×600 canvas at
    /// scale 1, the scale becomes min(1, 1024/1100, 600/680) ≈ 0.882. A 1300×800 request is clamped
    /// to 1024×600, and its `sizeDelta` becomes about 1161×680, so the layout never works below the
    /// 1100×680 floor.
    /// </summary>
    private (Vector2, Vector2, Vector2, float) Fit(Vector2 size, Vector2 at)
    {
        var screen = ((RectTransform)Root.transform).rect.size;
        // A canvas with no size yet, as on a first frame, is taken as one the window's own default
        // size.
        if (screen.x < 1f || screen.y < 1f) screen = new Vector2(Width, Height);
        var floor = new Vector2(MinWidth, MinHeight);
        // The setting's scale is lowered, never raised, to whatever lets the minimum window still
        // fit the screen.
        var min = Mathf.Min(WantScale, Mathf.Min(screen.x / floor.x, screen.y / floor.y));

        size = Vector2.Min(Vector2.Max(size, floor * min), screen);
        // `anchoredPosition` is the window's centre, so it may move at most half the leftover room
        // each way before an edge leaves the screen.
        var excess = Vector2.Max(Vector2.zero, (screen - size) / 2f);
        return (new Vector2(Mathf.Clamp(at.x, -excess.x, excess.x), Mathf.Clamp(at.y, -excess.y, excess.y)), size, size / min, min);
    }

    // The scale the setting says, kept within the slider's range, or 1 where there is none.
    private float WantScale => Mathf.Clamp(Host.Scale?.Value ?? 1f, LeastScale, MostScale);

    // Set the scale first, as Fit reads it, then refit the window about its lower right corner.
    private void Rescale(float to)
    {
        // The offset from the window's centre to its top-left corner. Subtracting it gives the
        // lower-right corner.
        Vector2 Half(Vector2 size) => new Vector2(-size.x, size.y) / 2f;

        to = Mathf.Clamp(to, LeastScale, MostScale);
        if (Host.Scale == null || Mathf.Approximately(to, WantScale)) return;
        var size = Window.sizeDelta;
        // Read with the old scale, before `Host.Scale` changes below.
        var corner = Window.anchoredPosition - Half(Outer);
        Host.Scale.Value = to;
        // The first fit only finds the size the new scale allows. The second places that size so
        // the lower-right corner stays where it was.
        var (_, outside, _, _) = Fit(size * to, corner + Half(size * to));
        Apply(Fit(outside, corner + Half(outside)));
        SavePlace();
        DrawTabs();
        ShowScale(-1f);
    }

    private void ShowScale(float shown = -1f)
    {
        if (_scaleSlider == null) return;
        var at = shown >= 0f ? shown : WantScale;
        _scaleSlider.Show(Mathf.InverseLerp(LeastScale, MostScale, at));
        _scaleValue.text = Mathf.RoundToInt(at * 100f) + "%";
    }

    private void Apply((Vector2 pos, Vector2 holds, Vector2 sets, float) rect)
    {
        Window.anchoredPosition = rect.Item1;
        Window.sizeDelta = rect.Item3;
        Window.localScale = new Vector3(rect.Item4, rect.Item4, 1f);
    }

    // ----- where the window was left -------------------------------------------------

    private void LoadPlace()
    {
        var earlier = Vector2.zero;
        // The stored size is the outer, scaled size, so it goes to Fit as it is.
        var held = new Vector2(Width, Height) * WantScale;
        var place = (Host.Place?.Value ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var n = new float[4];
        // The place is "x y width height" in invariant culture. A wrong count or any unreadable
        // number falls back to a centred window of the default size times the scale.
        if (place.Length == 4 && place.Select((s, i) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out n[i])).All(ok => ok))
        {
            earlier = new Vector2(n[0], n[1]);
            held = new Vector2(n[2], n[3]);
        }

        Apply(Fit(held, earlier));
    }

    private void SavePlace()
    {
        if (Host.Place == null) return;
        var pos = Window.anchoredPosition;
        var size = Outer;
        // Whole units, so a save with no real movement writes nothing new to the config.
        var text = string.Format(CultureInfo.InvariantCulture, "{0:0} {1:0} {2:0} {3:0}", pos.x, pos.y, size.x, size.y);
        if (Host.Place.Value != text) Host.Place.Value = text;
    }
}
