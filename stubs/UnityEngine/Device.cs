// A plain stand-in for the Unity engine: the player's device, a finger that taps, drags and scrolls through the event system, and eyes that read the screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.StandIn
{
    public static class Device
    {
        // The text as a player reads it: lines that hold Arabic presentation forms are turned back from the shaped,
        // reversed form the game's Persian shaper gives them to logical order and base letters.
        public static string Read(Text text) => text ? string.Join("\n", (text.text ?? "").Split('\n').Select(ReadLine)) : "";

        static bool IsForm(char c) => c >= '\uFB50' && c <= '\uFDFF' || c >= '\uFE70' && c <= '\uFEFF';
        static bool IsLtr(char c) => char.IsDigit(c) || c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c == ':' || c == '/' || c == '.';

        static string ReadLine(string line)
        {
            if (!line.Any(IsForm)) return line;
            var c = line.ToCharArray();
            for (int i = 0; i < c.Length;)
            {
                if (IsLtr(c[i]))
                {
                    int end = i;
                    while (end + 1 < c.Length && IsLtr(c[end + 1])) end++;
                    Array.Reverse(c, i, end - i + 1);
                    i = end + 1;
                    continue;
                }
                if (c[i] == '(') c[i] = ')'; else if (c[i] == ')') c[i] = '(';
                i++;
            }
            Array.Reverse(c);
            var read = new StringBuilder();
            foreach (var ch in c) read.Append(IsForm(ch) ? ch.ToString().Normalize(NormalizationForm.FormKC) : ch.ToString());
            return read.ToString();
        }

        sealed class Entry { public Rect Box; public string Line; public Button Button; }

        // The screen as the player sees it: visible texts and tappable buttons in reading order (a tappable button's own
        // texts show as its caption, not as lines of their own).
        public static string Dump()
        {
            int n = 0;
            return string.Join("\n", Screenful().Select(e => e.Button ? "[" + ++n + "] " + e.Line : e.Line));
        }

        public static List<Button> Buttons() => Screenful().Where(e => e.Button).Select(e => e.Button).ToList();

        public static bool TapButton(int number)
        {
            var buttons = Buttons();
            return number >= 1 && number <= buttons.Count && Tap(Centre(buttons[number - 1].transform as RectTransform));
        }

        public static bool TapText(string caption)
        {
            var buttons = Screenful().Where(e => e.Button).ToList();
            var entry = buttons.FirstOrDefault(e => e.Line == caption) ?? buttons.FirstOrDefault(e => e.Line.Contains(caption ?? ""));
            return entry != null && Tap(Centre(entry.Button.transform as RectTransform));
        }

        // Down, up and click (click only when down and up reach the same click handler), then exit; false when nothing takes it.
        public static bool Tap(Vector2 screenPoint)
        {
            var hit = Pointer.Raycast(screenPoint);
            if (!hit) return false;
            var e = Event(screenPoint);
            var press = Pointer.Handler<IPointerDownHandler>(hit.gameObject);
            Pointer.Execute<IPointerDownHandler>(press, h => h.OnPointerDown(e));
            if (!press) press = Pointer.Handler<IPointerClickHandler>(hit.gameObject);
            if (!press) return false;
            e.eligibleForClick = true;
            Pointer.Execute<IPointerUpHandler>(press, h => h.OnPointerUp(e));
            var up = Pointer.Raycast(screenPoint);
            if (up && Pointer.Handler<IPointerClickHandler>(up.gameObject) == press) Pointer.Execute<IPointerClickHandler>(press, h => h.OnPointerClick(e));
            e.eligibleForClick = false;
            Pointer.Execute<IPointerExitHandler>(Pointer.Handler<IPointerExitHandler>(hit.gameObject), h => h.OnPointerExit(e));
            return true;
        }

        // Down, begin-drag, the drag steps with their deltas, end-drag, up; no click.
        public static void Drag(Vector2 from, Vector2 to, int steps = 6)
        {
            var hit = Pointer.Raycast(from);
            if (!hit) return;
            var e = Event(from);
            var press = Pointer.Handler<IPointerDownHandler>(hit.gameObject);
            Pointer.Execute<IPointerDownHandler>(press, h => h.OnPointerDown(e));
            if (!press) press = Pointer.Handler<IPointerClickHandler>(hit.gameObject);
            var drag = Pointer.Handler<IDragHandler>(hit.gameObject);
            if (drag)
            {
                if (press && press != drag) { Pointer.Execute<IPointerUpHandler>(press, h => h.OnPointerUp(e)); press = null; }
                e.dragging = true;
                steps = Math.Max(1, steps);
                for (int i = 1; i <= steps; i++)
                {
                    var at = Vector2.Lerp(from, to, i / (float)steps);
                    e.delta = at - e.position; e.position = at;
                    if (i == 1) Pointer.Execute<IBeginDragHandler>(drag, h => h.OnBeginDrag(e));
                    Pointer.Execute<IDragHandler>(drag, h => h.OnDrag(e));
                }
                Pointer.Execute<IEndDragHandler>(drag, h => h.OnEndDrag(e));
                e.dragging = false;
            }
            e.position = to; e.delta = Vector2.zero;
            Pointer.Execute<IPointerUpHandler>(press, h => h.OnPointerUp(e));
            Pointer.Execute<IPointerExitHandler>(Pointer.Handler<IPointerExitHandler>(hit.gameObject), h => h.OnPointerExit(e));
        }

        public static void Scroll(Vector2 at, float delta)
        {
            var hit = Pointer.Raycast(at);
            if (!hit) return;
            var e = Event(at);
            e.scrollDelta = new Vector2(0, delta);
            Pointer.Execute<IScrollHandler>(Pointer.Handler<IScrollHandler>(hit.gameObject), h => h.OnScroll(e));
        }

        // The n-th (reading order) visible, interactable input field: its text set (onValueChanged on a change), then onEndEdit.
        public static bool Type(string text, int field = 0)
        {
            var targets = Pointer.Targets();
            var fields = Selectable.Live.OfType<InputField>().Where(f => Tappable(f, targets))
                .Select(f => (f, e: new Entry { Box = Pointer.Box(f.transform as RectTransform) })).ToList();
            var sorted = ReadingOrder(fields.Select(x => x.e).ToList());
            if (field < 0 || field >= sorted.Count) return false;
            var input = fields.First(x => x.e == sorted[field]).f;
            input.text = text;
            input.onEndEdit.Invoke(input.text);
            return true;
        }

        static PointerEventData Event(Vector2 at) => new PointerEventData(EventSystem.current) { position = at, pressPosition = at, button = PointerEventData.InputButton.Left };

        static Rect ScreenRect => new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height);

        static Vector2 Centre(RectTransform rt) { var c = new Vector3[4]; rt.GetWorldCorners(c); return (c[0] + c[2]) * .5f; }

        // Active and interactable, and a tap at its centre reaches it through the raycast.
        static bool Tappable(Selectable s, List<(Graphic, Rect)> targets)
        {
            if (!s.IsActive() || !s.IsInteractable() || !(s.transform is RectTransform rt)) return false;
            var centre = Centre(rt);
            if (!ScreenRect.Contains(centre)) return false;
            var hit = Pointer.Raycast(centre, targets);
            return hit && Pointer.Handler<IPointerClickHandler>(hit.gameObject) == s.gameObject;
        }

        // Drawn and not see-through, on the screen and inside its RectMask2D/Mask clips. A text made transparent through its
        // canvas renderer counts when a component beside it (NastaliqOverlay) reports that it draws it (Visible).
        static bool Visible(Text t, out Rect box)
        {
            box = default;
            if (!t.isActiveAndEnabled || string.IsNullOrEmpty(t.text) || !t.canvas) return false;
            if (t.canvasRenderer.GetAlpha() <= 0 && !t.GetComponents<MonoBehaviour>().Any(DrawsIt)) return false;
            box = Pointer.Box(t.rectTransform);
            if (!box.Overlaps(ScreenRect)) return false;
            float alpha = t.color.a;
            bool groups = true;
            for (var p = t.transform; p != null; p = p.parent)
            {
                bool lastGroups = false;
                foreach (var c in p.GetComponents<Component>())
                {
                    if (c is CanvasGroup g && groups && g.enabled) { alpha *= g.alpha; lastGroups |= g.ignoreParentGroups; }
                    else if ((c is RectMask2D || c is Mask) && ((Behaviour)c).isActiveAndEnabled && !box.Overlaps(Pointer.Box((RectTransform)p))) return false;
                }
                groups &= !lastGroups;
            }
            return alpha > 0;
        }

        static bool DrawsIt(MonoBehaviour m) =>
            m.isActiveAndEnabled && m.GetType().GetProperty("Visible")?.GetValue(m) is bool shown && shown;

        static Button NearestButton(Transform t)
        {
            for (; t != null; t = t.parent) { var b = t.GetComponent<Button>(); if (b) return b; }
            return null;
        }

        static string Flat(string s) => s.Replace("\r", "").Replace('\n', ' ');

        static List<Entry> Screenful()
        {
            var targets = Pointer.Targets();
            var buttons = new HashSet<Button>(Selectable.Live.OfType<Button>().Where(b => Tappable(b, targets)), ReferenceEqualityComparer.Instance);
            var entries = new List<Entry>();
            var captions = buttons.ToDictionary(b => b, b => new List<string>(), ReferenceEqualityComparer.Instance);
            foreach (var t in Graphic.DrawOrder().OfType<Text>())
            {
                if (!Visible(t, out var box)) continue;
                var owner = NearestButton(t.transform);
                if (owner && captions.TryGetValue(owner, out var caption)) caption.Add(Flat(Read(t)));
                else entries.Add(new Entry { Box = box, Line = Flat(Read(t)) });
            }
            foreach (var b in buttons)
            {
                // A button without text reads as its object's name, or as its icon's for a plain "Panel".
                var caption = captions[b].Count > 0 ? string.Join(" ", captions[b]) : b.name == "Panel" && b.transform.childCount > 0 ? b.transform.GetChild(0).name : b.name;
                entries.Add(new Entry { Box = Pointer.Box(b.transform as RectTransform), Line = caption, Button = b });
            }
            return ReadingOrder(entries);
        }

        // Top to bottom, then right to left: entries whose vertical centres lie within each other's spans share a row.
        static List<Entry> ReadingOrder(List<Entry> entries)
        {
            var rest = entries.OrderByDescending(e => e.Box.yMax).ThenByDescending(e => e.Box.xMax).ToList();
            var result = new List<Entry>();
            while (rest.Count > 0)
            {
                var a = rest[0];
                var row = rest.Where(e => e == a || e.Box.center.y >= a.Box.yMin && e.Box.center.y <= a.Box.yMax && a.Box.center.y >= e.Box.yMin && a.Box.center.y <= e.Box.yMax).ToList();
                rest.RemoveAll(row.Contains);
                result.AddRange(row.OrderByDescending(e => e.Box.center.x));
            }
            return result;
        }
    }
}
