/*
 * Runs the player's flight: a flag held in On is copied into the player's networked data, so any
 * client can ask IsFlying about any player. Register must run before TurnOn, TurnOff or Tick,
 * because all three use the glide status it builds. Each frame, Tick ends flight when the ring
 * comes off, the player dies or stamina runs out, and then copies the flag out. Each physics step,
 * Step turns off gravity and eases the velocity towards where the player looks.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RingsOfPower
{
    internal static class Flight
    {
        // How tightly the flyer holds the chosen speed. Four makes releasing the keys
        // come to a stop in about half a second while a held key still builds speed.
        private const float Acceleration = 4f;
        /// <summary>
        /// The most the body may turn, in degrees per second. At dt = 0.02 that is at most 10.8°
        /// per step.
        /// </summary>
        private const float TurnSpeed = 540f;
        /// <summary>
        /// The hashed key under which the flying flag sits in the player's networked data. Only the
        /// owner writes it; any client reads it.
        /// </summary>
        internal static readonly int s_flyingKey = StringExtensionMethods.GetStableHashCode("RoP_Flying");

        // When the flying stops in the air, the player floats down slowly instead of
        // falling: a status that caps the fall speed and takes away fall damage. It is
        // removed on landing, and when flight is turned on again.
        private static SE_Stats s_glide = null;

        /// <summary>
        /// Bound once to private fields of Character and then used on every step.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> s_view = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> s_body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, Vector3> s_moveDir = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<Character, bool> s_run = AccessTools.FieldRefAccess<Character, bool>("m_run");
        private static readonly AccessTools.FieldRef<Character, Quaternion> s_lookYaw = AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");
        private static readonly MethodInfo s_updateEyes = AccessTools.Method(typeof(Character), "UpdateEyeRotation");

        public static bool On { get; private set; }

        public static void Register()
        {
            s_glide = Statuses.Make<SE_Stats>("RoP_Glide", "Floating down", "You drift gently to the ground.", RingId.Flight);
            s_glide.m_maxMaxFallSpeed = 5f;
            s_glide.m_fallDamageModifier = -1f;
            // With a 60 s lifetime, the glide ends by itself even if the player never lands.
            s_glide.m_ttl = 60f;
        }

        public static void Toggle(Player player)
        {
            if (On) TurnOff(player, true); else TurnOn(player);
        }

        private static void TurnOn(Player player)
        {
            // On is set before Write, so the flag copied out is already true.
            On = true;
            Write(player);
            player.GetSEMan().RemoveStatusEffect(s_glide.NameHash());
            player.GetSEMan().AddStatusEffect(Statuses.FlightOn);
            Effects.Play(Settings.FlightEffects.Value, player.transform.position, player.transform.rotation);
            Controls.Say(player, "You rise into the air");
            RingsPlugin.Log.LogInfo($"Power of Flight on: {Settings.FlightSpeed.Value:0} m/s, {Settings.FlightFastSpeed.Value:0} m/s running.");
        }

        public static void TurnOff(Player player, bool say)
        {
            // The early return means callers need not check On first.
            if (!On) return;
            On = false;
            Write(player);
            player.GetSEMan().RemoveStatusEffect(Statuses.FlightOn.NameHash());
            // Only a living player in the air gets the glide. Ending flight on the ground leaves
            // no status behind.
            if (!player.IsOnGround() && !player.IsDead())
                player.GetSEMan().AddStatusEffect(s_glide);
            if (say) Controls.Say(player, player.IsOnGround() ? "You land" : "You drift down");
            RingsPlugin.Log.LogInfo("Power of Flight off.");
        }

        public static void Reset()
        {
            // Only the flag is cleared here. No networked write is made and no status is removed.
            On = false;
        }

        public static void Tick(Player player, bool worn)
        {
            // A dead player loses flight without a message. Taking the ring off ends it with one.
            if (On && (!worn || player.IsDead()))
                TurnOff(player, !player.IsDead());

            if (!On && player.IsOnGround())
                player.GetSEMan().RemoveStatusEffect(s_glide.NameHash());

            if (On && Settings.FlightStamina.Value > 0f)
            {
                // The setting is a cost per second. At 10 per second and 60 frames a second, each
                // frame takes about 0.17 stamina. If a frame's share cannot be paid, flight ends
                // with a message.
                float cost = Settings.FlightStamina.Value * Time.deltaTime;
                if (player.HaveStamina(cost)) player.UseStamina(cost);
                else TurnOff(player, say: true);
            }
            Write(player);
        }

        private static void Write(Player player)
        {
            ZNetView view = s_view(player);
            // Only the owning client writes. Other copies of this player return here.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            if (zdo.GetBool(s_flyingKey) != On)
                zdo.Set(s_flyingKey, On);
        }

        public static bool IsFlying(Player player)
        {
            ZNetView view = s_view(player);
            // Reads the networked flag, not On, so it also answers for remote players. Without a
            // valid view it gives false.
            return view != null && view.IsValid() && view.GetZDO().GetBool(s_flyingKey);
        }

        /// The flight itself, one physics step. Gravity is switched off on the body and
        /// the velocity eases towards the wanted one; the player is turned about the
        /// world's up axis towards where they look.
        public static bool Step(Player player, float dt, ref float maxAirAltitude)
        {
            Rigidbody body = s_body(player);
            // Returns false without touching the body.
            if (body == null || player.IsDead() || player.IsAttached()) return false;

            Vector3 move = s_moveDir(player);
            Vector3 look = player.GetLookDir();
            Vector3 forward = new Vector3(look.x, 0f, look.z);
            // Looking almost straight up or down leaves the flattened look too short to normalise,
            // so the body's own facing is used.
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : player.transform.forward;
            Vector3 sideways = Vector3.Cross(Vector3.up, forward);
            float f = Vector3.Dot(move, forward);
            float s = Vector3.Dot(move, sideways);
            // Input is split into forward and sideways parts on the flat plane. The forward part
            // then follows the full look, so pressing forward while looking 30° up climbs at 30°.
            Vector3 direction = look.normalized * f + sideways * s;

            // Jump climbs and crouch sinks, on the keyboard or a controller.
            if (Controls.TakesInput(player))
            {
                if (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump")) direction += Vector3.up;
                if (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch")) direction += Vector3.down;
            }
            // Forward plus Jump has length √2 ≈ 1.41 and is cut down to 1, so climbing diagonally
            // is no faster than level flight. Partial stick input stays as it is.
            if (direction.sqrMagnitude > 1f) direction.Normalize();

            float speed = s_run(player) ? Settings.FlightFastSpeed.Value : Settings.FlightSpeed.Value;
            Vector3 target = direction * speed;
            body.useGravity = false;
            // Easing by 1 − e^(−4·dt) behaves the same whatever the step length. At dt = 0.02 each
            // step closes about 7.7% of the gap to the target.
            body.linearVelocity = Vector3.Lerp(body.linearVelocity, target, 1f - Mathf.Exp(-Acceleration * dt));
            body.angularVelocity = Vector3.zero;

            // Capping how fast the body can reorient keeps a sharp turn smooth.
            body.rotation = Quaternion.RotateTowards(body.rotation, s_lookYaw(player), TurnSpeed * dt);

            s_updateEyes?.Invoke(player, null);
            // The current height is written back on every flying step, so the caller's value never
            // stays above the flyer.
            maxAirAltitude = player.transform.position.y;
            return true;
        }
    }
}
