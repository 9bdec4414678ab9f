using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RingsOfPower
{
    /// <summary>
    /// The Power of Fury: lightning that leaps from enemy to enemy where the wearer
    /// points, and a fireball thrown where the wearer is looking. The primary attack
    /// casts the lightning, the secondary attack the fireball. The fireball is the
    /// Staff of Embers' own projectile unless another one is configured.
    /// </summary>
    internal static class Fury
    {
        private static readonly List<Character> s_near = new List<Character>();
        private static readonly HashSet<Character> s_struck = new HashSet<Character>();
        /// <summary>
        /// Built on first use; 0 means not built yet.
        /// </summary>
        private static int s_solidMask, s_aimMask;
        private static float s_lightningReadyAt;
        private static float s_meteorReadyAt;
        private static bool s_warnedProjectile;
        private static bool s_described;
        // Whether the attack that is being charged right now is the secondary one.
        // Humanoid knows, but only as private state that its own trigger raises.
        private static readonly AccessTools.FieldRef<Humanoid, bool> s_secondary = SecondaryField();

        /// <summary>
        /// Degrees off the aim within which the first target must lie.
        /// </summary>
        private const float AimCone = 7f;
        /// <summary>
        /// Also used as the meteor's push force and as the projectile's hit noise.
        /// </summary>
        private const float Noise = 40f;

        private static AccessTools.FieldRef<Humanoid, bool> SecondaryField()
        {
            try { return AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary"); }
            catch { return null; }
        }

        private static int SolidMask
        {
            get
            {
                if (s_solidMask == 0)
                    s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                return s_solidMask;
            }
        }

        private static int AimMask
        {
            get
            {
                if (s_aimMask == 0)
                    s_aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net", "character_ghost", "hitbox");
                return s_aimMask;
            }
        }

        public static void Reset()
        {
            s_lightningReadyAt = 0f;
            s_meteorReadyAt = 0f;
        }

        /// <summary>
        /// The weapon is about to attack: the secondary attack throws the meteor, any
        /// other attack casts the lightning.
        /// </summary>
        public static void OnAttackTrigger(Humanoid character, ItemDrop.ItemData weapon)
        {
            Player player = character as Player;
            if (player == null || player != Player.m_localPlayer) return;

            // No cooldown is checked on this path; only the key paths go through Ready.
            if (s_secondary != null && s_secondary.Invoke(character)) Meteor(player, weapon);
            else Lightning(player);
        }

        public static void LightningKey(Player player)
        {
            if (!Ready(player, ref s_lightningReadyAt, "Lightning", Cooldowns.Kind.Lightning)) return;
            Lightning(player);
        }

        public static void MeteorKey(Player player, ItemDrop.ItemData ring)
        {
            if (!Ready(player, ref s_meteorReadyAt, "Meteor", Cooldowns.Kind.Meteor)) return;
            Meteor(player, ring);
        }

        private static bool Ready(Player player, ref float readyAt, string what, Cooldowns.Kind kind)
        {
            float ready = readyAt - Time.time;
            // One decimal: 1.24 s left reads "1.2s".
            if (ready > 0f) { Controls.Say(player, $"{what} ready in {ready:0.0}s"); return false; }
            float cooldown = Settings.EternalCastCooldown.Value;
            // The cooldown starts as soon as the cast is allowed, even if the meteor then finds no
            // prefab. Both powers share the setting but keep separate timers.
            readyAt = Time.time + cooldown;
            Cooldowns.Show(player, kind, cooldown);
            return true;
        }

        /// <summary>
        /// Where the wearer is holding the ring: the right hand; when the player has no
        /// hand bone, a point in front of them instead.
        /// </summary>
        private static Vector3 Hand(Player player)
        {
            Transform hand = Utils.FindChild(player.transform, "RightHand", Utils.IterativeSearchType.DepthFirst);
            if (hand != null) return hand.position;
            return player.GetCenterPoint() + player.transform.forward * 0.6f + Vector3.up * 0.3f;
        }

        /// <summary>
        /// The first solid point along the wearer's aim - what the fireball leaves toward.
        /// eye and dir come out as the ray the aim was taken along.
        /// </summary>
        private static Vector3 AimPoint(Player player, float range, out Vector3 eye, out Vector3 dir)
        {
            eye = player.GetEyePoint();
            dir = player.GetLookDir().normalized;
            // Hits come in no set order, so nearest first; hits on the wearer's own colliders are
            // skipped, and with no other hit the point lies at full range.
            RaycastHit[] hits = Physics.RaycastAll(eye, dir, range, AimMask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider.GetComponentInParent<Character>() == player) continue;
                return hit.point;
            }
            return eye + dir * range;
        }

        // ------------------------------------------------------------------
        // Lightning: struck where the wearer is pointing, then chaining
        // ------------------------------------------------------------------

        private static void Lightning(Player player)
        {
            float range = Settings.LightningRange.Value;
            Vector3 eye, dir;
            Vector3 aim = AimPoint(player, range, out eye, out dir);
            Vector3 hand = Hand(player);

            // What the wearer is pointing at, if anything: a hostile in sight within the
            // aim cone, nearest the crosshair, wins.
            bool bosses = true;
            Character first = null;
            // Only targets strictly under 7° off the aim qualify; a smaller angle replaces the
            // current pick.
            float best = AimCone;
            s_near.Clear();
            // This list also feeds Nearest, so leaps only reach characters within range of the
            // eye.
            Character.GetCharactersInRange(eye, range, s_near);
            foreach (Character target in s_near)
            {
                if (!Force.IsTarget(player, target, bosses)) continue;
                float off = Vector3.Angle(dir, target.GetCenterPoint() - eye);
                if (off >= best) continue;
                if (!InSight(eye, target)) continue;
                best = off;
                first = target;
            }

            // The bolt goes from the wearer's hand to the target, then leaps on from there,
            // up to the chain length - a strike on thin air has no chain.
            var points = new List<Vector3> { hand };
            s_struck.Clear();
            Character from = first;
            int hops = Settings.ChainCount.Value;
            while (from != null)
            {
                // Each strike comes from the previous point, the first from the hand.
                Strike(player, from, points[points.Count - 1]);
                s_struck.Add(from);
                points.Add(from.GetCenterPoint());
                // The first target plus up to ChainCount leaps: ChainCount 3 strikes at most 4
                // enemies, 0 only the first.
                if (s_struck.Count > hops) break;
                from = Nearest(player, from.GetCenterPoint(), Settings.ChainRadius.Value, bosses);
            }
            // With no target the bolt is drawn from the hand to the aim point.
            if (first == null) points.Add(aim);

            s_near.Clear();
            player.AddNoise(Noise);
            Net.SendBolt(points, first != null);
            RingsPlugin.Log.LogInfo($"Power of Fury: lightning struck {s_struck.Count} enemies for {Settings.LightningDamage.Value:0} each.");
            // Cleared so no characters stay referenced between casts.
            s_struck.Clear();
        }

        private static Character Nearest(Player player, Vector3 from, float radius, bool bosses)
        {
            Character best = null;
            // Only targets strictly nearer than the chain radius qualify.
            float bestDistance = radius;
            foreach (Character target in s_near)
            {
                if (s_struck.Contains(target) || !Force.IsTarget(player, target, bosses)) continue;
                float distance = Vector3.Distance(from, target.GetCenterPoint());
                if (distance >= bestDistance) continue;
                if (!InSight(from, target)) continue;
                bestDistance = distance;
                best = target;
            }
            return best;
        }

        /// <summary>Walls and floors break a lightning leap; cover belongs to the enemy.</summary>
        private static bool InSight(Vector3 from, Character target)
        {
            Vector3 to = target.GetCenterPoint() - from;
            float distance = to.magnitude;
            // Under 0.1 m counts as in sight, which also avoids dividing by a near-zero length.
            if (distance < 0.1f) return true;
            // The ray stops short by the target's radius, so geometry inside that radius does not
            // block.
            return !Physics.Raycast(from, to / distance, distance - target.GetRadius(), SolidMask, QueryTriggerInteraction.Ignore);
        }

        private static void Strike(Player player, Character target, Vector3 from)
        {
            Vector3 to = target.GetCenterPoint() - from;
            var data = new HitData();
            data.m_point = target.GetCenterPoint();
            // A zero-length direction falls back to the wearer's facing.
            data.m_dir = to.sqrMagnitude > 0.0001f ? to.normalized : player.transform.forward;
            data.m_pushForce = 10f;
            data.m_blockable = false;
            data.m_dodgeable = false;
            data.m_ranged = true;
            data.m_hitType = HitData.HitType.PlayerHit;
            data.m_skill = Skills.SkillType.ElementalMagic;
            data.m_skillRaiseAmount = 1f;
            data.m_damage.m_lightning = Settings.LightningDamage.Value;
            data.SetAttacker(player);
            target.Damage(data);
        }

        // ------------------------------------------------------------------
        // Meteor: thrown where the wearer is looking, exploding where it lands
        // ------------------------------------------------------------------

        private static void Meteor(Player player, ItemDrop.ItemData item)
        {
            GameObject prefab = MeteorPrefab();
            if (prefab == null) return;

            const float AimDistance = 200f;
            Vector3 eye, dir;
            Vector3 aim = AimPoint(player, AimDistance, out eye, out dir);
            // Starts 0.8 m ahead of the hand along the look direction.
            Vector3 from = Hand(player) + dir * 0.8f;
            // When the aim point is within 1 m of the start, the fireball flies along the look
            // direction instead.
            Vector3 toward = (aim - from).sqrMagnitude > 1f ? (aim - from).normalized : dir;

            GameObject missile = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(toward));
            Projectile projectile = missile.GetComponent<Projectile>();
            if (projectile == null)
            {
                RingsPlugin.Log.LogWarning($"Power of Fury: '{prefab.name}' is not a projectile.");
                // The instance is networked, so ZNetScene removes it.
                ZNetScene.instance.Destroy(missile);
                return;
            }

            // Fire damage, a radius, gravity off: the fireball's shape, the meteor's force.
            var data = new HitData();
            data.m_pushForce = Noise;
            data.m_blockable = true;
            data.m_dodgeable = true;
            data.m_ranged = true;
            data.m_hitType = HitData.HitType.PlayerHit;
            data.m_skill = Skills.SkillType.ElementalMagic;
            data.m_skillRaiseAmount = 1f;
            data.m_damage.m_fire = Settings.FireballDamage.Value;
            projectile.Setup(player, toward * Settings.FireballSpeed.Value, Noise, data, item, null);
            // Set after Setup so these values are the ones the flight uses.
            projectile.m_gravity = 0f;
            projectile.m_aoe = Settings.FireballRadius.Value;
            // Keeps the prefab's lifetime when it is longer than 8 s.
            projectile.m_ttl = Mathf.Max(projectile.m_ttl, 8f);
            projectile.m_damage = data.m_damage;

            // Described only once per session.
            if (!s_described)
            {
                s_described = true;
                RingsPlugin.Log.LogInfo($"Power of Fury: the meteor is '{prefab.name}', spawning '{(projectile.m_spawnOnHit != null ? projectile.m_spawnOnHit.name : "nothing")}' on impact.");
            }

            // The launch cloud; the trail and the explosion are the projectile's own.
            Effects.Play("sfx_staff_trollstav_meteorite", from, Quaternion.identity);
            player.AddNoise(Noise);
            RingsPlugin.Log.LogInfo($"Power of Fury: meteor '{prefab.name}' thrown for {Settings.FireballDamage.Value:0} fire over {Settings.FireballRadius.Value:0.#} m.");
        }

        private static GameObject MeteorPrefab()
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Settings.FireballProjectile.Value.Trim()) : null;
            // The configured prefab is used only if it carries a Projectile.
            if (prefab != null && prefab.GetComponent<Projectile>() != null) return prefab;

            // StaffFireball is the Staff of Embers' own projectile.
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("StaffFireball") : null;
            // Can be null; Meteor then throws nothing.
            GameObject fallback = item != null ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack.m_attackProjectile : null;
            // Warned once, even when the fallback is missing too.
            if (!s_warnedProjectile)
            {
                s_warnedProjectile = true;
                RingsPlugin.Log.LogWarning($"Power of Fury: the projectile '{Settings.FireballProjectile.Value}' was not found; the Staff of Embers' fireball ({(fallback != null ? fallback.name : "missing too")}) is thrown instead.");
            }
            return fallback;
        }

    }
}
