// Stand-in for the Unity engine's UI package (UnityEngine.UI: Graphic, Image, RawImage, Selectable, Button, Scrollbar,
// ScrollRect, layout components, mesh effects, VertexHelper, CanvasScaler, GraphicRaycaster), for building and
// running WeatherOverhaul off the engine. Nothing is drawn: graphics keep their values and build their vertex
// lists when Canvas.ForceUpdateCanvases runs; layout groups keep their settings and move nothing; controls act
// through their own handlers (Button.OnPointerClick / OnSubmit fire onClick; ScrollRect.OnScroll moves content).
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;

        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero, normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255), uv0 = Vector4.zero, uv1 = Vector4.zero
        };
    }

    // The vertices and triangle indices a graphic builds, kept as plain lists.
    public class VertexHelper
    {
        readonly List<UIVertex> m_Vertices = new List<UIVertex>();
        readonly List<int> m_Indices = new List<int>();

        public int currentVertCount => m_Vertices.Count;
        public int currentIndexCount => m_Indices.Count;

        public void Clear()
        {
            m_Vertices.Clear();
            m_Indices.Clear();
        }

        public void AddVert(UIVertex v) => m_Vertices.Add(v);

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            UIVertex v = UIVertex.simpleVert;
            v.position = position;
            v.color = color;
            v.uv0 = uv0;
            AddVert(v);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0);
            m_Indices.Add(idx1);
            m_Indices.Add(idx2);
        }

        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = currentVertCount;
            for (int i = 0; i < 4; i++) AddVert(verts[i]);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Vertices[i];

        public void SetUIVertex(UIVertex vertex, int i) => m_Vertices[i] = vertex;

        internal int GetIndex(int i) => m_Indices[i];
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        static readonly HashSet<Graphic> s_Dirty = new HashSet<Graphic>();

        Color m_Color = Color.white;
        VertexHelper m_Mesh;

        static Graphic()
        {
            Canvas.s_Rebuild += RebuildDirty;
        }

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color == value) return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public bool raycastTarget { get; set; } = true;

        public virtual Material material { get; set; }

        /// <summary>
        /// Null here, where Unity's Graphic gives its built-in white texture.
        /// </summary>
        public virtual Texture mainTexture => null;

        public RectTransform rectTransform => transform as RectTransform;

        public virtual void SetVerticesDirty() => s_Dirty.Add(this);

        /// <summary>
        /// This marks only the vertices. Unity's Graphic also marks its layout and material dirty.
        /// </summary>
        public virtual void SetAllDirty() => SetVerticesDirty();

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        // The plain quad over the rectangle in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform.rect;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, new Vector4(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector4(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector4(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector4(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        // Builds the vertices and lets the mesh effects on the object change them, as the engine does before drawing.
        public virtual void Rebuild()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (BaseMeshEffect effect in GetComponents<BaseMeshEffect>())
            {
                if (effect.isActiveAndEnabled) effect.ModifyMesh(vh);
            }
            m_Mesh = vh;
        }

        static void RebuildDirty()
        {
            var dirty = new List<Graphic>(s_Dirty);
            s_Dirty.Clear();
            foreach (Graphic g in dirty)
            {
                if (g != null && g.IsActive()) g.Rebuild();
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        Sprite m_Sprite;

        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                // This marks the image dirty on every set, even when the same sprite is set again,
                // which Unity's Image skips.
                m_Sprite = value;
                SetAllDirty();
            }
        }

        /// <summary>
        /// Type and fillCenter are stored only. An Image here builds the plain quad from Graphic
        /// whatever its type, where Unity's Image slices, tiles or fills the sprite.
        /// </summary>
        public Type type { get; set; } = Type.Simple;

        public bool fillCenter { get; set; } = true;

        /// <summary>
        /// Null with no sprite, where Unity's Image falls back to its material's main texture or
        /// the white texture.
        /// </summary>
        public override Texture mainTexture => m_Sprite != null ? m_Sprite.texture : null;
    }

    public class RawImage : MaskableGraphic
    {
        Texture m_Texture;

        public Texture texture
        {
            get => m_Texture;
            set
            {
                m_Texture = value;
                SetAllDirty();
            }
        }

        /// <summary>
        /// Null with no texture, where Unity's RawImage falls back to its material's main texture
        /// or the white texture.
        /// </summary>
        public override Texture mainTexture => m_Texture;
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
            SpriteSwap = 2,
            Animation = 3
        }

        public bool interactable { get; set; } = true;
        /// <summary>
        /// Transition and colors are kept only. No change of state tints targetGraphic here, unlike
        /// Unity's Selectable, which fades it to the matching colour.
        /// </summary>
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }

        // Interactable itself, and no enabled canvas group above it (up to one that ignores its parents) forbidding it.
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (g.enabled && !g.interactable) return false;
                    stop |= g.ignoreParentGroups;
                }
                if (stop) break;
            }
            return true;
        }

        // A left press on an interactable control selects it through the event system.
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            EventSystem.current?.SetSelectedGameObject(gameObject, eventData);
        }

        /// <summary>
        /// Empty here. Unity's Selectable notes the selection and moves to its selected state.
        /// </summary>
        public virtual void OnSelect(BaseEventData eventData)
        {
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3
        }

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; } = Direction.LeftToRight;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2
        }

        public enum ScrollbarVisibility
        {
            Permanent = 0,
            AutoHide = 1,
            AutoHideAndExpandViewport = 2
        }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        /// <summary>
        /// Elastic movement and inertia are stored only. Nothing pulls the content back or keeps it
        /// moving after a scroll, which Unity's ScrollRect does each LateUpdate, and the scrollbars
        /// are never moved.
        /// </summary>
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public bool inertia { get; set; } = true;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float verticalScrollbarSpacing { get; set; }

        RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        // The wheel moves the content along the one axis that scrolls (wheel up shows what is above), kept inside the
        // view when the movement is clamped.
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            if (horizontal && !vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }
            Vector2 position = content.anchoredPosition + delta * scrollSensitivity;
            if (movementType == MovementType.Clamped) position += Offset(position - content.anchoredPosition);
            if (!horizontal) position.x = content.anchoredPosition.x;
            if (!vertical) position.y = content.anchoredPosition.y;
            content.anchoredPosition = position;
        }

        // How far the content moved by delta has to come back to cover the view (content smaller than the view is
        // taken as the view's size around its pivot).
        Vector2 Offset(Vector2 delta)
        {
            Rect view = View.rect;
            content.Settle();
            Vector3 at = View.InverseTransformPoint(content.position);
            Rect r = content.rect;
            Vector2 min = new Vector2(at.x + r.xMin, at.y + r.yMin), max = new Vector2(at.x + r.xMax, at.y + r.yMax);
            for (int axis = 0; axis < 2; axis++)
            {
                if (max[axis] - min[axis] < view.size[axis])
                {
                    float grow = view.size[axis] - (max[axis] - min[axis]);
                    min[axis] -= grow * content.pivot[axis];
                    max[axis] += grow * (1f - content.pivot[axis]);
                }
            }
            min += delta;
            max += delta;
            Vector2 offset = Vector2.zero;
            Vector2 minOffset = view.min - min, maxOffset = view.max - max;
            if (minOffset.x < -0.001f) offset.x = minOffset.x;
            else if (maxOffset.x > 0.001f) offset.x = maxOffset.x;
            if (maxOffset.y > 0.001f) offset.y = maxOffset.y;
            else if (minOffset.y < -0.001f) offset.y = minOffset.y;
            return offset;
        }
    }

    /// <summary>
    /// This clips nothing here, where Unity's RectMask2D clips the graphics under it to its
    /// rectangle.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            MinSize = 1,
            PreferredSize = 2
        }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    // Layout is not run here: a rebuild asked for changes nothing.
    public static class LayoutRebuilder
    {
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
        }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }

    public static class LayoutUtility
    {
        public static float GetPreferredHeight(RectTransform rect) => Preferred(rect, 1);

        // What an element asks for along one axis: a LayoutElement's own figure where it gives one, else what a layout
        // group's children and padding add up to, else a text's preferred size; never under its minimum.
        static float Preferred(RectTransform rect, int axis)
        {
            LayoutElement le = rect.GetComponent<LayoutElement>();
            bool own = le != null && le.enabled;
            float least = own ? Mathf.Max(0f, axis == 0 ? le.minWidth : le.minHeight) : 0f;
            float asked = own ? (axis == 0 ? le.preferredWidth : le.preferredHeight) : -1f;
            if (asked >= 0f) return Mathf.Max(least, asked);

            var group = rect.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (group != null && group.enabled)
            {
                bool along = (axis == 1) == (group is VerticalLayoutGroup);
                bool control = axis == 0 ? group.childControlWidth : group.childControlHeight;
                float total = 0f;
                int count = 0;
                foreach (Transform child in rect)
                {
                    if (!(child is RectTransform c) || !c.gameObject.activeInHierarchy) continue;
                    LayoutElement cle = c.GetComponent<LayoutElement>();
                    if (cle != null && cle.enabled && cle.ignoreLayout) continue;
                    float size = control ? Preferred(c, axis) : c.rect.size[axis];
                    total = along ? total + size : Mathf.Max(total, size);
                    count++;
                }
                if (along && count > 1) total += group.spacing * (count - 1);
                return Mathf.Max(least, total + (axis == 0 ? group.padding.horizontal : group.padding.vertical));
            }

            var text = rect.GetComponent<TMPro.TMP_Text>();
            if (text != null && text.enabled) return Mathf.Max(least, axis == 0 ? text.preferredWidth : text.preferredHeight);
            // Graphics add nothing here, so an Image counts as 0, where Unity's Image with a
            // sprite asks for a size drawn from that sprite.
            return least;
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic => GetComponent<Graphic>();

        public abstract void ModifyMesh(VertexHelper vh);

        protected override void OnEnable()
        {
            base.OnEnable();
            graphic?.SetVerticesDirty();
        }

        protected override void OnDisable()
        {
            graphic?.SetVerticesDirty();
            base.OnDisable();
        }
    }

    // Copies of the mesh under it, moved by effectDistance and in effectColor.
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;

        protected virtual IEnumerable<Vector2> Offsets() => new[] { effectDistance };

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            int verts = vh.currentVertCount, indices = vh.currentIndexCount;
            var tris = new int[indices];
            for (int i = 0; i < indices; i++) tris[i] = vh.GetIndex(i);
            var v = new UIVertex();
            foreach (Vector2 offset in Offsets())
            {
                // The copies are appended after the original vertices and triangles, so they come
                // last in the lists. Unity's Shadow instead turns the original vertices into the
                // shadow and appends the originals behind them.
                int start = vh.currentVertCount;
                for (int i = 0; i < verts; i++)
                {
                    vh.PopulateUIVertex(ref v, i);
                    byte alpha = v.color.a;
                    v.position += new Vector3(offset.x, offset.y, 0f);
                    Color32 c = effectColor;
                    if (useGraphicAlpha) c.a = (byte)(c.a * alpha / 255);
                    v.color = c;
                    vh.AddVert(v);
                }
                for (int i = 0; i + 2 < indices; i += 3) vh.AddTriangle(start + tris[i], start + tris[i + 1], start + tris[i + 2]);
            }
        }
    }

    public class Outline : Shadow
    {
        protected override IEnumerable<Vector2> Offsets()
        {
            Vector2 d = effectDistance;
            return new[] { d, new Vector2(d.x, -d.y), new Vector2(-d.x, d.y), -d };
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2
        }

        float m_ScaleFactor = 1f;

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;

        // At a constant pixel size the canvas takes this factor.
        public float scaleFactor
        {
            get => m_ScaleFactor;
            set
            {
                m_ScaleFactor = Mathf.Max(0.01f, value);
                Apply();
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Apply();
        }

        /// <summary>
        /// Only ConstantPixelSize reaches the canvas, and only a root canvas. In the other modes
        /// the canvas keeps its scale, where Unity's CanvasScaler works one out from the screen
        /// size or its dpi.
        /// </summary>
        void Apply()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas != null && uiScaleMode == ScaleMode.ConstantPixelSize && canvas.isRootCanvas) canvas.scaleFactor = m_ScaleFactor;
        }
    }

    /// <summary>
    /// This finds nothing under a pointer here, where Unity's GraphicRaycaster reports the
    /// raycastTarget graphics beneath it.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
    }
}
