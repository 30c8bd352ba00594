// Stand-in for Valheim's ItemDrop, Inventory, ObjectDB, Recipe, Piece and CraftingStation, not the
// real game: item data with shared stats and custom data, stacks in a list inventory, the item and
// recipe database by prefab name, and the recipe and piece data Terraform registers and reads.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        }
    }

    // A freshly spawned drop: one item of its prefab, with its own empty custom data unless kept.
    public static void OnCreateNew(ItemDrop item, bool keepItemData)
    {
        if (!keepItemData)
        {
            item.m_itemData.m_stack = 1;
            item.m_itemData.m_variant = 0;
            item.m_itemData.m_customData = new Dictionary<string, string>();
        }
        if (ObjectDB.instance != null)
        {
            item.m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(item.gameObject));
        }
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize);
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_variant;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        // Items of one prefab share its SharedData; stack and custom data are the item's own.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1)
        {
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            return $"{m_shared.m_name}\n{m_shared.m_description}\nStack: {stack}/{m_shared.m_maxStackSize}";
        }

        /// <summary>
        /// Only three item types, unlike the game's enum, which also has consumables, armour,
        /// shields and many others.
        /// </summary>
        public enum ItemType
        {
            Material,
            TwoHandedWeapon,
            Tool
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public bool m_useDurability;
            public float m_equipDuration;
            public Sprite[] m_icons = new Sprite[0];
            public Skills.SkillType m_skillType;
            public Attack m_attack;
            public EffectList m_hitTerrainEffect = new EffectList();
        }
    }
}

/// <summary>
/// Unlike the game's inventory, which places stacks on a fixed grid of width by height and can be
/// full, this one is an unbounded list, so AddItem never fails for want of room.
/// </summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return _items;
    }

    // Tops up stacks of the same item first, then starts new stacks; returns the last stack touched.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null || amount <= 0)
        {
            return null;
        }

        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        ItemDrop.ItemData last = null;
        foreach (ItemDrop.ItemData item in _items)
        {
            if (amount > 0 && item.m_shared.m_name == shared.m_name && item.m_stack < shared.m_maxStackSize)
            {
                int added = Mathf.Min(amount, shared.m_maxStackSize - item.m_stack);
                item.m_stack += added;
                amount -= added;
                last = item;
            }
        }
        while (amount > 0)
        {
            last = drop.m_itemData.Clone();
            last.m_dropPrefab = prefab;
            last.m_stack = Mathf.Min(amount, Mathf.Max(1, shared.m_maxStackSize));
            amount -= last.m_stack;
            _items.Add(last);
        }
        Changed(true, false);
        return last;
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in _items)
        {
            if (item.m_shared.m_name == name)
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in _items)
        {
            if (amount > 0 && item.m_shared.m_name == name)
            {
                int taken = Mathf.Min(amount, item.m_stack);
                item.m_stack -= taken;
                amount -= taken;
            }
        }
        Changed(true, true);
    }

    // clean: drop stacks that ran empty; notify has no listener here.
    private void Changed(bool notify, bool clean)
    {
        if (clean)
        {
            _items.RemoveAll(item => item.m_stack <= 0);
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();

    private readonly Dictionary<string, GameObject> _itemByName = new Dictionary<string, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateItemIndex();
    }

    // Takes over another database's contents (as when the game's database replaces the menu's).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_terrainOps = new List<TerrainOp>(other.m_terrainOps);
        UpdateItemIndex();
    }

    private void UpdateItemIndex()
    {
        _itemByName.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null)
            {
                _itemByName[item.name] = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return _itemByName.TryGetValue(name, out GameObject item) ? item : null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public bool m_groundPiece;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
    }
}

// Only its name matters here: recipes name the station they need.
public class CraftingStation : MonoBehaviour
{
}
