/*
 * A search box built from a text field, a leading glyph, a hit count and a clear button, with a
 * static registry of enabled instances for a focus shortcut. Typing reaches Changed with notify
 * on, which calls OnChanged, then updates the clear button, asks HitCount for a number, sets the
 * hit text and lays out the right-hand controls again. Enabling adds the instance to Open and
 * disabling removes it; FocusTop prunes dead entries and lets SearchRules choose among the enabled
 * ones by hierarchy path. Create must run first, since Query, Placeholder and Focus read the field
 * it builds.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using CyriBex.Core;

namespace CyriBex.UI
{
    public sealed class KitSearch : MonoBehaviour
    {
        public const string FocusKey = "core.search";
        /// <summary>
        /// Kept by OnEnable and OnDisable; entries that compare equal to null are pruned in
        /// FocusTop.
        /// </summary>
        private static readonly List<KitSearch> Open = new List<KitSearch>();

        private KitTextField _field;
        private Image _glyph;
        private KitButton _clear;
        private TextMeshProUGUI _hits;
        private bool _large;

        public Action<string> OnChanged;
        /// <summary>
        /// Returns the match count for a query; while unset, no hit text is shown.
        /// </summary>
        public Func<string, int> HitCount;

        /// <summary>Registers the shortcut that focuses the topmost visible search.</summary>
        public static void Init()
        {
            Keys.Register(FocusKey, "None", FocusTop);
            // Clearing the ledger forgets every open search field.
            Core.Ledger.Add("search fields", Open.Clear);
        }

        private static void FocusTop()
        {
            // Unity's overloaded null check removes destroyed components before inactive ones are
            // filtered out.
            Open.RemoveAll(s => s == null);
            var live = Open.FindAll(s => s.isActiveAndEnabled);

            // Searches outside the top modal that come before it are marked;
            // SearchRules picks the one to focus.
            GameObject modal = KitBackdrop.TopModal();
            // Each path lists sibling indices from the root down, so comparing paths compares
            // hierarchy order; with no modal open, every flag is false.
            int[] modalPath = modal != null ? Path(modal.transform) : null;
            var paths = new List<int[]>();
            var inModal = new List<bool>();
            foreach (KitSearch s in live)
            {
                int[] path = Path(s.transform);
                paths.Add(path);
                inModal.Add(modal != null && !s.transform.IsChildOf(modal.transform)
                    && SearchRules.Before(path, modalPath));
            }
            int top = SearchRules.Top(paths, inModal);
            // A negative index means no candidate, and nothing gets focus.
            if (top >= 0) live[top].Focus();
        }

        private static int[] Path(Transform t)
        {
            var path = new List<int>();
            // Walking up while inserting at the front yields root-first order: a search at sibling
            // 2 under a root at sibling 0 gives [0, 2].
            for (; t != null; t = t.parent) path.Insert(0, t.GetSiblingIndex());
            return path.ToArray();
        }

        /// <summary>
        /// Setting the query refreshes the clear button and hit count without calling OnChanged;
        /// null is treated as empty for that refresh.
        /// </summary>
        public string Query { get { return _field.Value; } set { _field.Value = value; Changed(value ?? "", false); } }

        public string Placeholder { get { return _field.Placeholder; } set { _field.Placeholder = value; } }

        public bool Large { get { return _large; } set { _large = value; Restyle(); } }

        /// <summary>Move the keyboard here.</summary>
        public void Focus() { _field.Focus(); }

        internal static KitSearch Create(Transform parent, string placeholder, Action<string> onChanged)
        {
            RectTransform rect = Parts.Rect("CyriBex.Search", parent);
            KitSearch search = rect.gameObject.AddComponent<KitSearch>();
            search.OnChanged = onChanged;

            Parts.Size(rect.gameObject, 0f, 30f).flexibleWidth = 1f;

            // Live mode reports each edit through Changed with notify on.
            search._field = Kit.TextField(rect, "", v => { search.Changed(v, true); });
            search._field.Live = true;
            search._field.Placeholder = placeholder;
            search._field.Fill = true;

            search._glyph = Parts.Flat("Glyph", rect);
            search._glyph.sprite = Glyphs.Get("search");
            Parts.Left(search._glyph.rectTransform, 10f, 16f, 16f);

            search._hits = Text.Create(rect, "Hits", "");
            search._hits.alignment = TextAlignmentOptions.MidlineRight;

            // Setting Query does not notify, so OnChanged is called here explicitly before focus
            // returns to the field.
            search._clear = Kit.Button(rect, null, () => { search.Query = ""; if (search.OnChanged != null) search.OnChanged(""); search.Focus(); }, false);
            search._clear.Glyph = "close";
            search._clear.HoverName = Lang.T("core.clear_search", "Clear search");
            search._clear.Size = ButtonSize.Compact;
            search._clear.Square = true;
            search._clear.Ghost = true;
            Parts.Ignore(search._clear.gameObject);

            search.Restyle();
            // Runs once with an empty query to set the clear button, hit count and insets for the
            // empty field.
            search.Changed("", false);
            return search;
        }

        private void Changed(string query, bool notify)
        {
            if (notify && OnChanged != null) OnChanged(query);

            bool hasQuery = SearchRules.ShowsClear(query);
            _clear.gameObject.SetActive(hasQuery);
            // SearchRules.HitText turns the count into the label, and an empty label hides it.
            string hits = HitCount != null ? SearchRules.HitText(query, HitCount(query)) : "";
            _hits.text = hits;
            _hits.gameObject.SetActive(hits.Length > 0);

            Place(hasQuery, hits.Length > 0);
        }

        public void Recount() { Changed(Query, false); }

        // The clear button and the hit count sit on the right, and the text
        // field's right inset reserves their width.
        private void Place(bool clear, bool hits)
        {
            // For example, if the compact button were 24 tall and the count 20 wide: the button
            // sits 1 in, the count 27 in and 22 wide, and the right inset becomes 1 + 24 + 22 + 8
            // + 2 = 57.
            float disc = ButtonMath.Height(ButtonSize.Compact);
            float right = 1f;
            if (clear)
            {
                Parts.Right(_clear.transform as RectTransform, right, disc, disc);
                right += disc;
            }
            float width = hits ? Parts.Width(_hits) + 2f : 0f;
            // The hit label is placed even while hidden: 2 past the button, or 10 from the edge
            // without it.
            Parts.Right(_hits.rectTransform, right + (clear ? 2f : 10f), width, 30f);
            if (hits) right += width + 8f;
            // The left inset of 34 clears the glyph, which is placed 10 in and is 16 wide; the
            // right inset never drops below 10.
            _field.SetInsets(34f, Mathf.Max(10f, right + 2f));
        }

        private void OnEnable()
        {
            // Only enabled searches sit in the registry, so disabled ones are not shortcut
            // candidates.
            Open.Add(this);
            Theme.Changed += Restyle;
            Restyle();
        }

        private void OnDisable()
        {
            Open.Remove(this);
            Theme.Changed -= Restyle;
        }

        private void Restyle()
        {
            if (_field == null) return;
            // Large switches the layout size and the field between 38 and 30 units tall.
            float height = _large ? 38f : 30f;
            Parts.Size(gameObject, 0f, height);
            _field.Height = height;
            _glyph.color = Theme.Faint;
            _hits.font = Theme.BodyFont;
            Theme.StyleText(_hits, TextRole.Meta);
            _hits.color = Theme.Faint;
        }
    }
}
