/*
 * Lifts nearby non-player creatures off the ground while Gravity is on, and damages them for the
 * drop when they are let go. Levitation.Tick pulses every 0.4 s and adds the SE_RingLift status to
 * each creature in range. Setup picks a hover height and records the creature and its AI in
 * Levitation's shared tables, and UpdateStatusEffect moves the body toward that height on each
 * update. When the status ends, Release clears the record through Forget. On the creature's owning
 * machine it then attaches a Landing component, which measures the fall and deals damage once on
 * touchdown.
 */
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

namespace RingsOfPower
{
    // Gravity's hold on one creature (players excepted).
    //
    // While it lasts, the creature is lifted to a hover height above the ground,
    // kept from walking and turned slowly. The effect lives for one pulse and is
    // renewed while Gravity is on; when it lapses the creature falls, and its
    // owner's game watches the landing for fall damage.

    public class SE_RingLift : StatusEffect
    {
        /// <summary>
        /// Null for a creature without a Rigidbody. Such a creature is only kept from walking.
        /// </summary>
        private Rigidbody _body;
        /// <summary>
        /// World height to float at, fixed when Setup runs.
        /// </summary>
        private float _hover;
        /// <summary>
        /// Random offset for the bob, so held creatures do not rise and fall in step.
        /// </summary>
        private float _phase;

        /// <summary>
        /// Lifetime of one application. The status must be added again within this time, or it
        /// lapses and the creature falls.
        /// </summary>
        public const float Pulse = 1f;

        private const float RiseSpeed = 3f;      // m/s towards the hover height

        // Degrees per second, spun about world up.

        private const float TurnSpeed = 25f;

        public override void Setup(Character character)
        {
            m_ttl = Pulse;
            base.Setup(character);
            _body = character.GetComponent<Rigidbody>();

            // Where it stands, or the solid ground below if that is lower.

            float ground = character.transform.position.y;
            // Probes from 1 m above the feet and keeps the lower of the stand height and the solid
            // height. For example, standing at y 50 over solid ground at 48 with a lift height of
            // 4 gives a hover of 52. A creature set up again while floating at 52 still gets
            // min(52, 48) + 4 = 52, not 56.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(character.transform.position + Vector3.up, out float solid))
                ground = Mathf.Min(ground, solid);

            _hover = ground + Settings.LiftHeight.Value;
            // Random phase over roughly one full period of the sine used in the bob.
            _phase = Random.value * 6.28f;

            Levitation.Hold(character, this);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (m_character == null) return;

            // Kept from walking.
            m_character.SetMoveDir(Vector3.zero);

            // A kinematic body is left alone.
            if (_body == null || _body.isKinematic) return;

            // Moves at most RiseSpeed × dt per update toward a target that bobs ±0.25 m around the
            // hover height. At dt 0.02 that is 0.06 m a step, so rising 4 m takes about 1.3 s.
            // Velocities are zeroed so physics does not carry the body off between updates.
            Vector3 p = _body.position;
            float wanted = _hover + Mathf.Sin(Time.time * 1.3f + _phase) * 0.25f;
            p.y = Mathf.MoveTowards(p.y, wanted, RiseSpeed * dt);
            _body.position = p;
            _body.linearVelocity = Vector3.zero;
            _body.angularVelocity = Vector3.zero;

            // Turned slowly about world up.

            _body.rotation = Quaternion.AngleAxis(TurnSpeed * dt, Vector3.up) * _body.rotation;
        }

        // No speed of its own while held.

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { speed = 0f; }

        public override void Stop()
        {
            Release();
            base.Stop();
        }

        // Also when the effect is destroyed without being stopped.

        public override void OnDestroy()
        {
            Release();
            base.OnDestroy();
        }

        private void Release()
        {
            if (m_character == null) return;
            // Forget returns false when another instance holds the creature or it was already
            // released. A Stop followed by OnDestroy therefore starts only one watch.
            if (!Levitation.Forget(m_character, this)) return;

            // Only the owner watches the fall, and not for the dead.

            if (m_character.IsOwner() && !m_character.IsDead())
                Landing.Watch(m_character);
        }
    }

