/*
 * Lays a flying pose over each player's animated body. A Harmony postfix adds FlightLook to every
 * player on a client that draws the game. Each LateUpdate, the component estimates velocity from
 * how far the player moved and polls the networked flying flag ten times a second. It ramps a
 * blend between 0 and 1 and, once the skeleton is found, hands everything to FlightPose.Apply.
 * Apply depends on the order Begin, Pose, End. Begin puts back the animated rotations that the
 * last pose replaced, Pose adds rotations on top, and End records the result so that the next
 * Begin or Release can tell it apart from fresh animation.
 */
using HarmonyLib;
using UnityEngine;

namespace RingsOfPower
{
    /// Poses the player's body while the Power of Flight is on.
    ///
    /// The velocity is smoothed from the character's movement, whether they fly is
    /// checked a few times a second, and the pose blends in and out over a quarter of
    /// a second. The pose itself is made by FlightPose.
    ///
    /// LateUpdate, so the pose is laid over what the animator has written this frame.
    public class FlightLook : MonoBehaviour
    {
        private Player _player;
        private FlightPose.Rig _rig;
        /// <summary>
        /// The model transform the rig was found under. If the model is swapped, a new search is
        /// made.
        /// </summary>
        private Transform _visualFound;
        /// <summary>
        /// Goes from 0 (game pose) to 1 (full flying pose).
        /// </summary>
        private float _blend;
        private Vector3 _lastPosition;
        /// <summary>
        /// Smoothed world velocity, in metres per second.
        /// </summary>
        private Vector3 _velocity;
        private float _nextCheck;
        private bool _flying;

        private static readonly AccessTools.FieldRef<Character, GameObject> s_visual = AccessTools.FieldRefAccess<Character, GameObject>("m_visual");

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class Player_Awake_Patch
        {
            private static void Postfix(Player __instance)
            {
                // Skipped on a client that draws nothing. The GetComponent check stops a second
                // copy if Awake runs again.
                if (!Statuses.Headless && __instance.GetComponent<FlightLook>() == null)
                    __instance.gameObject.AddComponent<FlightLook>();
            }
        }

        private void Awake()
        {
            _player = GetComponent<Player>();
            // Without this, the first frame's velocity would be measured from the world origin.
            _lastPosition = transform.position;
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // A paused frame has no time to divide by.
            if (dt <= 0f || _player == null) return;

            Vector3 position = transform.position;
            // Velocity is taken from the frame's displacement, not from physics, so it works the
            // same on owned and remote copies of a player.
            Vector3 velocity = (position - _lastPosition) / dt;
            _lastPosition = position;
            // 40000 is 200² m²/s². A 500 m teleport in a 0.016 s frame reads as about 31000 m/s
            // and is ignored rather than smeared into the average.
            if (velocity.sqrMagnitude < 40000f)
                _velocity = Vector3.Lerp(_velocity, velocity, 1f - Mathf.Exp(-8f * dt));

            if (Time.time >= _nextCheck)
            {
                // Ten checks a second, since the flag comes from networked data.
                _nextCheck = Time.time + 0.1f;
                _flying = !_player.IsDead() && Flight.IsFlying(_player);
            }

            // At 4 per second, the blend crosses the full range in a quarter of a second.
            _blend = Mathf.MoveTowards(_blend, _flying ? 1f : 0f, dt * 4f);
            if (_blend <= 0f)
            {
                // Once the blend reaches 0, the bones are given back their animated rotations and
                // no further work is done.
                _rig?.Release();
                return;
            }

            GameObject visual = s_visual(_player);
            if (visual == null) return;
            // Searches again when the model changes, e.g. after the character's look is rebuilt.
            if (_rig == null || _visualFound != visual.transform)
            {
                _visualFound = visual.transform;
                _rig = FlightPose.Rig.Find(visual.transform);
                if (_rig == null)
                {
                    RingsPlugin.Log.LogWarning($"The flying pose could not find the skeleton of {_player.GetPlayerName()}; they fly in the game's own pose.");
                    // Disabling the component logs the warning once and stops a full search every
                    // frame.
                    enabled = false;
                    return;
                }
            }

            // When this is true, Pose skips the arms.
            bool armsFree = _player.InAttack() || _player.IsBlocking();
            FlightPose.Apply(_rig, transform, _velocity, Settings.FlightFastSpeed.Value, Time.time, _blend, armsFree);
        }
    }

