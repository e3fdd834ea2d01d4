/*
 * Runs the professions core as a plug-in. Awake binds the settings, applies the Hooks patches,
 * registers the tier materials and their workbench recipes with Content, and then syncs at once in
 * case the game's databases already exist. The Hooks keep Content in step whenever ZNetScene or
 * ObjectDB wakes or the database is copied. They also turn the local player's crafting and
 * building checks false where a gate's level is not reached. Update flips s_open from the shortcut
 * every frame and publishes levels to the player's ZDO at most every 1.5 seconds, while OnGUI
 * draws the window from Api and Content state only while s_open is set.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VargheimProfessions
{
    // The professions core: the settings, the tier materials, the gates on crafting and building,
    // the published levels and the Professions window. Api and Content are what the plug-ins call.
    [BepInPlugin(Guid, "VargheimProfessions", Version)]
    [BepInDependency("org.bepinex.plugins.groups", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "fentetor.vargheim.professions";
        public const string Version = "0.6.0";
        internal static ConfigEntry<bool> s_active;
        internal static ConfigEntry<bool> s_bypass;
        internal static ConfigEntry<KeyboardShortcut> s_key;
        /// <summary>
        /// Set first in Awake, so it is null until the plug-in has woken.
        /// </summary>
        internal static ManualLogSource s_log;
        /// <summary>
        /// Shared by Update (the shortcut flips it), OnGUI (draws only while true) and the Close
        /// button (clears it).
        /// </summary>
        internal static bool s_open;
        /// <summary>
        /// The Time.time before which Update skips publishing; it starts at 0, so the first frame
        /// after load publishes.
        /// </summary>
        private static float s_nextPublish;
        /// <summary>
        /// The window's scroll position, kept between GUI passes because BeginScrollView returns
        /// the new one each call.
        /// </summary>
        private Vector2 m_scroll;

        /// <summary>
        /// A level gate on crafting an item or building a piece.
        /// </summary>
        public sealed class Gate
        {
            /// <summary>
            /// The profession whose level is checked; Refused passes the player when
            /// Api.HasPerk(Prof, Level) holds.
            /// </summary>
            public string Prof;
            public int Level;
        }

        /// <summary>
        /// The piece's gate, or null when it has none. VargheimLumberjacking reads it by
        /// reflection.
        /// </summary>
        public static Gate GateOf(Piece piece) => piece == null ? null : GateFor(piece.gameObject);

        /// <summary>
        /// Looks the gate up by prefab name through Utils.GetPrefabName, so a spawned copy finds
        /// the entry of its prefab. A null object or a name with no entry gives null.
        /// </summary>
        internal static Gate GateFor(GameObject go)
        {
            return go != null && Content.s_gates.TryGetValue(Utils.GetPrefabName(go), out Gate g) ? g : null;
        }

        /// <summary>
        /// ZDO key of a published level, for example Mining gives vp_lvl_Mining; Publish writes it
        /// under this key.
        /// </summary>
        internal static string LevelKey(string prof) => "vp_lvl_" + prof;

        // The tier materials VP_<Prof>T<n>, one per biome in Api.BiomeTier's order: the plain
        // material each is cloned from, then each tier's source item and name. Mining adds Coal.
        private static readonly (string prof, string cloneOf, string sources, string names)[] s_tierMaterials =
        {
            ("Farming", "Thistle", "Raspberry Thistle Turnip Onion Barley MushroomMagecap Vineberry",
                "Raspberry Mash,Thistle Bundle,Turnip Mash,Onion Mash,Barley Mash,Magecap Mycelium,Vineberry Mash"),
            ("Fishing", "Resin", "Fish1 Fish2 Fish5 Fish4_cave Fish7 Fish9 Fish11",
                "Fish Oil,Pike Glue,Trollfish Pitch,Frost Roe,Sea Salt,Glowfish Essence,Magma-fish Oil"),
            ("Lumberjacking", "FineWood", "Wood RoundLog ElderBark Wood FineWood YggdrasilWood Blackwood",
                "Seasoned Wood,Core Timber,Ancient Bark Plank,Fir Plank,Birch Plank,Yggdrasil Plank,Blackwood Plank"),
            ("Mining", "Coal", "Flint CopperOre IronScrap SilverOre BlackMetalScrap CopperScrap FlametalOre",
                "Flint Grit,Copper Flux,Bog Iron Flux,Silver Dust,Black Metal Flux,Dvergr Flux,Flametal Flux"),
            ("Ranching", "DeerHide", "DeerHide TrollHide Entrails WolfPelt LoxPelt Carapace AskHide",
                "Deer Leather,Troll Leather,Draugr Sinew,Frost Pelt,Lox Leather,Carapace Leather,Ask Leather"),
        };

        private void Awake()
        {
            s_log = Logger;
            s_active = Config.Bind("General", "Active", true, "The whole professions system. Off: no perks, and every level gate is lifted.");
            s_bypass = Config.Bind("General", "AdminBypass", true, "Admins and the host pass every profession gate as if they were level 100. No perk comes with it.");
            s_key = Config.Bind("Keys", "ProfessionsWindow", new KeyboardShortcut(KeyCode.F8), "Opens and closes the Professions window.");
            SafePatch.Apply(new Harmony(Guid), typeof(Hooks), msg => Logger.LogWarning(msg));
            foreach (var (prof, cloneOf, sources, names) in s_tierMaterials)
            {
                // Sources are split on spaces and names on commas; both lists must hold the same
                // count, since from[n] is read for every name.
                string[] from = sources.Split(' '), name = names.Split(',');
                for (int n = 0; n < name.Length; n++)
                {
                    // n counts from 0, so Farming's first material is VP_FarmingT0, named
                    // Raspberry Mash and gated at Api.TierLevel(0).
                    string prefab = "VP_" + prof + "T" + n;
                    Content.AddItem(cloneOf, prefab, name[n], "A tier " + n + " material. Only " + prof + " at " + Api.TierLevel(n) + " can make it, at a workbench.", null);
                    // The requirement text is the source with amount 2; Mining adds one Coal. For
                    // example, Mining tier 1 needs "CopperOre:2,Coal:1".
                    Content.AddRecipe(prefab, "piece_workbench", 1, 1, from[n] + ":2" + (prof == "Mining" ? ",Coal:1" : ""), prof, Api.TierLevel(n));
                }
            }
            // A database or registry already up (a late load) gets the snapshot now.
            Content.Sync();
            Logger.LogInfo("VargheimProfessions " + Version + " loaded.");
        }

        private void Update()
        {
            // Checked every frame, before the throttle, so a key press is not missed between
            // publishes.
            if (s_key.Value.IsDown()) s_open = !s_open;
            if (Time.time < s_nextPublish) return;
            // The next time is moved before Publish runs, so a throwing Publish is retried only
            // 1.5 seconds later, not every frame.
            s_nextPublish = Time.time + 1.5f;
            try { Publish(); } catch (Exception e) { Api.Oops("VargheimProfessions/Publish", e); }
        }

        /// <summary>
        /// Writes the local player's level of every profession on its own ZDO, so other players'
        /// cores can read it. Written only when it changes; 0 for one not taken.
        /// </summary>
        private static void Publish()
        {
            Player p = Player.m_localPlayer;
            ZNetView view = p != null ? p.GetComponent<ZNetView>() : null;
            // Only the owner of the player's ZDO writes to it; before the player exists, or while
            // the view is invalid, nothing is published.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            foreach (Api.Ladder l in Api.s_ladders)
            {
                int lvl = Api.PerkLevel(l.Prof);
                if (zdo.GetInt(LevelKey(l.Prof), 0) != lvl) zdo.Set(LevelKey(l.Prof), lvl);
            }
        }

        private void OnGUI()
        {
            // OnGUI is called for each GUI event, so Window is rebuilt several times a frame while
            // s_open holds.
            if (!s_open) return;
            try { Window(); } catch (Exception e) { Api.Oops("VargheimProfessions/Window", e); }
        }

        /// <summary>
        /// Every ladder: its source, summary and the player's level, take or leave, the perks by
        /// level marked reached or not, then the action buttons with the last text each gave.
        /// </summary>
        private void Window()
        {
            // The width is fixed at 560 and the height is the screen less 120 but at least 300;
            // for example, a 1080-high screen gives 960. The x position is clamped to 0 on screens
            // narrower than 560.
            float w = 560f, h = Mathf.Max(300f, Screen.height - 120f);
            var area = new Rect(Mathf.Max(0f, (Screen.width - w) / 2f), 60f, w, h);
            GUI.Box(area, "Professions");
            // Inset 10 at each side, 25 at the top to clear the box title and 10 at the bottom,
            // which is why 35 comes off the height.
            GUILayout.BeginArea(new Rect(area.x + 10f, area.y + 25f, w - 20f, h - 35f));
            m_scroll = GUILayout.BeginScrollView(m_scroll);
            Player p = Player.m_localPlayer;
            if (!Api.Active) GUILayout.Label("Professions are switched off: no perks, no level gates.");
            // A profession that only gates or acts (no ladder) can still be taken here.
            var ladders = Api.s_ladders.ToList();
            // Gate and action professions are listed once after Distinct. Those already with a
            // ladder are skipped, so only ladderless ones get a placeholder with no perks.
            foreach (string prof in Content.s_gates.Values.Select(g => g.Prof).Concat(Content.s_actions.Select(a => a.Prof)).Distinct().ToList())
                if (!ladders.Exists(x => x.Prof == prof)) ladders.Add(new Api.Ladder { Prof = prof, Source = "", Summary = "", Perks = new Api.Perk[0] });
            foreach (Api.Ladder l in ladders)
            {
                // Read before the button, so after a click the label keeps the old state until the
                // next GUI pass.
                bool taken = Api.Has(l.Prof);
                GUILayout.Label(l.Prof + (string.IsNullOrEmpty(l.Source) ? "" : " - " + l.Source));
                if (!string.IsNullOrEmpty(l.Summary)) GUILayout.Label(l.Summary);
                GUILayout.BeginHorizontal();
                GUILayout.Label("Level " + Api.SkillLevel(p, l.Prof) + (taken ? ", taken" : ", not taken"));
                // No button is shown without a local player, since the choice is stored in that
                // player's m_customData.
                if (p != null && GUILayout.Button((taken ? "Leave " : "Take ") + l.Prof))
                {
                    // Take writes "1" under Api.TakenKey and Leave removes that key.
                    if (taken) p.m_customData.Remove(Api.TakenKey(l.Prof)); else p.m_customData[Api.TakenKey(l.Prof)] = "1";
                    Api.Note((taken ? "You left " : "You took up ") + l.Prof + ".");
                }
                GUILayout.EndHorizontal();
                foreach (Api.Perk k in l.Perks)
                    GUILayout.Label((Api.HasPerk(l.Prof, k.Level) ? "[x] " : "[ ] ") + k.Level + " " + k.Name + ": " + k.Text);
                // Iterates a copy, so a Run that changes s_actions does not disturb this loop.
                foreach (Content.ActionDef a in Content.s_actions.ToArray())
                {
                    if (a.Prof != l.Prof) continue;
                    bool can = Api.HasPerk(a.Prof, a.Level);
                    GUILayout.BeginHorizontal();
                    // Button is evaluated first, so the button is always drawn; a click only does
                    // something when the perk level is reached.
                    if (GUILayout.Button(a.Label) && can)
                    {
                        // A null Run leaves Last null, so no text shows. Last keeps the latest
                        // result until the next successful click.
                        try { a.Last = a.Run?.Invoke(); } catch (Exception e) { Api.Oops("VargheimProfessions/" + a.Label, e); }
                    }
                    // A locked action reads, for example, "needs Mining 50"; an action at level 0
                    // reads just "needs Mining".
                    string said = can ? a.Last : "needs " + l.Prof + (a.Level > 0 ? " " + a.Level : "");
                    if (!string.IsNullOrEmpty(said)) GUILayout.Label(said);
                    GUILayout.EndHorizontal();
                }
            }
            // Only clears the flag; the window disappears on the next OnGUI call.
            if (GUILayout.Button("Close")) s_open = false;
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>
        /// The core's own patches: content goes in when the databases wake, before the plug-ins'
        /// later postfixes read it; the gates hold back the local player; the tooltips.
        /// </summary>
        [HarmonyPatch]
        internal static class Hooks
        {
            /// <summary>
            /// A prefix with first priority, so Content.Snapshot runs before ZNetScene's own Awake
            /// and ahead of other prefixes.
            /// </summary>
            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void SceneSnapshot(ZNetScene __instance)
            {
                try { Content.Snapshot(__instance); } catch (Exception e) { Api.Oops("VargheimProfessions/Content", e); }
            }

            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.First)]
            private static void SceneAwake(ZNetScene __instance)
            {
                // Each of these three hooks pairs its own instance with the other side's static
                // instance, which may not exist yet when this side wakes first. That is why Sync
                // is called at every one of these points.
                try { Content.Sync(ObjectDB.instance, __instance); } catch (Exception e) { Api.Oops("VargheimProfessions/Content", e); }
            }

            [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.First)]
            private static void DbAwake(ObjectDB __instance)
            {
                try { Content.Sync(__instance, ZNetScene.instance); } catch (Exception e) { Api.Oops("VargheimProfessions/Content", e); }
            }

            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix, HarmonyPriority(Priority.First)]
            private static void DbCopy(ObjectDB __instance)
            {
                try { Content.Sync(__instance, ZNetScene.instance); } catch (Exception e) { Api.Oops("VargheimProfessions/Content", e); }
            }

            private static bool Refused(Player p, GameObject go)
            {
                // Only the local player is held back. Any other player, or anyone while the system
                // is off or AdminBypass applies, passes.
                if (p == null || p != Player.m_localPlayer || !Api.Active || Api.AdminBypass()) return false;
                Gate g = GateFor(go);
                // No gate means pass. For example, a gate of Mining 30 refuses until
                // Api.HasPerk("Mining", 30) holds.
                return g != null && !Api.HasPerk(g.Prof, g.Level);
            }

            // crafting and upgrading; a discovery check still passes, so the recipe is listed
            [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Recipe), typeof(bool), typeof(int), typeof(int)), HarmonyPostfix]
            private static void CanCraft(Player __instance, Recipe recipe, bool discover, ref bool __result)
            {
                // Only turns a true result false, so a recipe already refused for materials stays
                // refused, and the discover call is left untouched.
                try { if (__result && !discover && recipe != null && recipe.m_item != null && Refused(__instance, recipe.m_item.gameObject)) __result = false; }
                catch (Exception e) { Api.Oops("VargheimProfessions/Gates", e); }
            }

            // placing; the build menu still lists the piece
            [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode)), HarmonyPostfix]
            private static void CanBuild(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                // CanBuild and CanAlmostBuild checks are refused when gated; only IsKnown is left
                // as it was.
                try { if (__result && mode != Player.RequirementMode.IsKnown && piece != null && Refused(__instance, piece.gameObject)) __result = false; }
                catch (Exception e) { Api.Oops("VargheimProfessions/Gates", e); }
            }

            [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int)), HarmonyPostfix]
            private static void Tooltip(ItemDrop.ItemData item, ref string __result)
            {
                // Iterates a copy, and each provider has its own try, so one throwing provider
                // does not hide the others' lines.
                foreach (var provider in Content.s_tooltips.ToArray())
                {
                    try
                    {
                        string t = provider(item);
                        // A line break is added unless the text already starts with one; for
                        // example, "Tier 2" is appended as "\nTier 2". t[0] is safe because empty
                        // text was skipped.
                        if (!string.IsNullOrEmpty(t)) __result += (t[0] == '\n' ? "" : "\n") + t;
                    }
                    catch (Exception e) { Api.Oops("VargheimProfessions/Tooltip", e); }
                }
            }
        }
    }
}