    // The bookkeeping for the effect above: which creatures, and which minds,
    // are held.

    internal static class Levitation
    {
        /// <summary>
        /// Renewal period. The 1 s Pulse lifetime spans two or three of these pulses.
        /// </summary>
        private const float PulseEvery = 0.4f;

        private static SE_RingLift s_template;

        private static readonly List<Character> s_near = new List<Character>();
        /// <summary>
        /// Maps each creature to the effect instance holding it. There is one entry per creature,
        /// and a later Hold replaces an earlier one.
        /// </summary>
        private static readonly Dictionary<Character, SE_RingLift> s_held = new Dictionary<Character, SE_RingLift>();
        /// <summary>
        /// The AIs of held creatures, for IsHeld. Forget sweeps out entries whose objects were
        /// destroyed.
        /// </summary>
        private static readonly HashSet<BaseAI> s_minds = new HashSet<BaseAI>();

        private static float s_nextPulse;

        public static bool On { get; private set; }

        public static bool AnyHeld => s_minds.Count > 0;

        /// <summary>
        /// The Count check skips the hash lookup when nothing is held.
        /// </summary>
        public static bool IsHeld(BaseAI mind) { return s_minds.Count > 0 && s_minds.Contains(mind); }

        public static void Register()
        {
            s_template = Statuses.Make<SE_RingLift>("RoP_Lifted", "Weightless", "You float, helpless.", RingId.Gravity);
        }


        public static void Toggle(Player player)
        {
            if (On) TurnOff(player); else TurnOn(player);
        }

        private static void TurnOn(Player player)
        {
            On = true;
            // Zero makes the first Tick pulse at once.
            s_nextPulse = 0f;
            player.GetSEMan().AddStatusEffect(Statuses.GravityOn, true);
            Effects.Play(Settings.LiftEffects.Value, player.transform.position, player.transform.rotation);
            Controls.Say(player, "The ground lets go of your enemies");
            RingsPlugin.Log.LogInfo($"Power of Gravity on: enemies within {Settings.LiftRadius.Value:0} m rise {Settings.LiftHeight.Value:0.#} m" +
                              $"{(Settings.LiftBosses.Value ? "" : ", bosses excepted")}.");
        }

        // Off for any reason: the held creatures this game owns are let go at once.

        public static void TurnOff(Player player)
        {
            if (!On) return;
            On = false;

            player.GetSEMan().RemoveStatusEffect(Statuses.GravityOn.NameHash(), true);
            // Iterates over a copy of the keys, so s_held can change during the loop without
            // breaking enumeration. Only creatures this machine owns have their status removed
            // here.
            foreach (Character c in new List<Character>(s_held.Keys))
                if (c != null && c.IsOwner())
                    c.GetSEMan().RemoveStatusEffect(s_template.NameHash(), true);
            RingsPlugin.Log.LogInfo("Power of Gravity off.");
        }

        /// <summary>
        /// Clears only the flag. Held creatures and both tables are left as they are.
        /// </summary>
        public static void Reset() { On = false; }

        public static void Tick(Player player, bool worn)
        {
            if (On && (!worn || player.IsDead())) TurnOff(player);
            if (!On || Time.time < s_nextPulse) return;
            // With a 0.4 s period, a pulse at t 10 sets the next one at 10.4, and ticks in between
            // return early.
            s_nextPulse = Time.time + PulseEvery;

            Vector3 centre = player.transform.position;
            float radius = Settings.LiftRadius.Value;
            bool includeBosses = Settings.LiftBosses.Value;

            // Measured flat, the creature's size taken off, over a slightly wider scan.
            s_near.Clear();
            // Scans 3 m beyond the radius, then keeps a creature if its flat distance minus its
            // own radius is within range. Example: with radius 10, a creature 12 m away with
            // radius 2.5 counts, since 9.5 ≤ 10.
            Character.GetCharactersInRange(centre, radius + 3f, s_near);
            foreach (Character character in s_near)
            {
                // Players are skipped even when Force would treat them as targets.
                if (!Force.IsTarget(player, character, includeBosses) || character.IsPlayer()) continue;

                Vector3 delta = character.transform.position - centre;
                delta.y = 0f;
                if (delta.magnitude - character.GetRadius() > radius) continue;

                // Our own creatures get the template, others its name.
                if (character.IsOwner()) character.GetSEMan().AddStatusEffect(s_template, true);
                else character.GetSEMan().AddStatusEffect(s_template.NameHash(), true);
            }
            // Cleared after use as well, so the shared list keeps no creature references between
            // pulses.
            s_near.Clear();
        }

