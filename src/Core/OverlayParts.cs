/*
 * Hides UI transforms by zeroing the alpha of a CanvasGroup, adding one when the target lacks it,
 * and can also block raycasts and interaction. Alpha hides go through one static SharedHides keyed
 * by target and held per OverlayParts instance, while blocking is recorded in each instance's
 * journal. Restore undoes the journal and then releases this instance's holds. Groups this class
 * added are tracked so Teardown can destroy them after clearing the shared state.
 */
namespace CyriBex.Core;

using System; using System.Collections.Generic;
using TMPro; using CyriBex.UI; using UnityEngine; using UnityEngine.UI;
internal sealed class OverlayParts
{
    static CanvasGroup Group(Transform target)
    {var group=target.GetComponent<CanvasGroup>();if(group!=null)return group;group=target.gameObject.AddComponent<CanvasGroup>();
        // Destroyed groups compare equal to null under Unity, so they are pruned before the new
        // group is recorded.
        Added.RemoveAll(g=>g==null);Added.Add(group);return group;}
    readonly PresentationJournal _reach=new PresentationJournal();
    /// <summary>
    /// The first delegate saves the old alpha and zeroes it, the second zeroes it again if it
    /// changed, and the third puts a saved alpha back only when a group still exists, without
    /// adding one.
    /// </summary>
    static readonly SharedHides<Transform,float> Shared=new SharedHides<Transform,float>(
        target=>{var g=Group(target);var alpha=g.alpha;g.alpha=0f;return alpha;},
        target=>{var g=Group(target);if(g.alpha!=0f)g.alpha=0f;},
        (target,alpha)=>{var g=target.GetComponent<CanvasGroup>();if(g!=null)g.alpha=alpha;},
        target=>target!=null);
    static readonly List<CanvasGroup> Added=new List<CanvasGroup>();
    public void Hide(Transform target){if(target!=null)Shared.Hold(target,this);}
    public void Block(Transform target)
    {if(target==null)return;Hide(target);var group=Group(target);var rays=group.blocksRaycasts;var interactable=group.interactable;
        // The flags are captured before being cleared; the undo looks the group up again and does
        // nothing for a destroyed target or a removed group.
        _reach.Hide(target,delegate(){var current=target!=null?target.GetComponent<CanvasGroup>():null;if(current==null)return;current.blocksRaycasts=rays;current.interactable=interactable;},delegate(){var current=Group(target);current.blocksRaycasts=false;current.interactable=false;});}
    public void Restore(){_reach.Restore();Shared.Release(this);}
    internal static void Gone(Transform target){if(target!=null)Shared.Drop(target);}
    internal static void Teardown()
    {Shared.Clear();foreach(var group in Added)if(group!=null)UnityEngine.Object.Destroy(group);Added.Clear();}
    public static TMP_Text Title(Transform parent,string name,string value,float size)
    {var root=Parts.Rect(name,parent);Parts.Row(root.gameObject,10f,TextAnchor.MiddleCenter); var icon=Parts.Flat("CyriBex.TitleMark",root);var slot=PanelLook.TitleRow;slot.Fill(icon);
        // These values are assigned after StyleText, so they are the ones left in place.
        icon.color=Theme.Heading;Parts.Size(icon.gameObject,slot.Width,slot.Height); var text=Kit.Label(root,"Title",value);Theme.StyleText(text,TextRole.WindowTitle);text.fontSize=size;text.color=Theme.Heading;text.alignment=TextAlignmentOptions.Center;return text;}
}
