/*
 * Adds the Mining ladder's perks to the game. Awake reads the settings, registers the flux item,
 * its recipe and the perk ladder with the professions Api, then applies the Harmony patches.
 * Update works every 1.5 seconds: it publishes on the local player's ZDO whether a crew boss is
 * near, and adds or removes point lights on ore deposits. Prefixes on the three rock-hit methods
 * store the attacker in a thread-static field, which the GetDropList postfix reads to add ore
 * entries; finalizers clear it again. Other patches give back pickaxe durability, raise carry
 * weight and lower the inventory's total weight, using name lists that Load rebuilds whenever a
 * setting changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VargheimProfessions;

namespace VargheimMining
{
    // Miner perks on the professions ladder: ore deposits glow for a prospector, tempering flux for the
    // smith, a stronger back, extra ore per drop, less pickaxe wear, lighter ore and bars, an ore bonus
    // for group members near a crew boss and a chance of double ore.
    [BepInPlugin(Guid, "VargheimMining", Version)]
    [BepInDependency("fentetor.vargheim.professions", "0.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "fentetor.vargheim.mining";
        public const string Version = "1.2.0";

        // Tempering flux: a material only a miner can make, which smiths need to upgrade modded
        // weapons and armor.
        internal const string Flux = "VP_TemperingFlux";
        /// <summary>
        /// These three are read once in Awake and passed to Content as plain values, so the recipe
        /// takes them as they stood at startup.
        /// </summary>
        internal static ConfigEntry<int> FluxLevel;
        internal static ConfigEntry<int> FluxAmount;
        internal static ConfigEntry<string> FluxRecipe;

        private const string Prof = "Mining";
        /// <summary>
        /// Each level is a threshold: it is compared with &gt;= against Api.PerkLevelOf, or passed
        /// to Api.HasPerk.
        /// </summary>
        internal static ConfigEntry<int> ProspectLevel, RichLevel, PickLevel, HaulLevel, CrewLevel, MotherLevel;
        internal static ConfigEntry<float> ProspectRange, RichChance, PickWear, HaulFactor, CrewRange,
            CrewChance, MotherChance;
        internal static ConfigEntry<string> Ores, Bars, BackProfs;
        internal static ConfigEntry<int> BackStart, BackFull;
        internal static ConfigEntry<float> BackWeight;

        internal static Plugin Instance;
        /// <summary>
        /// Empty until Load runs, so Carry adds nothing before then.
        /// </summary>
        internal static string[] BackList = new string[0];

        /// <summary>
        /// Matching is ordinal and case-sensitive, so "ironore" does not match "IronOre". Load
        /// replaces both sets rather than editing them.
        /// </summary>
        internal static HashSet<string> OreSet = new HashSet<string>(StringComparer.Ordinal);
        internal static HashSet<string> HaulSet = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Keyed by the deposit component's instance id; each value is the light object parented to
        /// that deposit.
        /// </summary>
        private readonly Dictionary<int, GameObject> _glows = new Dictionary<int, GameObject>();
        /// <summary>
        /// Time.time at which Update next does its work.
        /// </summary>
        private float _next;

        // the attacker of the hit being handled, for the ore bonuses
        [ThreadStatic] internal static Character s_digger;

        private void Awake()
        {
            Instance = this;

            ProspectLevel = Config.Bind("Perks", "ProspectorLevel", 25, "Prospector: ore deposits near you glow while you hold a pickaxe.");
            ProspectRange = Config.Bind("Perks", "ProspectorRange", 30f, "Prospector range in metres.");

            // Tempering flux: what the smith needs, from those who only work with ore.
            FluxLevel = Config.Bind("Perks", "TemperingFluxLevel", 35, "Tempering flux: level to make Tempering Flux, which smiths need to upgrade modded weapons and armor.");
            FluxRecipe = Config.Bind("Perks", "TemperingFluxRecipe", "Coal:4,Resin:2,Stone:4", "Materials for Tempering Flux (at a workbench).");
            FluxAmount = Config.Bind("Perks", "TemperingFluxAmount", 4, "Tempering Flux per craft.");
            // The callback sets the new item's weight to 0.5 and its stack size to 50.
            Content.AddItem("Coal", Flux, "Tempering Flux",
                "Crushed coal and stone bound with resin. Smiths need it to upgrade modded weapons and armor. Only a miner can make it.",
                s => { s.m_weight = 0.5f; s.m_maxStackSize = 50; });
            // Math.Max keeps a setting of 0 or below from producing an empty craft: a value of -3
            // still gives one flux.
            Content.AddRecipe(Flux, "piece_workbench", 1, Math.Max(1, FluxAmount.Value), FluxRecipe.Value, Prof, FluxLevel.Value);
            RichLevel = Config.Bind("Perks", "RichVeinLevel", 35, "Rich vein level.");
            RichChance = Config.Bind("Perks", "RichVeinChance", 0.15f, "Rich vein: chance of one extra ore per ore drop.");
            PickLevel = Config.Bind("Perks", "ToughPickLevel", 45, "Tough pick level.");
            PickWear = Config.Bind("Perks", "ToughPickWearReduction", 0.3f, "Tough pick: pickaxe wear reduced by this much (0.3 = 30% less).");
            HaulLevel = Config.Bind("Perks", "OreHaulerLevel", 60, "Ore hauler level.");
            HaulFactor = Config.Bind("Perks", "OreHaulerWeightReduction", 0.25f, "Ore hauler: ore and bars weigh this much less in the miner's inventory.");
            CrewLevel = Config.Bind("Perks", "CrewBossLevel", 75, "Crew boss level.");
            CrewRange = Config.Bind("Perks", "CrewBossRange", 15f, "Crew boss: group members within this range get the bonus.");
            CrewChance = Config.Bind("Perks", "CrewBossChance", 0.25f, "Crew boss: chance of one extra ore per ore drop for group members near a crew boss.");
            MotherLevel = Config.Bind("Perks", "MotherlodeLevel", 100, "Motherlode level.");
            MotherChance = Config.Bind("Perks", "MotherlodeChance", 0.25f, "Motherlode: chance that a piece of a deposit you break drops double ore.");
            Ores = Config.Bind("Perks", "OreItems",
                "CopperOre,TinOre,IronScrap,IronOre,SilverOre,BlackMetalScrap,FlametalOre,FlametalOreNew,CopperScrap,Obsidian",
                "Items that count as ore for these perks.");
            Bars = Config.Bind("Perks", "HaulItems",
                "Copper,Tin,Bronze,Iron,Silver,BlackMetal,Flametal,FlametalNew,CopperOre,TinOre,IronScrap,IronOre,SilverOre,BlackMetalScrap,FlametalOre,FlametalOreNew,CopperScrap",
                "Items made lighter by Ore hauler.");
            BackStart = Config.Bind("Perks", "StrongBackStartLevel", 20, "Strong back: carry weight starts growing at this level.");
            BackFull = Config.Bind("Perks", "StrongBackFullLevel", 50, "Strong back: level where the full bonus is reached.");
            BackWeight = Config.Bind("Perks", "StrongBackWeight", 150f, "Strong back: carry weight added at the full level (a Ymir's Belt is +150).");
            BackProfs = Config.Bind("Perks", "StrongBackProfessions", "Mining,Lumberjacking,Farming",
                "Professions that get Strong back. The best one counts; they don't stack.");
            // Load runs here and again on every setting change. Level and chance values are read
            // live through .Value, but the perk texts below are composed only once.
            Load();
            Config.SettingChanged += (s, e) => Load();

            // Pct turns the chances into text, so RichChance 0.15 shows as "15%".
            Api.RegisterLadder(Prof, "VargheimMining " + Version, "Smoothbrain Mining: up to x3 damage and x2 yield at 100; deposits can break apart from level 50.",
                new Api.Perk(ProspectLevel.Value, "Prospector",
                    "With a pickaxe in hand, ore deposits within " + ProspectRange.Value + " m glow faintly."),
                new Api.Perk(10, "Tier flux",
                    "Make the Miner's tier material at a workbench, one per biome from that biome's ore and coal (Flint Grit at 10, Copper Flux at 25, Bog Iron Flux at 35 ...). Smiths need it for every modded weapon, shield and metal armor of that tier, plus 1 per upgrade."),
                new Api.Perk(BackStart.Value, "Strong back",
                    "Carry weight grows from level " + BackStart.Value + " to +" + Mathf.RoundToInt(BackWeight.Value) + " at " + BackFull.Value + " (a Ymir's Belt worth). Lumberjacks and Farmers get the same; the best one counts."),
                new Api.Perk(RichLevel.Value, "Rich vein", Pct(RichChance.Value) + " chance of one extra ore per piece mined."),
                new Api.Perk(PickLevel.Value, "Tough pick", "Pickaxe wear " + Pct(PickWear.Value) + " lower."),
                new Api.Perk(50, "Break apart", "Deposits can break apart in one go (Smoothbrain Mining)."),
                new Api.Perk(HaulLevel.Value, "Ore hauler", "Ore and bars weigh " + Pct(HaulFactor.Value) + " less in your inventory."),
                new Api.Perk(CrewLevel.Value, "Crew boss", "Group members mining within " + CrewRange.Value + " m of you get " + Pct(CrewChance.Value) + " more ore."),
                new Api.Perk(MotherLevel.Value, "Motherlode", Pct(MotherChance.Value) + " chance a piece of a deposit you break drops double ore."));

            // The patches are applied through SafePatch, with its warnings going to the log.
            SafePatch.Apply(new Harmony(Guid), typeof(Patches), msg => Logger.LogWarning(msg), null);
            Logger.LogInfo("VargheimMining " + Version + " loaded.");
        }

        /// <summary>
        /// Mathf.RoundToInt sends halves to the even number, so 0.125 gives 12.5, which rounds to
        /// "12%".
        /// </summary>
        internal static string Pct(float f) { return Mathf.RoundToInt(f * 100f) + "%"; }

        private static void Load()
        {
            // Null settings become empty lists. Empty gaps such as ",," are dropped and each entry
            // is trimmed, so "Mining, Farming" works.
            BackList = (BackProfs.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < BackList.Length; i++) BackList[i] = BackList[i].Trim();
            // Unlike BackList, these entries are not trimmed, so a space after a comma becomes
            // part of the item name.
            OreSet = new HashSet<string>((Ores.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
            HaulSet = new HashSet<string>((Bars.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            // Only a local player is handled, and at most once per 1.5 seconds.
            if (p == null || Time.time < _next) return;
            // The next time is set before the work, so a throwing pass waits its turn rather than
            // retrying every frame.
            _next = Time.time + 1.5f;
            try { PublishCrew(p); Prospect(p); }
            catch (Exception e) { Logger.LogWarning(e.Message); }
        }

        // whether a Crew boss is near, stored on the player's own ZDO where BonusOre can read it
        private static void PublishCrew(Player p)
        {
            ZNetView view = p.GetComponent<ZNetView>();
            // Only the owner of the player's ZNetView writes to its ZDO.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            int crew = 0;
            // One group member in range at or above CrewLevel is enough to set the flag.
            foreach (Player m in Api.GroupMembersNear(p.transform.position, CrewRange.Value))
                if (Api.PerkLevelOf(m, Prof) >= CrewLevel.Value) { crew = 1; break; }
            // The ZDO is only written when the flag actually flips.
            if (view.GetZDO().GetInt("vp_mine_crew", 0) != crew) view.GetZDO().Set("vp_mine_crew", crew);
        }

        internal static bool HoldingPickaxe(Player p)
        {
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            return w != null && w.m_shared != null && w.m_shared.m_skillType == Skills.SkillType.Pickaxes;
        }

        private static bool HasOre(DropTable t)
        {
            // True if any entry's item prefab name is in OreSet. Drop weights and chances are not
            // considered.
            if (t == null || t.m_drops == null) return false;
            foreach (DropTable.DropData d in t.m_drops)
                if (d.m_item != null && OreSet.Contains(d.m_item.name)) return true;
            return false;
        }

        // Prospector: light up ore deposits around the player while a pickaxe is held
        private void Prospect(Player p)
        {
            // When the perk is missing or no pickaxe is held, every light is destroyed and the map
            // is emptied.
            bool active = Api.HasPerk(Prof, ProspectLevel.Value) && HoldingPickaxe(p);
            if (!active)
            {
                foreach (KeyValuePair<int, GameObject> g in _glows)
                    if (g.Value != null) Destroy(g.Value);
                _glows.Clear();
                return;
            }
            Vector3 me = p.transform.position;
            float r = ProspectRange.Value;
            // seen collects the deposits that still qualify this pass. handled stops a deposit
            // with several colliders in the sphere from being processed twice.
            HashSet<int> seen = new HashSet<int>();
            HashSet<int> handled = new HashSet<int>();
            // A mask of -1 takes all layers, and trigger colliders are included.
            foreach (Collider col in Physics.OverlapSphere(me, r, -1, QueryTriggerInteraction.Collide))
            {
                if (col == null) continue;
                // MineRock5 is checked first, then MineRock, then a DropOnDestroyed sitting on a
                // Destructible. The first match decides the drop table used.
                MineRock5 deposit = col.GetComponentInParent<MineRock5>();
                if (deposit != null)
                {
                    if (handled.Add(deposit.GetInstanceID())) Glow(deposit, HasOre(deposit.m_dropItems), me, r, seen);
                    continue;
                }
                MineRock rock = col.GetComponentInParent<MineRock>();
                if (rock != null)
                {
                    if (handled.Add(rock.GetInstanceID())) Glow(rock, HasOre(rock.m_dropItems), me, r, seen);
                    continue;
                }
                // other destructible rocks aren't MineRocks; their drops come from DropOnDestroyed
                DropOnDestroyed dd = col.GetComponentInParent<DropOnDestroyed>();
                if (dd != null && handled.Add(dd.GetInstanceID()) && dd.GetComponent<Destructible>() != null)
                    Glow(dd, HasOre(dd.m_dropWhenDestroyed), me, r, seen);
            }
            // Ids are gathered first because the dictionary cannot be changed while it is being
            // enumerated.
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, GameObject> g in _glows)
                if (!seen.Contains(g.Key)) stale.Add(g.Key);
            foreach (int k in stale) { if (_glows[k] != null) Destroy(_glows[k]); _glows.Remove(k); }
        }

        private void Glow(Component c, bool ore, Vector3 me, float r, HashSet<int> seen)
        {
            if (!ore || c == null) return;
            Vector3 pos = c.transform.position;
            Collider col = c.GetComponentInChildren<Collider>();
            // The centre of the first child collider is used when one exists, since the
            // transform's position need not sit on the rock.
            if (col != null) pos = col.bounds.center;
            // OverlapSphere matches on any collider touching the sphere, so the deposit's centre
            // can still lie outside r. Such a deposit is left out of seen and loses its light.
            if (Vector3.Distance(pos, me) > r) return;
            int id = c.GetInstanceID();
            seen.Add(id);
            GameObject go;
            // If the deposit destroyed the old light, go is null and a new one is made.
            if (_glows.TryGetValue(id, out go) && go != null) return;
            go = new GameObject("VargheimProspectorGlow");
            // With worldPositionStays false the object is parented first, then moved to a world
            // position 1.5 m above the centre.
            go.transform.SetParent(c.transform, false);
            go.transform.position = pos + Vector3.up * 1.5f;
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.62f, 0.25f);
            l.range = 5f;
            l.intensity = 1.6f;
            l.shadows = LightShadows.None;
            _glows[id] = go;
        }

        // called from GetDropList while a player digs
        internal static void BonusOre(List<GameObject> drops)
        {
            // Only player attackers qualify; creatures and an empty s_digger add nothing.
            Player p = s_digger as Player;
            if (p == null || drops == null || drops.Count == 0) return;
            int lvl = Api.PerkLevelOf(p, Prof);
            ZNetView view = p.GetComponent<ZNetView>();
            // The crew flag comes from the digger's own ZDO, as set by PublishCrew on that
            // player's client.
            bool crew = view != null && view.IsValid() && view.GetZDO().GetInt("vp_mine_crew", 0) == 1;
            // Motherlode is rolled once per call, so either every ore entry in this list is
            // doubled or none is.
            bool mother = lvl >= MotherLevel.Value && UnityEngine.Random.value < MotherChance.Value;
            List<GameObject> extra = new List<GameObject>();
            // Each ore entry can gain up to three copies. For example, drops [IronOre, IronOre,
            // Stone] at level 100 with no crew, Motherlode hit and Rich vein hit on the first
            // entry only end up with six entries, five of them IronOre.
            foreach (GameObject d in drops)
            {
                if (d == null || !OreSet.Contains(d.name)) continue;
                if (lvl >= RichLevel.Value && UnityEngine.Random.value < RichChance.Value) extra.Add(d);
                if (crew && UnityEngine.Random.value < CrewChance.Value) extra.Add(d);
                if (mother) extra.Add(d);
            }
            // Extras are gathered separately because the list cannot grow during the foreach. They
            // are the same prefab references.
            drops.AddRange(extra);
        }

        [HarmonyPatch]
        internal static class Patches
        {
            /// <summary>
            /// AccessTools.Field yields null when the field is not found, which MeleePre and
            /// MeleePost check before use.
            /// </summary>
            private static readonly FieldInfo s_weapon = AccessTools.Field(typeof(Attack), "m_weapon");
            private static readonly FieldInfo s_attacker = AccessTools.Field(typeof(Attack), "m_character");

            // remember who's digging - the drop table call has no attacker parameter. The finalizers
            // clear it again, also when the hit throws.
            [HarmonyPatch(typeof(MineRock5), "DamageArea"), HarmonyPrefix]
            private static void Rock5Pre(HitData hit) { s_digger = hit != null ? hit.GetAttacker() : null; }
            /// <summary>
            /// A finalizer runs even when the patched method throws. Clearing here keeps later
            /// drop-table calls outside a rock hit from getting bonuses. ThreadStatic gives each
            /// thread its own value.
            /// </summary>
            [HarmonyPatch(typeof(MineRock5), "DamageArea"), HarmonyFinalizer]
            private static void Rock5Post() { s_digger = null; }

            // the single-piece mine rock
            [HarmonyPatch(typeof(MineRock), "RPC_Hit"), HarmonyPrefix]
            private static void RockPre(HitData hit) { s_digger = hit != null ? hit.GetAttacker() : null; }
            [HarmonyPatch(typeof(MineRock), "RPC_Hit"), HarmonyFinalizer]
            private static void RockPost() { s_digger = null; }

            // plain destructible rocks, which drop their loot in Destroy()
            [HarmonyPatch(typeof(Destructible), "Destroy"), HarmonyPrefix]
            private static void DestrPre(HitData hit) { s_digger = hit != null ? hit.GetAttacker() : null; }
            [HarmonyPatch(typeof(Destructible), "Destroy"), HarmonyFinalizer]
            private static void DestrPost() { s_digger = null; }

            /// <summary>
            /// new Type[0] picks the parameterless GetDropList overload. The postfix runs for every
            /// drop table but does nothing unless a rock hit is under way.
            /// </summary>
            [HarmonyPatch(typeof(DropTable), "GetDropList", new Type[0]), HarmonyPostfix]
            private static void Drops(List<GameObject> __result)
            {
                if (s_digger == null) return;
                try { BonusOre(__result); }
                catch (Exception e) { Api.Oops("VargheimMining/Mining.cs", e); }
            }

            // Tough pick: give back part of the durability a pickaxe swing of the local player took.
            // The weapon and the attacker are private fields of Attack, read through reflection.
            private const float Unknown = -1f;
            [HarmonyPatch(typeof(Attack), "DoMeleeAttack"), HarmonyPrefix]
            private static void MeleePre(Attack __instance, out float __state)
            {
                // -1 is the marker for "no refund", which MeleePost checks for.
                __state = Unknown;
                try
                {
                    if (s_weapon == null || s_attacker == null) return;
                    // Only the local player's swings are handled.
                    if (!(s_attacker.GetValue(__instance) is Humanoid a) || a != Player.m_localPlayer) return;
                    ItemDrop.ItemData w = s_weapon.GetValue(__instance) as ItemDrop.ItemData;
                    if (w != null && w.m_shared.m_skillType == Skills.SkillType.Pickaxes &&
                        Api.HasPerk(Prof, PickLevel.Value)) __state = w.m_durability;
                }
                catch (Exception e) { Api.Oops("tough pick", e); }
            }
            [HarmonyPatch(typeof(Attack), "DoMeleeAttack"), HarmonyPostfix]
            private static void MeleePost(Attack __instance, float __state)
            {
                // Nothing happens for the marker value or a missing field.
                if (__state < 0f || s_weapon == null) return;
                try
                {
                    ItemDrop.ItemData w = s_weapon.GetValue(__instance) as ItemDrop.ItemData;
                    // Only durability actually lost is refunded. For example, 100 before and 98
                    // after with PickWear 0.3 gives 98 + 2 × 0.3 = 98.6.
                    if (w != null && w.m_durability < __state) w.m_durability += (__state - w.m_durability) * PickWear.Value;
                }
                catch (Exception e) { Api.Oops("tough pick", e); }
            }

            // Strong back adds to the player's GetMaxCarryWeight result, growing from the start level
            // to the full level. The best of the listed professions counts.
            [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight)), HarmonyPostfix]
            private static void Carry(Player __instance, ref float __result)
            {
                // A weight of 0 or less turns the perk off.
                if (__instance == null || BackWeight.Value <= 0f) return;
                float frac = 0f;
                // At least 1, so a full level at or below the start level cannot divide by zero.
                // In that case the whole bonus arrives one level above the start level.
                int span = Mathf.Max(1, BackFull.Value - BackStart.Value);
                for (int i = 0; i < BackList.Length; i++)
                {
                    // With start 20, full 50 and level 35: (35 − 20) / 30 = 0.5, so +75 of 150.
                    // Levels at or below 20 give 0, and levels of 50 or more are capped at 1.
                    float f = Mathf.Clamp01((Api.PerkLevelOf(__instance, BackList[i]) - BackStart.Value) / (float)span);
                    // The highest fraction wins; the professions do not add up.
                    if (f > frac) frac = f;
                }
                if (frac > 0f) __result = __result + BackWeight.Value * frac;
            }

            // Ore hauler: ore and bars in the local player's inventory count for less of its total weight.
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.UpdateTotalWeight)), HarmonyPostfix]
            private static void Weight(Inventory __instance, ref float ___m_totalWeight)
            {
                // Only the local player's own inventory is reduced, and only once the perk is
                // reached.
                Player p = Player.m_localPlayer;
                if (p == null || __instance != p.GetInventory() || !Api.HasPerk(Prof, HaulLevel.Value)) return;
                float cut = 0f;
                foreach (ItemDrop.ItemData it in __instance.GetAllItems())
                {
                    if (it == null || it.m_dropPrefab == null || !HaulSet.Contains(it.m_dropPrefab.name)) continue;
                    // The cut uses each item's GetWeight. Items totalling 60 with a factor of 0.25
                    // take 15 off.
                    cut += it.GetWeight() * HaulFactor.Value;
                }
                // This runs after each recomputation of the total, so the cut is applied once per
                // update rather than piling up. The total is floored at zero.
                ___m_totalWeight = Mathf.Max(0f, ___m_totalWeight - cut);
            }
        }
    }
}
