/*
 * Keeps a list of value and text items and a selected index held inside the list's bounds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class UIComboBox : MonoBehaviour {
    public class Item {
        public int value;
        public string text;
        public Item(int value, string text) {
            this.value = value;
            this.text = text;
        }
    }

    public List<Item> items = new List<Item>();
    public Action onItemIndexChange;
    int m_itemIndex;

    public int itemIndex {
        get { return m_itemIndex; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set {
            // The setter stores, clamps, then notifies, even when the value is unchanged: with 3
            // items, setting 7 stores 2.
            m_itemIndex = value;
            RefreshItems();
            onItemIndexChange?.Invoke();
        }
    }

    // Keeps the index on an item of the refreshed list
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshItems() {
        // Math.Max keeps the upper bound at 0 for an empty list, where Clamp would throw because
        // min is above max.
        m_itemIndex = Math.Clamp(m_itemIndex, 0, Math.Max(items.Count - 1, 0));
    }
}
