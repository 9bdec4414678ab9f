using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace RingsOfPower
{
    internal static class Effects
    {
        /// <summary>
        /// Names already warned about, so each missing effect is logged once; the "/worn" suffix
        /// keeps the cannot-be-worn warning apart from the not-found one.
        /// </summary>
        private static readonly HashSet<string> s_missing = new HashSet<string>();

        /// <summary>
        /// Plays the named effects at a position: "explode, sfx_castrune_idle" plays both.
        /// </summary>
        public static void Play(string names, Vector3 position, Quaternion rotation, Transform parent = null)
        {
            foreach (string name in Split(names))
            {
                GameObject prefab = Find(name);
                if (prefab == null) continue;
                GameObject instance = Object.Instantiate(prefab, position, rotation);
                if (parent != null) instance.transform.SetParent(parent);
            }
        }

        /// <summary>
        /// Plays the named effects on this client only, kept out of the world database,
        /// and removes them again after a while.
        /// </summary>
        public static void PlayLocal(string names, Vector3 position, Quaternion rotation, float keepSeconds = 12f)
        {
            foreach (string name in Split(names))
            {
                GameObject prefab = Find(name);
                if (prefab == null) continue;
                // ZNetView.Awake registers the view as soon as the instance wakes up, long
                // before anything can stop it: the effect has to be kept out of the world
                // database while its prefab is being copied.
                bool before = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true;
                GameObject instance;
                // The earlier value is put back rather than false, so a caller that had already
                // set the flag keeps it; the finally also restores it when Instantiate throws.
                try { instance = Object.Instantiate(prefab, position, rotation); }
                finally { ZNetView.m_forceDisableInit = before; }
                // These instances are never registered with the network, so a plain timed Destroy
                // removes them.
                Object.Destroy(instance, keepSeconds);
            }
        }

        /// <summary>
        /// The named effects as an EffectList that follows the wearer.
        /// </summary>
        public static EffectList Worn(string names)
        {
            var effects = new List<EffectList.EffectData>();
            foreach (string name in Split(names))
            {
                GameObject prefab = Find(name);
                if (prefab == null) continue;
                // Attached effects must carry a ZNetView; any other prefab is dropped with one
                // warning per name.
                if (prefab.GetComponent<ZNetView>() == null)
                {
                    if (s_missing.Add(name + "/worn"))
                        RingsPlugin.Log.LogWarning($"The '{name}' effect cannot be worn (it is not a networked effect); skipping it.");
                    continue;
                }
                effects.Add(new EffectList.EffectData { m_prefab = prefab, m_attach = true });
            }
            // With no usable names this is an EffectList with an empty array, not null.
            return new EffectList { m_effectPrefabs = effects.ToArray() };
        }

        public static void Shake(Vector3 point, float strength)
        {
            // Without a game camera the shake is skipped.
            if (GameCamera.instance != null)
                GameCamera.instance.AddShake(point, 20f, strength, false);
        }

        private static IEnumerable<string> Split(string names)
        {
            if (string.IsNullOrWhiteSpace(names)) yield break;
            foreach (string name in names.Split(','))
            {
                string trimmed = name.Trim();
                // Blank entries and "none" in any case are dropped, so " explode, ,None " yields
                // only "explode" and "none" alone plays nothing.
                if (trimmed.Length > 0 && !string.Equals(trimmed, "none", System.StringComparison.OrdinalIgnoreCase))
                    yield return trimmed;
            }
        }

        private static GameObject Find(string name)
        {
            // Before ZNetScene exists every name is not found, and because s_missing records it,
            // that name is not warned about again later.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && s_missing.Add(name))
                RingsPlugin.Log.LogWarning($"The '{name}' effect was not found in the game; skipping it.");
            return prefab;
        }
    }
}
