/*
 * Draws each uGUI Text's logical string through one shared UI Toolkit panel, using the advanced
 * text generator and a Nastaliq face with a numeric fallback. While an overlay is alive its Text
 * stays in the canvas with alpha 0. EnsurePanel builds the static panel, document and fonts on
 * first use, and the last OnDestroy tears them down so the next use rebuilds them. Each LateUpdate
 * recomputes visibility, the screen rect and mask clipping, picks a font size in Fit and copies
 * style from the Text. The first visible entry then restacks all clips by canvas depth.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.TextCore.Text;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace Jaltador
{
[RequireComponent(typeof(Text))]
public sealed class NastaliqOverlay : MonoBehaviour
{
private static UIDocument document;
private static PanelSettings panel;
private static FontAsset face, numericFace;
private static Transform modalScope;
private static readonly List<NastaliqOverlay> entries = new List<NastaliqOverlay>();
[SerializeField] private string logical = "";
private Text source;
private VisualElement clip;
private Label label;
private string measuredText;
private Vector2 measuredRect;
private float measuredScale = -1, fittedSize, padX, padY;
private int measuredMin, measuredMax;
private HorizontalWrapMode measuredWrap;
private bool fitted;
private readonly Vector3[] corners = new Vector3[4];
public bool Visible { get; private set; }
public string LogicalText => logical;
public bool Fits { get; private set; }
public float FittedFontSize => fittedSize;

/// <summary>
/// AddComponent runs Awake immediately, while logical is still empty. That is why the label text is
/// set again after logical is assigned.
/// </summary>
public static void Set(Text text, string value)
{
if (!text) return;
var overlay = text.GetComponent<NastaliqOverlay>();
if (!overlay) overlay = text.gameObject.AddComponent<NastaliqOverlay>();
overlay.logical = value ?? "";
if (overlay.label != null) overlay.label.text = overlay.logical;
}

public static void Remove(Text text)
{
if (!text) return;
var overlay = text.GetComponent<NastaliqOverlay>();
if (!overlay) return;
// Disabling first runs OnDisable at once, since Destroy only happens later in the frame.
overlay.enabled = false;
Destroy(overlay);
text.canvasRenderer.SetAlpha(1);
text.SetVerticesDirty();
}

public static void SetModalScope(Transform root)
{
modalScope = root;
// The panel sorts one above the scope's canvas. It uses 1 when there is no scope or no parent
// canvas.
if (panel) panel.sortingOrder = root ? root.GetComponentInParent<Canvas>()?.sortingOrder + 1 ?? 1 : 1;
}

private static void EnsurePanel()
{
if (document) return;
var source = Resources.Load<Font>("Fonts/JaltadorNastaliqUI");
face = FontAsset.CreateFontAsset(source, 90, 9, GlyphRenderMode.SDFAA, 2048, 2048, AtlasPopulationMode.Dynamic, true);
numericFace = FontAsset.CreateFontAsset(Resources.Load<Font>("Fonts/Vazirmatn"), 90, 9, GlyphRenderMode.SDFAA, 2048, 2048, AtlasPopulationMode.Dynamic, true);
// Glyphs missing from the Nastaliq face are looked up in the numeric face.
face.fallbackFontAssetTable = new List<FontAsset> { numericFace };
panel = Object.Instantiate(Resources.Load<PanelSettings>("NastaliqPanel"));
panel.name = "Nastaliq shaping panel";
panel.scaleMode = PanelScaleMode.ConstantPixelSize;
// Reapplies any scope set before the panel existed, so its sort order reaches the new panel.
SetModalScope(modalScope);
panel.textSettings = ScriptableObject.CreateInstance<PanelTextSettings>();
panel.textSettings.defaultFontAsset = face;
var host = new GameObject("Nastaliq text overlay");
DontDestroyOnLoad(host);
document = host.AddComponent<UIDocument>();
document.panelSettings = panel;
document.rootVisualElement.pickingMode = PickingMode.Ignore;
}

/// <summary>The Nastaliq face with its numeric fallback, made once for every Nastaliq panel.</summary>
internal static FontAsset Face { get { EnsurePanel(); return face; } }

/// <summary>
/// Debug string reporting whether advanced text is active for the label, its resolved generator,
/// the face's glyph count and its source font.
/// </summary>
public string Diagnostic()
{
var assembly = typeof(VisualElement).Assembly;
var advanced = assembly.GetType("UnityEngine.UIElements.TextUtilities").GetMethod("IsAdvancedTextEnabledForElement", BindingFlags.Public | BindingFlags.Static);
return $"ATG={advanced.Invoke(null, new object[] { label })} style={label.resolvedStyle.unityTextGenerator} glyphs={face.glyphTable.Count} source={(object)face.sourceFontFile}";
}

private void Awake()
{
source = GetComponent<Text>();
EnsurePanel();
// The clip is positioned at the visible screen rect and hides overflow. Its label may extend past
// it when masks cut the Text.
clip = new VisualElement { pickingMode = PickingMode.Ignore };
clip.style.position = Position.Absolute;
clip.style.overflow = Overflow.Hidden;
label = new Label { pickingMode = PickingMode.Ignore };
label.enableRichText = false;
label.languageDirection = LanguageDirection.RTL;
label.text = logical;
label.style.position = Position.Absolute;
// Margins and padding are zeroed so the label's box is exactly the one LateUpdate computes from
// padX and padY.
label.style.marginLeft = label.style.marginRight = label.style.marginTop = label.style.marginBottom = 0;
label.style.paddingLeft = label.style.paddingRight = label.style.paddingTop = label.style.paddingBottom = 0;
label.style.unityTextGenerator = TextGeneratorType.Advanced;
label.style.unityFontDefinition = FontDefinition.FromSDFFont(face);
clip.Add(label);
document.rootVisualElement.Add(clip);
entries.Add(this);
}

private void LateUpdate()
{
// Keeps the uGUI text invisible every frame while its geometry is still used for placement.
source.canvasRenderer.SetAlpha(0);
Visible = source.enabled && source.gameObject.activeInHierarchy && (!modalScope || transform.IsChildOf(modalScope));
var alpha = source.color.a;
var scopeBreak = false;
// Multiplies CanvasGroup alphas up the hierarchy, stopping after a group that ignores its parents.
// For example, text alpha 1 under groups 0.5 and 0.5 gives 0.25.
for (var parent = transform; parent && !scopeBreak; parent = parent.parent)
{
foreach (var group in parent.GetComponents<CanvasGroup>())
{
alpha *= group.alpha;
if (group.ignoreParentGroups) scopeBreak = true;
}
}
Visible &= alpha > .001f;
var canvas = source.canvas;
Visible &= canvas && canvas.enabled;
clip.style.display = Visible ? DisplayStyle.Flex : DisplayStyle.None;
if (!Visible) return;
var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
source.rectTransform.GetWorldCorners(corners);
var min = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
var max = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
// Screen points have their origin at the bottom, but the panel's top is 0, so y is flipped with
// Screen.height.
var screen = new Rect(min.x, Screen.height - max.y, max.x - min.x, max.y - min.y);
var visibleScreen = screen;
// Intersects the rect with each enabled RectMask2D above it. A width or height that goes negative
// is held at 0.
foreach (var mask in GetComponentsInParent<RectMask2D>())
{
if (!mask.enabled) continue;
mask.rectTransform.GetWorldCorners(corners);
min = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
max = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
var left = Mathf.Max(visibleScreen.xMin, min.x);
var top = Mathf.Max(visibleScreen.yMin, Screen.height - max.y);
var right = Mathf.Min(visibleScreen.xMax, max.x);
var bottom = Mathf.Min(visibleScreen.yMax, Screen.height - min.y);
visibleScreen = new Rect(left, top, Mathf.Max(0, right - left), Mathf.Max(0, bottom - top));
}
clip.style.left = visibleScreen.x;
clip.style.top = visibleScreen.y;
clip.style.width = visibleScreen.width;
clip.style.height = visibleScreen.height;
label.style.unityFontStyleAndWeight = source.fontStyle;
label.style.unityTextAlign = source.alignment;
label.style.whiteSpace = source.horizontalOverflow == HorizontalWrapMode.Wrap ? WhiteSpace.Normal : WhiteSpace.NoWrap;
// Screen pixels per rect unit. A 50-unit-tall rect drawn 100 pixels tall gives 2, so font size 30
// becomes 60.
var scale = screen.height / Mathf.Max(1, source.rectTransform.rect.height);
Fit(screen.size, scale);
// The label keeps the full unclipped rect, offset inside the clip by the amount the masks removed.
label.style.left = screen.x - visibleScreen.x + padX;
label.style.top = screen.y - visibleScreen.y + padY;
label.style.width = Mathf.Max(0, screen.width - padX * 2);
label.style.height = Mathf.Max(0, screen.height - padY * 2);
label.style.fontSize = fittedSize;
label.style.color = new StyleColor(new Color(source.color.r, source.color.g, source.color.b, alpha));
// Only the first visible entry re-sorts, once per frame, ordering clips by canvas render depth so
// the stacking matches uGUI.
if (entries.Find(entry => entry.Visible) == this)
{
entries.Sort((x, y) => x.source.canvasRenderer.absoluteDepth.CompareTo(y.source.canvasRenderer.absoluteDepth));
foreach (var entry in entries) entry.clip.BringToFront();
}
}

private void Fit(Vector2 size, float scale)
{
// Uses the Text's best-fit range when it has one, otherwise a single size. The minimum is clamped
// into 1..maximum and the maximum raised to at least the minimum, so a size of 0 becomes 1..1.
var maximum = source.resizeTextForBestFit ? source.resizeTextMaxSize : source.fontSize;
var minimum = Mathf.Clamp(source.resizeTextMinSize, 1, Mathf.Max(1, maximum));
maximum = Mathf.Max(minimum, maximum);
if (fitted && measuredText == logical && measuredRect == size && Mathf.Abs(measuredScale - scale) < .0001f
    && measuredMin == minimum && measuredMax == maximum && measuredWrap == source.horizontalOverflow) return;
// Measuring needs an attached panel. Returning before fitted is set makes the next frame retry.
if (label.panel == null) return;
measuredText = logical;
measuredRect = size;
measuredScale = scale;
measuredMin = minimum;
measuredMax = maximum;
measuredWrap = source.horizontalOverflow;
fitted = true;
Fits = false;
var faceFactor = Mathf.Max(1, (face.faceInfo.ascentLine - face.faceInfo.descentLine) / Mathf.Max(1, face.faceInfo.pointSize));
// Steps down one source size at a time from the largest. For example, with scale 1.5 and range
// 40..26, it tries 60, 58.5 and so on down to 39. If none fits, fittedSize stays at the smallest
// and Fits stays false.
for (var sourceSize = maximum; sourceSize >= minimum; sourceSize--)
{
fittedSize = sourceSize * scale;
// Padding grows with font size, at 8% across and 12% down, but never exceeds 8% or 15% of the
// rect.
padX = Mathf.Min(size.x * .08f, Mathf.Max(1, fittedSize * .08f));
padY = Mathf.Min(size.y * .15f, Mathf.Max(1, fittedSize * .12f));
var width = Mathf.Max(1, size.x - padX * 2);
var height = Mathf.Max(1, size.y - padY * 2);
label.style.fontSize = fittedSize;
var measured = label.MeasureTextSize(logical, width, source.horizontalOverflow == HorizontalWrapMode.Wrap ? VisualElement.MeasureMode.AtMost : VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined);
// Non-empty text counts at least one line of the face's ascent-to-descent height per point size,
// even when measurement reports less.
var lineHeight = Mathf.Max(measured.y, string.IsNullOrEmpty(logical) ? 0 : fittedSize * faceFactor);
if (measured.x <= width + .5f && lineHeight <= height + .5f) { Fits = true; return; }
}
}

private void OnDisable()
{
// Hides the clip and shows the uGUI text again while the component is disabled.
if (clip != null) clip.style.display = DisplayStyle.None;
Visible = false;
if (source) source.canvasRenderer.SetAlpha(1);
}

private void OnDestroy()
{
entries.Remove(this);
clip?.RemoveFromHierarchy();
// The last entry to go frees the shared panel, settings and fonts and nulls them, so EnsurePanel
// builds them afresh later.
if (entries.Count == 0 && document)
{
Destroy(document.gameObject);
Destroy(panel.textSettings);
Destroy(panel);
Destroy(face);
Destroy(numericFace);
face = null;
numericFace = null;
document = null;
modalScope = null;
}
}
}
}
