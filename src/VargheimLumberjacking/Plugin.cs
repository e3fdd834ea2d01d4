/*
 * Adds a lumberjacking skill ladder whose perks act through Harmony patches on tree, log, stump,
 * kiln and drop-table code. Awake binds every setting, registers the Seasoned Timber item and
 * recipe and the perk ladder, then applies the Patches class. ApplyShipCosts runs after
 * ObjectDB.Awake and again on player spawn, adding or removing Seasoned Timber costs on the listed
 * ship pieces according to each piece's gate level. Damage prefixes handle stamina refunds,
 * one-hit stumps and the once-a-day felling crew. The thread-static s_cutter is set only while a
 * tree takes RPC damage or a log is destroyed, so log direction and extra drops can find the
 * player who cut.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using VargheimProfessions;

namespace VargheimLumberjacking
{
    [BepInPlugin(Guid, "VargheimLumberjacking", Version)]
    [BepInDependency("fentetor.vargheim.professions", "0.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "fentetor.vargheim.lumberjacking";
        public const string Version = "1.1.0";
        private const string Prof = "Lumberjacking";
        internal const string Timber = "VP_SeasonedTimber";

        internal static ConfigEntry<int> TimberLevel, CleanLevel, ShipLevel, StumpLevel, SteadyLevel, CrewLevel, KindlingLevel;
        internal static ConfigEntry<float> KindlingRange, CleanChance, CrewRange;
        internal static ConfigEntry<string> CleanItems, TimberRecipe, ShipCosts;
        /// <summary>
        /// Rebuilt from CleanItems whenever any setting changes; matching is ordinal and
        /// case-sensitive, and entries are not trimmed, so a space after a comma becomes part of
        /// the item name.
        /// </summary>
        internal static HashSet<string> CleanSet = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Ship prefab name to Seasoned Timber amount, cleared and refilled on each ApplyShipCosts
        /// call.
        /// </summary>
        private static readonly Dictionary<string, int> s_shipCost = new Dictionary<string, int>(StringComparer.Ordinal);

        private static readonly AccessTools.FieldRef<Humanoid, Attack> s_curAttack =
            SafePatch.FieldRef<Humanoid, Attack>("m_currentAttack", m => Debug.LogWarning("VargheimLumberjacking: " + m));
        private static readonly AccessTools.FieldRef<Humanoid, Attack> s_prevAttack =
            SafePatch.FieldRef<Humanoid, Attack>("m_previousAttack", m => Debug.LogWarning("VargheimLumberjacking: " + m));
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> s_attackWeapon =
            SafePatch.FieldRef<Attack, ItemDrop.ItemData>("m_weapon", m => Debug.LogWarning("VargheimLumberjacking: " + m));
        /// <summary>
        /// HarmonyLib returns null here if the method is not found; SwingStamina checks for that
        /// and falls back to the shared attack cost.
        /// </summary>
        private static readonly System.Reflection.MethodInfo s_getStamina =
            AccessTools.Method(typeof(Attack), "GetAttackStamina", Type.EmptyTypes);

        /// <summary>
        /// These three cache a reflective lookup into the professions plugin; the flag is set
        /// before the lookup, so a failed lookup is not retried and ShipGate keeps returning -1.
        /// </summary>
        private static System.Reflection.MethodInfo s_gateOf;
        private static System.Reflection.FieldInfo s_gateLevel;
        private static bool s_gateLookup;
        /// <summary>
        /// Thread-static so that one thread's cutter never leaks into another; each prefix that
        /// sets it is paired with a finalizer that clears it, even when the patched method throws.
        /// </summary>
        [ThreadStatic] internal static Character s_cutter;
        /// <summary>
        /// Time of the last refund, used to allow at most one stamina refund per 0.4 seconds.
        /// </summary>
        private static float s_lastRefund;
        /// <summary>
        /// Re-entry guard: each t.Damage call inside Felling runs the TreeBase.Damage prefix again,
        /// which would otherwise start a new felling from inside the loop.
        /// </summary>
        private static bool s_felling;

        private void Awake()
        {
            TimberLevel = Config.Bind("Perks", "TimberLevel", 25, "Timber: trees you cut fall in the direction you face.");
            CleanLevel = Config.Bind("Perks", "CleanCutsLevel", 35, "Clean cuts level.");
            CleanChance = Config.Bind("Perks", "CleanCutsChance", 0.25f, "Clean cuts: chance of one extra fine wood / core wood per drop.");
            CleanItems = Config.Bind("Perks", "CleanCutsItems", "FineWood,RoundLog,YggdrasilWood,Blackwood", "Items that Clean cuts can double.");
            ShipLevel = Config.Bind("Perks", "ShipGradeTimberLevel", 45, "Ship-grade timber: level to craft Seasoned Timber.");
            TimberRecipe = Config.Bind("Perks", "SeasonedTimberRecipe", "FineWood:4,Resin:2", "Materials for one Seasoned Timber (crafted at the workbench).");
            ShipCosts = Config.Bind("Perks", "SeasonedTimberShips", "BigCargoShip:6,CargoShip:4,WarShip:6,MercantShip:4,HerculeShip:6,BBA_Knarr:4,KnarrBal:4,BBA_LargeRaft:2", "Big modded ships that need Seasoned Timber: 'ShipPrefab:amount', separated by ','. Ships that aren't installed are skipped.");
            StumpLevel = Config.Bind("Perks", "StumpPullerLevel", 60, "Stump puller: stumps and logs break in one hit.");
            KindlingLevel = Config.Bind("Perks", "KindlingLevel", 50, "Kindling level.");
            KindlingRange = Config.Bind("Perks", "KindlingRange", 30f, "Kindling: a charcoal kiln within this range of a lumberjack at the level gives twice the coal.");
            SteadyLevel = Config.Bind("Perks", "SteadyAxeLevel", 75, "Steady axe: axe swings that hit a tree, log or stump cost no stamina.");
            CrewLevel = Config.Bind("Perks", "FellingCrewLevel", 100, "Felling crew: once per in-game day, crouch and hit a tree to fell every tree around you.");
            CrewRange = Config.Bind("Perks", "FellingCrewRange", 10f, "Felling crew range in metres.");

            CleanSet = new HashSet<string>(CleanItems.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
            // SettingChanged fires for any entry, not only CleanItems, so the set is rebuilt on
            // every config change.
            Config.SettingChanged += (s, e) => CleanSet = new HashSet<string>(CleanItems.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);

            Content.AddItem("FineWood", Timber, "Seasoned Timber", "Dried, straight-grained timber from a skilled lumberjack. Needed for the big ships.",
                s => { s.m_weight = 3f; s.m_maxStackSize = 50; });
            // Recipe materials and the level are read once here; later edits to TimberRecipe or
            // ShipLevel do not change this recipe, though ShipLevel is read fresh by
            // ApplyShipCosts.
            Content.AddRecipe(Timber, "piece_workbench", 2, 1, TimberRecipe.Value, Prof, ShipLevel.Value);

            // Perk levels and texts are built from the config values at load time.
            Api.RegisterLadder(Prof, "VargheimLumberjacking " + Version,
                "Smoothbrain Lumberjacking: up to x2 yield and x3 damage at 100, less damage from falling trees, faster in forests.",
                new Api.Perk(10, "Tier timber", "Make the Lumberjack's tier material at a workbench, one per biome from that biome's wood (Seasoned Wood at 10, Core Timber at 25, Ancient Bark Plank at 35 ...). Weaponsmiths need it for every modded bow, crossbow, spear, polearm, shield and ammo of that tier."),
                new Api.Perk(20, "Strong back", "Carry weight grows from level 20 to +150 at 50 (a Ymir's Belt worth). Miners and Farmers get the same; the best one counts. (Applied by VargheimMining.)"),
                new Api.Perk(TimberLevel.Value, "Timber", "Trees you cut fall in the direction you face."),
                new Api.Perk(CleanLevel.Value, "Clean cuts", Mathf.RoundToInt(CleanChance.Value * 100f) + "% chance of extra fine wood or core wood."),
                new Api.Perk(ShipLevel.Value, "Ship-grade timber", "Craft Seasoned Timber at the workbench. The big modded ships need it."),
                new Api.Perk(KindlingLevel.Value, "Kindling", "Charcoal kilns within " + Mathf.RoundToInt(KindlingRange.Value) + " m of you give twice the coal."),
                new Api.Perk(StumpLevel.Value, "Stump puller", "Stumps and logs break in one hit."),
                new Api.Perk(SteadyLevel.Value, "Steady axe", "Chopping trees, logs and stumps costs no stamina."),
                new Api.Perk(CrewLevel.Value, "Felling crew", "Once per in-game day: crouch and hit a tree to fell every tree within " + CrewRange.Value + " m."));

            SafePatch.Apply(new Harmony(Guid), typeof(Patches), m => Logger.LogWarning(m));
            Logger.LogInfo("VargheimLumberjacking " + Version + " loaded.");
        }

        /// <summary>
        /// Safe to run more than once: an existing timber requirement is updated in place rather
        /// than added again. It does nothing until both ObjectDB and the timber prefab exist.
        /// </summary>
        internal static void ApplyShipCosts()
        {
            ObjectDB odb = ObjectDB.instance;
            if (odb == null) return;
            GameObject timber = odb.GetItemPrefab(Timber);
            if (timber == null) return;
            s_shipCost.Clear();
            // Entries without exactly one ':' or with a non-integer amount are skipped; a repeated
            // ship name keeps its last amount. For example "CargoShip:4,WarShip:x" gives CargoShip
            // 4 and ignores WarShip.
            foreach (string part in ShipCosts.Value.Split(',')) {
                string[] kv = part.Split(':');
                if (kv.Length != 2) continue;
                int amt;
                if (int.TryParse(kv[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out amt))
                    s_shipCost[kv[0].Trim()] = amt;
            }

            // A piece listed in several hammer tables is handled only once.
            HashSet<GameObject> done = new HashSet<GameObject>();
            List<string> needed = new List<string>();
            List<string> dropped = new List<string>();
            foreach (GameObject ig in odb.m_items) {
                ItemDrop id = ig != null ? ig.GetComponent<ItemDrop>() : null;
                PieceTable tab = id != null ? id.m_itemData.m_shared.m_buildPieces : null;
                if (tab == null) continue;
                foreach (GameObject pgo in tab.m_pieces) {
                    if (pgo == null || !done.Add(pgo)) continue;
                    int want;
                    if (!s_shipCost.TryGetValue(pgo.name, out want)) continue;
                    Piece pc = pgo.GetComponent<Piece>();
                    if (pc == null) continue;
                    // Works on a copy, with null resources treated as empty, and writes back with
                    // ToArray.
                    List<Piece.Requirement> req = new List<Piece.Requirement>(pc.m_resources ?? new Piece.Requirement[0]);
                    // Matches by prefab name so that a timber requirement added on an earlier run
                    // is found again.
                    Piece.Requirement existing = req.Find(r => r != null && r.m_resItem != null && r.m_resItem.gameObject.name == Timber);
                    int gate = ShipGate(pc);
                    // A gate of -1 (unknown) always counts as needed. With ShipLevel 45, a ship
                    // gated at 30 loses its timber cost and one gated at 60 keeps or gains it.
                    if (gate >= 0 && gate < ShipLevel.Value) {
                        if (existing != null) { req.Remove(existing); pc.m_resources = req.ToArray(); }
                        dropped.Add(pgo.name + "(" + gate + ")");
                        continue;
                    }
                    needed.Add(pgo.name + "(" + gate + ")");
                    if (existing != null) existing.m_amount = want;
                    else {
                        Piece.Requirement r = new Piece.Requirement();
                        // m_recover set to true so the timber is returned when the piece is
                        // deconstructed.
                        r.m_resItem = timber.GetComponent<ItemDrop>(); r.m_amount = want; r.m_recover = true;
                        req.Add(r);
                    }
                    pc.m_resources = req.ToArray();
                }
            }
            if (needed.Count + dropped.Count > 0)
                UnityEngine.Debug.Log("[VargheimLumberjacking] Seasoned Timber on ships " + string.Join(", ", needed.ToArray())
                    + "; not needed (gate below " + ShipLevel.Value + ") on " + string.Join(", ", dropped.ToArray()) + ".");
        }

        /// <summary>
        /// Reads the gate level through reflection from the professions plugin's GateOf(Piece) and
        /// the Level field of its nested Gate type, returning -1 when either cannot be found,
        /// GateOf returns null, or anything throws.
        /// </summary>
        internal static int ShipGate(Piece pc)
        {
            try {
                if (!s_gateLookup) {
                    s_gateLookup = true;
                    Type bt = AccessTools.TypeByName("VargheimProfessions.Plugin");
                    s_gateOf = bt != null ? AccessTools.Method(bt, "GateOf", new[] { typeof(Piece) }) : null;
                    Type gt = AccessTools.TypeByName("VargheimProfessions.Plugin+Gate");
                    s_gateLevel = gt != null ? AccessTools.Field(gt, "Level") : null;
                }
                object g = s_gateOf != null ? s_gateOf.Invoke(null, new object[] { pc }) : null;
                return g != null && s_gateLevel != null ? (int)s_gateLevel.GetValue(g) : -1;
            } catch { return -1; }
        }

        private static bool IsStub(GameObject go)
        {
            // Case-insensitive substring match, so any Destructible whose object name contains
            // "stub" counts, including clone names.
            return go != null && go.name.IndexOf("stub", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool LocalAttacker(HitData hit)
        {
            // Limits every perk in the damage prefixes to hits made by the local player.
            return hit != null && Player.m_localPlayer != null && hit.GetAttacker() == Player.m_localPlayer;
        }

        private static void OneHit(HitData hit)
        {
            // Max keeps any chop value already above 100000, and the prefix changes the hit before
            // the original Damage reads it.
            if (LocalAttacker(hit) && Api.HasPerk(Prof, StumpLevel.Value))
                hit.m_damage.m_chop = Mathf.Max(hit.m_damage.m_chop, 100000f);
        }

        private static void Refund(HitData hit)
        {
            Player p = Player.m_localPlayer;
            // LocalAttacker also guarantees p is not null before it is used below. The 0.4 s
            // window means a swing that lands on several targets refunds only once.
            if (!LocalAttacker(hit) || !Api.HasPerk(Prof, SteadyLevel.Value) || Time.time - s_lastRefund < 0.4f)
                return;
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            if (w == null || w.m_shared.m_skillType != Skills.SkillType.Axes) return;
            s_lastRefund = Time.time;
            // Adds back the stamina of the swing that caused this hit, not a fixed amount.
            p.AddStamina(SwingStamina(p, w));
        }

        // The swing reading the hit is still in flight, so its own cost is in the Attack fields, not SharedData.
        private static float SwingStamina(Player p, ItemDrop.ItemData w)
        {
            // Uses the current attack if it belongs to this weapon, otherwise the previous one; a
            // negative cost is clamped to 0. Errors are reported and fall through to the shared
            // attack cost below.
            try {
                Attack a = s_curAttack(p);
                if (a == null || s_attackWeapon(a) != w) a = s_prevAttack(p);
                if (a != null && s_attackWeapon(a) == w && s_getStamina != null)
                    return Mathf.Max(0f, (float)s_getStamina.Invoke(a, null));
            } catch (Exception e) { Api.Oops("VargheimLumberjacking/Lumberjacking.cs", e); }
            return w.m_shared.m_attack.m_attackStamina;
        }

        /// <summary>
        /// The day is marked as used before the loop, so a crouching hit with no other trees in
        /// range still uses up the day. Range is measured from the player, not from the tree that
        /// was hit.
        /// </summary>
        private static void Felling(TreeBase first, HitData hit)
        {
            Player p = Player.m_localPlayer;
            if (s_felling || !LocalAttacker(hit) || !p.IsCrouching()
                || !Api.HasPerk(Prof, CrewLevel.Value) || Content.UsedToday("felling"))
                return;
            Content.MarkUsedToday("felling");
            s_felling = true;
            int n = 0;
            try {
                foreach (TreeBase t in UnityEngine.Object.FindObjectsOfType<TreeBase>()) {
                    // The tree that was hit is skipped because its own damage call goes on
                    // normally after this prefix.
                    if (t == null || t == first || Vector3.Distance(t.transform.position, p.transform.position) > CrewRange.Value)
                        continue;
                    // Each synthetic hit copies the tool tier of the real hit so tier checks treat
                    // it the same way, aims one metre above the trunk base, and points away from
                    // the player.
                    HitData h = new HitData();
                    h.m_damage.m_chop = 100000f;
                    h.m_toolTier = hit.m_toolTier;
                    h.m_point = t.transform.position + Vector3.up;
                    h.m_dir = (t.transform.position - p.transform.position).normalized;
                    h.SetAttacker(p);
                    t.Damage(h);
                    // Counts trees that were damaged, not trees confirmed felled.
                    n++;
                }
            } finally { s_felling = false; }
            Api.Message("Felling crew! " + n + " tree" + (n == 1 ? "" : "s") + " come down. (Once per day.)");
        }

        [HarmonyPatch]
        internal static class Patches
        {
            [HarmonyPatch(typeof(Smelter), "Spawn"), HarmonyPrefix]
            private static void KilnSpawn(Smelter __instance, ref int stack)
            {
                try {
                    // Only kilns whose prefab name contains "charcoal_kiln" count, and only while
                    // the professions API is active.
                    if (__instance == null || !Api.Active || !Utils.GetPrefabName(__instance.gameObject).Contains("charcoal_kiln"))
                        return;
                    List<Player> near = new List<Player>();
                    Player.GetPlayersInRange(__instance.transform.position, KindlingRange.Value, near);
                    foreach (Player q in near) {
                        // The break doubles the stack only once, however many qualifying players
                        // are near: 1 coal becomes 2.
                        if (Api.PerkLevelOf(q, Prof) >= KindlingLevel.Value) { stack = stack * 2; break; }
                    }
                } catch (Exception e) { Api.Oops("VargheimLumberjacking/Lumberjacking.cs", e); }
            }

            /// <summary>
            /// Priority.Last makes this postfix run after other postfixes on ObjectDB.Awake.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void DbAwake()
            {
                try { ApplyShipCosts(); } catch (Exception e) { Api.Oops("VargheimLumberjacking/Lumberjacking.cs", e); }
            }

            /// <summary>
            /// Running again on spawn covers ship pieces that appear after ObjectDB.Awake; the
            /// update-in-place logic keeps repeated runs from stacking costs.
            /// </summary>
            [HarmonyPatch(typeof(Player), "OnSpawned"), HarmonyPostfix]
            private static void Spawned()
            {
                try { ApplyShipCosts(); } catch (Exception e) { Api.Oops("VargheimLumberjacking/Lumberjacking.cs", e); }
            }

            /// <summary>
            /// A prefix, so the tree still takes the (possibly changed) damage after the refund and
            /// felling checks.
            /// </summary>
            [HarmonyPatch(typeof(TreeBase), "Damage"), HarmonyPrefix]
            private static void TreeDamage(TreeBase __instance, HitData hit)
            {
                try { Refund(hit); Felling(__instance, hit); } catch (Exception e) { Api.Oops("VargheimLumberjacking/Lumberjacking.cs", e); }
            }

            [HarmonyPatch(typeof(TreeLog), "Damage"), HarmonyPrefix]
            private static void LogDamage(HitData hit)
            {
                try { Refund(hit); OneHit(hit); } catch (Exception e) { Api.Oops("VargheimLumberjacking/Lumberjacking.cs", e); }
            }

            [HarmonyPatch(typeof(Destructible), "Damage"), HarmonyPrefix]
            private static void StubDamage(Destructible __instance, HitData hit)
            {
                try { if (IsStub(__instance.gameObject)) { Refund(hit); OneHit(hit); } }
                catch (Exception e) { Api.Oops("VargheimLumberjacking/Lumberjacking.cs", e); }
            }

            [HarmonyPatch(typeof(TreeBase), "RPC_Damage"), HarmonyPrefix]
            private static void TreeRpcPre(HitData hit) { s_cutter = hit != null ? hit.GetAttacker() : null; }
            [HarmonyPatch(typeof(TreeBase), "RPC_Damage"), HarmonyFinalizer]
            private static void TreeRpcPost() { s_cutter = null; }

            [HarmonyPatch(typeof(TreeLog), "Destroy"), HarmonyPrefix]
            private static void LogDestroyPre(HitData hitData) { s_cutter = hitData != null ? hitData.GetAttacker() : null; }
            [HarmonyPatch(typeof(TreeLog), "Destroy"), HarmonyFinalizer]
            private static void LogDestroyPost() { s_cutter = null; }

            [HarmonyPatch(typeof(TreeBase), "SpawnLog"), HarmonyPrefix]
            private static void SpawnLog(ref Vector3 hitDir)
            {
                // Replaces the fall direction with the cutter's horizontal facing. If the cutter
                // faces almost straight up or down, the flattened vector is too short to normalize
                // reliably, so the original direction is kept.
                Player p = s_cutter as Player;
                if (p != null && Api.PerkLevelOf(p, Prof) >= TimberLevel.Value) {
                    Vector3 f = p.transform.forward;
                    f.y = 0f;
                    if (f.sqrMagnitude > 0.01f)
                        hitDir = f.normalized;
                }
            }

            [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new Type[] { })]
            [HarmonyPostfix]
            private static void Drops(List<GameObject> __result)
            {
                // Applies to any drop list built while s_cutter is set, meaning during tree RPC
                // damage or log destruction.
                Player p = s_cutter as Player;
                if (p == null || __result == null || Api.PerkLevelOf(p, Prof) < CleanLevel.Value)
                    return;
                List<GameObject> add = new List<GameObject>();
                // Each matching entry is rolled on its own, and the extras are gathered before
                // being added because the list cannot change while it is being iterated. With
                // [FineWood, FineWood, Wood] at 0.25, each FineWood has a 25% chance of one copy,
                // and Wood is never doubled.
                foreach (GameObject go in __result) {
                    if (go != null && CleanSet.Contains(go.name) && UnityEngine.Random.value < CleanChance.Value)
                        add.Add(go);
                }
                __result.AddRange(add);
            }
        }
    }
}
