/*
 * Keeps extra inventory items in the plain save format by splitting them into stack-sized pieces
 * stored in vanilla cells, each tagged with its origin. Lay decides all or nothing for each
 * record, placing it in rows from the floor row down to LastRow, in free bag cells, or keeping it
 * out. It writes a tag for each piece. Rejoin reads those tags back and merges pieces into their
 * original records. Distinct makes record ids unique against names already in use.
 */
namespace CyriBex.Core;

using System; using System.Collections.Generic; using System.Globalization; using System.Linq;
/// <summary>
/// Visible overflow stays in vanilla's eight-wide rows, wrapping below the live floor.
/// </summary>
public static class PlainSaveRules
{
    /// <summary>
    /// X,Y is the record's own cell, SavedX,SavedY is the cell its piece was written to, and Group
    /// is the record id.
    /// </summary>
    public sealed class Tag { public int X,Y,SavedX,SavedY; public string Group; }
    public enum Place { Kept,Below,Bag }
    public const string TagKey="mw.inventory.extra";
    public const string RowsKey="invrows";
    /// <summary>
    /// Any integer text is returned as is, unclamped; anything else, including null, becomes "4".
    /// </summary>
    public static string RowsValue(string saved){int rows;return int.TryParse(saved,NumberStyles.Integer,CultureInfo.InvariantCulture,out rows)?saved:4.ToString(CultureInfo.InvariantCulture);}
    public static bool Writable(bool buildable,bool cyriBexOnly){return buildable&&!cyriBexOnly;}
    public static Place Target(bool writable,bool droppable){return writable?(droppable?Place.Below:Place.Bag):Place.Kept;}
    /// <summary>
    /// Cells are keyed with the row in the high 32 bits and the column in the low bits. Unused
    /// cells come back row by row, at most eight columns wide.
    /// </summary>
    public static List<KeyValuePair<int,int>> FreeCells(IEnumerable<OverflowRules.Record> visible,int columns,int rows)
    {var used=new HashSet<long>(visible.Select(r=>((long)r.Y<<32)|(uint)r.X));var cells=new List<KeyValuePair<int,int>>();for(int y=0;y<rows;y++)for(int x=0;x<Math.Min(Columns,columns);x++)if(!used.Contains(((long)y<<32)|(uint)x))cells.Add(new KeyValuePair<int,int>(x,y));return cells;}
    public static int FloorRow(int nativeRows) {return Math.Max(MinRows,Math.Min(MaxRows,nativeRows));}
    public const int Columns=8,MinRows=4,MaxRows=9,LastRow=254;
    /// <summary>
    /// Tag 3,10,5,12 with group "a" gives "3:10:5:12:a".
    /// </summary>
    public static string Write(Tag tag){return string.Join(":",new[]{tag.X,tag.Y,tag.SavedX,tag.SavedY}.Select((int v)=>v.ToString(CultureInfo.InvariantCulture)))+":"+tag.Group;}
    public static bool TryRead(string text,out Tag tag)
    {tag=null;var parts=text==null?new string[0]:text.Split(new[]{':'},5);if(parts.Length!=5||parts[4].Length==0||parts[4].Length>128)return false;
        // NumberStyles.None accepts digits only, so signs and spaces fail, and values above
        // LastRow are rejected.
        int[] values=new int[4];for(int i=0;i<4;i++)if(!int.TryParse(parts[i],NumberStyles.None,CultureInfo.InvariantCulture,out values[i])||values[i]>LastRow)return false;
        tag=new Tag{X=values[0],Y=values[1],SavedX=values[2],SavedY=values[3],Group=parts[4]};return true;}
    /// <summary>
    /// A tag counts only where the item still sits in the cell it was saved to, inside the eight
    /// columns.
    /// </summary>
    public static bool Honored(Tag tag,int x,int y){return tag!=null&&tag.SavedX==x&&tag.SavedY==y&&x<Columns;}
    public sealed class Layout { public readonly List<OverflowRules.Record> Pieces=new(),Kept=new(); }
    public static Layout Lay(IEnumerable<OverflowRules.Record> extras,int floorRow,
        Func<OverflowRules.Record,Place> place,int nativeRecords,
        IEnumerable<KeyValuePair<int,int>> free=null)
    {var layout=new Layout();floorRow=FloorRow(floorRow);long interior=(LastRow-floorRow+1)*Columns;
        long available=Math.Max(0,OverflowRules.MaxRecords-nativeRecords);long interiorUsed=0;
        var bag=free==null?new List<KeyValuePair<int,int>>():free.ToList();int bagUsed=0;
        foreach(var record in extras){var destination=place==null?Place.Kept:place(record);
            // Maximum is clamped to 1..65535; Count 250 with Maximum 100 gives three pieces of
            // 100, 100 and 50.
            int chunk=Math.Max(1,Math.Min(65535,record.Maximum));long count=(record.Count+(long)chunk-1)/chunk;
            // A record is placed whole or kept whole. It stays out if it is empty or marked Kept,
            // or if its pieces exceed the remaining record budget, which all destinations share.
            // It also stays out if its pieces exceed the free cells of its destination.
            if(record.Count<=0||destination==Place.Kept||count>(available-layout.Pieces.Count)||
                count>(destination==Place.Bag?bag.Count-bagUsed:interior-interiorUsed))
                {layout.Kept.Add(record.Copy(record.Count));continue;}
            int remaining=record.Count;
            while(remaining>0)
            {var piece=record.Copy(Math.Min(remaining,chunk));
                if(destination==Place.Bag){piece.X=bag[bagUsed].Key;piece.Y=bag[bagUsed].Value;bagUsed++;}
                else {piece.X=(int)(interiorUsed%Columns);piece.Y=floorRow+(int)(interiorUsed/Columns);interiorUsed++;}
                piece.NativeTag=Write(new Tag{X=record.X,Y=record.Y,SavedX=piece.X,SavedY=piece.Y,Group=record.Id});
                layout.Pieces.Add(piece);
                remaining-=chunk;}}
        return layout;
    }
    public static List<OverflowRules.Record> Rejoin(IEnumerable<KeyValuePair<OverflowRules.Record,Tag>> pieces)
    {var lifted=new List<OverflowRules.Record>();var taken=new HashSet<string>(StringComparer.Ordinal);foreach(var piece in pieces){var tag=piece.Value;
        // A piece merges only with a record of the same group, original cell and data, and only
        // while the total fits in an int.
        var match=lifted.FirstOrDefault(r=>r.Origin==tag.Group&&r.X==tag.X&&r.Y==tag.Y&&r.Data.SequenceEqual(piece.Key.Data)&&!((long)r.Count+piece.Key.Count>int.MaxValue));
        if(match!=null){match.Count+=piece.Key.Count;match.Maximum=Math.Max(match.Maximum,piece.Key.Maximum);}
        else {var restored=piece.Key.Copy(piece.Key.Count);restored.X=tag.X;restored.Y=tag.Y;restored.Offset=0;restored.Origin=tag.Group;restored.Id=tag.Group;
            // A repeated group, for example after an overflowing merge, becomes g#2, g#3 and so
            // on.
            int suffix=2;while(!taken.Add(restored.Id)){restored.Id=tag.Group+"#"+suffix.ToString(CultureInfo.InvariantCulture);suffix++;}
            lifted.Add(restored);}}
        // Origin only served matching, so it is cleared before returning.
        foreach(var item in lifted)item.Origin=null;return lifted;
    }
    public static List<OverflowRules.Record> Distinct(IEnumerable<OverflowRules.Record> lifted,
        IEnumerable<string> taken)
    {var used=new HashSet<string>(taken,StringComparer.Ordinal);
        var distinct=new List<OverflowRules.Record>();foreach(var record in lifted){var copy=record.Copy(record.Count);
            // With taken {a} and two records with id a, the copies become a#2 and a#3.
            int suffix=2;while(!used.Add(copy.Id)){copy.Id=record.Id+"#"+suffix.ToString(CultureInfo.InvariantCulture);suffix++;}
            distinct.Add(copy);}return distinct;}
}
