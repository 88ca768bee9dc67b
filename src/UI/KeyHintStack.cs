/*
 * Keeps one list of key hints per owner in a stack, where showing an owner again moves it to the
 * top and Top/TopOwner read the most recently shown entry. Show and Hide both go through Remove,
 * so each owner holds at most one entry.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using CyriBex.Core;

namespace CyriBex.UI
{
    // Key hint sets per owner, stacked; the last one shown is the top entry.
    public sealed class KeyHintStack
    {
        public KeyHintStack()
        {
        }

        public bool Any
        {
            get { return this._items.Count != 0; }
        }

        public string TopOwner
        {
            get
            {
                // Top and TopOwner both return null instead of throwing when nothing is shown.
                if (this._items.Count == 0)
                {
                    return null;
                }
                return this._items[this._items.Count - 1].Key;
            }
        }

        public KeyHint[] Top
        {
            get
            {
                if (this._items.Count == 0)
                {
                    return null;
                }
                return this._items[this._items.Count - 1].Value;
            }
        }

        public void Show(string owner, IEnumerable<KeyHint> entries)
        {
            if (owner == null)
            {
                throw new ArgumentNullException("owner");
            }
            // Dropping any earlier entry first keeps owners unique and puts a re-shown owner on
            // top: show A, show B, show A leaves the order B, A.
            this.Remove(owner);
            // The entries are copied into a new array, so later changes to the caller's sequence
            // don't reach the stack. A null sequence stores an empty array, and the owner still
            // counts as shown.
            this._items.Add(new KeyValuePair<string, KeyHint[]>(owner, entries == null ? new KeyHint[0] : new List<KeyHint>(entries).ToArray()));
        }

        public bool Hide(string owner)
        {
            return this.Remove(owner);
        }

        public bool Has(string owner)
        {
            for (int i = 0; i < this._items.Count; i++)
            {
                if (this._items[i].Key == owner)
                {
                    return true;
                }
            }
            return false;
        }

        public void Clear()
        {
            this._items.Clear();
        }

        private bool Remove(string owner)
        {
            // This is a linear scan with string ==, so owners match by exact ordinal value.
            for (int i = 0; i < this._items.Count; i++)
            {
                if (this._items[i].Key == owner)
                {
                    this._items.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        private readonly List<KeyValuePair<string, KeyHint[]>> _items = new List<KeyValuePair<string, KeyHint[]>>();
    }
}
