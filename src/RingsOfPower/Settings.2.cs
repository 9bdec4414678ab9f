using BepInEx.Configuration;
using UnityEngine;

namespace RingsOfPower
{
    /// <summary>
    /// Fields are grouped by type, not by power. Bind fills them all in one pass.
    /// </summary>
    internal static class Settings
    {
        public static ConfigEntry<KeyboardShortcut> MenuKey, RingPowerKey, RingPowerAltKey, DashKey, SlamKey;
        public static ConfigEntry<KeyboardShortcut> EternalForceKey, EternalTimeKey, EternalStormsKey,
            EternalWeatherKey, EternalLightKey, EternalLightningKey, EternalFireballKey;
        public static ConfigEntry<float> MoveBonus, AttackSpeedBonus, JumpHeight, FallSoftening,
            DashDistance, DashDuration, DashCooldown, DashStamina;
        public static ConfigEntry<int> AirDashes;
        public static ConfigEntry<float> SlamAngle, SlamMinHeight, SlamDamage, SlamRadius, SlamPushForce;
        public static ConfigEntry<float> ForceRadius, ForceDistance, ForceCooldown, ForceStamina;
        public static ConfigEntry<bool> ForceBosses, ForceStagger;
        public static ConfigEntry<string> ForceEffects;
        public static ConfigEntry<float> SlowSpeed, SlowRadius;
        public static ConfigEntry<bool> SlowBosses, SlowProjectiles;
        public static ConfigEntry<string> SlowEnemyEffects, SlowEffects;
        public static ConfigEntry<float> ShieldHealth, ShieldRecharge;
        public static ConfigEntry<bool> ShieldBubble;
        public static ConfigEntry<string> StormEnvironment, ClearEnvironment;
        public static ConfigEntry<float> StrikesPerMinute;
        public static ConfigEntry<bool> ClearMist;
        public static ConfigEntry<float> LightningDamage, LightningRange;
        public static ConfigEntry<int> ChainCount;
        public static ConfigEntry<float> ChainRadius;
        public static ConfigEntry<float> FireballDamage, FireballRadius, FireballSpeed, EitrThreshold;
        public static ConfigEntry<string> FireballProjectile;
        public static ConfigEntry<float> FuryEitr, EternalCastCooldown;
        public static ConfigEntry<int> GuardianLevel;
        public static ConfigEntry<bool> ShowAuras;
        public static ConfigEntry<float> AuraBrightness, AuraDensity, EternalLight;
        public static ConfigEntry<float> DetectRadius;
        public static ConfigEntry<string> DetectItem;

        /// <summary>
        /// Must run before anything reads a field, because every entry is null until it is bound
        /// here. Section and key strings name the entries in the config file. Renaming one leaves
        /// the old saved value behind, and the entry falls back to its default.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // Several defaults share a main key and differ only by a modifier: G and Alt+G, R and
            // Shift+R, U and Alt+U, V and Alt+V. The Eternal Ring's Force key also defaults to G,
            // the same as RingPower.
            MenuKey = Key(config, "Keys", "Menu", new KeyboardShortcut(KeyCode.Slash),
                "Opens the ring menu, where every key below can be set by pressing it.");
            RingPowerKey = Key(config, "Keys", "RingPower", new KeyboardShortcut(KeyCode.G),
                "Uses the power of the single ring you wear: Force, Time, Storms or Light.");
            RingPowerAltKey = Key(config, "Keys", "RingPowerAlt", new KeyboardShortcut(KeyCode.G, KeyCode.LeftAlt),
                "With the Ring of Storms: gives the weather back to the game.");
            DashKey = Key(config, "Keys", "Dash", new KeyboardShortcut(KeyCode.R, KeyCode.LeftShift),
                "Ring of Speed and the Eternal Ring: dash the way you look. In the air, looking down, it slams instead.");
            SlamKey = Key(config, "Keys", "Slam", new KeyboardShortcut(KeyCode.R),
                "Ring of Speed and the Eternal Ring: in the air and looking down, slam into the ground. Otherwise R does what the game binds it to.");

