/*
 * Pushes the hostile characters around the player outward in one burst, paid for in stamina and
 * followed by a cooldown. Use checks the cooldown, then stamina, then gathers nearby characters,
 * filters them through IsTarget and an edge distance test, and sends each a push hit pointing
 * straight away from the player. Noise, effects, camera shake and the cooldown follow every cast
 * that got past the stamina check. Fury also uses IsTarget to choose its lightning targets.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RingsOfPower
{
    /// <summary>
    /// The Power of Force: a radial push on everything hostile around the wearer, paid
    /// for once in stamina.
    /// </summary>
    internal static class Force
    {
        private const float Noise = 30f;
        private static readonly List<Character> s_near = new List<Character>();
        /// <summary>
        /// Time.time at which the power is usable again; Reset puts it at 0, so it is ready at
        /// once.
        /// </summary>
        private static float s_readyAt;

        public static void Reset()
        {
            s_readyAt = 0f;
        }

        public static void Use(Player player)
        {
            float ready = s_readyAt - Time.time;
            // The remaining time is rounded up, so 0.2 s left reads as 1s.
            if (ready > 0f) { Controls.Say(player, $"Power of Force ready in {Mathf.CeilToInt(ready)}s"); return; }

            float stamina = Settings.ForceStamina.Value;
            // A cost of zero or less skips both the check and the charge. Too little stamina
            // returns before the cooldown starts, so the player can try again straight away.
            if (stamina > 0f && !player.HaveStamina(stamina))
            {
                if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
                return;
            }
            if (stamina > 0f) player.UseStamina(stamina);

            Vector3 origin = player.transform.position;
            float radius = Settings.ForceRadius.Value;
            float distance = Settings.ForceDistance.Value;
            bool bosses = Settings.ForceBosses.Value, stagger = Settings.ForceStagger.Value;

            int hit = 0;
            s_near.Clear();
            // The search is widened by 3 m so big creatures whose center lies just outside still
            // come back; the exact test below subtracts each target's own radius.
            Character.GetCharactersInRange(origin, radius + 3f, s_near);
            foreach (Character target in s_near)
            {
                if (!IsTarget(player, target, bosses)) continue;
                Vector3 away = target.transform.position - origin;
                // Measured to the target's edge: with radius 8 and a target 10 m away whose radius
                // is 2.5, 10 - 2.5 = 7.5 is within range.
                if (away.magnitude - target.GetRadius() > radius) continue;

                Vector3 flat = new Vector3(away.x, 0f, away.z);
                // A target exactly on the player's spot has no horizontal direction, so it is
                // pushed the way the player faces.
                flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : player.transform.forward;

                var data = new HitData();
                data.m_point = target.GetCenterPoint();
                data.m_dir = flat;
                // The hit carries no damage, only push and optional stagger; the push grows with
                // mass and twice the distance: mass 5 at distance 10 gives 100.
                data.m_pushForce = 2f * distance * target.GetMass();
                data.m_staggerMultiplier = stagger ? 100f : 0f;
                data.m_blockable = false;
                data.m_dodgeable = false;
                data.m_ranged = true;
                data.m_hitType = HitData.HitType.PlayerHit;
                data.SetAttacker(player);
                target.Damage(data);
                hit++;
            }
            s_near.Clear();

            player.AddNoise(Noise);
            Effects.Play(Settings.ForceEffects.Value, origin, player.transform.rotation);
            Effects.Shake(origin, 2f);
            float cooldown = Settings.ForceCooldown.Value;
            // The cooldown starts even when nothing was hit.
            s_readyAt = Time.time + cooldown;
            Cooldowns.Show(player, Cooldowns.Kind.Force, cooldown);

            RingsPlugin.Log.LogInfo($"Power of Force: {hit} enemies within {radius:0} m pushed {distance:0} m.");
        }

        internal static bool IsTarget(Player player, Character target, bool bosses)
        {
            // Bosses count only when allowed. Other players count only when both have PvP on;
            // everyone else goes by BaseAI's hostility test.
            if (target == null || target == player || target.IsDead()) return false;
            if (target.IsBoss() && !bosses) return false;
            if (target.IsPlayer()) return player.IsPVPEnabled() && target.IsPVPEnabled();
            return BaseAI.IsEnemy(player, target);
        }
    }
}
