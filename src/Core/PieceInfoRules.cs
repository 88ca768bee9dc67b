/*
 * Pure sizing and placement rules for a piece info panel.
 */
namespace CyriBex.Core;

using System;
public static class PieceInfoRules
{
    public const float IconSize=56f, Padding=6f;
    const float MinScale=0.6f;
    public static bool TileOnly(int requirements)
    {return requirements>0;}
    public static bool RequirementVisible(bool slotActive,bool iconActive,bool iconEnabled,bool hasIcon)
    {return slotActive&&iconActive&&iconEnabled&&hasIcon;}
    /// <summary>
    /// Room 45 and height 60 give 0.75; room 30 gives 0.5, raised to 0.6.
    /// </summary>
    public static float FitScale(float room,float height)
    {return height<=0f||room>=height?1f:room<=0f?MinScale:Math.Max(MinScale,room/height);}
    /// <summary>
    /// Returns the rightward shift that clears the slots by gap; left 100, slotsRight 150 and gap
    /// 10 give 60.
    /// </summary>
    public static float ClearLeftPanel(float left,float right,float bottom,
        float slotsLeft,float slotsRight,float slotsTop,float gap)
    {return bottom>=slotsTop+gap||right<=slotsLeft||left>=slotsRight+gap?0f:slotsRight+gap-left;}
}
