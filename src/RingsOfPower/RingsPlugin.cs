/*
 * Starts the mod: it binds settings, applies the Harmony patches and hooks Jotunn's events so that
 * the items, guardians, altar and locations are added once the game's prefabs and locations exist.
 * The nested patch classes pass control to the mod's feature classes. Some of them replace or skip
 * game methods, for example while the local player dashes, when a ring is used as a weapon, or
 * while mist is lifted. A flag set for the length of the local player's Update restricts the
 * hand-item patches to that call.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RingsOfPower
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class RingsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.lanbevio.valheim.ringsofpower";
        public const string PluginName = "Rings of Power";
        public const string PluginVersion = "1.0.0";

        internal static ManualLogSource Log;
        internal static RingsPlugin Instance;

        private void Awake()
        {
            Log = Logger;
            Instance = this;

            // Settings are bound first because the add steps and the patches read their values.
            Settings.Bind(Config);
            var harmony = new Harmony(PluginGuid);
            harmony.PatchAll(typeof(RingsPlugin).Assembly);

            // InitTerminal is looked up by name and patched only if it exists, so the chat
            // commands are added after the terminal builds its own.
            var inputTypes = AccessTools.Method(typeof(Terminal), "InitTerminal");
            if (inputTypes != null)
            {
                harmony.Patch(inputTypes, postfix: new HarmonyMethod(typeof(Commands), nameof(Commands.Add)));
            }

            // The prefab and location handlers unsubscribe themselves, so each runs once. PlaceAll
            // stays subscribed and retries ring placement on every item registration.
            PrefabManager.OnVanillaPrefabsAvailable += AddPrefabs;
            ZoneManager.OnVanillaLocationsAvailable += AddLocations;
            ItemManager.OnItemsRegistered += RingItems.PlaceAll;

            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private void Update()
        {
            KeyMenu.Update();
            Sites.Update();
        }

        private static void AddPrefabs()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddPrefabs;
            // The order matters: statuses come first because AddWorn assigns Statuses.Speed, and
            // each Step catches its own failure so the later steps still run.
            Step("status effects", Statuses.Register);
            Step("rings", RingItems.AddAll);
            Step("guardians", Guardians.AddAll);
            // The altar takes the shader from the crown again. It may receive null if the crown
            // had none.
            Step("altar", () => EternalAltar.AddPrefab(RingItems.FindStandardShader()));
        }

        private static void AddLocations()
        {
            ZoneManager.OnVanillaLocationsAvailable -= AddLocations;
            Step("locations", Sites.AddLocations);
        }

        private static void Step(string what, Action action)
        {
            try { action(); }
            catch (Exception e) { Log.LogError("Adding the " + what + " failed: " + e); }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Patch
        {
            /// <summary>
            /// _failed only limits logging to the first exception; Controls.Tick is still tried on
            /// every frame.
            /// </summary>
            private static bool _failed;

            private static void Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;

                // InPlayerUpdate stays true from this prefix until the postfix, and Swallowed
                // checks it so hand items are only held in place during the local player's own
                // Update.
                Controls.InPlayerUpdate = true;
                try { Controls.Tick(__instance); }
                catch (Exception e)
                {
                    if (!_failed) Log.LogError("Rings of Power failed in its update: " + e);
                    _failed = true;
                }
            }

            private static void Postfix() => Controls.InPlayerUpdate = false;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems))]
        private static class Humanoid_HideHandItems_Patch
        {
            /// <summary>
            /// Returning false skips the game's method, and __result reports that no items were
            /// hidden.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                if (!Swallowed(__instance)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ShowHandItems))]
        private static class Humanoid_ShowHandItems_Patch
        {
            private static bool Prefix(Humanoid __instance) => !Swallowed(__instance);
        }

        /// <summary>
        /// Swallowed is true only for the local player, inside that player's Update, while Dash's
        /// key is set and held down.
        /// </summary>
        private static bool Swallowed(Humanoid humanoid) =>
            humanoid == Player.m_localPlayer && Controls.InPlayerUpdate &&
            Dash.SwallowedKey != KeyCode.None && ZInput.GetKey(Dash.SwallowedKey, false);

        [HarmonyPatch(typeof(Character), "UpdateMotion")]
        private static class Character_UpdateMotion_Patch
        {
            private static void Prefix(Character __instance)
            {
                if (!Dash.Active || __instance != Player.m_localPlayer) return;
                Dash.CancelIfInterrupted((Player)__instance);
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        private static class Character_UpdateWalking_Patch
        {
            private static bool Prefix(Character __instance, float dt,
                                       ref float ___m_lastGroundTouch,
                                       ref float ___m_maxAirAltitude)
            {
                // Dash.Step returns true when it has handled the movement, and the game's walking
                // code is then skipped. The two private fields are handed in by reference so Dash
                // can write them.
                if (!Dash.Active || __instance != Player.m_localPlayer) return true;
                return !Dash.Step((Player)__instance, dt, ref ___m_lastGroundTouch, ref ___m_maxAirAltitude);
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class CharacterAnimEvent_CustomFixedUpdate_Patch
        {
            /// <summary>
            /// Tempo runs on both sides of the animation event update for every character, not only
            /// the local player.
            /// </summary>
            private static void Prefix(Character ___m_character, Animator ___m_animator) =>
                Tempo.Before(___m_character, ___m_animator);

            private static void Postfix(Character ___m_character, Animator ___m_animator) =>
                Tempo.After(___m_character, ___m_animator);
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static class Projectile_Setup_Patch
        {
            private static void Postfix(Projectile __instance, Character owner) =>
                SlowTime.OnShotFired(__instance, owner);
        }

        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class Attack_OnAttackTrigger_Patch
        {
            /// <summary>
            /// For a ring flagged as a weapon, Fury takes over the attack trigger and the game's
            /// version never runs, even when the cast throws.
            /// </summary>
            private static bool Prefix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
            {
                var ring = Rings.Of(___m_weapon);
                if (ring == null || !ring.Weapon) return true;

                try { Fury.OnAttackTrigger(___m_character, ___m_weapon); }
                catch (Exception e) { Log.LogError("The Ring of Fury's cast failed: " + e); }

                return false;
            }
        }

        [HarmonyPatch(typeof(ParticleMist), "Update")]
        private static class ParticleMist_Update_Patch
        {
            private static bool Prefix(ParticleSystem ___m_ps)
            {
                // While the mist is lifted, any live particles are cleared and the mist's own
                // update is skipped.
                if (!Storms.MistLifted) return true;
                if (___m_ps != null && ___m_ps.particleCount > 0) ___m_ps.Clear();
                return false;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake_Patch
        {
            /// <summary>
            /// Net registers each time a ZNetScene wakes, that is, once per scene load.
            /// </summary>
            private static void Postfix() => Net.Register();
        }
    }
}
