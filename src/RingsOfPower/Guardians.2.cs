/*
 * For each ring definition with a guardian, builds a scaled clone of a game creature whose only
 * drop is that ring's item, plus a persistent spawner prefab that places it at a fixed level.
 * AddAll walks every definition and catches failures one by one, so a bad creature name is logged
 * and the remaining guardians are still added. Add needs the ring item prefabs already built by
 * RingItems, and registers each creature before the spawner that points at it. Escorts, when a
 * definition has any, get the same clone and spawner but an empty drop table.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RingsOfPower
{
    /// <summary>
    /// Every ring with a guardian gets one: a bigger clone of a creature that waits at its
    /// spawner and drops only the ring. Optional escorts spawn on their own and drop nothing.
    /// </summary>
    internal static class Guardians
    {
        // A guardian waits until the wearer comes close enough to see a fight.
        private const float TriggerDistance = 45f;

        /// <summary>Adds every guardian.</summary>
        public static void AddAll()
        {
            // One level for every guardian and escort, read once for the whole pass.
            int level = Settings.GuardianLevel.Value;
            int added = 0;
            foreach (RingDef def in Rings.All)
            {
                if (!def.HasGuardian) continue;
                // added counts only definitions whose Add finished without throwing; a failed
                // escort still throws after its guardian was registered.
                try { Add(def, level); added++; }
                catch (System.Exception e) { RingsPlugin.Log.LogError($"The guardian of the {def.Name} was not added: {e}"); }
            }
            RingsPlugin.Log.LogInfo($"{added} guardians added, at level {level}.");
        }

        private static void Add(RingDef def, int level)
        {
            GameObject stone = RingItems.Prefab(def.Id);
            // The ring item must exist first, because the drop below points at its prefab.
            if (stone == null) throw new System.InvalidOperationException(def.ItemId + " was not built.");

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(def.GuardianPrefab, def.Creature);
            // The implicit bool test treats both null and a destroyed clone as missing.
            if (!prefab) throw new System.InvalidOperationException($"The game has no creature named '{def.Creature}'.");
            // Scaling is uniform: a Scale of 1.5 makes the clone half again as big on every axis.
            prefab.transform.localScale = Vector3.one * def.Scale;

            Character character = prefab.GetComponent<Character>();
            if (character == null) throw new System.InvalidOperationException($"'{def.Creature}' is not a creature.");
            character.m_name = def.GuardianName;
            character.m_defeatSetGlobalKey = ""; // it suggests the boss was beaten

            // One drop, and the ring is all of it.
            CharacterDrop drops = OnlyDrops(prefab);
            // Exactly one ring at chance 1, with no level multiplier and no extra copies per
            // player, whatever level the spawner gives the guardian.
            drops.m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = stone,
                m_amountMin = 1, m_amountMax = 1,
                m_chance = 1f,
                m_onePerPlayer = false,
                m_levelMultiplier = false,
                m_dontScale = true
            });

            PrefabManager.Instance.AddPrefab(prefab);
            AddSpawner(def.SpawnerPrefab, prefab, level);

            // Escorts decides only whether this block runs and what the log says; the escort
            // prefab reuses the guardian's source creature and scale.
            if (def.Escorts > 0)
            {
                GameObject elite = PrefabManager.Instance.CreateClonedPrefab(def.EscortPrefab, def.Creature);
                if (!elite) throw new System.InvalidOperationException($"The game has no creature named '{def.Creature}'.");
                elite.transform.localScale = Vector3.one * def.Scale;
                Character escort = elite.GetComponent<Character>();
                escort.m_name = def.EscortName;
                escort.m_defeatSetGlobalKey = "";
                OnlyDrops(elite); // drops nothing: the guardian carries the ring
                PrefabManager.Instance.AddPrefab(elite);
                AddSpawner(def.EscortSpawnerPrefab, elite, level);
            }

            RingsPlugin.Log.LogInfo($"Guardian {def.GuardianPrefab}: '{def.GuardianName}', a {def.Creature} {def.Scale:0.#} times the size, dropping only {def.ItemId}{(def.Escorts > 0 ? $", with {def.Escorts} '{def.EscortName}' dropping nothing" : "")}.");
        }

        private static CharacterDrop OnlyDrops(GameObject creature)
        {
            // Reuses the creature's drop component or adds one, then gives it a new empty list so
            // none of the source creature's drops carry over.
            CharacterDrop drops = creature.GetComponent<CharacterDrop>() ?? creature.AddComponent<CharacterDrop>();
            drops.m_drops = new System.Collections.Generic.List<CharacterDrop.Drop>();
            return drops;
        }

        private static void AddSpawner(string name, GameObject creature, int level)
        {
            GameObject spawner = PrefabManager.Instance.CreateEmptyPrefab(name, true);
            // The spawner is an empty networked prefab; a persistent view keeps its state saved
            // with the world.
            spawner.GetComponent<ZNetView>().m_persistent = true;
            var data = spawner.AddComponent<CreatureSpawner>();
            data.m_creaturePrefab = creature;
            data.m_minLevel = level;
            data.m_maxLevel = level;
            // Fixed level: minimum equals maximum and there is no level-up chance, so a
            // GuardianLevel of 3 always spawns a level 3 creature.
            data.m_levelupChance = 0f;
            data.m_respawnTimeMinuts = 0f;
            data.m_triggerDistance = TriggerDistance;
            data.m_spawnAtDay = true;
            data.m_spawnAtNight = true;
            // Day, night and player bases are all allowed, so the time of day and building nearby
            // do not stop the spawn.
            data.m_spawnInPlayerBase = true;
            data.m_setPatrolSpawnPoint = true; // it guards its spawn point instead of wandering off
            PrefabManager.Instance.AddPrefab(spawner);
        }
    }
}
