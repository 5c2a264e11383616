// A plain stand-in for the Unity engine: UI Toolkit and TextCore as the Nastaliq overlay uses them — documents and panels, elements, labels with a plain text measure, styles held as values, font assets.
using System;
using System.Collections.Generic;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.TextCore.Text;

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float pointSize { get; set; }
        public float ascentLine { get; set; }
        public float descentLine { get; set; }
        public float lineHeight { get; set; }
    }

    public class Glyph
    {
        public uint index { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA = 4165 }
}

namespace UnityEngine.TextCore.Text
{
    public enum AtlasPopulationMode { Static = 0, Dynamic = 1, DynamicOS = 2 }

    public class TextSettings : ScriptableObject
    {
        public FontAsset defaultFontAsset { get; set; }
    }

    // A dynamic font asset draws no glyphs here, so its glyph table stays empty.
    public class FontAsset : ScriptableObject
    {
        public FaceInfo faceInfo { get; set; }
        public List<Glyph> glyphTable { get; } = new List<Glyph>();
        public Font sourceFontFile { get; private set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public List<FontAsset> fallbackFontAssetTable { get; set; } = new List<FontAsset>();

        // Null for a null font, as in Unity. The face's lines are plain proportions of the sampling size (a line is 1.2 of it).
        public static FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
        {
            if (font == null) return null;
            var asset = CreateInstance<FontAsset>();
            asset.name = font.name; asset.sourceFontFile = font; asset.atlasPopulationMode = atlasPopulationMode;
            asset.faceInfo = new FaceInfo { pointSize = samplingPointSize, ascentLine = samplingPointSize * .9f, descentLine = samplingPointSize * -.3f, lineHeight = samplingPointSize * 1.2f };
            return asset;
        }
    }
}

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize = 0, ConstantPhysicalSize = 1, ScaleWithScreenSize = 2 }
    public enum PickingMode { Position = 0, Ignore = 1 }
    public enum Position { Relative = 0, Absolute = 1 }
    public enum Overflow { Visible = 0, Hidden = 1 }
    public enum DisplayStyle { Flex = 0, None = 1 }
    public enum WhiteSpace { Normal = 0, NoWrap = 1 }
    public enum LanguageDirection { Inherit = 0, LTR = 1, RTL = 2 }
    public enum TextGeneratorType { Standard = 0, Advanced = 1 }

    public class PanelTextSettings : TextSettings { }

    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; }
        public float sortingOrder { get; set; }
        public PanelTextSettings textSettings { get; set; }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
    }

    sealed class DocumentPanel : IPanel
    {
        public VisualElement visualTree { get; set; }
    }

    public sealed class UIDocument : MonoBehaviour
    {
        VisualElement root;
        DocumentPanel panel;
        public PanelSettings panelSettings { get; set; }
        public VisualElement rootVisualElement => root ??= new VisualElement { document = this };
        // The panel of the elements under the root, while this document is enabled, active and has panel settings.
        internal IPanel Panel => isActiveAndEnabled && panelSettings ? panel ??= new DocumentPanel { visualTree = rootVisualElement } : null;
    }

    public class VisualElement
    {
        public enum MeasureMode { Undefined = 0, Exactly = 1, AtMost = 2 }

        readonly List<VisualElement> children = new List<VisualElement>();
        internal UIDocument document;

        public VisualElement parent { get; private set; }
        public PickingMode pickingMode { get; set; }
        public LanguageDirection languageDirection { get; set; }
        public IStyle style { get; } = new InlineStyle();
        public IResolvedStyle resolvedStyle => new ResolvedStyle(style);
        public IPanel panel
        {
            get
            {
                var top = this;
                while (top.parent != null) top = top.parent;
                return top.document ? top.document.Panel : null;
            }
        }

        public void Add(VisualElement child)
        {
            // A null child is silently ignored in this stub, whereas Unity throws on an attempt to
            // add a null child.
            if (child == null) return;
            child.RemoveFromHierarchy();
            child.parent = this; children.Add(child);
        }

        public void RemoveFromHierarchy()
        {
            parent?.children.Remove(this);
            parent = null;
        }

        public void BringToFront()
        {
            if (parent == null) return;
            parent.children.Remove(this); parent.children.Add(this);
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
        public bool enableRichText { get; set; } = true;

        // A plain measure: each character is 0.5 x fontSize wide (12 when unset), each line 1.2 x fontSize high.
        // With widthMode AtMost the text wraps at spaces to fit width, and a word longer than a line breaks.
        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
        {
            if (string.IsNullOrEmpty(textToMeasure)) return Vector2.zero;
            float size = style.fontSize.value.value > 0 ? style.fontSize.value.value : 12, advance = size * .5f;
            int perLine = widthMode == MeasureMode.AtMost ? Math.Max(1, (int)(width / advance)) : int.MaxValue, widest = 0, lines = 0;
            foreach (var paragraph in textToMeasure.Split('\n'))
            {
                int line = -1;
                foreach (var word in paragraph.Split(' '))
                {
                    if (line >= 0 && line + 1 + word.Length > perLine) { widest = Math.Max(widest, line); lines++; line = -1; }
                    line += 1 + word.Length;
                    while (line > perLine) { widest = perLine; lines++; line -= perLine; }
                }
                widest = Math.Max(widest, line); lines++;
            }
            float x = widest * advance, y = lines * size * 1.2f;
            if (widthMode == MeasureMode.Exactly) x = width;
            if (heightMode == MeasureMode.Exactly) y = height;
            else if (heightMode == MeasureMode.AtMost) y = Math.Min(y, height);
            return new Vector2(x, y);
        }
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public static class TextUtilities
    {
        public static bool IsAdvancedTextEnabledForElement(VisualElement ve) => ve != null && ve.resolvedStyle.unityTextGenerator == TextGeneratorType.Advanced;
    }

    public struct Length
    {
        public Length(float value) { this.value = value; }
        public float value { get; set; }
    }

    public struct StyleLength
    {
        /// <summary>
        /// A length here is a bare number with no unit or keyword, unlike Unity, where Length also
        /// carries a unit (pixels or percent) and StyleLength a keyword such as Auto or Null.
        /// </summary>
        public StyleLength(float v) { value = new Length(v); }
        public Length value { get; set; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
    }

    public struct StyleColor
    {
        public StyleColor(Color v) { value = v; }
        public Color value { get; set; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public StyleEnum(T v) { value = v; }
        public T value { get; set; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
    }

    public struct FontDefinition
    {
        public FontAsset fontAsset { get; set; }
        public Font font { get; set; }
        public static FontDefinition FromSDFFont(FontAsset f) => new FontDefinition { fontAsset = f };
    }

    public struct StyleFontDefinition
    {
        public StyleFontDefinition(FontDefinition v) { value = v; }
        public FontDefinition value { get; set; }
        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
    }

    public interface IStyle
    {
        StyleEnum<Position> position { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength fontSize { get; set; }
        StyleColor color { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleEnum<TextGeneratorType> unityTextGenerator { get; set; }
    }

    sealed class InlineStyle : IStyle
    {
        public StyleEnum<Position> position { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleColor color { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleFontDefinition unityFontDefinition { get; set; }
        public StyleEnum<TextGeneratorType> unityTextGenerator { get; set; }
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        float left { get; }
        float top { get; }
        float width { get; }
        float height { get; }
        float fontSize { get; }
        Color color { get; }
        TextGeneratorType unityTextGenerator { get; }
    }

    // The inline style's values as they were set (no layout pass runs).
    sealed class ResolvedStyle : IResolvedStyle
    {
        readonly IStyle s;
        public ResolvedStyle(IStyle style) { s = style; }
        public DisplayStyle display => s.display.value;
        public float left => s.left.value.value;
        public float top => s.top.value.value;
        public float width => s.width.value.value;
        public float height => s.height.value.value;
        public float fontSize => s.fontSize.value.value;
        public Color color => s.color.value;
        public TextGeneratorType unityTextGenerator => s.unityTextGenerator.value;
    }
}
