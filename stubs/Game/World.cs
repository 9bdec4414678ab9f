// Stand-in for the game's world, network and interface classes: a plain host that lets the
// mod's code run. It is no copy of the game; members are those the mod calls, written from its
// calls. The world is flat ground at Physics.groundLevel, the network a single peer.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public interface IMonoUpdater
{
    void CustomFixedUpdate(float deltaTime);
    void CustomUpdate(float deltaTime, float time);
    void CustomLateUpdate(float deltaTime);
}

public interface IUpdateAI : IMonoUpdater
{
    bool UpdateAI(float deltaTime);
}

public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); }
public interface Hoverable { string GetHoverText(); string GetHoverName(); }

/// <summary>Keeps the updaters that exist and runs them each step through MonoUpdatersExtra.</summary>
public class MonoUpdaters : MonoBehaviour
{
    public static readonly List<IMonoUpdater> s_updaters = new List<IMonoUpdater>();
    public static readonly List<IUpdateAI> s_ais = new List<IUpdateAI>();
    private readonly List<IMonoUpdater> m_container = new List<IMonoUpdater>();
    private readonly List<IUpdateAI> m_aiContainer = new List<IUpdateAI>();

    private void FixedUpdate()
    {
        MonoUpdatersExtra.UpdateAI(m_aiContainer, s_ais, Time.fixedDeltaTime);
        MonoUpdatersExtra.CustomFixedUpdate(m_container, s_updaters, Time.fixedDeltaTime);
    }

    private void Update() => MonoUpdatersExtra.CustomUpdate(m_container, s_updaters, Time.deltaTime, Time.time);
}

/// <summary>An updater that MonoUpdaters runs while it exists; each overrides the steps it takes.</summary>
public abstract class MonoUpdater : MonoBehaviour, IMonoUpdater
{
    protected virtual void Awake() => MonoUpdaters.s_updaters.Add(this);
    protected virtual void OnDestroy() => MonoUpdaters.s_updaters.Remove(this);
    public virtual void CustomFixedUpdate(float deltaTime) { }
    public virtual void CustomUpdate(float deltaTime, float time) { }
    public virtual void CustomLateUpdate(float deltaTime) { }
}

/// <summary>Runs the updaters in the lists the game keeps.</summary>
public static class MonoUpdatersExtra
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateAI(List<IUpdateAI> container, List<IUpdateAI> source, float deltaTime)
    {
        container.AddRange(source);
        foreach (var updater in container) updater.UpdateAI(deltaTime);
        container.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CustomFixedUpdate(List<IMonoUpdater> container, List<IMonoUpdater> source, float deltaTime)
    {
        container.AddRange(source);
        foreach (var updater in container) updater.CustomFixedUpdate(deltaTime);
        container.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CustomUpdate(List<IMonoUpdater> container, List<IMonoUpdater> source, float deltaTime, float time)
    {
        container.AddRange(source);
        foreach (var updater in container) updater.CustomUpdate(deltaTime, time);
        container.Clear();
    }
}

public class BaseAI : MonoBehaviour, IUpdateAI
{
    protected Character m_character;
    protected Character m_targetCreature;
    protected float m_timeSinceHurt = 99f;
    public float m_viewRange = 40f;
    public float m_hearRange = 20f;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        MonoUpdaters.s_ais.Add(this);
    }

    protected virtual void OnDestroy() => MonoUpdaters.s_ais.Remove(this);

    /// <summary>
    /// Only player against non-player counts as enemies here, while the game decides this by
    /// faction.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) => a != b && a.IsPlayer() != b.IsPlayer();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool isAlerted, bool mistVision, Character target)
        => Vector3.Distance(eyePoint, target.GetEyePoint()) < viewRange;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanHearTarget(Transform me, float hearRange, Character target)
        => Vector3.Distance(me.position, target.transform.position) < hearRange;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (var other in Character.GetAllCharacters())
        {
            if (!IsEnemy(m_character, other) || other.IsDead()) continue;
            float distance = Vector3.Distance(transform.position, other.transform.position);
            bool noticed = CanSeeTarget(transform, m_character.GetEyePoint(), m_viewRange, 90f, false, false, other) ||
                           CanHearTarget(transform, m_hearRange, other);
            if (noticed && distance < bestDistance) { best = other; bestDistance = distance; }
        }
        return best;
    }

    public Character GetTargetCreature() => m_targetCreature;

    public virtual bool UpdateAI(float deltaTime)
    {
        m_timeSinceHurt += deltaTime;
        return true;
    }

    public void CustomFixedUpdate(float deltaTime) { }
    public void CustomUpdate(float deltaTime, float time) { }
    public void CustomLateUpdate(float deltaTime) { }
}

