// Stand-in for the Unity engine: UI event system (selection, event data, handler interfaces, raycasts over graphics).
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }

    public enum MoveDirection { Left, Up, Right, Down, None }

    public class BaseEventData
    {
        /// <summary>
        /// The event system is dropped here; Unity's event data keep it to expose the current input
        /// module and selected object.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
        public MoveDirection moveDir = MoveDirection.None;
    }

    public class PointerEventData : BaseEventData
    {
        /// <summary>
        /// Only Left exists here; Unity's InputButton also has Right and Middle.
        /// </summary>
        public enum InputButton { Left }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position;
        public InputButton button;
        public int pointerId = -1;
        public RaycastResult pointerCurrentRaycast;
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static readonly EventFunction<IPointerEnterHandler> pointerEnterHandler = (h, d) => h.OnPointerEnter((PointerEventData)d);
        public static readonly EventFunction<IPointerExitHandler> pointerExitHandler = (h, d) => h.OnPointerExit((PointerEventData)d);
        public static readonly EventFunction<IPointerDownHandler> pointerDownHandler = (h, d) => h.OnPointerDown((PointerEventData)d);
        public static readonly EventFunction<IPointerUpHandler> pointerUpHandler = (h, d) => h.OnPointerUp((PointerEventData)d);
        public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (h, d) => h.OnPointerClick((PointerEventData)d);
        public static readonly EventFunction<IDragHandler> dragHandler = (h, d) => h.OnDrag((PointerEventData)d);
        public static readonly EventFunction<IScrollHandler> scrollHandler = (h, d) => h.OnScroll((PointerEventData)d);
        public static readonly EventFunction<ICancelHandler> cancelHandler = (h, d) => h.OnCancel(d);
        public static readonly EventFunction<IMoveHandler> moveHandler = (h, d) => h.OnMove((AxisEventData)d);
        public static readonly EventFunction<ISubmitHandler> submitHandler = (h, d) => h.OnSubmit(d);
        public static readonly EventFunction<ISelectHandler> selectHandler = (h, d) => h.OnSelect(d);
        public static readonly EventFunction<IDeselectHandler> deselectHandler = (h, d) => h.OnDeselect(d);

        /// Calls the handler on every enabled component of the target that implements it.
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor)
            where T : IEventSystemHandler
        {
            if (target == null) return false;
            bool any = false;
            foreach (Component c in target.GetComponents<Component>())
            {
                if (c is T handler && (!(c is Behaviour b) || b.isActiveAndEnabled))
                {
                    // A throwing handler ends the loop and the exception escapes Execute; Unity
                    // catches it, logs it and goes on to the next component.
                    functor(handler, eventData);
                    any = true;
                }
            }
            return any;
        }

        /// The nearest object at or above the target with an enabled handler of that kind.
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                foreach (Component c in t.GetComponents<Component>())
                    if (c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)) return t.gameObject;
            return null;
        }

        /// Runs the event on the nearest handler at or above the target and returns that object.
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction)
            where T : IEventSystemHandler
        {
            GameObject handler = GetEventHandler<T>(root);
            Execute(handler, eventData, callbackFunction);
            return handler;
        }
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        public virtual bool IsActive() { return isActiveAndEnabled; }
    }

    public abstract class BaseInputModule : UIBehaviour { }

    public class EventSystem : UIBehaviour
    {
        /// <summary>
        /// Any system can be assigned here, and disabling the current one leaves null; Unity falls
        /// back to the next enabled system.
        /// </summary>
        public static EventSystem current { get; set; }

        private GameObject _selected;
        public GameObject currentSelectedGameObject { get { return _selected; } }
        public bool alreadySelecting { get; private set; }

        protected override void OnEnable()
        {
            if (current == null) current = this;
        }

        protected override void OnDisable()
        {
            if (current == this) current = null;
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A nested call returns silently here; Unity logs an error before returning.
            if (alreadySelecting || selected == _selected) return;
            alreadySelecting = true;
            try
            {
                ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.deselectHandler);
                _selected = selected;
                ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                alreadySelecting = false;
            }
        }

        /// Every active raycast-target graphic whose rectangle holds the position, topmost (last drawn) first.
        public void RaycastAll(PointerEventData eventDataCurrentPosition, List<RaycastResult> raycastResults)
        {
            // Unity clears raycastResults first and asks each raycaster; this stub appends and
            // tests every live Graphic's rectangle directly, with no camera.
            var hits = new List<Graphic>();
            foreach (Graphic g in Graphic.Live)
            {
                if (g != null && g.raycastTarget && g.isActiveAndEnabled && Blocks(g.transform)
                    && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventDataCurrentPosition.position, null))
                    hits.Add(g);
            }
            hits.Sort((a, b) => DrawOrder(b.transform, a.transform));
            foreach (Graphic g in hits) raycastResults.Add(new RaycastResult { gameObject = g.gameObject });
        }

        public bool IsPointerOverGameObject()
        {
            // Unity answers from the input module's last pointer data, not from a fresh raycast of
            // the mouse position.
            Mouse mouse = Mouse.current;
            if (mouse == null) return false;
            var hits = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = mouse.position.ReadValue() }, hits);
            return hits.Count > 0;
        }

        private static bool Blocks(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group == null || !group.enabled) continue;
                if (!group.blocksRaycasts) return false;
                if (group.ignoreParentGroups) break;
            }
            return true;
        }

        // Draw order: the root canvas's sorting order, then the root object (oldest first), then
        // the sibling indices down the hierarchy; later draws on top.
        private static int DrawOrder(Transform a, Transform b)
        {
            List<int> x = OrderKey(a), y = OrderKey(b);
            for (int i = 0; i < x.Count && i < y.Count; i++)
                if (x[i] != y[i]) return x[i].CompareTo(y[i]);
            return x.Count.CompareTo(y.Count);
        }

        private static List<int> OrderKey(Transform t)
        {
            var key = new List<int>();
            Transform root = t;
            int sorting = 0;
            for (; t != null; t = t.parent)
            {
                key.Insert(0, t.GetSiblingIndex());
                Canvas canvas = t.GetComponent<Canvas>();
                // Only the outermost canvas's sortingOrder counts here, so nested override-sorting
                // canvases and sorting layers are ignored, unlike Unity.
                if (canvas != null) sorting = canvas.sortingOrder;
                root = t;
            }
            key[0] = root.gameObject.GetInstanceID();
            key.Insert(0, sorting);
            return key;
        }
    }
}
