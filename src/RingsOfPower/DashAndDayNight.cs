/*
 * Runs the Power of Speed's three moves (ground dash, air dash, downward slam) and the Power of
 * Light's day–night swap. A key handler picks the move, and Try checks the player's state,
 * cooldown, air-dash count and stamina before filling the shared static dash state. Step is then
 * called once per physics step, sweeping a slimmed copy of the player's capsule so the body stops
 * at walls and climbs small ledges, and it returns false once the dash has been handed back.
 * FrameTick and CancelIfInterrupted drop a dash whose player, body or state no longer allows it.
 * For the Power of Light, Use checks on the client and OnRequest, on the server, moves the clock
 * to just past evening or just past morning.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace RingsOfPower
{
    /// <summary>
    /// The Power of Speed: a dash along the ground, a dash through the air, and a
    /// slam down onto the enemies below. The move sweeps the player's capsule so it
    /// stops at walls and steps up small ledges.
    /// </summary>
    internal static class Dash
    {
        /// <summary>
        /// Plugin key looked up in the BepInEx chainloader; when that plugin is loaded, the dash
        /// and slam keys do nothing here.
        /// </summary>
        private const string DashModGuid = "com.dashauthor.valheim.dash";
        /// <summary>
        /// Cap in m/s on the speed kept after an unblocked dash. For example, a 50 m/s dash leaves
        /// the player moving at 7 m/s.
        /// </summary>
        private const float ExitSpeed = 7f;
        /// <summary>
        /// A slam has no set length: it runs until something stops it or this many metres pass.
        /// </summary>
        private const float SlamMaxRange = 300f;
        private const float SlamNoise = 30f;

        /// <summary>
        /// Gap in metres kept between the swept capsule and any surface it meets.
        /// </summary>
        private const float Skin = 0.05f;
        private const float StepHeight = 0.35f;
        /// <summary>
        /// Surfaces whose normal has a y of at least 0.5 (slopes up to 60°) count as walkable
        /// ground to slide along.
        /// </summary>
        private const float MinWalkableNormalY = 0.5f;
        /// <summary>
        /// The swept capsule uses 90% of the real radius, so grazing contacts don't stop the move;
        /// the lost radius is added back to the margin.
        /// </summary>
        private const float RadiusScale = 0.9f;

        private static Player s_player;
        private static Rigidbody s_body;
        private static bool s_active;
        /// <summary>
        /// Set once the last moving step has run; the next Step call only hands movement back and
        /// ends the dash.
        /// </summary>
        private static bool s_finishing;
        private static bool s_blocked;
        private static Move s_move;
        private static Vector3 s_dir;
        private static Vector3 s_startPos;
        private static float s_speed;
        /// <summary>
        /// Metres left to travel, counted down by each step's length.
        /// </summary>
        private static float s_remaining;
        private static float s_dashReadyAt;
        private static float s_slamReadyAt;
        private static int s_airDashesUsed;
        /// <summary>
        /// Null until the first LeftToDashMod read, so the plugin lookup and its warning happen
        /// once.
        /// </summary>
        private static bool? s_dashModPresent;
        private static bool s_fovKicked;
        private static int s_solidMask;
        private static int s_characterMask;

        private static readonly MethodInfo s_updateEyeRotation = AccessTools.Method(typeof(Character), "UpdateEyeRotation");
        private static readonly List<Character> s_targets = new List<Character>();
        private static string s_blockedBy = "";
        private static readonly int s_forwardSpeed = ZSyncAnimation.GetHash("forward_speed");
        private static readonly int s_sidewaySpeed = ZSyncAnimation.GetHash("sideway_speed");
        /// <summary>
        /// Shared hit buffer for the enemy sweep; hits beyond 32 in one cast are not seen.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[32];

        /// <summary>The key that started the last dash or slam, while it is still held.</summary>
        public static KeyCode SwallowedKey = KeyCode.None;

        private struct Capsule
        {
            public Vector3 Bottom;
            public Vector3 Top;
            public float Radius;
            public float Margin;
        }

        private enum Move
        {
            Ground = 0,
            Air = 1,
            Slam = 2,
        }

        public static bool Active => s_active;

        /// <summary>Whether the separate Dash mod is installed and so does the dashing.</summary>
        public static bool LeftToDashMod
        {
            get
            {
                // The first read looks the plugin up and caches the answer for the rest of the
                // session.
                if (!s_dashModPresent.HasValue)
                {
                    s_dashModPresent = Chainloader.PluginInfos.ContainsKey(DashModGuid);
                    if (s_dashModPresent.Value)
                        RingsPlugin.Log.LogWarning("The Dash mod is installed too: the Power of Speed leaves dashing and slamming to it.");
                }
                return s_dashModPresent.Value;
            }
        }

        public static void Reset()
        {
            // A running dash is ended properly so gravity comes back and the field of view is
            // restored.
            if (s_active) End(s_body, "player replaced");
            s_active = false;
            s_finishing = false;
            s_airDashesUsed = 0;
        }

        public static void FrameTick(Player player)
        {
            // When the dash's player changed or its body is gone, the dash is dropped without End,
            // since End would need the body.
            if (s_active && (s_player != player || s_body == null))
            {
                s_active = false;
                s_finishing = false;
                OnEnd();
            }

            // Air dashes come back only while standing on the ground and not dashing.
            if (!s_active && player.IsOnGround()) s_airDashesUsed = 0;

            // SwallowedKey is cleared once its key is released, so it names a key only while that
            // key is still held.
            if (SwallowedKey != KeyCode.None && !ZInput.GetKey(SwallowedKey))
                SwallowedKey = KeyCode.None;
        }

        public static void OnDashKey(Player player, KeyCode key)
        {
            if (LeftToDashMod) return;

            SwallowedKey = key;
            // The dash key slams when the slam conditions already hold; otherwise it dashes along
            // the ground or through the air.
            Try(player, CanSlam(player) ? Move.Slam : player.IsOnGround() ? Move.Ground : Move.Air);
        }

        public static void OnSlamKey(Player player, KeyCode key)
        {
            if (LeftToDashMod || !CanSlam(player)) return;

            SwallowedKey = key;
            Try(player, Move.Slam);
        }

        /// <summary>In the air, looking down steeply enough, and high enough above the ground.</summary>
        private static bool CanSlam(Player player)
        {
            if (player.IsOnGround()) return false;

            // Turns the look direction's height into degrees below the horizon. For example, a
            // look y of -0.5 gives asin(-0.5) = -30°, negated to 30°.
            float lookDown = -Mathf.Asin(Mathf.Clamp(player.GetLookDir().y, -1f, 1f)) * Mathf.Rad2Deg;
            return lookDown >= Settings.SlamAngle.Value
                && HeightAboveGround(player.transform.position) >= Settings.SlamMinHeight.Value;
        }

        private static void Try(Player player, Move move)
        {
            if (s_active) return;

            // These states are refused before any cost is taken.
            if (player.IsSwimming() || player.IsEncumbered() || player.IsAttached() || player.IsStaggering()
                || player.InDodge() || player.IsDebugFlying())
            {
                Controls.Say(player, "Can't dash right now");
                return;
            }

            bool slam = move == Move.Slam;
            // Dash and slam keep separate cooldowns, so one can be ready while the other is
            // waiting.
            float wait = (slam ? s_slamReadyAt : s_dashReadyAt) - Time.time;
            if (wait > 0f)
            {
                Controls.Say(player, $"{(slam ? "Slam" : "Dash")} ready in {wait:0.0}s");
                return;
            }

            // Air dashes are limited per jump; the count is reset only by FrameTick on the ground.
            if (move == Move.Air && s_airDashesUsed >= Settings.AirDashes.Value)
            {
                Controls.Say(player, "No air dash left until you land");
                return;
            }

            // A zero stamina cost skips the stamina check entirely.
            float stamina = Settings.DashStamina.Value;
            if (stamina > 0f && !player.HaveStamina(stamina))
            {
                if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
                return;
            }

            // Without a rigidbody the move is refused before any stamina is taken.
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body == null) return;

            player.UseStamina(stamina);

            // Duration is floored at 0.05 s so the speed stays finite. For example, 10 m over 0.2
            // s gives 50 m/s, or 1 m per 0.02 s physics step.
            float duration = Mathf.Max(0.05f, Settings.DashDuration.Value);
            s_player = player;
            s_body = body;
            s_move = move;
            s_dir = Direction(player, move);
            s_startPos = body.position;
            s_speed = Settings.DashDistance.Value / duration;
            // A slam travels at the dash speed but is limited only by the 300 m range.
            s_remaining = slam ? SlamMaxRange : Settings.DashDistance.Value;
            s_blocked = false;
            s_blockedBy = "";
            s_finishing = false;
            s_active = true;

            // The cooldown runs from the start of the move, not from its end.
            float cooldown = Settings.DashCooldown.Value;
            if (slam) s_slamReadyAt = Time.time + cooldown;
            else s_dashReadyAt = Time.time + cooldown;

            if (move == Move.Air) s_airDashesUsed++;

            Vector3 flat = new Vector3(s_dir.x, 0f, s_dir.z);
            // The body turns to face the horizontal part of the direction; a straight-down slam
            // leaves the facing unchanged.
            if (flat.sqrMagnitude > 0.0001f) body.rotation = Quaternion.LookRotation(flat.normalized);

            // Effects run through Cosmetic, so a failing effect cannot undo a dash that has
            // already paid its cost.
            Cosmetic(() => OnStart(player, move));
            Cooldowns.Show(player, slam ? Cooldowns.Kind.Slam : Cooldowns.Kind.Dash, cooldown);
            RingsPlugin.Log.LogInfo($"Dash start: {move}, from {s_startPos}, direction {s_dir}, {s_speed:0} m/s.");
        }

        /// <summary>Along the look direction in the air, level with the ground on it.</summary>
        private static Vector3 Direction(Player player, Move move)
        {
            Vector3 dir = player.GetLookDir();
            // Air dashes and slams follow the full 3D look direction.
            if (move != Move.Ground) return dir.normalized;

            dir.y = 0f;
            // When looking straight up or down, the ground dash falls back to the body's facing.
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = player.transform.forward;
                dir.y = 0f;
            }
            return dir.normalized;
        }

        /// <summary>
        /// Moves the player one physics step along the dash. Returns false once the
        /// dash is over and the game's own movement should run again.
        /// </summary>
        public static bool Step(Player player, float dt, ref float lastGroundTouch, ref float maxAirAltitude)
        {
            Rigidbody body = s_body;
            if (body == null || s_player != player)
            {
                s_active = false;
                s_finishing = false;
                OnEnd();
                return false;
            }

            // This last call keeps the final step's movement intact and only sets the velocity the
            // game resumes with.
            if (s_finishing)
            {
                // A blocked move stops dead; otherwise speed is kept but capped at ExitSpeed.
                body.linearVelocity = s_blocked ? Vector3.zero : s_dir * Mathf.Min(ExitSpeed, s_speed);
                maxAirAltitude = body.position.y;
                // The slam impact happens only when the slam was stopped by ground or an enemy,
                // not when it ran out of range.
                if (s_move == Move.Slam && s_blocked) SlamImpact(player, body.position);
                End(body, s_blocked ? "blocked by " + s_blockedBy : "distance reached");
                return false;
            }

            // While dashing, gravity and collider friction are turned off so the velocity set
            // below is the whole motion.
            body.useGravity = false;
            PhysicsMaterial material = player.GetCollider().material;
            material.staticFriction = 0f;
            material.dynamicFriction = 0f;
            // The caller's maximum air altitude is pinned to the current height each step, so it
            // never holds a height from earlier in the dash.
            maxAirAltitude = body.position.y;
            s_updateEyeRotation?.Invoke(player, null);

            // The last step is trimmed to what remains, so the total never overshoots the set
            // distance.
            float step = Mathf.Min(s_speed * dt, s_remaining);
            Vector3 from = body.position;
            Vector3 to = from;
            Capsule capsule = CapsuleOf(player);
            bool grounded = false;
            bool blocked;
            RaycastHit hit;
            string blocker = "";

            switch (s_move)
            {
                case Move.Ground:
                    blocked = GroundStep(ref to, s_dir, step, capsule, out grounded, out hit);
                    break;
                case Move.Slam:
                    // Enemies are swept before the world move, so the slam can stop at the first
                    // enemy in its path.
                    bool enemyAhead = SweepEnemy(player, to, capsule, s_dir, step, out float enemyDistance, out Character enemy);
                    blocked = SlideMove(ref to, s_dir * step, capsule, true, out hit);
                    // If the nearest enemy is no further than the world move reached, the slam is
                    // pulled back to stop a margin short of that enemy.
                    if (enemyAhead && enemyDistance <= Vector3.Distance(from, to) + capsule.Margin)
                    {
                        to = from + s_dir * Mathf.Max(0f, enemyDistance - capsule.Margin);
                        blocked = true;
                        blocker = "enemy " + enemy.name;
                    }
                    break;
                default:
                    blocked = SlideMove(ref to, s_dir * step, capsule, false, out hit);
                    break;
            }

            // A velocity that covers from→to in exactly dt lets the physics step carry the body
            // there.
            body.linearVelocity = (to - from) / dt;
            body.angularVelocity = Vector3.zero;
            if (grounded) lastGroundTouch = 0f;

            s_remaining -= step;
            // The step that gets blocked or uses up the distance still returns true; the next call
            // finishes the dash.
            if (blocked || s_remaining <= 0.001f)
            {
                s_blocked = blocked;
                s_blockedBy = blocker.Length > 0 ? blocker : Describe(hit);
                s_finishing = true;
            }
            return true;
        }

        public static void CancelIfInterrupted(Player player)
        {
            if (!s_active) return;

            // The dash continues unless the player died, swam, attached, debug-flew or teleported.
            if (!player.IsDead() && !player.IsSwimming() && !player.IsAttached() && !player.IsDebugFlying() && !player.IsTeleporting())
                return;

            Rigidbody body = s_body;
            if (body != null)
            {
                body.useGravity = true;
                // The body keeps its direction but not more than ExitSpeed.
                body.linearVelocity = Vector3.ClampMagnitude(body.linearVelocity, ExitSpeed);
            }
            End(body, "interrupted");
        }

        private static void SlamImpact(Player player, Vector3 point)
        {
            float radius = Settings.SlamRadius.Value;
            s_targets.Clear();
            Character.GetCharactersInRange(point, radius, s_targets);

            int hits = 0;
            foreach (Character target in s_targets)
            {
                // Only living characters counted as enemies of the player are hit, never the
                // player.
                if (target == player || target.IsDead() || !BaseAI.IsEnemy(player, target)) continue;

                Vector3 away = target.transform.position - point;
                away.y = 0f;
                // Push is horizontal and away from the impact; a target directly at the point is
                // pushed along the player's facing.
                away = away.sqrMagnitude > 0.0001f ? away.normalized : player.transform.forward;

                HitData hit = new HitData();
                hit.m_damage.m_blunt = Settings.SlamDamage.Value;
                hit.m_pushForce = Settings.SlamPushForce.Value;
                hit.m_point = target.GetCenterPoint();
                hit.m_dir = away;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.SetAttacker(player);
                target.Damage(hit);
                hits++;
            }
            s_targets.Clear();

            // The impact makes noise around the player, whether or not anything was hit.
            player.AddNoise(SlamNoise);
            Cosmetic(() =>
            {
                Effects.Play("vfx_sledge_iron_hit,sfx_sledge_iron_hit", point, Quaternion.identity, null);
                Effects.Shake(point, 2f);
            });
            RingsPlugin.Log.LogInfo($"Slam impact at {point}: hit {hits} enemies within {radius:0.0} m.");
        }

        private static void End(Rigidbody body, string reason)
        {
            s_active = false;
            s_finishing = false;
            OnEnd();

            // Gravity is turned back on, but friction set in Step is not restored here.
            if (body != null) body.useGravity = true;

            // Distance is measured from where the dash began to where the body is now.
            float travelled = body != null ? Vector3.Distance(s_startPos, body.position) : 0f;
            RingsPlugin.Log.LogInfo($"Dash end: {reason}, travelled {travelled:0.0} m.");
        }

        private static void OnStart(Player player, Move move)
        {
            player.m_dodgeEffects.Create(player.transform.position, Quaternion.identity, player.transform, 1f, -1, player.GetZDOID());

            if (move == Move.Ground)
            {
                ZSyncAnimation animation = player.GetComponent<ZSyncAnimation>();
                if (animation != null)
                {
                    animation.SetFloat(s_forwardSpeed, 10f);
                    animation.SetFloat(s_sidewaySpeed, 0f);
                }
            }

            GameCamera camera = GameCamera.instance;
            if (camera != null)
            {
                // Widens the view by 12° up to 110°. For example, 65° becomes 77° and 105° becomes
                // 110°.
                camera.SetTempFOV(Mathf.Min(camera.m_fov + 12f, 110f), 0.2f);
                s_fovKicked = true;
            }
        }

        private static void OnEnd()
        {
            // The field of view is reset only if OnStart actually changed it.
            if (!s_fovKicked) return;

            s_fovKicked = false;
            if (GameCamera.instance != null) GameCamera.instance.ResetTempFOV();
        }

        /// <summary>Runs an effect; a failing effect must not stop the dash.</summary>
        private static void Cosmetic(Action action)
        {
            try { action(); }
            catch (Exception e) { RingsPlugin.Log.LogError($"Dash effect failed: {e}"); }
        }

        private static int SolidMask
        {
            get
            {
                // The mask is looked up once; 0 means not yet fetched.
                if (s_solidMask == 0)
                    return s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle");
                return s_solidMask;
            }
        }

        /// <summary>The player's collider as a capsule relative to the player's position, a little slimmer than the real one.</summary>
        private static Capsule CapsuleOf(Player player)
        {
            CapsuleCollider collider = player.GetCollider();
            Transform transform = collider.transform;
            Vector3 scale = transform.lossyScale;
            // The radius is scaled by the larger horizontal scale so a stretched collider is not
            // undersized.
            float radius = collider.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            // Half the distance between the two sphere centres. For example, height 1.8 and radius
            // 0.5 give 0.9 − 0.5 = 0.4.
            float half = Mathf.Max(0f, collider.height * Mathf.Abs(scale.y) * 0.5f - radius);
            // Offsets from the player position let the capsule be cast from any trial position.
            Vector3 center = transform.TransformPoint(collider.center) - player.transform.position;

            return new Capsule
            {
                Bottom = center - Vector3.up * half,
                Top = center + Vector3.up * half,
                Radius = radius * RadiusScale,
                Margin = Skin + radius * (1f - RadiusScale),
            };
        }

        private static float HeightAboveGround(Vector3 feet)
        {
            // The ray starts 0.1 m up so it is not inside the ground; with no ground within 1000 m
            // the height is infinite and the slam height check passes.
            if (!Physics.Raycast(feet + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit, 1000f, SolidMask, QueryTriggerInteraction.Ignore))
                return float.PositiveInfinity;
            return Mathf.Max(0f, hit.distance - 0.1f);
        }

        /// <summary>
        /// Moves the capsule, sliding along walkable surfaces. Returns true when it
        /// was stopped.
        /// </summary>
        private static bool SlideMove(ref Vector3 pos, Vector3 move, Capsule capsule, bool stopOnAnyHit, out RaycastHit blockHit)
        {
            blockHit = default;
            Vector3 original = move;

            // At most three slides per call; movement left after the third contact is dropped
            // without counting as blocked.
            for (int i = 0; i < 3; i++)
            {
                float length = move.magnitude;
                if (length < 0.0001f) return false;

                Vector3 dir = move / length;
                if (!Cast(pos, capsule, dir, length + capsule.Margin, out RaycastHit hit))
                {
                    pos += move;
                    return false;
                }

                // Moves up to the contact minus the margin, clamped so it never goes backwards or
                // past the requested length.
                float travel = Mathf.Clamp(hit.distance - capsule.Margin, 0f, length);
                pos += dir * travel;

                // A slam stops at any surface; other moves stop only at surfaces too steep to walk
                // on.
                if (stopOnAnyHit || hit.normal.y < MinWalkableNormalY)
                {
                    blockHit = hit;
                    return true;
                }

                Vector3 slide = Vector3.ProjectOnPlane(dir, hit.normal);
                // A slide that vanishes or points back against the original move counts as blocked
                // rather than bouncing.
                if (slide.sqrMagnitude < 0.0001f || Vector3.Dot(slide, original) <= 0f)
                {
                    blockHit = hit;
                    return true;
                }

                // The remaining length continues along the surface.
                move = slide.normalized * (length - travel);
            }
            return false;
        }

        /// <summary>Steps up, moves, and settles back down onto the ground.</summary>
        private static bool GroundStep(ref Vector3 pos, Vector3 dir, float distance, Capsule capsule, out bool grounded, out RaycastHit blockHit)
        {
            float up = StepHeight;
            // The step-up is reduced under a low ceiling, down to zero.
            if (Cast(pos, capsule, Vector3.up, up + capsule.Margin, out RaycastHit ceiling))
                up = Mathf.Clamp(ceiling.distance - capsule.Margin, 0f, up);
            pos += Vector3.up * up;

            bool blocked = SlideMove(ref pos, dir * distance, capsule, false, out blockHit);

            // The drop after moving covers the step-up plus the distance travelled, so the body
            // follows downhill ground as well as ledges.
            float down = up + distance;
            if (Cast(pos, capsule, Vector3.down, down + capsule.Margin, out RaycastHit ground))
            {
                pos += Vector3.down * Mathf.Clamp(ground.distance - capsule.Margin, 0f, down);
                grounded = ground.normal.y >= MinWalkableNormalY;
                return blocked;
            }

            // With no ground below, only the step-up is undone and the body stays at its original
            // height.
            pos += Vector3.down * up;
            grounded = false;
            return blocked;
        }

        private static bool SweepEnemy(Player player, Vector3 pos, Capsule capsule, Vector3 dir, float distance, out float hitDistance, out Character enemy)
        {
            if (s_characterMask == 0)
                s_characterMask = LayerMask.GetMask("character", "character_net", "character_noenv");

            hitDistance = float.MaxValue;
            enemy = null;

            // Casts against character layers only, from the same capsule and position as the world
            // move.
            int count = Physics.CapsuleCastNonAlloc(pos + capsule.Bottom, pos + capsule.Top, capsule.Radius, dir, s_hits, distance, s_characterMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Character character = s_hits[i].collider.GetComponentInParent<Character>();
                if (character == null || character == player || character.IsDead() || !BaseAI.IsEnemy(player, character)) continue;

                // Keeps the nearest living enemy; friendly and dead characters are skipped.
                if (s_hits[i].distance < hitDistance)
                {
                    hitDistance = s_hits[i].distance;
                    enemy = character;
                }
            }
            return enemy != null;
        }

        private static string Describe(RaycastHit hit)
        {
            Collider collider = hit.collider;
            if (collider != null)
                return collider.name + " (layer " + LayerMask.LayerToName(collider.gameObject.layer) + ")";
            return "nothing";
        }

        private static bool Cast(Vector3 pos, Capsule capsule, Vector3 dir, float distance, out RaycastHit hit)
        {
            return Physics.CapsuleCast(pos + capsule.Bottom, pos + capsule.Top, capsule.Radius, dir, out hit, distance, SolidMask, QueryTriggerInteraction.Ignore);
        }
    }

    /// <summary>
    /// The Power of Light: turns day into night and night into day. The wearer
    /// asks, and the server fast-forwards the clock.
    /// </summary>
    internal static class DayNight
    {
        /// <summary>
        /// Day runs from 15% to 85% of the day's length.
        /// </summary>
        private const double Morning = 0.15;
        private const double Evening = 0.85;
        /// <summary>
        /// Seconds of real time the clock takes to reach the target when the game's skip fields are
        /// used.
        /// </summary>
        private const double SkipSeconds = 12d;

        private static readonly AccessTools.FieldRef<EnvMan, bool> s_skipTime = Field<bool>("m_skipTime");
        private static readonly AccessTools.FieldRef<EnvMan, double> s_skipToTime = Field<double>("m_skipToTime");
        private static readonly AccessTools.FieldRef<EnvMan, double> s_skipSpeed = Field<double>("m_timeSkipSpeed");

        /// <summary>
        /// Returns null when the field cannot be bound, so OnRequest falls back to setting the time
        /// directly.
        /// </summary>
        private static AccessTools.FieldRef<EnvMan, T> Field<T>(string name)
        {
            try { return AccessTools.FieldRefAccess<EnvMan, T>(name); }
            catch { return null; }
        }

        public static void Use(Player player)
        {
            // The request is refused here if time is already skipping; the clock itself changes
            // only in OnRequest, which acts only on the server.
            if (EnvMan.instance == null) return;

            if (EnvMan.instance.IsTimeSkipping())
            {
                Controls.Say(player, "Time is already turning");
                return;
            }

            Controls.Say(player, EnvMan.IsDay() ? "You call down the night" : "You call up the day");
            Effects.Play("fx_GP_Activation", player.GetCenterPoint(), player.transform.rotation, player.transform);
            Net.AskForTimeChange(player.GetPlayerName());
        }

        /// <summary>
        /// On the server: skips to just after evening by day, or to just after
        /// morning by night, over a few seconds when the game's time skip is at hand.
        /// </summary>
        public static void OnRequest(long sender, string who)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            EnvMan env = EnvMan.instance;
            if (env == null || env.IsTimeSkipping()) return;

            double now = ZNet.instance.GetTimeSeconds();
            double dayLength = env.m_dayLengthSec;
            // Start of the current day and the position within it. For example, with an 1800 s day
            // and now = 3×1800 + 900, dayStart is 5400 and fraction is 0.5.
            double dayStart = Math.Floor(now / dayLength) * dayLength;
            double fraction = (now - dayStart) / dayLength;
            bool isDay = fraction >= Morning && fraction < Evening;

            // Day goes to 86% of today. Early night goes to 16% of today, and late night to 16% of
            // the next day, so time only moves forward.
            double target = isDay
                ? dayStart + 0.86 * dayLength
                : fraction < Morning
                    ? dayStart + 0.16 * dayLength
                    : dayStart + dayLength + 0.16 * dayLength;

            if (s_skipTime != null && s_skipToTime != null && s_skipSpeed != null)
            {
                s_skipToTime(env) = target;
                // Speed is chosen so the skip ends in about 12 s. For example, (6948 − 6300) / 12
                // = 54 game seconds per second.
                s_skipSpeed(env) = (target - now) / SkipSeconds;
                s_skipTime(env) = true;
            }
            else
            {
                // Without the skip fields, the server's time jumps straight to the target.
                ZNet.instance.SetNetTime(target);
            }

            RingsPlugin.Log.LogInfo($"Power of Light: {who} turned {(isDay ? "day into night" : "night into day")}; time {now:0} s to {target:0} s.");
        }
    }
}
