// Stand-in only: boots the stand-in world for the start and the tests.
using System;
using System.Collections.Generic;
using UnityEngine;

// Boot() builds the prefabs (under an inactive holder, so they never run), wakes the item
// database, the prefab registry and the managers in the game's order, and spawns the local
// player at the origin. Spawn and SpawnPlayer add to the world; a second Boot clears it first.
public static class World
{
    // Item prefabs by kind: m material, f food, c mead, t tool, r rod, p pickaxe, x axe,
    // w sword, a/l/h chest/legs/helmet armour, s fish, e staff, b ship ballista bolt.
    private static readonly (char kind, string names)[] s_itemTable =
    {
        ('m', "Wood FineWood RoundLog YggdrasilWood Blackwood Stone Flint Resin Coal Copper Tin Iron Bronze BronzeNails " +
              "CopperOre TinOre IronOre IronScrap LeatherScraps DeerHide Honey Crystal SurtlingCore Bloodbag Guck Tar Sap " +
              "Softtissue CharcoalResin RawMeat TrophyBoar CarrotSeeds FishingBait Thistle Mushroom MushroomMagecap Dandelion " +
              "TurnipSeeds OnionSeeds Barley ElderBark SilverOre BlackMetalScrap CopperScrap FlametalOre TrollHide Entrails WolfPelt LoxPelt Carapace AskHide"),
        ('f', "Carrot Raspberry Blueberries Cloudberry LoxMeat CookedMeat QueensJam Turnip Onion Vineberry"),
        ('c', "MeadHealthMinor MeadHealthMedium MeadHealthMajor MeadHealthLingering MeadStaminaMinor MeadStaminaMedium " +
              "MeadStaminaLingering MeadPoisonResist MeadFrostResist MeadTasty MeadEitrMinor BarleyWine"),
        ('t', "Hammer Cultivator"), ('r', "FishingRod"), ('p', "PickaxeAntler"), ('x', "AxeBronze"), ('w', "SwordBronze"),
        ('a', "ArmorBronzeChest"), ('l', "ArmorBronzeLegs"), ('h', "HelmetBronze"), ('s', "Fish1 Fish2 Fish4_cave Fish5 Fish7 Fish9 Fish11"),
        ('e', "StaffFireball"),
        ('b', "BoltIron_OdinShip"),
    };

    private static GameObject s_root;
    private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();
    private static readonly List<GameObject> s_live = new List<GameObject>();

    internal static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    public static Player Boot()
    {
        foreach (GameObject go in s_live) if (go != null) UnityEngine.Object.Destroy(go);
        s_live.Clear();
        if (s_root != null) UnityEngine.Object.Destroy(s_root);
        s_prefabs.Clear();
        s_root = new GameObject("World_Prefabs");
        s_root.SetActive(false);
        List<GameObject> items = Items();
        List<StatusEffect> effects = Effects();
        Pieces();
        Wilds();
        Make<ObjectDB>(db =>
        {
            db.m_items = items;
            db.m_StatusEffects = effects;
            db.m_recipes = new List<Recipe> { MakeRecipe("SwordBronze", "forge", "Bronze:8,Wood:2"), MakeRecipe("QueensJam", "piece_cauldron", "Raspberry:8,Blueberries:6"),
                MakeRecipe("StaffFireball", "piece_magetable", "YggdrasilWood:20,SurtlingCore:16"), MakeRecipe("BoltIron_OdinShip", "piece_workbench", "Wood:2,Iron:1") };
        });
        Make<ZNetScene>(zs => zs.m_prefabs = new List<GameObject>(s_prefabs.Values));
        Make<ZNet>();
        Make<ZoneSystem>();
        Make<EnvMan>();
        Make<Minimap>();
        Make<MessageHud>();
        Make<InventoryGui>();
        // the game's sounds: only the rope creak the fishing fight loops (a clip is just a name here)
        new AudioClip().name = "rope_creak";
        Player p = SpawnPlayer("Player", Vector3.zero);
        p.SetLocalPlayer();
        p.OnSpawned();
        return p;
    }

