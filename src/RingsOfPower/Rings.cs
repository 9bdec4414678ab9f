/*
 * Holds the data for each ring: item text, stone colour, aura, whether it is held as a weapon, and
 * an optional guardian with escorts found in a biome.
 */
using System.Linq;
using UnityEngine;

namespace RingsOfPower
{
    /// <summary>
    /// Each ring's index in Rings.All.
    /// </summary>
    internal enum RingId
    {
        Speed, Force, Time, Protection, Storms, Light, Fury, Invisibility, Flight, Gravity,
        Stillness, Perception, Eternal
    }

    internal sealed class RingDef
    {
        public RingId Id;
        public string ItemId = "";
        public string Name = "";
        public string Power = "";
        public Color Stone;
        public string Description = "";
        public string Aura = "";
        public bool Weapon;
        /// <summary>
        /// AuraLight is multiplied by the EternalLight setting in MakeAura, so 0 gives no aura
        /// light.
        /// </summary>
        public float AuraLight;

        public Heightmap.Biome Biome;
        public string BiomeName = "";

        public string Creature = "";
        public string GuardianName = "";
        public float Scale = 1f;

        public int Escorts;
        public string EscortName = "";

        /// <summary>
        /// A ring has a guardian only when Creature is set. The prefab and location names below are
        /// built from the enum name, so Id Speed gives "RoP_Guardian_Speed" and
        /// "RoP_Guardian_SpeedEscort".
        /// </summary>
        public bool HasGuardian => !string.IsNullOrEmpty(Creature);
        public string GuardianPrefab => "RoP_Guardian_" + Id;
        public string SpawnerPrefab => "RoP_Spawner_" + Id;
        public string EscortSpawnerPrefab => "RoP_Spawner_" + Id + "Escort";
        public string EscortPrefab => "RoP_Guardian_" + Id + "Escort";
        public string LairLocation => "RoP_Lair_" + Id;
    }
}
