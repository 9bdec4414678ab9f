/*
 * Puts a Cloak on each player object as Player.Awake finishes, unless Statuses.Headless is set or
 * one is already there. About ten times a second, Update asks whether the haze material is loaded
 * and the player is alive and invisible. While that holds, Cover runs on every check: it hides
 * each renderer under the player's visual object, makes or re-syncs a haze copy for each mesh, and
 * switches off lit lights. When the condition first fails, or the component is destroyed, Uncover
 * puts back what _hidden, _copies and _lights recorded and empties them, so the next Cover starts
 * fresh.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RingsOfPower;

// Draws whoever is invisible as a heat haze: a see-through distortion, like the air over an
// oven, where their own colours should be. Their real bodies are switched off and a copy of
// each of their meshes is drawn through the Haze material in their place.
public class Cloak : MonoBehaviour {
    /// <summary>
    /// Seconds of game time between checks, so the covering work runs about ten times a second
    /// rather than every frame.
    /// </summary>
    private const float CheckEvery = 0.1f;
    private const string CopyName = "RoP_Haze";

    private Player _player;
    private float _nextCheck;
    /// <summary>
    /// True from the first Cover until Uncover, so Uncover runs once when invisibility ends rather
    /// than on every later check.
    /// </summary>
    private bool _covered;

    // Each body's original switched off, and its copy while the haze is up.
    private readonly Dictionary<Renderer, Renderer> _hidden = new();
    /// <summary>
    /// These copies sit under their originals, so the renderer search in Cover finds them; without
    /// this set they would be copied again on the next check.
    /// </summary>
    private readonly HashSet<Renderer> _copies = new();
    /// <summary>
    /// Holds only the lights this component switched off, so Uncover re-enables those and leaves
    /// lights that were already off alone.
    /// </summary>
    private readonly HashSet<Light> _lights = new();
    /// <summary>
    /// Reused on each check to collect dead keys, since _hidden cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private readonly List<Renderer> _gone = new();

    /// <summary>
    /// Harmony accessors for Character's non-public m_visual and m_lodGroup fields, built once and
    /// reused on every read.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, GameObject> s_visual =
        AccessTools.FieldRefAccess<Character, GameObject>("m_visual");

    private static readonly AccessTools.FieldRef<Character, LODGroup> s_lodGroup =
        AccessTools.FieldRefAccess<Character, LODGroup>("m_lodGroup");

    [HarmonyPatch(typeof(Player), "Awake")]
    private static class Player_Awake_Patch {
        /// <summary>
        /// Runs after the game's own Player.Awake, so every player object gets exactly one Cloak.
        /// </summary>
        private static void Postfix(Player __instance) {
            if (Statuses.Headless || __instance.GetComponent<Cloak>() != null) {
                return;
            }

            __instance.gameObject.AddComponent<Cloak>();
        }
    }

    private void Awake() {
        _player = GetComponent<Player>();
    }

    private void Update() {
        if (Time.time < _nextCheck) {
            return;
        }

        _nextCheck = Time.time + CheckEvery;

        // Cover repeats on every check while this holds, which also picks up renderers added to
        // the body after the haze went up.
        if (Haze.Material != null && _player != null && !_player.IsDead() && Invisibility.IsInvisible(_player)) {
            Cover();
        } else if (_covered) {
            Uncover();
        }
    }

    private void OnDestroy() {
        if (_covered) {
            Uncover();
        }
    }

    private void Cover() {
        GameObject visual = s_visual(_player);
        Material haze = Haze.Material;
        if (visual == null || haze == null) {
            return;
        }

        if (!_covered) {
            RingsPlugin.Log.LogDebug("Drawing " + _player.GetPlayerName() + " as a heat haze.");
        }

        _covered = true;
        bool added = false;

        // Passing true includes inactive children, so parts that are hidden at the time are also
        // recorded and restored later.
        foreach (Renderer original in visual.GetComponentsInChildren<Renderer>(true)) {
            if (original == null || _copies.Contains(original)) {
                continue;
            }

            // This original is already handled: its copy is brought in line, and it is forced off
            // again so it stays hidden even if its flag was reset elsewhere.
            if (_hidden.TryGetValue(original, out Renderer copy)) {
                Follow(original, copy, haze);
                original.forceRenderingOff = true;
                continue;
            }

            // Only meshes are copied. Every other renderer, such as a particle system, is
            // only hidden.
            Renderer made = original is SkinnedMeshRenderer || original is MeshRenderer ? Copy(original, haze) : null;
            original.forceRenderingOff = true;
            // A null copy is stored as well, so Uncover still restores the original; this also
            // happens when a MeshRenderer has no mesh to copy.
            _hidden[original] = made;
            if (made != null) {
                _copies.Add(made);
                added = true;
            }
        }

        // Lights under the body are switched off while it is covered.
        foreach (Light light in visual.GetComponentsInChildren<Light>()) {
            if (light.enabled) {
                light.enabled = false;
                _lights.Add(light);
            }
        }

        // Originals destroyed since they were hidden are dropped, with their copies.
        _gone.Clear();
        foreach (KeyValuePair<Renderer, Renderer> pair in _hidden) {
            // Unity's overloaded == reports a destroyed object as null, while the dictionary still
            // holds the reference as a key.
            if (pair.Key == null) {
                _gone.Add(pair.Key);
            }
        }

        foreach (Renderer original in _gone) {
            if (_hidden.TryGetValue(original, out Renderer copy) && copy != null) {
                _copies.Remove(copy);
                Destroy(copy.gameObject);
            }

            _hidden.Remove(original);
        }

        // Copies also vanish when their parent original is destroyed, so dead entries are dropped
        // from the set here.
        _copies.RemoveWhere(copy => copy == null);

        // Only new copies change the body's renderer list, so the LOD group is rewritten only
        // then.
        if (added) {
            UpdateLod(visual);
        }
    }

    private void Uncover() {
        foreach (KeyValuePair<Renderer, Renderer> pair in _hidden) {
            if (pair.Key != null) {
                pair.Key.forceRenderingOff = false;
            }

            if (pair.Value != null) {
                Destroy(pair.Value.gameObject);
            }
        }

        foreach (Light light in _lights) {
            if (light != null) {
                light.enabled = true;
            }
        }

        GameObject visual = _player != null ? s_visual(_player) : null;
        if (visual != null) {
            // Destroy takes effect at the end of the frame, so the copies are still children at
            // this point; they are passed in to be left out of the LOD list.
            UpdateLod(visual, _copies);
        }

        _hidden.Clear();
        _copies.Clear();
        _lights.Clear();
        _covered = false;
    }

    // A copy of the body's mesh, drawn with the haze in every material slot. The original's
    // materials are left as they are.
    private static Renderer Copy(Renderer original, Material haze) {
        // The copy takes the original's layer, so cameras that cull by layer treat it the same as
        // the body.
        GameObject host = new(CopyName) { layer = original.gameObject.layer };

        // Parented to the original, so that it moves with it.
        host.transform.SetParent(original.transform, false);

        Renderer copy;
        // The copy shares the original's bone array and root bone, so it deforms with the same
        // skeleton without any animation of its own.
        if (original is SkinnedMeshRenderer skinned) {
            SkinnedMeshRenderer made = host.AddComponent<SkinnedMeshRenderer>();
            made.sharedMesh = skinned.sharedMesh;
            made.bones = skinned.bones;
            made.rootBone = skinned.rootBone;
            made.localBounds = skinned.localBounds;
            made.updateWhenOffscreen = skinned.updateWhenOffscreen;
            made.quality = skinned.quality;
            copy = made;
        } else {
            MeshFilter meshFilter = original.GetComponent<MeshFilter>();
            // A MeshRenderer without a mesh gets no copy: the empty host is removed and Cover
            // stores null.
            if (meshFilter == null || meshFilter.sharedMesh == null) {
                Destroy(host);
                return null;
            }

            host.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
            copy = host.AddComponent<MeshRenderer>();
        }

        // One haze entry per material slot, so every submesh is drawn; a renderer with 3 slots
        // gets 3 entries, and one with none still gets 1.
        copy.sharedMaterials = Enumerable.Repeat(haze, Mathf.Max(1, original.sharedMaterials.Length)).ToArray();
        // Shadows and probes are off, so the hazed body casts no shadow.
        copy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        copy.receiveShadows = false;
        copy.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        copy.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        copy.enabled = original.enabled;
        Follow(original, copy, haze);

        return copy;
    }

    // Keeps the copy's enabled state, mesh, bones and blend shapes in step with its original.
    private static void Follow(Renderer original, Renderer copy, Material haze) {
        if (copy == null) {
            return;
        }

        if (copy.enabled != original.enabled) {
            copy.enabled = original.enabled;
        }

        if (original is SkinnedMeshRenderer skinned && copy is SkinnedMeshRenderer made) {
            // The copy is rebound only when the mesh or root bone has changed, and the material
            // array is then rebuilt for the new slot count.
            if (made.sharedMesh != skinned.sharedMesh || made.rootBone != skinned.rootBone) {
                made.sharedMesh = skinned.sharedMesh;
                made.bones = skinned.bones;
                made.rootBone = skinned.rootBone;
                made.localBounds = skinned.localBounds;
                copy.sharedMaterials = Enumerable.Repeat(haze, Mathf.Max(1, original.sharedMaterials.Length)).ToArray();
            }

            // Blend shape weights are copied on every check, so the copy lags the original by at
            // most one 0.1 s interval; the count comes from the original's mesh, which the copy
            // now shares.
            Mesh mesh = skinned.sharedMesh;
            for (int i = 0, n = mesh != null ? mesh.blendShapeCount : 0; i < n; i++) {
                made.SetBlendShapeWeight(i, skinned.GetBlendShapeWeight(i));
            }
        } else if (copy is MeshRenderer) {
            MeshFilter from = original.GetComponent<MeshFilter>();
            MeshFilter to = copy.GetComponent<MeshFilter>();
            if (from != null && to != null && to.sharedMesh != from.sharedMesh) {
                to.sharedMesh = from.sharedMesh;
            }
        }
    }

    // The first LOD is given the body's renderers: the copies too while they are drawn, and
    // without those that are leaving.
    private void UpdateLod(GameObject visual, HashSet<Renderer> leaving = null) {
        LODGroup lod = s_lodGroup(_player);
        if (lod == null) {
            return;
        }

        LOD[] lods = lod.GetLODs();
        if (lods.Length == 0) {
            return;
        }

        // Without includeInactive, only active renderers are listed; Uncover passes leaving to
        // drop copies that are about to be destroyed.
        Renderer[] bodies = visual.GetComponentsInChildren<Renderer>();
        lods[0].renderers = leaving == null ? bodies : bodies.Where(r => !leaving.Contains(r)).ToArray();
        // GetLODs returns a copy of the array, so the change takes effect only through SetLODs.
        lod.SetLODs(lods);
    }
}
