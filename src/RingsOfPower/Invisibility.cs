/*
 * Hides the local player from creature AI by writing two flags into the player's networked ZDO.
 * Harmony patches on the AI's sight, hearing, target search, target keeping and sleep checks read
 * those flags wherever that AI runs. Toggle, TurnOn, TurnOff, Tick and Reveal change the shared
 * static state, On and s_seenUntil, and pass it to Write, which copies it into the ZDO only on the
 * owning machine. The unseen flag is true only while the power is on and no reveal window is
 * running. An attack the local player starts, or a hit it lands on someone else, calls Reveal,
 * which opens that window.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RingsOfPower
{
    // Power of Invisibility: while it is on, creatures neither see nor hear the
    // player (bosses too, unless the config leaves them out). An attack shows
    // the player again for a short while.

    internal static class Invisibility
    {
        /// <summary>
        /// Time.time until which the player counts as seen. At 0 there is no window, because
        /// Time.time is never below it.
        /// </summary>
        private static float s_seenUntil;

        /// <summary>
        /// Local state only. Other machines learn it through s_onKey in the ZDO.
        /// </summary>
        public static bool On { get; private set; }
        
        public static void Toggle(Player player)
        {
            if (On)
            {
                TurnOff(player, "You can be seen again");
                return;
            }

            TurnOn(player);
        }

        private static void TurnOn(Player player)
        {
            On = true;
            // Clearing the window makes the player unseen at once, since Time.time >= 0.
            s_seenUntil = 0f;
            Write(player);
            player.GetSEMan().AddStatusEffect(Statuses.InvisibleOn, true);
            Effects.Play(Settings.InvisibleEffects.Value, player.transform.position, player.transform.rotation);
            Controls.Say(player, "You fade from sight");

            RingsPlugin.Log.LogInfo($"Power of Invisibility on: creatures cannot see or hear you; an attack shows you for {Settings.InvisibleReveal.Value:0.#} s" +
                              $"{(Settings.InvisibleBosses.Value ? "" : "; bosses still see you")}.");
        }

        public static void TurnOff(Player player, string message)
        {
            // Returns early when already off, so a repeated call removes no effects and logs
            // nothing again.
            if (!On) return;

            On = false;

            // Clearing the window means a later TurnOn starts unseen. Write then sets both flags
            // false, because unseen requires On.
            s_seenUntil = 0f;

            Write(player);
            player.GetSEMan().RemoveStatusEffect(Statuses.InvisibleOn.NameHash(), true);
            // The Seen status is removed as well, in case a reveal window was still running.
            player.GetSEMan().RemoveStatusEffect(Statuses.Seen.NameHash(), true);

            // A null message, which Tick passes on death, turns the power off without saying
            // anything.
            if (message != null) Controls.Say(player, message);

            RingsPlugin.Log.LogInfo("Power of Invisibility off.");
        }

        /// <summary>
        /// Clears only the local state. The ZDO flags, the status effects and the log are
        /// untouched, so the flags written earlier stay until the next Write.
        /// </summary>
        public static void Reset() { On = false; s_seenUntil = 0f;}

        public static void Tick(Player player, bool worn)
        {
            // Taking the ring off or dying turns the power off. Death passes a null message, so
            // nothing is said.
            if (On && (!worn || player.IsDead())) TurnOff(player, player.IsDead() ? null : "You can be seen again");

            // Writes on every tick, even when nothing changed. This is how the unseen flag returns
            // to true once Time.time passes s_seenUntil, because Reveal sets no timer of its own.
            Write(player);
        }

        public static void Reveal(Player player)
        {
            if (!On) return;
            float time = Settings.InvisibleReveal.Value;
            // A reveal time of zero or less keeps the player hidden through attacks.
            if (time <= 0f) return;

            // Example: with a 3 s reveal, an attack at t=10 sets s_seenUntil to 13. A second
            // attack at t=12 finds wasHidden false, extends the window to 15 and logs nothing, so
            // one run of attacks logs once.
            bool wasHidden = Time.time >= s_seenUntil;
            s_seenUntil = Time.time + time;
            Write(player);

            // The shared Seen template gets this ttl before it is added, so the shown status lasts
            // as long as the window.
            Statuses.Seen.m_ttl = time;
            player.GetSEMan().AddStatusEffect(Statuses.Seen, true);

            if (wasHidden) RingsPlugin.Log.LogDebug($"Power of Invisibility: seen for {time:0.#} s after an attack.");
        }

        // What anyone else sees of that, written into the player instead of being asked only of ours.
        // Only the owner's game writes a ZDO, and the detection is run by another machine,
        // so the answer lives in the object read out there.

        internal static readonly int s_onKey = "RoP_Invisible".GetStableHashCode();
        internal static readonly int s_unseenKey = "RoP_Unseen".GetStableHashCode();
        
        /// <summary>
        /// Harmony field reference that reads Character's non-public m_nview.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> s_view = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        static void Write(Player player)
        {
            ZNetView view = s_view(player);
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Only the owner of a valid ZDO writes. On any other machine, or before the view is
            // ready, nothing changes.
            if (zdo == null || !view.IsOwner()) return;

            // unseen stays false while a reveal window runs, so the AI can see the player even
            // though On is still true.
            bool unseen = On && Time.time >= s_seenUntil;
            // Each value is compared before Set, so the per-tick Write does not set unchanged
            // flags again.
            if (zdo.GetBool(s_onKey) != On) zdo.Set(s_onKey, On);
            if (zdo.GetBool(s_unseenKey) != unseen) zdo.Set(s_unseenKey, unseen);
        }

        /// <summary>
        /// Reads the ZDO rather than On, so it answers for any player, including ones owned by
        /// other machines. Non-players and players without a valid view give false.
        /// </summary>
        public static bool IsInvisible(Character character)
        {
            ZDO zdo = ZdoOf(character);
            return zdo != null && zdo.GetBool(s_onKey);
        }

        public static bool IsUnseen(Character character)
        {
            ZDO zdo = ZdoOf(character);
            return zdo != null && zdo.GetBool(s_unseenKey);
        }

        private static bool SeesThrough(Transform observer)
        {
            // Only bosses see through, and only when the bosses setting is off. With it on, no
            // observer does. A null observer never does.
            if (Settings.InvisibleBosses.Value || observer == null) return false;
            Character c = observer.GetComponent<Character>();
            return c != null && c.IsBoss();
        }

        /// <summary>
        /// Null for anything that is not a Player, or whose view is missing or not yet valid.
        /// </summary>
        private static ZDO ZdoOf(Character character)
        {
            Player player = character as Player;
            if (player == null) return null;
            ZNetView view = s_view(player);
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }


        // The AI's own checks.



        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSeeTarget),
            new[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character) })]
        private static class BaseAI_CanSeeTarget_Patch
        {
            private static bool Prefix(Transform me, Character target, ref bool __result)
            {
                // Returning false skips the game's check and leaves __result false. Returning true
                // runs the check unchanged when the target is seen or the observer is an exempt
                // boss.
                if (!IsUnseen(target) || SeesThrough(me)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanHearTarget), new[] { typeof(Transform), typeof(float), typeof(Character) })]
        private static class BaseAI_CanHearTarget_Patch
        {
            private static bool Prefix(Transform me, Character target, ref bool __result)
            {
                // Same rule as for sight, so an unseen player makes no sound to any AI that is not
                // exempt.
                if (!IsUnseen(target) || SeesThrough(me)) return true;
                __result = false;
                return false;
            }
        }

        // Picking a target goes through more than one check (the passive aggressive
        // range, the one for heat, the scan with its own field of view, the memory
        // of who last attacked it), so ours is at the end.

        [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
        private static class BaseAI_FindEnemy_Patch
        {
            private static void Postfix(BaseAI __instance, ref Character __result)
            {
                // Runs after all of the game's checks and drops whatever target they picked if it
                // is unseen. The creature then comes out of this search with no enemy.
                if (__result != null && IsUnseen(__result) && !SeesThrough(__instance.transform)) __result = null;
            }
        }

        // A creature keeps a target it already knows; this takes that target away,
        // unless the creature has only just been hurt.

        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static class MonsterAI_UpdateTarget_Patch
        {
            /// <summary>
            /// Field reference to BaseAI's non-public time since the creature was last hurt.
            /// </summary>
            private static readonly AccessTools.FieldRef<BaseAI, float> s_timeSinceHurt = AccessTools.FieldRefAccess<BaseAI, float>("m_timeSinceHurt");

            private static void Prefix(MonsterAI __instance, ref Character ___m_targetCreature)
            {
                // If the creature was hurt less than 1 s ago, it keeps its target even when that
                // target is unseen, so it can still answer a hit for that second.
                if (___m_targetCreature == null || s_timeSinceHurt(__instance) < 1f) return;

                // Writing through the ref parameter clears the game's m_targetCreature field
                // before UpdateTarget runs.
                if (IsUnseen(___m_targetCreature) && !SeesThrough(__instance.transform)) ___m_targetCreature = null;
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateSleep")]
        private static class MonsterAI_UpdateSleep_Patch
        {
            /// <summary>
            /// Replaces each call to InGhostMode inside UpdateSleep with GhostOrUnseen. A sleeping
            /// creature then treats an unseen player the way it treats one in ghost mode.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                MethodInfo ours = AccessTools.Method(typeof(Invisibility), nameof(GhostOrUnseen));
                int replaced = 0;

                foreach (CodeInstruction instruction in code)
                {
                    if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call) &&
                        instruction.operand is MethodInfo m && m.Name == "InGhostMode")
                    {
                        // Same stack: instance method on the target, bool out.
                        replaced++;
                        // The labels and blocks are copied over, so jumps that targeted the old
                        // call land on the new one.
                        yield return new CodeInstruction(OpCodes.Call, ours) { labels = instruction.labels, blocks = instruction.blocks };
                    }
                    else
                    {
                        yield return instruction;
                    }
                }

                // If no call was found, the method is left as it was and only a warning is logged.
                if (replaced == 0) RingsPlugin.Log.LogWarning("Power of Invisibility: sleeping creatures will still wake for an invisible player (the game's code has changed).");
            }
        }

        /// <summary>
        /// Static, with the character as its first parameter, so it can take the place of the
        /// instance call without changing the stack.
        /// </summary>
        public static bool GhostOrUnseen(Character character)
        {
            return character.InGhostMode() || IsUnseen(character);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class Humanoid_StartAttack_Patch
        {
            private static void Postfix(Humanoid __instance, bool __result)
            {
                // Reveals only after a successful attack by the local player while the power is
                // on.
                if (!__result || !On || __instance != Player.m_localPlayer) return;
                Reveal((Player)__instance);
            }
        }

        // Whatever the player lands on someone else also shows them.

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Character_Damage_Patch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Runs before Damage is applied. Only a hit whose attacker is the local player, on
                // something other than that player, opens a reveal window.
                if (!On || hit == null) return;
                Player player = Player.m_localPlayer;
                if (player == null || __instance == player) return;
                if (hit.GetAttacker() == player) Reveal(player);
            }
        }
    }
}
