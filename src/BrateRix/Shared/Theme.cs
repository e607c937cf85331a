using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrateRix.Shared
{
    // Valheim-styled building blocks for the settings panels. The sprites and fonts are pulled out
    // of the running game the first time they are asked for; the few pictures the game lacks are
    // drawn here.
    internal static class Theme
    {
        public const float TitleText = 32f, HeadText = 24f, TabText = 19f, RowText = 19f, InputText = 17f, ButtonText = 16f,
                    BodyText = 16f, MetaText = 15f, CapsText = 14f, HintText = 14f, RowHeight = 38f, ControlHeight = 30f,
                    ButtonHeight = 32f;

        // Averia Serif Libre for everything you read, Norse for titles.
        public static TMP_FontAsset Body, Title;

        static Dictionary<string, Sprite> _sprites;

        // The game's sprites looked up by name.
        static readonly string[] Wanted =
            { "woodpanel_400_tileable", "checkbox", "checkbox_marker", "panel_separator", "panel_interior_bkg_128" };

        const string HaloKeyword = "UNDERLAY_ON";

        static Shader _haloShader;
        public static void Resolve()
        {
            if (_sprites != null) return; // looked up once; never again for the lifetime of the game

            _sprites = new Dictionary<string, Sprite>();
            foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                if (sprite != null && Array.IndexOf(Wanted, sprite.name) >= 0 && !_sprites.ContainsKey(sprite.name))
                    _sprites[sprite.name] = sprite;
            var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            Body = Font(fonts, "averiaseriflibre") ?? Font(fonts, "averia") ?? TMP_Settings.defaultFontAsset
                   ?? fonts.FirstOrDefault();
            Title = Font(fonts, "norsebold") ?? Font(fonts, "norse") ?? Body;

            // The shader of whichever loaded material has the underlay switched on, the body font's
            // own shader first.
            _haloShader = Resources.FindObjectsOfTypeAll<Material>()
                .Where(m => m != null && m.shader != null && m.IsKeywordEnabled(HaloKeyword))
                .Select(m => m.shader)
                .OrderBy(s => Body != null && Body.material != null && s == Body.material.shader ? 0 : 1)
                .FirstOrDefault();

            var missing = Wanted.Where(w => !_sprites.ContainsKey(w)).ToList();
            if (Font(fonts, "averia") == null) missing.Add("font Averia");
            if (Font(fonts, "norse") == null) missing.Add("font Norse");
            Debug.Log($"[Settings] fonts: body {Body?.name} ({Body?.material?.shader?.name}), title {Title?.name}; " +
                      $"text halo: {_haloShader?.name ?? "none"}" +
                      (missing.Count > 0 ? $"; drawn plain without: {string.Join(", ", missing)}" : ""));
        }

        // One ring sprite per edge width.
        static readonly Dictionary<int, Sprite> _rings = new Dictionary<int, Sprite>();

        // How solid the panels are drawn, and the solidity above which the wood behind them is not
        // drawn at all.
        public static float Solid { get; private set; } = 1f;

        public const float GroundFloor = 0.92f;

        /// <summary>
        /// The wood's alpha is chosen so that the panel over the wood stays at GroundFloor: Solid +
        /// g·(1 − Solid) = 0.92. For example, Solid 0.5 gives g = 0.84, and Solid 0 gives 0.92. The
        /// test comes first, so Solid 1 never reaches the division by zero.
        /// </summary>
        internal static float GroundAlpha => Solid >= GroundFloor ? 0 : (GroundFloor - Solid) / (1 - Solid);

        public static void SetSolid(float solid, Transform root)
        {
            // SetSolid includes inactive children, so hidden panels are already in step when they
            // are shown. The halo switches on just below full so float noise at 1 does not turn it
            // on.
            Solid = Mathf.Clamp01(solid);
            if (root != null) foreach (var mark in root.GetComponentsInChildren<GroundMark>(true)) mark.Show();
            SetHalo(Solid < 0.999f, root);
        }

        // A plate of the game's wood behind one of our panels, kept in step with Solid by its mark.
        public static Image Ground(GameObject on)
        {
            var image = on.GetComponent<Image>();
            if (image == null) image = on.AddComponent<Image>();
            image.raycastTarget = false;
            var mark = on.AddComponent<GroundMark>();
            mark.Image = image;
            mark.Show();
            return image;
        }

        // Whether the text of our panels carries a dark halo - on while the panels are not fully
        // solid.
        public static bool Halo { get; private set; }

        public static void SetHalo(bool on, Transform root)
        {
            // Only a change walks the tree. Texts made later pick up the current Halo in Text.
            if (on == Halo) return;

            Halo = on;
            if (root != null) foreach (var text in root.GetComponentsInChildren<TMP_Text>(true)) HaloOn(text);
        }

        static void HaloOn(TMP_Text t) => HaloOn(t, Halo);

        // Swaps a text between its font's own material and the halo material.
        static void HaloOn(TMP_Text t, bool on)
        {
            // A text without a font or font material keeps whatever material it has.
            if (t.font == null || t.font.material == null) return;

            // HaloOf gives null when no underlay shader was found, and the font's own material is
            // used instead.
            var material = on ? HaloOf(t.font, false) : null;
            t.fontSharedMaterial = material ?? t.font.material;
        }

        // A text that ignores the fades of the groups above it, and while it does carries the
        // heavier contour.
        public static void Keep(TMP_Text t, bool on)
        {
            if (t == null) return;

            var kept = t.GetComponent<CanvasGroup>() ?? t.gameObject.AddComponent<CanvasGroup>();
            kept.ignoreParentGroups = on;
            // The added group never makes the text catch the pointer.
            kept.blocksRaycasts = false;

            if (!on)
            {
                // When released, the text goes back to the panels' shared halo state rather than
                // to plain.
                HaloOn(t);
            }
            else if (t.font != null && t.font.material != null)
            {
                // The contour has a fully opaque, wider and harder underlay than the halo; see
                // HaloOf.
                t.fontSharedMaterial = HaloOf(t.font, true) ?? t.font.material;
            }
        }

        // One halo or contour material per font, made once; none where no underlay shader was found.
        static readonly Dictionary<(TMP_FontAsset, bool), Material> _halos = new Dictionary<(TMP_FontAsset, bool), Material>();

        static Material HaloOf(TMP_FontAsset font, bool contour)
        {
            // A null result is cached too. A pair asked for before Resolve found the shader
            // therefore stays without a halo.
            if (_halos.TryGetValue((font, contour), out var halo)) return halo;

            if (_haloShader != null)
            {
                // The copy keeps the font material's atlas and face settings. Only the underlay is
                // changed below.
                halo = new Material(font.material) { name = font.material.name + (contour ? " (settings contour)" : " (settings halo)"),
                    hideFlags = HideFlags.HideAndDontSave };
                // The shader is swapped only when the font's material uses another one.
                if (halo.shader != _haloShader) halo.shader = _haloShader;
                halo.EnableKeyword(HaloKeyword);
                halo.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0.02f, 0.012f, 0.005f, contour ? 1f : 0.96f));
                // Zero offsets centre the underlay all round the glyphs rather than casting it to
                // one side.
                halo.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0f);
                halo.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, 0f);
                halo.SetFloat(ShaderUtilities.ID_UnderlayDilate, contour ? 1f : 0.55f);
                halo.SetFloat(ShaderUtilities.ID_UnderlaySoftness, contour ? 0.3f : 0.55f);
            }
            _halos[(font, contour)] = halo;
            return halo;
        }

        public static void Plain()
        {
            // Resolve runs first so _sprites exists. Resolve's early return then keeps it empty.
            // Get gives null for every name afterwards, while the fonts and the halo shader stay.
            Resolve();
            _sprites.Clear();
        }

        static TMP_FontAsset Font(TMP_FontAsset[] fonts, string part) =>
            fonts.FirstOrDefault(f => f != null && f.name.Replace(" ", "").Replace("-", "").ToLowerInvariant().Contains(part));

        /// <summary>
        /// Get gives null before Resolve and for any sprite the game lacked, and callers have to
        /// allow for that.
        /// </summary>
        public static Sprite Get(string name) => _sprites != null && _sprites.TryGetValue(name, out var s) ? s : null;

        // Pictures drawn here rather than lifted out of the game. White, so a graphic tints them.
        static Sprite _fade, _ramp, _round, _blank, _plate, _plateMain;

        /// <summary>
        /// Fade is clear at both ends and solid in the middle: x = 0 gives about 0.025, and x = 31
        /// or 32 gives about 1. Ramp rises smoothly from left to right.
        /// </summary>
        public static Sprite Fade => _fade ??= Made(64, 4, (x, y) => new Color(1, 1, 1, Mathf.Sin(Mathf.PI * (x + 0.5f) / 64f)));
        public static Sprite Ramp => _ramp ??= Made(64, 4, (x, y) => new Color(1, 1, 1, Mathf.SmoothStep(0, 1, (x + 0.5f) / 64f)));

        // A filled circle with a soft edge.
        public static Sprite Round => _round ??= Made(32, 32, (x, y) =>
            new Color(1, 1, 1, Mathf.Clamp01(15.5f - Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16, 16)))));

        // The button plates - a plain one and a brighter one for a panel's main button.
        public static Sprite Plate => _plate ??= PlateOf(Hex(0x9A7038), Hex(0x1E150C), Hex(0x3B2A17), Hex(0x6A4E2C));
        public static Sprite PlateMain => _plateMain ??= PlateOf(Hex(0xE0A050), Hex(0x4A2E10), Hex(0x7A5020), Hex(0xA87A3C));

        // A round-cornered plate: an edge colour at its rim, a face shading from low to high up its
        // height and lit along its top.
        static Sprite PlateOf(Color edge, Color low, Color high, Color lit)
        {
            // The corner radius is 5 on a 24×32 picture. The outermost pixel is the edge colour,
            // and the face takes over across the next one.
            return Made(24, 32, (x, y) =>
            {
                float dx = x + 0.5f, dy = y + 0.5f;
                var d = Mathf.Max(5f - dx, dx - 19f, 0f);
                var vertical = Mathf.Max(5f - dy, dy - 27f, 0f);
                var distance = 5f - Mathf.Sqrt(d * d + vertical * vertical);
                if (distance <= 0) return Color.clear;
                var a = Mathf.Clamp01(distance);
                var face = Color.Lerp(low, high, dy / 32f);
                // On 32 rows, only the top two (dy 30.5 and 31.5) are above ControlHeight and get
                // lit.
                if (dy > ControlHeight) face = Color.Lerp(face, lit, 0.6f);
                var colour = Color.Lerp(edge, face, Mathf.Clamp01(distance - 1f));
                colour.a = a;
                return colour;
            }, new Vector4(8, 0, 8, 0));
        }

        public static Sprite Blank => _blank ??= Made(4, 4, (x, y) => Color.white);

        // A motif's weights as a white texture whose alpha is the motif, drawn once per name and kept.
        static readonly Dictionary<string, Texture2D> _motifs = new Dictionary<string, Texture2D>();

        public static Texture2D Motif(string name)
        {
            if (name == null) return null;
            if (_motifs.TryGetValue(name, out var piece)) return piece;

            // The weights are read as 512 × 64 values in the order of the pixels. A null result is
            // cached, so a name that does not draw is not tried again.
            var weight = Motifs.Draw(name, 512, 64);
            if (weight != null)
            {
                piece = new Texture2D(512, 64, TextureFormat.RGBA32, false) { name = "Motif " + name,
                    wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
                var colours = new Color32[512 * 64];
                for (var i = 0; i < colours.Length; ++i)
                    colours[i] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(weight[i]) * 255f));
                piece.SetPixels32(colours);
                // The second argument drops the CPU copy, so this texture cannot be read back
                // afterwards.
                piece.Apply(false, true);
            }
            _motifs[name] = piece;
            return piece;
        }

        // A card's face, round-cornered and sliced at every corner.
        static Sprite _cardFace;

        public static Sprite CardFace => _cardFace ??= Rounded(24, 24, 6, 0, true);

        static Sprite Rounded(int w, int h, float r, float edge, bool edges)
        {
            return Made(w, h, (x, y) =>
            {
                float dx = x + 0.5f, dy = y + 0.5f;
                // r is the corner radius. distance is how far a pixel lies inside the rounded rim,
                // and it is negative outside.
                var d = Mathf.Max(r - dx, dx - (w - r), 0f);
                var vertical = Mathf.Max(r - dy, dy - (h - r), 0f);
                var distance = r - Mathf.Sqrt(d * d + vertical * vertical);
                var a = Mathf.Clamp01(distance);
                // With an edge width, pixels deeper than edge + 0.5 fade out, which leaves only a
                // ring of that width.
                if (edge > 0) a *= Mathf.Clamp01(edge + 0.5f - distance);
                return new Color(1, 1, 1, a);
            }, new Vector4(r, edges ? r : 0, r, edges ? r : 0));
        }

        // Each edge bakes once per pair of colours and width, and is kept.
        static readonly Dictionary<(Color, Color, int), Sprite> _cardEdges = new Dictionary<(Color, Color, int), Sprite>();

        public static Sprite CardEdge(Color left, Color right, int width)
        {
            // Colours are keyed by exact float values, so two near-equal colours bake two sprites.
            if (_cardEdges.TryGetValue((left, right, width), out var edge)) return edge;

            edge = Made(64, 32, (x, y) =>
            {
                float dx = x + 0.5f, dy = y + 0.5f;
                var d = Mathf.Max(6f - dx, dx - 58f, 0f);
                var vertical = Mathf.Max(6f - dy, dy - 26f, 0f);
                var distance = 6f - Mathf.Sqrt(d * d + vertical * vertical);
                var colour = Color.Lerp(left, right, dx / 64f);
                // The first factor cuts the outside of the rounded rim. The second keeps only the
                // outer width + 0.5 px, so the middle stays clear.
                colour.a = Mathf.Clamp01(distance) * Mathf.Clamp01(width + 0.5f - distance);
                return colour;
            }, new Vector4(6, 6, 6, 6), true);
            edge.name = "Card edge " + width;
            _cardEdges[(left, right, width)] = edge;
            return edge;
        }

        public static readonly Color Label = Hex(0xEFE3CF), Accent = Hex(0xFFC067), Ember = Hex(0xFFB04A),
                             Bronze = Hex(0x6B4A22), Oak = Hex(0x3A2F26),
                             Dark = Hex(0x0C0805),
                             Muted = Hex(0xA8936C), Edge = Hex(0x4D3A21), Error = Hex(0xE0603A),
                             Line = new Color(0.47f, 0.35f, 0.2f, 0.35f),
                             Panel = Hex(0x1C140B), Selected = new Color(1f, 0.67f, 0.24f, 0.1f),
                             Hovered = new Color(1f, 0.67f, 0.24f, 0.05f), Shade = new Color(0, 0, 0, 0.25f),
                             Lit = Hex(0x6E4818);

        // A colour lifted to at least a fifth of full luminance, so it reads on dark wood.
        public static Color OnWood(Color c)
        {
            var linear = c.linear;
            // Luminance is taken on linear values, which the 0.2126/0.7152/0.0722 weights assume.
            var l = Luminance(linear);
            if (l >= 0.2f) return c;

            if (l > 0)
            {
                // Scaling keeps the hue, but a channel can hit 1. For example, pure blue (0, 0, 1)
                // stays at luminance 0.0722 after scaling.
                var scale = 0.2f / l;
                linear = new Color(Mathf.Min(1, linear.r * scale), Mathf.Min(1, linear.g * scale),
                    Mathf.Min(1, linear.b * scale));
                l = Luminance(linear);
            }
            // Any shortfall is closed by mixing in white. Pure blue is mixed by 0.159, giving
            // luminance 0.2. Black skips the scaling and becomes a linear grey of 0.2.
            if (l < 0.2f) linear = Color.Lerp(linear, Color.white, (0.2f - l) / (1 - l));

            var o = linear.gamma;
            // The caller's alpha is kept unchanged.
            o.a = c.a;
            return o;
        }

        static float Luminance(Color linear) => 0.2126f * linear.r + 0.7152f * linear.g + 0.0722f * linear.b;

        // The grey of a colour's own lightness.
        public static Color Grey(Color c)
        {
            float y = Mathf.LinearToGammaSpace(Luminance(c.linear));
            return new Color(y, y, y, c.a);
        }

        static Sprite _grip;

        /// <summary>
        /// A dot is drawn where x % 5 and y % 5 are both under 2. That gives 2×2 dots at x 0 and 5
        /// and at y 0, 5 and 10: two columns of three.
        /// </summary>
        public static Sprite Grip => _grip ??= Made(8, 14, (x, y) => x % 5 < 2 && y % 5 < 2 && y < 14 ? Color.white : Color.clear);

        public static Image Ring(Transform parent, string name, Color color, int width = 1)
        {
            // One ring per edge width, drawn once and shared.
            if (!_rings.TryGetValue(width, out var sprite))
                _rings[width] = sprite = Made(2 * width + 1, 2 * width + 1, (x, y) => Color.white,
                    new Vector4(width, width, width, width));
            var image = Image(parent, name, color, sprite);
            // Sliced without its centre, only the border band is drawn.
            image.fillCenter = false;
            return image;
        }

        // A frame along a component's own edge, outside its layout.
        public static Image Frame(Component on, Color color, int width = 1)
        {
            var ring = Ring(on.transform, "Frame", color, width);
            ring.rectTransform.Fill();
            // ignoreLayout keeps the frame from taking a slot in a layout group on the component.
            ring.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            return ring;
        }

        // Recolours the frame Frame put on a component.
        public static void FrameColor(Component on, Color color)
        {
            // Find takes the first direct child named "Frame", and that is the one Frame made.
            var frame = on.transform.Find("Frame");
            if (frame != null) frame.GetComponent<Image>().color = color;
        }

        static Sprite _pill, _pillEdge;

        public static Sprite Pill => _pill ??= Rounded(22, 22, 11, 0, false);
        public static Sprite PillEdge => _pillEdge ??= Rounded(22, 22, 11, 1.6f, false);

        public static Sprite Capsule => _capsule ??= Rounded(6, 6, 3, 0, true);
        static Sprite _capsule;

        static Sprite _chevron;

        // A chevron pointing up.
        public static Sprite Chevron => _chevron ??= Made(16, 16, (x, y) =>
            new Color(1, 1, 1, Mathf.Clamp01((y + 0.5f) * 0.5f - Mathf.Abs(x + 0.5f - 8) + 0.5f)));

        // The chevron, sized and turned.
        public static Image Arrow(Transform parent, Color color, float size = 10, float turn = 0)
        {
            var image = Image(parent, "Arrow", color, Chevron);
            // Size only matters under a layout group. Step sets the picture's size directly
            // because its hit square has none.
            Size(image, size, size);
            image.rectTransform.localRotation = Quaternion.Euler(0, 0, turn);
            return image;
        }

        // A little button with a chevron centred in it, whatever the size of the hit area round it.
        public static Button Step(Transform parent, float turn, Action click, float hit = 26, float size = 11)
        {
            // The clear image is what takes clicks, so the whole hit square answers, not just the
            // chevron.
            var on = Image(parent, "Step", Color.clear);
            on.raycastTarget = true;
            Size(on, hit, hit);
            var picture = Arrow(on.transform, Accent, size, turn);
            picture.rectTransform.anchorMin = picture.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            picture.rectTransform.sizeDelta = new Vector2(size, size);
            var button = on.gameObject.AddComponent<Button>();
            // The tint goes on the chevron. Colours above 1 brighten it.
            button.targetGraphic = picture;
            var colours = button.colors;
            colours.normalColor = new Color(1, 1, 1, 0.85f);
            colours.selectedColor = colours.highlightedColor = new Color(1.3f, 1.25f, 1.15f);
            colours.pressedColor = new Color(0.85f, 0.8f, 0.7f);
            colours.disabledColor = new Color(1, 1, 1, 0.25f);
            button.colors = colours;
            button.onClick.AddListener(() => click());
            return button;
        }

        // A close button of two crossed strokes, muted and lit while the cursor is over it.
        public static Button Cross(Transform parent, string name, Action click, float size = 22)
        {
            var on = Image(parent, name, Color.clear);
            on.raycastTarget = true;
            Size(on, size, size);
            var strokes = new List<LineGraphic>();
            foreach (var (from, to) in new[] { (new Vector2(0.3f, 0.3f), new Vector2(0.7f, 0.7f)),
                                               (new Vector2(0.3f, 0.7f), new Vector2(0.7f, 0.3f)) })
            {
                var stroke = Fill(Rect(on.transform, "Stroke")).gameObject.AddComponent<LineGraphic>();
                stroke.color = Muted;
                stroke.Thickness = 2;
                stroke.raycastTarget = false;
                stroke.Set(new[] { from, to });
                strokes.Add(stroke);
            }
            var button = on.gameObject.AddComponent<Button>();
            // With no transition, the clear hit image is never tinted. Hover recolours the strokes
            // instead.
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => click());
            var over = on.gameObject.AddComponent<Hover>();
            over.Changed = hot => { foreach (var stroke in strokes) stroke.color = hot ? Accent : Muted; };
            return button;
        }

        // A small square turned into a diamond.
        public static Image Diamond(Transform parent, Color color, float size = 7)
        {
            var image = Image(parent, "Diamond", color);
            Size(image, size, size);
            image.rectTransform.sizeDelta = new Vector2(size, size);
            // Turned 45°, the diamond spans size·√2 corner to corner; 7 gives about 9.9.
            image.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
            return image;
        }

        internal static Sprite Made(int w, int h, Func<int, int, Color> at, Vector4 border = default, bool readable = false)
        {
            // Readable for the pictures that are drawn again later, which Apply would otherwise keep
            // only on the graphics card.
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
                  hideFlags = HideFlags.HideAndDontSave };
            // Row by row from the bottom: (x, y) = (0, 0) is the bottom-left pixel.
            for (var y = 0; y < h; ++y) for (var x = 0; x < w; ++x) texture.SetPixel(x, y, at(x, y));
            texture.Apply(false, !readable);
            // The pivot is the centre at 100 pixels per unit. The full-rect mesh and the border
            // let Image slice or tile the sprite.
            var sprite = Sprite.Create(texture, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f,
                0, SpriteMeshType.FullRect, border);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        /// <summary>
        /// Reads 0xRRGGBB; 0xFFC067 gives (1, 0.753, 0.404).
        /// </summary>
        public static Color Hex(int rgb, float a = 1) =>
            new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f, a);

        public static RectTransform Rect(Transform parent, string name)
        {
            // Layer 5 is Unity's UI layer. Passing false to SetParent keeps the local values
            // rather than the world position.
            var rect = new GameObject(name, typeof(RectTransform)) { layer = 5 }.transform as RectTransform;
            rect.SetParent(parent, false);
            return rect;
        }

        public static RectTransform Place(this RectTransform r,
                                          float minX, float minY, float maxX, float maxY,
                                          float left = 0, float bottom = 0, float right = 0, float top = 0)
        {
            r.anchorMin = new Vector2(minX, minY);
            r.anchorMax = new Vector2(maxX, maxY);
            r.offsetMin = new Vector2(left, bottom);
            // Right and top are insets, so they are negated into offsetMax. Positive numbers
            // always shrink the rect.
            r.offsetMax = new Vector2(-right, -top);
            return r;
        }

        public static RectTransform Fill(this RectTransform r, float inset = 0) =>
            Place(r, 0, 0, 1, 1, inset, inset, inset, inset);

        public static Image Image(Transform parent, string name, Color color, Sprite sprite = null, bool tiled = false)
        {
            var image = Rect(parent, name).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            // Tiled overrides everything. Otherwise a sprite with a border is sliced, and any
            // other sprite is drawn simple.
            image.type = tiled
                ? UnityEngine.UI.Image.Type.Tiled
                : sprite != null && sprite.border != Vector4.zero ? UnityEngine.UI.Image.Type.Sliced : UnityEngine.UI.Image.Type.Simple;
            image.raycastTarget = false;
            return image;
        }

        public static TextMeshProUGUI Text(Transform parent, string text, float size, Color color,
                                           bool title = false, TextAlignmentOptions align = TextAlignmentOptions.Left)
        {
            var go = Rect(parent, "Text").gameObject;
            // Asleep while its font is set, or TMP is still running with its own defaults by the
            // time it is switched on.
            go.SetActive(false);
            var t = go.AddComponent<TextMeshProUGUI>();
            if ((title ? Title : Body) != null) t.font = title ? Title : Body;
            go.SetActive(true);
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.textWrappingMode = TextWrappingModes.NoWrap; // a panel's label is one line however far across it
            t.overflowMode = TextOverflowModes.Ellipsis;
            // Escape sequences such as \n in a label show as typed instead of breaking the line.
            t.parseCtrlCharacters = false;
            t.raycastTarget = false;
            // SetHalo only reaches texts that already exist, so a new text takes the current state
            // here.
            if (Halo) HaloOn(t);
            return t;
        }

        public static Button Button(Transform parent, string label, UnityAction onClick, float width = 0, float height = ButtonHeight)
        {
            // Valheim-styled button plate with the label centred on it, as wide as the label needs
            // unless a width is given.
            var plate = Image(parent, "Button " + SettingsText.English(label), Color.white, Plate);
            plate.raycastTarget = true;
            var button = plate.gameObject.AddComponent<Button>();
            button.targetGraphic = plate;
            var colours = button.colors;
            colours.highlightedColor = new Color(1.15f, 1.1f, 1f);
            colours.pressedColor = new Color(0.8f, 0.75f, 0.7f);
            colours.disabledColor = new Color(0.6f, 0.6f, 0.6f, 1f);
            button.colors = colours;
            if (onClick != null) button.onClick.AddListener(onClick);
            var text = Text(plate.transform, label, ButtonText, Accent, false, TextAlignmentOptions.Center);
            text.rectTransform.Fill(4);
            // Size runs after the label exists, because Wide measures it.
            Size(plate, width > 0 ? width : Wide(text), height);
            Disables(button, text);
            return button;
        }

        // The brighter plate and a light label, for a panel's main button.
        public static Button Main(this Button b)
        {
            b.GetComponent<Image>().sprite = PlateMain;
            var label = b.GetComponentInChildren<TMP_Text>();
            if (label != null) label.color = Label;
            return b;
        }

        /// <summary>
        /// The label's preferred width plus 32, never under 80. For example, 50 gives 82, and 31
        /// gives 80.
        /// </summary>
        public static float Wide(TMP_Text label) => Mathf.Max(80, Mathf.Ceil(label.GetPreferredValues(label.text).x) + 32);

        // A button's label fades while the button cannot be pressed.
        static void Disables(Button b, TMP_Text label) =>
            b.gameObject.AddComponent<Interactable>().Changed = on => label.alpha = on ? 1 : 0.45f;

        // A button floored below its preferred width, so a narrow panel's row of them shrinks
        // together.
        public static Button Shrinks(this Button b, float least = 72)
        {
            var size = b.GetComponent<LayoutElement>();
            // This relies on the LayoutElement from Size. A preferred width of 120 floors at 72,
            // while 60 stays at 60.
            if (size != null) size.minWidth = Mathf.Min(least, size.preferredWidth);
            return b;
        }

        public static void Outline(GameObject go, Color color)
        {
            var o = go.AddComponent<Outline>();
            o.effectColor = color;
            o.effectDistance = new Vector2(1, -1);
        }

        public static LayoutElement Size(Component c, float width = -1, float height = -1, float flexWidth = -1)
        {
            var le = c.gameObject.GetComponent<LayoutElement>() ?? c.gameObject.AddComponent<LayoutElement>();
            // Min equals preferred, so a layout never squeezes the element below the width it was
            // given. A value of -1 leaves a field as it was.
            if (width >= 0) le.preferredWidth = le.minWidth = width;
            if (height >= 0) le.preferredHeight = le.minHeight = height;
            if (flexWidth >= 0) le.flexibleWidth = flexWidth;
            return le;
        }

        // Every button of a row shares the row's width evenly rather than taking its own label's
        // width; a label too wide for its slice shrinks its text.
        public static void Share(HorizontalLayoutGroup row)
        {
            foreach (Transform child in row.transform)
            {
                var size = child.GetComponent<LayoutElement>() ?? child.gameObject.AddComponent<LayoutElement>();
                // Equal preferred and flexible weights with no minimum split the row evenly,
                // however wide each label is.
                size.minWidth = 0;
                size.preferredWidth = 1;
                size.flexibleWidth = 1;

                var label = child.GetComponentInChildren<TMP_Text>();
                if (label == null) continue;

                label.enableAutoSizing = true;
                // Labels may shrink down to 11 but never grow past the size they had.
                label.fontSizeMax = label.fontSize;
                label.fontSizeMin = 11;
                label.textWrappingMode = TextWrappingModes.NoWrap;
            }
        }

        public static HorizontalLayoutGroup Row(Transform parent, string name, float spacing = 6f, TextAnchor align = TextAnchor.MiddleLeft)
        {
            var group = Rect(parent, name).gameObject.AddComponent<HorizontalLayoutGroup>();
            group.spacing = spacing;
            group.childAlignment = align;
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = group.childForceExpandHeight = false;
            return group;
        }

        public static VerticalLayoutGroup Column(Transform parent, string name, float spacing = 0f)
        {
            var group = Rect(parent, name).gameObject.AddComponent<VerticalLayoutGroup>();
            group.spacing = spacing;
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            return group;
        }

        // How far one click of the mouse wheel scrolls.
        const float WheelStep = 114;

        public static RectTransform Scroll(RectTransform area, out ScrollRect scroll, bool horizontal = false)
        {
            scroll = area.gameObject.AddComponent<ScrollRect>();

            var view = Rect(area, "View").Fill();
            // Pivoting the view at its top-left keeps content aligned to the top-left as the area
            // resizes.
            view.pivot = new Vector2(0f, 1f);
            view.gameObject.AddComponent<RectMask2D>();
            view.gameObject.AddComponent<Image>().color = Color.clear; // a raycast target for the drag/scroll area

            var content = Rect(view, "Content");
            if (horizontal)
            {
                content.anchorMin = new Vector2(0f, 0f);
                content.anchorMax = new Vector2(0f, 1f);
                content.pivot = new Vector2(0f, 0.5f);
                content.offsetMin = content.offsetMax = Vector2.zero;
                var row = content.gameObject.AddComponent<HorizontalLayoutGroup>();
                row.childControlWidth = row.childControlHeight = true;
                row.childForceExpandWidth = false;
                row.childForceExpandHeight = true;
                content.gameObject.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            else
            {
                // Anchored to the top with a top pivot, growing content extends downward, and the
                // scroll position starts at the top.
                content.anchorMin = new Vector2(0f, 1f);
                content.anchorMax = new Vector2(1f, 1f);
                content.pivot = new Vector2(0.5f, 1f);
                content.offsetMin = content.offsetMax = Vector2.zero;
                var column = content.gameObject.AddComponent<VerticalLayoutGroup>();
                column.childControlWidth = column.childControlHeight = true;
                column.childForceExpandWidth = true;
                column.childForceExpandHeight = false;
                content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }

            scroll.viewport = view;
            scroll.content = content;
            scroll.horizontal = horizontal;
            scroll.vertical = !horizontal;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // One tick moves WheelStep units whatever the module's per-tick delta is. For example,
            // a delta of 120 gives a sensitivity of 0.95.
            scroll.scrollSensitivity = WheelStep / WheelTick();
            scroll.inertia = false;
            // Only vertical lists get a scrollbar.
            if (!horizontal) Bar(scroll, area);

            return content;
        }

        // A thin track and a capsule handle along the area's right edge, hidden when everything is
        // in view.
        static void Bar(ScrollRect scroll, RectTransform area)
        {
            var track = Rect(area, "Scrollbar");
            track.anchorMin = new Vector2(1, 0);
            track.anchorMax = new Vector2(1, 1);
            track.pivot = new Vector2(1, 0.5f);
            track.sizeDelta = new Vector2(12, 0);
            var whole = track.gameObject.AddComponent<Image>();
            whole.color = Color.clear;
            whole.raycastTarget = true;
            var rail = Image(track, "Track", new Color(Muted.r, Muted.g, Muted.b, 0.35f)).rectTransform;
            // The offsets of -1 on each side of the centre line make the rail 2 wide. It is inset
            // 2 top and bottom.
            rail.Place(0.5f, 0, 0.5f, 1, -1, 2, -1, 2); // two wide

            var area2 = Fill(Rect(track, "Sliding")); // the handle's drag range
            var grip = Image(area2, "Handle", Color.white, Capsule);
            grip.raycastTarget = true;
            // The handle is inset 3 from each side of the 12-wide track, which leaves it 6 wide.
            grip.rectTransform.Place(0f, 0, 1, 1, 3, 0, 3, 0);
            var bar = track.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = grip.rectTransform;
            bar.targetGraphic = grip;
            bar.direction = Scrollbar.Direction.TopToBottom;
            var colors = bar.colors;
            colors.normalColor = Muted;
            colors.highlightedColor = colors.pressedColor = Accent;
            colors.selectedColor = Muted;
            bar.colors = colors;
            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            scroll.verticalScrollbarSpacing = 4;
        }

        // What one wheel click is worth - the input module's scrollDeltaPerTick where it has one,
        // 1 otherwise.
        static float WheelTick()
        {
            var module = EventSystem.current != null ? EventSystem.current.currentInputModule : null;
            try
            {
                // The property is looked up by reflection, so a module without it falls through to
                // 1. An exception or a non-positive value does the same.
                var property = module?.GetType().GetProperty("scrollDeltaPerTick",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (property?.GetValue(module) is float value && value > 0) return value;
            }
            catch (Exception) { }
            return 1;
        }

        // A framed single-line value box with a placeholder.
        public static TMP_InputField Input(Transform parent, string placeholder, float width, float height = ControlHeight, float size = InputText)
        {
            var box = Image(parent, "Input", Dark);
            box.raycastTarget = true;
            // This Frame is the child FrameColor later recolours.
            Frame(box, Muted); // the border around a box it is accepting input into
            Size(box, width, height);
            // The text area is inset 8 at the sides and 2 at the top and bottom. The mask clips
            // text scrolled past it.
            var area = Place(Rect(box.transform, "Area"), 0, 0, 1, 1, 8, 2, 8, 2);
            area.gameObject.AddComponent<RectMask2D>();

            // The placeholder, italic, shown while the box is empty.
            var hint = Text(area, placeholder, size, Muted, false, TextAlignmentOptions.Left);
            hint.fontStyle = FontStyles.Italic;
            hint.rectTransform.Fill();
            var text = Text(area, "", size, Label, false, TextAlignmentOptions.Left);
            text.rectTransform.Fill();

            var field = box.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = area;
            field.textComponent = text;
            field.placeholder = hint;
            field.targetGraphic = box;
            // Without a body font, the field keeps TMP's own.
            if (Body != null) field.fontAsset = Body;
            field.pointSize = size;
            field.caretColor = Accent;
            field.selectionColor = new Color(1f, 0.7f, 0.3f, 0.35f);
            field.lineType = TMP_InputField.LineType.SingleLine;
            return field;
        }
    }
}
