// A plain stand-in for the Unity engine: the event system (UIBehaviour, pointer events, the handler interfaces, and the raycast that routes a player's pointer to them).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        protected override void OnEnable() { current = this; }
        protected override void OnDisable() { if (current == this) current = null; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        // Every canvas here is a screen-space overlay, which has no event camera.
        public Camera pressEventCamera => null;
        public InputButton button { get; set; }
        public bool eligibleForClick { get; set; }
        public bool dragging { get; set; }
    }

    // What EventSystem, GraphicRaycaster and ExecuteEvents do together for one screen point.
    internal static class Pointer
    {
        // The topmost raycast-target Graphic under the point, among the drawn Graphics of canvases that have an enabled
        // GraphicRaycaster; order is back to front (Graphic.DrawOrder), so the last hit is on top.
        internal static Graphic Raycast(Vector2 point, List<Graphic> order = null)
        {
            Canvas.SizeRoots();
            Graphic top = null;
            foreach (var g in order ?? Graphic.DrawOrder())
            {
                if (!g || !g.raycastTarget || !g.isActiveAndEnabled) continue;
                var canvas = g.canvas;
                var raycaster = canvas ? canvas.GetComponent<GraphicRaycaster>() : null;
                if (raycaster && raycaster.isActiveAndEnabled && g.Raycast(point, null)) top = g;
            }
            return top;
        }

        static bool Accepts(object handler) => !(handler is Behaviour b) || b.isActiveAndEnabled;

        // The first object from go up the parent chain with an active handler of T (ExecuteEvents.GetEventHandler).
        internal static GameObject Handler<T>(GameObject go) where T : class, IEventSystemHandler
        {
            for (var t = go ? go.transform : null; t != null; t = t.parent)
                if (t.gameObject.GetComponents<T>().Any(Accepts)) return t.gameObject;
            return null;
        }

        // Calls every active handler of T on go; an exception is logged and does not stop the others (ExecuteEvents.Execute).
        internal static bool Execute<T>(GameObject go, Action<T> call) where T : class, IEventSystemHandler
        {
            if (!go) return false;
            bool any = false;
            foreach (var h in go.GetComponents<T>())
            {
                if (!Accepts(h)) continue;
                any = true;
                try { call(h); } catch (Exception e) { Debug.LogException(e); }
            }
            return any;
        }
    }
}