            EternalForceKey = Key(config, "Keys (Eternal Ring)", "Force", new KeyboardShortcut(KeyCode.G), "Power of Force.");
            EternalTimeKey = Key(config, "Keys (Eternal Ring)", "Time", new KeyboardShortcut(KeyCode.T), "Power of Time: on, and off again.");
            EternalStormsKey = Key(config, "Keys (Eternal Ring)", "Storms", new KeyboardShortcut(KeyCode.U), "Power of Storms: a storm, then a clear sky.");
            EternalWeatherKey = Key(config, "Keys (Eternal Ring)", "WeatherBack", new KeyboardShortcut(KeyCode.U, KeyCode.LeftAlt), "Power of Storms: gives the weather back to the game.");
            EternalLightKey = Key(config, "Keys (Eternal Ring)", "Light", new KeyboardShortcut(KeyCode.I), "Power of Light: day into night, night into day.");
            EternalLightningKey = Key(config, "Keys (Eternal Ring)", "Lightning", new KeyboardShortcut(KeyCode.V), "Power of Fury: chain lightning.");
            EternalFireballKey = Key(config, "Keys (Eternal Ring)", "Meteor", new KeyboardShortcut(KeyCode.V, KeyCode.LeftAlt), "Power of Fury: a burning meteor.");

