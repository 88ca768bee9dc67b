/*
 * Builds a labelled section rule through Kit.Section under the given parent, renames its
 * GameObject, and exposes its RectTransform and meta text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using CyriBex.UI;

namespace CyriBex.Core
{
    /// <summary>Small labelled rule separating sections.</summary>
    public sealed class SectionHeader
    {
        private KitSection _section;

        public RectTransform Rect { get { return _section.Rect; } }

        public static SectionHeader Create(Transform parent, string name, string label, string meta = null)
        {
            var header = new SectionHeader();
            header._section = Kit.Section(parent, label, meta, true);
            header._section.gameObject.name = name;
            return header;
        }

        public void SetMeta(string meta) { _section.SetMeta(meta); }

        /// <summary>
        /// A fixed constant, not measured from the created section.
        /// </summary>
        public const float Height = 18f;
    }
}
