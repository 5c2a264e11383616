/*
 * Draws UI art at runtime with no image assets. ProfileArt builds an avatar portrait as a mesh of
 * filled ovals and fan polygons placed in rect-relative coordinates. RuntimeArt rasterizes icons
 * and a card back into 256x256 textures by stamping thick lines, then caches and reuses them.
 * UiTurnMotion drives a transform's scale every frame from unscaled time. Inside
 * ProfileArt.OnPopulateMesh, shapes drawn later cover earlier ones, so statement order sets
 * layering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Newtonsoft.Json;

namespace Jaltador
{
    public sealed class ProfileArt : MaskableGraphic
    {
        /// <summary>
        /// Split in OnPopulateMesh into a headwear id (Avatar/6) and a palette variant (Avatar%6);
        /// for example, 20 gives id 3 and variant 2.
        /// </summary>
        public int Avatar;
        /// <summary>
        /// Maps 0..1 fractions into the current rect, so (0,0) is the rect's lower-left corner and
        /// (1,1) its upper-right.
        /// </summary>
        private Vector2 P(float x,float y){return new Vector2(area.x+x*area.width,area.y+y*area.height);}
        /// <summary>
        /// Set at the start of OnPopulateMesh; Poly and Oval only work during that call.
        /// </summary>
        private VertexHelper mesh;
        private Rect area;
        /// <summary>
        /// Fans triangles out from the first point, so points must form a convex outline; fewer
        /// than three points adds vertices but no triangles.
        /// </summary>
        void Poly(Color c,params Vector2[] points){int start=mesh.currentVertCount;foreach(var p in points)mesh.AddVert(P(p.x,p.y),c,Vector2.zero);for(int i=1;i<points.Length-1;i++)mesh.AddTriangle(start,start+i,start+i+1);}
        /// <summary>
        /// Adds a centre vertex and 41 rim vertices in steps of π/20, the last repeating the first
        /// to close the ring, joined as 40 triangles; w and h are radii as fractions of the rect.
        /// </summary>
        void Oval(float x,float y,float w,float h,Color c){int start=mesh.currentVertCount;mesh.AddVert(P(x,y),c,Vector2.zero);for(int i=0;i<=40;i++){float a=i*Mathf.PI/20f;mesh.AddVert(P(x+Mathf.Cos(a)*w,y+Mathf.Sin(a)*h),c,Vector2.zero);if(i>0)mesh.AddTriangle(start,start+i,start+i+1);}}
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();mesh=v;area=rectTransform.rect;
            // Avatar must be non-negative, because a negative value makes variant negative and the
            // palette lookup below throws.
            int id=Avatar/6,variant=Avatar%6;
            Color ink=App.Hex("#182A37"),gold=App.Hex("#ECC56F");
            Color col=new[]{App.Hex("#258D9B"),App.Hex("#92465D"),App.Hex("#38699C"),App.Hex("#536F42"),App.Hex("#BE6A42"),App.Hex("#695498")}[variant];
            // Lerp weight is 0, .23 or .46, so variants 0 and 3, 1 and 4, and 2 and 5 share a skin
            // tone.
            Color skin=Color.Lerp(App.Hex("#F5C99E"),App.Hex("#B67A51"),(variant%3)*.23f);
            Color hair=variant==4?App.Hex("#C0B7AA"):variant==2?App.Hex("#614132"):ink;
            // Dark backing disc first, then the body; the face and hair drawn after sit on top of
            // both.
            Oval(.5f,.5f,.495f,.495f,Color.Lerp(col,ink,.65f));
            Oval(.5f,.12f,.40f,.30f,col);
            if(variant%2==1) Oval(.5f,.58f,.31f,.34f,hair); else Oval(.5f,.63f,.27f,.28f,hair);
            Oval(.5f,.36f,.095f,.14f,skin);
            Oval(.5f,.58f,.225f,.26f,skin);
            Oval(.27f,.57f,.04f,.065f,skin);Oval(.73f,.57f,.04f,.065f,skin);
            // Even variants get a fringe band; variant 0 and ids above 2 also get a downward hair
            // triangle under the mouth, topped by a thin skin oval.
            if(variant%2==0){Oval(.5f,.76f,.23f,.09f,hair);if(variant==0||id>2){Poly(hair,new Vector2(.30f,.48f),new Vector2(.5f,.29f),new Vector2(.7f,.48f));Oval(.5f,.45f,.1f,.028f,skin);}}
            else Poly(hair,new Vector2(.28f,.61f),new Vector2(.30f,.85f),new Vector2(.67f,.82f));
            Oval(.415f,.61f,.024f,.031f,ink);Oval(.585f,.61f,.024f,.031f,ink);
            Oval(.409f,.62f,.007f,.01f,Color.white);Oval(.579f,.62f,.007f,.01f,Color.white);
            Oval(.5f,.53f,.018f,.045f,Color.Lerp(skin,hair,.16f));Oval(.5f,.465f,.055f,.015f,App.Hex("#8E4B48"));
            Poly(gold,new Vector2(.45f,.23f),new Vector2(.5f,.16f),new Vector2(.55f,.23f));
            // Headwear by id: 1 and 2 get stacked ovals, 3 and 4 a tilted four-point shape, and 5
            // and up a seven-point crown, grey for 5 and gold above.
            if(id==1){Oval(.5f,.83f,.29f,.07f,col);Oval(.5f,.87f,.19f,.09f,col);}
            if(id==2){Oval(.5f,.83f,.27f,.10f,Color.Lerp(gold,Color.white,.5f));Oval(.5f,.91f,.19f,.05f,col);}
            if(id==3||id==4){Poly(col,new Vector2(.2f,.79f),new Vector2(.4f,.98f),new Vector2(.74f,.85f),new Vector2(.8f,.73f));Oval(.51f,.84f,.035f,.045f,gold);}
            if(id>=5){Poly(id==5?App.Hex("#91A3A9"):gold,new Vector2(.23f,.77f),new Vector2(.24f,.95f),new Vector2(.38f,.85f),new Vector2(.5f,.99f),new Vector2(.62f,.85f),new Vector2(.76f,.95f),new Vector2(.77f,.77f));Oval(.5f,.84f,.05f,.045f,col);for(int i=0;i<5;i++)Oval(.32f+i*.09f,.79f,.017f,.018f,Color.white);}
            // From id 4 up, four stacked gold bars are drawn at each lower side.
            if(id>=4) for(int ear=0;ear<4;ear++){Oval(.25f,.12f+ear*.035f,.055f,.012f,gold);Oval(.75f,.12f+ear*.035f,.055f,.012f,gold);}
            if(id==7){for(int side=-1;side<=1;side+=2){Poly(gold,new Vector2(.5f+side*.28f,.72f),new Vector2(.5f+side*.42f,.97f),new Vector2(.5f+side*.40f,.72f));Oval(.5f+side*.24f,.48f,.023f,.05f,gold);}}
        }
    }
    public static class RuntimeArt
    {
        /// <summary>
        /// One texture per id, built on first request and shared by every caller after that.
        /// </summary>
        static readonly Dictionary<int,Texture2D> icons=new Dictionary<int,Texture2D>();
        static Texture2D pattern;
        /// <summary>
        /// Samples the segment every half pixel (steps = ceil(2×length)) and stamps a filled disc
        /// of radius width at each sample, skipping pixels off the texture; a zero-length segment
        /// gives one stamp. Pixels stay unapplied until the caller runs Apply.
        /// </summary>
        static void Line(Texture2D t,float ax,float ay,float bx,float by,Color c,float width=5)
        {
            int steps=Mathf.CeilToInt(Vector2.Distance(new Vector2(ax,ay),new Vector2(bx,by))*2);
            for(int s=0;s<=steps;s++)
            {
                float p=steps==0?0:s/(float)steps;
                float x=Mathf.Lerp(ax,bx,p),y=Mathf.Lerp(ay,by,p);
                for(int ox=-(int)width;ox<=width;ox++)for(int oy=-(int)width;oy<=width;oy++)
                {
                    if(ox*ox+oy*oy>width*width) continue;
                    int px=Mathf.RoundToInt(x)+ox,py=Mathf.RoundToInt(y)+oy;
                    if(px>=0 && px<t.width && py>=0 && py<t.height)t.SetPixel(px,py,c);
                }
            }
        }
        /// <summary>
        /// Approximates a circle with 64 chords, each spanning π/32.
        /// </summary>
        static void Ring(Texture2D t,float x,float y,float r,Color c,float w=4)
        {
            for(int i=0;i<64;i++)
            {
                float a=i*Mathf.PI/32,b=(i+1)*Mathf.PI/32;
                Line(t,x+r*Mathf.Cos(a),y+r*Mathf.Sin(a),x+r*Mathf.Cos(b),y+r*Mathf.Sin(b),c,w);
            }
        }
        /// <summary>
        /// Transparent or solid 256x256 RGBA texture without mipmaps; 65536 is 256×256.
        /// </summary>
        static Texture2D Blank(Color c)
        {var t=new Texture2D(256,256,TextureFormat.RGBA32,false);var pixels=new Color[65536];for(int i=0;i<pixels.Length;i++)pixels[i]=c;t.SetPixels(pixels);t.wrapMode=TextureWrapMode.Clamp;return t;}
        public static Texture2D Icon(int id)
        {
            // Cache hits return the same Texture2D instance, so changes one caller makes show up
            // for every other holder.
            if(icons.TryGetValue(id,out var old))return old;
            // Ids 1–10 and 12–14 have their own drawing; 11 and any other value fall through to
            // the star in the final branch.
            var t=Blank(Color.clear);Color c=App.Hex("#246070");
            if(id==1){Line(t,70,70,70,195,c);Line(t,186,70,186,195,c);Line(t,70,195,186,195,c);Line(t,70,95,186,95,c);Line(t,70,150,186,150,c);Ring(t,91,65,13,c,4);Ring(t,165,65,13,c,4);Line(t,96,40,72,20,c);Line(t,160,40,184,20,c); /*treasure*/}
            else if(id==2){Line(t,128,219,64,105,c);Line(t,128,219,192,105,c);for(int i=0;i<32;i++){float a=Mathf.PI+i*Mathf.PI/32,b=Mathf.PI+(i+1)*Mathf.PI/32;Line(t,128+64*Mathf.Cos(a),105+64*Mathf.Sin(a),128+64*Mathf.Cos(b),105+64*Mathf.Sin(b),c);}/*rainbow*/}
            else if(id==3){Line(t,147,226,70,115,c,8);Line(t,70,115,144,115,c,8);Line(t,144,115,107,30,c,8);Line(t,107,30,196,150,c,8);/*trap*/}
            else if(id==4){Ring(t,82,173,25,c);Ring(t,175,81,25,c);Line(t,65,40,190,216,c,8);/*portal*/}
            else if(id==5){Line(t,40,65,216,65,c);Line(t,216,65,216,190,c);Line(t,216,190,40,190,c);Line(t,40,190,40,65,c);Line(t,40,190,128,110,c);Line(t,128,110,216,190,c);/*net*/}
            else if(id==6 || id==8){for(int i=0;i<4;i++)Line(t,62+i*44,48,62+i*44,208,c);Line(t,45,62,210,62,c);Line(t,45,192,210,192,c);if(id==8){Line(t,18,130,130,130,c,9);Line(t,98,165,135,130,c,9);Line(t,98,95,135,130,c,9);} /*cage/repel*/}
            else if(id==7){Line(t,70,40,70,212,c,8);Line(t,70,212,163,212,c,8);Line(t,163,212,190,165,c,8);Line(t,190,165,165,118,c,8);Line(t,165,118,70,118,c,8);/*flag*/}
            else if(id==9){Line(t,35,128,128,215,c);Line(t,128,215,221,128,c);Line(t,65,145,65,45,c);Line(t,65,45,195,45,c);Line(t,195,45,195,145,c);Line(t,112,45,112,102,c);Line(t,112,102,150,102,c);Line(t,150,102,150,45,c);/*palace*/}
            else if(id==10){Ring(t,128,128,94,c);Line(t,86,128,170,128,c,7);Line(t,137,165,174,128,c,7);Line(t,137,91,174,128,c,7);/*move*/}
            else if(id==12){Ring(t,128,128,91,App.Hex("#D29C35"),12);Ring(t,128,128,67,App.Hex("#FFE49A"),8);Line(t,128,86,128,172,App.Hex("#D29C35"),10);/*extra die*/}
            else if(id==13 || id==14){Line(t,48,102,86,102,c,7);Line(t,48,154,86,154,c,7);Line(t,48,102,48,154,c,7);Line(t,86,102,135,63,c,7);Line(t,135,63,135,193,c,7);Line(t,135,193,86,154,c,7);
                // Id 13 adds a 16-segment arc spanning about ±0.9 rad; id 14 adds an X.
                if(id==13)for(int i=0;i<16;i++){float a=-.9f+i*1.8f/16,b=-.9f+(i+1)*1.8f/16;Line(t,140+66*Mathf.Cos(a),128+66*Mathf.Sin(a),140+66*Mathf.Cos(b),128+66*Mathf.Sin(b),c);} else {Line(t,173,95,220,162,c);Line(t,173,162,220,95,c);}}
            else {for(int i=0;i<8;i++){float a=i*Mathf.PI/4,b=(i+1)*Mathf.PI/4;Line(t,128+95*Mathf.Cos(a),128+95*Mathf.Sin(a),128+45*Mathf.Cos(a+.3927f),128+45*Mathf.Sin(a+.3927f),c);Line(t,128+45*Mathf.Cos(a+.3927f),128+45*Mathf.Sin(a+.3927f),128+95*Mathf.Cos(b),128+95*Mathf.Sin(b),c);}}
            // Apply uploads the pixels once; the cached texture is never redrawn.
            t.Apply();icons[id]=t;return t;
        }
        public static Texture2D CardBack()
        {
            // Unity's object bool test is false after the texture is destroyed, so a destroyed
            // pattern gets rebuilt here.
            if(pattern)return pattern;pattern=Blank(App.Hex("#125B69"));Color gold=App.Hex("#E6BC66"),teal=App.Hex("#6EC6C2");
            for(int i=0;i<8;i++){float a=i*Mathf.PI/4,b=a+Mathf.PI/2;Line(pattern,128+105*Mathf.Cos(a),128+105*Mathf.Sin(a),128+105*Mathf.Cos(b),128+105*Mathf.Sin(b),gold,2);Ring(pattern,128+73*Mathf.Cos(a),128+73*Mathf.Sin(a),20,teal,2);}
            Ring(pattern,128,128,33,gold,3);
            // Two square borders inset 9 and 19 pixels from the edges.
            for(int t=0;t<2;t++){int p=9+t*10;Line(pattern,p,p,256-p,p,gold,2);Line(pattern,256-p,p,256-p,256-p,gold,2);Line(pattern,256-p,256-p,p,256-p,gold,2);Line(pattern,p,256-p,p,p,gold,2);}
            pattern.Apply();return pattern;
        }
    }
    public sealed class UiTurnMotion:MonoBehaviour
    {
        float from,to,started;bool pulse;
        /// <summary>
        /// Scales from start to end over one second of unscaled time, eased with SmoothStep.
        /// </summary>
        public void Initialize(float start,float end,float at){from=start;to=end;started=at;Refresh();}
        public void Pulse(float at){pulse=true;started=at;Refresh();}
        void Update(){Refresh();}
        void Refresh()
        {
            // Pulse scale is 1+(1-cos(πt))/2: 1.5 at t=.5, 2 at t=1, back to 1 at t=2, repeating.
            // Unscaled time keeps it moving while Time.timeScale is 0.
            float m=pulse?1+(1-Mathf.Cos((Time.unscaledTime-started)*Mathf.PI))*.5f:Mathf.Lerp(from,to,Mathf.SmoothStep(0,1,Mathf.Clamp01(Time.unscaledTime-started)));
            transform.localScale=Vector3.one*m;
        }
    }
    /// <summary>
    /// Compile-time constants, so assemblies that reference them copy the values in when they
    /// build.
    /// </summary>
    public static class ReleaseInfo{public const string Version="0.9.1";public const int Code=16;}
}
