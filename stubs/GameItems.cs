// Stand-in for the game's items (global namespace): an item on the ground, its data, and an
// inventory of a fixed number of slots that stacks and counts items by their shared name.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Models items on the ground and an inventory of width times height slots that counts and stacks
/// items by their shared name. AddItem first checks room: the free space left in stacks of that
/// name plus the empty slots times the maximum stack. It then tops up those stacks and puts the
/// rest into new stacks, each a clone that shares one SharedData. RemoveItem takes from the stacks
/// of that name in turn and drops each stack that reaches zero.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
    }

    /// Asks the owner for the item; the owner hands it over.
    private void RequestOwn()
    {
        if (m_nview.IsValid() && !m_nview.IsOwner()) m_nview.GetZDO().SetOwner(ZNet.GetUID());
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;

        /// No sprites are drawn in the stand-in.
        public Sprite GetIcon() => null;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType { None, Material, Tool, Torch }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;

    public Inventory(string name, int width, int height) { m_slots = width * height; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    private int Room(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize;
        return m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name).Sum(i => max - i.m_stack)
            + (m_slots - m_inventory.Count) * max;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1) => CanAddItem(prefab.GetComponent<ItemDrop>().m_itemData, stack);
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item) >= (stack < 0 ? item.m_stack : stack);

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    /// Fills the stacks of the same name first, then empty slots; false when it does not all fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack, max = item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData s in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name))
        {
            int n = Math.Min(left, max - s.m_stack);
            s.m_stack += n;
            left -= n;
        }
        while (left > 0)
        {
            ItemDrop.ItemData s = item.Clone();
            s.m_stack = Math.Min(left, max);
            left -= s.m_stack;
            m_inventory.Add(s);
        }
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData s in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int n = Math.Min(amount, s.m_stack);
            s.m_stack -= n;
            amount -= n;
            if (s.m_stack == 0) m_inventory.Remove(s);
        }
    }
}