public class MonsterAI : BaseAI
{
    public bool m_sleeping;
    public float m_attackDamage = 20f;
    private float m_attackTimer;
    private bool m_despawnInDay;

    public override bool UpdateAI(float deltaTime)
    {
        base.UpdateAI(deltaTime);
        UpdateSleep(deltaTime);
        if (m_sleeping) return true;
        UpdateTarget(deltaTime);
        var dir = m_targetCreature ? (m_targetCreature.transform.position - transform.position) : Vector3.zero;
        dir.y = 0f;
        m_character.SetMoveDir(dir.magnitude > 2f ? dir.normalized : Vector3.zero);
        // Strikes its target within reach every two seconds, unless staggered.
        m_attackTimer -= deltaTime;
        if (m_targetCreature && dir.magnitude < 2.5f && m_attackTimer <= 0f && !m_character.IsStaggering())
        {
            m_attackTimer = 2f;
            var hit = new HitData { m_point = m_targetCreature.GetCenterPoint(), m_dir = dir.normalized };
            hit.m_damage.m_blunt = m_attackDamage;
            hit.SetAttacker(m_character);
            m_targetCreature.Damage(hit);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(float dt)
    {
        if (m_targetCreature && !m_targetCreature.IsDead()) return;
        m_targetCreature = FindEnemy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSleep(float dt)
    {
        // Wakes when a player not in ghost mode comes within hearing.
        foreach (Character player in Player.GetAllPlayers())
            if (m_sleeping && !player.InGhostMode() && CanHearTarget(transform, m_hearRange, player)) m_sleeping = false;
    }
}

public class Projectile : MonoBehaviour
{
    public float m_gravity;
    public float m_ttl = 4f;
    public float m_aoe;
    public HitData.DamageTypes m_damage;
    public GameObject m_spawnOnHit;
    public EffectList m_hitEffects = new EffectList();
    private Vector3 m_vel;
    private Character m_owner;
    private HitData m_originalHitData;
    private bool m_didHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        if (hitData != null) m_damage = hitData.m_damage;
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    /// <summary>Flies, falls, and on reaching a character or the ground deals its hit there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * m_gravity * dt;
        transform.position += m_vel * dt;
        m_ttl -= dt;
        Character hit = null;
        foreach (var c in Character.GetAllCharacters())
            if (c != m_owner && Vector3.Distance(c.GetCenterPoint(), transform.position) < 1f + m_aoe) hit = c;
        if (hit == null && transform.position.y > Physics.groundLevel && m_ttl > 0f) return;
        m_didHit = true;
        if (hit && m_originalHitData != null)
        {
            m_originalHitData.m_point = transform.position;
            m_originalHitData.m_dir = m_vel.normalized;
            m_originalHitData.SetAttacker(m_owner);
            m_originalHitData.m_damage = m_damage;
            hit.Damage(m_originalHitData);
        }
        m_hitEffects.Create(transform.position, transform.rotation);
        if (m_spawnOnHit) Instantiate(m_spawnOnHit, transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }

    public Vector3 GetVelocity() => m_vel;
}

/// <summary>An area that hurts the characters inside it once a second while it lasts.</summary>
public class Aoe : MonoUpdater
{
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public HitData.DamageTypes m_damage;
    private float m_hitTimer;

    public override void CustomFixedUpdate(float deltaTime)
    {
        m_ttl -= deltaTime;
        m_hitTimer -= deltaTime;
        if (m_hitTimer <= 0f)
        {
            m_hitTimer = 1f;
            var inside = new List<Character>();
            Character.GetCharactersInRange(transform.position, m_radius, inside);
            foreach (var c in inside) c.Damage(new HitData { m_damage = m_damage, m_point = c.GetCenterPoint() });
        }
        if (m_ttl <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>Swims or flies ahead at its speed.</summary>
public class Fish : MonoUpdater
{
    public float m_speed = 1f;
    public override void CustomFixedUpdate(float deltaTime) => transform.position += transform.forward * m_speed * deltaTime;
}

public class RandomFlyingBird : Fish { }

/// <summary>Rises at its speed.</summary>
public class Smoke : MonoUpdater
{
    public float m_speed = 1f;
    public override void CustomUpdate(float deltaTime, float time) => transform.position += Vector3.up * m_speed * deltaTime;
}

public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }

public static class Utils
{
    /// <summary>The first transform of that name below the root, searched depth first.</summary>
    public static Transform FindChild(Transform root, string name)
    {
        foreach (Transform child in root)
        {
            if (child.name == name) return child;
            var found = FindChild(child, name);
            if (found) return found;
        }
        return null;
    }

    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    /// <summary>The camera of this client; the host has none unless it makes one.</summary>
    public static Camera GetMainCamera() => GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : null;
}

/// <summary>Replaces each $token that has a translation.</summary>
public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        foreach (var pair in m_translations) text = text.Replace("$" + pair.Key, pair.Value);
        return text;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public GameObject m_playerPrefab;
    private void Awake() => instance = this;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_playerPrefab;
    private void Awake() => instance = this;
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public bool HasEffects()
    {
        foreach (var effect in m_effectPrefabs) if (effect.m_enabled && effect.m_prefab) return true;
        return false;
    }

    /// <summary>
    /// The variant and parent ID are ignored, so every enabled effect with a prefab is made each
    /// time.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID parentId = default)
    {
        var made = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || !effect.m_prefab) continue;
            var instance = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent) instance.transform.SetParent(baseParent, true);
            instance.transform.localScale *= scale;
            made.Add(instance);
        }
        return made.ToArray();
    }
}

public class ParticleMist : MonoBehaviour
{
    private ParticleSystem m_ps;
    private void Awake() => m_ps = GetComponent<ParticleSystem>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class WaterVolume : MonoBehaviour
{
    private static float s_waterTime;
    public MeshRenderer m_waterSurface;

    private void Update()
    {
        s_waterTime += Time.deltaTime;
        UpdateMaterials();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMaterials()
    {
        if (m_waterSurface && m_waterSurface.sharedMaterial) m_waterSurface.sharedMaterial.SetFloat("_WaterTime", s_waterTime);
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

/// <summary>
/// A plain world: the biomes lie in sectors round the middle, the ground is level, and the ash
/// lands are lava with dry islands 80 m apart.
/// </summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    private static readonly Heightmap.Biome[] s_sectors =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
    };
    private readonly int m_seed;

    public WorldGenerator(int seed) => m_seed = seed;
    public int GetSeed() => m_seed;

    /// <summary>
    /// The ocean level and waterAlwaysOcean arguments are ignored, so the sector layout alone
    /// decides the biome. For example, any point within 300 m of the centre is Meadows.
    /// </summary>
    public Heightmap.Biome GetBiome(float x, float z, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        if (x * x + z * z < 300f * 300f) return Heightmap.Biome.Meadows;
        float angle = Mathf.Atan2(z, x) + Mathf.PI;
        int sector = (int)(angle / (Mathf.PI * 2f) * s_sectors.Length) % s_sectors.Length;
        return s_sectors[sector];
    }

    public float GetHeight(float x, float z, out Color mask)
    {
        mask = new Color(0f, 0f, 0f, 0f);
        if (GetBiome(x, z) == Heightmap.Biome.AshLands)
        {
            float dx = x - Mathf.Round(x / 80f) * 80f, dz = z - Mathf.Round(z / 80f) * 80f;
            if (dx * dx + dz * dz > 14f * 14f) mask.a = 1f;
        }
        return Physics.groundLevel;
    }
}

public class Location : MonoBehaviour
{
    public float m_exteriorRadius = 10f;
    public bool m_noBuild = true;
    public bool m_clearArea = true;
    public string m_discoverLabel = "";
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => x * 65536 + y;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = -10f; // the sea lies below the flat ground
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public bool LocationsGenerated { get; private set; }
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();

    public class ZoneLocation
    {
        public string m_prefabName = "";
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public int m_quantity;
        public float m_exteriorRadius;
        public bool m_unique;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    private void Awake() => instance = this;

    /// <summary>Generation places each location its quantity of times; those of none stay out.</summary>
    private void Start()
    {
        Jotunn.Managers.ZoneManager.RaiseVanillaLocationsAvailable();
        LocationsGenerated = true;
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * 64f, 0f, zone.y * 64f);

    public bool ZoneHasLocation(Vector2s zone) => m_locationInstances.ContainsKey(zone);

    private bool IsZoneGenerated(Vector2s zone) => m_generatedZones.Contains(zone);

    /// <summary>
    /// This always reports solid ground at Physics.groundLevel, where the game can find no solid
    /// surface and return false.
    /// </summary>
    public bool GetSolidHeight(Vector3 point, out float height)
    {
        height = Physics.groundLevel;
        return true;
    }

    /// <summary>Builds the named location at once: its children are made where it stands.</summary>
    public bool SpawnLocationMidGame(string name, Vector3 point, out Vector3 placedAt)
    {
        placedAt = point;
        var location = m_locations.Find(l => l.m_prefabName == name);
        var zone = GetZone(point);
        if (location == null || ZoneHasLocation(zone)) return false;
        placedAt = new Vector3(point.x, Physics.groundLevel, point.z);
        foreach (Transform child in location.m_prefab.Asset.transform)
        {
            var prefab = ZNetScene.instance.GetPrefab(child.name);
            if (prefab) Instantiate(prefab, placedAt + child.localPosition, child.localRotation);
        }
        m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = placedAt, m_placed = true };
        m_generatedZones.Add(zone);
        return true;
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_minLevel = 1, m_maxLevel = 1;
    public float m_levelupChance;
    public float m_respawnTimeMinuts = 20f;
    public float m_triggerDistance = 60f;
    public bool m_spawnAtDay = true, m_spawnAtNight = true, m_spawnInPlayerBase, m_setPatrolSpawnPoint;
    private bool m_spawned;

    /// <summary>Spawns its creature once a player comes within the trigger distance.</summary>
    private void Update()
    {
        if (m_spawned || !m_creaturePrefab) return;
        foreach (var player in Player.GetAllPlayers())
        {
            if (Vector3.Distance(player.transform.position, transform.position) > m_triggerDistance) continue;
            m_spawned = true;
            var creature = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
            creature.GetComponent<Character>().SetLevel(m_minLevel);
            return;
        }
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    private bool m_skipTime;
    private double m_skipToTime;
    private double m_timeSkipSpeed = 1.0;
    public string m_forceEnv = "";
    public string m_currentEnv = "Clear";

    private void Awake() => instance = this;

    public static bool IsDay()
    {
        if (ZNet.instance == null || instance == null) return true;
        double fraction = ZNet.instance.GetTimeSeconds() % instance.m_dayLengthSec / instance.m_dayLengthSec;
        // Morning comes at 0.15 of the day and evening at 0.85.
        return fraction >= 0.15 && fraction < 0.85;
    }

    public bool IsTimeSkipping() => m_skipTime;
    public void SetForceEnvironment(string env) => m_forceEnv = env;
    public string GetCurrentEnvironment() => m_forceEnv != "" ? m_forceEnv : m_currentEnv;

    private void Update()
    {
        if (!m_skipTime) return;
        double now = ZNet.instance.GetTimeSeconds() + Time.deltaTime * m_timeSkipSpeed;
        if (now >= m_skipToTime) { now = m_skipToTime; m_skipTime = false; }
        ZNet.instance.SetNetTime(now);
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public readonly List<(Vector3 position, PinType type, string name)> m_pins = new List<(Vector3, PinType, string)>();

    private void Awake() => instance = this;

    /// <summary>Pins a location once; false when it is pinned already.</summary>
    public bool DiscoverLocation(Vector3 position, PinType type, string name, bool showMap)
    {
        if (m_pins.Exists(p => Vector3.Distance(p.position, position) < 1f)) return false;
        m_pins.Add((position, type, name));
        return true;
    }
}
