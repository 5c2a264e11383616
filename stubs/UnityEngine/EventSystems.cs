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
        // The raycast-target Graphics of canvases that have an enabled GraphicRaycaster, back to front (Graphic.DrawOrder),
        // each with its screen bounds.
        internal static List<(Graphic graphic, Rect box)> Targets()
        {
            Canvas.SizeRoots();
            var targets = new List<(Graphic, Rect)>();
            foreach (var g in Graphic.DrawOrder())
            {
                if (!g.raycastTarget) continue;
                var raycaster = g.canvas.GetComponent<GraphicRaycaster>();
                if (raycaster && raycaster.isActiveAndEnabled) targets.Add((g, Box(g.rectTransform)));
            }
            return targets;
        }

        // The topmost of those Graphics under the point.
        internal static Graphic Raycast(Vector2 point, List<(Graphic graphic, Rect box)> targets = null)
        {
            targets ??= Targets();
            for (int i = targets.Count - 1; i >= 0; i--)
            {
                var (g, box) = targets[i];
                if (point.x >= box.xMin && point.x <= box.xMax && point.y >= box.yMin && point.y <= box.yMax && g && g.Raycast(point, null)) return g;
            }
            return null;
        }

        // The screen bounds of a rect (world units are screen pixels on the overlay canvases used here).
        internal static Rect Box(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            float x0 = c.Min(p => p.x), y0 = c.Min(p => p.y), x1 = c.Max(p => p.x), y1 = c.Max(p => p.y);
            return new Rect(x0, y0, x1 - x0, y1 - y0);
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
