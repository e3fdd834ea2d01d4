/*
 * Adds a set of craftable brews (healing kits and timed potions), the Alembic station that brews
 * them, their recipes, perks and a tooltip, then runs their use, crafting results and combat
 * effects in play. Bind turns each Kit and Potion call into a Brew record with its status effect,
 * registers items and recipes from the Brews list, and fills s_byPrefab, the prefab-name lookup
 * that every later step relies on. Harmony prefixes send item use into Use, where kits and potions
 * keep separate cooldowns. A DoCrafting prefix and postfix share a CraftState snapshot so
 * AfterCraft can find the new stack, tag it with the crafter's level and apply the bonus perks.
 * Other patches check for particular potion effects by stable name hash to change damage, food
 * health and night light, so Bind must run before them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VargheimProfessions;

namespace VargheimMysticCrafting
{
    internal static class Alchemy
    {
        /// <summary>
        /// The profession whose level the recipes require and AfterCraft reads; its stable hash
        /// also becomes the skill type raised on each brew.
        /// </summary>
        private const string Prof = "Jewelcrafting";
        internal const string AlembicPiece = "VP_Alembic";
        /// <summary>
        /// Object names of the two shared cooldown effects; Use looks them up through NameHash.
        /// </summary>
        private const string KitCooldownName = "VP_KitCooldown";
        private const string PotionCooldownName = "VP_PotionCooldown";
        /// <summary>
        /// Key in an item's m_customData holding the crafter's perk level as an invariant-culture
        /// integer string; Tooltip and Use compare it with DistilLevel.
        /// </summary>
        private const string BrewTag = "vp_brew";

        /// <summary>
        /// Bound in Bind before any brew is registered, because item descriptions and perk texts
        /// read these values.
        /// </summary>
        internal static ConfigEntry<int> AlembicLevel, SteadyLevel, DistilLevel, PanaceaLevel;
        internal static ConfigEntry<float> SteadyChance, DistilBonus;
        internal static ConfigEntry<float> KitCooldown, PotionCooldown, KitHealScale, PotionTimeScale;
        internal static ConfigEntry<string> AlembicRecipe;
        /// <summary>
        /// Filled in call order by Kit and Potion inside Bind; the registration loop then walks it,
        /// so that order decides which brew lends its icon to each cooldown.
        /// </summary>
        internal static readonly List<Brew> Brews = new List<Brew>();

        /// <summary>
        /// One craftable kit or potion; Kit chooses between the healing path and the timed-effect
        /// path in Use.
        /// </summary>
        internal sealed class Brew
        {
            public string Prefab, Name, Flavor, Base, Recipe;
            /// <summary>
            /// Level is the profession level the recipe requires, Amount is the batch size (3 for
            /// every brew), and Tier scales brewing skill gain in AfterCraft.
            /// </summary>
            public int Tier, Level, Amount;
            public bool Kit;
            // Kit regeneration.
            public float Seconds, Heal;
            /// <summary>
            /// Run once on the new SE_Stats in Potion to set the potion's stat changes.
            /// </summary>
            public Action<SE_Stats> Stats;
            // A potion gives one of the Meads' own effects for a long time, with
            // the mead's own name. Specials cover what a straight copy cannot.
            public string VanillaSE, Special;
            /// <summary>
            /// The brew's own status effect; it stays null for potions that borrow a vanilla mead.
            /// </summary>
            public StatusEffect Effect;
            public GameObject Go;
        }

        /// <summary>
        /// Shared cooldown effects, one per kind; the registration loop fills their icon and Use
        /// rewrites their m_ttl from config before every add.
        /// </summary>
        private static StatusEffect s_kitCd, s_potionCd;
        /// <summary>
        /// Ordinal lookup from prefab name to brew; Tooltip, Use and BeforeCraft give up at once
        /// for items that are not in it.
        /// </summary>
        private static readonly Dictionary<string, Brew> s_byPrefab
            = new Dictionary<string, Brew>(StringComparer.Ordinal);
        /// <summary>
        /// Reflected Skills.IsSkillValid; it may resolve to null, so AfterCraft checks it before
        /// invoking.
        /// </summary>
        private static readonly MethodInfo s_isSkillValid
            = AccessTools.Method(typeof(Skills), "IsSkillValid", new[] { typeof(Skills.SkillType) });

        /// <summary>
        /// Order matters: config first, then Kit and Potion fill Brews, then the cooldowns exist
        /// before the loop reads s_kitCd and s_potionCd for icons, and last the hashes the patches
        /// compare against.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            AlembicLevel = cfg.Bind("Alchemy", "AlembicLevel", 25, "Alchemist level to build the Alembic (hammer, Misc). Potions and kits are brewed there.");
            AlembicRecipe = cfg.Bind("Alchemy", "AlembicRecipe", "Copper:10,FineWood:10,Resin:5,Stone:10", "Materials for the Alembic.");
            SteadyLevel = cfg.Bind("Alchemy", "SteadyBrewLevel", 40, "Steady brew level.");
            SteadyChance = cfg.Bind("Alchemy", "SteadyBrewChance", 0.25f, "Steady brew: chance each batch yields one extra.");
            DistilLevel = cfg.Bind("Alchemy", "DoubleDistilLevel", 60, "Double distil level.");
            DistilBonus = cfg.Bind("Alchemy", "DoubleDistilBonus", 0.5f, "Double distil: potions you brew last this much longer (0.5 = +50%).");
            PanaceaLevel = cfg.Bind("Alchemy", "PanaceaLevel", 90, "Panacea level: once per in-game day a batch costs nothing (materials are returned).");
            KitCooldown = cfg.Bind("Alchemy", "KitCooldownSeconds", 120f, "All field kits share this cooldown (separate from meads and potions).");
            PotionCooldown = cfg.Bind("Alchemy", "PotionCooldownSeconds", 120f, "All potions share this cooldown (separate from meads and kits).");
            KitHealScale = cfg.Bind("Alchemy", "KitHealScale", 1f, "Multiplier on every kit's healing (1 = the listed values).");
            PotionTimeScale = cfg.Bind("Alchemy", "PotionTimeScale", 1f, "Multiplier on every potion's duration.");

            // Kits: an ordinary fibre from each profession the kit blends, all
            // anyone can gather and none of them another Alchemist's secret. The
            // kit is tiered by what it does, and the tier is one generation from
            // the materials it is made from.
            Kit("VP_FieldDressing", "Field Dressing", "Linen, fish oil and a farmer's herbs. Bind it tight and keep moving.", "MeadHealthMinor", 0, 10, "VP_FishingT0:1,VP_FarmingT0:1,LeatherScraps:4", 60f);
            // Each kit heals its amount over a fixed 8 s, scaled at use time by KitHealScale.
            Kit("VP_BogSalve", "Bog Salve", "Pitch and turnip mash boiled black. It draws the rot out of a wound.", "MeadHealthMedium", 2, 35, "VP_FishingT2:1,VP_FarmingT2:1,Guck:2", 120f);
            Kit("VP_SunSalve", "Sun Salve", "Barley, lox fat and tar. Smells like a Fuling camp; works like a blessing.", "MeadHealthMajor", 4, 55, "VP_FarmingT4:1,LoxMeat:1,Tar:1", 200f);
            Kit("VP_AshenSalve", "Ashen Salve", "Vineberry, magma-fish oil and charcoal resin. What the Ashlands take, this gives back.", "MeadHealthLingering", 6, 75, "VP_FarmingT6:1,VP_FishingT6:1,CharcoalResin:2", 300f);

            // Potions: each base is a Mead an ordinary man can already find. The
            // reagents are tier-held, so what a very good Alchemist brews takes
            // the Ashlands to make.
            Potion("VP_DraughtOfVigour", "Draught of Vigour", "Thistle and pike glue. The legs of a deer, for a while.", "MeadStaminaMinor", 1, 25, "VP_FarmingT1:1,VP_FishingT1:1,Honey:4", 300f, se => se.m_staminaRegenMultiplier = 1.25f, null, null);
            // Borrows the mead's own effect; the cure_poison special also strips Poison when
            // drunk.
            Potion("VP_Antivenom", "Antivenom", "Troll leather ash in honey. Bitter, and the bite stops burning.", "MeadPoisonResist", 1, 25, "VP_RanchingT1:1,Honey:4,Thistle:2", 120f, null, "MeadPoisonResist", "cure_poison");
            // Potions with a special and no vanilla effect are recognised by the patches through
            // the stable hash of their prefab name, which Potion also gives their status effect.
            Potion("VP_Nightsight", "Nightsight", "Draugr sinew steeped in blueberries. The dark thins out.", "MeadTasty", 2, 35, "VP_RanchingT2:1,Blueberries:6,Mushroom:4", 300f, null, null, "night");
            // A straight copy of the frost mead's effect, lengthened to 600 s.
            Potion("VP_FrostWard", "Frost Ward", "Frost roe and silver dust. The mountain's cold slides off you.", "MeadFrostResist", 3, 45, "VP_FishingT3:1,VP_MiningT3:1,Honey:4", 600f, null, "MeadFrostResist", null);
            Potion("VP_WarriorsDraught", "Warrior's Draught", "Onion mash and raw bloodbag. Hits land harder and you stagger less.", "MeadStaminaMedium", 3, 45, "VP_FarmingT3:1,Bloodbag:2,Honey:4", 180f, null, null, "warrior");
            Potion("VP_LoxVitality", "Lox Vitality", "Lox leather and sea salt. More of you to kill.", "MeadHealthMajor", 4, 55, "VP_RanchingT4:1,VP_FishingT4:1,Cloudberry:6", 300f, null, null, "vitality");
            Potion("VP_DeepBreath", "Deep Breath", "Sea salt and a pufferfish bladder. The water forgets to drown you.", "MeadStaminaLingering", 4, 55, "VP_FishingT4:1,Bloodbag:2,Honey:4", 180f, null, null, "water");
            Potion("VP_EitrTonic", "Eitr Tonic", "Glowfish essence in dvergr flux. The air hums.", "MeadEitrMinor", 5, 65, "VP_FishingT5:1,VP_MiningT5:1,MushroomMagecap:4", 300f, se => se.m_eitrRegenMultiplier = 1.5f, null, null);
            Potion("VP_StarWard", "Star Ward", "Mycelium and a shard of a starred beast. Their blows find less of you.", "MeadHealthLingering", 5, 65, "VP_FarmingT5:1,Softtissue:2,Sap:2", 300f, null, null, "star_ward");
            Potion("VP_NemesisBane", "Nemesis Bane", "Flametal flux and ask leather. For the ones with names.", "BarleyWine", 6, 75, "VP_MiningT6:1,VP_RanchingT6:1,CharcoalResin:2", 180f, null, null, "nemesis_bane");

            // Created here, after the brews and before the loop, because the loop dereferences
            // both to set their icons.
            s_kitCd = Cooldown(KitCooldownName, "Kit cooldown", "Field kits are on cooldown.");
            s_potionCd = Cooldown(PotionCooldownName, "Potion cooldown", "Alchemist potions are on cooldown.");
            // Cached so the damage, food and night patches compare an int instead of hashing
            // strings on every call.
            s_waterHash = "VP_DeepBreath".GetStableHashCode();
            s_nightHash = "VP_Nightsight".GetStableHashCode();
            s_starHash = "VP_StarWard".GetStableHashCode();
            s_baneHash = "VP_NemesisBane".GetStableHashCode();
            s_warriorHash = "VP_WarriorsDraught".GetStableHashCode();
            s_vitalityHash = "VP_LoxVitality".GetStableHashCode();
            // The station is made from the cauldron piece; the callback renames its crafting
            // station and moves the piece into the Misc category.
            Content.AddPiece("piece_cauldron", AlembicPiece, "Alembic", "An alchemist's still. Potions and field kits are brewed here. A builder places it; the Alchemist brews.", "Hammer", AlembicRecipe.Value, "Building", 25, go =>
            {
                var station = go.GetComponent<CraftingStation>(); if (station != null) station.m_name = "Alembic";
                var piece = go.GetComponent<Piece>(); if (piece != null) piece.m_category = Piece.PieceCategory.Misc;
            });

            foreach (var brew in Brews)
            {
                // The text is built once from config here. Sun Salve: heal 200 × KitHealScale 1
                // gives "Heals 200 over 8 s"; Frost Ward: 600 s × PotionTimeScale 1 / 60 gives
                // "Lasts 10 min".
                Content.AddItem(brew.Base, brew.Prefab, brew.Name,
                    brew.Flavor + (brew.Kit
                        ? "\nHeals " + Mathf.RoundToInt(brew.Heal * KitHealScale.Value) + " over " + brew.Seconds + " s. Anyone can use it."
                        : "\nLasts " + Mathf.RoundToInt(brew.Seconds * PotionTimeScale.Value / 60f) + " min. Anyone can use it."),
                    s =>
                    {
                        // Drinkable, not edible.
                        s.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                        s.m_maxStackSize = 10; s.m_weight = .5f;
                        // Clears all food values and the consume effect so the item applies
                        // nothing by itself; Use adds the effect and the cooldown instead.
                        s.m_food = 0f; s.m_foodStamina = 0f; s.m_foodEitr = 0f;
                        s.m_foodBurnTime = 0f; s.m_foodRegen = 0f;
                        s.m_consumeStatusEffect = null; s.m_value = 0;
                        // It can be taken through a portal, and the cooldown
                        // status effect carries the brew's own flask icon
                        // (shown on the HUD while the timer runs).
                        s.m_teleportable = true;
                        // The first kit and the first potion with an effect and an icon supply the
                        // shared cooldown icons; borrowed-mead potions have no Effect and skip
                        // this.
                        if (brew.Effect != null && s.m_icons != null && s.m_icons.Length > 0)
                        {
                            brew.Effect.m_icon = s.m_icons[0];
                            if (brew.Kit && s_kitCd.m_icon == null) s_kitCd.m_icon = s.m_icons[0];
                            if (!brew.Kit && s_potionCd.m_icon == null) s_potionCd.m_icon = s.m_icons[0];
                        }
                    });
                // Every recipe needs one of another profession's own materials.
                Content.AddRecipe(brew.Prefab, AlembicPiece, 1, brew.Amount, brew.Recipe, Prof, brew.Level);
                // Later writes under a duplicate prefab name replace earlier ones.
                s_byPrefab[brew.Prefab] = brew;
            }

            // The cooldowns are registered only after the loop so they carry the icons set there.
            Content.AddStatusEffect(s_kitCd);
            Content.AddStatusEffect(s_potionCd);
            Content.AddTooltip(Tooltip);
        }

        /// <summary>
        /// The fixed thresholds 35 to 75 match the Level each group of brews is given in Bind; the
        /// configurable levels and percentages are read each time this is called.
        /// </summary>
        internal static Api.Perk[] Perks()
        {
            return new[]
            {
                new Api.Perk(AlembicLevel.Value, "Alembic", "Build the Alembic and brew Field Dressings and the Black Forest potions. Every brew needs a tier material from another profession; anyone can use what you make."),
                new Api.Perk(35, "Swamp brews", "Bog Salve, Nightsight."),
                new Api.Perk(SteadyLevel.Value, "Steady brew", Mathf.RoundToInt(SteadyChance.Value * 100f) + "% chance each batch yields one extra."),
                new Api.Perk(45, "Mountain brews", "Frost Ward, Warrior's Draught."),
                new Api.Perk(55, "Plains brews", "Sun Salve, Lox Vitality, Deep Breath."),
                new Api.Perk(DistilLevel.Value, "Double distil", "Potions you brew last " + Mathf.RoundToInt(DistilBonus.Value * 100f) + "% longer."),
                new Api.Perk(65, "Mistlands brews", "Eitr Tonic, Star Ward."),
                new Api.Perk(75, "Ashlands brews", "Ashen Salve, Nemesis Bane."),
                new Api.Perk(PanaceaLevel.Value, "Panacea", "Once a day a batch costs nothing.")
            };
        }

        /// <summary>
        /// Builds a kit with a fixed 8 s heal at 1 s ticks and a batch of 3. The effect is named
        /// after the prefab so its NameHash resolves, and the heal set here is replaced by the
        /// scaled value in Use.
        /// </summary>
        private static void Kit(string prefab, string name, string flavor, string baseItem, int tier, int level, string recipe, float heal)
        {
            var brew = new Brew { Prefab = prefab, Name = name, Flavor = flavor, Base = baseItem, Tier = tier, Level = level, Recipe = recipe, Amount = 3, Kit = true, Seconds = 8f, Heal = heal };
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = prefab;
            se.m_name = name; se.m_tooltip = "Healing.";
            se.m_ttl = brew.Seconds;
            se.m_healthOverTime = heal; se.m_healthOverTimeDuration = brew.Seconds; se.m_healthOverTimeInterval = 1f;
            brew.Effect = se;
            Content.AddStatusEffect(se);
            Brews.Add(brew);
        }

        /// <summary>
        /// Creates an SE_Stats only when no vanilla mead is named; with one, Effect stays null and
        /// Use borrows the mead's effect at drink time.
        /// </summary>
        private static void Potion(string prefab, string name, string flavor, string baseItem, int tier, int level, string recipe, float seconds, Action<SE_Stats> stats, string vanillaSE, string special)
        {
            var brew = new Brew { Prefab = prefab, Name = name, Flavor = flavor, Base = baseItem, Tier = tier, Level = level, Recipe = recipe, Amount = 3, Kit = false, Seconds = seconds, Stats = stats, VanillaSE = vanillaSE, Special = special };
            if (vanillaSE == null)
            {
                var se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = prefab;
                se.m_name = name; se.m_tooltip = flavor;
                se.m_ttl = seconds;
                if (stats != null) stats(se);
                brew.Effect = se;
                Content.AddStatusEffect(se);
            }
            // Potions that borrow a vanilla mead add nothing of their own: the
            // mead keeps its name and effect, so the HUD shows what it always
            // shows.
            Brews.Add(brew);
        }

        /// <summary>
        /// A plain StatusEffect acting only as a timer; the 120 s set here is overwritten in Use
        /// before each add.
        /// </summary>
        private static StatusEffect Cooldown(string name, string label, string tip)
        {
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = name; se.m_name = label; se.m_tooltip = tip; se.m_ttl = 120f;
            return se;
        }

        /// <summary>
        /// Returns an extra line only for potions whose stored level reaches DistilLevel. A tag of
        /// "62" with DistilLevel 60 and bonus 0.5 gives "Double distilled (+50% duration)"; kits,
        /// untagged items and other items get null.
        /// </summary>
        private static string Tooltip(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return null;
            Brew brew;
            if (!s_byPrefab.TryGetValue(item.m_dropPrefab.name, out brew)) return null;
            string raw;
            int made;
            if (item.m_customData != null && item.m_customData.TryGetValue(BrewTag, out raw) && !brew.Kit)
                if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out made) && made >= DistilLevel.Value)
                    return "<color=#c9a84c>Double distilled</color> (+" + Mathf.RoundToInt(DistilBonus.Value * 100f) + "% duration)";
            return null;
        }

        // ----- use -------------------------------------------------------------

        internal static bool Use(Humanoid user, Inventory inventory, ItemDrop.ItemData item)
        {
            // Returning true tells the prefix the use was handled (drunk or blocked by cooldown);
            // false lets the game's normal use run. Only the local player is handled.
            if (item == null || item.m_dropPrefab == null) return false;
            Brew brew;
            if (!s_byPrefab.TryGetValue(item.m_dropPrefab.name, out brew)) return false;
            if (!ReferenceEquals(user, Player.m_localPlayer)) return false;

            var se = user.GetSEMan();
            var cooldown = brew.Kit ? s_kitCd : s_potionCd;
            // While the matching cooldown runs, the item is kept and true is still returned so the
            // game does not use it either.
            if (se.HaveStatusEffect(cooldown.NameHash()))
            {
                var left = se.GetStatusEffect(cooldown.NameHash());
                var rem = left != null ? Mathf.Max(0f, left.GetRemaningTime()) : 0f;
                Api.Message((brew.Kit ? "Kits" : "Potions") + " are on cooldown (" + Mathf.CeilToInt(rem) + " s).");
                return true;
            }

            // Frost Ward tagged 60 with DistilLevel 60, bonus 0.5 and PotionTimeScale 1: mult 1.5,
            // total 600 × 1 × 1.5 = 900 s.
            float mult = 1f;
            string raw;
            int made;
            if (!brew.Kit && item.m_customData != null && item.m_customData.TryGetValue(BrewTag, out raw)
                && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out made) && made >= DistilLevel.Value)
                mult += DistilBonus.Value;
            // Kits ignore both scale and distil; the kit branch below works from brew.Seconds.
            float total = brew.Seconds * (brew.Kit ? 1f : PotionTimeScale.Value * mult);

            if (brew.Kit)
            {
                var kit = brew.Effect as SE_Stats;
                if (kit != null)
                {
                    // Rewritten on every use so a changed KitHealScale takes effect; the lifetime
                    // runs half a second past the 8 s heal.
                    kit.m_healthOverTime = brew.Heal * KitHealScale.Value;
                    kit.m_healthOverTimeDuration = brew.Seconds;
                    kit.m_healthOverTimeInterval = 1f;
                    kit.m_ttl = brew.Seconds + .5f;
                }
                // The true argument resets the timer of a copy that is already active.
                se.AddStatusEffect(brew.Effect.NameHash(), true);
            }
            else if (brew.VanillaSE != null)
            {
                // The mead effect is looked up live in ObjectDB; if it is missing, nothing is
                // added, but the cooldown is still set and the item is still used.
                var vanilla = VanillaEffect(brew.VanillaSE);
                if (vanilla != null)
                {
                    var added = se.AddStatusEffect(vanilla.NameHash(), true);
                    // Set after adding so the borrowed effect lasts the potion's total, not the
                    // mead's own duration.
                    if (added != null) added.m_ttl = total;
                }
                if (brew.Special == "cure_poison")
                    se.RemoveStatusEffect("Poison".GetStableHashCode(), false);
            }
            else
            {
                // Custom potion effects also take the scaled total as their lifetime.
                var added = se.AddStatusEffect(brew.Effect.NameHash(), true);
                if (added != null) added.m_ttl = total;
            }

            // Kits and potions each have their own cooldown, so a kit does not
            // lock out a potion or the other way round.
            cooldown.m_ttl = brew.Kit ? KitCooldown.Value : PotionCooldown.Value;
            // Added with reset, so each use starts a full cooldown of the configured length.
            se.AddStatusEffect(cooldown.NameHash(), true);
            (inventory ?? user.GetInventory()).RemoveItem(item, 1);
            Api.Note(brew.Kit ? "You bind the wound." : "You drink the " + brew.Name + ".");
            return true;
        }

        /// <summary>
        /// Any missing link (no ObjectDB, unknown prefab, no ItemDrop) gives null.
        /// </summary>
        private static StatusEffect VanillaEffect(string meadPrefab)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(meadPrefab) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_consumeStatusEffect : null;
        }

        /// <summary>
        /// Zero until Bind assigns them.
        /// </summary>
        private static int s_waterHash, s_nightHash, s_starHash, s_baneHash, s_warriorHash, s_vitalityHash;
        /// <summary>
        /// Records that Night changed the ambient light on an earlier environment call.
        /// </summary>
        private static bool s_ambientSet;

        /// <summary>
        /// False for a null character or one without a status effect manager.
        /// </summary>
        private static bool Has(Character c, int hash) { return c != null && c.GetSEMan() != null && c.GetSEMan().HaveStatusEffect(hash); }

        /// <summary>
        /// Reads the GUI's private m_craftRecipe; a recipe that is not a brew, or any exception,
        /// gives null and the postfix does nothing. The snapshot keeps the item objects and the
        /// count by shared name.
        /// </summary>
        internal static CraftState BeforeCraft(InventoryGui gui, Player player)
        {
            try
            {
                var recipe = Traverse.Create(gui).Field("m_craftRecipe").GetValue<Recipe>();
                if (recipe == null || recipe.m_item == null) return null;
                Brew brew;
                if (!s_byPrefab.TryGetValue(recipe.m_item.gameObject.name, out brew)) return null;
                return new CraftState { Brew = brew, Recipe = recipe, Before = new HashSet<ItemDrop.ItemData>(player.GetInventory().GetAllItems()), Count = player.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name, -1, false) };
            }
            catch { return null; }
        }

        internal static void AfterCraft(Player player, CraftState st)
        {
            if (st == null || player == null || !ReferenceEquals(player, Player.m_localPlayer)) return;
            try
            {
                var inv = player.GetInventory();
                // If the count did not rise the craft did not happen, so nothing is tagged or
                // rewarded.
                if (inv.CountItems(st.Recipe.m_item.m_itemData.m_shared.m_name, -1, false) <= st.Count) return;
                // Takes the last stack in inventory order that was not there before; if the result
                // merged into an older stack, the fallback takes the last matching stack, and the
                // new tag then covers that whole stack.
                ItemDrop.ItemData newest = null;
                foreach (var i in inv.GetAllItems())
                    if (!st.Before.Contains(i) && i.m_dropPrefab != null && i.m_dropPrefab.name == st.Brew.Prefab) newest = i;
                if (newest == null)
                    foreach (var i in inv.GetAllItems())
                        if (i.m_dropPrefab != null && i.m_dropPrefab.name == st.Brew.Prefab) newest = i;
                if (newest == null) return;

                int level = Api.PerkLevel(Prof);
                // For example a level of 62 is stored as "62", which Tooltip and Use read back
                // later.
                newest.m_customData[BrewTag] = level.ToString(CultureInfo.InvariantCulture);
                try
                {
                    // The skill id is the absolute stable hash of Prof; a tier 6 brew raises it by
                    // 5 × 7 = 35.
                    var skill = (Skills.SkillType)Math.Abs(Prof.GetStableHashCode());
                    if (s_isSkillValid != null && (bool)s_isSkillValid.Invoke(null, new object[] { skill }))
                        player.RaiseSkill(skill, 5f * (1 + st.Brew.Tier));
                }
                catch (Exception e) { Api.Oops("brewing xp", e); }
                // The extra is one cloned flask; if the inventory cannot take it, no note is shown
                // and it is lost.
                if (level >= SteadyLevel.Value && UnityEngine.Random.value < SteadyChance.Value)
                {
                    var extra = newest.Clone(); extra.m_stack = 1;
                    if (inv.AddItem(extra)) Api.Note("Steady brew: one extra " + st.Brew.Name + ".");
                }
                // Keyed on "vp_panacea", so it fires at most once per in-game day. Each resource's
                // listed amount is added back by prefab.
                if (level >= PanaceaLevel.Value && !Content.UsedToday("vp_panacea"))
                {
                    Content.MarkUsedToday("vp_panacea");
                    foreach (var r in st.Recipe.m_resources)
                        if (r != null && r.m_resItem != null && r.m_amount > 0) inv.AddItem(r.m_resItem.gameObject, r.m_amount);
                    Api.Note("Panacea: today's free batch. Materials returned.");
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("VargheimAlchemy: craft: " + e.Message);
            }
        }

        [HarmonyPatch]
        internal static class Patches
        {
            /// <summary>
            /// Returning false skips the game's own UseItem. When the item is not used from the
            /// inventory screen and the user is hovering an object, the game keeps its normal path;
            /// errors also fall back to it.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), "UseItem"), HarmonyPrefix]
            private static bool UseItem(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
            {
                try { if (!fromInventoryGui && __instance != null && __instance.GetHoverObject() != null) return true; return !Use(__instance, inventory, item); }
                catch (Exception e) { UnityEngine.Debug.LogWarning("VargheimAlchemy: use: " + e.Message); return true; }
            }

            [HarmonyPatch(typeof(InventoryGui), "DoCrafting"), HarmonyPrefix]
            private static void CraftPre(InventoryGui __instance, Player player, out CraftState __state) { __state = BeforeCraft(__instance, player); }

            [HarmonyPatch(typeof(InventoryGui), "DoCrafting"), HarmonyPostfix]
            private static void CraftPost(Player player, CraftState __state) { AfterCraft(player, __state); }

            // ----- the potions that change a player mid-fight -----

            [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPrefix]
            private static void Incoming(Character __instance, HitData hit)
            {
                // Only players: drowning damage is zeroed under Deep Breath, and under Star Ward
                // hits from non-player attackers above level 1 are scaled by 0.75 (100 becomes
                // 75).
                try
                {
                    if (hit == null || __instance == null || !(__instance is Player)) return;
                    if (hit.m_hitType == HitData.HitType.Drowning && Has(__instance, s_waterHash)) { hit.m_damage.Modify(0f); return; }
                    if (Has(__instance, s_starHash))
                    {
                        var attacker = hit.GetAttacker();
                        if (attacker != null && !(attacker is Player) && attacker.GetLevel() > 1) hit.m_damage.Modify(0.75f);
                    }
                }
                catch (Exception e) { Api.Oops("VargheimMysticCrafting/Alchemy.cs", e); }
            }

            [HarmonyPatch(typeof(Character), "Damage"), HarmonyPrefix]
            private static void Outgoing(Character __instance, HitData hit)
            {
                try
                {
                    // Only hits by the local player on non-players. The bonuses add up: Warrior's
                    // Draught plus Nemesis Bane against a boss gives 1 + 0.10 + 0.25 = 1.35.
                    var attacker = hit != null ? hit.GetAttacker() : null;
                    if (attacker == null || !ReferenceEquals(attacker, Player.m_localPlayer) || __instance == null || __instance is Player) return;
                    float m = 1f;
                    if (Has(attacker, s_warriorHash)) m += .10f;
                    if (Has(attacker, s_baneHash) && (__instance.IsBoss() || __instance.GetLevel() >= 3)) m += .25f;
                    if (m != 1f) hit.m_damage.Modify(m);
                }
                catch (Exception e) { Api.Oops("VargheimMysticCrafting/Alchemy.cs", e); }
            }

            [HarmonyPatch(typeof(Player), "GetTotalFoodValue"), HarmonyPostfix]
            private static void Food(Player __instance, ref float hp)
            {
                // Adds a flat 50 to the food health total while Lox Vitality is active.
                try { if (Has(__instance, s_vitalityHash)) hp += 50f; }
                catch (Exception e) { Api.Oops("VargheimMysticCrafting/Alchemy.cs", e); }
            }

            [HarmonyPatch(typeof(EnvMan), "SetEnv"), HarmonyPostfix]
            private static void Night()
            {
                // On each environment update at night with Nightsight active, the ambient light is
                // moved 75% of the way toward a fixed grey-blue; otherwise the flag is only
                // cleared.
                try
                {
                    var p = Player.m_localPlayer;
                    if (p != null && Has(p, s_nightHash) && EnvMan.IsNight())
                    {
                        // Lifts the dark without touching the sun cycle itself.
                        s_ambientSet = true;
                        RenderSettings.ambientLight = Color.Lerp(RenderSettings.ambientLight, new Color(.62f, .66f, .72f), .75f);
                    }
                    else if (s_ambientSet)
                    {
                        s_ambientSet = false;
                    }
                }
                catch (Exception e) { Api.Oops("VargheimMysticCrafting/Alchemy.cs", e); }
            }
        }

        /// <summary>
        /// The snapshot BeforeCraft takes and AfterCraft compares against: the brew, its recipe,
        /// the inventory items present before crafting and the count of that item.
        /// </summary>
        internal sealed class CraftState
        {
            public Brew Brew;
            public Recipe Recipe;
            public HashSet<ItemDrop.ItemData> Before;
            public int Count;
        }
    }
}
