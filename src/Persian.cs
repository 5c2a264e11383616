/*
 * Persian helpers convert digits between ASCII and the run starting at U+06F0, and turn logical
 * Persian lines into shaped, visually ordered strings for uGUI Text. PersianParagraph fits its
 * Source into a Text. When a NastaliqOverlay is present it passes Source and the best-fit range to
 * the overlay. Otherwise it wraps words itself at falling sizes, measuring shaped widths, until
 * the height fits.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Jaltador
{
public static class Persian
{
private static readonly Dictionary<char, int[]> Forms = new Dictionary<char, int[]>
{
['ا']=new[]{0xFE8D,0xFE8E}, ['آ']=new[]{0xFE81,0xFE82}, ['أ']=new[]{0xFE83,0xFE84}, ['إ']=new[]{0xFE87,0xFE88},
['ب']=new[]{0xFE8F,0xFE90,0xFE91,0xFE92}, ['پ']=new[]{0xFB56,0xFB57,0xFB58,0xFB59}, ['ت']=new[]{0xFE95,0xFE96,0xFE97,0xFE98}, ['ث']=new[]{0xFE99,0xFE9A,0xFE9B,0xFE9C},
['ج']=new[]{0xFE9D,0xFE9E,0xFE9F,0xFEA0}, ['چ']=new[]{0xFB7A,0xFB7B,0xFB7C,0xFB7D}, ['ح']=new[]{0xFEA1,0xFEA2,0xFEA3,0xFEA4}, ['خ']=new[]{0xFEA5,0xFEA6,0xFEA7,0xFEA8},
['د']=new[]{0xFEA9,0xFEAA}, ['ذ']=new[]{0xFEAB,0xFEAC}, ['ر']=new[]{0xFEAD,0xFEAE}, ['ز']=new[]{0xFEAF,0xFEB0}, ['ژ']=new[]{0xFB8A,0xFB8B},
['س']=new[]{0xFEB1,0xFEB2,0xFEB3,0xFEB4}, ['ش']=new[]{0xFEB5,0xFEB6,0xFEB7,0xFEB8}, ['ص']=new[]{0xFEB9,0xFEBA,0xFEBB,0xFEBC}, ['ض']=new[]{0xFEBD,0xFEBE,0xFEBF,0xFEC0},
['ط']=new[]{0xFEC1,0xFEC2,0xFEC3,0xFEC4}, ['ظ']=new[]{0xFEC5,0xFEC6,0xFEC7,0xFEC8}, ['ع']=new[]{0xFEC9,0xFECA,0xFECB,0xFECC}, ['غ']=new[]{0xFECD,0xFECE,0xFECF,0xFED0},
['ف']=new[]{0xFED1,0xFED2,0xFED3,0xFED4}, ['ق']=new[]{0xFED5,0xFED6,0xFED7,0xFED8}, ['ک']=new[]{0xFB8E,0xFB8F,0xFB90,0xFB91}, ['ك']=new[]{0xFED9,0xFEDA,0xFEDB,0xFEDC},
['گ']=new[]{0xFB92,0xFB93,0xFB94,0xFB95}, ['ل']=new[]{0xFEDD,0xFEDE,0xFEDF,0xFEE0}, ['م']=new[]{0xFEE1,0xFEE2,0xFEE3,0xFEE4}, ['ن']=new[]{0xFEE5,0xFEE6,0xFEE7,0xFEE8},
['و']=new[]{0xFEED,0xFEEE}, ['ؤ']=new[]{0xFE85,0xFE86}, ['ه']=new[]{0xFEE9,0xFEEA,0xFEEB,0xFEEC}, ['ة']=new[]{0xFE93,0xFE94}, ['ی']=new[]{0xFBFC,0xFBFD,0xFBFE,0xFBFF},
['ي']=new[]{0xFEF1,0xFEF2,0xFEF3,0xFEF4}, ['ئ']=new[]{0xFE89,0xFE8A,0xFE8B,0xFE8C}
};

public static string Digits(object value)
{
// Each ASCII digit maps to 0x6F0 plus its value, so '7' becomes 0x6F7. Other characters are kept.
return new string((value?.ToString() ?? "").Select(c => c >= '0' && c <= '9' ? (char)(0x6F0 + c - '0') : c).ToArray());
}

public static string LatinDigits(string text)
{
return new string((text ?? "").Select(c => c >= '۰' && c <= '۹' ? (char)('0' + c - '۰') : c >= '٠' && c <= '٩' ? (char)('0' + c - '٠') : c).ToArray());
}

public static string Shape(string text)
{
if (string.IsNullOrEmpty(text)) return "";
return string.Join("\n", text.Split('\n').Select(Line));
}

private static string Line(string text)
{
// Lines with no table letter are returned unshaped and unreversed.
if (!text.Any(c => Forms.ContainsKey(c))) return text;
var characters = text.ToCharArray();
for (var i = 0; i < characters.Length; i++)
{
// Neighbours are read from the unshaped text, because the replaced characters are no longer table
// keys. A letter joins its predecessor only if that one has four variants, and joins its successor
// only if it has four itself.
if (!Forms.TryGetValue(text[i], out var variants)) continue;
var previous = i > 0 && Forms.TryGetValue(text[i - 1], out var p) && p.Length == 4;
var next = variants.Length == 4 && i + 1 < text.Length && Forms.ContainsKey(text[i + 1]);
// Index 0 means no joining, 1 joined from before, 2 joined to after, 3 both. Three four-variant
// letters in a row get 2, 3, 1.
characters[i] = (char)variants[!previous ? (next ? 2 : 0) : (next ? 3 : 1)];
}
// Reverses the whole line into visual order. Runs of digits, Latin letters, ':', '/' and '.' are
// then flipped back, so "A 12" ends as "12 A". Parentheses are swapped to keep facing correctly.
System.Array.Reverse(characters);
for (var i = 0; i < characters.Length;)
{
if (IsLtr(characters[i]))
{
var end = i;
while (end + 1 < characters.Length && IsLtr(characters[end + 1])) end++;
System.Array.Reverse(characters, i, end - i + 1);
i = end;
}
else if (characters[i] == '(') characters[i] = ')';
else if (characters[i] == ')') characters[i] = '(';
i++;
}
return new string(characters);
}

private static bool IsLtr(char c) => char.IsDigit(c) || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == ':' || c == '/' || c == '.';
}

[RequireComponent(typeof(Text))]
public sealed class PersianParagraph : MonoBehaviour
{
public string Source = "";
public int MaxSize = 40;
public int MinSize = 26;
private Text label;
private bool updating;

public void Refresh()
{
// A nested call during a refresh returns at once instead of restarting the fit.
if (updating) return;
updating = true;
try
{
label = GetComponent<Text>();
if (!label.font) return;
if (GetComponent<NastaliqOverlay>())
{
// These are the settings the overlay's Fit reads for its size range and wrapping.
label.fontSize = MaxSize;
label.resizeTextForBestFit = true;
label.resizeTextMinSize = MinSize;
label.resizeTextMaxSize = MaxSize;
label.horizontalOverflow = HorizontalWrapMode.Wrap;
NastaliqOverlay.Set(label, Source);
return;
}
label.resizeTextForBestFit = false;
label.horizontalOverflow = HorizontalWrapMode.Overflow;
label.verticalOverflow = VerticalWrapMode.Truncate;
for (var size = MaxSize; size >= MinSize; size--)
{
label.fontSize = size;
// Generation settings get a huge extent so measured widths are not limited by the rect. Widths are
// divided by pixelsPerUnit to compare in rect units.
var settings = label.GetGenerationSettings(new Vector2(100000, 100000));
settings.resizeTextForBestFit = false;
var width = Mathf.Max(1, label.rectTransform.rect.width - 4);
System.Func<string, float> measure = value => label.cachedTextGeneratorForLayout.GetPreferredWidth(Persian.Shape(value), settings) / label.pixelsPerUnit;
var lines = new List<string>();
foreach (var paragraph in Source.Replace("\r", "").Split('\n'))
{
var line = "";
foreach (var word in paragraph.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
{
var candidate = line.Length == 0 ? word : line + " " + word;
// Greedy wrap: a word that would overflow starts a new line. A word wider than the line on its own
// is split character by character.
if (line.Length > 0 && measure(candidate) > width) { lines.Add(line); line = ""; }
if (measure(word) > width)
{
foreach (var character in word)
{
if (line.Length > 0 && measure(line + character) > width) { lines.Add(line); line = ""; }
line += character;
}
}
else line = line.Length == 0 ? word : line + " " + word;
}
lines.Add(line);
}
label.text = Persian.Shape(string.Join("\n", lines));
// Stops at the first size whose wrapped height fits with a 4-unit margin. Otherwise the text from
// MinSize remains.
if (label.preferredHeight <= label.rectTransform.rect.height - 4) return;
}
}
finally
{
updating = false;
}
}

/// <summary>
/// Rewraps whenever the rect changes size while active.
/// </summary>
private void OnRectTransformDimensionsChange()
{
if (isActiveAndEnabled) Refresh();
}
}
}
