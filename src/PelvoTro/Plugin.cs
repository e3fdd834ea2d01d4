/*
 * Adds a ranching profession to the professions API. Awake binds the perk settings, registers a
 * tanned-hide item and recipe, registers the perk ladder, and applies the Harmony patches. Most
 * perks test nearby players through BestRancherNear, which returns the highest Ranching level in
 * range. Around each Procreate call, the prefix arms s_cur and s_birth for the Seasons postfix and
 * the SetLevel prefix to read, and the finalizer clears them and puts back the changed fields.
 * Update polls the local player's mount every half second, and Player.Update drives the Milkmaid
 * tick every 20 seconds.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using VargheimProfessions;

namespace PelvoTro
{
    /// <summary>
    /// Professions 0.4.0 or later is a hard dependency. Seasons is soft, so the plugin still loads
    /// without it, and PatchSeasons checks for it at runtime.
    /// </summary>
    [BepInPlugin(Guid, "PelvoTro", Version)]
    [BepInDependency("fentetor.vargheim.professions", "0.4.0")]
    [BepInDependency("shudnal.Seasons", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "fentetor.vargheim.ranching";
        public const string Version = "1.2.1";
        /// <summary>
        /// Key for the registered ladder and for every perk-level lookup and crafting gate, so all
        /// of them must use this same string.
        /// </summary>
        private const string Prof = "Ranching";

        /// <summary>
        /// Most entries are read through .Value each time a perk runs, so edits apply at once. The
        /// perk texts and the hide recipe only take the values present during Awake.
        /// </summary>
        internal static ConfigEntry<float> PartnerRange, NearRange, GentleCut, BreedFaster, BreedRange, RiderBonus, ButcherBonus, BloodChance, WinterMult;
        internal static ConfigEntry<int> StockLevel, GentleLevel, BreedLevel, RiderLevel, ButcherLevel, BloodLevel, WinterLevel, MilkLevel;
        internal static ConfigEntry<float> MilkRange;
        internal static ConfigEntry<string> RancherItems, ButcherItems;
        internal static ConfigEntry<string> HideRecipe;
        internal const string Hide = "VP_TannedHide";
        internal static ConfigEntry<int> HideLevel, HideAmount;
        /// <summary>
        /// Load replaces this set rather than changing it. Matching is ordinal and case-sensitive,
        /// unlike the substring checks in ButcherItem.
        /// </summary>
        internal static HashSet<string> ButcherSet = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Procreation whose Procreate call is running; ProcPre sets it and ProcPost clears it.
        /// SeasonsMult acts only while it is non-null, so the winter override reaches only
        /// multiplier lookups made during Procreate.
        /// </summary>
        [ThreadStatic] internal static Procreation s_cur;
        /// <summary>
        /// Next Time.time at which Update does its work.
        /// </summary>
        private float _next;
        /// <summary>
        /// Set by ProcPre when the best rancher nearby reaches BloodLevel. It is cleared by the
        /// first successful Bloodline roll in SetLevel, or by ProcPost.
        /// </summary>
        [ThreadStatic] private static bool s_birth;

        private void Awake()
        {
            PartnerRange = Config.Bind("Perks", "MinimumPartnerRange", 5f, "Every animal looks for a breeding partner at least this far away (metres). Applies to everyone.");
            NearRange = Config.Bind("Perks", "RancherNearRange", 30f, "How close a rancher must be for Stockman and Gentle hand.");
            StockLevel = Config.Bind("Perks", "StockmanLevel", 25, "Stockman: creatures added by mods can only be tamed with a rancher of this level nearby.");
            RancherItems = Config.Bind("Perks", "RancherCraftedItems", "rae_SaddleHorse,rae_saddlebags", "Items only ranchers (Stockman level) can craft.");
            HideLevel = Config.Bind("Perks", "TannedHideLevel", 35, "Tanned hide: level to make Tanned Hide, which smiths need for modded armor.");
            HideRecipe = Config.Bind("Perks", "TannedHideRecipe", "DeerHide:2,LeatherScraps:2,Resin:2", "Materials for Tanned Hide (at a workbench).");
            HideAmount = Config.Bind("Perks", "TannedHideAmount", 2, "Tanned Hide per craft.");
            // The item and recipe are registered here, so HideAmount, HideRecipe and HideLevel
            // must be bound above. Math.Max makes each craft yield at least 1, so a HideAmount of
            // 0 still gives 1.
            Content.AddItem("DeerHide", Hide, "Tanned Hide", "Hide scraped, cured and worked soft. Smiths need it for modded armor. Only a rancher can tan it.",
                s => { s.m_weight = 1f; s.m_maxStackSize = 50; });
            Content.AddRecipe(Hide, "piece_workbench", 1, Math.Max(1, HideAmount.Value), HideRecipe.Value, Prof, HideLevel.Value);
            GentleLevel = Config.Bind("Perks", "GentleHandLevel", 35, "Gentle hand level.");
            GentleCut = Config.Bind("Perks", "GentleHandDamageReduction", 0.15f, "Gentle hand: tamed animals near a rancher take this much less damage.");
            BreedLevel = Config.Bind("Perks", "HerdBreederLevel", 45, "Herd breeder level.");
            MilkLevel = Config.Bind("Perks", "MilkmaidLevel", 50, "Milkmaid level.");
            MilkRange = Config.Bind("Perks", "MilkmaidRange", 30f, "Milkmaid: tamed animals within this range of a rancher at the level give one extra drop (their common drop) once per in-game day.");
            BreedRange = Config.Bind("Perks", "HerdBreederRange", 10f, "Herd breeder range.");
            BreedFaster = Config.Bind("Perks", "HerdBreederSpeedup", 0.25f, "Herd breeder: breeding and growing up this much faster.");
            WinterLevel = Config.Bind("Perks", "WinterHerdLevel", 25, "Winter herd: when Seasons sets the winter breeding rate to 0, animals within Herd breeder range of a rancher of this level still breed.");
            WinterMult = Config.Bind("Perks", "WinterHerdMultiplier", 0.5f, "Winter herd: breeding rate used in winter near a rancher (1 = normal, 0.5 = half as often). Only applies when Seasons has winter breeding at 0.");
            RiderLevel = Config.Bind("Perks", "TrailRiderLevel", 60, "Trail rider level.");
            RiderBonus = Config.Bind("Perks", "TrailRiderBonus", 0.15f, "Trail rider: mount speed and stamina bonus while the rancher rides.");
            ButcherLevel = Config.Bind("Perks", "ButcherLevel", 75, "Butcher level.");
            ButcherBonus = Config.Bind("Perks", "ButcherBonus", 0.25f, "Butcher: extra meat, leather and hides from tamed animals the rancher slaughters.");
            ButcherItems = Config.Bind("Perks", "ButcherExtraItems", "LeatherScraps,DeerHide,TrollHide,WolfPelt,LoxPelt,ScaleHide,AskHide,BjornHide,Feathers,NeckTail,Entrails", "Items Butcher adds to, besides anything with Meat, Hide or Pelt in its name.");
            BloodLevel = Config.Bind("Perks", "BloodlineLevel", 100, "Bloodline level.");
            BloodChance = Config.Bind("Perks", "BloodlineChance", 0.1f, "Bloodline: chance an animal born near the rancher gets one more star.");
            // Load runs once now and again on any setting change, so ButcherSet and the crafting
            // gates follow edits. The ladder text and the recipe do not.
            Load();
            Config.SettingChanged += (s, e) => Load();

            // Perk texts embed the current values as percentages, for example GentleCut 0.15
            // becomes "15%". Each perk's level is the config value, except Tier hides, which uses
            // the literal 10.
            Api.RegisterLadder(Prof, "PelvoTro " + Version,
                "Smoothbrain Ranching: faster taming and more drops from tamed animals. Every animal needs a partner within " + PartnerRange.Value + " m to breed.",
                new Api.Perk(StockLevel.Value, "Stockman", "Creatures added by mods (horses and others) can only be tamed with you nearby. You craft saddles and saddlebags. Riding stays open to everyone."),
                new Api.Perk(10, "Tier hides", "Make the Rancher's tier material at a workbench, one per biome from that biome's hides (Tanned Hide at 10, Troll Leather at 25, Draugr Sinew at 35, Frost Pelt at 45 ...). Smiths need it for every modded armor piece and cape of that tier."),
                new Api.Perk(GentleLevel.Value, "Gentle hand", "Tamed animals within " + NearRange.Value + " m of you take " + Mathf.RoundToInt(GentleCut.Value * 100) + "% less damage."),
                new Api.Perk(WinterLevel.Value, "Winter herd", "Animals do not breed in winter unless a rancher is within " + BreedRange.Value + " m; near you they breed at " + Mathf.RoundToInt(WinterMult.Value * 100) + "% of the normal rate."),
                new Api.Perk(BreedLevel.Value, "Herd breeder", "Animals within " + BreedRange.Value + " m of you breed " + Mathf.RoundToInt(BreedFaster.Value * 100) + "% faster and their young grow up faster."),
                new Api.Perk(MilkLevel.Value, "Milkmaid", "Tamed animals within " + Mathf.RoundToInt(MilkRange.Value) + " m of you give their common drop (meat, scraps, eggs...) once a day, no slaughter needed."),
                new Api.Perk(RiderLevel.Value, "Trail rider", "+" + Mathf.RoundToInt(RiderBonus.Value * 100) + "% speed and stamina for the mount you ride."),
                new Api.Perk(ButcherLevel.Value, "Butcher", "Tamed animals you slaughter drop " + Mathf.RoundToInt(ButcherBonus.Value * 100) + "% more meat, leather and hides."),
                new Api.Perk(BloodLevel.Value, "Bloodline", Mathf.RoundToInt(BloodChance.Value * 100) + "% chance an animal born near you comes out one star higher."));
            var h = new Harmony(Guid);
            // SafePatch applies the attributed patches in Patches and reports problems through the
            // warning logger.
            SafePatch.Apply(h, typeof(Patches), m => Logger.LogWarning(m));
            // Seasons is patched by hand because its type may not exist.
            PatchSeasons(h);
            Logger.LogInfo("PelvoTro " + Version + " loaded.");
        }

        private static void Load()
        {
            // Entries are comma-separated and empty ones are dropped, so "a,,b" gives two names.
            ButcherSet = new HashSet<string>(ButcherItems.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
            // Each rancher item name is trimmed, then gated to Ranching at StockLevel.
            foreach (var c in RancherItems.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                Content.SetGate(c.Trim(), Prof, StockLevel.Value);
        }

        private void PatchSeasons(Harmony h)
        {
            try
            {
                // The type and method are found by name through reflection, so nothing references
                // Seasons at compile time. If either is missing, the method returns without
                // patching, and exceptions are only logged.
                var t = AccessTools.TypeByName("Seasons.SeasonState");
                var m = t == null ? null : AccessTools.Method(t, "GetLivestockProcreationMultiplier");
                if (m == null) return;
                h.Patch(m, postfix: new HarmonyMethod(typeof(Plugin), nameof(SeasonsMult)));
                Logger.LogInfo("PelvoTro: Seasons found, winter herd hook on.");
            }
            catch (Exception e) { Logger.LogWarning("PelvoTro: Seasons hook failed: " + e.Message); }
        }

        // Winter herd: a rancher nearby makes animals breed even when Seasons says winter = 0.
        private static void SeasonsMult(ref float __result)
        {
            try
            {
                // A result at or below 0.0001 counts as winter breeding switched off. For example,
                // with Seasons returning 0, WinterMult 0.5 and a level-30 rancher within
                // BreedRange (WinterLevel 25), the result becomes 0.5. Nonzero rates are left
                // alone.
                if (s_cur != null && __result <= 0.0001f && WinterMult.Value > 0f &&
                    BestRancherNear(s_cur.transform.position, BreedRange.Value) >= WinterLevel.Value)
                    __result = WinterMult.Value;
            }
            catch (Exception ex) { Api.Oops("PelvoTro/Ranching.cs", ex); }
        }

        /// <summary>
        /// Returns 0 when no player is in range, so any positive level threshold fails there. A
        /// fresh list is built on each call.
        /// </summary>
        internal static int BestRancherNear(Vector3 pos, float range)
        {
            var ps = new List<Player>();
            Player.GetPlayersInRange(pos, range, ps);
            var best = 0;
            // The highest level among all players in range wins, so one qualified rancher is
            // enough.
            foreach (var p in ps) best = Math.Max(best, Api.PerkLevelOf(p, Prof));
            return best;
        }

        /// <summary>
        /// Cuts the name at the first "(Clone)" and trims it: "Horse(Clone)" becomes "Horse", and a
        /// name without the marker is only trimmed.
        /// </summary>
        private static string PrefabName(GameObject go)
        {
            var n = go.name;
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return (i < 0 ? n : n.Substring(0, i)).Trim();
        }

        /// <summary>
        /// True for an exact ButcherSet entry, or for any name containing Meat, Hide or Pelt in any
        /// case. "DeerHide" matches both ways; "Feathers" matches only through the set.
        /// </summary>
        internal static bool ButcherItem(string name)
        {
            return ButcherSet.Contains(name) || name.IndexOf("Meat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Hide", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Pelt", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Trail rider: while the local player rides a mount, it runs and stamina faster.
        private static readonly Dictionary<Sadle, Orig> s_boosted = new Dictionary<Sadle, Orig>();
        /// <summary>
        /// Holds the values from before the boost, so Restore writes them back exactly instead of
        /// dividing by the bonus.
        /// </summary>
        private sealed class Orig { public float Run, Speed, Swim, Stamina, Regen; }
        /// <summary>
        /// Procreation values saved by ProcPre and written back by ProcPost.
        /// </summary>
        private sealed class Saved { public float Duration, Chance; }
        /// <summary>
        /// Accessor for Character.m_lastHit; Butcher reads it to find who dealt the killing hit.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, HitData> s_lastHit = SafePatch.FieldRef<Character, HitData>("m_lastHit", m => Debug.LogWarning("PelvoTro: " + m));

        private void Update()
        {
            // Throttles the mount check to every 0.5 seconds of game time.
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            try
            {
                var me = Player.m_localPlayer;
                // The wanted mount is the local player's controlled Sadle, and it becomes null
                // when the player lacks the Trail rider level.
                var want = me != null ? me.GetDoodadController() as Sadle : null;
                if (want != null && !Api.HasPerk(Prof, RiderLevel.Value)) want = null;
                var gone = new List<Sadle>();
                // Keys are collected first because Restore removes entries, and a dictionary
                // cannot change while it is enumerated.
                foreach (var kv in s_boosted) if (kv.Key != want) gone.Add(kv.Key);
                foreach (var k in gone) Restore(k);
                // The ContainsKey check stops boosts from stacking. With RiderBonus 0.15 the mount
                // stays at 1.15x, where a second Boost would compound it to about 1.32x.
                if (want != null && !s_boosted.ContainsKey(want)) Boost(want);
            }
            catch (Exception e) { Logger.LogWarning(e.Message); }
        }

        private static void Boost(Sadle s)
        {
            // m_character is read by reflection. If it is missing, nothing is stored, so the next
            // tick tries again.
            var c = Traverse.Create(s).Field("m_character").GetValue<Character>();
            if (c == null) return;
            var o = new Orig { Run = c.m_runSpeed, Speed = c.m_speed, Swim = c.m_swimSpeed, Stamina = s.m_maxStamina, Regen = s.m_staminaRegen };
            float k = 1f + RiderBonus.Value;
            c.m_runSpeed *= k; c.m_speed *= k; c.m_swimSpeed *= k;
            s.m_maxStamina *= k; s.m_staminaRegen *= k;
            s_boosted[s] = o;
        }

        private static void Restore(Sadle s)
        {
            Orig o;
            // A destroyed Sadle compares equal to null in Unity, so its entry is dropped without
            // writing any values back.
            if (s == null || !s_boosted.TryGetValue(s, out o)) { s_boosted.Remove(s); return; }
            s_boosted.Remove(s);
            var c = Traverse.Create(s).Field("m_character").GetValue<Character>();
            if (c != null) { c.m_runSpeed = o.Run; c.m_speed = o.Speed; c.m_swimSpeed = o.Swim; }
            // Stamina values live on the Sadle itself, so they are restored even when the
            // character is gone.
            s.m_maxStamina = o.Stamina; s.m_staminaRegen = o.Regen;
        }

        // Milkmaid: once per in-game day, each tame animal near the local player gifts one
        // common drop (meat / scraps / eggs ... whatever its drop table already holds).
        private static readonly int s_milkKey = "vp_milk_day".GetStableHashCode();
        /// <summary>
        /// Next Time.time at which MilkTick scans; it is pushed 20 seconds ahead before the perk
        /// check, so players without the perk are also polled only that often.
        /// </summary>
        private static float s_nextMilk;

        internal static void MilkTick(Player me)
        {
            if (me == null || !Api.Active || Time.time < s_nextMilk) return;
            s_nextMilk = Time.time + 20f;
            if (!Api.HasPerk(Prof, MilkLevel.Value)) return;
            // Content.Day gives the day number compared against each animal's stored marker.
            var day = Content.Day();
            int got = 0;
            foreach (var ch in Character.GetAllCharacters())
            {
                // Only tamed non-player characters within MilkRange of the local player take part.
                if (ch == null || ch is Player || !ch.IsTamed()) continue;
                if (Vector3.Distance(ch.transform.position, me.transform.position) > MilkRange.Value) continue;
                var nv = ch.GetComponent<ZNetView>();
                // The last day an animal gave a drop is stored in its networked ZDO, with -1
                // meaning never. An animal already marked with today's day is skipped, whichever
                // player gave it.
                if (nv == null || !nv.IsValid() || nv.GetZDO().GetInt(s_milkKey, -1) == day) continue;
                var cd = ch.GetComponent<CharacterDrop>();
                if (cd == null || cd.m_drops == null) continue;
                // The most common drop is the highest m_chance among non-trophy prefabs. On a tie
                // the first one listed stays.
                CharacterDrop.Drop best = null;    // the animal's most common drop
                foreach (var d in cd.m_drops)
                    if (d != null && d.m_prefab != null && !d.m_prefab.name.StartsWith("Trophy", StringComparison.Ordinal))
                        if (best == null || d.m_chance > best.m_chance) best = d;
                if (best == null) continue;
                var item = best.m_prefab.GetComponent<ItemDrop>();
                if (item == null) continue;
                // Ownership is claimed before the day marker is written to the ZDO.
                if (!nv.IsOwner()) nv.ClaimOwnership();
                nv.GetZDO().Set(s_milkKey, day);
                // If the inventory cannot take the item, a one-item copy of its ItemData is
                // dropped one unit above the animal instead.
                if (!me.GetInventory().AddItem(best.m_prefab, 1))
                {
                    var data = item.m_itemData.Clone();
                    data.m_dropPrefab = best.m_prefab;
                    data.m_stack = 1;
                    ItemDrop.DropItem(data, 1, ch.transform.position + Vector3.up, Quaternion.identity);
                }
                // Counts drops that went to the inventory and drops placed on the ground alike.
                got++;
            }
            // One summary message per tick instead of one per animal.
            if (got > 0) Api.Note("Milkmaid: " + got + " animal" + (got == 1 ? "" : "s") + " gave you something today.");
        }

        [HarmonyPatch]
        internal static class Patches
        {
            private static float s_nextTameMsg;

            [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
            private static void MilkUpdate(Player __instance)
            {
                // Only the local player's Update drives the tick, so other players' instances do
                // nothing here.
                try { if (__instance == Player.m_localPlayer) MilkTick(__instance); }
                catch (Exception e) { Api.Oops("PelvoTro/Ranching.cs", e); }
            }

            [HarmonyPatch(typeof(Procreation), "Awake"), HarmonyPostfix]
            private static void ProcAwake(Procreation __instance)
            {
                // Raises the partner search range to at least PartnerRange and never lowers it: 3
                // becomes 5, while 8 stays 8.
                if (__instance.m_partnerCheckRange < PartnerRange.Value) __instance.m_partnerCheckRange = PartnerRange.Value;
            }

            // Hovering a creature shows why it won't tame.
            [HarmonyPatch(typeof(Tameable), "GetHoverText"), HarmonyPostfix]
            private static void Hover(Tameable __instance, ref string __result)
            {
                try
                {
                    // Nothing is added for tamed animals, when the API is inactive, or when there
                    // is no hover text.
                    if (__result == null || !Api.Active || __instance.IsTamed()) return;
                    // Vanilla prefabs are never gated; only creatures added by mods show the hint.
                    if (Content.IsVanillaPrefab(PrefabName(__instance.gameObject))) return;
                    if (BestRancherNear(__instance.transform.position, NearRange.Value) >= StockLevel.Value) return;
                    __result += "\n<color=#ffb060>Needs a Rancher (level " + StockLevel.Value + ") nearby to tame</color>";
                }
                catch (Exception e) { Api.Oops("PelvoTro/Ranching.cs", e); }
            }

            [HarmonyPatch(typeof(Tameable), "Tame"), HarmonyPrefix]
            private static bool Tame(Tameable __instance)
            {
                try
                {
                    var prefab = PrefabName(__instance.gameObject);
                    // Returning true runs the original Tame. Returning false below skips it, so
                    // taming makes no progress.
                    if (!Api.Active || Content.IsVanillaPrefab(prefab)) return true;
                    if (BestRancherNear(__instance.transform.position, NearRange.Value) >= StockLevel.Value) return true;
                    var me = Player.m_localPlayer;
                    // The notice goes only to a local player within 30 m, at most once every 8
                    // seconds across all animals.
                    if (me != null && Vector3.Distance(me.transform.position, __instance.transform.position) < 30f && Time.time >= s_nextTameMsg)
                    {   // one message per animal is annoying when you walk past a pen
                        s_nextTameMsg = Time.time + 8f;
                        me.Message(MessageHud.MessageType.Center, "It won't settle: a Rancher of level " + StockLevel.Value + " must be nearby to tame it.");
                    }
                    return false;
                }
                catch (Exception e) { Api.Oops("PelvoTro/Ranching.cs", e); }
                // After an exception the patch lets taming go ahead.
                return true;
            }

            // Gentle hand: the best rancher in range counts; attacker's range does not matter.
            [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPrefix]
            private static void Damage(Character __instance, HitData hit)
            {
                try
                {
                    // Only tamed non-player characters get the reduction, whoever attacks them.
                    if (hit == null || __instance is Player || !__instance.IsTamed()) return;
                    if (BestRancherNear(__instance.transform.position, NearRange.Value) < GentleLevel.Value) return;
                    // The hit is scaled by 1 minus the cut, so GentleCut 0.15 leaves 85% of the
                    // damage.
                    hit.ApplyModifier(1f - GentleCut.Value);
                }
                catch (Exception e) { Api.Oops("PelvoTro/Ranching.cs", e); }
            }

            // Herd breeder: pregnancies take faster and young grow up faster.
            [HarmonyPatch(typeof(Procreation), "Procreate"), HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void ProcPre(Procreation __instance, out Saved __state)
            {
                // A null state tells ProcPost there is nothing to restore. Priority.First makes
                // this prefix run before other prefixes on Procreate.
                __state = null;
                // s_cur is set before the try, so the Seasons postfix can see it even if the
                // rancher lookup throws.
                s_cur = __instance;
                try
                {
                    var level = BestRancherNear(__instance.transform.position, BreedRange.Value);
                    if (level >= BreedLevel.Value)
                    {
                        __state = new Saved { Duration = __instance.m_pregnancyDuration, Chance = __instance.m_pregnancyChance };
                        // Duration 10 with speedup 0.25 becomes 7.5, and chance 0.5 becomes
                        // 0.5/0.75, about 0.67, capped at 1. The 0.05 floor keeps the divisor
                        // positive when the speedup is 1 or more.
                        __instance.m_pregnancyDuration *= 1f - BreedFaster.Value;
                        __instance.m_pregnancyChance = Mathf.Min(1f, __instance.m_pregnancyChance / Mathf.Max(0.05f, 1f - BreedFaster.Value));
                    }
                    // Bloodline is armed from the same rancher level, whether or not Herd breeder
                    // applied.
                    s_birth = level >= BloodLevel.Value;
                }
                catch (Exception e) { Api.Oops("PelvoTro/Ranching.cs", e); }
            }

            /// <summary>
            /// A finalizer runs even if Procreate throws, so the thread-static flags and the
            /// changed fields are always reset.
            /// </summary>
            [HarmonyPatch(typeof(Procreation), "Procreate"), HarmonyFinalizer]
            private static void ProcPost(Procreation __instance, Saved __state)
            {
                s_birth = false;
                s_cur = null;
                if (__state != null) { __instance.m_pregnancyDuration = __state.Duration; __instance.m_pregnancyChance = __state.Chance; }
            }

            /// <summary>
            /// Adds one to the level only while s_birth is armed and the roll falls below
            /// BloodChance. Success disarms it, so at most one SetLevel per Procreate gains a star,
            /// while a failed roll lets a later SetLevel in the same call roll again.
            /// </summary>
            [HarmonyPatch(typeof(Character), "SetLevel"), HarmonyPrefix]
            private static void SetLevel(ref int level)
            {
                // Bloodline: one star more for an animal born near a rancher.
                if (s_birth && UnityEngine.Random.value < BloodChance.Value) { level += 1; s_birth = false; }
            }

            [HarmonyPatch(typeof(Growup), "GrowUpdate"), HarmonyPrefix]
            private static void GrowPre(Growup __instance, out float __state)
            {
                // -1 marks that nothing changed; GrowPost restores only values at or above 0.
                __state = -1f;
                try
                {
                    if (BestRancherNear(__instance.transform.position, BreedRange.Value) >= BreedLevel.Value)
                    {
                        __state = __instance.m_growTime;
                        // A grow time of 3000 with speedup 0.25 becomes 2250 during this update
                        // only.
                        __instance.m_growTime *= 1f - BreedFaster.Value;
                    }
                }
                catch (Exception e) { Api.Oops("PelvoTro/Ranching.cs", e); }
            }

            [HarmonyPatch(typeof(Growup), "GrowUpdate"), HarmonyFinalizer]
            private static void GrowPost(Growup __instance, float __state)
            {
                // Puts back the original grow time so the shortening never persists between
                // updates.
                if (__state >= 0f) __instance.m_growTime = __state;
            }

            // Butcher: tamed animal slaughtered by the rancher drops more.
            [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList"), HarmonyPostfix]
            private static void Butcher(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                try
                {
                    // The dying character is read by reflection from the CharacterDrop.
                    var ch = Traverse.Create(__instance).Field("m_character").GetValue<Character>();
                    if (ch == null || !ch.IsTamed() || __result == null) return;
                    // The killer comes from the last hit, and only a Player attacker at Butcher
                    // level counts.
                    var hit = s_lastHit(ch);
                    var me = hit != null ? hit.GetAttacker() as Player : null;
                    if (me == null || Api.PerkLevelOf(me, Prof) < ButcherLevel.Value) return;
                    for (int i = 0; i < __result.Count; i++)
                    {
                        var d = __result[i];
                        if (d.Key == null || !ButcherItem(d.Key.name)) continue;
                        float f = d.Value * ButcherBonus.Value;
                        // The whole part of count times bonus is always added, and the fraction is
                        // a chance of one more. With 3 meat and bonus 0.25, f is 0.75, giving 1
                        // extra 75% of the time. With 5 meat, f is 1.25, giving 1 extra plus a 25%
                        // chance of a second.
                        int extra = Mathf.FloorToInt(f) + (UnityEngine.Random.value < f - Mathf.Floor(f) ? 1 : 0);
                        // KeyValuePair cannot be changed, so the list entry is replaced with a new
                        // pair.
                        if (extra > 0) __result[i] = new KeyValuePair<GameObject, int>(d.Key, d.Value + extra);
                    }
                }
                catch (Exception e) { Api.Oops("PelvoTro/Ranching.cs", e); }
            }
        }
    }
}