        internal static void Hold(Character character, SE_RingLift effect)
        {
            if (character == null) return;
            // Overwrites any earlier holder, so only the newest effect instance can release the
            // creature through Forget.
            s_held[character] = effect;
            BaseAI mind = character.GetBaseAI();
            if (mind != null) s_minds.Add(mind);
        }

        // Called from the effect's Stop: true when it was the one holding,
        // so a hold the game already let go is not let go twice.

        internal static bool Forget(Character character, SE_RingLift effect)
        {
            if (character == null) return false;
            if (!s_held.TryGetValue(character, out SE_RingLift held) || held != effect) return false;
            s_held.Remove(character);
            BaseAI mind = character.GetBaseAI();
            if (mind != null) s_minds.Remove(mind);
            // Also sweeps out AIs whose objects were destroyed, using Unity's null comparison.
            s_minds.RemoveWhere(m => m == null);
            return true;
        }
    }

    // Watches a released creature on its owner's game until it lands, and
    // deals fall damage for the height lost beyond a safe drop.

    internal sealed class Landing : MonoBehaviour
    {
        private Character _character;
        private float _highest;
        private float _since;

        public static void Watch(Character character)
        {
            // Reuses an existing component, so a creature released again restarts the watch with a
            // fresh top height and timer.
            Landing watch = character.GetComponent<Landing>() ?? character.gameObject.AddComponent<Landing>();
            watch._character = character;
            watch._highest = character.transform.position.y;
            watch._since = 0f;
        }

        private const float SafeHeight = 2f;     // m dropped without harm
        private const float GiveUp = 15f;        // s to wait for a landing

        private void FixedUpdate()
        {
            // Counts fixed-step time since Watch was called.
            _since += Time.fixedDeltaTime;
            // Gives up after 15 s without a landing, or once the creature is gone or dead. In each
            // case the component removes itself.
            if (_character == null || _character.IsDead() || _since > GiveUp) { Destroy(this); return; }

            float y = _character.transform.position.y;
            // Keeps the highest point reached since release, so a creature still rising when let
            // go is measured from its peak.
            _highest = Mathf.Max(_highest, y);
            // The first 0.2 s are ignored, so a creature released while touching the ground does
            // not count as landed at once.
            if (_since < 0.2f || !_character.IsOnGround()) return;

            float fell = _highest - y;
            // Example: a peak of 52 and a landing at 46, with a damage setting of 5, gives (6 − 2)
            // × 5 = 20. A drop of 2 m or less gives zero or less, and no hit.
            float damage = (fell - SafeHeight) * Settings.LiftFallDamage.Value;
            // Damage is dealt only while this machine owns the creature. Either way the watch ends
            // at the first landing.
            if (damage > 0f && _character.IsOwner())
            {
                // A fall-type hit at the creature's position, pointing down, that carries only
                // generic damage.
                HitData hit = new HitData { m_point = _character.transform.position, m_dir = Vector3.down, m_hitType = HitData.HitType.Fall };
                hit.m_damage.m_damage = damage;
                _character.Damage(hit);
                RingsPlugin.Log.LogDebug($"Power of Gravity: {_character.m_name} fell {fell:0.#} m and took {damage:0} damage.");
            }
            Destroy(this);
        }
    }
}