    // An instance of a registered prefab (the game's own or a plug-in's).
    public static GameObject Spawn(string prefabName, Vector3 pos)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null) throw new ArgumentException("World: no prefab " + prefabName);
        GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
        s_live.Add(go);
        return go;
    }

    // A player who is not the local one, as another peer's would be.
    public static Player SpawnPlayer(string name, Vector3 pos)
    {
        GameObject go = new GameObject("Player");
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        Player p = go.AddComponent<Player>();
        p.SetPlayerID(p.GetPlayerID(), name);
        s_live.Add(go);
        return p;
    }

    private static T Make<T>(Action<T> fill = null) where T : Component
    {
        GameObject go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        T c = go.AddComponent<T>();
        fill?.Invoke(c);
        go.SetActive(true);
        s_live.Add(go);
        return c;
    }

    private static GameObject Prefab(string name, params Type[] parts)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        go.AddComponent<ZNetView>();
        foreach (Type t in parts) go.AddComponent(t);
        s_prefabs[name] = go;
        return go;
    }

    private static ItemDrop Item(string name) => s_prefabs[name].GetComponent<ItemDrop>();

    private static List<GameObject> Items()
    {
        List<GameObject> items = new List<GameObject>();
        foreach ((char kind, string names) in s_itemTable)
            foreach (string name in names.Split(' '))
            {
                // a drop is a body on the item layer
                GameObject go = Prefab(name, typeof(ItemDrop), typeof(Rigidbody), typeof(BoxCollider));
                go.layer = LayerMask.NameToLayer("item");
                ItemDrop.ItemData.SharedData s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
                s.m_name = "$item_" + name.ToLowerInvariant();
                Kind(s, kind);
                items.Add(go);
            }
        PieceTable hammer = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        PieceTable cultivator = new GameObject("_CultivatorPieceTable").AddComponent<PieceTable>();
        hammer.transform.SetParent(s_root.transform, false);
        cultivator.transform.SetParent(s_root.transform, false);
        Item("Hammer").m_itemData.m_shared.m_buildPieces = hammer;
        Item("Cultivator").m_itemData.m_shared.m_buildPieces = cultivator;
        Fish fish = s_prefabs["Fish1"].AddComponent<Fish>();
        fish.m_baits.Add(new Fish.BaitSetting { m_bait = Item("FishingBait"), m_chance = 1f });
        Item("Fish1").m_itemData.m_shared.m_maxQuality = 5;
        return items;
    }

    private static void Kind(ItemDrop.ItemData.SharedData s, char kind)
    {
        s.m_maxStackSize = kind == 'm' ? 50 : kind == 'f' ? 20 : kind == 'c' ? 10 : 1;
        if (kind == 'f' || kind == 'c') s.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        if (kind == 'f')
        {
            // Every food gets the same 20 health, 20 stamina and 600 seconds here, while each of
            // the game's foods has its own values.
            s.m_food = 20f;
            s.m_foodStamina = 20f;
            s.m_foodBurnTime = 600f;
        }
        if (kind == 'e')
        {
            s.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            s.m_skillType = Skills.SkillType.ElementalMagic;
            s.m_attack.m_attackEitr = 20f;
        }
        if ("trpxwalh".IndexOf(kind) < 0) return;
        s.m_useDurability = true;
        s.m_maxQuality = 4;
        s.m_itemType = kind == 't' || kind == 'r' ? ItemDrop.ItemData.ItemType.Tool
            : kind == 'a' ? ItemDrop.ItemData.ItemType.Chest
            : kind == 'l' ? ItemDrop.ItemData.ItemType.Legs
            : kind == 'h' ? ItemDrop.ItemData.ItemType.Helmet
            : ItemDrop.ItemData.ItemType.OneHandedWeapon;
        s.m_skillType = kind == 'p' ? Skills.SkillType.Pickaxes : kind == 'x' ? Skills.SkillType.Axes : kind == 'r' ? Skills.SkillType.Fishing : Skills.SkillType.None;
        HitData.DamageTypes d = s.m_damages;
        if (kind == 'p') d.m_pickaxe = 30f;
        if (kind == 'x') d.m_chop = 30f;
        if (kind == 'w' || kind == 'x') d.m_slash = 30f;
        s.m_damages = d;
    }

    private static List<StatusEffect> Effects()
    {
        List<StatusEffect> list = new List<StatusEffect>();
        foreach (string name in "Rested Poison Potion_frostresist Potion_poisonresist".Split(' '))
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            se.m_name = "$se_" + name.ToLowerInvariant();
            se.m_ttl = 600f;
            list.Add(se);
        }
        Item("MeadFrostResist").m_itemData.m_shared.m_consumeStatusEffect = list[2];
        Item("MeadPoisonResist").m_itemData.m_shared.m_consumeStatusEffect = list[3];
        return list;
    }

    // Build pieces: the Hammer's (stations, smelters, ships) and the Cultivator's (a sapling).
    private static void Pieces()
    {
        PieceTable hammer = Item("Hammer").m_itemData.m_shared.m_buildPieces;
        foreach (string spec in ("piece_workbench:Wood:10 forge:Stone:4,Copper:6 piece_cauldron:Tin:10 piece_banner01:FineWood:2 " +
            "piece_groundtorch_green:Wood:4,Resin:2 woodwall:Wood:2 piece_cookingstation:Wood:2 smelter:Stone:20,SurtlingCore:5 " +
            "blastfurnace:Stone:20,SurtlingCore:5 charcoal_kiln:Stone:20,SurtlingCore:5 Raft:Wood:20 Karve:FineWood:30 " +
            "VikingShip:FineWood:40 VikingShip_Ashlands:Blackwood:40 piece_magetable:YggdrasilWood:15").Split(' '))
        {
            int colon = spec.IndexOf(':');
            GameObject go = Prefab(spec.Substring(0, colon), typeof(Piece), typeof(WearNTear), typeof(BoxCollider));
            go.GetComponent<Piece>().m_name = "$piece_" + go.name.Replace("piece_", "").ToLowerInvariant();
            go.GetComponent<Piece>().m_resources = Reqs(spec.Substring(colon + 1));
            hammer.m_pieces.Add(go);
        }
        foreach (string st in "piece_workbench forge piece_cauldron piece_magetable".Split(' '))
            s_prefabs[st].AddComponent<CraftingStation>().m_name = "$piece_" + st.Replace("piece_", "");
        s_prefabs["piece_cookingstation"].AddComponent<CookingStation>().m_conversion.Add(new CookingStation.ItemConversion { m_from = Item("RawMeat"), m_to = Item("CookedMeat") });
        Smelt("smelter", "CopperOre>Copper TinOre>Tin");
        Smelt("blastfurnace", "IronOre>Iron");
        Smelt("charcoal_kiln", "Wood>Coal");
        Boat("Raft", 5f, 0.02f, 0.6f);
        Boat("Karve", 10f, 0.03f, 0.8f);
        Boat("VikingShip", 20f, 0.05f, 1f);
        Boat("VikingShip_Ashlands", 26f, 0.06f, 1.2f);
        GameObject sapling = Prefab("sapling_carrot", typeof(Piece), typeof(Plant), typeof(BoxCollider));
        sapling.GetComponent<Piece>().m_resources = Reqs("CarrotSeeds:1");
        Plant plant = sapling.GetComponent<Plant>();
        plant.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
        plant.m_grownPrefabs = new[] { Pick("Pickable_Carrot", "Carrot") };
        Item("Cultivator").m_itemData.m_shared.m_buildPieces.m_pieces.Add(sapling);
    }

    private static void Smelt(string name, string conversions)
    {
        Smelter s = s_prefabs[name].AddComponent<Smelter>();
        foreach (string c in conversions.Split(' '))
            s.m_conversion.Add(new Smelter.ItemConversion { m_from = Item(c.Split('>')[0]), m_to = Item(c.Split('>')[1]) });
    }

    private static void Boat(string name, float length, float sail, float paddle)
    {
        GameObject go = s_prefabs[name];
        go.AddComponent<Rigidbody>();
        Ship ship = go.AddComponent<Ship>();
        GameObject hull = new GameObject("FloatCollider");
        hull.transform.SetParent(go.transform, false);
        ship.m_floatCollider = hull.AddComponent<BoxCollider>();
        ship.m_floatCollider.size = new Vector3(length / 3f, 1f, length);
        ship.m_sailForceFactor = sail;
        ship.m_backwardForce = paddle;
    }

    // The wild: pickables, a birch with its log and stump, ore deposits, animals, the fishing float.
    private static void Wilds()
    {
        Pick("Pickable_Dandelion", "Dandelion");
        Pick("RaspberryBush", "Raspberry");
        TreeBase tree = Prefab("Birch1", typeof(TreeBase), typeof(BoxCollider)).GetComponent<TreeBase>();
        tree.m_dropWhenDestroyed = Drops("FineWood:2-3,Wood:1-2", 2);
        tree.m_logPrefab = Prefab("Birch_log", typeof(TreeLog), typeof(BoxCollider));
        tree.m_logPrefab.GetComponent<TreeLog>().m_dropWhenDestroyed = Drops("FineWood:2-3", 1);
        Prefab("Birch1_Stub", typeof(Destructible), typeof(DropOnDestroyed), typeof(BoxCollider)).GetComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops("Wood:1-1", 1);
        Prefab("rock4_copper", typeof(MineRock5), typeof(BoxCollider)).GetComponent<MineRock5>().m_dropItems = Drops("CopperOre:1-2,Stone:1-2", 1);
        Prefab("MineRock_Tin", typeof(MineRock), typeof(BoxCollider)).GetComponent<MineRock>().m_dropItems = Drops("TinOre:1-2", 1);
        Prefab("MudPile", typeof(Destructible), typeof(DropOnDestroyed), typeof(BoxCollider)).GetComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops("IronScrap:1-2", 1);
        GameObject boar = Beast("Boar", "$enemy_boar", "RawMeat:1-2:1,LeatherScraps:1-2:0.7,TrophyBoar:1-1:0.1", typeof(Procreation));
        GameObject piggy = Beast("Boar_piggy", "$enemy_boarpiggy", "", typeof(Growup));
        boar.GetComponent<Procreation>().m_offspring = piggy;
        piggy.GetComponent<Growup>().m_grownPrefab = boar;
        GameObject lox = Beast("Lox", "$enemy_lox", "LoxMeat:2-4:1");
        GameObject saddle = new GameObject("Saddle");
        saddle.transform.SetParent(lox.transform, false);
        saddle.AddComponent<Sadle>();
        Prefab("FishingFloat", typeof(FishingFloat));
    }

    private static GameObject Pick(string name, string item)
    {
        Pickable p = Prefab(name, typeof(Pickable), typeof(BoxCollider)).GetComponent<Pickable>();
        p.m_itemPrefab = s_prefabs[item];
        return p.gameObject;
    }

    // A creature with its drops "Item:min-max:chance,...".
    private static GameObject Beast(string name, string display, string drops, params Type[] more)
    {
        GameObject go = Prefab(name, typeof(Character), typeof(Tameable), typeof(CharacterDrop), typeof(BoxCollider));
        go.GetComponent<Character>().m_name = display;
        foreach (Type t in more) go.AddComponent(t);
        foreach (string d in drops.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] p = d.Split(':', '-');
            go.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = s_prefabs[p[0]], m_amountMin = int.Parse(p[1]), m_amountMax = int.Parse(p[2]), m_chance = float.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture) });
        }
        return go;
    }

    // "Item:min-max,..." with `rolls` rolls.
    private static DropTable Drops(string spec, int rolls)
    {
        DropTable t = new DropTable { m_dropMin = rolls, m_dropMax = rolls };
        foreach (string d in spec.Split(','))
        {
            string[] p = d.Split(':', '-');
            t.m_drops.Add(new DropTable.DropData { m_item = s_prefabs[p[0]], m_stackMin = int.Parse(p[1]), m_stackMax = int.Parse(p[2]) });
        }
        return t;
    }

    private static Piece.Requirement[] Reqs(string spec)
    {
        List<Piece.Requirement> list = new List<Piece.Requirement>();
        foreach (string r in spec.Split(','))
        {
            string[] p = r.Split(':');
            list.Add(new Piece.Requirement { m_resItem = Item(p[0]), m_amount = int.Parse(p[1]), m_amountPerLevel = int.Parse(p[1]) });
        }
        return list.ToArray();
    }

    private static Recipe MakeRecipe(string item, string station, string reqs)
    {
        Recipe r = ScriptableObject.CreateInstance<Recipe>();
        r.name = "Recipe_" + item;
        r.m_item = Item(item);
        r.m_craftingStation = s_prefabs[station].GetComponent<CraftingStation>();
        r.m_resources = Reqs(reqs);
        return r;
    }
}
