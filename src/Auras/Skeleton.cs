/*
 * Reads a bone's rest pose from the player prefab, relative to the prefab's root. FindPlayerPrefab
 * tries several lookups in turn and caches the first object found that has VisEquipment.
 * TryGetRestPose then asks Utils.FindChild for the joint under that prefab's Visual child, or
 * under the root if Visual is missing.
 */
using System.Linq;
using UnityEngine;

namespace Auras
{
    /// <summary>
    /// The player prefab's own bones, read from the prefab rather than from a
    /// live, animated player.
    /// </summary>
    internal static class Skeleton
    {
        private static GameObject _player;

        public static bool TryGetRestPose(string joint, out Vector3 position, out Quaternion rotation, out string problem)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            problem = "";

            // Nothing is cached until a prefab is found, so an early call fails with a reason and
            // later calls try the lookups again.
            GameObject player = FindPlayerPrefab();
            if (!player)
            {
                problem = "the player prefab is not loaded yet";
                return false;
            }

            Transform root = player.transform;
            Transform visual = root.Find("Visual") ?? root;
            Transform bone = Utils.FindChild(visual, joint);
            if (!bone)
            {
                problem = "the player has no bone named '" + joint + "'";
                return false;
            }

            // The prefab is not animated, so this is the authored pose. The position includes the
            // root's scale, and the rotation is relative to the root's.
            position = root.InverseTransformPoint(bone.position);
            rotation = Quaternion.Inverse(root.rotation) * bone.rotation;
            return true;
        }

        private static GameObject FindPlayerPrefab()
        {
            if (_player) return _player;

            GameObject candidate = null;
            // Any exception from the PrefabManager lookup is swallowed so that the remaining
            // fallbacks still run.
            try { candidate = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Player"); } catch { }
            if (!IsPlayer(candidate) && ZNetScene.instance)
                candidate = ZNetScene.instance.GetPrefab("Player");
            if (!IsPlayer(candidate) && Game.instance)
                candidate = Game.instance.m_playerPrefab;
            if (!IsPlayer(candidate) && FejdStartup.instance)
                candidate = FejdStartup.instance.m_playerPrefab;
            // As a last resort, scans every loaded Player, which can include assets and inactive
            // objects, for one named exactly "Player".
            if (!IsPlayer(candidate))
                candidate = Resources.FindObjectsOfTypeAll<Player>()
                    .Where(player => player.name == "Player")
                    .Select(player => player.gameObject)
                    .FirstOrDefault();

            if (IsPlayer(candidate)) _player = candidate;
            return _player;
        }

        private static bool IsPlayer(GameObject candidate)
        {
            return candidate && candidate.GetComponent<VisEquipment>();
        }
    }
}
