/*
 * Lets the user pan and zoom a picture inside this object's rect. Fit sizes it to the frame at
 * zoom 1, scroll and two-finger pinch go through Zoom, and one-finger drag pans; every change ends
 * in Clamp.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Jaltador
{
public sealed class MediaImageGesture : MonoBehaviour, IDragHandler, IScrollHandler
{
public RectTransform Picture;
public bool ZoomEnabled = true;
private float zoom = 1f;
private Vector2 baseSize;
private Vector2 lastSize;

public void Fit(Texture texture)
{
var frame = (RectTransform)transform;
var factor = Mathf.Min(frame.rect.width / texture.width, frame.rect.height / texture.height);
baseSize = new Vector2(texture.width, texture.height) * factor;
Picture.sizeDelta = baseSize * zoom;
Clamp();
}

public void OnDrag(PointerEventData e)
{
if (!ZoomEnabled || Input.touchCount > 1) return;
Picture.anchoredPosition += e.delta / transform.lossyScale.x;
Clamp();
}

public void OnScroll(PointerEventData e)
{
if (ZoomEnabled) Zoom(zoom + e.scrollDelta.y * .25f, e.position);
}

private void Zoom(float value, Vector2 anchor)
{
// The anchor becomes a point relative to the frame centre, and the offset is scaled about it so
// that point stays put. For example, zooming 1 to 2 about x 10 moves a picture at 0 to 10 + (0 -
// 10) * 2 = -10.
RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform, anchor, null, out var center);
center -= ((RectTransform)transform).rect.center;
var next = Mathf.Clamp(value, 1f, 5f);
Picture.anchoredPosition = center + (Picture.anchoredPosition - center) * (next / zoom);
zoom = next;
Picture.sizeDelta = baseSize * zoom;
Clamp();
}

private void Clamp()
{
var frame = (RectTransform)transform;
// Offset limit is half the overflow: a 600-wide picture in a 400 frame moves 100 either way, while
// a smaller one gets 0.
var half = Vector2.Max(Vector2.zero, (Picture.sizeDelta - frame.rect.size) / 2);
Picture.anchoredPosition = new Vector2(Mathf.Clamp(Picture.anchoredPosition.x, -half.x, half.x), Mathf.Clamp(Picture.anchoredPosition.y, -half.y, half.y));
}

private void Update()
{
if (!Picture) return;
var size = ((RectTransform)transform).rect.size;
// Refits whenever the frame resizes, keeping the current zoom.
if (size != lastSize)
{
lastSize = size;
var image = Picture.GetComponent<RawImage>();
if (image && image.texture) Fit(image.texture);
}
if (ZoomEnabled && Input.touchCount == 2)
{
var a = Input.GetTouch(0);
var b = Input.GetTouch(1);
var previous = (a.position - a.deltaPosition - (b.position - b.deltaPosition)).magnitude;
// Skips previous distances of 1 pixel or less, so the ratio never divides by near zero.
if (previous > 1f) Zoom(zoom * (a.position - b.position).magnitude / previous, (a.position + b.position) / 2);
}
}
}
}
