/*
 * Adds the Farming profession's content and perks: a Farm Produce item and recipe, a Fertility
 * Totem and a Grow Lamp, a perk ladder, and Harmony hooks on planting, growing, plant health,
 * placement and picking. Planting writes "vp_hardy" and "vp_fertile" flags into the plant's ZDO.
 * Those flags are read later when the sapling becomes a crop, when grow time is computed, and by
 * the optional Seasons hooks. Lamp and totem positions are cached by a scan that runs at most once
 * every 5 seconds, and both InGreenhouse and NearTotem read that cache. A successful pick by the
 * local player runs the seed-saver and wild-harvest perks, and a static flag keeps wild harvest's
 * own picks from cascading. Awake must bind every config entry before the content and ladder
 * registration reads its values.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Api = VargheimProfessions.Api;

namespace VargheimFarming
{
    /// <summary>
    /// The professions mod is a hard dependency with a minimum version. Seasons is soft, so this
    /// plugin still loads without it, and PatchSeasons finds its types by name at runtime.
    /// </summary>
    [BepInPlugin(Plugin.Guid, "VargheimFarming", Plugin.Version)]
    [BepInDependency("fentetor.vargheim.professions", "0.4.0")]
    [BepInDependency("shudnal.Seasons", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance ID in Awake.
        /// </summary>
        public const string Guid = "fentetor.vargheim.farming";
        public const string Version = "1.1.3";

        /// <summary>
        /// Item ID for Farm Produce, used both for the item and for its recipe.
        /// </summary>
        internal const string Produce = "VP_FarmProduce";
        internal static ConfigEntry<int> ProduceLevel, ProduceAmount;
        internal static ConfigEntry<string> ProduceRecipe;

        /// <summary>
        /// Profession name passed to every Api.HasPerk check and to the ladder registration.
        /// </summary>
        private const string Prof = "Farming";
        /// <summary>
        /// Scan recognises placed totems and lamps by checking whether an object name starts with
        /// these IDs, so clone suffixes on instances still match.
        /// </summary>
        internal const string Totem = "VP_FertilityTotem";
        internal const string Lamp  = "VP_GrowLamp";

        // --- config ---
        internal static ConfigEntry<int> WildLevel, HardyLevel, SeedLevel, FertileLevel, GreenLevel;
        /// <summary>
        /// Ranges are in metres, measured from transform positions; chances and speed-up are
        /// fractions from 0 to 1.
        /// </summary>
        internal static ConfigEntry<float> WildRange, CropSeedChance, WildSeedChance, FertileRange, FertileSpeed, GreenRange;
        internal static ConfigEntry<string> WildItems, WildSeeds, TotemRecipe, LampRecipe;
        /// <summary>
        /// Matched ordinally, so case-sensitively, against the name of the item a Pickable drops;
        /// Awake rebuilds it from WildItems.
        /// </summary>
        internal static HashSet<string> WildSet = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Set first thing in Awake; PatchSeasons needs it for logging.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Time.time at which the next position scan may run. It starts at 0, so the first query
        /// always scans.
        /// </summary>
        private static float s_nextScan;
        /// <summary>
        /// Snapshot of lamp and totem positions from the last scan; it may be up to 5 seconds
        /// stale.
        /// </summary>
        private static readonly List<Vector3> s_lamps  = new List<Vector3>();
        private static readonly List<Vector3> s_totems = new List<Vector3>();

        private void Awake()
        {
            Instance = this;

            WildLevel    = Config.Bind("Perks", "WildHarvestLevel", 35, "Wild harvest level.");
            WildRange    = Config.Bind("Perks", "WildHarvestRange", 5f, "Wild harvest: picking one wild plant picks all of the same kind within this range.");
            WildItems    = Config.Bind("Perks", "WildHarvestItems", "Raspberry,Blueberries,Cloudberry,Mushroom,MushroomYellow,MushroomBlue,Thistle,Dandelion,MushroomJotunPuffs,MushroomMagecap,Fiddleheadfern,MushroomSmokePuff,Vineberry", "Items that count as wild plants.");
            ProduceLevel = Config.Bind("Perks", "FarmProduceLevel", 35, "Farm produce: level to make Farm Produce, which cooks need for modded dishes.");
            ProduceRecipe = Config.Bind("Perks", "FarmProduceRecipe", "Carrot:3,Raspberry:4,Dandelion:2", "Materials for Farm Produce (at a workbench).");
            ProduceAmount = Config.Bind("Perks", "FarmProduceAmount", 4, "Farm Produce per craft.");
            // The callback sets the new item's shared data so it stacks to 50, weighs 0.5 and
            // counts as a material with no food value.
            VargheimProfessions.Content.AddItem("Carrot", Produce, "Farm Produce", "A basket of fresh-picked farm vegetables. Cooks need it for modded dishes. Only a farmer can put it together.",
                s => { s.m_weight = 0.5f; s.m_maxStackSize = 50; s.m_food = 0f; s.m_itemType = ItemDrop.ItemData.ItemType.Material; });
            // Math.Max clamps the yield, so a configured amount of 0 or less still gives 1 per
            // craft.
            VargheimProfessions.Content.AddRecipe(Produce, "piece_workbench", 1, Math.Max(1, ProduceAmount.Value), ProduceRecipe.Value, Prof, ProduceLevel.Value);
            HardyLevel   = Config.Bind("Perks", "HardyCropsLevel", 40, "Hardy crops: crops a farmer of this level plants survive winter.");
            SeedLevel    = Config.Bind("Perks", "SeedSaverLevel", 60, "Seed saver level.");
            CropSeedChance = Config.Bind("Perks", "SeedSaverCropChance", 0.2f, "Seed saver: chance of an extra seed when harvesting a crop.");
            WildSeedChance = Config.Bind("Perks", "SeedSaverWildChance", 0.15f, "Seed saver: chance of a seed when picking a wild plant.");
            WildSeeds    = Config.Bind("Perks", "SeedSaverWildSeeds", "CarrotSeeds,TurnipSeeds,OnionSeeds", "Seeds found on wild plants (one at random).");
            FertileLevel = Config.Bind("Perks", "FertileSoilLevel", 75, "Fertile soil: level to build a Fertility Totem.");
            FertileRange = Config.Bind("Perks", "FertileSoilRange", 15f, "Fertile soil: crops planted within this range of a Fertility Totem grow faster.");
            FertileSpeed = Config.Bind("Perks", "FertileSoilSpeedup", 0.2f, "Fertile soil: grow this much faster.");
            TotemRecipe  = Config.Bind("Perks", "FertilityTotemRecipe", "FineWood:6,Honey:5,Resin:5", "Materials for a Fertility Totem.");
            GreenLevel   = Config.Bind("Perks", "GreenhouseLevel", 100, "Greenhouse: level to build a Grow Lamp.");
            GreenRange   = Config.Bind("Perks", "GreenhouseRange", 12f, "Greenhouse: anything planted within this range of a Grow Lamp ignores seasons and biome rules.");
            LampRecipe   = Config.Bind("Perks", "GrowLampRecipe", "FineWood:10,Crystal:4,SurtlingCore:2", "Materials for a Grow Lamp.");

            // Empty entries are dropped, so "A,,B" gives two names.
            WildSet = new HashSet<string>(WildItems.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);

            // Descriptions are built once from config at load; a speed-up of 0.2 shows as "20%
            // faster".
            VargheimProfessions.Content.AddPiece("piece_banner01", Totem, "Fertility Totem", "Crops anyone plants within " + FertileRange.Value + " m grow " + Mathf.RoundToInt(FertileSpeed.Value * 100) + "% faster.", "Hammer", TotemRecipe.Value, Prof, FertileLevel.Value);
            VargheimProfessions.Content.AddPiece("piece_groundtorch_green", Lamp, "Grow Lamp", "The heart of a greenhouse. Anything planted within " + GreenRange.Value + " m ignores seasons and biome rules.", "Hammer", LampRecipe.Value, Prof, GreenLevel.Value);

            // Some perk levels are fixed numbers and others come from config. Several entries
            // describe behaviour applied by other mods, and this plugin only registers their text.
            Api.RegisterLadder(Prof, "VargheimFarming " + Version, "Modded crops (RtDOcean, CookingAdditions, PlantEverything) are planted by farmers, by tier. Smoothbrain Farming: up to x3 grow speed and x2 yield at 100. Mass planting is a farmer perk; everyone else plants one at a time.",
                new Api.Perk(20, "Strong back", "Carry weight grows from level 20 to +150 at 50 (a Ymir's Belt worth). Miners and Lumberjacks get the same; the best one counts. (Applied by VargheimMining.)"),
                new Api.Perk(25, "Rows", "Plant and harvest in rows (Smoothbrain Farming)."),
                new Api.Perk(WildLevel.Value, "Wild harvest", "Picking a wild berry, mushroom or thistle picks every one of that kind within " + WildRange.Value + " m."),
                new Api.Perk(10, "Tier produce", "Make the Farmer's tier material at a workbench, one per biome from that biome's crops (Farm Produce at 10, Thistle Bundle at 25, Turnip Mash at 35 ...). Cooks need it for every modded dish of that tier, Mystics for magic gear."),
                new Api.Perk(HardyLevel.Value, "Hardy crops", "Crops you plant survive winter."),
                new Api.Perk(50, "Any biome", "Plant crops outside their home biome (Smoothbrain Farming)."),
                new Api.Perk(SeedLevel.Value, "Seed saver", Mathf.RoundToInt(CropSeedChance.Value * 100) + "% chance of an extra seed when harvesting crops; " + Mathf.RoundToInt(WildSeedChance.Value * 100) + "% chance of carrot, turnip or onion seeds from wild plants."),
                new Api.Perk(FertileLevel.Value, "Fertile soil", "Build a Fertility Totem: crops anyone plants within " + FertileRange.Value + " m grow " + Mathf.RoundToInt(FertileSpeed.Value * 100) + "% faster."),
                new Api.Perk(GreenLevel.Value, "Greenhouse", "Build a Grow Lamp: anything planted within " + GreenRange.Value + " m ignores seasons and biome rules, for anyone."));

            var harmony = new Harmony(Guid);
            // Patches are applied through SafePatch, which reports problems as warnings instead of
            // throwing.
            VargheimProfessions.SafePatch.Apply(harmony, typeof(Patches), msg => Logger.LogWarning(msg));
            // Seasons hooks go in their own try block, so a failed reflection lookup only logs and
            // loading continues.
            try { PatchSeasons(harmony); }
            catch (Exception e) { Logger.LogWarning("Seasons hooks skipped: " + e.Message); }
            Logger.LogInfo("VargheimFarming " + Version + " loaded.");
        }

        // ---------------------------------------------------------------- state

        internal static string PrefabName(GameObject go)
        {
            string n = go.name;
            // Strips the "(Clone)" suffix and surrounding spaces, so "Pickable_Carrot(Clone)"
            // becomes "Pickable_Carrot" and matches the keys built in CropSeeds.
            int clone = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return (clone >= 0 ? n.Substring(0, clone) : n).Trim();
        }

        internal static ZDO Zdo(Component c)
        {
            // Returns null when there is no ZNetView or its view is not valid, and every caller
            // checks for null before using the ZDO.
            var nv = c != null ? c.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        private static void Scan()
        {
            // Throttle: between scans, callers reuse the cached lists.
            if (Time.time < s_nextScan)
            {
                return;
            }
            // A lamp or totem built or removed after this point is not seen until the next scan,
            // up to 5 seconds later.
            s_nextScan = Time.time + 5f;
            s_lamps.Clear();
            s_totems.Clear();
            // Walks every registered WearNTear and sorts lamps and totems by name prefix; other
            // pieces are ignored.
            foreach (var wnt in WearNTear.GetAllInstances())
            {
                if (wnt == null)
                {
                    continue;
                }
                string n = wnt.gameObject.name;
                if (n.StartsWith(Lamp, StringComparison.Ordinal))
                {
                    s_lamps.Add(wnt.transform.position);
                }
                else if (n.StartsWith(Totem, StringComparison.Ordinal))
                {
                    s_totems.Add(wnt.transform.position);
                }
            }
        }

        internal static bool InGreenhouse(Vector3 pos)
        {
            Scan();
            // True if any lamp lies within GreenRange, inclusive; with no lamps the loop is
            // skipped and the result is false.
            for (int i = 0; i < s_lamps.Count; i++)
            {
                if (Vector3.Distance(s_lamps[i], pos) <= GreenRange.Value)
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool NearTotem(Vector3 pos)
        {
            Scan();
            // Same test against totems and FertileRange, returning false when no totem is cached.
            for (int i = 0; i < s_totems.Count; i++)
            {
                if (Vector3.Distance(s_totems[i], pos) <= FertileRange.Value)
                {
                    return true;
                }
            }
            return false;
        }

        // grown crop prefab -> its seed item, built from all plant pieces, modded or not
        internal static Dictionary<string, string> CropSeeds()
        {
            // Built once and then reused. If ObjectDB is not ready yet, an empty dictionary is
            // returned without caching, so a later call tries again.
            if (s_cropSeed != null || ObjectDB.instance == null)
            {
                return s_cropSeed ?? new Dictionary<string, string>();
            }
            s_cropSeed = new Dictionary<string, string>(StringComparer.Ordinal);
            // Walks the build-piece table of every item, such as a cultivator, to find every
            // plantable piece, including pieces added by other mods.
            foreach (var go in ObjectDB.instance.m_items)
            {
                var item = go != null ? go.GetComponent<ItemDrop>() : null;
                var table = item != null ? item.m_itemData.m_shared.m_buildPieces : null;
                if (table == null)
                {
                    continue;
                }
                foreach (var piecePrefab in table.m_pieces)
                {
                    var plant = piecePrefab != null ? piecePrefab.GetComponent<Plant>() : null;
                    var piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
                    // A plant piece counts only if it has a first resource to treat as its seed
                    // and a list of grown prefabs.
                    if (plant == null || piece == null || piece.m_resources == null || piece.m_resources.Length == 0 || piece.m_resources[0].m_resItem == null || plant.m_grownPrefabs == null)
                    {
                        continue;
                    }
                    foreach (var grown in plant.m_grownPrefabs)
                    {
                        if (grown != null && grown.GetComponent<Pickable>() != null)
                        {
                            // Key is the grown prefab's name, which matches PrefabName output. If
                            // two pieces grow the same crop, the later one overwrites the seed.
                            s_cropSeed[grown.name] = piece.m_resources[0].m_resItem.gameObject.name;
                        }
                    }
                }
            }
            return s_cropSeed;
        }
        /// <summary>
        /// Null until CropSeeds builds it successfully.
        /// </summary>
        private static Dictionary<string, string> s_cropSeed;

        // ---------------------------------------------------------------- wild harvest / seed saver

        private static void Spawn(string item, Vector3 pos)
        {
            // An unknown item name spawns nothing.
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            if (prefab != null)
            {
                // Drops the item 0.6 m above the picked plant.
                UnityEngine.Object.Instantiate(prefab, pos + Vector3.up * 0.6f, Quaternion.identity);
            }
        }

        /// <summary>
        /// Re-entrancy guard. Each extra pick from wild harvest goes through Pickable.Interact and
        /// the Picked postfix again, and this flag stops those nested calls from starting another
        /// sweep.
        /// </summary>
        private static bool s_massPicking;

        internal static void AfterPick(Pickable pk, Player p)
        {
            string prefab = PrefabName(pk.gameObject);
            string item = pk.m_itemPrefab != null ? pk.m_itemPrefab.name : "";
            string seedDrops;
            // A crop found in the seed table is never treated as wild, even if its item also
            // appears in WildSet.
            bool isCrop = CropSeeds().TryGetValue(prefab, out seedDrops);
            bool isWild = !isCrop && WildSet.Contains(item);

            // seed saver
            if (Api.HasPerk(Prof, SeedLevel.Value))
            {
                // One roll per pick. A crop uses CropSeedChance, so 0.2 gives an extra seed about
                // one pick in five, and a wild plant uses WildSeedChance.
                if (isCrop && UnityEngine.Random.value < CropSeedChance.Value)
                {
                    Spawn(seedDrops, pk.transform.position);
                }
                else if (isWild && UnityEngine.Random.value < WildSeedChance.Value)
                {
                    string[] choices = WildSeeds.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (choices.Length > 0)
                    {
                        // The integer Random.Range excludes its upper bound, so three configured
                        // seeds give an index from 0 to 2.
                        Spawn(choices[UnityEngine.Random.Range(0, choices.Length)].Trim(), pk.transform.position);
                    }
                }
            }

            // wild harvest: take every wild plant of the same kind in range
            if (isWild && !s_massPicking && Api.HasPerk(Prof, WildLevel.Value))
            {
                s_massPicking = true;
                try
                {
                    // A plant with several colliders appears several times in the overlap results;
                    // the instance-ID set makes it picked only once.
                    var seen = new HashSet<int>();
                    // Searches all layers and includes trigger colliders.
                    var cols = Physics.OverlapSphere(pk.transform.position, WildRange.Value, ~0, QueryTriggerInteraction.Collide);
                    for (int i = 0; i < cols.Length; i++)
                    {
                        var other = cols[i] != null ? cols[i].GetComponentInParent<Pickable>() : null;
                        // The sphere hits colliders, so the transform distance is checked again.
                        // Only other pickables dropping the same item that can be picked now are
                        // taken.
                        if (other == null || !seen.Add(other.GetInstanceID()) || other == pk || other.m_itemPrefab == null || other.m_itemPrefab.name != item || !other.CanBePicked() || Vector3.Distance(other.transform.position, pk.transform.position) > WildRange.Value)
                        {
                            continue;
                        }
                        // Picks as the same player, so the yield goes through the normal pick
                        // path.
                        other.Interact(p, false, false);
                    }
                }
                finally
                {
                    // Cleared in finally, so an exception mid-sweep does not leave wild harvest
                    // switched off.
                    s_massPicking = false;
                }
            }
        }

        private static void PatchSeasons(Harmony h)
        {
            // Type and method names are looked up by reflection. Without Seasons the type is null
            // and nothing is patched.
            var t = AccessTools.TypeByName("Seasons.ControlledComponentsExtentions");
            if (t == null)
            {
                return;
            }
            var hardy = AccessTools.Method(t, "ShouldSurviveWinter");
            var grow = AccessTools.Method(t, "ControlPlantGrowth");
            var ignored = AccessTools.Method(t, "IsIgnored");
            // Each hook is applied on its own, so a missing method skips only that hook.
            if (hardy != null) h.Patch(hardy, null, new HarmonyMethod(typeof(Plugin), nameof(SurvivePostfix)));
            if (grow != null) h.Patch(grow, null, new HarmonyMethod(typeof(Plugin), nameof(ControlPostfix)));
            if (ignored != null) h.Patch(ignored, null, new HarmonyMethod(typeof(Plugin), nameof(IgnoredPostfix)));
            // Logs which of the three hooks were found, for example "True/True/False".
            Instance.Logger.LogInfo("Seasons found: hardy crops / greenhouse hooks " + (hardy != null) + "/" + (grow != null) + "/" + (ignored != null) + ".");
        }

        /// <summary>
        /// Only turns false into true: a plant survives winter if its ZDO carries the hardy flag or
        /// it stands inside a greenhouse. Errors are reported through Api.Oops and leave Seasons'
        /// result unchanged.
        /// </summary>
        private static void SurvivePostfix(MonoBehaviour behaviour, ref bool __result)
        {
            try
            {
                if (__result || behaviour == null)
                {
                    return;
                }
                var zdo = Zdo(behaviour);
                if ((zdo != null && zdo.GetBool("vp_hardy")) || InGreenhouse(behaviour.transform.position))
                {
                    __result = true;
                }
            }
            catch (Exception e) { Api.Oops("VargheimFarming/Farming.cs", e); }
        }

        /// <summary>
        /// Only turns true into false, for behaviours inside a greenhouse; a false result is never
        /// changed.
        /// </summary>
        private static void ControlPostfix(MonoBehaviour behaviour, ref bool __result)
        {
            try
            {
                if (__result && behaviour != null && InGreenhouse(behaviour.transform.position))
                {
                    __result = false;
                }
            }
            catch (Exception e) { Api.Oops("VargheimFarming/Farming.cs", e); }
        }

        /// <summary>
        /// Marks a pickable inside a greenhouse as ignored by Seasons; an existing true result is
        /// kept.
        /// </summary>
        private static void IgnoredPostfix(Pickable pickable, ref bool __result)
        {
            try
            {
                if (!__result && pickable != null && InGreenhouse(pickable.transform.position))
                {
                    __result = true;
                }
            }
            catch (Exception e) { Api.Oops("VargheimFarming/Farming.cs", e); }
        }

        /// <summary>
        /// Applied through SafePatch from Awake; each hook catches its own exceptions so the game
        /// method's outcome stands.
        /// </summary>
        [HarmonyPatch]
        internal static class Patches
        {
            // hook: hardy crops and fertile soil get marked when planted
            [HarmonyPatch(typeof(Piece), "SetCreator")]
            [HarmonyPostfix]
            private static void Planted(Piece __instance)
            {
                try
                {
                    // SetCreator runs for every piece, so only pieces with a Plant go on.
                    if (__instance.GetComponent<Plant>() == null)
                    {
                        return;
                    }
                    var zdo = Zdo(__instance);
                    if (zdo == null)
                    {
                        return;
                    }
                    if (Api.HasPerk(Prof, HardyLevel.Value))
                    {
                        // Stored in the ZDO, so the flag persists with the world and is seen by
                        // every client.
                        zdo.Set("vp_hardy", true);
                    }
                    // Fertility is decided once, at planting. A totem built later does not speed
                    // up plants already in the ground, and removing a totem does not clear the
                    // flag.
                    if (NearTotem(__instance.transform.position))
                    {
                        zdo.Set("vp_fertile", true);
                    }
                }
                catch (Exception e) { Api.Oops("VargheimFarming/Farming.cs", e); }
            }

            [HarmonyPatch(typeof(Plant), "Grow")]
            [HarmonyPostfix]
            private static void Grown(Plant __instance, GameObject __result)
            {
                try
                {
                    // Grow returns the new crop object. Only the hardy flag is copied from sapling
                    // to crop; the fertile flag is not carried over.
                    var sapling = Zdo(__instance);
                    var crop = __result != null ? Zdo(__result.transform) : null;
                    if (sapling != null && crop != null && sapling.GetBool("vp_hardy"))
                    {
                        crop.Set("vp_hardy", true);
                    }
                }
                catch (Exception e) { Api.Oops("VargheimFarming/Farming.cs", e); }
            }

            [HarmonyPatch(typeof(Plant), "GetGrowTime")]
            [HarmonyPostfix]
            private static void GrowTime(Plant __instance, ref float __result)
            {
                try
                {
                    var zdo = Zdo(__instance);
                    if (zdo != null && zdo.GetBool("vp_fertile"))
                    {
                        // Scales the grow time down, for example 3000 s × (1 − 0.2) = 2400 s with
                        // the default speed-up.
                        __result *= 1f - FertileSpeed.Value;
                    }
                }
                catch (Exception e) { Api.Oops("VargheimFarming/Farming.cs", e); }
            }

            // Greenhouse: plants inside ignore wrong biome and temperature.
            [HarmonyPatch(typeof(Plant), "UpdateHealth")]
            [HarmonyPostfix]
            private static void Health(Plant __instance, ref Plant.Status ___m_status)
            {
                try
                {
                    // Only wrong-biome, too-cold and too-hot statuses are overridden; any other
                    // status is left as it is.
                    if (___m_status == Plant.Status.WrongBiome || ___m_status == Plant.Status.TooCold || ___m_status == Plant.Status.TooHot)
                    {
                        if (InGreenhouse(__instance.transform.position))
                        {
                            ___m_status = Plant.Status.Healthy;
                        }
                    }
                }
                catch (Exception e) { Api.Oops("VargheimFarming/Farming.cs", e); }
            }

            // Placement preview can refuse planting outside the plant's biome; lift that inside a greenhouse.
            [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
            [HarmonyPostfix]
            private static void Ghost(Player __instance, ref Player.PlacementStatus ___m_placementStatus, GameObject ___m_placementGhost)
            {
                try
                {
                    if (___m_placementStatus == Player.PlacementStatus.WrongBiome && ___m_placementGhost != null && ___m_placementGhost.GetComponent<Plant>() != null && InGreenhouse(___m_placementGhost.transform.position))
                    {
                        // The field alone does not update the ghost, so the private
                        // SetPlacementGhostValid(true) is also called through Traverse to mark the
                        // preview as valid.
                        ___m_placementStatus = Player.PlacementStatus.Valid;
                        Traverse.Create(__instance).Method("SetPlacementGhostValid", new[] { typeof(bool) }).GetValue(new object[] { true });
                    }
                }
                catch (Exception e) { Api.Oops("VargheimFarming/Farming.cs", e); }
            }

            // harvest perks: seed saver and wild harvest
            [HarmonyPatch(typeof(Pickable), "Interact")]
            [HarmonyPostfix]
            private static void Picked(Pickable __instance, Humanoid character, bool __result)
            {
                try
                {
                    var p = character as Player;
                    // Perks run only after a successful pick by the local player, which also
                    // covers the nested picks from wild harvest.
                    if (__result && p != null && p == Player.m_localPlayer)
                    {
                        AfterPick(__instance, p);
                    }
                }
                catch (Exception e) { Api.Oops("VargheimFarming/Farming.cs", e); }
            }
        }
    }
}
