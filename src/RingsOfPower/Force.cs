/*
 * Pushes enemies away from the player. Use first checks the cooldown and the stamina, and spends
 * nothing if either fails. It then gathers characters near the player into a shared list, filters
 * them with IsTarget and a distance check, and sends each one a hit that does no damage but pushes
 * it. After that it makes noise, plays effects and shakes the camera. Finally it starts the
 * cooldown and shows it on screen, whether or not anyone was pushed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RingsOfPower
{
    internal static class Force
    {
        // The noise the push makes, which nearby enemies hear.
        private const float Noise = 30f;
        /// <summary>
        /// The Time.time at which the power is ready again. At 0 it is always ready.
        /// </summary>
        private static float s_readyAt;

        // Reused so each use does not allocate.
        private static readonly List<Character> s_near = new List<Character>();

        /// Leaving out of a world must not leave a cooldown from it.
        public static void Reset() { s_readyAt = 0f; }

        public static void Use(Player player)
        {
            float left = s_readyAt - Time.time;
            if (left > 0f)
            {
                // Rounded up, so 2.3 s left shows as "3s".
                Controls.Say(player, $"Power of Force ready in {Mathf.CeilToInt(left)}s");
                return;
            }

            float cost = Settings.ForceStamina.Value;
            if (cost > 0f && !player.HaveStamina(cost))
            {
                // Without enough stamina the bar flashes, and neither stamina nor cooldown is
                // used.
                if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
                return;
            }
            if (cost > 0f) player.UseStamina(cost);

            Vector3 origin = player.transform.position;
            float radius = Settings.ForceRadius.Value;
            float distance = Settings.ForceDistance.Value;
            bool stagger = Settings.ForceStagger.Value;

            int pushed = 0;
            s_near.Clear();
            // The search reaches 3 m past the radius, so large bodies whose centres lie outside it
            // are still found. The exact test follows.
            Character.GetCharactersInRange(origin, radius + 3f, s_near);
            foreach (Character enemy in s_near)
            {
                if (!IsTarget(player, enemy, Settings.ForceBosses.Value)) continue;
                Vector3 delta = enemy.transform.position - origin;
                // The test is made against the body's edge. With radius 8, a target centred 9.5 m
                // away with radius 2 is at 7.5 m and is pushed.
                if (delta.magnitude - enemy.GetRadius() > radius) continue;

                Vector3 away = new Vector3(delta.x, 0f, delta.z);
                // A target standing right on the player has no flat direction, so it is pushed the
                // way the player faces.
                away = away.sqrMagnitude > 0.0001f ? away.normalized : player.transform.forward;
                // With distance 6 and mass 100, the push force is 2 × 6 × 100 = 1200.
                HitData hit = new HitData
                {
                    // A hit without damage that pushes the target straight away from
                    // the player, harder for heavier targets, and staggers it if set.
                    m_point = enemy.GetCenterPoint(),
                    m_dir = away,
                    m_pushForce = 2f * distance * enemy.GetMass(),
                    m_staggerMultiplier = stagger ? 100f : 0f,
                    m_blockable = false,
                    m_dodgeable = false,
                    m_ranged = true,
                    m_hitType = HitData.HitType.PlayerHit,
                };
                hit.SetAttacker(player);
                enemy.Damage(hit);
                pushed++;
            }
            // Emptied again so the shared list holds no characters between uses.
            s_near.Clear();

            player.AddNoise(Noise);
            Effects.Play(Settings.ForceEffects.Value, origin, player.transform.rotation);
            Effects.Shake(origin, 2f);
            float cooling = Settings.ForceCooldown.Value;
            // A cooldown of 0 makes the power ready again on the next use.
            s_readyAt = Time.time + cooling;
            Cooldowns.Show(player, Cooldowns.Kind.Force, cooling);
            RingsPlugin.Log.LogInfo($"Power of Force: {pushed} enemies within {radius:0} m pushed {distance:0} m.");
        }

        /// Who the power reaches. Never the player using it and never a dead
        /// character; bosses only when allowed, other players only when both have PvP on.
        internal static bool IsTarget(Player player, Character target, bool bosses)
        {
            if (target == null || target == player || target.IsDead()) return false;
            if (target.IsBoss() && !bosses) return false;
            if (target.IsPlayer()) return player.IsPVPEnabled() && target.IsPVPEnabled();
            // For any other target, the answer is whatever BaseAI.IsEnemy reports for the pair.
            return BaseAI.IsEnemy(player, target);
        }
    }
}
