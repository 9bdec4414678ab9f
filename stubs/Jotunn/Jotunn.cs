// Stand-in for the Jotunn modding library: the managers, entities and configs the mod calls,
// doing their work on the game stand-in. It is no copy of the library.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        // Holds registered prefabs; inactive, so they do not wake.
        private static GameObject s_root;
        internal static Transform Root
        {
            get
            {
                if (!s_root) { s_root = new GameObject("_JotunnPrefabs"); s_root.SetActive(false); }
                return s_root.transform;
            }
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness)
        {
            EnforceModOnClients = level;
            EnforceSameVersion = strictness;
        }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name;
        public string Description;
    }

    public class LocationConfig
    {
        public Heightmap.Biome Biome;
        public int Quantity;
        public float ExteriorRadius;
        public bool ClearArea;
        public bool Unique;
        public bool RandomRotation;
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab;
        public ItemDrop ItemDrop;

        /// <summary>Clones the game's item <paramref name="baseName"/> and applies the config.</summary>
        public CustomItem(string name, string baseName, ItemConfig config)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (!ItemPrefab) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            if (config.Name != null) ItemDrop.m_itemData.m_shared.m_name = config.Name;
            if (config.Description != null) ItemDrop.m_itemData.m_shared.m_description = config.Description;
        }
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect;
        /// <summary>
        /// The fixReference argument is ignored in this stub, whereas Jotunn uses it to resolve the
        /// mock references in the effect before registering it.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) => StatusEffect = statusEffect;
    }

    public class CustomLocation
    {
        public GameObject Prefab;
        public Location Location;
        public LocationConfig Config;

        /// <summary>
        /// As with status effects, fixReference is ignored here, unlike Jotunn, which resolves mock
        /// references in the location prefab when it is set.
        /// </summary>
        public CustomLocation(GameObject prefab, bool fixReference, LocationConfig config)
        {
            Prefab = prefab;
            Location = prefab.GetComponent<Location>();
            Config = config;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        /// <summary>Raised when the game's ZNetScene has woken with its prefabs.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public void AddPrefab(GameObject prefab)
        {
            _prefabs[prefab.name] = prefab;
            ZNetScene.instance?.AddPrefab(prefab);
        }

        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out var own)) return own;
            return ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Main.Root, false);
            if (addZNetView) prefab.AddComponent<ZNetView>();
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var source = GetPrefab(baseName);
            if (!source) return null;
            var clone = UnityEngine.Object.Instantiate(source, Main.Root);
            clone.name = name;
            return clone;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        /// <summary>Raised each time ObjectDB has woken and the custom items are in it.</summary>
        public static event Action OnItemsRegistered;

        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomStatusEffect> _effects = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem item)
        {
            if (item?.ItemPrefab == null || _items.Exists(i => i.ItemPrefab.name == item.ItemPrefab.name)) return false;
            _items.Add(item);
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect effect)
        {
            _effects.Add(effect);
            return true;
        }

        /// <summary>Puts the custom items and effects into the game's ObjectDB.</summary>
        internal static void Register(ObjectDB db)
        {
            foreach (var item in Instance._items)
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            foreach (var effect in Instance._effects)
                if (!db.m_StatusEffects.Contains(effect.StatusEffect)) db.m_StatusEffects.Add(effect.StatusEffect);
            OnItemsRegistered?.Invoke();
        }
    }

    public class ZoneManager
    {
        public static ZoneManager Instance { get; } = new ZoneManager();
        /// <summary>Raised when the game's ZoneSystem has its own locations.</summary>
        public static event Action OnVanillaLocationsAvailable;

        internal static void RaiseVanillaLocationsAvailable() => OnVanillaLocationsAvailable?.Invoke();

        public GameObject CreateLocationContainer(string name)
        {
            var container = new GameObject(name);
            container.transform.SetParent(Main.Root, false);
            return container;
        }

        public bool AddCustomLocation(CustomLocation location)
        {
            var zones = ZoneSystem.instance;
            // This stub writes the location straight into ZoneSystem and returns false while
            // ZoneSystem is absent. ClearArea and RandomRotation from the config are never copied
            // into the ZoneLocation, although Jotunn carries both over.
            if (zones == null || zones.m_locations.Exists(l => l.m_prefabName == location.Prefab.name)) return false;
            zones.m_locations.Add(new ZoneSystem.ZoneLocation
            {
                m_prefabName = location.Prefab.name,
                m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(location.Prefab),
                m_biome = location.Config.Biome,
                m_quantity = location.Config.Quantity,
                m_exteriorRadius = location.Config.ExteriorRadius,
                m_unique = location.Config.Unique,
            });
            return true;
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        /// <summary>The canvas custom windows go on; made by the host with the game's HUD.</summary>
        public static GameObject CustomGUIFront;
        public static bool InputBlocked;

        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);
        public Font AveriaSerifBold = new Font { name = "AveriaSerifLibre-Bold" };

        /// <summary>
        /// Here this only stores the flag, whereas Jotunn also blocks the player's game input while
        /// it is set.
        /// </summary>
        public static void BlockInput(bool state) => InputBlocked = state;

        // No layout here: anchors, position and size are taken and left unused.
        private static GameObject Element(string name, Transform parent)
        {
            var element = new GameObject(name);
            element.transform.SetParent(parent, false);
            return element;
        }

        /// <summary>
        /// The draggable argument is ignored, and the panel gets a bare Image, unlike Jotunn, which
        /// applies the game's wood panel sprite and can make the window draggable.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            var panel = Element("Woodpanel", parent);
            panel.AddComponent<Image>();
            return panel;
        }

        /// <summary>
        /// The outline, outline colour and content size fitter arguments are ignored, whereas
        /// Jotunn adds the matching Outline and ContentSizeFitter components.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor,
            float width, float height, bool addContentSizeFitter)
        {
            var element = Element("Text", parent);
            var label = element.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            return element;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, float width = 0f, float height = 0f)
        {
            var button = Element("Button", parent);
            button.AddComponent<Image>();
            button.AddComponent<Button>();
            Element("Text", button.transform).AddComponent<Text>().text = text;
            return button;
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public class RenderRequest
        {
            public GameObject Target;
            public Quaternion Rotation = Quaternion.identity;
            public float DistanceMultiplier = 1f;
            public RenderRequest(GameObject target) => Target = target;
        }

        /// <summary>No renderer here: the icon is a blank sprite of the usual size.</summary>
        public Sprite Render(RenderRequest request)
        {
            if (!request.Target) return null;
            return Sprite.Create(new Texture2D(128, 128), new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
        }
    }
}
