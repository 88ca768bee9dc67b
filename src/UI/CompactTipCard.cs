/*
 * Builds an item tooltip inside a background rect, with a main stack for the header, stat rows and
 * details. When a comparison item is given, a second card is built too; it sits outside the layout
 * and is placed beside the main stack. Draw builds both headers first, then Stats makes the stat
 * cells of both cards in one pass so paired stats share a column width and row height, then
 * Details adds bonuses, enchantments, sockets and footer to each card. After a forced layout
 * rebuild the two headers are given the same height so the stat rows line up. Text starts with
 * rich text off, and it is turned back on only where Escape and Colored have built the markup.
 */
using System; using System.Collections.Generic; using TMPro; using UnityEngine; using UnityEngine.UI; using CyriBex.Core;
namespace CyriBex.UI
{
 /// The compact item tooltip: one stack holding the header, the stat rows, bonus details, sockets and footer, with an optional comparison card beside it.
 internal static class CompactTipCard
 {
  const float Width=370f;
  const float MaxComparisonWidth=460f;
  const float ColumnGap=12f;
  const float StatGap=4f;
  const float ContentWidth=338f;
  internal static void Draw(RectTransform background,ItemTooltip item,ItemTooltip comparison){
   // The theme color with alpha forced to 1 makes the tooltip opaque, and the comparison card
   // reuses the same color.
   Color tip=Theme.Tip; tip.a=1f;
   ItemTipFrame.Prepare(background,tip);
   var main=TipParts.Stack(background,"CyriBex.Tip",false,3f,null);
   var mainHeader=Header(main,item);RectTransform cardRoot=null;RectTransform comparisonHeader=null;
   if(comparison!=null){cardRoot=TipParts.Card(background,"CyriBex.Tip.Compare",Width);
    // The second card stays out of the parent layout; ItemTipFrame.PlaceCompare positions it.
    cardRoot.GetComponent<LayoutElement>().ignoreLayout=true;cardRoot.GetComponent<Image>().color=tip;cardRoot.GetComponent<VerticalLayoutGroup>().spacing=3f;
    // With no layout parent to size it, the card sizes itself to its preferred width and height.
    var fit=cardRoot.gameObject.AddComponent<ContentSizeFitter>();fit.horizontalFit=fit.verticalFit=ContentSizeFitter.FitMode.PreferredSize;
    comparisonHeader=Header(cardRoot,comparison);}
   // Stats returns the content width, which is 338 unless a comparison widened it. That width is
   // used for the main stack and, plus 32, for the comparison card.
   var stats=Stats(main,item,cardRoot,comparison);TipParts.Size(main,0f,stats,0f);Details(main,item);
   if(cardRoot!=null){TipParts.Size(cardRoot,0f,stats+32f,0f);Details(cardRoot,comparison);}
   // Every graphic, inactive ones included, stops receiving pointer raycasts.
   foreach(var child in background.GetComponentsInChildren<Graphic>(true))child.raycastTarget=false;
   // The header heights below are only current after this rebuild.
   LayoutRebuilder.ForceRebuildLayoutImmediate(background);
   if(cardRoot==null)return;
   LayoutRebuilder.ForceRebuildLayoutImmediate(cardRoot);
   // Give both headers the taller height so the stat rows of the two cards line up.
   if(mainHeader.rect.height<comparisonHeader.rect.height){
    TipParts.Size(mainHeader,0f,0f,comparisonHeader.rect.height);
    LayoutRebuilder.ForceRebuildLayoutImmediate(background);
   }else if(comparisonHeader.rect.height<mainHeader.rect.height){
    TipParts.Size(comparisonHeader,0f,0f,mainHeader.rect.height);
    LayoutRebuilder.ForceRebuildLayoutImmediate(cardRoot);
   }
   ItemTipFrame.PlaceCompare(background);
  }
  /// <summary>
  /// Returns the outer "Heading" stack rather than the inner row, so the height matching in Draw
  /// includes the context line.
  /// </summary>
  static RectTransform Header(Transform parent,ItemTooltip tip){
   float context=Theme.TextSize(TextRole.Meta),head=Theme.TextSize(TextRole.Subheading);
   var card=TipParts.Stack(parent,"Heading",false,3f,null);
   if(!string.IsNullOrEmpty(tip.Context))Label(card,"Comparison context",tip.Context,context,Theme.Faint,true);
   var header=TipParts.Stack(card,"Header",true,8f,null);
   if(tip.Icon!=null){
    var well=TipParts.Stack(header,"Icon",false,0f,new RectOffset(4,4,4,4));
    HudShell.Box(well,Theme.Slot,Theme.Line,Theme.Radius,1f);
    TipParts.Size(well,0f,44f,44f).minWidth=44f;Icon(well,"Item icon",tip.Icon,Color.white,36f);
   }
   var titles=TipParts.Stack(header,"Titles",false,1f,null);TipParts.Size(titles,1f,0f,0f);
   // For example, Quality 3 appends " ★3", while zero or less appends nothing.
   string quality=tip.Quality>0?" ★"+tip.Quality:"";
   Label(titles,"Item name",tip.Name+quality,head,Theme.ItemName,true);
   var attributes=new List<string>(4);
   if(!string.IsNullOrEmpty(tip.Rarity))attributes.Add(tip.RarityColor.HasValue?Colored(tip.Rarity,tip.RarityColor.Value):Escape(tip.Rarity));
   if(!string.IsNullOrEmpty(tip.Kind))attributes.Add(Escape(tip.Kind));
   if(!string.IsNullOrEmpty(tip.Hands))attributes.Add(Escape(tip.Hands));
   // A weight difference under 0.05 in magnitude is left out. A negative difference (lighter) is
   // colored Good and a positive one Bad.
   if(tip.ShowWeight){var weight=Escape(ItemTooltipNative.Weight(tip.Weight));if(Math.Abs(tip.WeightComparison)>=0.05f)weight+=" "+Colored(ItemTooltipText.Signed(tip.WeightComparison)+" kg",tip.WeightComparison<0f?Theme.Good:Theme.Bad);attributes.Add(weight);}
   // Label turns rich text off, so it is turned back on here because every part is escaped or
   // colored first.
   Label(titles,"Item details",string.Join(" · ",attributes),context,Theme.TextDim,true).richText=true;
   return card;
  }
  /// <summary>
  /// Builds and measures every stat cell for both cards, then packs them into rows. Width starts at
  /// 338, and with a comparison it grows to fit the widest pair as twin columns. Height is the
  /// tallest label of any stat, and it is applied to every cell only when comparing.
  /// </summary>
  static float Stats(Transform main,ItemTooltip item,Transform card,ItemTooltip comparison){
   var pairs=new List<(RectTransform Hovered,RectTransform Worn,float Required)>();
   float body=Theme.TextSize(TextRole.List),small=Theme.TextSize(TextRole.Meta),width=ContentWidth,height=0f;
   foreach(var pair in StatPairs(item.Stats,comparison?.Stats)){
    var first=Stat(main,pair.Hovered,body,small,out float firstWidth,ref height);
    var second=Stat(card,pair.Worn,body,small,out float secondWidth,ref height);
    float required=Math.Max(firstWidth,secondWidth);pairs.Add((first,second,required));
    if(card!=null)width=ComparisonContentWidth(width,required);
   }
   if(pairs.Count==0)return width;
   Divider(main);if(card!=null)Divider(card);
   RectTransform mainRow=null,cardRow=null;
   foreach(var pair in pairs){
    // Example at width 338: a half column is 163, so a stat needing 150 gets 163 and shares a row,
    // while one needing 200 takes the full 338.
    float childWidth=StatWidth(pair.Required,width);bool fullRow=childWidth==width;
    // A full-width stat always starts a new row, which leaves any open half row with one cell. The
    // card row is started alongside, so both cards get identical rows.
    if(mainRow==null||fullRow){
     mainRow=TipParts.Stack(main,"Stat row",true,ColumnGap,null);
     if(card!=null)cardRow=TipParts.Stack(card,"Stat row",true,ColumnGap,null);
    }
    AddStat(mainRow,pair.Hovered,childWidth,card==null?0f:height);
    if(card!=null)AddStat(cardRow,pair.Worn,childWidth,height);
    // The row is closed after one full-width stat or two half stats.
    if(fullRow||mainRow.childCount==2)mainRow=null;
   }
   return width;
  }
  /// <summary>
  /// Pairs each hovered stat with the first unmatched worn stat that has the same Key, and consumes
  /// it so duplicate keys pair in order. Worn stats left over come last with a null hovered side.
  /// hovered must not be null, but worn may be.
  /// </summary>
  internal static IEnumerable<(TooltipStat Hovered,TooltipStat Worn)> StatPairs(List<TooltipStat> hovered,List<TooltipStat> worn){
   var unmatched=worn==null?new List<TooltipStat>():new List<TooltipStat>(worn);
   foreach(var stat in hovered){
    int index=unmatched.FindIndex(other=>other.Key==stat.Key);var comparison=index<0?null:unmatched[index];
    if(index>=0)unmatched.RemoveAt(index);
    yield return(stat,comparison);
   }
   foreach(var stat in unmatched)yield return(null,stat);
  }
  static void AddStat(RectTransform row,RectTransform cell,float width,float height){
   // A missing side gets an empty placeholder of the same size, so both cards keep their columns
   // aligned.
   if(cell==null)cell=Parts.Rect("Empty stat",row);else cell.SetParent(row,false);
   TipParts.Size(cell,0f,width,height).minWidth=width;
  }
  static void Details(Transform root,ItemTooltip tip){
   float small=Theme.TextSize(TextRole.Meta);
   if(tip.Bonuses.Count>0||tip.Enchantments.Count>0)Divider(root);
   foreach(var bonus in tip.Bonuses)Bonus(root,bonus.Name,bonus.Effect,small);
   // A small gap separates runs of enchantments with different colors.
   string previous=null;
   foreach(var bonus in tip.Enchantments){
    if(previous!=null&&previous!=bonus.Color)TipParts.Gap(root,2f);
    previous=bonus.Color;
    var row=TipParts.Stack(root,"Enchantment",true,6f,null);
    // The color is stored without '#'. A value that fails to parse leaves the row without a
    // swatch.
    if(ColorUtility.TryParseHtmlString("#"+bonus.Color,out var pigment))Kit.Swatch(row).color=pigment;
    // Zero minimum and preferred width let the text shrink to the space beside the swatch and wrap
    // there.
    var line=TipParts.Size(Bonus(row,bonus.Name,bonus.Effect,small),1f,0f,0f);line.minWidth=line.preferredWidth=0f;
   }
   // Gems are listed first, then one entry for empty sockets, worded for one or for a count.
   if(tip.EmptySockets>0||tip.Gems.Count>0){var row=TipParts.Stack(root,"Sockets",true,5f,null);Icon(row,"Socket",Glyphs.Get("diamond"),Theme.TextDim,small);var items=new List<string>(tip.Gems);if(tip.EmptySockets>0)items.Add(tip.EmptySockets==1?Lang.T("core.tooltip_socket_empty","1 empty socket"):Lang.T("core.tooltip_sockets_empty","{0} empty sockets",tip.EmptySockets));
    TipParts.Size(Label(row,"Socket state",string.Join(" · ",items),small,Theme.TextDim,true),1f,0f,0f);}
   if(tip.Footer.Count>0){TipParts.Gap(root,2f);Label(root,"Footer",string.Join(" · ",tip.Footer),small,Theme.Faint,true);}
   if(!string.IsNullOrEmpty(tip.AppendedText))Label(root,"Appended tooltip",tip.AppendedText,small,Theme.TextDim,true);
  }
  static TextMeshProUGUI Bonus(Transform parent,string name,string effect,float size){
   string text=string.IsNullOrEmpty(name)?Escape(effect):Escape(name)+(string.IsNullOrEmpty(effect)?"":"  "+Colored(effect,Theme.TextDim));
   var label=Label(parent,"Bonus",text,size,Theme.Text,true);label.richText=true;return label;
  }
  /// <summary>
  /// Example: required 200 gives a span of 412, so the width grows from 338 to 412. Required 210
  /// gives 432, which is over 428, so the width stays as it is.
  /// </summary>
  internal static float ComparisonContentWidth(float current,float required){
   float span=2f*required+ColumnGap;
   // Twin columns wider than this do not fit; keep the current width.
   if(span>428f)return current;
   return Math.Max(current,span);
  }
  /// <summary>
  /// Returns half the width when the required width fits, otherwise the full width. Stats detects
  /// full rows by comparing the result with contentWidth.
  /// </summary>
  internal static float StatWidth(float required,float contentWidth=ContentWidth){
   float twin=(contentWidth-ColumnGap)/2f;
   return required<=twin?twin:contentWidth;
  }
  static RectTransform Stat(Transform root,TooltipStat stat,float body,float small,out float required,ref float height){
   required=0f;if(stat==null)return null;
   var row=TipParts.Stack(root,"Stat",true,StatGap,null);
   TipParts.Size(Label(row,"Label",stat.Label,body,Theme.TextDim,false),1f,0f,0f);
   // A tinted value is Good when "Amount > 0" matches HigherIsBetter, and zero counts as not
   // positive.
   var color=stat.Tinted?(stat.Amount>0f==stat.HigherIsBetter?Theme.Good:Theme.Bad):Theme.Text;
   Label(row,"Value",stat.Value,body,color,false);
   if(!string.IsNullOrEmpty(stat.Range))Label(row,"Skill range",stat.Range,small,Theme.TextDim,false);
   // A comparison delta takes precedence. The upgrade percentage appears only when the delta is
   // under 0.005 and the change is at least 0.5, rounded away from zero, so 2.5 shows as 3.
   if(Math.Abs(stat.Comparison)>=0.005f){bool good=(stat.Comparison>0f)==stat.HigherIsBetter;Label(row,"Comparison",ItemTooltipText.Signed(stat.Comparison)+stat.Unit,small,good?Theme.Good:Theme.Bad,false);}
   else if(Math.Abs(stat.Change)>=0.5f)Label(row,"Upgrade",ItemTooltipText.Signed((float)Math.Round(stat.Change,MidpointRounding.AwayFromZero))+"%",small,stat.Change>0f?Theme.Good:Theme.Bad,false);
   // The gaps between children plus each label's width, e.g. three labels of 100, 40 and 30 need
   // 2*4+170 = 178.
   required=StatGap*(row.childCount-1);
   for(int child=0;child<row.childCount;child++){var label=row.GetChild(child).GetComponent<TMP_Text>();required+=Parts.Width(label);height=Math.Max(height,label.preferredHeight);}
   return row;
  }
  static void Divider(Transform root){var rule=Parts.Flat("Divider",root);rule.color=Theme.Line;TipParts.Size(rule,1f,0f,1f);}
  static void Icon(Transform parent,string name,Sprite sprite,Color color,float size){var image=Parts.Flat(name,parent);image.sprite=sprite;image.preserveAspect=true;image.color=color;TipParts.Size(image,0f,size,size).minWidth=size;}
  /// <summary>
  /// Rich text is off by default so item strings show literally.
  /// </summary>
  static TextMeshProUGUI Label(Transform parent,string name,string value,float size,Color color,bool wrap=true){var label=TipParts.Label(parent,name,value,size,color,false,false,wrap,TextAlignmentOptions.MidlineLeft);label.richText=false;return label;}
  /// <summary>
  /// Angle brackets become look-alike marks, so escaped text cannot form markup tags.
  /// </summary>
  static string Escape(string text)=>(text??"").Replace("<","‹").Replace(">","›");
  static string Colored(string text,Color color)=>"<color=#"+ColorUtility.ToHtmlStringRGB(color)+">"+Escape(text)+"</color>";
 }
}
