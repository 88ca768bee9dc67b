/*
 * Keeps past selections in order from oldest to newest, and gives small boolean rules for when
 * pointer or keyboard focus previews, takes, fires or lifts a control.
 */
using System;using System.Collections.Generic;

namespace CyriBex.UI
{
 /// Selection memory: taking back the most recent eligible selection also drops everything newer.
 public sealed class FocusHistory<T> where T:class
 {
  readonly List<T> _previous=new List<T>();
  /// <summary>
  /// Remembering an entry already in the list moves it to the newest end, so each selection appears
  /// only once. Null is ignored.
  /// </summary>
  public void Remember(T selection){if(selection==null)return;_previous.Remove(selection);_previous.Add(selection);}
  /// <summary>
  /// Scans from newest to oldest and returns the first eligible entry, removing it and every newer
  /// one. Returns null when none qualifies.
  /// </summary>
  public T Take(Func<T,bool> eligible){for(int i=_previous.Count-1;i>=0;i--){T selection=_previous[i];if(eligible(selection)){_previous.RemoveRange(i,_previous.Count-i);return selection;}}return null;}
  public void Clear()=>_previous.Clear();
 }

 /// Pure predicates for pointer and keyboard focus states.
 public static class FocusRules
 {
  public static bool Preview(bool usable,bool pointer,bool focused)=>usable&&(pointer||focused);
  public static bool Takes(bool usable,bool hasAction)=>usable&&hasAction;
  public static bool Fires(bool usable,bool hasAction)=>Takes(usable,hasAction);
  /// <summary>
  /// Focus always lifts the control, but hover lifts it only when there is no hairline.
  /// </summary>
  public static bool Lifts(bool hover,bool focused,bool hairline)=>focused||(hover&&!hairline);
  public static SlotEdge Edge(bool chosen,bool hit,bool focused)=>SlotMath.Edge(chosen,hit||focused);
 }
}
