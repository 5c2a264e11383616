/*
 * Builds simple line-art icons as UI meshes from thick quads: Line emits one quad per segment, and
 * Circle chains 32 such segments into a ring. OnPopulateMesh chooses a figure from Kind and scales
 * every coordinate by a radius taken from the rect's shorter side, so each figure fits any
 * rectangle. Kinds 1–3 and 7–12 have dedicated branches; any other value falls through to the face
 * drawn at the end. DockDice and CityArt only clear their mesh.
 */
using UnityEngine;
using UnityEngine.UI;
namespace Jaltador
{
    public sealed class GameGlyph:MaskableGraphic
    {
        /// <summary>
        /// Unity reruns OnPopulateMesh only when the graphic is marked dirty, so assigning Kind by
        /// itself does not redraw.
        /// </summary>
        public int Kind;
        void Line(VertexHelper v, Vector2 a, Vector2 b, float thickness)
        {
            // n is the perpendicular of b−a scaled to thickness, so the quad is 2·thickness wide
            // and centred on the segment. i is read before adding so the triangle indices point at
            // these four vertices. If a equals b, n is zero and the quad collapses.
            Vector2 n=new Vector2(-(b-a).y,(b-a).x).normalized*thickness;int i=v.currentVertCount;
            v.AddVert(a-n,color,Vector2.zero);v.AddVert(a+n,color,Vector2.zero);v.AddVert(b+n,color,Vector2.zero);v.AddVert(b-n,color,Vector2.zero);
            v.AddTriangle(i,i+1,i+2);v.AddTriangle(i,i+2,i+3);
        }
        void Circle(VertexHelper v,Vector2 center,float radius,float thickness)
        {
            // Neighbouring chords differ by 11.25°. Their quads simply overlap at the joints, with
            // no mitring.
            const int segments=32;
            for(int i=0;i<segments;i++)
            {
                float a=i*Mathf.PI*2/segments,b=(i+1)*Mathf.PI*2/segments;
                Line(v,center+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*radius,center+new Vector2(Mathf.Cos(b),Mathf.Sin(b))*radius,thickness);
            }
        }
        protected override void OnPopulateMesh(VertexHelper v)
        {
            // Clearing first keeps this mesh from mixing with leftover vertices. Example: a 100×60
            // rect gives r = 25.2 and t ≈ 1.39. Offsets up to ±0.9 then stay within 0.378 of the
            // short side from the centre.
            v.Clear();float r=Mathf.Min(rectTransform.rect.width,rectTransform.rect.height)*.42f;Vector2 c=rectTransform.rect.center;float t=r*.055f;
            if(Kind>=9&&Kind<=12)
            {
                if(Kind==9)
                {
                    // The last point repeats the first, so the loop below, which joins p[i-1] to
                    // p[i], closes the outline.
                    Vector2[] p={new Vector2(-.8f,-.7f),new Vector2(-.8f,.1f),new Vector2(0,.8f),new Vector2(.8f,.1f),new Vector2(.8f,-.7f),new Vector2(-.8f,-.7f)};
                    for(int i=1;i<p.Length;i++)Line(v,c+p[i-1]*r,c+p[i]*r,t);
                    Line(v,c+new Vector2(-.2f,-.7f)*r,c+new Vector2(-.2f,-.1f)*r,t);Line(v,c+new Vector2(.2f,-.7f)*r,c+new Vector2(.2f,-.1f)*r,t);
                }else if(Kind==11)
                {
                    Vector2[] p={new Vector2(-.8f,.65f),new Vector2(.8f,.65f),new Vector2(.8f,-.35f),new Vector2(0,-.35f),new Vector2(-.5f,-.8f),new Vector2(-.5f,-.35f),new Vector2(-.8f,-.35f),new Vector2(-.8f,.65f)};
                    for(int i=1;i<p.Length;i++)Line(v,c+p[i-1]*r,c+p[i]*r,t);
                }else for(int i=0;i<3;i++){float y=(i-1)*.5f;Line(v,c+new Vector2(-.65f,y)*r,c+new Vector2(.65f,y)*r,t);if(Kind==10)Circle(v,c+new Vector2(-.9f,y)*r,.06f*r,t);}
                return;
            }
            if(Kind==8)
            {
                // Stroke widths in this figure range from 1.2 to 3 times the base thickness.
                Line(v,c+new Vector2(-.9f,-.9f)*r,c+new Vector2(-.9f,.9f)*r,t*1.2f);
                Line(v,c+new Vector2(-.9f,.9f)*r,c+new Vector2(-.4f,.9f)*r,t*1.2f);
                Circle(v,c+new Vector2(.15f,.62f)*r,.19f*r,t*1.5f);
                Line(v,c+new Vector2(.10f,.38f)*r,c+new Vector2(-.12f,-.16f)*r,t*3);
                Line(v,c+new Vector2(.06f,.26f)*r,c+new Vector2(.55f,.12f)*r,t*1.5f);
                Line(v,c+new Vector2(.55f,.12f)*r,c+new Vector2(.80f,.40f)*r,t*1.5f);
                Line(v,c+new Vector2(.02f,.22f)*r,c+new Vector2(-.55f,.04f)*r,t*1.5f);
                Line(v,c+new Vector2(-.12f,-.16f)*r,c+new Vector2(.44f,-.38f)*r,t*1.8f);
                Line(v,c+new Vector2(.44f,-.38f)*r,c+new Vector2(.63f,-.85f)*r,t*1.8f);
                Line(v,c+new Vector2(-.12f,-.16f)*r,c+new Vector2(-.35f,-.68f)*r,t*1.8f);
                Line(v,c+new Vector2(-.35f,-.68f)*r,c+new Vector2(-.74f,-.48f)*r,t*1.8f);
                return;
            }
            if(Kind==7)
            {
                Circle(v,c,r*.7f,t*2);Circle(v,c,r*.27f,t);
                // Eight spokes, 45° apart, run from 0.65r out to r, so they cross the outer ring
                // drawn at 0.7r.
                for(int i=0;i<8;i++){float a=i*Mathf.PI/4;Vector2 d=new Vector2(Mathf.Cos(a),Mathf.Sin(a));Line(v,c+d*r*.65f,c+d*r,t*2);}
                return;
            }
            if(Kind==1)
            {
                Line(v,c+new Vector2(-.7f,0)*r,c+new Vector2(-.15f,-.5f)*r,t*1.6f);
                Line(v,c+new Vector2(-.15f,-.5f)*r,c+new Vector2(.8f,.6f)*r,t*1.6f);
                return;
            }
            if(Kind==2)
            {
                Line(v,c+Vector2.one*r*.6f,c-Vector2.one*r*.6f,t*1.6f);
                Line(v,c+new Vector2(-1,1)*r*.6f,c+new Vector2(1,-1)*r*.6f,t*1.6f);
                return;
            }
            if(Kind==3)
            {
                Circle(v,c,r*.85f,t);
                Line(v,c,c+Vector2.up*r*.6f,t);
                Line(v,c,c+Vector2.right*r*.5f,t);
                return;
            }
            // This is reached by every Kind not handled above, including 0, 4, 5, 6, negatives and
            // values over 12.
            Circle(v,c,r*.85f,t);
            Circle(v,c+new Vector2(-.3f,.25f)*r,r*.055f,t);Circle(v,c+new Vector2(.3f,.25f)*r,r*.055f,t);
            if(Kind==6){Line(v,c+new Vector2(-.5f,.5f)*r,c+new Vector2(-.13f,.3f)*r,t);Line(v,c+new Vector2(.5f,.5f)*r,c+new Vector2(.13f,.3f)*r,t);}
            // Kind 4 puts the mouth's middle point lowest, at −0.5. Every other Kind, 6 included,
            // takes the else branch, where the middle point sits above the ends.
            if(Kind==4){Line(v,c+new Vector2(-.4f,-.25f)*r,c+new Vector2(0,-.5f)*r,t);Line(v,c+new Vector2(0,-.5f)*r,c+new Vector2(.4f,-.25f)*r,t);}
            else{Line(v,c+new Vector2(-.4f,-.45f)*r,c+new Vector2(0,-.25f)*r,t);Line(v,c+new Vector2(0,-.25f)*r,c+new Vector2(.4f,-.45f)*r,t);}
        }
    }
    /// <summary>
    /// Named values for GameGlyph.Kind: Clock is the clock face, Key the figure leaving through a
    /// door.
    /// </summary>
    public static class GlyphKind{public const int Clock=3;public const int Key=8;}
    /// <summary>
    /// The dock's die. Its art is missing, so it draws nothing.
    /// </summary>
    public sealed class DockDice:MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v){v.Clear();}
    }
    /// <summary>
    /// The city illustration shown when there is no hero texture. Its art is missing, so it draws
    /// nothing.
    /// </summary>
    public sealed class CityArt:MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v){v.Clear();}
    }
}
