using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using UnityEngine;

namespace RingsOfPower
{
    /// <summary>
    /// The forge. A player carrying all the other rings uses the altar, they are taken, and the Eternal
    /// Ring is given in their place.
    /// </summary>
    internal sealed class EternalAltar : MonoBehaviour, Hoverable, Interactable
    {
        public const string Title = "Altar of Power";

        public string GetHoverName() => Title;

        // The rings the altar takes: every entry of Rings.All but the Eternal Ring.
        static int Needed => Rings.All.Count(def => def.Id != RingId.Eternal);

        public float GetHoverOffset() => 1.0f;

        public string GetHoverText()
        {
            var player = Player.m_localPlayer;
            // With no local player, the hover text reports none of them.
            int missing = player != null ? Missing(player, out _).Count : Needed;
            string text = $"{Title}\n[<color=yellow><b>$KEY_Use</b></color>] Forge the Eternal Ring\n{Needed - missing} of {Needed} rings";
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's press counts. A held key or another character does nothing.
            if (hold || user is not Player player || player != Player.m_localPlayer) return false;
            Forge(player, transform.position + Vector3.up * 1.5f);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        static List<RingDef> Missing(Player player, out Dictionary<RingId, ItemDrop.ItemData> found)
        {
            found = new Dictionary<RingId, ItemDrop.ItemData>();
            foreach (var item in player.GetInventory().GetAllItems())
            {
                var def = Rings.Of(item);
                // Only the first stack of each ring is recorded, and the Eternal Ring never counts
                // toward the others. Duplicates are neither needed nor consumed.
                if (def != null && def.Id != RingId.Eternal && !found.ContainsKey(def.Id)) found[def.Id] = item;
            }

            var missing = new List<RingDef>();
            foreach (var def in Rings.All)
                if (def.Id != RingId.Eternal && !found.ContainsKey(def.Id)) missing.Add(def);
            return missing;
        }

        static void Forge(Player player, Vector3 at)
        {
            var missing = Missing(player, out var found);
            if (missing.Count > 0)
            {
                var names = new StringBuilder();
                foreach (var def in missing) { if (names.Length > 0) names.Append(", "); names.Append(def.Name); }
                Controls.Say(player, $"The altar needs all {Needed} rings. Missing: " + names);
                return;
            }

            // Checked before anything is removed, so a missing item leaves the rings in the
            // inventory.
            var ring = RingItems.Prefab(RingId.Eternal);
            if (ring == null)
            {
                Controls.Say(player, "The Eternal Ring could not be made (see the log)");
                RingsPlugin.Log.LogError("The altar was used, but the Eternal Ring item was never built.");
                return;
            }

            var inventory = player.GetInventory();
            foreach (var item in found.Values)
            {
                // Unequipped first, so no equipment slot keeps pointing at a removed item.
                if (item.m_equipped) player.UnequipItem(item, false);
                inventory.RemoveItem(item);
            }

            // When the inventory is full, the ring is dropped into the world 1.5 m above the altar
            // rather than lost.
            if (!inventory.AddItem(ring, 1)) GameObject.Instantiate(ring, at, Quaternion.identity);

            Effects.Play("fx_GP_Activation,sfx_thunder", at, Quaternion.identity, null);
            Effects.Shake(at, 3f);
            Bolt.Spawn(at + Vector3.up * 60f, at, 1.2f, 0.6f, new Color(1f, 0.8f, 0.45f), 4f, 10f, 40f);
            Controls.Say(player, $"The {Needed} are one: you have forged the Eternal Ring");
            RingsPlugin.Log.LogInfo($"{player.GetPlayerName()} forged the Eternal Ring at {at}.");
        }

        /// <summary>
        /// Builds the altar's prefab: the look of one of the game's offering altars, or a plain plinth if
        /// none is found, with one box collider around it and a warm light above it.
        /// </summary>
        public static void AddPrefab(Shader standard)
        {
            var prefab = PrefabManager.Instance.CreateEmptyPrefab(Rings.AltarPrefab, true);
            // Persistent, so placed altars are saved with the world.
            prefab.GetComponent<ZNetView>().m_persistent = true;
            var pieceLayer = LayerMask.NameToLayer("piece");
            prefab.layer = pieceLayer;

            // Prefers the game's altar meshes. The primitive plinth is only a fallback.
            var look = CopyLook(prefab, pieceLayer) ?? Plinth(prefab, pieceLayer, standard);

            // Sized from what is actually there, so the light stands over whichever of the above was used.
            var bounds = new Bounds(prefab.transform.position, Vector3.zero);
            bool any = false;
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // The first renderer replaces the zero-size starting bounds, so the prefab origin
                // is not pulled into the box.
                if (any) bounds.Encapsulate(r.bounds); else bounds = r.bounds;
                any = true;
            }
            // With no renderers at all, a 1.6 × 1.2 × 1.6 box resting on the ground is used.
            if (!any) bounds = new Bounds(new Vector3(0f, 0.6f, 0f), new Vector3(1.6f, 1.2f, 1.6f));

            // One box around all of it, since the meshes underneath bring no colliders of their own.
            var collider = prefab.AddComponent<BoxCollider>();
            // Bounds are in world space. The centre is converted to local space, while the size is
            // used as is, which assumes an unscaled root.
            collider.center = prefab.transform.InverseTransformPoint(bounds.center);
            collider.size = bounds.size;

            // A light to read at night, over whatever top the silhouette has.
            var glowObject = new GameObject("glow");
            glowObject.transform.SetParent(prefab.transform, false);
            // 0.8 m above the highest point of the meshes, measured from the root.
            glowObject.transform.localPosition = new Vector3(0f, bounds.max.y - prefab.transform.position.y + 0.8f, 0f);
            var glow = glowObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.72f, 0.35f);
            glow.range = 10f;
            glow.intensity = 2.2f;
            glow.shadows = LightShadows.None;

