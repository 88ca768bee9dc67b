using System;

namespace CyriBex.Core;

// Placement arithmetic for the heading strip, with no game types in it.
//
// The strip is a window across the middle of the screen showing the marks
// either side of facing. Each mark sits at its real angular offset from wherever
// the player is looking, so turning right slides the strip left under the mark.
public static class CompassMath
{
    public const float Width=600f;

    public const float Body=32f;

    public const float Top=16f;
    public const float TopPad=0f;
    public const float StripHeight=26f;

    public const float BottomPadCalm=18f;

    public const float CompassOnlyHeight=44f;

    /// <summary>
    /// 8/3 px per degree puts 360° at 960 px, so Cut spans 112.5° either side.
    /// </summary>
    public const float PerDegree=8f/3f;
    public const float Cut=300f;       // visible within 300 px of facing
    /// <summary>
    /// Larger than Cut so marks at the edge still show: at 300 px t≈0.882, giving fade≈0.31.
    /// </summary>
    public const float FadeRadius=340f;

    public static readonly string[]Names={"N","NE","E","SE","S","SW","W","NW"};

    public const float FaceWindow=22.5f;

    /// <summary>
    /// 32 marks are 11.25° apart.
    /// </summary>
    public const int Marks=32;

    /// <summary>
    /// Plank outline spans x 2–468 and y 0–32 (Body); Inlay sits about 4 px inside it.
    /// </summary>
    public static readonly float[]Plank={14,0,456,0,468,16,456,32,14,32,2,16};
    public static readonly float[]Inlay={20,4,450,4,460,16,450,28,20,28,10,16};

    public const float LineY=4f;
    public const float LineWidth=1f;
    public const float Tick=5f;
    public const float NameTick=5f;

    public static float TickHeight(int mark)=>Named(mark)?NameTick:Tick;

    public const float SpearWidth=14f;
    public const float SpearHeight=9f;
    public const float SpearRaise=6f;
    public static readonly float[]Spear={0,0,14,0,7,9};

    // Signed angle from the current yaw to a mark, in [-180,180).
    public static float Delta(float yaw,float mark)
    {
        // C# % keeps the dividend's sign, so d lies in (-360,360) before folding. Yaw 10 and mark
        // 350 give 340, folded to -20.
        float d=(mark-yaw)%360f;
        if(d>=180f)d-=360f;
        if(d<-180f)d+=360f;
        return d;
    }

    /// <summary>
    /// A delta of -20° places the mark at -53.3 px.
    /// </summary>
    public static float X(float yaw,float mark)=>Delta(yaw,mark)*PerDegree;

    public static bool Visible(float x)=>Math.Abs(x)<Cut;

    // Cubic falloff, not linear. Near marks at full strength.
    public static float Fade(float x)
    {
        float t=Math.Abs(x)/FadeRadius;
        return Math.Max(0f,1f-t*t*t);
    }

    /// <summary>
    /// 22.5° is half the 45° between names, so at most one name counts as faced.
    /// </summary>
    public static bool Facing(float delta)=>Math.Abs(delta)<FaceWindow;

    // True when a cached value has moved away from the value it was drawn at.
    public static bool Changed(float cached,float now,float eps)=>
        !(Math.Abs(cached-now)<=eps);

    // Every fourth mark is named: eight names across thirty-two marks.
    public static bool Named(int mark)=>mark%4==0;

    public static bool Cardinal(int mark)=>mark%8==0;
    public static string Name(int mark)=>Names[((mark/4)%Names.Length)];
    public static float NameSize(int mark)=>13f;

    /// <summary>Signed distance from a point to a convex polygon: negative inside.</summary>
    public static float Signed(float[]poly,float px,float py)
    {
        int n=poly.Length/2;
        float area=0f;
        for(int i=0;i<n;i++)
        {
            int j=(i+1)%n;
            area+=poly[i*2]*poly[j*2+1]-poly[j*2]*poly[i*2+1];
        }
        // Shoelace sign gives the winding, so normals point outward in either orientation.
        float cw=area>0f?1f:-1f;
        float m=float.NegativeInfinity;
        for(int i=0;i<n;i++)
        {
            int j=(i+1)%n;
            float ex=poly[j*2]-poly[i*2];
            float ey=poly[j*2+1]-poly[i*2+1];
            float len=(float)Math.Sqrt(ex*ex+ey*ey);
            float nx=cw*ey/len;
            float ny=-cw*ex/len;
            float d=nx*(px-poly[i*2])+ny*(py-poly[i*2+1]);
            // Keeps the largest edge distance: negative inside, zero on the boundary.
            if(d>m)m=d;
        }
        return m;
    }

    static float Clamp01(float v){return v<0f?0f:(v>1f?1f:v);}

    // One-sided: colour at or past the boundary, transparent outside.
    public static float Fill(float[]poly,float px,float py)
    {
        // Half-pixel offset gives a one-pixel ramp: full at s ≤ -0.5, clear at s ≥ 0.5.
        return Clamp01(0.5f-Signed(poly,px,py));
    }

    // Width about and inside the boundary: colour reaches `width` in from the edge.
    public static float Ring(float[]poly,float width,float px,float py)
    {
        float s=Signed(poly,px,py);
        // Outer ramp as in Fill times an inner cut-off; with width 2 colour lies where -2.5 < s <
        // 0.5.
        return Clamp01(0.5f-s)*Clamp01(0.5f+s+width);
    }

    // Centred on the boundary.
    public static float Stroke(float[]poly,float width,float px,float py)
    {
        // Full where |s| ≤ width/2 - 0.5, clear where |s| ≥ width/2 + 0.5.
        return Clamp01(width*0.5f+0.5f-Math.Abs(Signed(poly,px,py)));
    }
}