    /// Lays a flying pose over the animated skeleton.
    ///
    /// The hips pitch towards the direction of travel and roll with sideways drift,
    /// the spine, chest and neck bend along, and the arms and legs are aimed along
    /// the body, more so the faster the player goes. At rest there is a slight sway.
    ///
    /// Each frame the animated pose is put back before posing, so nothing adds up;
    /// where the skeleton cannot be found the player keeps the game's own pose.
    public static class FlightPose
    {
        /// Poses the rig by the blend; with no blend the animated pose is given back.
        public static void Apply(Rig rig, Transform character, Vector3 velocity, float fastSpeed, float time, float blend, bool armsFree)
        {
            // Release here means a blend that has just hit zero still puts the animated pose back.
            if (blend <= 0.001f) { rig.Release(); return; }

            // Begin must come first, so that the rotations Pose multiplies onto are the animator's
            // and not last frame's pose.
            rig.Begin();
            Pose(rig, character, velocity, fastSpeed, time, blend, armsFree);
            rig.End();
        }

        private static void Pose(Rig rig, Transform character, Vector3 velocity, float fastSpeed, float time, float blend, bool armsFree)
        {
            Vector3 up = character.up;
            Vector3 forward = character.forward;
            Vector3 right = character.right;

            float speed = velocity.magnitude;
            // With a fast speed of 20 the divisor is 9. At 5.5 m/s this gives 4.5 / 9 = 0.5, which
            // smooths to 0.5. Anything at or under 1 m/s gives 0, and 10 m/s or more gives 1.
            float travelling = Smooth(Mathf.Clamp01((speed - 1f) / Mathf.Max(1f, fastSpeed * 0.45f)));

            // The angle of travel, between the way the player points and the way they are
            // moving.
            float along = Vector3.Dot(velocity, forward);
            float rise = Vector3.Dot(velocity, up);
            float lateral = Vector3.Dot(velocity, right);
            // Atan2(along, rise) is 90° for level forward travel, 0° straight up and 180° straight
            // down. Straight down is clamped to 150°, and backwards travel (−90°) is clamped to
            // −35°.
            float pitch = Mathf.Clamp(speed > 0.5f ? Mathf.Atan2(along, rise) * Mathf.Rad2Deg : 0f, -35f, 150f) * travelling;

            // And a breath at rest.
            float rest = 1f - travelling;
            // At rest, the sway adds up to ±3°, with a period of about 5.7 s.
            float banking = pitch + Mathf.Sin(time * 1.1f) * 3f * rest;
            // lateral / speed is the sideways share of the motion, so pure sideways drift rolls
            // the full 30°. The Max(1, …) keeps very slow drift from dividing by almost nothing.
            float roll = speed > 0.5f ? Mathf.Clamp(-lateral / Mathf.Max(1f, speed) * 30f, -30f, 30f) * travelling : 0f;

            Quaternion attitude = Quaternion.AngleAxis(banking * blend, right) * Quaternion.AngleAxis(roll * blend, forward);
            // Multiplying on the left applies the tilt in world space around the hips, and it
            // carries the whole body under them.
            rig.Hips.rotation = attitude * rig.Hips.rotation;

            // The body's axes after the tilt.
            Vector3 upward = attitude * up;
            Vector3 outward = attitude * forward;
            Vector3 wide = attitude * right;

            // The bends grow with speed, from 6° at the spine to 25° at the neck at full travel.
            // They are all about the tilted side axis.
            Turn(rig.Spine, -6f * travelling * blend, wide);
            Turn(rig.Chest, -8f * travelling * blend, wide);
            Turn(rig.Neck, -25f * travelling * blend, wide);

            // The arms, from hanging slightly spread at rest to swept along the body
            // in travel. A character attacking or blocking keeps the game's arms.
            float flutter;
            if (!armsFree)
            {
                // A small spread that wobbles only at rest, with amplitude 0.06.
                flutter = Mathf.Sin(time * 1.7f) * 0.06f * rest;
                for (int s = -1; s <= 1; s += 2)
                {
                    Transform shoulder = s < 0 ? rig.LeftArm : rig.RightArm;
                    Transform elbow = s < 0 ? rig.LeftForeArm : rig.RightForeArm;
                    Transform hand = s < 0 ? rig.LeftHand : rig.RightHand;
                    // s is −1 for the left side and +1 for the right, so each target is mirrored
                    // across the body.
                    Vector3 across = wide * s;
                    Vector3 fortyFive = (upward * 0.95f + across * 0.22f + outward * 0.12f).normalized;
                    Vector3 level = (-upward * 0.85f + across * (0.75f + flutter) + outward * 0.20f).normalized;
                    Vector3 rush = (upward + across * 0.10f + outward * 0.05f).normalized;
                    Vector3 straight = (-upward * 0.65f + across * 0.35f + outward * 0.60f).normalized;
                    // The shoulder is aimed before the elbow, so Aim on the elbow sees where the
                    // hand has moved to.
                    Aim(shoulder, elbow, Vector3.Slerp(level, fortyFive, travelling), blend);
                    Aim(elbow, hand, Vector3.Slerp(straight, rush, travelling), blend);
                }
            }

            // The legs behind and a little apart, with a slow sway at rest.
            flutter = Mathf.Sin(time * 1.3f) * 0.12f * rest;
            for (int s = -1; s <= 1; s += 2)
            {
                Transform hip = s < 0 ? rig.LeftUpLeg : rig.RightUpLeg;
                Transform knee = s < 0 ? rig.LeftLeg : rig.RightLeg;
                Transform ankle = s < 0 ? rig.LeftFoot : rig.RightFoot;
                Transform toe = s < 0 ? rig.LeftToe : rig.RightToe;

                Vector3 aside = wide * s;
                // flex has opposite signs on the two sides, so the legs sway out of step.
                float flex = s * flutter;
                Vector3 tucked = (-upward + aside * 0.06f).normalized;
                Vector3 thrown = (-upward + aside * 0.08f + outward * (0.32f + flex)).normalized;
                Vector3 tight = (-upward + aside * 0.03f - outward * 0.04f).normalized;
                Vector3 extended = (-upward - outward * (0.6f - flex)).normalized;
                Vector3 crossing = (-upward - outward * 0.25f).normalized;
                Vector3 inward = (outward * 0.35f - upward * 0.95f).normalized;
                // Hip, knee, ankle is aimed in that order, each from the positions the previous
                // turn left behind.
                Aim(hip, knee, Vector3.Slerp(thrown, tucked, travelling), blend);
                Aim(knee, ankle, Vector3.Slerp(extended, tight, travelling), blend);
                Aim(ankle, toe, Vector3.Slerp(inward, crossing, travelling), blend);
            }
        }