            prefab.AddComponent<EternalAltar>();
            PrefabManager.Instance.AddPrefab(prefab);
            RingsPlugin.Log.LogInfo($"Altar {prefab.name}: look from {look}, {bounds.size.y:0.0} m tall.");
        }

        /// <summary>
        /// Copies the meshes of the first of the game's altars that exists, each placed relative to that
        /// altar's root. Returns what was used, or null when none was found.
        /// </summary>
        static string CopyLook(GameObject prefab, int layer)
        {
            foreach (var look in LookFrom)
            {
                var model = PrefabManager.Instance.GetPrefab(look);
                if (!model) continue;

                int taken = 0;
                foreach (var mesh in model.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var filter = mesh.GetComponent<MeshFilter>();
                    // A renderer without a mesh has nothing to copy.
                    if (filter == null || filter.sharedMesh == null) continue;

                    var part = new GameObject(mesh.name) { layer = layer };
                    part.transform.SetParent(prefab.transform, false);
                    var t = mesh.transform;
                    part.transform.localPosition = model.transform.InverseTransformPoint(t.position);
                    part.transform.localRotation = Quaternion.Inverse(model.transform.rotation) * t.rotation;
                    // Lossy scale becomes local scale, which bakes the model's parent scales into
                    // each copy.
                    part.transform.localScale = t.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    part.AddComponent<MeshRenderer>().sharedMaterials = mesh.sharedMaterials;
                    taken++;
                }

                // An altar that yields no meshes moves the search on to the next name.
                if (taken > 0) return $"the game's {look} ({taken} meshes)";
            }

            return null;
        }

        /// <summary>
        /// Last resort only: a stone base, a shaft and a glowing top.
        /// </summary>
        static string Plinth(GameObject prefab, int layer, Shader standard)
        {
            // With no shader, the primitives keep their default material.
            var stone = standard == null ? null : new Material(standard) { color = new Color(0.22f, 0.2f, 0.2f) };
            var flameMaterial = standard == null ? null : new Material(standard) { color = new Color(0.5f, 0.25f, 0.1f) };

            if (flameMaterial != null)
            {
                flameMaterial.EnableKeyword("_EMISSION");
                // Emission above 1 lets the top read as glowing.
                flameMaterial.SetColor("_EmissionColor", new Color(1.4f, 0.6f, 0.2f));
            }

            // Unity's cylinder is 2 units tall, so a y scale of 0.15 gives 0.3 m, resting from 0
            // to 0.3. The cube spans 0.15 to 1.35, and the top disc spans 1.34 to 1.46.
            Part(prefab, layer, PrimitiveType.Cylinder, new Vector3(0f, 0.15f, 0f), new Vector3(2.2f, 0.15f, 2.2f), stone);
            Part(prefab, layer, PrimitiveType.Cube, new Vector3(0f, 0.75f, 0f), new Vector3(0.9f, 1.2f, 0.9f), stone);
            Part(prefab, layer, PrimitiveType.Cylinder, new Vector3(0f, 1.4f, 0f), new Vector3(1.3f, 0.06f, 1.3f), flameMaterial);
            return "a plain stone plinth (none of the game's altars was found)";
        }

        static void Part(GameObject prefab, int layer, PrimitiveType type, Vector3 at, Vector3 size, Material material)
        {
            var part = GameObject.CreatePrimitive(type);
            // Removed immediately, so the single box collider added later is the only collider in
            // the prefab.
            Object.DestroyImmediate(part.GetComponent<Collider>());
            part.layer = layer;
            part.transform.SetParent(prefab.transform, false);
            part.transform.localPosition = at;
            part.transform.localScale = size;
            if (material != null) part.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// In order of preference. The first that exists and has meshes wins.
        /// </summary>
        static readonly string[] LookFrom =
        {
            "offeraltar_fader", "offeraltar_queen", "offeraltar_goblinking", "offeraltar",
        };
    }
}
