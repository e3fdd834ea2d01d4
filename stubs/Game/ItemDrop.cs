// Stand-in for the game's ItemDrop and its ItemData: plain members for the plug-ins, not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    private bool m_haveAutoStacked;

    private void Awake()
    {
        // Instantiate copies components shallowly: each drop gets its own data (the shared part stays shared).
        m_itemData = m_itemData.Clone();
        m_haveAutoStacked = false;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
    }

    private void Start()
    {
        AutoStackItems();
    }

    // Merges same-type drops lying within 4 m into this one, once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AutoStackItems()
    {
        if (m_haveAutoStacked) return;
        m_haveAutoStacked = true;
        foreach (Collider c in Physics.OverlapSphere(transform.position, 4f))
        {
            ItemDrop other = c.GetComponentInParent<ItemDrop>();
            int room = m_itemData.m_shared.m_maxStackSize - m_itemData.m_stack;
            if (room <= 0) return;
            if (other == null || other == this || !other.m_itemData.IsSameType(m_itemData)) continue;
            int n = Mathf.Min(room, other.m_itemData.m_stack);
            m_itemData.m_stack += n;
            other.m_itemData.m_stack -= n;
            // an emptied drop stacks nothing more in the frame it goes
            if (other.m_itemData.m_stack <= 0) { other.m_haveAutoStacked = true; Destroy(other.gameObject); }
        }
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    [Serializable]
    public partial class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Hands, Shoulder, TwoHandedWeapon, TwoHandedWeaponLeft, Tool }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        // A copy with its own custom data and the same shared data.
        public ItemData Clone()
        {
            ItemData c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return c;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsSameType(ItemData other)
        {
            return other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_variant == other.m_variant;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft;
        }

        public bool IsEquipable() => m_shared.m_itemType > ItemType.Consumable;

        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > m_variant ? m_shared.m_icons[m_variant] : null;

        // The item's tooltip: its description.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1)
        {
            // This stub ignores qualityLevel, crafting, worldLevel and stackOverride. The game's
            // tooltip also lists the item's stats, such as weight and durability.
            return item != null ? item.m_shared.m_description : "";
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_consumeStatusEffect;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public Skills.SkillType m_skillType;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public PieceTable m_buildPieces;
        }
    }
}
