// A plain stand-in for the Unity engine: uGUI (graphics, text, buttons, input fields, sliders, scroll views, masks, canvases), its events, textures, sprites and fonts.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        /// <summary>
        /// There is no RemoveListener or RemoveAllListeners here, unlike Unity, so a listener once
        /// added stays for the life of the event.
        /// </summary>
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (var call in calls.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var call in calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }
    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        static readonly List<Canvas> all = new List<Canvas>();
        static Canvas() { Engine.FrameEnd += SizeRoots; Engine.OnReset += all.Clear; }
        public Canvas() { all.Add(this); }

        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1;
        public bool isRootCanvas => ParentCanvas == null;
        public Canvas rootCanvas { get { var c = this; while (c.ParentCanvas is Canvas p) c = p; return c; } }

        Canvas ParentCanvas => transform != null && transform.parent != null ? Nearest(transform.parent) : null;
        // The nearest enabled Canvas from t up the chain (Graphic.canvas).
        internal static Canvas Nearest(Transform t)
        {
            for (; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c && c.isActiveAndEnabled) return c; }
            return null;
        }
        // The sorting order this canvas draws with: its own when it is a root or overrides sorting, else its parent canvas's.
        internal int Order => isRootCanvas || overrideSorting ? sortingOrder : ParentCanvas.Order;

        // A root overlay canvas covers the screen: its rect is the screen size (over scaleFactor) with its bottom-left at world (0,0).
        internal static void SizeRoots()
        {
            all.RemoveAll(c => !c);
            foreach (var c in all.ToArray())
            {
                if (c.gameObject == null || !c.isActiveAndEnabled || c.renderMode != RenderMode.ScreenSpaceOverlay || !c.isRootCanvas || !(c.transform is RectTransform rt)) continue;
                float s = c.scaleFactor > 0 ? c.scaleFactor : 1;
                rt.anchorMin = rt.anchorMax = Vector2.zero; rt.pivot = new Vector2(.5f, .5f);
                rt.sizeDelta = new Vector2(Screen.width / s, Screen.height / s);
                rt.localScale = new Vector3(s, s, s); rt.localRotation = Quaternion.identity;
                rt.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
        public bool blocksRaycasts { get; set; } = true;
        /// <summary>
        /// Alpha, interactable and blocksRaycasts are only read by the raycast and IsInteractable
        /// here; alpha does not fade the renderers below as it does in Unity.
        /// </summary>
        public bool interactable { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        float alpha = 1;
        public void SetAlpha(float value) => alpha = value;
        public float GetAlpha() => alpha;
        // The Graphic's place in the draw order (the order the raycast uses), -1 when it is not drawn.
        public int absoluteDepth => Graphic.DepthOf(GetComponent<Graphic>());
    }

    public static class RectTransformUtility
    {
        // Screen points and world points coincide on the screen-space overlay canvases used here, so the camera is not needed.
        static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            var ray = new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
            if (!new Plane(rect.rotation * Vector3.back, rect.position).Raycast(ray, out float distance)) return false;
            worldPoint = ray.GetPoint(distance);
            return true;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, out var world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);
        /// <summary>
        /// Ignores the camera and drops z, whereas Unity projects through a non-null camera.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }

    public class TextGenerator
    {
        // A plain measure: a character is half the font size wide, a line is 1.2 × font size × line spacing high.
        static float Scale(TextGenerationSettings s) => s.scaleFactor > 0 ? s.scaleFactor : 1;
        static int Size(TextGenerationSettings s) => s.fontSize > 0 ? s.fontSize : 14;
        /// <summary>
        /// Rich text tags count as characters here, whereas Unity leaves them out of the measure
        /// when rich text is on; the font and style are ignored.
        /// </summary>
        public float GetPreferredWidth(string str, TextGenerationSettings settings) =>
            string.IsNullOrEmpty(str) ? 0 : str.Split('\n').Max(l => l.Length) * .5f * Size(settings) * Scale(settings);
        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            if (string.IsNullOrEmpty(str)) return 0;
            bool wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap && settings.generationExtents.x > 0;
            int perLine = Math.Max(1, (int)(settings.generationExtents.x / (.5f * Size(settings))));
            int lines = 0;
            foreach (var paragraph in str.Split('\n'))
            {
                lines++;
                if (!wrap) continue;
                int length = 0;
                foreach (var word in paragraph.Split(' '))
                {
                    int w = word.Length;
                    if (length == 0 ? w <= perLine : length + 1 + w <= perLine) { length = length == 0 ? w : length + 1 + w; continue; }
                    if (length > 0) lines++;
                    for (; w > perLine; w -= perLine) lines++;
                    length = w;
                }
            }
            return lines * Size(settings) * (settings.lineSpacing > 0 ? settings.lineSpacing : 1) * 1.2f * Scale(settings);
        }
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
        public Material material { get; set; }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored here, unlike Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
        // Pixels are made on first use, so a loaded image keeps only its size until something draws into it.
        Color[] Pixels => pixels ??= new Color[width * height];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) Pixels[y * width + x] = color; }
        /// <summary>
        /// Always clamps the coordinates, whereas Unity clamps or repeats according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => Pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != width * height) throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            pixels = (Color[])colors.Clone();
        }
        /// <summary>
        /// Does nothing, whereas Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        internal void Resize(int w, int h) { width = w; height = h; pixels = null; }
    }

    public static class ImageConversion
    {
        // Reads a PNG's or JPEG's real width and height from its header; the pixels stay blank.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null) return false;
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                tex.Resize(BigEndian(data, 16, 4), BigEndian(data, 20, 4));
                return true;
            }
            if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return false;
            for (int i = 2; i + 9 < data.Length;)
            {
                if (data[i] != 0xFF) return false;
                int marker = data[i + 1];
                if (marker == 0xFF) { i++; continue; }
                if (marker == 0x01 || marker >= 0xD0 && marker <= 0xD9) { i += 2; continue; }
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    tex.Resize(BigEndian(data, i + 7, 2), BigEndian(data, i + 5, 2));
                    return true;
                }
                i += 2 + BigEndian(data, i + 2, 2);
            }
            return false;
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        static int BigEndian(byte[] d, int at, int count) { int v = 0; for (int i = 0; i < count; i++) v = v << 8 | d[at + i]; return v; }
    }

    public class RenderTexture : Texture
    {
        bool created;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public int depth { get; set; }
        public int antiAliasing { get; set; } = 1;
        /// <summary>
        /// Only sets a flag, whereas Unity allocates the texture on the GPU.
        /// </summary>
        public bool Create() => created = true;
        public void Release() => created = false;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }
        /// <summary>
        /// Pivot, pixelsPerUnit, extrude and meshType are dropped here, while Unity's sprite keeps
        /// and uses them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new Sprite { texture = texture, rect = rect, border = border };
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper : IDisposable
    {
        int vertices;
        public int currentVertCount => vertices;
        public void Clear() => vertices = 0;
        /// <summary>
        /// Only counts the vertex; the position, colour and UV are discarded, whereas Unity's
        /// VertexHelper stores them.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => vertices++;
        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            if (Math.Max(idx0, Math.Max(idx1, idx2)) >= vertices || Math.Min(idx0, Math.Min(idx1, idx2)) < 0) throw new ArgumentOutOfRangeException(nameof(idx0), "triangle index outside the vertices added");
        }
        public void Dispose() { }
    }

    [DisallowMultipleComponent, RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        static readonly HashSet<Graphic> all = new HashSet<Graphic>(ReferenceEqualityComparer.Instance);
        static Dictionary<Graphic, int> depths;
        static int depthsFrame = -1, changes;
        static Graphic() { Engine.FrameEnd += RebuildDirty; Engine.OnReset += () => { all.Clear(); depths = null; }; }
        protected Graphic() { all.Add(this); changes++; }

        Color m_Color = Color.white;
        bool m_RaycastTarget = true, dirty = true;
        public virtual Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => Canvas.Nearest(transform);
        public CanvasRenderer canvasRenderer { get { var r = GetComponent<CanvasRenderer>(); return r ? r : gameObject.AddComponent<CanvasRenderer>(); } }
        /// <summary>
        /// Marks only the vertices dirty, whereas Unity's SetAllDirty also marks the layout and
        /// material dirty.
        /// </summary>
        public virtual void SetAllDirty() => SetVerticesDirty();
        public virtual void SetVerticesDirty() => dirty = true;

        protected override void OnEnable() { all.Add(this); changes++; SetAllDirty(); }
        protected override void OnDisable() { changes++; }
        protected override void OnDestroy() { all.Remove(this); changes++; }
        protected override void OnRectTransformDimensionsChange() => SetVerticesDirty();

        // The default mesh: one quad over the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = rectTransform.rect;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, Vector2.zero); vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector2(0, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, Vector2.one); vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector2(1, 0));
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }

        // Graphic.Raycast: inside the rect, and valid for every CanvasGroup (blocksRaycasts), RectMask2D and Mask up the chain,
        // up to and including the first canvas that overrides sorting.
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled || !RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera)) return false;
            bool ignoreParentGroups = false;
            for (var t = transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (var c in t.GetComponents<Component>())
                {
                    if (c is Canvas canvas && canvas.overrideSorting) stop = true;
                    else if (c is CanvasGroup group && group.enabled && !ignoreParentGroups)
                    {
                        if (group.ignoreParentGroups) ignoreParentGroups = true;
                        if (!group.blocksRaycasts) return false;
                    }
                    else if ((c is RectMask2D || c is Mask) && ((UIBehaviour)c).isActiveAndEnabled && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, sp, eventCamera)) return false;
                }
                if (stop) break;
            }
            return true;
        }

        internal static IEnumerable<Graphic> Live => all.Where(g => g && g.gameObject != null).ToList();

        // The drawn Graphics (active, enabled, under an enabled canvas), back to front: canvas sorting order, then hierarchy order.
        internal static List<Graphic> DrawOrder()
        {
            var drawn = Live.Where(g => g.isActiveAndEnabled).Select(g => (g, c: g.canvas)).Where(x => x.c != null).ToList();
            var index = new Dictionary<Transform, int>(ReferenceEqualityComparer.Instance);
            void Walk(Transform t) { index[t] = index.Count; for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i)); }
            foreach (var root in drawn.Select(x => x.g.transform.root).Distinct().OrderBy(r => r.GetInstanceID())) Walk(root);
            return drawn.OrderBy(x => x.c.Order).ThenBy(x => index[x.g.transform]).Select(x => x.g).ToList();
        }

        internal static int DepthOf(Graphic g)
        {
            if (depths == null || depthsFrame != Engine.FrameCount || changes != 0)
            {
                var order = DrawOrder();
                depths = new Dictionary<Graphic, int>(ReferenceEqualityComparer.Instance);
                for (int i = 0; i < order.Count; i++) depths[order[i]] = i;
                depthsFrame = Engine.FrameCount; changes = 0;
            }
            return g != null && depths.TryGetValue(g, out var d) ? d : -1;
        }

        // End of frame: each dirty, active Graphic runs OnPopulateMesh into a VertexHelper.
        static void RebuildDirty()
        {
            all.RemoveWhere(g => !g);
            foreach (var g in all.ToArray())
            {
                if (!g.dirty || g.gameObject == null || !g.isActiveAndEnabled) continue;
                g.dirty = false;
                try { using var vh = new VertexHelper(); g.OnPopulateMesh(vh); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    /// <summary>
    /// Has no members here, so masking does not cull or clip any drawing, unlike Unity.
    /// </summary>
    public abstract class MaskableGraphic : Graphic { }

    /// <summary>
    /// The mesh stays the default quad here whatever the type or sprite, whereas Unity builds
    /// sliced, tiled and filled meshes from the sprite's UVs and borders.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        Sprite m_Sprite;
        public Sprite sprite { get => m_Sprite; set { m_Sprite = value; SetAllDirty(); } }
        public Type type { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        Texture m_Texture;
        public Texture texture { get => m_Texture; set { m_Texture = value; SetVerticesDirty(); } }
        /// <summary>
        /// Setting uvRect does not mark the vertices dirty here, whereas Unity's setter does.
        /// </summary>
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
    }

    public class Text : MaskableGraphic
    {
        string m_Text = "";
        TextGenerator layoutGenerator;
        public virtual string text { get => m_Text; set { value ??= ""; if (m_Text == value) return; m_Text = value; SetVerticesDirty(); } }
        /// <summary>
        /// The font, size, style and alignment setters do not mark the graphic dirty here, as
        /// Unity's do, and the mesh is the default quad rather than glyphs.
        /// </summary>
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public float lineSpacing { get; set; } = 1;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float pixelsPerUnit { get { var c = canvas; return c && c.scaleFactor > 0 ? c.scaleFactor : 1; } }
        public TextGenerator cachedTextGeneratorForLayout => layoutGenerator ??= new TextGenerator();
        public virtual float preferredWidth => cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;
        public virtual float preferredHeight => cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(rectTransform.rect.width, 0))) / pixelsPerUnit;
        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            font = font, color = color, fontSize = fontSize, lineSpacing = lineSpacing, richText = supportRichText, scaleFactor = pixelsPerUnit,
            fontStyle = fontStyle, textAnchor = alignment, resizeTextForBestFit = resizeTextForBestFit, resizeTextMinSize = resizeTextMinSize,
            resizeTextMaxSize = resizeTextMaxSize, verticalOverflow = verticalOverflow, horizontalOverflow = horizontalOverflow,
            generationExtents = extents, pivot = rectTransform.pivot
        };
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
            normalColor = Color.white, highlightedColor = new Color(.961f, .961f, .961f), pressedColor = new Color(.784f, .784f, .784f),
            selectedColor = new Color(.961f, .961f, .961f), disabledColor = new Color(.784f, .784f, .784f, .502f), colorMultiplier = 1, fadeDuration = .1f
        };
    }

    public class Selectable : UIBehaviour
    {
        static readonly HashSet<Selectable> all = new HashSet<Selectable>(ReferenceEqualityComparer.Instance);
        static Selectable() { Engine.OnReset += all.Clear; }
        protected Selectable() { all.Add(this); }
        internal static IEnumerable<Selectable> Live => all.Where(s => s && s.gameObject != null).ToList();

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        /// <summary>
        /// The colours are never applied to targetGraphic here, so there are no colour transitions
        /// as in Unity.
        /// </summary>
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        protected override void Awake() { if (!targetGraphic) targetGraphic = GetComponent<Graphic>(); }
        protected override void OnDestroy() { all.Remove(this); }

        // Interactable itself and in every CanvasGroup up the chain (up to one that ignores parent groups).
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!g.interactable) return false;
                    stop |= g.ignoreParentGroups;
                }
                if (stop) break;
            }
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class InputField : Selectable, IPointerClickHandler
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        string m_Text = "";
        public string text { get => m_Text; set => SetText(value); }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public ContentType contentType { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(.196f, .196f, .196f);
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        // A tap focuses the field; typing comes from Device.Type.
        public virtual void OnPointerClick(PointerEventData eventData) { }

        // As Unity: single-line fields drop line breaks, the character limit applies, onValueChanged runs on a change,
        // the text component shows the value (starred for passwords) and the placeholder shows only while it is empty.
        void SetText(string value)
        {
            // No per-character validation by content type is done here, whereas Unity filters
            // characters for numeric, name, email and similar types.
            value = (value ?? "").Replace("\0", "");
            if (lineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\t", "");
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            onValueChanged.Invoke(m_Text);
            if (textComponent) textComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin ? new string('*', m_Text.Length) : m_Text;
            if (placeholder) placeholder.enabled = m_Text.Length == 0;
        }
    }

    public class Slider : Selectable, IPointerDownHandler, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }

        float m_Value, m_MinValue, m_MaxValue = 1;
        bool m_WholeNumbers;
        RectTransform m_FillRect, m_HandleRect;
        Direction m_Direction;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get => m_MinValue; set { if (m_MinValue == value) return; m_MinValue = value; Set(m_Value); UpdateVisuals(); } }
        public float maxValue { get => m_MaxValue; set { if (m_MaxValue == value) return; m_MaxValue = value; Set(m_Value); UpdateVisuals(); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { if (m_WholeNumbers == value) return; m_WholeNumbers = value; Set(m_Value); UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public virtual float value { get => wholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value); }
        public float normalizedValue
        {
            get => Mathf.Approximately(minValue, maxValue) ? 0 : Mathf.InverseLerp(minValue, maxValue, value);
            set => this.value = Mathf.Lerp(minValue, maxValue, value);
        }

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float v = Mathf.Clamp(input, minValue, maxValue);
            if (wholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(v);
        }

        bool Reverse => direction == Direction.RightToLeft || direction == Direction.TopToBottom;
        int Axis => direction == Direction.LeftToRight || direction == Direction.RightToLeft ? 0 : 1;

        // The fill stretches from the start of its area to the value; the handle's anchors sit at the value.
        void UpdateVisuals()
        {
            float n = Reverse ? 1 - normalizedValue : normalizedValue;
            if (m_FillRect)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                if (Reverse) min[Axis] = n; else max[Axis] = n;
                m_FillRect.anchorMin = min; m_FillRect.anchorMax = max;
            }
            if (m_HandleRect)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                min[Axis] = max[Axis] = n;
                m_HandleRect.anchorMin = min; m_HandleRect.anchorMax = max;
            }
        }

        /// <summary>
        /// The pointer button is not checked here, whereas Unity's slider reacts only to the left
        /// button.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) => SetFromPointer(eventData);
        public virtual void OnDrag(PointerEventData eventData) => SetFromPointer(eventData);

        // The pointer's place along the handle's (else the fill's) area sets the value.
        void SetFromPointer(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            var area = (m_HandleRect ? m_HandleRect.parent : m_FillRect ? m_FillRect.parent : transform) as RectTransform;
            if (area == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, null, out var local)) return;
            var r = area.rect;
            if (r.size[Axis] <= 0) return;
            float t = Mathf.Clamp01((local[Axis] - r.position[Axis]) / r.size[Axis]);
            normalizedValue = Reverse ? 1 - t : t;
        }
    }

    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1;
        /// <summary>
        /// Plain stored values here: setting one does not move the content and reading one does not
        /// follow it, whereas Unity computes both from the content's place.
        /// </summary>
        public float horizontalNormalizedPosition { get; set; }
        public float verticalNormalizedPosition { get; set; }

        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        /// <summary>
        /// Any pointer button drags here, whereas Unity's ScrollRect drags only with the left
        /// button.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData)
        {
            var scale = View.lossyScale;
            if (IsActive()) Move(new Vector2(eventData.delta.x / scale.x, eventData.delta.y / scale.y));
        }
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive()) return;
            var delta = data.scrollDelta;
            delta.y *= -1;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0; }
            Move(delta * scrollSensitivity);
        }

        RectTransform View => viewport ? viewport : (RectTransform)transform;

        // Moves the content, kept (unless unrestricted) so that it covers the viewport; content smaller than the viewport stays.
        void Move(Vector2 delta)
        {
            if (!content) return;
            if (!horizontal) delta.x = 0;
            if (!vertical) delta.y = 0;
            // Elastic acts like Clamped here, with no overshoot, spring-back or inertia as in
            // Unity.
            if (movementType != MovementType.Unrestricted)
            {
                var corners = new Vector3[4];
                content.GetWorldCorners(corners);
                Vector2 lo = View.InverseTransformPoint(corners[0]), hi = View.InverseTransformPoint(corners[2]);
                var view = View.rect;
                for (int axis = 0; axis < 2; axis++)
                {
                    float least = view.max[axis] - Mathf.Max(lo[axis], hi[axis]), most = view.min[axis] - Mathf.Min(lo[axis], hi[axis]);
                    delta[axis] = least > most ? 0 : Mathf.Clamp(delta[axis], least, most);
                }
            }
            content.anchoredPosition += delta;
        }
    }

    public class Mask : UIBehaviour
    {
        /// <summary>
        /// Has no effect here, whereas Unity hides the mask's own graphic when it is false.
        /// </summary>
        public bool showMaskGraphic { get; set; } = true;
    }

    public class RectMask2D : UIBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Shadow : UIBehaviour
    {
        /// <summary>
        /// Neither setting changes the mesh here, whereas Unity's Shadow adds an offset, tinted
        /// copy of the vertices.
        /// </summary>
        public Color effectColor { get; set; } = new Color(0, 0, 0, .5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
    }

    /// <summary>
    /// Has no members here, whereas Unity's raycaster finds the graphics under a pointer.
    /// </summary>
    public class GraphicRaycaster : UIBehaviour { }
}
