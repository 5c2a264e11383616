/*
 * Draws an interactive province map as one UI mesh built from the "IranMap" JSON resource, with
 * province and sea names as child Text objects. Pan (drag or two-finger move) and zoom (scroll
 * wheel or pinch) change the shared zoom and offset fields, which Point applies to every vertex,
 * label and hit test. Each change calls Refresh, which repositions labels, hides overlapping ones
 * and marks the mesh dirty. A click hit-tests a province, plays a synthesized tick, plays a short
 * press animation, then reports the id and whether it is unlocked. The file also has a
 * clock-spinning component and a small graphic that draws one of several building icons per
 * province.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace Jaltador
{
public sealed class IranMap:MaskableGraphic,IPointerClickHandler,IDragHandler,IBeginDragHandler,IScrollHandler,IPointerDownHandler,IPointerUpHandler
{
 /// <summary>
 /// pressed is -1 when no province is held down; suppress is an unscaled-time deadline before which
 /// presses and clicks are ignored; dragged turns the next click into a no-op.
 /// </summary>
 JArray provinces;HashSet<int> unlocked,won;Action<int,bool> choose;float zoom=1f,suppress;Vector2 offset;bool dragged;int pressed=-1;float pressDepth;
 readonly List<RectTransform> labels=new List<RectTransform>();readonly List<Text> labelTexts=new List<Text>();readonly List<RectTransform> seas=new List<RectTransform>();
 AudioSource audioSource;AudioClip tick;Vector2 previousSize;
 /// <summary>
 /// Must run before anything draws: until provinces is set, Refresh, OnPopulateMesh and LateUpdate
 /// return early. A null open list unlocks only level 0, and a null wins list marks none as won.
 /// </summary>
 public void Initialize(Font font,JArray open,JArray wins,Action<int,bool> select)
 {
  provinces=JArray.Parse(Resources.Load<TextAsset>("IranMap").text);
  unlocked=new HashSet<int>(open==null?new[]{0}:open.Select(x=>(int)x));won=new HashSet<int>(wins==null?Enumerable.Empty<int>():wins.Select(x=>(int)x));choose=select;raycastTarget=true;
  // Labels are added in province order, so labels[i] and labelTexts[i] belong to provinces[i].
  foreach(var p in provinces)
  {
   int id=(int)p["level"];
   Text t=MakeLabel(font,p.Value<string>("name"),18);
   t.color=unlocked.Contains(id)?App.Hex("#FFF5CF"):App.Hex("#BCCFD1");labels.Add(t.rectTransform);labelTexts.Add(t);
  }
  foreach(string s in new[]{"دریای خزر","خلیج فارس","دریای عمان"})
  {
   Text t=MakeLabel(font,s,21);t.color=App.Hex("#6DBABD");t.fontStyle=FontStyle.Bold;
   t.rectTransform.sizeDelta=new Vector2(185f,48f);seas.Add(t.rectTransform);
  }
  audioSource=gameObject.AddComponent<AudioSource>();audioSource.playOnAwake=false;
  // Builds a 0.1 s tick: 2400 samples at 24000 Hz of a 1200 Hz sine (sin of t·2400π), amplitude
  // 0.3, decaying as e^(-65t) to about 0.0015 of full level by the last sample.
  tick=AudioClip.Create("Province touch",2400,1,24000,false);float[] data=new float[2400];
  for(int i=0;i<data.Length;i++){float t=i/24000f;data[i]=Mathf.Sin(t*2400f*Mathf.PI)*Mathf.Exp(-t*65f)*.3f;}
  tick.SetData(data,0);
  Refresh();
 }
 Text MakeLabel(Font font,string value,int size)
 {
  GameObject go=new GameObject("Map label",typeof(RectTransform),typeof(Text));RectTransform r=go.GetComponent<RectTransform>();r.SetParent(transform,false);r.anchorMax=r.anchorMin=new Vector2(.5f,.5f);r.sizeDelta=new Vector2(130,44);
  Text t=go.GetComponent<Text>();t.font=font;t.fontSize=size;t.resizeTextForBestFit=true;t.resizeTextMinSize=12;t.resizeTextMaxSize=size;t.alignment=TextAnchor.MiddleCenter;t.text=Persian.Shape(value);t.raycastTarget=false;NastaliqOverlay.Set(t,value);return t;
 }
 Vector2 MapPoint(JToken p){return Point((float)p[0],(float)p[1]);}
 /// <summary>
 /// Maps normalized 0..1 coordinates onto a centred square whose side is 92% of the shorter rect
 /// edge, then applies zoom and offset. For a 1000×800 rect, s=736, so x=.75 at zoom 1 with no
 /// offset lands 184 units right of centre.
 /// </summary>
 Vector2 Point(float x,float y){Rect rect=rectTransform.rect;float s=Mathf.Min(rect.width,rect.height)*.92f;return new Vector2((x-.5f)*s,(y-.5f)*s)*zoom+offset+rect.center;}
 /// <summary>
 /// Every province is raised 6 units. The pressed one sinks by pressDepth, so a depth of 5 leaves
 /// it at 1 and shows it pushed in.
 /// </summary>
 Vector2 Lift(int id){return new Vector2(0f,id==pressed?6f-pressDepth:6f);}
 void Refresh()
 {
  if(provinces==null)return;
  for(int i=0;i<labels.Count;i++)
  {
   int id=(int)provinces[i]["level"];
   // Labels are anchored at the middle, so their position is the province centre relative to the
   // rect centre.
   Vector2 anchored=MapPoint(provinces[i]["center"])-rectTransform.rect.center+Lift(id);
   // Labels at index 31 and later are nudged down 18: index 31 moves 48 to the left and the rest
   // move 42 to the right.
   if(i>=31)anchored+=new Vector2(i==31?-48:42,-18);
   labels[i].anchoredPosition=anchored;labels[i].localScale=Vector3.one*Mathf.Min(zoom,1.35f);
  }
  List<Rect> occupied=new List<Rect>();
  // Greedy declutter. Indices 31 and up are placed first, then unlocked provinces, then the rest,
  // and ties keep index order because OrderByDescending is stable. A label whose 114×62 box
  // overlaps one already kept is hidden.
  foreach(int i in Enumerable.Range(0,labels.Count).OrderByDescending(n=>n>=31?3:unlocked.Contains((int)provinces[n]["level"])?2:0))
  {
   Vector2 p=labels[i].anchoredPosition;Rect r=new Rect(p.x-57,p.y-18,114,62);bool show=!occupied.Any(x=>x.Overlaps(r));
   labels[i].gameObject.SetActive(show);if(show)occupied.Add(r);
  }
  Vector2[] s={new Vector2(.46f,.88f),new Vector2(.38f,.12f),new Vector2(.77f,.015f)};
  // Sea labels use the same normalized coordinates, so they pan and zoom with the land.
  for(int i=0;i<seas.Count;i++)seas[i].anchoredPosition=Point(s[i].x,s[i].y)-rectTransform.rect.center;
  SetVerticesDirty();
 }
 void Line(VertexHelper vh,Vector2 a,Vector2 b,float width,Color color)
 {
  // Makes a quad 2·width wide around segment a–b, offset along its perpendicular. A zero-length
  // segment gives a zero normal and a degenerate quad.
  Vector2 n=new Vector2(-(b-a).y,(b-a).x).normalized*width;int i=vh.currentVertCount;
  vh.AddVert(a-n,color,Vector2.zero);vh.AddVert(a+n,color,Vector2.zero);vh.AddVert(b+n,color,Vector2.zero);vh.AddVert(b-n,color,Vector2.zero);
  vh.AddTriangle(i,i+1,i+2);vh.AddTriangle(i,i+2,i+3);
 }
 /// <summary>
 /// Later triangles draw over earlier ones, so all side walls go in first. Each wall joins a lifted
 /// edge to the same edge shifted by (2,-7), giving an extruded look. The fills and outlines are
 /// drawn afterwards on top.
 /// </summary>
 protected override void OnPopulateMesh(VertexHelper vh)
 {
  vh.Clear();if(provinces==null)return;
  foreach(JToken p in provinces)
  {
   int id=(int)p["level"];Vector2 lift=Lift(id);
   foreach(JArray ring in (JArray)p["rings"])
   {
    for(int i=1;i<ring.Count;i++)
    {
     Vector2 a=MapPoint(ring[i-1]),b=MapPoint(ring[i]);
     int v=vh.currentVertCount;Color shade=App.Hex(unlocked.Contains(id)?"#71542D":"#102F3C");
     vh.AddVert(a+lift,shade,Vector2.zero);vh.AddVert(b+lift,shade,Vector2.zero);vh.AddVert(b+new Vector2(2,-7),shade,Vector2.zero);vh.AddVert(a+new Vector2(2,-7),shade,Vector2.zero);
     vh.AddTriangle(v,v+1,v+2);vh.AddTriangle(v,v+2,v+3);
    }
   }
  }
  foreach(JToken p in provinces)
  {
   int id=(int)p["level"];Color land=won.Contains(id)?App.Hex("#258B79"):unlocked.Contains(id)?App.Hex("#DDAE51"):App.Hex("#315B69");
   JArray tri=(JArray)p["triangles"];
   for(int i=0;i<tri.Count;i+=3)
   {
    int v=vh.currentVertCount;
    for(int j=0;j<3;j++)
    {
     // The vertex's normalized y, clamped to 0..1, shades the fill from 78% of the land colour at
     // the bottom to land blended 17% toward white at the top.
     JToken vertex=tri[i+j];float shade=Mathf.Clamp01((float)vertex[1]);
	 Color c=Color.Lerp(land*.78f,Color.Lerp(land,Color.white,.17f),shade);
	 // Multiplying by .78 also scales alpha, so alpha is forced back to opaque.
	 c.a=1f;
     vh.AddVert(MapPoint(vertex)+Lift(id),c,Vector2.zero);
    }
    vh.AddTriangle(v,v+1,v+2);
   }
   foreach(JArray ring in (JArray)p["rings"])
    for(int i=1;i<ring.Count;i++)Line(vh,MapPoint(ring[i-1])+Lift(id),MapPoint(ring[i])+Lift(id),unlocked.Contains(id)?1f:.55f,App.Hex(unlocked.Contains(id)?"#FFE6A0":"#85A5A9"));
  }
 }
 /// <summary>
 /// Returns the level of the province under local point p, or -1. Levels 31 and up are checked
 /// first with loose radii: 24 around the centre or 35 around the label. The label is looked up as
 /// labels[id], so level must equal list position there.
 /// </summary>
 int Hit(Vector2 p)
 {
  foreach(JToken province in provinces.Where(x=>(int)x["level"]>=31))
  {
   int id=(int)province["level"];
   if(Vector2.Distance(p,MapPoint(province["center"]))<24||Vector2.Distance(p,labels[id].anchoredPosition+rectTransform.rect.center)<35)return id;
  }
  foreach(JToken province in provinces)
  {
   foreach(JArray ring in (JArray)province["rings"])
   {
    // Even-odd ray cast against each ring. The province's lift is removed from the point so the
    // test matches where the shape is drawn, and the first province in list order that contains it
    // wins.
    bool inside=false;Vector2 q=p-Lift((int)province["level"]);
    for(int i=0,j=ring.Count-1;i<ring.Count;j=i++)
    {
     Vector2 a=MapPoint(ring[i]),b=MapPoint(ring[j]);
     // Reaching the division requires a.y and b.y to lie on opposite sides of q.y, so b.y-a.y is
     // never zero there.
     if((a.y>q.y)!=(b.y>q.y)&&q.x<(b.x-a.x)*(q.y-a.y)/(b.y-a.y)+a.x)inside=!inside;
    }
    if(inside)return (int)province["level"];
   }
  }
  return -1;
 }
 public void OnPointerDown(PointerEventData e)
 {
  // Ignored during the suppress window or while more than one touch is down. Otherwise the hit
  // province sinks by 5 until release.
  if(Time.unscaledTime<suppress||Input.touchCount>1)return;dragged=false;
  Vector2 local;RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform,e.position,e.pressEventCamera,out local);
  pressed=Hit(local);pressDepth=5;Refresh();
 }
 /// <summary>
 /// Only the depth resets here; pressed stays set until a drag, a pinch or the select coroutine
 /// clears it.
 /// </summary>
 public void OnPointerUp(PointerEventData e){pressDepth=0;Refresh();}
 void LateUpdate()
 {
  if(provinces==null)return;
  // Point depends on rect size, so a resize must reposition the labels and rebuild the mesh.
  if(previousSize!=rectTransform.rect.size){previousSize=rectTransform.rect.size;Refresh();}
  for(int i=0;i<labels.Count;i++)
  {
   int id=(int)provinces[i]["level"];
   if(!unlocked.Contains(id)||won.Contains(id))continue;
   // Pulses from 0 to 1 and back every 2 s. This runs only for unlocked, unwon labels and
   // overrides the scale Refresh set, turning bold past the midpoint.
   float t=(1f-Mathf.Cos(Time.unscaledTime*Mathf.PI))*.5f;
   labels[i].localScale=Vector3.one*Mathf.Min(zoom,1.35f)*(1f+.12f*t);
   labelTexts[i].fontStyle=t>.5f?FontStyle.Bold:FontStyle.Normal;
   labelTexts[i].color=Color.Lerp(App.Hex("#FFF0BF"),Color.white,t);
  }
 }
 /// <summary>
 /// Starting a drag cancels the press and makes the coming click a no-op.
 /// </summary>
 public void OnBeginDrag(PointerEventData e){dragged=true;pressDepth=0;pressed=-1;}
 public void OnDrag(PointerEventData e)
 {
  if(Input.touchCount>1)return;
  // Converts both the current and the previous pointer position to local space, so the map follows
  // the finger exactly.
  Vector2 a,b;RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform,e.position,e.pressEventCamera,out a);RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform,e.position-e.delta,e.pressEventCamera,out b);
  offset+=a-b;Clamp();Refresh();
 }
 void Clamp()
 {
  // Pan range grows with zoom: 10% of the shorter side at zoom 1, and (1.25+.1)=1.35 times it at
  // zoom 3.5.
  float limit=((zoom-1)*.5f+.1f)*Mathf.Min(rectTransform.rect.width,rectTransform.rect.height);
  offset.x=Mathf.Clamp(offset.x,-limit,limit);offset.y=Mathf.Clamp(offset.y,-limit,limit);
 }
 public void OnScroll(PointerEventData e){ZoomAt(e.scrollDelta.y*.15f,e.position);}
 void ZoomAt(float delta,Vector2 screen)
 {
  Vector2 a;RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform,screen,canvas.renderMode==RenderMode.ScreenSpaceOverlay?null:canvas.worldCamera,out a);
  a-=rectTransform.rect.center;
  float previous=zoom;zoom=Mathf.Clamp(zoom+delta,1f,3.5f);
  // Keeps the map point under the cursor fixed. For example, at a=100 and offset 0, zooming 1→1.5
  // gives offset -50, and the point that sat 100 from centre scales to 150 and lands back at 100.
  // Clamp may still shift it.
  offset=a-(a-offset)*(zoom/previous);Clamp();Refresh();
 }
 void Update()
 {
  if(Input.touchCount<2)return;
  // Any two-finger gesture cancels the press and blocks clicks until 0.4 s after it ends.
  suppress=Time.unscaledTime+.4f;dragged=true;pressed=-1;pressDepth=0;
  Touch a=Input.GetTouch(0),b=Input.GetTouch(1);
  if(!RectTransformUtility.RectangleContainsScreenPoint(rectTransform,a.position)||!RectTransformUtility.RectangleContainsScreenPoint(rectTransform,b.position))return;
  // Zoom changes by 0.006 per pixel of finger-distance change, so spreading 100 px adds 0.6,
  // within the 1–3.5 clamp.
  float previous=(a.position-a.deltaPosition-(b.position-b.deltaPosition)).magnitude;
  ZoomAt(((a.position-b.position).magnitude-previous)*.006f,(a.position+b.position)/2);
  Camera camera=canvas.renderMode==RenderMode.ScreenSpaceOverlay?null:canvas.worldCamera;Vector2 now=(a.position+b.position)/2;
  Vector2 startedAt;RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform,now,camera,out startedAt);
  // After zooming about the midpoint, the map also pans by how far the midpoint moved.
  Vector2 movedTo;RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform,now-(a.deltaPosition+b.deltaPosition)/2,camera,out movedTo);
  offset+=startedAt-movedTo;Clamp();Refresh();
 }
 public void OnPointerClick(PointerEventData e)
 {
  // A click ending a drag is swallowed and dragged is cleared, so the next click works.
  if(dragged||Time.unscaledTime<suppress||Input.touchCount>1){dragged=false;return;}
  Vector2 local;RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform,e.position,e.pressEventCamera,out local);
  int id=Hit(local);if(id<0)return;
  // soundMuted defaults to 0, so the tick plays unless it is set.
  if(PlayerPrefs.GetInt("soundMuted")==0)audioSource.PlayOneShot(tick,PlayerPrefs.GetFloat("soundVolume",1f));
  StartCoroutine(SelectAfterPress(id));
 }
 /// <summary>
 /// Holds the province down for 0.1 s, shows it raised for 0.06 s, then invokes the callback.
 /// suppress blocks further clicks for 0.3 s from the start.
 /// </summary>
 IEnumerator SelectAfterPress(int id)
 {
  suppress=Time.unscaledTime+.3f;pressed=id;pressDepth=5;Refresh();
  yield return new WaitForSecondsRealtime(.1f);pressDepth=0;Refresh();
  yield return new WaitForSecondsRealtime(.06f);pressed=-1;choose?.Invoke(id,unlocked.Contains(id));
 }
 /// <summary>
 /// The clip is created at runtime, so it is destroyed explicitly with the map.
 /// </summary>
 protected override void OnDestroy(){if(tick)Destroy(tick);base.OnDestroy();}
}
/// <summary>
/// Turns 42° per second clockwise on unscaled time, so it keeps spinning while time is paused.
/// </summary>
public sealed class LoadingBoardSpin:MonoBehaviour
{void Update(){transform.localRotation=Quaternion.Euler(0,0,-Time.unscaledTime*42f);}}
/// <summary>
/// A small non-interactive icon whose shape comes from Styles and whose palette depends on whether
/// the province is open.
/// </summary>
public sealed class MapRelief:MaskableGraphic
{
 int province;bool open;
 static readonly int[] Styles={0,1,2,3,4,5,6,3,2,4,2,7,4,1,8,8,5,6,4,3,3,4,3,4,4,4,9,4,4,9,3,8,8};
 public void Initialize(int id,bool unlocked){province=id;open=unlocked;raycastTarget=false;SetVerticesDirty();}
 Color Gold=>open?App.Hex("#FFF0BB"):App.Hex("#B6C3B5");
 Color Shade=>open?App.Hex("#A2763E"):App.Hex("#647E80");
 Color Teal=>open?App.Hex("#36B3AB"):App.Hex("#55868D");
 /// <summary>
 /// Fan-triangulates from the first point, which fills convex outlines. Fewer than three points
 /// adds vertices but no triangles.
 /// </summary>
 void Poly(VertexHelper v,Color c,params Vector2[] p){int s=v.currentVertCount;foreach(var x in p)v.AddVert(x,c,Vector2.zero);for(int i=1;i<p.Length-1;i++)v.AddTriangle(s,s+i,s+i+1);}
 /// <summary>
 /// Pseudo-3D block: a front face, a shaded right side offset by (4,3), and a top face lightened
 /// 40% toward white.
 /// </summary>
 void Box(VertexHelper v,float x,float y,float w,float h){Poly(v,Gold,new Vector2(x,y),new Vector2(x+w,y),new Vector2(x+w,y+h),new Vector2(x,y+h));Poly(v,Shade,new Vector2(x+w,y),new Vector2(x+w+4,y+3),new Vector2(x+w+4,y+h+3),new Vector2(x+w,y+h));Poly(v,Color.Lerp(Gold,Color.white,.4f),new Vector2(x,y+h),new Vector2(x+4,y+h+3),new Vector2(x+w+4,y+h+3),new Vector2(x+w,y+h));}
 void Dome(VertexHelper v,float x,float y,float radius)
 {
  Vector2[] p=new Vector2[14];p[0]=new Vector2(x-radius,y);
  // Fills p[1..13] with points on a half circle from angle π to 0, making a half-disc dome resting
  // on y.
  for(int i=0;i<=12;i++){float a=Mathf.PI*(1-i/12f);p[i+1]=new Vector2(x+Mathf.Cos(a)*radius,y+Mathf.Sin(a)*radius);}
  Poly(v,Teal,p);
 }
 protected override void OnPopulateMesh(VertexHelper v)
 {
  // Every style starts with a translucent shadow and a base slab.
  v.Clear();Poly(v,new Color(0,0,0,.18f),new Vector2(-18,-12),new Vector2(11,-15),new Vector2(23,-8),new Vector2(-6,-5));Box(v,-16,-10,29,3);
  // Out-of-range province ids clamp to the first or last style entry.
  int style=Styles[Mathf.Clamp(province,0,Styles.Length-1)];
  switch(style)
  {
  case 0:
   Poly(v,Gold,new Vector2(-13,-7),new Vector2(-5,15),new Vector2(-1,15),new Vector2(-3,2),new Vector2(-7,-7));
   Poly(v,Gold,new Vector2(13,-7),new Vector2(5,15),new Vector2(1,15),new Vector2(3,2),new Vector2(7,-7));
   Box(v,-6,13,12,4);Poly(v,Teal,new Vector2(-2,6),new Vector2(2,6),new Vector2(2,14),new Vector2(-2,14));break;
  case 1:for(int i=0;i<5;i++)Box(v,-14+i*6,-7,3,9);Box(v,-15,2,30,4);break;
  case 2:for(int i=0;i<4;i++){Box(v,-12+i*8,-7,3,18);Box(v,-13+i*8,10,5,3);}Box(v,-15,13,31,3);break;
  case 3:Box(v,-10,-7,20,12);Dome(v,0,5,11);Box(v,-15,-7,3,22);Box(v,14,-7,3,22);break;
  case 4:Box(v,-13,-7,26,15);Box(v,-16,-7,6,23);Box(v,11,-7,6,23);Box(v,-4,-7,7,10);Dome(v,0,8,7);break;
  case 5:Box(v,-8,-7,16,23);Poly(v,Teal,new Vector2(-10,16),new Vector2(0,24),new Vector2(10,16));Dome(v,0,7,4);break;
  case 6:Box(v,-7,-7,14,29);for(int i=0;i<3;i++)Poly(v,Teal,new Vector2(-5+i*4,13),new Vector2(-3+i*4,13),new Vector2(-3+i*4,20),new Vector2(-5+i*4,20));break;
  case 7:Box(v,-10,-7,20,14);Poly(v,Teal,new Vector2(-14,7),new Vector2(0,20),new Vector2(14,7));Box(v,-2,16,4,11);break;
  case 8:Poly(v,Gold,new Vector2(-17,0),new Vector2(-10,-7),new Vector2(12,-7),new Vector2(18,0));Box(v,-1,0,2,23);Poly(v,Teal,new Vector2(2,3),new Vector2(2,22),new Vector2(15,3));break;
  case 9:for(int i=0;i<3;i++){Box(v,-14+i*9,-7,7,5+i*5);Poly(v,Teal,new Vector2(-12+i*9,-6),new Vector2(-8+i*9,-6),new Vector2(-8+i*9,5+i*5),new Vector2(-12+i*9,5+i*5));}break;
  }
 }
}
}
