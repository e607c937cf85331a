// Stand-in for the Unity engine's UI base types in UnityEngine (RectTransform, Canvas, CanvasGroup, Sprite,
// RectTransformUtility, RectOffset, TextAnchor), for building and running WeatherOverhaul off the engine.
// Rectangles are worked out as the engine does from anchors, pivot, sizeDelta and the parent's rectangle
// (layout groups move nothing); nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public sealed class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_SizeDelta = new Vector2(100f, 100f);
        Vector2 m_AnchoredPosition;
        Vector2 m_LastSize = new Vector2(float.NaN, float.NaN);

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set { m_AnchorMin = value; Changed(); }
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set { m_AnchorMax = value; Changed(); }
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set { m_Pivot = value; Changed(); }
        }

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set { m_SizeDelta = value; Changed(); }
        }

        public Vector2 anchoredPosition
        {
            get => m_AnchoredPosition;
            set { m_AnchoredPosition = value; Changed(); }
        }

        // The lower left corner's offset from the lower left anchor; moving it keeps offsetMax.
        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
                Changed();
            }
        }

        // The upper right corner's offset from the upper right anchor; moving it keeps offsetMin.
        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
                Changed();
            }
        }

        // The rectangle in its own space, around the pivot: the parent's span between the anchors plus sizeDelta.
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 Size()
        {
            Vector2 span = parent is RectTransform p ? p.Size() : Vector2.zero;
            return Vector2.Scale(span, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
        }

        // Bottom left, top left, top right, bottom right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Settle();
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        // The local position follows from the parent's rectangle: the point between the anchors picked by the pivot,
        // moved by anchoredPosition. A RectTransform without a RectTransform parent sits at anchoredPosition.
        void Place()
        {
            Vector2 at = m_AnchoredPosition;
            if (parent is RectTransform p)
            {
                Rect pr = p.rect;
                Vector2 anchor = new Vector2(Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
                at += pr.min + Vector2.Scale(pr.size, anchor);
            }
            Vector3 local = localPosition;
            if (local.x != at.x || local.y != at.y) localPosition = new Vector3(at.x, at.y, local.z);
        }

        // Places this and everything under it again, and tells the components of each rectangle whose size moved.
        void Changed()
        {
            Place();
            Vector2 size = Size();
            if (size != m_LastSize)
            {
                bool first = float.IsNaN(m_LastSize.x);
                m_LastSize = size;
                if (!first && gameObject != null)
                {
                    foreach (Behaviour b in gameObject.GetComponents<Behaviour>())
                    {
                        if (b.isActiveAndEnabled) Messages.Send(b, "OnRectTransformDimensionsChange");
                    }
                }
            }
            for (int i = 0; i < childCount; i++)
            {
                if (GetChild(i) is RectTransform child) child.Changed();
            }
        }

        // Brings this and its ancestors' positions up to date (a reparenting does not move them by itself).
        internal void Settle()
        {
            var chain = new List<RectTransform>();
            for (Transform t = this; t is RectTransform r; t = t.parent) chain.Add(r);
            for (int i = chain.Count - 1; i >= 0; i--) chain[i].Place();
        }
    }

    public static class RectTransformUtility
    {
        // For an overlay canvas the screen point is the world point; it is carried into the rectangle's own space.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            rect.Settle();
            Vector3 local = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        float m_ScaleFactor = 1f;

        // Rebuilds what was marked dirty (the UI's graphics hook themselves here).
        internal static event Action s_Rebuild;

        public RenderMode renderMode
        {
            get => m_RenderMode;
            set { m_RenderMode = value; Fit(); }
        }

        public float scaleFactor
        {
            get => m_ScaleFactor;
            set { m_ScaleFactor = value; Fit(); }
        }

        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }

        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    if (t.GetComponent<Canvas>() != null) return false;
                }
                return true;
            }
        }

        public static void ForceUpdateCanvases() => s_Rebuild?.Invoke();

        void OnEnable() => Fit();

        // A root screen canvas covers the screen: its rectangle is the screen over the scale, centred on it.
        void Fit()
        {
            if (gameObject == null || !isRootCanvas || m_RenderMode == RenderMode.WorldSpace) return;
            if (!(transform is RectTransform r)) return;
            var screen = new Vector2(Screen.width, Screen.height);
            float s = m_ScaleFactor > 0f ? m_ScaleFactor : 1f;
            r.localScale = new Vector3(s, s, s);
            r.anchorMin = r.anchorMax = Vector2.zero;
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = screen / s;
            r.anchoredPosition = screen / 2f;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // In pixels from the rectangle's lower left corner, as the engine gives it.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        // Left, bottom, right, top, in pixels.
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
                                    SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            return new Sprite
            {
                texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit,
                border = border
            };
        }
    }
}
