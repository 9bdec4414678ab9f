/*
 * For every ring whose definition has a guardian, registers a cloned creature prefab that is
 * enlarged by the ring's scale, renamed, kept in daylight and made to drop exactly that ring.
 * Alongside it goes a persistent spawner prefab that creates the guardian once at the configured
 * level. Escorts, when the definition asks for them, are a second clone with an empty drop list
 * and a spawner of their own. Each ring's item prefab must already exist, since the drop is built
 * from it. HeldAura shows or hides its children once, on Start, by whether it sits under a
 * VisEquipment.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace RingsOfPower
{
    /// <summary>
    /// The guardians: for each ring that has one, a clone of one of the game's creatures, bigger, dropping only its
    /// ring, and spawned by a spawner of its own that spawns it once. Some come with escorts of the same creature
    /// that drop nothing.
    /// </summary>
    internal static class Guardians
    {
        /// <summary>How near a player must come before a spawner wakes.</summary>
        private const float TriggerDistance = 45f;

        public static void AddAll()
        {
            // One level serves every guardian and escort.
            int level = Settings.GuardianLevel.Value;

            int added = 0;
            foreach (RingDef def in Rings.All)
            {
                if (!def.HasGuardian)
                {
                    continue;
                }

                // A failure for one ring is logged and the loop goes on, so the other rings still
                // get their guardians and the logged count includes only successes.
                try
                {
                    Add(def, level);
                    added++;
                }
                catch (Exception ex)
                {
                    RingsPlugin.Log.LogError(string.Format("The guardian of the {0} was not added: {1}", def.Name, ex));
                }
            }

            RingsPlugin.Log.LogInfo(string.Format("{0} guardians added, at level {1}.", added, level));
        }

        private static void Add(RingDef def, int level)
        {
            GameObject ring = RingItems.Prefab(def.Id);
            if (ring == null)
            {
                // The ring must be built before its guardian, because the drop refers to the item
                // prefab.
                throw new InvalidOperationException(def.ItemId + " was not built.");
            }

            // A clone, so the game's own creature is left alone
            GameObject guardian = PrefabManager.Instance.CreateClonedPrefab(def.GuardianPrefab, def.Creature);
            // Unity's bool conversion, false for a null or destroyed object.
            if (!guardian)
            {
                throw new InvalidOperationException("The game has no creature named '" + def.Creature + "'.");
            }

            // Scaled at the root
            guardian.transform.localScale = Vector3.one * def.Scale;

            Character character = guardian.GetComponent<Character>();
            if (character == null)
            {
                throw new InvalidOperationException("'" + def.Creature + "' is not a creature.");
            }
            // Only the clone is renamed, and the creature it was cloned from keeps its own name.
            character.m_name = def.GuardianName;

            // No global key is set on its defeat
            character.m_defeatSetGlobalKey = "";

            StayByDay(guardian);

            // Its own drops are replaced by the ring alone
            OnlyDrops(guardian).m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = ring,
                m_amountMin = 1,
                m_amountMax = 1,
                m_chance = 1f,
                m_onePerPlayer = false,
                m_levelMultiplier = false,
                m_dontScale = true,
            });
            // Registered before the spawner is built, since the spawner holds a reference to this
            // prefab.
            PrefabManager.Instance.AddPrefab(guardian);

            // The spawner
            AddSpawner(def.SpawnerPrefab, guardian, level);

            // The escorts: a clone of the same creature, at the same scale, that drops nothing
            if (def.Escorts > 0)
            {
                // A second clone of the same source creature, under the EscortPrefab name.
                GameObject fellow = PrefabManager.Instance.CreateClonedPrefab(def.EscortPrefab, def.Creature);
                if (!fellow)
                {
                    throw new InvalidOperationException("The game has no creature named '" + def.Creature + "'.");
                }
                fellow.transform.localScale = Vector3.one * def.Scale;

                Character escort = fellow.GetComponent<Character>();
                escort.m_name = def.EscortName;
                escort.m_defeatSetGlobalKey = "";
                StayByDay(fellow);

                // The emptied list is left as it is, so escorts drop nothing.
                OnlyDrops(fellow);

                PrefabManager.Instance.AddPrefab(fellow);
                AddSpawner(def.EscortSpawnerPrefab, fellow, level);
            }

            RingsPlugin.Log.LogInfo(string.Format(
                "Guardian {0}: '{1}', a {2} {3:0.#} times the size, dropping only {4}{5}.",
                def.GuardianPrefab,
                def.GuardianName,
                def.Creature,
                def.Scale,
                def.ItemId,
                def.Escorts > 0 ? string.Format(", with {0} '{1}' dropping nothing", def.Escorts, def.EscortName) : ""));
        }

        /// <summary>
        /// Clears the monster AI's despawn-by-day flag on this clone only, never on the game's own creature.
        /// </summary>
        private static void StayByDay(GameObject creature)
        {
            // A creature without a MonsterAI is left unchanged.
            MonsterAI ai = creature.GetComponent<MonsterAI>();
            if (ai == null)
            {
                return;
            }

            // Looked up by name through reflection, and nothing is changed when the field is
            // absent.
            System.Reflection.FieldInfo day = HarmonyLib.AccessTools.Field(typeof(MonsterAI), "m_despawnInDay");
            if (day != null)
            {
                day.SetValue(ai, false);
            }
        }

        /// <summary>The creature's own drops, replaced by an empty list rather than added to.</summary>
        private static CharacterDrop OnlyDrops(GameObject creature)
        {
            // Added when missing, so the guardian's ring drop always has a list to go into.
            CharacterDrop drop = creature.GetComponent<CharacterDrop>() ?? creature.AddComponent<CharacterDrop>();
            // Whatever the source creature dropped is discarded.
            drop.m_drops = new List<CharacterDrop.Drop>();
            return drop;
        }

        /// <summary>
        /// A persistent empty prefab holding a spawner of <paramref name="creature"/> at the given level, which
        /// spawns it once, by day or night, and never levels it up.
        /// </summary>
        private static void AddSpawner(string name, GameObject creature, int level)
        {
            // The GetComponent<ZNetView> call right after expects this empty prefab to carry one.
            GameObject spawner = PrefabManager.Instance.CreateEmptyPrefab(name, true);
            spawner.GetComponent<ZNetView>().m_persistent = true;

            CreatureSpawner component = spawner.AddComponent<CreatureSpawner>();
            component.m_creaturePrefab = creature;
            // Equal bounds pin the level. Example: GuardianLevel 3 spawns a level 3 creature.
            component.m_minLevel = level;
            component.m_maxLevel = level;

            // Always the given level
            component.m_levelupChance = 0;

            // No respawn
            component.m_respawnTimeMinuts = 0;

            component.m_triggerDistance = TriggerDistance;

            component.m_spawnAtDay = true;
            component.m_spawnAtNight = true;

            // Even near a player's base
            component.m_spawnInPlayerBase = true;

            component.m_setPatrolSpawnPoint = true;

            PrefabManager.Instance.AddPrefab(spawner);
        }
    }

    /// <summary>
    /// Shows its children only where the item is worn by a character, and hides them elsewhere.
    /// </summary>
    internal sealed class HeldAura : MonoBehaviour
    {
        /// <summary>Once, on start.</summary>
        private void Start()
        {
            // A worn item sits under a character's VisEquipment, while the same object lying on
            // the ground has none above it.
            bool hand = GetComponentInParent<VisEquipment>() != null;
            foreach (Transform child in transform)
            {
                // Only children whose active state differs are changed.
                if (child.gameObject.activeSelf != hand)
                {
                    child.gameObject.SetActive(hand);
                }
            }
        }
    }
}
