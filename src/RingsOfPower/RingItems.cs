/*
 * Builds the ring items from the game's own prefabs and records each one that was added. AddAll
 * takes the Standard shader from the crown helmet and, when auras are on, a particle shader from
 * the game's effects. It then clones the crown for worn rings or the fire staff for held ones,
 * replaces the model under the clone's attach point, sets the item data, renders an icon and
 * registers the item with Jotunn. Worn rings also carry a hidden finger model for each body fit.
 * PlaceAll aligns that model with the finger joint's rest pose once the skeleton can be read, and
 * it runs again whenever items are registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Auras;
using UnityEngine;

namespace RingsOfPower
{
    internal static class RingItems
    {
        /// <summary>
        /// The crown is cloned for worn rings and also supplies the Standard shader through
        /// FindStandardShader; the staff is cloned for held rings.
        /// </summary>
        private const string WornBase = "HelmetRootCrown";
        private const string HeldBase = "StaffFireball";
        /// <summary>
        /// Each joint name is used only to name a socket object "attach_" plus the joint; PlaceAll
        /// also passes FingerJoint to Skeleton.TryGetRestPose.
        /// </summary>
        private const string FingerJoint = "LeftHandRing1";
        private const string AuraJoint = "Armature";

        private static readonly Color Gold = new Color(0.86f, 0.68f, 0.30f);
        /// <summary>
        /// The quaternions combine right to left, so the model is turned 28 degrees about Y first
        /// and then tilted 18 degrees about X for the icon render.
        /// </summary>
        private static readonly Quaternion IconRotation =
            Quaternion.Euler(18f, 0f, 0f) * Quaternion.Euler(0f, 28f, 0f);
        /// <summary>
        /// GroundSize is the smallest largest-side a dropped worn ring may have; HeldScale is a
        /// fixed enlargement for held rings.
        /// </summary>
        private const float GroundSize = 0.18f;
        private const float HeldScale = 3f;

        /// <summary>
        /// Built holds only the rings whose add succeeded, in Rings.All order, so it can be shorter
        /// than Rings.All. PlaceAll flags each entry as it is placed.
        /// </summary>
        public static readonly List<BuiltRing> Built = new List<BuiltRing>();

        /// <summary>
        /// Linear search of Built. Returns null for a ring that failed to add or before AddAll has
        /// run.
        /// </summary>
        public static GameObject Prefab(RingId id)
        {
            foreach (var built in Built)
            {
                if (built.Def.Id == id) return built.Prefab;
            }
            return null;
        }

        public static void AddAll()
        {
            var standard = FindStandardShader();
            // Both item kinds take their materials from this shader, so without it no ring is
            // built at all.
            if (standard == null)
            {
                RingsPlugin.Log.LogError("The game's Standard shader could not be taken from " +
                                         "HelmetRootCrown, so no rings were added.");
                return;
            }

            // Particles stays null when auras are off or no shader is found, and MakeAura then
            // returns null for every ring.
            Shader particles = null;
            if (Settings.ShowAuras.Value)
            {
                particles = FindParticleShader(out string source);
                if (particles == null)
                    RingsPlugin.Log.LogError("The game's particle shader 'Particles/Standard Unlit2' " +
                                             "was not found, so the rings give off no auras.");
                else
                    RingsPlugin.Log.LogInfo("Auras drawn with '" + particles.name + "' from " + source + ".");
            }

            foreach (var def in Rings.All)
            {
                // Each ring is wrapped on its own, so one exception only drops that ring from
                // Built and the rest still get added.
                try
                {
                    if (def.Weapon) Built.Add(AddHeld(def, standard, particles));
                    else Built.Add(AddWorn(def, standard, particles));
                }
                catch (Exception e)
                {
                    RingsPlugin.Log.LogError(def.ItemId + " was not added: " + e);
                }
            }

            RingsPlugin.Log.LogInfo(Built.Count + " of " + Rings.All.Length + " rings added.");
            // This first attempt can run before any skeleton is available; the OnItemsRegistered
            // hook in RingsPlugin retries later.
            PlaceAll();
        }

        private static BuiltRing AddWorn(RingDef def, Shader standard, Shader particles)
        {
            var item = new CustomItem(def.ItemId, WornBase, new ItemConfig
            {
                Name = def.Name,
                Description = def.Description
            });

            var prefab = item.ItemPrefab;
            if (!prefab) throw new InvalidOperationException("Could not clone " + WornBase + ".");

            var attach = EmptyAttach(prefab, WornBase);
            var materials = MaterialsFor(standard, def);

            AddGroundRing(attach, materials, prefab.layer, GroundSize);

            // The shared data comes from the cloned crown. It is turned into a weightless,
            // unbreakable, single-quality Utility item with no armour and no set bonus.
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            shared.m_armor = 0f;
            shared.m_armorPerLevel = 0f;
            shared.m_maxQuality = 1;
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.1f;
            shared.m_useDurability = false;
            shared.m_value = 0;
            shared.m_teleportable = true;
            
            shared.m_setStatusEffect = null;
            shared.m_setName = "";
            // Only the Speed and Eternal rings grant the Speed status while equipped; every other
            // worn ring gets none.
            shared.m_equipStatusEffect = def.Id == RingId.Speed || def.Id == RingId.Eternal ? Statuses.Speed : null;

            // The finger model sits under a socket named for the joint, separate from the ground
            // model under attach. PlaceAll later moves the "visual" child.
            var sockets = new GameObject("attach_" + FingerJoint) { layer = prefab.layer };
            sockets.transform.SetParent(prefab.transform, false);
            var fingerVisual = new GameObject("visual") { layer = prefab.layer };
            fingerVisual.transform.SetParent(sockets.transform, false);

            foreach (var fit in RingFits.All)
            {
                var set = new GameObject(fit.Name) { layer = prefab.layer };
                set.transform.SetParent(fingerVisual.transform, false);
                RingModel.BuildWorn(set.transform, fit, materials, prefab.layer);
                // One model is built per body fit, and only the masculine fit starts visible.
                set.SetActive(fit.Name == BodyFit.Masculine);
            }

            // BodyFit is added after all fit models exist under fingerVisual.
            fingerVisual.AddComponent<BodyFit>();

            // The socket template stays inactive on the prefab, so it never shows on the dropped
            // item.
            sockets.SetActive(false);

            GameObject aura = MakeAura(def, particles);
            if (aura != null)
            {
                // The worn aura hangs from its own inactive socket named for the armature joint,
                // not under attach, so it is not part of the ground model or the icon.
                var upperBack = new GameObject("attach_" + AuraJoint);
                upperBack.transform.SetParent(prefab.transform, false);
                upperBack.SetActive(false);
                aura.transform.SetParent(upperBack.transform, false);
            }

            // The icon is rendered from the ground model under attach, before AddItem registers
            // the item.
            SetIcon(shared, attach, def);

            if (!ItemManager.Instance.AddItem(item))
                throw new InvalidOperationException("Jotunn refused to add " + def.ItemId + ".");

            RingsPlugin.Log.LogInfo(
                "Added " + def.ItemId + " (" + def.Name + "): a Utility item worn on " + FingerJoint + ", fitted to " +
                RingFits.All.Length + " body shape(s), aura " + (aura != null ? def.Aura : "none") +
                (aura != null && def.AuraLight > 0f ? " with a light" : "") + ".");

            // Only worn rings get a FingerVisual. PlaceAll skips entries without one, so held
            // rings are never placed.
            return new BuiltRing { Def = def, Prefab = prefab, Shared = shared, FingerVisual = fingerVisual.transform };
        }

        private static BuiltRing AddHeld(RingDef def, Shader standard, Shader particles)
        {
            var item = new CustomItem(def.ItemId, HeldBase, new ItemConfig
            {
                Name = def.Name,
                Description = def.Description
            });

            var prefab = item.ItemPrefab;
            if (!prefab) throw new InvalidOperationException("Could not clone " + HeldBase + ".");

            var attach = EmptyAttach(prefab, HeldBase);
            var materials = MaterialsFor(standard, def);

            var visual = new GameObject("visual") { layer = prefab.layer };
            visual.transform.SetParent(attach, false);
            // The held model is always enlarged three times. Shifting it by -center*3 puts the
            // scaled model's centre on the attach point.
            var bounds = RingModel.Build(visual.transform, materials, prefab.layer);
            visual.transform.localScale = Vector3.one * HeldScale;
            visual.transform.localPosition = -bounds.center * HeldScale;

            // The collider is on the scaled object, so its local size is multiplied by 3. The 0.01
            // floor keeps a flat side at least 0.03 thick in the world.
            var hitbox = visual.AddComponent<BoxCollider>();
            hitbox.center = bounds.center;
            hitbox.size = Vector3.Max(bounds.size, Vector3.one * 0.01f);

            // SetIcon strips every Light from its render copy, so this glow does not tint the
            // icon.
            var light = new GameObject("glow");
            light.transform.SetParent(attach, false);
            var glow = light.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = def.Stone;
            glow.range = 2.5f;
            glow.intensity = 1.2f;
            glow.shadows = LightShadows.None;

            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_maxQuality = 1;
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.1f;
            shared.m_useDurability = false;
            shared.m_value = 0;
            shared.m_teleportable = true;

            // The staff's damage is replaced by the two configured values and gets no per-level
            // growth. The attack costs only the configured eitr.
            shared.m_damages = new HitData.DamageTypes
            {
                m_lightning = Settings.LightningDamage.Value,
                m_fire = Settings.FireballDamage.Value
            };
            shared.m_damagesPerLevel = default(HitData.DamageTypes);
            shared.m_attack.m_attackEitr = Settings.FuryEitr.Value;
            shared.m_attack.m_attackStamina = 0f;
            shared.m_attack.m_attackHealth = 0f;

            // The secondary attack is copied after the costs are set, so both attacks carry the
            // same eitr, stamina and health costs.
            shared.m_secondaryAttack = shared.m_attack.Clone();

            // The icon is rendered before the aura is added below, so the aura never appears in
            // it.
            SetIcon(shared, attach, def);

            GameObject aura = MakeAura(def, particles);
            if (aura != null)
            {
                var holder = new GameObject("aura_holder");
                holder.transform.SetParent(attach, false);
                aura.transform.SetParent(holder.transform, false);
                // The aura starts inactive under its holder, and HeldAura is attached to the
                // holder.
                aura.SetActive(false);
                holder.AddComponent<HeldAura>();
            }

            if (!ItemManager.Instance.AddItem(item))
                throw new InvalidOperationException("Jotunn refused to add " + def.ItemId + ".");

            RingsPlugin.Log.LogInfo(
                "Added " + def.ItemId + " (" + def.Name + "): a " + shared.m_itemType + " held like the Staff of Embers, " +
                "attack animation '" + shared.m_attack.m_attackAnimation + "', aura " + (aura != null ? def.Aura : "none") + ".");

            return new BuiltRing { Def = def, Prefab = prefab, Shared = shared };
        }

        private static Transform EmptyAttach(GameObject prefab, string baseName)
        {
            var attach = prefab.transform.Find("attach");
            if (!attach) throw new InvalidOperationException(baseName + " has no 'attach' child.");

            // The loop counts down because DestroyImmediate removes a child at once and would
            // shift the indices of later children.
            for (int i = attach.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(attach.GetChild(i).gameObject);

            // The attach transform is reset so the new model is placed relative to a plain origin,
            // whatever offset the base prefab had.
            attach.localPosition = Vector3.zero;
            attach.localRotation = Quaternion.identity;
            attach.localScale = Vector3.one;
            return attach;
        }

        private static void AddGroundRing(Transform attach, RingModel.Materials materials,
                                          int layer, float size)
        {
            var visual = new GameObject("visual") { layer = layer };
            visual.transform.SetParent(attach, false);
            var bounds = RingModel.Build(visual.transform, materials, layer);

            // Only small rings are enlarged, never shrunk. A largest side of 0.06 gives scale
            // 0.18/0.06 = 3; a largest side of 0.25 gives scale 1.
            float extent = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            float scale = extent < size ? size / extent : 1f;
            visual.transform.localScale = Vector3.one * scale;
            // Offsetting by the scaled centre puts the middle of the model's bounds on the attach
            // point.
            visual.transform.localPosition = -bounds.center * scale;

            var hitbox = visual.AddComponent<BoxCollider>();
            hitbox.center = bounds.center;
            // The floor 0.03/scale is in unscaled space, so every side of the collider is at least
            // 0.03 in the world. With scale 3 the local minimum is 0.01.
            hitbox.size = Vector3.Max(bounds.size, Vector3.one * (0.03f / scale));
        }

        /// <summary>
        /// Each call makes two new materials, so every ring owns its own copies.
        /// </summary>
        public static RingModel.Materials MaterialsFor(Shader standard, RingDef def)
        {
            var gold = new Material(standard)
            {
                name = "RoP_gold",
                color = Gold
            };
            // _Metallic and _Glossiness are the Standard shader's metal and smoothness sliders,
            // each from 0 to 1.
            gold.SetFloat("_Metallic", 1f);
            gold.SetFloat("_Glossiness", 0.75f);

            var stone = def.Stone;
            // The stone's base colour is darkened to 60%, so a stone of (1, 0.5, 0) becomes (0.6,
            // 0.3, 0).
            var stoneMaterial = new Material(standard)
            {
                name = "RoP_stone_" + def.Id,
                color = new Color(stone.r * 0.6f, stone.g * 0.6f, stone.b * 0.6f, 1f)
            };
            stoneMaterial.SetFloat("_Metallic", 0f);
            stoneMaterial.SetFloat("_Glossiness", 0.9f);
            // The Standard shader only draws _EmissionColor while the _EMISSION keyword is
            // enabled.
            stoneMaterial.EnableKeyword("_EMISSION");
            // The Eternal ring glows brighter. With a stone of (1, 0.5, 0), its emission is (0.9,
            // 0.45, 0), against (0.55, 0.275, 0) for the other rings.
            float emission = def.Id == RingId.Eternal ? 0.9f : 0.55f;
            stoneMaterial.SetColor("_EmissionColor",
                new Color(stone.r * emission, stone.g * emission, stone.b * emission, 1f));

            return new RingModel.Materials { Metal = gold, Stone = stoneMaterial };
        }

        private static GameObject MakeAura(RingDef def, Shader particles)
        {
            // Rings with an empty Aura name get no aura, as do all rings when no particle shader
            // was found.
            if (particles == null || def.Aura.Length == 0) return null;

            var look = AuraDefs.All.FirstOrDefault(a => a.Key == def.Aura);
            if (look == null)
            {
                RingsPlugin.Log.LogWarning(def.ItemId + ": Aura Rings has no aura named '" +
                                           def.Aura + "'; the ring gives off none.");
                return null;
            }

            // The light is the ring's AuraLight times the EternalLight setting, so a ring with
            // AuraLight 0 always passes 0.
            var aura = AuraBuilder.Build(look, particles, new AuraLook
            {
                Brightness = Settings.AuraBrightness.Value,
                Density = Settings.AuraDensity.Value,
                Light = def.AuraLight * Settings.EternalLight.Value
            });
            aura.AddComponent<AuraAnchor>();
            return aura;
        }

        private static Shader FindParticleShader(out string source)
        {
            // The material on the game's own effects is searched first, and the first renderer
            // material whose shader has the wanted name is used.
            foreach (var name in new[]
            {
                 "vfx_Potion_health_medium", "vfx_Potion_stamina_medium",
                 "vfx_StaffShield", "vfx_GoblinShield", "vfx_Firework_Sparkler"
             })
            {
                var sourcePrefab = PrefabManager.Instance.GetPrefab(name);
                if (!sourcePrefab) continue;

                foreach (var renderer in sourcePrefab.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (var material in renderer.sharedMaterials)
                    {
                        if (material && material.shader &&
                            material.shader.name == AuraBuilder.ShaderName)
                        {
                            source = "material '" + material.name + "' of the game's " + name;
                            return material.shader;
                        }
                    }
                }
            }

            // If no effect has that material, the fallback is any loaded shader with the same name
            // that the current hardware supports. The source text only feeds the log line in
            // AddAll.
            var shader = Resources.FindObjectsOfTypeAll<Shader>()
                .FirstOrDefault(s => s.name == AuraBuilder.ShaderName && s.isSupported);
            source = shader ? "the shaders in memory, by name" : "nowhere";
            return shader;
        }

        public static Shader FindStandardShader()
        {
            var prefab = PrefabManager.Instance.GetPrefab(WornBase);
            if (!prefab) return null;

            var attach = prefab.transform.Find("attach");
            // The crown's renderer under attach is preferred. Without an attach child, any mesh
            // renderer in the prefab is used, inactive ones included.
            var renderer = attach
                ? attach.GetComponentInChildren<MeshRenderer>(true)
                : prefab.GetComponentInChildren<MeshRenderer>(true);

            return renderer && renderer.sharedMaterial ? renderer.sharedMaterial.shader : null;
        }

        private static void SetIcon(ItemDrop.ItemData.SharedData shared, Transform attach, RingDef def)
        {
            // A copy of the model is rendered so that removing its lights leaves the prefab
            // untouched.
            var clone = UnityEngine.Object.Instantiate(attach.gameObject);
            try
            {
                foreach (var light in clone.GetComponentsInChildren<Light>(true))
                    UnityEngine.Object.DestroyImmediate(light.gameObject);
                clone.name = def.ItemId;

                var sprite = RenderManager.Instance.Render(new RenderManager.RenderRequest(clone)
                {
                    Rotation = IconRotation,
                    DistanceMultiplier = 0.9f
                });

                // When rendering fails, m_icons is left as the cloned base item had it.
                if (sprite) shared.m_icons = new[] { sprite };
                else RingsPlugin.Log.LogWarning(def.ItemId + ": the icon could not be rendered.");
            }
            catch (Exception e)
            {
                RingsPlugin.Log.LogWarning(def.ItemId + ": the icon could not be rendered: " + e.Message);
            }
            finally
            {
                // The copy is destroyed in every case, including when rendering throws.
                UnityEngine.Object.DestroyImmediate(clone);
            }
        }

        /// <summary>
        /// PlaceAll can run several times. The Placed flag keeps each ring from being placed twice,
        /// and rings still waiting are tried again on the next call.
        /// </summary>
        public static void PlaceAll()
        {
            int placed = 0, waiting = 0;
            // The why text keeps the reason from the last failed rest-pose lookup and is used only
            // in the summary log.
            string why = "";

            foreach (var built in Built)
            {
                if (built.Placed || built.FingerVisual == null) continue;
                if (!Skeleton.TryGetRestPose(FingerJoint, out var pos, out var rot, out why))
                {
                    waiting++;
                    continue;
                }

                // With the joint's rest pose (pos, rot), this local rotation and position exactly
                // cancel it. Children of FingerVisual then sit as if in the frame the pose was
                // measured in, not in the joint's own frame.
                var inverse = Quaternion.Inverse(rot);
                built.FingerVisual.localRotation = inverse;
                built.FingerVisual.localPosition = inverse * -pos;
                built.FingerVisual.localScale = Vector3.one;
                built.Placed = true;
                placed++;
            }

            if (placed > 0) RingsPlugin.Log.LogInfo(placed + " ring(s) set against " + FingerJoint + ".");

            if (waiting > 0)
            {
                // With a world scene loaded, a failure is reported as an error. Before that it is
                // only logged, and a later call retries.
                if (ZNetScene.instance)
                    RingsPlugin.Log.LogError(waiting + " ring(s) could not be set against " + FingerJoint +
                                             ": " + why + ". They will not show in the right place on the finger.");
                else
                    RingsPlugin.Log.LogInfo(waiting + " ring(s) not set against " + FingerJoint + " yet (" + why +
                                            "); trying again when a world loads.");
            }
        }
    }
}
