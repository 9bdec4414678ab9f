/*
 * Holds the table of ring definitions and the plugin that wires the mod into the game. The table
 * is read by position and by item prefab name. Awake binds settings, applies every Harmony patch
 * in the assembly and subscribes to Jotunn events, and each setup step is isolated so that one
 * failure does not stop the others. The nested patches hand the local player's update, walking,
 * swimming, attack triggers, projectile setup and mist to the mod's power classes. A flag that is
 * true only inside the local player's update tells the hand-item patches when the dash's key may
 * suppress them.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RingsOfPower
{
    /// <summary>
    /// Static lookup over the ring definitions. The array order is the lookup key, so it has to
    /// line up with the numeric values of RingId.
    /// </summary>
    internal static class Rings
    {
        public const string AltarLocation = "RoP_AltarSite";
        public const string AltarPrefab = "RoP_EternalAltar";

        /// <summary>
        /// Thirteen entries, with the joined ring last. Get indexes this array by the enum value,
        /// so inserting or reordering an entry shifts every lookup after it. The last entry sets no
        /// Biome, Creature or GuardianName, unlike the twelve before it.
        /// </summary>
        public static readonly RingDef[] All = new RingDef[]
        {
            new RingDef
            {
                Id = RingId.Speed,
                Aura = "Emerald",
                ItemId = "RoP_RingSpeed",
                Name = "Ring of Speed",
                Power = "Power of Speed",
                Stone = new Color(0.20f, 0.85f, 0.30f),
                Description = "A ring set with a green stone. Its wearer runs twice as fast, attacks twice as fast and jumps three times as high, dashes with Shift + R and slams down from the air with R.",
                Biome = Heightmap.Biome.BlackForest,
                BiomeName = "the Black Forest",
                Creature = "gd_king",
                GuardianName = "The Elder, Guardian of Speed",
            },
            new RingDef
            {
                Id = RingId.Force,
                Aura = "Amethyst",
                ItemId = "RoP_RingForce",
                Name = "Ring of Force",
                Power = "Power of Force",
                Stone = new Color(0.62f, 0.25f, 0.95f),
                Description = "A ring set with a purple stone. {key} throws every enemy around its wearer far away.",
                Biome = Heightmap.Biome.Swamp,
                BiomeName = "the Swamp",
                Creature = "Abomination",
                GuardianName = "Abomination, Guardian of Force",
            },
            new RingDef
            {
                Id = RingId.Time,
                Aura = "Golden",
                ItemId = "RoP_RingTime",
                Name = "Ring of Time",
                Power = "Power of Time",
                Stone = new Color(1.0f, 0.84f, 0.20f),
                Description = "A ring set with a yellow stone. {key} slows time for every enemy around its wearer, until {key} is pressed again.",
                Biome = Heightmap.Biome.Mistlands,
                BiomeName = "the Mistlands",
                Creature = "SeekerBrute",
                GuardianName = "Seeker Soldier, Guardian of Time",
                Escorts = 2,
                EscortName = "Seeker Soldier, Guard of Time",
            },
            new RingDef
            {
                Id = RingId.Protection,
                Aura = "Rose",
                ItemId = "RoP_RingProtection",
                Name = "Ring of Protection",
                Power = "Power of Protection",
                Stone = new Color(1.0f, 0.45f, 0.75f),
                Description = "A ring set with a pink stone. An unseen bubble round its wearer, which shows only when struck, takes the first 500 damage; once broken, it returns a minute later.",
                Biome = Heightmap.Biome.Mountain,
                BiomeName = "the Mountains",
                Creature = "StoneGolem",
                GuardianName = "Giant Golem, Guardian of Protection",
                Scale = 2f,
            },
            new RingDef
            {
                Id = RingId.Storms,
                Aura = "Sapphire",
                ItemId = "RoP_RingStorms",
                Name = "Ring of Storms",
                Power = "Power of Storms",
                Stone = new Color(0.20f, 0.50f, 1.0f),
                Description = "A ring set with a blue stone. {key} calls a great lightning storm; {key} again clears the sky, and the mist of the Mistlands with it.",
                Biome = Heightmap.Biome.Plains,
                BiomeName = "the Plains",
                Creature = "GoblinBrute",
                GuardianName = "Giant Berserker, Guardian of Storms",
                Scale = 2f,
            },
            new RingDef
            {
                Id = RingId.Light,
                Aura = "Orange",
                ItemId = "RoP_RingLight",
                Name = "Ring of Light",
                Power = "Power of Light",
                Stone = new Color(1.0f, 0.455f, 0.094f), // 255, 116, 24
                Description = "A ring set with an orange stone, bright as the sun. {key} turns day into night, or night into day.",
                Biome = Heightmap.Biome.AshLands,
                BiomeName = "the Ashlands",
                Creature = "FallenValkyrie",
                GuardianName = "Giant Fallen Valkyrie, Guardian of Light",
                Scale = 2f,
            },
            new RingDef
            {
                Id = RingId.Fury,
                Aura = "Ruby",
                ItemId = "RoP_RingFury",
                Name = "Ring of Fury",
                Power = "Power of Fury",
                Stone = new Color(1.0f, 0.15f, 0.10f),
                Weapon = true,
                Description = "A ring set with a red stone, held like a weapon. Its attack casts lightning that leaps from enemy to enemy; its second attack hurls a burning meteor.",
                Biome = Heightmap.Biome.DeepNorth,
                BiomeName = "the Deep North",
                Creature = "TrollFrost",
                GuardianName = "Giant Gammeltroll, Guardian of Fury",
                Scale = 2f,
            },
            new RingDef
            {
                Id = RingId.Invisibility,
                Aura = "Turquoise",
                ItemId = "RoP_RingInvisibility",
                Name = "Ring of Invisibility",
                Power = "Power of Invisibility",
                Stone = new Color(0.157f, 0.863f, 0.91f), // 40, 220, 232
                Description = "A ring set with a turquoise stone. {key} hides its wearer from every creature, which can neither see nor hear them, until {key} is pressed again; an attack shows them for a moment.",
                Biome = Heightmap.Biome.Swamp,
                BiomeName = "the Swamp",
                Creature = "Wraith",
                GuardianName = "Wraith, Guardian of Invisibility",
            },
            new RingDef
            {
                Id = RingId.Flight,
                Aura = "Cyan",
                ItemId = "RoP_RingFlight",
                Name = "Ring of Flight",
                Power = "Power of Flight",
                Stone = new Color(0.188f, 0.769f, 1.0f), // 48, 196, 255
                Description = "A ring set with a sky-blue stone. {key} lifts its wearer into the air to fly where they look, until {key} is pressed again: Jump climbs, Crouch sinks, Run flies faster.",
                Biome = Heightmap.Biome.Mountain,
                BiomeName = "the Mountains",
                Creature = "Hatchling",
                GuardianName = "Drake, Guardian of Flight",
            },
            new RingDef
            {
                Id = RingId.Gravity,
                Aura = "Indigo",
                ItemId = "RoP_RingGravity",
                Name = "Ring of Gravity",
                Power = "Power of Gravity",
                Stone = new Color(0.282f, 0.22f, 1.0f), // 72, 56, 255
                Description = "A ring set with an indigo stone. {key} lifts every enemy around its wearer into the air, helpless, until {key} is pressed again; then they fall.",
                Biome = Heightmap.Biome.Mistlands,
                BiomeName = "the Mistlands",
                Creature = "Gjall",
                GuardianName = "Gjall, Guardian of Gravity",
            },
            new RingDef
            {
                Id = RingId.Stillness,
                Aura = "Celestial",
                ItemId = "RoP_RingStillness",
                Name = "Ring of Stillness",
                Power = "Power of Stillness",
                Stone = new Color(0.549f, 0.659f, 1.0f), // 140, 168, 255
                Description = "A ring set with a pale blue stone. {key} stops time around its wearer: creatures, arrows, falling things, rain and fire hang where they are, until {key} is pressed again.",
                Biome = Heightmap.Biome.Meadows,
                BiomeName = "the Meadows",
                Creature = "Eikthyr",
                GuardianName = "Giant Eikthyr, Guardian of Stillness",
                Scale = 2f,
            },
            new RingDef
            {
                Id = RingId.Perception,
                Aura = "Lime",
                ItemId = "RoP_RingPerception",
                Name = "Ring of Perception",
                Power = "Power of Perception",
                Stone = new Color(0.643f, 1.0f, 0.094f), // 164, 255, 24
                Description = "A ring set with a lime stone. {key} slows the world around its wearer to a tenth of its speed: creatures, arrows, falling things, rain and fire, until {key} is pressed again.",
                Biome = Heightmap.Biome.Plains,
                BiomeName = "the Plains",
                Creature = "Deathsquito",
                GuardianName = "Giant Deathsquito, Guardian of Perception",
                Scale = 3f,
            },
            new RingDef
            {
                Id = RingId.Eternal,
                Aura = "Silver",
                AuraLight = 1f,
                ItemId = "RoP_EternalRing",
                Name = "The Eternal Ring",
                Power = "All the powers",
                Stone = new Color(1.0f, 0.72f, 0.28f),
                Description = "The twelve rings forged into one. It holds every power: Speed and Protection always, and the others on the keys chosen in the ring menu (/).",
            },
        };

        /// <summary>
        /// Direct index with no bounds check, so an id whose value lies outside 0 to 12 throws
        /// IndexOutOfRangeException. For example, Get(RingId.Eternal) returns The Eternal Ring only
        /// if that enum value is 12, the last index.
        /// </summary>
        public static RingDef Get(RingId id)
        {
            return All[(int)id];
        }

        /// <summary>
        /// Finds the definition by comparing the item's drop prefab name with each ItemId, not the
        /// display name. A null item, a null prefab or an unmatched name all yield null, which
        /// callers treat as "not a ring".
        /// </summary>
        public static RingDef Of(ItemDrop.ItemData item)
        {
            // Both checks come before reading the name, because loose item data may carry no
            // prefab.
            if (item == null || item.m_dropPrefab == null) return null;
            var name = item.m_dropPrefab.name;
            foreach (var ring in All)
            {
                // The loop returns the first match, and the ItemIds in the table are all distinct,
                // so at most one entry can match.
                if (ring.ItemId == name) return ring;
            }
            return null;
        }
    }

    /// <summary>
    /// Jotunn is a hard dependency, so BepInEx will not load this plugin without it. The
    /// compatibility level makes Jotunn compare this mod's version between client and server, down
    /// to the minor number.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod,
        Jotunn.Utils.VersionStrictness.Minor)]
    public class RingsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.lanbevio.valheim.ringsofpower";
        public const string PluginName = "Rings of Power";
        public const string PluginVersion = "1.2.0";

        /// <summary>
        /// Set once in Awake. The field is static so that the patch classes and the other static
        /// classes can log without holding the plugin.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static RingsPlugin Instance;

        /// <summary>
        /// Runs in a fixed order: settings, shader, patches, then event hooks. The hooks fire
        /// later, once the game's own prefabs, locations and items exist.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;

            // Settings are bound before any other step, so everything below can already read them.
            Settings.Bind(Config);

            Step("haze shader", Haze.Load);

            var harmony = new Harmony(PluginGuid);
            // Applies every class marked with HarmonyPatch in this assembly, which includes all
            // the nested patch classes below.
            harmony.PatchAll(typeof(RingsPlugin).Assembly);
            // The terminal method is looked up by name and patched by hand. If the lookup returns
            // null, no console commands are added and nothing is logged.
            var init = AccessTools.Method(typeof(Terminal), "InitTerminal");
            if (init != null)
            {
                harmony.Patch(init,
                    postfix: new HarmonyMethod(typeof(Commands), nameof(Commands.Add)));
            }

            // Each of these two handlers unsubscribes itself on its first call, so its work runs
            // once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable += AddPrefabs;
            ZoneManager.OnVanillaLocationsAvailable += AddLocations;
            ItemManager.OnItemsRegistered += RingItems.PlaceAll;

            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        /// <summary>
        /// Runs once per rendered frame, in the order menu, sites, time field.
        /// </summary>
        private void Update()
        {
            KeyMenu.Update();
            Sites.Update();
            TimeField.Update();
        }

        /// <summary>
        /// The time field also runs on each physics step, alongside its per-frame update.
        /// </summary>
        private void FixedUpdate()
        {
            TimeField.FixedUpdate();
        }

        /// <summary>
        /// Registers the mod's prefabs in dependency order, with each step guarded on its own. The
        /// ring prefabs come before the altar because the altar is built with the shader that
        /// RingItems finds.
        /// </summary>
        private static void AddPrefabs()
        {
            // Unsubscribing first keeps a second firing of the event from registering the prefabs
            // twice.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPrefabs;

            Step("status effects", Statuses.Register);
            Step("rings", RingItems.AddAll);
            Step("guardians", Guardians.AddAll);
            Step("altar", () => EternalAltar.AddPrefab(RingItems.FindStandardShader()));
        }

        private static void AddLocations()
        {
            ZoneManager.OnVanillaLocationsAvailable -= AddLocations;
            Step("locations", Sites.AddLocations);
        }

        /// <summary>
        /// Runs one setup action and logs any exception with its label. The exception is not
        /// rethrown, so Awake and the event handlers go on with their remaining steps.
        /// </summary>
        private static void Step(string what, Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                Log.LogError($"Adding the {what} failed: {e}");
            }
        }

        /// <summary>
        /// True when this is the local player, inside its update, and the key
        /// the dash swallows is held down.
        /// </summary>
        private static bool Swallowed(Humanoid humanoid)
        {
            // The checks run cheapest first. The key is read only for the local player, only
            // inside its update, and only when the dash has set a key to swallow.
            if (humanoid != Player.m_localPlayer) return false;
            if (!Controls.InPlayerUpdate) return false;
            if (Dash.SwallowedKey == KeyCode.None) return false;
            return ZInput.GetKey(Dash.SwallowedKey);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Player_Update_Patch
        {
            /// <summary>Only the first failure is logged.</summary>
            private static bool _failed;

            /// <summary>
            /// Sets the flag before Tick so that Swallowed sees it during this update's calls to
            /// hide or show hand items. Remote players return before the flag is set.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                Controls.InPlayerUpdate = true;
                // An exception from Tick is caught so that the game's own player update still runs
                // after this prefix.
                try { Controls.Tick(__instance); }
                catch (Exception e)
                {
                    // Only the first error is logged, so a fault that repeats every frame does not
                    // flood the log.
                    if (!_failed) Log.LogError("Rings of Power failed in its update: " + e);
                    _failed = true;
                }
            }

            private static void Postfix()
            {
                // Clears the flag after every Player.Update, so Swallowed reads false everywhere
                // outside the player's update.
                Controls.InPlayerUpdate = false;
            }
        }

        // The hand items stay as they are while the dash's key is swallowed.

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems))]
        private static class Humanoid_HideHandItems_Patch
        {
            /// <summary>
            /// Returning false skips the game's method, and the result false reports that nothing
            /// was hidden.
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
            /// <summary>
            /// Returning false skips the game's method while the dash's key is held.
            /// </summary>
            private static bool Prefix(Humanoid __instance)
                => !Swallowed(__instance);
        }

        // ------------------------------------------------------------------
        // The dash, in its own step in place of the walking one.

        [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
        private static class Character_UpdateMotion_Patch
        {
            /// <summary>Cancels the dash when it is interrupted.</summary>
            private static void Prefix(Character __instance)
            {
                // The interruption check runs before motion is computed, and only while a dash is
                // active and only for the local player.
                if (Dash.Active && __instance == Player.m_localPlayer)
                    Dash.CancelIfInterrupted((Player)__instance);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.UpdateWalking))]
        private static class Character_UpdateWalking_Patch
        {
            /// <summary>
            /// The three-underscore parameters are the character's private fields passed by
            /// reference, so Dash.Step and Flight.Step can write them directly. A false return
            /// skips the game's walking step for this frame.
            /// </summary>
            private static bool Prefix(Character __instance, float dt,
                ref float ___m_lastGroundTouch, ref float ___m_maxAirAltitude)
            {
                if (__instance != Player.m_localPlayer) return true;
                // The dash takes precedence. If its step handles the frame, flight is not
                // consulted.
                if (Dash.Active && Dash.Step((Player)__instance, dt, ref ___m_lastGroundTouch, ref ___m_maxAirAltitude))
                    return false;
                // Flight replaces walking only when it is on and its step reports that it handled
                // the frame. Otherwise the game walks the player as usual.
                return !(Flight.On && Flight.Step((Player)__instance, dt, ref ___m_maxAirAltitude));
            }
        }

        /// <summary>Flight takes the swimming step as well.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming))]
        private static class Character_UpdateSwimming_Patch
        {
            private static bool Prefix(Character __instance, float dt, ref float ___m_maxAirAltitude)
            {
                // Remote characters, and the local player when flight is off, swim normally.
                if (!Flight.On || __instance != Player.m_localPlayer) return true;
                return !Flight.Step((Player)__instance, dt, ref ___m_maxAirAltitude);
            }
        }

        // ------------------------------------------------------------------
        // Attack timing, adjusted around each animation event update.

        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class CharacterAnimEvent_CustomFixedUpdate_Patch
        {
            /// <summary>
            /// Tempo runs before and after the game's animation event update, so whatever Before
            /// changes on the animator can be restored or adjusted by After around that one call.
            /// </summary>
            private static void Prefix(Character ___m_character, Animator ___m_animator)
                => Tempo.Before(___m_character, ___m_animator);

            private static void Postfix(Character ___m_character, Animator ___m_animator)
                => Tempo.After(___m_character, ___m_animator);
        }

        // ------------------------------------------------------------------
        // Slow time's straight shots.

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static class Projectile_Setup_Patch
        {
            /// <summary>
            /// Runs after the game has set the projectile up, so SlowTime sees the projectile's
            /// initial values together with the character that fired it.
            /// </summary>
            private static void Postfix(Projectile __instance, Character owner)
                => SlowTime.OnShotFired(__instance, owner);
        }

        // ------------------------------------------------------------------
        // The Ring of Fury's attack trigger goes to its own cast instead of
        // the game's attack.

        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static class Attack_OnAttackTrigger_Patch
        {
            /// <summary>
            /// Non-ring weapons and rings that are not weapons fall through to the game's attack.
            /// For a weapon ring, the game's trigger is skipped whether the cast succeeds or
            /// throws.
            /// </summary>
            private static bool Prefix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
            {
                var def = Rings.Of(___m_weapon);
                if (def == null || !def.Weapon) return true;
                try { Fury.OnAttackTrigger(___m_character, ___m_weapon); }
                catch (Exception e)
                {
                    Log.LogError("The Ring of Fury's cast failed: " + e);
                    return false;
                }
                return false;
            }
        }

        // ------------------------------------------------------------------
        // The clear sky: while the mist is lifted, particle mist is cleared
        // and not updated.

        [HarmonyPatch(typeof(ParticleMist), nameof(ParticleMist.Update))]
        private static class ParticleMist_Update_Patch
        {
            private static bool Prefix(ParticleSystem ___m_ps)
            {
                // When the mist is not lifted, the game updates particle mist as usual.
                if (!Storms.MistLifted) return true;
                // Clearing on every update while the mist is lifted also removes any particles
                // that appear after it was lifted.
                if (___m_ps != null && ___m_ps.particleCount > 0) ___m_ps.Clear();
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Network registration once the scene is up.

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        private static class ZNetScene_Awake_Patch
        {
            /// <summary>
            /// Net.Register runs after each ZNetScene.Awake, so it runs again each time a scene
            /// with a network scene starts.
            /// </summary>
            private static void Postfix() => Net.Register();
        }
    }
}
