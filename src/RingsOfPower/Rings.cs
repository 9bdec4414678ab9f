using System.Linq;
using UnityEngine;

namespace RingsOfPower
{
    /// <summary>
    /// Data for one ring. Id must equal the ring's index in Rings.All, because Rings.Get indexes by
    /// it.
    /// </summary>
    internal sealed class RingDef
    {
        public RingId Id;
        public string ItemId = "";
        public string Name = "";
        public string Power = "";
        public Color Stone;
        public string Description = "";
        /// <summary>
        /// Must match a key in AuraDefs.All. Empty means no aura.
        /// </summary>
        public string Aura = "";
        public bool Weapon;
        /// <summary>
        /// Multiplied by the EternalLight setting. 0 means the aura has no light.
        /// </summary>
        public float AuraLight;

        public Heightmap.Biome Biome;
        public string BiomeName = "";

        public string Creature = "";
        public string GuardianName = "";
        public float Scale = 1f;

        /// <summary>
        /// 0 means the guardian comes alone.
        /// </summary>
        public int Escorts;
        public string EscortName = "";

        /// <summary>
        /// False when Creature is empty, as for the Eternal Ring.
        /// </summary>
        public bool HasGuardian => !string.IsNullOrEmpty(Creature);
        /// <summary>
        /// These names come from the enum name, e.g. "RoP_Guardian_Time" and
        /// "RoP_Spawner_TimeEscort". They are unique as long as the Ids differ.
        /// </summary>
        public string GuardianPrefab => "RoP_Guardian_" + Id;
        public string SpawnerPrefab => "RoP_Spawner_" + Id;
        public string EscortSpawnerPrefab => "RoP_Spawner_" + Id + "Escort";
        public string EscortPrefab => "RoP_Guardian_" + Id + "Escort";
        public string LairLocation => "RoP_Lair_" + Id;
    }

    internal static class Rings
    {
        public const string AltarLocation = "RoP_AltarSite";
        public const string AltarPrefab = "RoP_EternalAltar";

        /// <summary>
        /// Indexes All by the enum's value, so All must list rings in RingId order. A value past
        /// the end throws IndexOutOfRangeException.
        /// </summary>
        public static RingDef Get(RingId id) => All[(int)id];

        /// <summary>
        /// Matches the item's drop prefab name against ItemId. Returns null for a null item, an
        /// item with no drop prefab, or any item that is not a ring.
        /// </summary>
        public static RingDef Of(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return null;

            var prefab = item.m_dropPrefab.name;
            foreach (var def in All)
            {
                if (def.ItemId == prefab) return def;
            }
            return null;
        }

        /// <summary>
        /// The order must follow RingId's values. Weapon is set only on Fury, which is the only
        /// ring built as a held item. The Eternal Ring has no Creature, so it has no guardian. Its
        /// AuraLight of 1 makes it the only ring whose aura carries a light.
        /// </summary>
        public static readonly RingDef[] All =
        {
            new RingDef
            {
                // RingItems also gives the Eternal Ring this ring's Speed equip effect.
                Id = RingId.Speed, ItemId = "RoP_RingSpeed", Name = "Ring of Speed",
                Power = "Power of Speed", Stone = new Color(0.20f, 0.85f, 0.30f),
                Aura = "Emerald",
                Description = "A ring set with a green stone. Its wearer runs twice as fast, attacks twice as " +
                              "fast and jumps three times as high, dashes with Shift + R and slams down from " +
                              "the air with R.",
                Biome = Heightmap.Biome.BlackForest, BiomeName = "the Black Forest",
                Creature = "gd_king", GuardianName = "The Elder, Guardian of Speed"
            },
            new RingDef
            {
                Id = RingId.Force, ItemId = "RoP_RingForce", Name = "Ring of Force",
                Power = "Power of Force", Stone = new Color(0.62f, 0.25f, 0.95f),
                Aura = "Amethyst",
                Description = "A ring set with a purple stone. G throws every enemy around its wearer far away.",
                Biome = Heightmap.Biome.Swamp, BiomeName = "the Swamp",
                Creature = "Abomination", GuardianName = "Abomination, Guardian of Force"
            },
            new RingDef
            {
                Id = RingId.Time, ItemId = "RoP_RingTime", Name = "Ring of Time",
                Power = "Power of Time", Stone = new Color(1.00f, 0.84f, 0.20f),
                Aura = "Golden",
                Description = "A ring set with a yellow stone. G slows time for every enemy around its wearer, " +
                              "until G is pressed again.",
                Biome = Heightmap.Biome.Mistlands, BiomeName = "the Mistlands",
                Creature = "SeekerBrute", GuardianName = "Seeker Soldier, Guardian of Time",
                Escorts = 2, EscortName = "Seeker Soldier, Guard of Time"
            },
            new RingDef
            {
                Id = RingId.Protection, ItemId = "RoP_RingProtection", Name = "Ring of Protection",
                Power = "Power of Protection", Stone = new Color(1.00f, 0.45f, 0.75f),
                Aura = "Rose",
                Description = "A ring set with a pink stone. An unseen bubble round its wearer, which shows only " +
                              "when struck, takes the first 500 damage; once broken, it returns a minute later.",
                Biome = Heightmap.Biome.Mountain, BiomeName = "the Mountains",
                Creature = "StoneGolem", GuardianName = "Giant Golem, Guardian of Protection", Scale = 2f
            },
            new RingDef
            {
                Id = RingId.Storms, ItemId = "RoP_RingStorms", Name = "Ring of Storms",
                Power = "Power of Storms", Stone = new Color(0.20f, 0.50f, 1.00f),
                Aura = "Sapphire",
                Description = "A ring set with a blue stone. G calls a great lightning storm; G again clears the " +
                              "sky, and the mist of the Mistlands with it.",
                Biome = Heightmap.Biome.Plains, BiomeName = "the Plains",
                Creature = "GoblinBrute", GuardianName = "Giant Berserker, Guardian of Storms", Scale = 2f
            },
            new RingDef
            {
                Id = RingId.Light, ItemId = "RoP_RingLight", Name = "Ring of Light",
                Power = "Power of Light", Stone = new Color(1.00f, 0.455f, 0.094f),
                Aura = "Orange",
                Description = "A ring set with an orange stone, bright as the sun. G turns day into night, or " +
                              "night into day.",
                Biome = Heightmap.Biome.AshLands, BiomeName = "the Ashlands",
                Creature = "FallenValkyrie",
                GuardianName = "Giant Fallen Valkyrie, Guardian of Light", Scale = 2f
            },
            new RingDef
            {
                Id = RingId.Fury, ItemId = "RoP_RingFury", Name = "Ring of Fury",
                Power = "Power of Fury", Stone = new Color(1.00f, 0.15f, 0.10f),
                Weapon = true, Aura = "Ruby",
                Description = "A ring set with a red stone, held like a weapon. Its attack casts lightning that " +
                              "leaps from enemy to enemy; its second attack hurls a burning meteor.",
                Biome = Heightmap.Biome.DeepNorth, BiomeName = "the Deep North",
                Creature = "TrollFrost", GuardianName = "Giant Gammeltroll, Guardian of Fury", Scale = 2f
            },
            new RingDef
            {
                Id = RingId.Eternal, ItemId = "RoP_EternalRing", Name = "The Eternal Ring",
                Power = "All the powers", Stone = new Color(1.00f, 0.72f, 0.28f),
                AuraLight = 1f, Aura = "Silver",
                Description = "The seven rings forged into one. It holds every power: Speed and Protection always, " +
                              "and the others on the keys chosen in the ring menu (/)."
            }
        };
    }
}