        /// Turns the bone so it points at direction, by however much the weight is worth.
        private static void Aim(Transform bone, Transform child, Vector3 direction, float weight)
        {
            // The bone's current direction is taken from its position to its child's.
            Vector3 current = child.position - bone.position;
            // Bones lying on top of their child, or a zero target, are left alone because they
            // have no direction to turn.
            if (current.sqrMagnitude < 1e-8f || direction.sqrMagnitude < 1e-8f) return;
            Quaternion full = Quaternion.FromToRotation(current, direction);
            // The weight scales the turn from none at 0 to the full turn at 1. The turn is applied
            // in world space, before the existing rotation.
            bone.rotation = Quaternion.Slerp(Quaternion.identity, full, weight) * bone.rotation;
        }

        /// Turns one bone about an axis in world space.
        private static void Turn(Transform bone, float degrees, Vector3 axis)
        {
            // Turns smaller than a hundredth of a degree are skipped.
            if (Mathf.Abs(degrees) < 0.01f) return;
            bone.rotation = Quaternion.AngleAxis(degrees, axis) * bone.rotation;
        }

        private static float Smooth(float x)
        {
            // Smoothstep: 0 and 1 stay put, 0.5 stays 0.5, 0.25 becomes 0.15625. Its slope is flat
            // at both ends, so the pose eases in and out.
            return x * x * (3f - 2f * x);
        }

        /// Every bone the pose is made of.
        public sealed class Rig
        {
            public Transform Hips, Spine, Chest, Neck;
            public Transform LeftArm, LeftForeArm, LeftHand;
            public Transform RightArm, RightForeArm, RightHand;
            public Transform LeftUpLeg, LeftLeg, LeftFoot, LeftToe;
            public Transform RightUpLeg, RightLeg, RightFoot, RightToe;

