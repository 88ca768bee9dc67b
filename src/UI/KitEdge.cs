/*
 * Draws an edge glow inside the rect: a band along all four sides that fades from the graphic's
 * colour at the outer edge to clear at the inner edge.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using CyriBex.Core;

namespace CyriBex.UI
{
    internal sealed class KitEdge : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect r = rectTransform.rect;
            // The band is 9% of the shorter side, so a 100 by 40 rect gets a 3.6 unit band.
            float band = Mathf.Min(r.width, r.height) * 0.09f;
            Vector2[] outer = { new Vector2(r.xMin, r.yMin), new Vector2(r.xMin, r.yMax),
                new Vector2(r.xMax, r.yMax), new Vector2(r.xMax, r.yMin) };
            Vector2[] inner = { new Vector2(r.xMin + band, r.yMin + band), new Vector2(r.xMin + band, r.yMax - band),
                new Vector2(r.xMax - band, r.yMax - band), new Vector2(r.xMax - band, r.yMin + band) };
            for (int i = 0; i < 4; i++)
            {
                int next = (i + 1) % 4;
                // Each side is its own quad joining two outer corners to the matching inner ones,
                // with indices offset from the current vertex count.
                int start = mesh.currentVertCount;
                mesh.AddVert(outer[i], color, Vector2.zero);
                mesh.AddVert(outer[next], color, Vector2.zero);
                mesh.AddVert(inner[next], Color.clear, Vector2.zero);
                mesh.AddVert(inner[i], Color.clear, Vector2.zero);
                mesh.AddTriangle(start, start + 1, start + 2);
                mesh.AddTriangle(start, start + 2, start + 3);
            }
        }
    }
}
