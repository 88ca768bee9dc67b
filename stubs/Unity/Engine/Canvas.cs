// Stand-in for the Unity engine: canvases and canvas groups (property holders; the layout maths lives in RectTransform).

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    public enum AdditionalCanvasShaderChannels { }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases preWillRenderCanvases;
        public static event WillRenderCanvases willRenderCanvases;

        public RenderMode renderMode;
        public int sortingOrder;
        public bool overrideSorting;
        public float referencePixelsPerUnit = 100f;
        public Camera worldCamera;
        public AdditionalCanvasShaderChannels additionalShaderChannels;
        float m_scaleFactor = 1f;

        public float scaleFactor
        {
            get => m_scaleFactor;
            set
            {
                if (m_scaleFactor == value) return;
                m_scaleFactor = value;
                if (isRootCanvas) (transform as RectTransform)?.DimensionsChanged();
            }
        }

        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.m_parent; t != null; t = t.m_parent)
                    if (t.gameObject.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.m_parent; t != null; t = t.m_parent)
                    root = t.gameObject.GetComponent<Canvas>() ?? root;
                return root;
            }
        }

        public static void ForceUpdateCanvases() => SendWillRenderCanvases();

        internal static void SendWillRenderCanvases()
        {
            preWillRenderCanvases?.Invoke();
            willRenderCanvases?.Invoke();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public bool ignoreParentGroups;
    }

    public sealed class CanvasRenderer : Component
    {
        Color m_color = Color.white;
        float m_alpha = 1f;
        public bool cullTransparentMesh;

        // The alpha after every canvas group above (up to one that ignores its parents).
        public float GetInheritedAlpha()
        {
            float a = m_alpha;
            for (Transform t = transform; t != null; t = t.m_parent)
            {
                CanvasGroup g = t.gameObject.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled) continue;
                a *= g.alpha;
                if (g.ignoreParentGroups) break;
            }
            return a;
        }
        /// <summary>
        /// The colour is only stored here; nothing reads it back or draws with it.
        /// </summary>
        public void SetColor(Color color) => m_color = color;
        public void SetAlpha(float alpha) => m_alpha = alpha;
    }
}
