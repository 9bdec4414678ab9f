/*
 * Casts the two spells of the Ring of Fury for the local player, either from an attack, whose
 * light or heavy kind picks the spell, or from the spell keys, which alone go through the cooldown
 * check in Ready. Lightning measures each character near the eye against the look ray and strikes
 * the one at the smallest angle inside the cone. It then walks a chain of nearest unstruck foes,
 * damaging each one and sending the path of points to Net.SendBolt. Meteor spawns a projectile
 * prefab, arms it with fire damage from the settings and overrides its flight. The collections
 * s_near and s_struck are shared scratch state, filled and emptied within one Lightning call.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RingsOfPower
{
    /// <summary>
    /// The Ring of Fury: a light attack, or its own key, calls lightning that chains on from foe to foe; a heavy
    /// attack, or its own key, throws a meteor, a fast fireball with no gravity that bursts where it lands. The keys
    /// answer to a cooldown.
    /// </summary>
    internal static class Fury
    {
        /// <summary>How many degrees off the player's look a foe may be and still be struck.</summary>
        private const float AimCone = 7f;

        /// <summary>Of a strike: some, but nothing like the swing of a battleaxe.</summary>
        private const float Noise = 40f;

        /// <summary>
        /// Resolved once, when the class is first used, and left null if FieldRefAccess throws.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, bool> s_secondary = SecondaryField();
        private static AccessTools.FieldRef<Humanoid, bool> SecondaryField()
        {
            try { return AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary"); }
            catch { return null; }
        }

        /// <summary>What a strike's path can meet: the world and a ship.</summary>
        private static int s_solidMask;

        /// <summary>
        /// Built on first use and then cached, with zero meaning not built yet. Character layers
        /// are left out, so another creature never counts as a wall for InSight.
        /// </summary>
        private static int SolidMask
        {
            get
            {
                if (s_solidMask == 0)
                {
                    s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                }
                return s_solidMask;
            }
        }

        /// <summary>What a cast looks at: the world, and anything on it a ring would be turned on.</summary>
        private static int s_aimMask;

        /// <summary>
        /// The same solid layers plus the character and hitbox layers, so the aim ray stops on a
        /// creature as well as on the world.
        /// </summary>
        private static int AimMask
        {
            get
            {
                if (s_aimMask == 0)
                {
                    s_aimMask = LayerMask.GetMask(
                        "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle",
                        "character", "character_net", "character_ghost", "hitbox");
                }
                return s_aimMask;
            }
        }

        /// <summary>When the next lightning, and the next meteor, may be called.</summary>
        private static float s_lightningReadyAt;
        /// <summary>
        /// Compared with Time.time; zero, as after Reset, means the spell is ready at once.
        /// </summary>
        private static float s_meteorReadyAt;

        /// <summary>Whether it was already said that the projectile is not there.</summary>
        private static bool s_warnedProjectile;

        /// <summary>Whether that prefab has been described in the log.</summary>
        private static bool s_described;

        /// <summary>
        /// Clears both cooldowns, so the next key press casts straight away.
        /// </summary>
        public static void Reset()
        {
            s_lightningReadyAt = 0f;
            s_meteorReadyAt = 0f;
        }

        /// <summary>
        /// The attack button: a light attack is the lightning, a heavy one the meteor, whatever weapon is in hand.
        /// Called after the attack is chosen, so it knows which kind this is.
        /// </summary>
        public static void OnAttackTrigger(Humanoid character, ItemDrop.ItemData weapon)
        {
            Player player = character as Player;
            // Only the local player casts; attacks by other players and by creatures return here
            // untouched.
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            // No field by that name in this build: every attack is a light one.
            bool heavy = s_secondary != null && s_secondary(character);
            // The attack path calls the spells directly and neither reads nor starts the
            // cooldowns.
            if (heavy)
            {
                Meteor(player, weapon);
            }
            else
            {
                Lightning(player);
            }
        }

        /// <summary>The keyboard key of the lightning.</summary>
        public static void LightningKey(Player player)
        {
            if (!Ready(player, ref s_lightningReadyAt, "Lightning", Cooldowns.Kind.Lightning))
            {
                return;
            }

            Lightning(player);
        }

        /// <summary>The keyboard key of the meteor.</summary>
        public static void MeteorKey(Player player, ItemDrop.ItemData ring)
        {
            if (!Ready(player, ref s_meteorReadyAt, "Meteor", Cooldowns.Kind.Meteor))
            {
                return;
            }

            Meteor(player, ring);
        }

        /// <summary>Whether the spell may be called, and if not, saying so; and starting its cooldown when it may.</summary>
        private static bool Ready(Player player, ref float readyAt, string what, Cooldowns.Kind kind)
        {
            // Example: with 3.46 s left the player sees "Lightning ready in 3.5s" and nothing is
            // cast.
            float left = readyAt - Time.time;
            if (left > 0f)
            {
                Controls.Say(player, string.Format("{0} ready in {1:0.0}s", what, left));
                return false;
            }

            // The cooldown starts when the cast is allowed, before the spell runs, so a cast that
            // finds no target still costs the full wait. Each spell keeps its own timer through
            // the ref argument.
            float wait = Settings.EternalCastCooldown.Value;
            readyAt = Time.time + wait;
            Cooldowns.Show(player, kind, wait);
            return true;
        }

        /// <summary>
        /// Where a cast begins: the right hand. Falls back to just in front of the chest.
        /// </summary>
        private static Vector3 Hand(Player player)
        {
            // Searched by name through the player's hierarchy on each cast. Without that bone the
            // cast starts 0.6 m ahead of the centre point and 0.3 m above it.
            Transform hand = Utils.FindChild(player.transform, "RightHand");
            return hand != null
                ? hand.position
                : player.GetCenterPoint() + player.transform.forward * 0.6f + Vector3.up * 0.3f;
        }

        /// <summary>
        /// Where the player is looking: the first thing the centre ray meets that is not the player, or the far
        /// point of that reach.
        /// </summary>
        private static Vector3 AimPoint(Player player, float range, out Vector3 eye, out Vector3 dir)
        {
            eye = player.GetEyePoint();
            dir = player.GetLookDir().normalized;

            // The engine gives the hits in no set order, so they are sorted nearest first, and the
            // first whose collider is not under the player's own Character gives the point.
            RaycastHit[] hits = Physics.RaycastAll(eye, dir, range, AimMask, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                // Past the player's own colliders
                if (hit.collider.GetComponentInParent<Character>() != player)
                {
                    return hit.point;
                }
            }

            // Nothing else was met, so the point lies at full range along the look.
            return eye + dir * range;
        }

        /// <summary>
        /// The lightning: it strikes the foe nearest the line of the player's look, and the strike chains on to the
        /// foes near <i>that</i> one, as many jumps as the settings allow.
        /// </summary>
        private static void Lightning(Player player)
        {
            float range = Settings.LightningRange.Value;
            Vector3 aim = AimPoint(player, range, out Vector3 eye, out Vector3 dir);
            Vector3 hand = Hand(player);
            // The same flag goes to Force.IsTarget for the first target and for every jump.
            bool bosses = true;

            Character first = null;
            // Starting at the cone's width means only a foe less than 7 degrees off the look can
            // win, and each closer angle then lowers the bar. Example: foes at 3 and 5 degrees,
            // both in sight, give the one at 3.
            float best = AimCone;
            s_near.Clear();
            // Gathered once around the eye within the lightning's range. Nearest picks the chain's
            // jumps from this same list, so a jump never reaches a foe outside it.
            Character.GetCharactersInRange(eye, range, s_near);
            foreach (Character c in s_near)
            {
                if (!Force.IsTarget(player, c, bosses))
                {
                    continue;
                }

                Vector3 to = c.GetCenterPoint() - eye;
                float angle = Vector3.Angle(dir, to);
                if (angle < best && InSight(eye, c))
                {
                    best = angle;
                    first = c;
                }
            }

            // The bolt's path starts at the hand, and each strike appends the struck foe's centre.
            List<Vector3> points = new List<Vector3>(10) { hand };
            s_struck.Clear();
            Character struck = first;
            int jumps = Settings.ChainCount.Value;
            while (struck != null)
            {
                // Each strike comes from the previous point, which is the hand for the first foe,
                // so the hit direction follows the chain.
                Strike(player, struck, points[points.Count - 1]);
                s_struck.Add(struck);
                points.Add(struck.GetCenterPoint());

                // Checked after the strike is counted, so ChainCount 3 strikes up to four foes,
                // the first plus three jumps, and ChainCount 0 strikes only the first.
                if (s_struck.Count > jumps)
                {
                    break;
                }

                // Null when no unstruck foe lies in sight within ChainRadius, which ends the loop.
                struck = Nearest(player, struck.GetCenterPoint(), Settings.ChainRadius.Value, bosses);
            }

            // With no foe found, the bolt runs from the hand to the aim point and SendBolt gets
            // false as its second argument.
            if (first == null)
            {
                points.Add(aim);
            }
            // Emptied so the list holds no Character references after the cast.
            s_near.Clear();

            player.AddNoise(Noise);
            Net.SendBolt(points, first != null);
            // s_struck is read before it is cleared, so the count is the number of foes actually
            // hit.
            RingsPlugin.Log.LogInfo(string.Format(
                "Power of Fury: lightning struck {0} enemies for {1:0} each.", s_struck.Count, Settings.LightningDamage.Value));
            s_struck.Clear();
        }

        /// <summary>The nearest of what the last query in <see cref="Lightning"/> gathered, that the chain has not struck.</summary>
        private static Character Nearest(Player player, Vector3 from, float radius, bool bosses)
        {
            Character best = null;
            // Only a foe closer than the radius can win, measured from the last struck foe's
            // centre.
            float nearest = radius;
            foreach (Character c in s_near)
            {
                // Skipping foes already struck keeps the chain from bouncing back and forth
                // between two neighbours.
                if (s_struck.Contains(c) || !Force.IsTarget(player, c, bosses))
                {
                    continue;
                }

                float apart = Vector3.Distance(from, c.GetCenterPoint());
                if (apart < nearest && InSight(from, c))
                {
                    nearest = apart;
                    best = c;
                }
            }
            return best;
        }

        /// <summary>Whether nothing in the world stands between that point and the target: the bolt wants a body to strike, not a wall to miss through.</summary>
        private static bool InSight(Vector3 from, Character target)
        {
            Vector3 to = target.GetCenterPoint() - from;
            float distance = to.magnitude;
            // A point almost at the target's centre counts as in sight, which also avoids dividing
            // by a near-zero length.
            if (distance < 0.1f)
            {
                return true;
            }
            // The ray stops short by the target's radius so that the target's own body is not
            // taken as the obstacle. Only the layers in SolidMask can block it.
            return !Physics.Raycast(from, to / distance, distance - target.GetRadius(), SolidMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// One jump of the lightning, the strike itself: its damage, and the hit the engine reads.
        /// </summary>
        private static void Strike(Player player, Character target, Vector3 from)
        {
            Vector3 to = target.GetCenterPoint() - from;
            // The direction runs from the previous point to this target and falls back to the
            // player's forward when the two are under a centimetre apart, a squared length of
            // 0.0001. The hit is marked neither blockable nor dodgeable.
            HitData hit = new HitData
            {
                m_point = target.GetCenterPoint(),
                m_dir = to.sqrMagnitude > 0.0001f ? to.normalized : player.transform.forward,
                m_pushForce = 10f,
                m_blockable = false,
                m_dodgeable = false,
                m_ranged = true,
                m_hitType = HitData.HitType.PlayerHit,
                m_skill = Skills.SkillType.ElementalMagic,
                m_skillRaiseAmount = 1f,
            };
            // Only lightning damage is set, and every other damage type keeps its default.
            hit.m_damage.m_lightning = Settings.LightningDamage.Value;
            hit.SetAttacker(player);
            // Each jump is a separate Damage call with the full LightningDamage, so the damage
            // does not fall off along the chain.
            target.Damage(hit);
        }

        /// <summary>
        /// The meteor: a fireball thrown fast and without gravity toward where the player was looking, bursting
        /// over the radius the settings give.
        /// </summary>
        private static void Meteor(Player player, ItemDrop.ItemData item)
        {
            GameObject prefab = MeteorPrefab();
            // When neither the settings nor the staff give a usable projectile, nothing is thrown
            // and no noise is made.
            if (prefab == null)
            {
                return;
            }

            // More than any bow's reach
            float range = 200f;
            Vector3 aim = AimPoint(player, range, out Vector3 eye, out Vector3 dir);
            // Started 0.8 m further along the look, so the fireball leaves from ahead of the hand.
            Vector3 hand = Hand(player) + dir * 0.8f;
            Vector3 toward = aim - hand;
            // When the aim point is within 1 m of the start, as when the player faces a wall up
            // close, the look direction is used, so the heading is never taken from a near-zero or
            // backward vector.
            Vector3 forward = toward.sqrMagnitude > 1f ? toward.normalized : dir;

            GameObject meteor = Object.Instantiate(prefab, hand, Quaternion.LookRotation(forward));
            Projectile projectile = meteor.GetComponent<Projectile>();
            // The spawned clone is checked for a Projectile again. One without it is destroyed
            // through ZNetScene and the cast ends.
            if (projectile == null)
            {
                RingsPlugin.Log.LogWarning(string.Format("Power of Fury: '{0}' is not a projectile.", prefab.name));
                ZNetScene.instance.Destroy(meteor);
                return;
            }

            // Unlike the lightning, this hit may be blocked or dodged. Noise doubles as its push
            // force.
            HitData hit = new HitData
            {
                m_pushForce = Noise,
                m_blockable = true,
                m_dodgeable = true,
                m_ranged = true,
                m_hitType = HitData.HitType.PlayerHit,
                m_skill = Skills.SkillType.ElementalMagic,
                m_skillRaiseAmount = 1f,
            };
            hit.m_damage.m_fire = Settings.FireballDamage.Value;

            // The velocity is the normalised heading times FireballSpeed.
            projectile.Setup(player, forward * Settings.FireballSpeed.Value, Noise, hit, item, null);

            // Ours keeps its line, and lives at least eight seconds
            projectile.m_gravity = 0f;
            // Assigned after Setup, these values override the prefab's gravity, blast radius,
            // lifetime and damage.
            projectile.m_aoe = Settings.FireballRadius.Value;
            // Example: a prefab lifetime of 4 s becomes 8 s, and one of 10 s stays at 10 s.
            projectile.m_ttl = Mathf.Max(projectile.m_ttl, 8f);
            projectile.m_damage = hit.m_damage;

            // The flag is static, so only the first meteor writes this line.
            if (!s_described)
            {
                s_described = true;
                RingsPlugin.Log.LogInfo(string.Format(
                    "Power of Fury: the meteor is '{0}', spawning '{1}' on impact.",
                    prefab.name,
                    projectile.m_spawnOnHit != null ? projectile.m_spawnOnHit.name : "nothing"));
            }

            Effects.Play("sfx_staff_trollstav_meteorite", hand, Quaternion.identity, null);
            player.AddNoise(Noise);
            RingsPlugin.Log.LogInfo(string.Format(
                "Power of Fury: meteor '{0}' thrown for {1:0} fire over {2:0.#} m.",
                prefab.name,
                Settings.FireballDamage.Value,
                Settings.FireballRadius.Value));
        }

        /// <summary>The projectile named in the settings, or else what the Staff of Embers throws.</summary>
        private static GameObject MeteorPrefab()
        {
            // The settings name is trimmed, so stray spaces around it still match. The prefab
            // counts only if it carries a Projectile.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Settings.FireballProjectile.Value.Trim()) : null;
            if (prefab != null && prefab.GetComponent<Projectile>() != null)
            {
                return prefab;
            }

            // What the Staff of Embers throws, if the name in the settings is not a projectile in this build
            GameObject staff = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("StaffFireball") : null;
            // Read from the staff item's attack. It is null when the item, its ItemDrop or the
            // projectile is absent, and Meteor then throws nothing.
            GameObject instead = staff != null ? staff.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack.m_attackProjectile : null;

            // The warning is given once, however many casts fall back.
            if (!s_warnedProjectile)
            {
                s_warnedProjectile = true;
                RingsPlugin.Log.LogWarning(string.Format(
                    "Power of Fury: the projectile '{0}' was not found; the Staff of Embers' fireball ({1}) is thrown instead.",
                    Settings.FireballProjectile.Value,
                    instead != null ? instead.name : "missing too"));
            }
            return instead;
        }

        /// <summary>The foes the last lightning looked at, kept to spare the chain a fresh query per jump.</summary>
        private static readonly List<Character> s_near = new List<Character>();

        /// <summary>The foes a lightning has struck, so the chain does not jump back onto them.</summary>
        private static readonly HashSet<Character> s_struck = new HashSet<Character>();
    }
}
