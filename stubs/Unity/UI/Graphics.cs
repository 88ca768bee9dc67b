// Stand-in for the Unity engine: UI graphics (Graphic, Image, RawImage, masks, canvas scaler, raycaster) as property holders; no rendering.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ICanvasElement { }

    public class CanvasUpdateRegistry
    {
        public static CanvasUpdateRegistry instance { get; } = new CanvasUpdateRegistry();
        // Elements queued for a layout rebuild; LayoutRebuilder fills and empties it.
        public readonly List<ICanvasElement> m_LayoutRebuildQueue = new List<ICanvasElement>();
        internal static bool s_rebuildingLayout;
        public static bool IsRebuildingLayout() { return s_rebuildingLayout; }
        /// <summary>
        /// Always false here; Unity reports true while a graphic rebuild runs, and this stub never
        /// runs one.
        /// </summary>
        public static bool IsRebuildingGraphics() { return false; }
    }

    public class VertexHelper
    {
        private readonly List<Vector3> positions = new List<Vector3>();
        private readonly List<Color> colors = new List<Color>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<int> indices = new List<int>();
        public int currentVertCount { get { return positions.Count; } }
        public void Clear() { positions.Clear(); colors.Clear(); uvs.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color color, Vector2 uv0) { positions.Add(position); colors.Add(color); uvs.Add(uv0); }
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
    }

    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        internal static readonly List<Graphic> Live = new List<Graphic>();

        private Color _color = Color.white;
        private CanvasRenderer _renderer;
        private readonly List<UnityAction> _dirtyVertices = new List<UnityAction>();
        private readonly List<UnityAction> _dirtyLayout = new List<UnityAction>();

        public bool raycastTarget = true;
        public Material material { get; set; }

        public Color color
        {
            get { return _color; }
            set { if (_color == value) return; _color = value; SetVerticesDirty(); }
        }

        public RectTransform rectTransform { get { return transform as RectTransform; } }
        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (_renderer == null) _renderer = GetComponent<CanvasRenderer>();
                if (_renderer == null) _renderer = gameObject.AddComponent<CanvasRenderer>();
                return _renderer;
            }
        }

        protected override void OnEnable() { Live.Add(this); SetAllDirty(); }
        protected override void OnDisable() { Live.Remove(this); SetLayoutDirty(); }

        public void RegisterDirtyVerticesCallback(UnityAction action) { _dirtyVertices.Add(action); }
        public void UnregisterDirtyVerticesCallback(UnityAction action) { _dirtyVertices.Remove(action); }
        public void RegisterDirtyLayoutCallback(UnityAction action) { _dirtyLayout.Add(action); }
        public void UnregisterDirtyLayoutCallback(UnityAction action) { _dirtyLayout.Remove(action); }

        internal void SetVerticesDirty()
        {
            // Unity returns early when the graphic is not active and queues a graphic rebuild;
            // here the callbacks run on every call.
            foreach (UnityAction a in _dirtyVertices.ToArray()) a();
        }

        internal void SetLayoutDirty()
        {
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            foreach (UnityAction a in _dirtyLayout.ToArray()) a();
        }

        internal void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); }

        protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }

        // The tint lands on the renderer at once; there are no frames to fade over.
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            // useAlpha is ignored and the target alpha is applied too; Unity keeps the current
            // alpha when useAlpha is false.
            canvasRenderer.SetColor(targetColor);
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            canvasRenderer.SetAlpha(alpha);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple, Sliced, Filled }
        public enum FillMethod { Vertical }

        private Sprite _sprite;
        private float _fill = 1f;

        public Sprite sprite { get { return _sprite; } set { _sprite = value; SetAllDirty(); } }
        public Sprite overrideSprite { get; set; }
        public Type type;
        public FillMethod fillMethod;
        public int fillOrigin;
        public bool preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;

        public float fillAmount
        {
            get { return _fill; }
            set { _fill = Mathf.Clamp01(value); SetVerticesDirty(); }
        }

        // The sprite's size in pixels, as the layout reads it.
        public float preferredWidth { get { return _sprite == null ? 0f : _sprite.rect.width / pixelsPerUnitMultiplier; } }
        /// <summary>
        /// Unity sizes from overrideSprite when one is set and also scales by the sprite's and
        /// canvas's pixels per unit; this stub reads only sprite and the multiplier.
        /// </summary>
        public float preferredHeight { get { return _sprite == null ? 0f : _sprite.rect.height / pixelsPerUnitMultiplier; } }
        public float minWidth { get { return 0f; } }
        public float minHeight { get { return 0f; } }
        public float flexibleWidth { get { return -1f; } }
        public float flexibleHeight { get { return -1f; } }
        public int layoutPriority { get { return 0; } }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic = true;
    }

    public class RectMask2D : UIBehaviour
    {
        // Flags and targets a clipping pass reads and clears.
        protected bool m_ForceClip = true;
        protected bool m_ShouldRecalculateClipRects = true;
        protected HashSet<MaskableGraphic> m_MaskableTargets = new HashSet<MaskableGraphic>();

        public Vector4 padding;
        public Vector2Int softness;
        public RectTransform rectTransform { get { return transform as RectTransform; } }

        protected override void OnEnable()
        {
            m_ShouldRecalculateClipRects = true;
            m_ForceClip = true;
        }

        protected override void OnDisable()
        {
            m_MaskableTargets.Clear();
        }

        // Gathers the graphics below this mask; clipping itself draws nothing here.
        public virtual void PerformClipping()
        {
            m_MaskableTargets.Clear();
            foreach (MaskableGraphic g in GetComponentsInChildren<MaskableGraphic>(false))
                m_MaskableTargets.Add(g);
            m_ShouldRecalculateClipRects = false;
            m_ForceClip = false;
        }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight }

        /// <summary>
        /// Nothing in this stub scales the canvas from these fields, as Unity's scaler does.
        /// </summary>
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : UIBehaviour
    {
        public enum BlockingObjects { }

        public bool ignoreReversedGraphics = true;
        public BlockingObjects blockingObjects;
        public LayerMask blockingMask;
    }
}
