using System;
using System.Globalization;
using System.Collections.Generic;

namespace CyriBex.UI
{
 /// Pure button geometry for each size.
 public static class ButtonMath
 {
  public const float Glyph=16f;
  public const float LegacyWidth=144f;
  public const float RowWidth=72f;
  public static float Height(ButtonSize s)=>s==ButtonSize.Large?44f:(s==ButtonSize.Compact?28f:34f);
  public static float PadX(ButtonSize s)=>s==ButtonSize.Large?28f:(s==ButtonSize.Compact?9f:14f);
  public static float FontSize(ButtonSize s)=>s==ButtonSize.Large?18f:(s==ButtonSize.Compact?15f:Glyph);
  public static float Gap(ButtonSize s)=>s==ButtonSize.Compact?6f:7f;
  /// <summary>
  /// Regular size with a 50 wide label and a glyph gives 28+50+16+7 = 101.
  /// </summary>
  public static float Width(ButtonSize s,bool square,float label,bool glyph){
   if(square)return Height(s);
   float value=2f*PadX(s)+Math.Max(0f,label);
   if(glyph)value+=Glyph+(label>0f?Gap(s):0f);// The glyph, plus a gap when a label follows it.
   return value;
  }
 }

 /// Pure geometry for a selectable chip with an optional count.
 public static class ChipMath
 {
  public const float Height=26f;
  public const float Border=1f;
  public const float PadX=10f;
  public const float Gap=6f;
  public const float FontSize=16f;
  public const float CountSize=14f;
  public const float Radius=6f;
  public static float Width(float label,float count)=>2f*PadX+Math.Max(0f,label)+(count>0f?Gap+count:0f);
  /// <summary>
  /// Null gives an empty string; negative counts show as 0.
  /// </summary>
  public static string Count(int? count)=>count.HasValue?Math.Max(0,count.Value).ToString(CultureInfo.InvariantCulture):"";
 }

 /// Geometry of the plate inside an outlined card: inset by the border on every side, never negative.
 public static class PlateMath
 {
  public const float Radius=6f;
  public const float Border=1f;
  public const float Inset=1f;
  public static void Place(float width,float height,out float x,out float y,out float w,out float h)
   {x=Border;y=Border;w=Math.Max(0f,width-2f*x);h=Math.Max(0f,height-2f*y);}
  /// <summary>
  /// False whenever either side is 2 or less, since the plate then has no size.
  /// </summary>
  public static bool Inside(float width,float height)
   {float x,y,w,h;Place(width,height,out x,out y,out w,out h);return width>0&&height>0&&w>0&&h>0&&x>=0&&y>=0&&x+w<=width&&y+h<=height;}
 }

 /// A contiguous row of selector segments, each as wide as its label plus padding.
 public static class SegmentedMath
 {
  public const float Height=26f;
  public const float PadX=10f;
  public const float FontSize=16f;
  public const float Radius=6f;
  public static float SegmentWidth(float label)=>2f*PadX+Math.Max(0f,label);
  public static float Width(IList<float> labels){float width=0f;if(labels!=null)foreach(var label in labels)width+=SegmentWidth(label);return width;}
  // -1 means no valid choice, otherwise the nearest valid index.
  public static int Clamp(int index,int count)=>count<=0?-1:(index<0?0:(index>=count?count-1:index));
  /// <summary>
  /// A boundary belongs to the segment on its right. For labels 30 and 40 the widths are 50 and 60,
  /// so x=50 gives 1; from x=110 on it gives -1.
  /// </summary>
  public static int IndexAt(float x,IList<float> labels){if(labels==null||x<0f)return -1;float left=0f;for(int i=0;i<labels.Count;i++){float width=SegmentWidth(labels[i]);if(x<left+width)return i;left+=width;}return -1;}
  /// <summary>
  /// Stops at the ends instead of wrapping.
  /// </summary>
  public static int Step(int index,int count,int delta)=>Clamp(index+delta,count);
 }

 /// Minus, a fixed-width number and plus. The number slot keeps neighboring controls stable when digits change.
 public static class StepperMath
 {
  public const float ValueWidth=30f;
  public const float ValueSize=16f;
  public const float Gap=6f;
  /// <summary>
  /// When max is below min, min wins.
  /// </summary>
  public static int Clamp(int value,int min,int max){if(max<min)max=min;return value<min?min:(value>max?max:value);}
  public static int Step(int value,int delta,int min,int max){
   // Sum in 64 bits so a large delta cannot overflow.
   long sum=(long)value+delta;if(sum<int.MinValue)sum=int.MinValue;else if(sum>int.MaxValue)sum=int.MaxValue;
   return Clamp((int)sum,min,max);
  }
  public static bool CanDown(int value,int min)=>value>min;
  public static bool CanUp(int value,int max)=>value<max;
  /// <summary>
  /// A 28 wide button with no max button gives 28+6+30+6+28 = 98.
  /// </summary>
  public static float Width(float button,bool max,float maxButton)=>button+Gap+ValueWidth+Gap+button+(max?Gap+maxButton:0f);
 }

