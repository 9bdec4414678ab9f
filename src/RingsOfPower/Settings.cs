/*
 * Declares every setting of the ring add-on as a static BepInEx config entry and binds them all in
 * one Bind call against a single ConfigFile. Each field is null until Bind runs, so Bind must come
 * before any code reads a setting. Keys go through Key, which adds no attributes, so each player's
 * file keeps its own values. Most balance floats go through Number, which clamps them to a range
 * and marks them admin-only. Ints, bools and strings call config.Bind directly, some admin-only
 * and some left local, and the section and key strings, not the field names, name each entry in
 * the file.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RingsOfPower
{
    // Every setting, in one place, grouped by where it is shown: the keys a player sets, the
    // tunings the server keeps.
    internal static partial class Settings
    {
        // The ring menu.
        public static ConfigEntry<KeyboardShortcut> MenuKey;
        /// <summary>
        /// RingPowerKey defaults to plain P and RingPowerAltKey to P with Left Alt, so by default
        /// the two differ only by the modifier.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> RingPowerKey;
        public static ConfigEntry<KeyboardShortcut> RingPowerAltKey;

        // Rings the player keys in the menu; each is each player's own.
        public static ConfigEntry<KeyboardShortcut> DashKey;
        /// <summary>
        /// SlamKey defaults to bare R and DashKey to R with Left Shift; the descriptions in Bind
        /// split the two by whether the player is in the air and looking down.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> SlamKey;
        public static ConfigEntry<KeyboardShortcut> EternalForceKey;
        /// <summary>
        /// The Eternal Ring keys are all bound in the section "Keys (Eternal Ring)" and in a
        /// different order from these fields. Their file keys drop the "Eternal" prefix and do not
        /// always match the field: EternalFireballKey is stored as "Meteor" and EternalWeatherKey
        /// as "WeatherBack".
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> EternalTimeKey;
        public static ConfigEntry<KeyboardShortcut> EternalStormsKey;
        public static ConfigEntry<KeyboardShortcut> EternalWeatherKey;
        public static ConfigEntry<KeyboardShortcut> EternalLightKey;
        public static ConfigEntry<KeyboardShortcut> EternalLightningKey;
        public static ConfigEntry<KeyboardShortcut> EternalFireballKey;
        public static ConfigEntry<KeyboardShortcut> EternalInvisibilityKey;
        public static ConfigEntry<KeyboardShortcut> EternalFlightKey;
        public static ConfigEntry<KeyboardShortcut> EternalGravityKey;
        public static ConfigEntry<KeyboardShortcut> EternalStillnessKey;
        public static ConfigEntry<KeyboardShortcut> EternalPerceptionKey;

        // Power of Speed.
        public static ConfigEntry<float> MoveBonus, AttackSpeedBonus, JumpHeight, FallSoftening;
        /// <summary>
        /// DashCooldown, by its description, times the dash and the slam separately, while
        /// DashStamina is the cost of either one.
        /// </summary>
        public static ConfigEntry<float> DashDistance, DashDuration, DashCooldown, DashStamina;
        /// <summary>
        /// An int, so it is bound directly with its own 0 to 10 range instead of going through
        /// Number, which only builds float ranges.
        /// </summary>
        public static ConfigEntry<int> AirDashes;
        /// <summary>
        /// SlamAngle is clamped to 5 to 89 degrees below level, so the threshold never reaches
        /// straight down.
        /// </summary>
        public static ConfigEntry<float> SlamAngle, SlamMinHeight, SlamDamage, SlamRadius, SlamPushForce;

        // Power of Force.
        public static ConfigEntry<float> ForceRadius, ForceDistance, ForceCooldown, ForceStamina;
        /// <summary>
        /// Admin-only bools bound directly, with no range.
        /// </summary>
        public static ConfigEntry<bool> ForceBosses, ForceStagger;
        /// <summary>
        /// Bound with a plain description string, so unlike the other Force entries it has no
        /// admin-only attribute and each computer keeps its own value. The value is a
        /// comma-separated list of game effect names, and empty means none.
        /// </summary>
        public static ConfigEntry<string> ForceEffects;

        // Power of Time.
        public static ConfigEntry<float> SlowSpeed, SlowRadius;
        /// <summary>
        /// Both are admin-only bools, bound directly.
        /// </summary>
        public static ConfigEntry<bool> SlowBosses, SlowProjectiles;
        /// <summary>
        /// SlowEnemyEffects defaults to empty, and by its description empty means the game's own
        /// Frost look while "none" means nothing, so the two are not interchangeable. Both entries
        /// stay local.
        /// </summary>
        public static ConfigEntry<string> SlowEnemyEffects, SlowEffects;

        // Power of Protection.
        public static ConfigEntry<float> ShieldHealth, ShieldRecharge;
        /// <summary>
        /// No attributes, so each player chooses whether the bubble is always shown.
        /// </summary>
        public static ConfigEntry<bool> ShieldBubble;

        // Power of Storms.
        public static ConfigEntry<string> StormEnvironment, ClearEnvironment;
        /// <summary>
        /// At the default of 30 a minute, an extra strike falls about every two seconds round each
        /// player; 0 leaves the game's storm alone.
        /// </summary>
        public static ConfigEntry<float> StrikesPerMinute;
        public static ConfigEntry<bool> ClearMist;

        // Power of Fury.
        public static ConfigEntry<float> LightningDamage, LightningRange;
        /// <summary>
        /// Stored under the file key "ChainTargets" and clamped to 0 to 20. It counts leaps after
        /// the first target, so the default of 4 lets one bolt strike up to five enemies.
        /// </summary>
        public static ConfigEntry<int> ChainCount;
        public static ConfigEntry<float> ChainRadius;
        /// <summary>
        /// The Fireball fields are stored under file keys beginning "Meteor", so a search of the
        /// config file by field name will not find them.
        /// </summary>
        public static ConfigEntry<float> FireballDamage, FireballRadius, FireballSpeed;
        /// <summary>
        /// Admin-only string naming a game projectile; by its description, a name that is not found
        /// falls back to the Staff of Embers' fireball.
        /// </summary>
        public static ConfigEntry<string> FireballProjectile;
        /// <summary>
        /// Stored as "EitrCost"; the default of 0 makes casting free.
        /// </summary>
        public static ConfigEntry<float> FuryEitr;
        /// <summary>
        /// Stored as "EternalCooldown"; per its description, it spaces two casts of the same kind
        /// only while the Eternal Ring is worn.
        /// </summary>
        public static ConfigEntry<float> EternalCastCooldown;

        // Power of Invisibility.
        public static ConfigEntry<float> InvisibleReveal;
        public static ConfigEntry<bool> InvisibleBosses;
        public static ConfigEntry<string> InvisibleEffects;
        /// <summary>
        /// Bound directly with its own 0.2 to 3 range and no admin-only attribute, so it stays a
        /// local visual setting.
        /// </summary>
        public static ConfigEntry<float> HazeStrength;

        // Power of Flight.
        public static ConfigEntry<float> FlightSpeed, FlightFastSpeed, FlightStamina;
        /// <summary>
        /// Local, like the other Effects entries. The fast flight speed above is stored under the
        /// file key "RunSpeed".
        /// </summary>
        public static ConfigEntry<string> FlightEffects;

        // Power of Gravity.
        public static ConfigEntry<float> LiftRadius, LiftHeight, LiftFallDamage;
        /// <summary>
        /// Admin-only bool, bound directly.
        /// </summary>
        public static ConfigEntry<bool> LiftBosses;
        /// <summary>
        /// Local comma-separated effect list; empty plays nothing.
        /// </summary>
        public static ConfigEntry<string> LiftEffects;

        // Power of Stillness.
        public static ConfigEntry<float> StillRadius;
        /// <summary>
        /// Admin-only bools. When PlayerShots is off, only creatures' shots stop in the bubble.
        /// </summary>
        public static ConfigEntry<bool> StillBosses, StillPlayerShots;
        /// <summary>
        /// Defaults to the same effect as Time and Perception, but each power keeps its own entry.
        /// </summary>
        public static ConfigEntry<string> StillEffects;

        // Power of Perception.
        public static ConfigEntry<float> PerceptionSpeed, PerceptionRadius;
        /// <summary>
        /// Admin-only bools, mirroring the Stillness pair.
        /// </summary>
        public static ConfigEntry<bool> PerceptionBosses, PerceptionPlayerShots;
        public static ConfigEntry<string> PerceptionEffects;

        /// <summary>
        /// Bound in its own section, "Time bubbles", because it covers both Stillness and
        /// Perception; it has no attributes, so it stays local.
        /// </summary>
        public static ConfigEntry<bool> SlowSounds;

        // Guardians.
        public static ConfigEntry<int> GuardianLevel;

        // Auras.
        public static ConfigEntry<bool> ShowAuras;
        /// <summary>
        /// The aura floats bypass Number, so each has its own range and none is admin-only.
        /// </summary>
        public static ConfigEntry<float> AuraBrightness;
        public static ConfigEntry<float> AuraDensity;
        /// <summary>
        /// This float is the strength of the Eternal Ring's light, unlike the EternalLightKey entry
        /// for the Power of Light.
        /// </summary>
        public static ConfigEntry<float> EternalLight;

        // Finding what they mark.
        public static ConfigEntry<float> DetectRadius;
        /// <summary>
        /// Admin-only prefab name; empty turns finding off.
        /// </summary>
        public static ConfigEntry<string> DetectItem;

        /// <summary>
        /// Binds each entry once against the given file and stores it in its field. Moving an entry
        /// to another section or renaming its key string makes BepInEx treat it as a new entry, so
        /// a value a player saved under the old name is no longer read.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // The menu key defaults to Slash with no modifier. In each KeyboardShortcut, the first
            // KeyCode is the main key and any later ones are modifiers.
            MenuKey = Key(config, "Keys", "Menu", new KeyboardShortcut(KeyCode.Slash),
                "Opens the ring menu, where every key below can be set by pressing it.");
            RingPowerKey = Key(config, "Keys", "RingPower", new KeyboardShortcut(KeyCode.P),
                "Uses the power of the single ring you wear, whichever it is.");
            RingPowerAltKey = Key(config, "Keys", "RingPowerAlt",
                new KeyboardShortcut(KeyCode.P, KeyCode.LeftAlt),
                "With the Ring of Storms: gives the weather back to the game.");

            // R with Left Shift held, so plain R is left to SlamKey.
            DashKey = Key(config, "Keys", "Dash", new KeyboardShortcut(KeyCode.R, KeyCode.LeftShift),
                "Ring of Speed and the Eternal Ring: dash the way you look. In the air, looking down, it slams instead.");
            SlamKey = Key(config, "Keys", "Slam", new KeyboardShortcut(KeyCode.R),
                "Ring of Speed and the Eternal Ring: in the air and looking down, slam into the ground. Otherwise R does what the game binds it to.");

            // Power of Force shares plain P with RingPowerKey by default.
            EternalForceKey = Key(config, "Keys (Eternal Ring)", "Force", new KeyboardShortcut(KeyCode.P),
                "Power of Force.");
            EternalTimeKey = Key(config, "Keys (Eternal Ring)", "Time", new KeyboardShortcut(KeyCode.I),
                "Power of Time: on, and off again.");
            EternalLightningKey = Key(config, "Keys (Eternal Ring)", "Lightning", new KeyboardShortcut(KeyCode.U),
                "Power of Fury: chain lightning.");
            // Left Alt turns U from lightning into the meteor, the same pattern used for I, O, P,
            // 9 and 0.
            EternalFireballKey = Key(config, "Keys (Eternal Ring)", "Meteor",
                new KeyboardShortcut(KeyCode.U, KeyCode.LeftAlt),
                "Power of Fury: a burning meteor.");
            EternalPerceptionKey = Key(config, "Keys (Eternal Ring)", "Perception",
                new KeyboardShortcut(KeyCode.I, KeyCode.LeftAlt),
                "Power of Perception: time slows round you, and runs again.");
            EternalInvisibilityKey = Key(config, "Keys (Eternal Ring)", "Invisibility",
                new KeyboardShortcut(KeyCode.O),
                "Power of Invisibility: unseen, and seen again.");
            EternalFlightKey = Key(config, "Keys (Eternal Ring)", "Flight",
                new KeyboardShortcut(KeyCode.O, KeyCode.LeftAlt),
                "Power of Flight: fly, and land again.");
            // Power of Gravity defaults to P with Left Alt, the same combination as
            // RingPowerAltKey.
            EternalGravityKey = Key(config, "Keys (Eternal Ring)", "Gravity",
                new KeyboardShortcut(KeyCode.P, KeyCode.LeftAlt),
                "Power of Gravity: enemies round you float, and fall again.");
            EternalStillnessKey = Key(config, "Keys (Eternal Ring)", "Stillness",
                new KeyboardShortcut(KeyCode.Alpha9),
                "Power of Stillness: time stops round you, and runs again.");
            EternalLightKey = Key(config, "Keys (Eternal Ring)", "Light",
                new KeyboardShortcut(KeyCode.Alpha9, KeyCode.LeftAlt),
                "Power of Light: day into night, night into day.");
            EternalStormsKey = Key(config, "Keys (Eternal Ring)", "Storms",
                new KeyboardShortcut(KeyCode.Alpha0),
                "Power of Storms: a storm, then a clear sky.");
            EternalWeatherKey = Key(config, "Keys (Eternal Ring)", "WeatherBack",
                new KeyboardShortcut(KeyCode.Alpha0, KeyCode.LeftAlt),
                "Power of Storms: gives the weather back to the game.");

            // Power of Speed.
            MoveBonus = Number(config, "Power of Speed", "MoveBonus", 100f, 0f, 400f,
                "Extra movement speed, in percent.");
            // Each Number call clamps the value read from the file: an AttackSpeedBonus of 500
            // written by hand loads as 300.
            AttackSpeedBonus = Number(config, "Power of Speed", "AttackSpeedBonus", 100f, 0f, 300f,
                "Extra attack speed with any weapon, in percent.");
            JumpHeight = Number(config, "Power of Speed", "JumpHeight", 3f, 1f, 10f,
                "Times the height of a normal jump.");
            FallSoftening = Number(config, "Power of Speed", "FallSoftening", 30f, 0f, 500f,
                "Fall damage taken away from every fall, so that landing from a high jump does not hurt.");
            DashDistance = Number(config, "Power of Speed", "DashDistance", 50f, 1f, 200f,
                "Metres one dash covers.");
            DashDuration = Number(config, "Power of Speed", "DashDuration", 0.5f, 0.1f, 3f,
                "Seconds a dash takes.");
            DashCooldown = Number(config, "Power of Speed", "DashCooldown", 3f, 0f, 120f,
                "Seconds before the next dash, and separately before the next slam.");
            DashStamina = Number(config, "Power of Speed", "DashStamina", 10f, 0f, 200f,
                "Stamina one dash or slam costs.");
            // The int range clamps too: an AirDashes of 15 in the file loads as 10.
            AirDashes = config.Bind("Power of Speed", "AirDashes", 1,
                new ConfigDescription("Dashes allowed before touching the ground again.",
                    new AcceptableValueRange<int>(0, 10), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SlamAngle = Number(config, "Power of Speed", "SlamAngle", 40f, 5f, 89f,
                "Degrees below level you must look for the key to slam.");
            SlamMinHeight = Number(config, "Power of Speed", "SlamMinHeight", 1.5f, 0f, 20f,
                "Metres above the ground needed to slam.");
            SlamDamage = Number(config, "Power of Speed", "SlamDamage", 100f, 0f, 2000f,
                "Blunt damage the slam does round where it lands.");
            SlamRadius = Number(config, "Power of Speed", "SlamRadius", 5f, 0.5f, 20f,
                "Metres round the landing in which enemies are hit.");
            SlamPushForce = Number(config, "Power of Speed", "SlamPushForce", 80f, 0f, 500f,
                "How hard the slam throws enemies back.");

            // Power of Force.
            ForceRadius = Number(config, "Power of Force", "Radius", 15f, 2f, 40f,
                "Enemies within this many metres are pushed.");
            ForceDistance = Number(config, "Power of Force", "Distance", 15f, 1f, 40f,
                "Metres each enemy is pushed, on level ground.");
            ForceCooldown = Number(config, "Power of Force", "Cooldown", 5f, 0f, 120f,
                "Seconds before it can be used again.");
            // Stored as "StaminaCost"; the default of 0 makes the push free.
            ForceStamina = Number(config, "Power of Force", "StaminaCost", 0f, 0f, 200f,
                "Stamina it costs.");
            ForceBosses = config.Bind("Power of Force", "Bosses", false,
                new ConfigDescription("Push bosses too.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ForceStagger = config.Bind("Power of Force", "Stagger", true,
                new ConfigDescription("Pushed enemies are staggered too.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // An effect list whose default names two game effects, joined by a comma with no
            // spaces.
            ForceEffects = config.Bind("Power of Force", "Effects",
                "vfx_sledge_iron_hit,sfx_sledge_iron_hit",
                "Game effects played round you, comma separated. Empty for none.");

            // Power of Time.
            SlowSpeed = Number(config, "Power of Time", "Speed", 30f, 5f, 90f,
                "How fast slowed enemies move, attack and animate, in percent of normal.");
            SlowRadius = Number(config, "Power of Time", "Radius", 20f, 2f, 50f,
                "Enemies within this many metres of you are slowed while the power is on.");
            SlowBosses = config.Bind("Power of Time", "Bosses", false,
                new ConfigDescription("Slow bosses too.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The description is wrapped in a ConfigDescription with a null range only so the
            // admin-only attribute can be attached.
            SlowProjectiles = config.Bind("Power of Time", "Projectiles", true,
                new ConfigDescription("Slow enemy arrows and other shots near you as well.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // An empty default here means the game's Frost look, unlike the other Effects entries,
            // where empty means none.
            SlowEnemyEffects = config.Bind("Power of Time", "EnemyEffects", "",
                "Game effects a slowed enemy wears, comma separated. Empty: what the game's own Frost puts on a creature. 'none' for nothing.");
            SlowEffects = config.Bind("Power of Time", "Effects", "fx_DvergerMage_Nova_ring",
                "Game effects played round you when the power is turned on. Empty for none.");

            // Power of Protection.
            ShieldHealth = Number(config, "Power of Protection", "ShieldHealth", 500f, 10f, 10000f,
                "Damage the shield takes before it breaks.");
            ShieldRecharge = Number(config, "Power of Protection", "Recharge", 60f, 1f, 600f,
                "Seconds after it breaks before it comes back.");
            // Bound with a plain string description, so this Protection setting stays local while
            // ShieldHealth and Recharge are synced.
            ShieldBubble = config.Bind("Power of Protection", "ShowBubble", false,
                "Show the Staff of Protection's bubble round you all the time the shield is up. Off: it shows only where a hit lands, and when it breaks.");

            // Power of Storms.
            StormEnvironment = config.Bind("Power of Storms", "StormWeather", "ThunderStorm",
                new ConfigDescription("The game's weather used for the storm.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ClearEnvironment = config.Bind("Power of Storms", "ClearWeather", "Clear",
                new ConfigDescription("The game's weather used for a clear sky.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Clamped to 0 to 240, so at most four extra strikes a second round each player.
            StrikesPerMinute = Number(config, "Power of Storms", "StrikesPerMinute", 30f, 0f, 240f,
                "Extra lightning strikes round each player during the storm, for show. 0 for the game's storm alone.");
            ClearMist = config.Bind("Power of Storms", "ClearMist", true,
                new ConfigDescription("A clear sky also lifts the mist of the Mistlands.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // Power of Fury.
            LightningDamage = Number(config, "Power of Fury", "LightningDamage", 200f, 0f, 5000f,
                "Lightning damage to each enemy the bolt strikes.");
            LightningRange = Number(config, "Power of Fury", "LightningRange", 50f, 5f, 150f,
                "Metres the bolt reaches.");
            // Bound directly because Number only builds float ranges.
            ChainCount = config.Bind("Power of Fury", "ChainTargets", 4,
                new ConfigDescription("Further enemies the bolt leaps to after the first.",
                    new AcceptableValueRange<int>(0, 20), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ChainRadius = Number(config, "Power of Fury", "ChainRadius", 10f, 1f, 40f,
                "Metres the bolt can leap from one enemy to the next.");
            FireballDamage = Number(config, "Power of Fury", "MeteorDamage", 200f, 0f, 5000f,
                "Fire damage of the meteor.");
            FireballRadius = Number(config, "Power of Fury", "MeteorRadius", 4f, 0f, 20f,
                "Metres round the impact the meteor's fire reaches.");
            FireballSpeed = Number(config, "Power of Fury", "MeteorSpeed", 35f, 5f, 120f,
                "How fast the meteor flies, in metres a second.");
            // The fallback described here applies when the named projectile is not found.
            FireballProjectile = config.Bind("Power of Fury", "MeteorProjectile", "projectile_meteor",
                new ConfigDescription("The game's projectile thrown as the meteor. If it is not found, the Staff of Embers' fireball is used.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            FuryEitr = Number(config, "Power of Fury", "EitrCost", 0f, 0f, 200f,
                "Eitr each cast costs when the ring is held as a weapon.");
            EternalCastCooldown = Number(config, "Power of Fury", "EternalCooldown", 1f, 0f, 30f,
                "With the Eternal Ring, seconds between two casts of the same kind.");

            // Power of Invisibility.
            InvisibleReveal = Number(config, "Power of Invisibility", "RevealSeconds", 2f, 0f, 30f,
                "Seconds an attack, or a hit you land, shows you to creatures. Creatures you hit can fight back meanwhile, then lose you again. 0: attacking never shows you.");
            InvisibleBosses = config.Bind("Power of Invisibility", "Bosses", false,
                new ConfigDescription("Hide from bosses too. Off: bosses still see an invisible player.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            InvisibleEffects = config.Bind("Power of Invisibility", "Effects", "",
                "Game effects played round you when you turn invisible, comma separated. Empty for none.");
            // Bound with a range but no attributes, so it is clamped yet not synced.
            HazeStrength = config.Bind("Power of Invisibility", "HazeStrength", 1f,
                new ConfigDescription("How strongly an invisible player bends what is behind them: 1 as designed, 0.5 half as much, so harder to spot. Only on this computer; takes effect at the next start.",
                    new AcceptableValueRange<float>(0.2f, 3f)));

            // Power of Flight.
            FlightSpeed = Number(config, "Power of Flight", "Speed", 12f, 2f, 60f,
                "How fast you fly, in metres a second.");
            FlightFastSpeed = Number(config, "Power of Flight", "RunSpeed", 30f, 2f, 120f,
                "How fast you fly holding Run, in metres a second.");
            // At 0 flight costs nothing; any positive value drains stamina each second until the
            // player floats down.
            FlightStamina = Number(config, "Power of Flight", "StaminaPerSecond", 0f, 0f, 50f,
                "Stamina flying costs each second; when it runs out you float down. 0: free.");
            FlightEffects = config.Bind("Power of Flight", "Effects", "",
                "Game effects played round you when you take off, comma separated. Empty for none.");

            // Power of Gravity.
            LiftRadius = Number(config, "Power of Gravity", "Radius", 15f, 2f, 50f,
                "Enemies within this many metres of you float while the power is on.");
            LiftHeight = Number(config, "Power of Gravity", "Height", 6f, 1f, 30f,
                "Metres above the ground they rise to.");
            // Stored as "FallDamagePerMetre". At the default of 10, a creature dropped from 6 m
            // takes (6 - 2) × 10 = 40, and a drop of 2 m or less does no damage.
            LiftFallDamage = Number(config, "Power of Gravity", "FallDamagePerMetre", 10f, 0f, 500f,
                "Damage a creature takes for each metre it falls when let go, beyond the first 2 m. 0: none.");
            LiftBosses = config.Bind("Power of Gravity", "Bosses", false,
                new ConfigDescription("Lift bosses too.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            LiftEffects = config.Bind("Power of Gravity", "Effects", "",
                "Game effects played round you when the power is turned on. Empty for none.");

            // Power of Stillness.
            StillRadius = Number(config, "Power of Stillness", "Radius", 30f, 5f, 80f,
                "Time stops within this many metres of you, the bubble moving with you.");
            StillBosses = config.Bind("Power of Stillness", "Bosses", false,
                new ConfigDescription("Stop bosses too.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            StillPlayerShots = config.Bind("Power of Stillness", "PlayerShots", true,
                new ConfigDescription("Players' arrows and spells stop in the bubble too, and fly on when time runs again. Off: only creatures' shots stop.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            StillEffects = config.Bind("Power of Stillness", "Effects", "fx_DvergerMage_Nova_ring",
                "Game effects played round you when time stops. Empty for none.");

            // Power of Perception.
            PerceptionSpeed = Number(config, "Power of Perception", "Speed", 10f, 1f, 90f,
                "How fast time runs in the bubble, in percent of normal: 10 is ten seconds of the bubble to one of yours.");
            PerceptionRadius = Number(config, "Power of Perception", "Radius", 30f, 5f, 80f,
                "Time slows within this many metres of you, the bubble moving with you.");
            PerceptionBosses = config.Bind("Power of Perception", "Bosses", false,
                new ConfigDescription("Slow bosses too.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            PerceptionPlayerShots = config.Bind("Power of Perception", "PlayerShots", true,
                new ConfigDescription("Players' arrows and spells slow in the bubble too. Off: only creatures' shots slow.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            PerceptionEffects = config.Bind("Power of Perception", "Effects", "fx_DvergerMage_Nova_ring",
                "Game effects played round you when time slows. Empty for none.");

            // Local; it covers sounds in both time bubbles.
            SlowSounds = config.Bind("Time bubbles", "SlowSounds", true,
                "Sounds in a bubble of Stillness or Perception slow down too, and stop where time stops. Only on this computer.");

            // Clamped to 1 to 10 and read once at start-up, so a change applies only after a
            // restart. The default of 5 is above the 3 the description gives for two stars.
            GuardianLevel = config.Bind("Guardians", "Level", 5,
                new ConfigDescription("The guardians' level: 1 is a creature with no star, 3 has two stars. Read at start-up.",
                    new AcceptableValueRange<int>(1, 10), new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // Auras.
            ShowAuras = config.Bind("Auras", "Show", true,
                "Each ring wraps its wearer in an aura of its colour; the Eternal Ring in white light and mist. Only on this computer; takes effect at the next start.");
            AuraBrightness = config.Bind("Auras", "Brightness", 1f,
                new ConfigDescription("How bright the auras are: 1 as designed, 0.5 half as bright. Only on this computer; takes effect at the next start.",
                    new AcceptableValueRange<float>(0.2f, 3f)));
            AuraDensity = config.Bind("Auras", "Density", 1f,
                new ConfigDescription("How much mist and how many points of light: 1 as designed, 0.5 half as much. Only on this computer; takes effect at the next start.",
                    new AcceptableValueRange<float>(0.25f, 3f)));
            // Its range starts at 0 rather than 0.2, so the light can be switched off entirely.
            EternalLight = config.Bind("Auras", "EternalLight", 1f,
                new ConfigDescription("Strength of the white light the Eternal Ring sheds on the ground and things round its wearer. 0 for none. Only on this computer; takes effect at the next start.",
                    new AcceptableValueRange<float>(0f, 3f)));

            // Finding what they mark.
            DetectRadius = Number(config, "Finding", "Radius", 1000f, 50f, 5000f,
                "While carrying the finding item, every lair and the Altar of Power within this many metres is marked on your map, for good.");
            // Matched by prefab name; the default is "Wishbone", and empty disables finding.
            DetectItem = config.Bind("Finding", "Item", "Wishbone",
                new ConfigDescription("The item that finds them, by prefab name, carried anywhere in the inventory. Empty: nothing finds them.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        // A key a player sets for themselves: client settings, so each player has their own.
        private static ConfigEntry<KeyboardShortcut> Key(ConfigFile config, string section, string key,
            KeyboardShortcut value, string description)
        {
            // The suffix joins with a leading space, so "Power of Force." is saved as "Power of
            // Force. Each player's own setting."
            return config.Bind(section, key, value, description + " Each player's own setting.");
        }

        // A tuning the server keeps: synced to every client, editable only on the server.
        private static ConfigEntry<float> Number(ConfigFile config, string section, string key,
            float value, float min, float max, string description)
        {
            // The AcceptableValueRange makes BepInEx clamp both the loaded value and the default
            // into min to max, so callers must pass min no greater than max.
            return config.Bind(section, key, value,
                new ConfigDescription(description, new AcceptableValueRange<float>(min, max),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
    }
}
