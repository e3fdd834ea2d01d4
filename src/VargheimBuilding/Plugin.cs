/*
 * Adds a building profession plugin with three perks. Builder's eye: a toggle, set by a bound key
 * or a Professions action, makes Update highlight, once a second, every building piece except
 * ships within range while a hammer is held. Update tracks the lit pieces in s_lit, and the
 * KeepLit prefix stops the game's own highlight reset for them. Master builder skips resource
 * consumption for the selected piece by chance. Fortify marks pieces placed by a qualifying
 * builder in their network data, and the RPC_Damage prefix then scales down damage to them from
 * untamed creatures.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VargheimProfessions;

namespace VargheimBuilding
{
    [BepInPlugin(Guid, "VargheimBuilding", Version)]
    [BepInDependency("fentetor.vargheim.professions", "0.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "fentetor.vargheim.building";
        public const string Version = "1.1.0";
        private const string Prof = "Building";

        internal static ConfigEntry<int> EyeLevel;
        internal static ConfigEntry<int> FortLevel;
        internal static ConfigEntry<int> MasterLevel;
        internal static ConfigEntry<float> EyeRange;
        /// <summary>
        /// Fraction taken off damage: 0.15 becomes a modifier of 0.85 in the Damage patch.
        /// </summary>
        internal static ConfigEntry<float> FortCut;
        internal static ConfigEntry<float> MasterChance;

        internal static ConfigEntry<KeyboardShortcut> EyeKey;
        /// <summary>
        /// Static and never saved, so Builder's eye starts off in every session.
        /// </summary>
        internal static bool EyeOn;
        /// <summary>
        /// Pieces this plugin has highlighted; being a set, re-adding the same piece on every
        /// refresh adds no duplicates.
        /// </summary>
        private static readonly HashSet<WearNTear> s_lit = new HashSet<WearNTear>();
        /// <summary>
        /// Time.time at which Update next refreshes the highlights.
        /// </summary>
        private float _next;

        private void Awake()
        {
            EyeLevel = Config.Bind("Perks", "BuildersEyeLevel", 40, "Builder's eye level.");
            EyeRange = Config.Bind("Perks", "BuildersEyeRange", 15f, "Builder's eye: show support on pieces within this range.");
            FortLevel = Config.Bind("Perks", "FortifyLevel", 75, "Fortify level.");
            MasterLevel = Config.Bind("Perks", "MasterBuilderLevel", 100, "Master builder level.");
            MasterChance = Config.Bind("Perks", "MasterBuilderFreeChance", 0.25f, "Master builder: chance a piece you place costs nothing (on top of Smoothbrain's free-piece chance).");
            FortCut = Config.Bind("Perks", "FortifyDamageReduction", 0.15f, "Fortify: pieces a builder places take this much less damage from monsters and raids.");
            // The Empty default means no key is bound, and Update skips the key check in that
            // case.
            EyeKey = Config.Bind("Keys", "BuildersEyeToggle", KeyboardShortcut.Empty, "Your own key to turn Builder's eye on and off (it only shows with a hammer in hand). Off by default; also in the Professions window.");
            Api.RegisterLadder(Prof, "VargheimBuilding " + Version, "Modded build pieces (Balrond, FineWood, Glass, More Vanilla Build Prefabs) are for builders, by tier; vanilla pieces stay open. Smoothbrain Building: stronger, tougher pieces and less stamina with level.",
                new Api.Perk(25, "Modded pieces I", "Wood and stone sets from the building mods."),
                new Api.Perk(30, "Hammer wear", "Hammer wear -30% (Smoothbrain Building)."),
                new Api.Perk(35, "Modded pieces II", "Stone and iron sets, decorative pieces."),
                new Api.Perk(EyeLevel.Value, "Builder's eye", "With a hammer in hand, every piece within " + EyeRange.Value + " m shows its support colour. Toggle with your own key (Keys settings) or the button below; off by default."),
                new Api.Perk(45, "Glass", "Glass pieces."),
                new Api.Perk(50, "Free pieces", "Chance of free pieces (Smoothbrain Building)."),
                new Api.Perk(60, "Master mason", "Black marble and late-game modded pieces."),
                new Api.Perk(FortLevel.Value, "Fortify", "Pieces you place take " + Mathf.RoundToInt(FortCut.Value * 100f) + "% less damage from monsters and raids."),
                new Api.Perk(MasterLevel.Value, "Master builder", Mathf.RoundToInt(MasterChance.Value * 100f) + "% chance a piece you place costs nothing."));

            // Offers the same toggle as the key, listed at the Builder's eye level.
            Content.AddAction(Prof, EyeLevel.Value, "Builder's eye: on / off", () => { Toggle(); return null; });
            SafePatch.Apply(new Harmony(Guid), typeof(Patches), msg => Logger.LogWarning(msg), null);
            Logger.LogInfo("VargheimBuilding " + Version + " loaded.");
        }

        /// <summary>
        /// Turning the eye on shows nothing until the next one-second refresh in Update; turning it
        /// off clears the highlights at once.
        /// </summary>
        private static void Toggle()
        {
            EyeOn = !EyeOn;
            Api.Note("Builder's eye " + (EyeOn ? "on (shows with a hammer in hand)." : "off."));
            if (!EyeOn) Clear();
        }

        /// <summary>
        /// The set is copied and emptied before any reset, because KeepLit blocks ResetHighlight
        /// for pieces still in s_lit while the eye is on. Destroyed pieces compare equal to null in
        /// Unity and are skipped.
        /// </summary>
        private static void Clear()
        {
            var wn = new List<WearNTear>(s_lit);
            s_lit.Clear();
            foreach (var w in wn)
                if (w != null)
                {
                    try
                    {
                        // ResetHighlight is not public, so it is called through Traverse.
                        Traverse.Create(w).Method("ResetHighlight").GetValue();
                    }
                    catch (Exception e)
                    {
                        Api.Oops("VargheimBuilding/Building.cs", e);
                    }
                }
        }

        /// <summary>
        /// The tool must carry build pieces and have "Hammer" in its prefab name, ignoring case;
        /// build tools whose names lack that word don't count.
        /// </summary>
        private static bool HammerOut(Player p)
        {
            var weapon = p.GetCurrentWeapon();
            return weapon != null && weapon.m_dropPrefab != null && weapon.m_shared.m_buildPieces != null &&
                   weapon.m_dropPrefab.name.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void Update()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            try
            {
                // The key is checked every frame, before the one-second gate, so presses aren't
                // missed. It is ignored while chat has focus or the console or a text input is
                // open.
                if (!EyeKey.Value.Equals(KeyboardShortcut.Empty) && EyeKey.Value.IsDown() && Api.HasPerk(Prof, EyeLevel.Value))
                    if (Chat.instance == null || !Chat.instance.HasFocus())
                        if (!Console.IsVisible() && !TextInput.IsVisible()) Toggle();
                if (Time.time < _next) return;
                _next = Time.time + 1f;
                bool show = EyeOn && Api.HasPerk(Prof, EyeLevel.Value) && HammerOut(player);
                // Losing the hammer, the perk or the toggle clears any pieces still lit.
                if (!show) { if (s_lit.Count > 0) Clear(); return; }
                var pos = player.transform.position;
                float r = EyeRange.Value;
                var drop = new List<WearNTear>();
                // Pieces to drop are gathered first because a HashSet can't be changed while it is
                // being enumerated.
                foreach (var w in s_lit)
                    if (w == null || Vector3.Distance(w.transform.position, pos) > r) drop.Add(w);
                foreach (var w in drop)
                {
                    // Removing the piece from the set before resetting it lets the KeepLit prefix
                    // allow that reset.
                    s_lit.Remove(w);
                    if (w != null) Traverse.Create(w).Method("ResetHighlight").GetValue();
                }
                // Every piece in range is highlighted again on each refresh, including ones that
                // were already lit.
                foreach (var w in WearNTear.GetAllInstances())
                    if (w != null && w.GetComponent<Ship>() == null && Vector3.Distance(w.transform.position, pos) <= r)
                    {
                        s_lit.Add(w);
                        w.Highlight();
                    }
            }
            catch (Exception e) { Logger.LogWarning(e.Message); }
        }

        // patches

        [HarmonyPatch]
        internal static class Patches
        {
            // master builder: a piece can cost nothing — ConsumeResources is called with the
            // chosen piece's exact requirement list, so a reference compare picks out the piece
            [HarmonyPatch(typeof(Player), "ConsumeResources")]
            [HarmonyPrefix]
            static bool FreePiece(Player __instance, Piece.Requirement[] requirements)
            {
                try
                {
                    // A null list or another player's call goes through with the normal cost.
                    if (__instance != Player.m_localPlayer || requirements == null) return true;
                    if (!Api.HasPerk(Prof, MasterLevel.Value)) return true;
                    Piece placed = __instance.GetSelectedPiece();
                    if (placed == null || placed.m_resources != requirements) return true;
                    // With the 0.25 default, a roll below 0.25 makes the piece free.
                    if (UnityEngine.Random.value >= MasterChance.Value) return true;
                    Api.Note("Master builder: that one was free.");
                    // Returning false skips ConsumeResources, so no materials are taken; the catch
                    // below falls back to the normal cost.
                    return false;
                }
                catch { return true; }
            }

            [HarmonyPatch(typeof(WearNTear), "ResetHighlight")]
            [HarmonyPrefix]
            static bool KeepLit(WearNTear __instance)
            {
                // While the eye is on, the game's own reset of a tracked piece is skipped, so the
                // highlight stays until this plugin removes it.
                return !EyeOn || !s_lit.Contains(__instance);
            }

            [HarmonyPatch(typeof(Piece), "SetCreator")]
            [HarmonyPostfix]
            static void Placed(Piece __instance)
            {
                try
                {
                    // Ships and pieces without WearNTear are never marked. The check is the local
                    // player's perk, so the mark follows whoever runs this code when SetCreator is
                    // called.
                    if (__instance.GetComponent<WearNTear>() == null || __instance.GetComponent<Ship>() != null || !Api.HasPerk(Prof, FortLevel.Value)) return;
                    var nview = __instance.GetComponent<ZNetView>();
                    // The mark is stored in the piece's ZDO, so it is saved with the piece and is
                    // seen by the Damage patch on whichever client handles the hit.
                    if (nview != null && nview.IsValid()) nview.GetZDO().Set("vp_fort", true);
                }
                catch (Exception e) { Api.Oops("VargheimBuilding/Building.cs", e); }
            }

            [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
            [HarmonyPrefix]
            static void Damage(WearNTear __instance, HitData hit)
            {
                try
                {
                    if (hit == null) return;
                    var attacker = hit.GetAttacker();
                    // Hits with no attacker, from players or from tamed creatures are left at full
                    // damage.
                    if (attacker == null || attacker is Player || attacker.IsTamed()) return;
                    var nview = __instance.GetComponent<ZNetView>();
                    // A marked piece hit for 100 takes 85 with the 0.15 default, because the
                    // prefix scales the hit before RPC_Damage applies it.
                    if (nview != null && nview.IsValid() && nview.GetZDO().GetBool("vp_fort", false))
                        hit.ApplyModifier(1f - FortCut.Value);
                }
                catch (Exception e) { Api.Oops("VargheimBuilding/Building.cs", e); }
            }
        }
    }
}