 /// Dialog geometry and input rules. The primary action is placed last, rightmost.
 public static class DialogMath
 {
  public const float Width=420f;
  public const float ButtonGap=8f;
  public const float RowGap=10f;
  public const float BodySize=18f;
  public const float CounterSize=14f;
  /// <summary>
  /// Only the first true entry is primary; the others keep their order. For example,
  /// [true,false,false] gives 1, 2, 0.
  /// </summary>
  public static List<int> ButtonOrder(IList<bool> primary){var order=new List<int>();if(primary==null)return order;int at=PrimaryIndex(primary);for(int i=0;i<primary.Count;i++)if(i!=at)order.Add(i);if(at>=0)order.Add(at);return order;}
  public static int PrimaryIndex(IList<bool> primary){if(primary!=null)for(int i=0;i<primary.Count;i++)if(primary[i])return i;return -1;}
  public static string Counter(int length,int max)=>max>0?Math.Max(0,length).ToString(CultureInfo.InvariantCulture)+" / "+max.ToString(CultureInfo.InvariantCulture):"";
  public static bool AtLimit(int length,int max)=>max>0&&length>=max;
  /// <summary>
  /// Cuts at max UTF-16 code units; max 0 or less means no limit.
  /// </summary>
  public static string Limit(string text,int max){text??="";return max>0&&text.Length>max?text.Substring(0,max):text;}
  /// <summary>
  /// When required, whitespace alone is rejected.
  /// </summary>
  public static bool Accepts(string text,int max,bool required){text??="";return (max<=0||text.Length<=max)&&(!required||text.Trim().Length>0);}
 }

 /// A small toast that holds, then fades out on its own.
 public static class ToastMath
 {
  public const float Height=32f;
  public const float PadX=12f;
  public const float Gap=8f;
  public const float FontSize=18f;
  public const float Hold=2.5f;
  public const float Fade=0.4f;
  // Held at full strength for the whole hold, then an exact linear ramp to zero over the fade.
  public static float Alpha(float age,float hold=Hold,float fade=Fade){if(age<=hold)return 1f;if(fade<=0f)return 0f;return Math.Max(0f,1f-(age-hold)/fade);}
  public static bool Done(float age,float hold=Hold,float fade=Fade)=>age>=hold+Math.Max(0f,fade);
  public static float Width(float text,bool glyph)=>2f*PadX+Math.Max(0f,text)+(glyph?ButtonMath.Glyph+Gap:0f);
 }

 /// Height of a menu of text entries at two sizes; any interaction marks an entry as chosen.
 public static class MenuTextMath
 {
  public const float Size=30f;
  public const float LowSize=21f;
  public const float Gap=6f;
  public static bool Chosen(bool hover,bool focused,bool pressed)=>hover||focused||pressed;
  public static float Height(int entries,int lowEntries){
   int total=Math.Max(0,entries)+Math.Max(0,lowEntries);if(total==0)return 0f;
   // Each entry is 1.25 times its size tall. For example, 2 entries and 1 low entry give
   // 75+26.25+12 = 113.25.
   return entries*Size*1.25f+lowEntries*LowSize*1.25f+(total-1)*Gap;
  }
 }

 /// Finite duration text for status rows: seconds below a minute, minutes and seconds below an hour,
 /// then hours and minutes, for example "9 h 39 min".
 public static class DurationText
 {
  public static string Format(float seconds){
   if(float.IsNaN(seconds)||float.IsInfinity(seconds)||seconds<0f)return null;
   // Rounded to hundredths; below a minute only seconds are shown.
   double remaining=Math.Round(seconds,2,MidpointRounding.AwayFromZero);if(remaining<60)return WithUnit(remaining,"s");
   double minutes=Math.Floor(remaining/60);
   // From an hour on, whole hours and the remaining minutes; seconds are dropped.
   if(minutes>=60)return WithUnit(Math.Floor(minutes/60),"h")+Remainder(minutes%60,"min");
   // For example, 90.5 gives "1 min 30.5 s" and 34779 gives "9 h 39 min".
   return WithUnit(minutes,"min")+Remainder(remaining%60,"s");
  }
  static string WithUnit(double value,string unit)=>value.ToString("0.##",CultureInfo.InvariantCulture)+" "+unit;
  static string Remainder(double value,string unit)=>value>0?" "+WithUnit(value,unit):"";
 }
}
