/*
 * Fills the rect with a vertical two-colour gradient: Bottom at the lower corners and Top at the
 * upper ones, blended across two triangles.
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
    internal sealed class KitGradient : MaskableGraphic
    {
        /// <summary>
        /// Both colours are read only when the mesh is rebuilt.
        /// </summary>
        internal Color Top;
        internal Color Bottom;

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect r = rectTransform.rect;
            mesh.AddVert(new Vector3(r.xMin, r.yMin), Bottom, Vector2.zero);
            mesh.AddVert(new Vector3(r.xMin, r.yMax), Top, Vector2.up);
            mesh.AddVert(new Vector3(r.xMax, r.yMax), Top, Vector2.one);
            mesh.AddVert(new Vector3(r.xMax, r.yMin), Bottom, Vector2.right);
            mesh.AddTriangle(0, 1, 2);
            mesh.AddTriangle(0, 2, 3);
        }
    }
}
