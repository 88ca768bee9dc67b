using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using CyriBex.Core;

namespace CyriBex.UI
{
 /// Turns an image into the worn-item corner mark and returns an action that restores its previous look.
 public static class EquipMark
 {
  public const float Leg=15.75f;
  public const float Grid=56f;
  public static Action Apply(Image mark,float radius,TMP_Text number){
   var rect=mark.rectTransform;
   // Everything that is changed below is captured first so the returned action can restore it.
   var anchorMin=rect.anchorMin;var anchorMax=rect.anchorMax;var offsetMin=rect.offsetMin;var offsetMax=rect.offsetMax;
   int index=rect.GetSiblingIndex();var sprite=mark.sprite;var type=mark.type;var color=mark.color;float pixels=mark.pixelsPerUnitMultiplier;
   // 15.75/56 = 0.28125 of the parent's width and height, anchored at the top-left corner.
   float share=Leg/Grid;
   rect.anchorMin=new Vector2(0f,1f-share);rect.anchorMax=new Vector2(share,1f);
   rect.offsetMin=rect.offsetMax=Vector2.zero;
   mark.sprite=Shapes.Corner(radius,Leg);mark.type=Image.Type.Simple;mark.pixelsPerUnitMultiplier=1f;
   mark.color=Theme.Worn;mark.raycastTarget=false;
   // Keep the mark beneath the stack number when both share a parent.
   if(number!=null&&number.transform.parent==rect.parent&&number.transform.GetSiblingIndex()<rect.GetSiblingIndex())rect.SetSiblingIndex(number.transform.GetSiblingIndex());
   return ()=>{
    // Does nothing once the image has been destroyed.
    if(mark==null)return;
    rect.anchorMin=anchorMin;rect.anchorMax=anchorMax;rect.offsetMin=offsetMin;rect.offsetMax=offsetMax;
    rect.SetSiblingIndex(index);
    mark.sprite=sprite;mark.type=type;mark.color=color;mark.pixelsPerUnitMultiplier=pixels;
   };
  }
 }
}