            /// <summary>
            /// True while the bones carry a pose that End recorded and nothing has released it.
            /// </summary>
            private bool _holding;

            /// Reads every bone's pose and notices whether one took it away last frame.
            internal void Begin()
            {
                // Built once, on first use. It lists exactly the bones Pose rotates; hands and
                // toes only serve as aim points.
                if (_bones.Length == 0)
                {
                    _bones = new[] { Hips, Spine, Chest, Neck, LeftArm, LeftForeArm, RightArm, RightForeArm, LeftUpLeg, LeftLeg, LeftFoot, RightUpLeg, RightLeg, RightFoot };
                    _animated = new Quaternion[_bones.Length];
                    _posed = new Quaternion[_bones.Length];
                }
                for (int i = 0; i < _bones.Length; i++)
                {
                    Transform bone = _bones[i];
                    // A bone still at last frame's posed value was not written by the animator, so
                    // its animated value is put back before being read. Otherwise the pose would
                    // be added on top of itself.
                    if (_holding && bone.localRotation == _posed[i]) bone.localRotation = _animated[i];
                    _animated[i] = bone.localRotation;
                }
            }

            internal void End()
            {
                // Remembers what was posed, so the next Begin or Release can tell untouched bones
                // from freshly animated ones.
                for (int i = 0; i < _bones.Length; i++) _posed[i] = _bones[i].localRotation;
                _holding = true;
            }

            /// Leaves the bones as the game has them, so landing is the game's own pose.
            public void Release()
            {
                if (!_holding) return;
                for (int i = 0; i < _bones.Length; i++)
                    if (_bones[i] != null && _bones[i].localRotation == _posed[i]) _bones[i].localRotation = _animated[i];
                _holding = false;
            }

            /// Null where the model has been rearranged: a pose that cannot name every
            /// joint cannot be made to fit one that has lost them.
            public static Rig Find(Transform root)
            {
                // The chest is the bone named "Spine2".
                var rig = new Rig
                {
                    Hips = Bone(root, "Hips"), Spine = Bone(root, "Spine"), Chest = Bone(root, "Spine2"), Neck = Bone(root, "Neck"),
                    LeftArm = Bone(root, "LeftArm"), LeftForeArm = Bone(root, "LeftForeArm"), LeftHand = Bone(root, "LeftHand"),
                    RightArm = Bone(root, "RightArm"), RightForeArm = Bone(root, "RightForeArm"), RightHand = Bone(root, "RightHand"),
                    LeftUpLeg = Bone(root, "LeftUpLeg"), LeftLeg = Bone(root, "LeftLeg"), LeftFoot = Bone(root, "LeftFoot"), LeftToe = Bone(root, "LeftToeBase"),
                    RightUpLeg = Bone(root, "RightUpLeg"), RightLeg = Bone(root, "RightLeg"), RightFoot = Bone(root, "RightFoot"), RightToe = Bone(root, "RightToeBase"),
                };
                foreach (Transform bone in new[] { rig.Hips, rig.Spine, rig.Chest, rig.Neck, rig.LeftArm, rig.LeftForeArm, rig.LeftHand, rig.RightArm, rig.RightForeArm, rig.RightHand,
                                                   rig.LeftUpLeg, rig.LeftLeg, rig.LeftFoot, rig.LeftToe, rig.RightUpLeg, rig.RightLeg, rig.RightFoot, rig.RightToe })
                    if (bone == null) return null;
                return rig;
            }

            private static Transform Bone(Transform root, string name)
            {
                // A depth-first search that includes root itself and returns the first match in
                // tree order.
                if (root.name == name) return root;
                for (int i = 0; i < root.childCount; i++)
                {
                    Transform found = Bone(root.GetChild(i), name);
                    if (found != null) return found;
                }
                return null;
            }

            /// <summary>
            /// Empty until the first Begin. Release on an unused rig therefore loops over nothing.
            /// </summary>
            private Transform[] _bones = new Transform[0];
            private Quaternion[] _animated = new Quaternion[0];
            private Quaternion[] _posed = new Quaternion[0];
        }
    }
}