            // These bonuses are added on top of normal: 100 means twice normal speed and 400 five
            // times. SlowSpeed works differently, as a percentage of normal rather than an
            // addition.
            MoveBonus = Number(config, "Power of Speed", "MoveBonus", 100f, 0f, 400f,
                "Extra movement speed, in percent.");
            AttackSpeedBonus = Number(config, "Power of Speed", "AttackSpeedBonus", 100f, 0f, 300f,
                "Extra attack speed with any weapon, in percent.");
            JumpHeight = Number(config, "Power of Speed", "JumpHeight", 3f, 1f, 10f,
                "Times the height of a normal jump.");
            FallSoftening = Number(config, "Power of Speed", "FallSoftening", 30f, 0f, 500f,
                "Fall damage taken away from every fall, so that landing from a high jump does not hurt.");
            // With the defaults a dash covers 50 m in 0.5 s, about 100 m/s. The bounds allow
            // anything from 1 m in 3 s up to 200 m in 0.1 s, which is 2000 m/s.
            DashDistance = Number(config, "Power of Speed", "DashDistance", 50f, 1f, 200f,
                "Metres one dash covers.");
            DashDuration = Number(config, "Power of Speed", "DashDuration", 0.5f, 0.1f, 3f,
                "Seconds a dash takes.");
            DashCooldown = Number(config, "Power of Speed", "DashCooldown", 3f, 0f, 120f,
                "Seconds before the next dash, and separately before the next slam.");
            DashStamina = Number(config, "Power of Speed", "DashStamina", 10f, 0f, 200f,
                "Stamina one dash or slam costs.");
            // Number only builds float ranges, so integer entries bind here with their own int
            // range and the same admin flag. 0 means no dash at all until the player touches
            // ground.
            AirDashes = config.Bind("Power of Speed", "AirDashes", 1, new ConfigDescription(
                "Dashes allowed before touching the ground again.",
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

            ForceRadius = Number(config, "Power of Force", "Radius", 15f, 2f, 40f,
                "Enemies within this many metres are pushed.");
            ForceDistance = Number(config, "Power of Force", "Distance", 15f, 1f, 40f,
                "Metres each enemy is pushed, on level ground.");
            ForceCooldown = Number(config, "Power of Force", "Cooldown", 5f, 0f, 120f,
                "Seconds before it can be used again.");
            ForceStamina = Number(config, "Power of Force", "StaminaCost", 0f, 0f, 200f,
                "Stamina it costs.");
            // A bool has no range, so the acceptable-values argument is null and the description
            // only carries the admin flag.
            ForceBosses = config.Bind("Power of Force", "Bosses", false,
                new ConfigDescription("Push bosses too.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ForceStagger = config.Bind("Power of Force", "Stagger", true,
                new ConfigDescription("Pushed enemies are staggered too.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // This entry and SlowEnemyEffects, SlowEffects and ShowBubble are bound without
            // IsAdminOnly, so each player may set them.
            ForceEffects = config.Bind("Power of Force", "Effects", "vfx_sledge_iron_hit,sfx_sledge_iron_hit",
                "Game effects played round you, comma separated. Empty for none.");

            SlowSpeed = Number(config, "Power of Time", "Speed", 30f, 5f, 90f,
                "How fast slowed enemies move, attack and animate, in percent of normal.");
            SlowRadius = Number(config, "Power of Time", "Radius", 20f, 2f, 50f,
                "Enemies within this many metres of you are slowed while the power is on.");
            SlowBosses = config.Bind("Power of Time", "Bosses", false,
                new ConfigDescription("Slow bosses too.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SlowProjectiles = config.Bind("Power of Time", "Projectiles", true,
                new ConfigDescription("Slow enemy arrows and other shots near you as well.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // This has three states. Empty takes the game's Frost effects, the literal 'none'
            // shows nothing, and anything else is a comma-separated list. Unlike the other effect
            // lists, empty here does not mean none.
            SlowEnemyEffects = config.Bind("Power of Time", "EnemyEffects", "",
                "Game effects a slowed enemy wears, comma separated. Empty: what the game's own Frost puts on a creature. 'none' for nothing.");
            SlowEffects = config.Bind("Power of Time", "Effects", "fx_DvergerMage_Nova_ring",
                "Game effects played round you when the power is turned on. Empty for none.");

            ShieldHealth = Number(config, "Power of Protection", "ShieldHealth", 500f, 10f, 10000f,
                "Damage the shield takes before it breaks.");
            ShieldRecharge = Number(config, "Power of Protection", "Recharge", 60f, 1f, 600f,
                "Seconds after it breaks before it comes back.");
            ShieldBubble = config.Bind("Power of Protection", "ShowBubble", false,
                "Show the Staff of Protection's bubble round you all the time the shield is up. Off: it shows only where a hit lands, and when it breaks.");

            StormEnvironment = config.Bind("Power of Storms", "StormWeather", "ThunderStorm",
                new ConfigDescription("The game's weather used for the storm.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ClearEnvironment = config.Bind("Power of Storms", "ClearWeather", "Clear",
                new ConfigDescription("The game's weather used for a clear sky.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            StrikesPerMinute = Number(config, "Power of Storms", "StrikesPerMinute", 30f, 0f, 240f,
                "Extra lightning strikes round each player during the storm, for show. 0 for the game's storm alone.");
            ClearMist = config.Bind("Power of Storms", "ClearMist", true,
                new ConfigDescription("A clear sky also lifts the mist of the Mistlands.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            LightningDamage = Number(config, "Power of Fury", "LightningDamage", 200f, 0f, 5000f,
                "Lightning damage to each enemy the bolt strikes.");
            LightningRange = Number(config, "Power of Fury", "LightningRange", 50f, 5f, 150f,
                "Metres the bolt reaches.");
            // 0 means the bolt hits only its first enemy. At the maximum of 20, one cast can
            // strike up to 21 enemies.
            ChainCount = config.Bind("Power of Fury", "ChainTargets", 4, new ConfigDescription(
                "Further enemies the bolt leaps to after the first.", new AcceptableValueRange<int>(0, 20),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ChainRadius = Number(config, "Power of Fury", "ChainRadius", 10f, 1f, 40f,
                "Metres the bolt can leap from one enemy to the next.");
            FireballDamage = Number(config, "Power of Fury", "MeteorDamage", 200f, 0f, 5000f,
                "Fire damage of the meteor.");
            FireballRadius = Number(config, "Power of Fury", "MeteorRadius", 4f, 0f, 20f,
                "Metres round the impact the meteor's fire reaches.");
            FireballSpeed = Number(config, "Power of Fury", "MeteorSpeed", 35f, 5f, 120f,
                "How fast the meteor flies, in metres a second.");
            FireballProjectile = config.Bind("Power of Fury", "MeteorProjectile", "projectile_meteor",
                new ConfigDescription("The game's projectile thrown as the meteor. If it is not found, the Staff of Embers' fireball is used.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            FuryEitr = Number(config, "Power of Fury", "EitrCost", 0f, 0f, 200f,
                "Eitr each cast costs when the ring is held as a weapon.");
            EternalCastCooldown = Number(config, "Power of Fury", "EternalCooldown", 1f, 0f, 30f,
                "With the Eternal Ring, seconds between two casts of the same kind.");

            // By the description's examples, stars are the level minus one, so the default 5 gives
            // four stars and 10 gives nine. The value is read only at start-up, so a change needs
            // a restart.
            GuardianLevel = config.Bind("Guardians", "Level", 5, new ConfigDescription(
                "The guardians' level: 1 is a creature with no star, 3 has two stars. Read at start-up.",
                new AcceptableValueRange<int>(1, 10), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The aura entries have no admin flag, so they stay per computer. Brightness and
            // Density keep a floor above zero, while EternalLight may go down to 0 to switch the
            // light off.
            ShowAuras = config.Bind("Auras", "Show", true,
                "Each ring wraps its wearer in an aura of its colour; the Eternal Ring in white light and mist. Only on this computer; takes effect at the next start.");
            AuraBrightness = config.Bind("Auras", "Brightness", 1f, new ConfigDescription(
                "How bright the auras are: 1 as designed, 0.5 half as bright. Only on this computer; takes effect at the next start.",
                new AcceptableValueRange<float>(0.2f, 3f)));
            AuraDensity = config.Bind("Auras", "Density", 1f, new ConfigDescription(
                "How much mist and how many points of light: 1 as designed, 0.5 half as much. Only on this computer; takes effect at the next start.",
                new AcceptableValueRange<float>(0.25f, 3f)));
            EternalLight = config.Bind("Auras", "EternalLight", 1f, new ConfigDescription(
                "Strength of the white light the Eternal Ring sheds on the ground and things round its wearer. 0 for none. Only on this computer; takes effect at the next start.",
                new AcceptableValueRange<float>(0f, 3f)));

            // Marks stay on the map once set, so a smaller radius later does not remove them.
            DetectRadius = Number(config, "Finding", "Radius", 1000f, 50f, 5000f,
                "While carrying the finding item, every lair and the Altar of Power within this many metres is marked on your map, for good.");
            // An empty name turns finding off entirely; otherwise it must match an item's prefab
            // name.
            DetectItem = config.Bind("Finding", "Item", "Wishbone",
                new ConfigDescription("The item that finds them, by prefab name, carried anywhere in the inventory. Empty: nothing finds them.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Key bindings carry no IsAdminOnly flag, so each player keeps their own. The appended
        /// sentence tells players this in the file and the menu.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> Key(ConfigFile config, string section, string key,
            KeyboardShortcut value, string description)
        {
            return config.Bind(section, key, value, description + " Each player's own setting.");
        }

        /// <summary>
        /// Every float made here is range-bounded and flagged IsAdminOnly, so it joins the
        /// admin-only group. A float that must stay local has to call config.Bind directly, as the
        /// aura entries do. BepInEx clamps any value outside min..max into the range, and a default
        /// outside it would be clamped too.
        /// </summary>
        private static ConfigEntry<float> Number(ConfigFile config, string section, string key, float value,
            float min, float max, string description)
        {
            return config.Bind(section, key, value, new ConfigDescription(description,
                new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
    }
}
