// Stand-in for the game's characters, items and status effects: a plain host that lets the
// mod's code run. It is no copy of the game; members are those the mod calls, written from
// its calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoUpdater
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 100f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_jumpForce = 8f;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Vector3 m_moveDir;
    protected bool m_run;
    protected Quaternion m_lookYaw = Quaternion.identity;
    protected Vector3 m_lookDir = Vector3.forward;
    protected float m_stamina = 100f;
    protected GameObject m_visual;
    protected LODGroup m_lodGroup;
    protected float m_lastGroundTouch;
    protected float m_maxAirAltitude;
    /// <summary>Set by the motion step, so a landing is charged before IsOnGround reports it.</summary>
    protected bool m_groundContact = true;
    protected SEMan m_seman;
    protected int m_level = 1;
    protected bool m_swimming;
    protected Vector3 m_pushVelocity;
    protected float m_staggerTimer;

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (var c in s_characters)
            if (Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    protected override void Awake()
    {
        base.Awake();
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan(this, m_nview);
        var visual = transform.Find("Visual");
        if (visual) m_visual = visual.gameObject;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_characters.Remove(this);
    }

    public override void CustomFixedUpdate(float dt)
    {
        m_seman.Update(dt);
        UpdateMotion(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        m_groundContact = transform.position.y <= Physics.groundLevel + 0.05f;
        if (IsSwimming()) UpdateSwimming(dt);
        else UpdateWalking(dt);
        UpdateEyeRotation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        float speed = IsStaggering() ? 0f : m_run ? m_runSpeed : m_speed;
        m_staggerTimer -= dt;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        if (m_body)
        {
            // Walking falls under gravity; the push fades at a rate that carries the body half its
            // starting speed in metres.
            m_body.useGravity = true;
            var v = m_moveDir * speed + m_pushVelocity;
            m_pushVelocity *= Mathf.Exp(-2f * dt);
            float maxFall = float.MaxValue;
            m_seman.ModifyMaxFallSpeed(ref maxFall);
            m_body.linearVelocity = new Vector3(v.x, Mathf.Max(m_body.linearVelocity.y, -maxFall), v.z);
        }
        if (m_groundContact)
        {
            // A player's fall ends on landing: its height is the fall damage the effects may change.
            float fall = m_maxAirAltitude - transform.position.y;
            if (IsPlayer() && m_lastGroundTouch > 0.1f && fall > 4f)
            {
                float damage = (fall - 4f) * 8f;
                m_seman.ModifyFallDamage(damage, ref damage);
                m_health -= damage;
            }
            m_lastGroundTouch = 0f;
            m_maxAirAltitude = transform.position.y;
        }
        else
        {
            m_lastGroundTouch += dt;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, transform.position.y);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSwimming(float dt)
    {
        if (m_body) m_body.linearVelocity = m_moveDir * m_speed * 0.5f;
        m_maxAirAltitude = transform.position.y;
    }

    /// <summary>
    /// This does nothing in this stub, while the game turns the eye transform toward the look
    /// direction.
    /// </summary>
    protected void UpdateEyeRotation() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        m_seman.OnDamaged(hit, hit.GetAttacker());
        m_health -= hit.GetTotalDamage();
        // A push is a speed that fades; a hit heavy for the body's health staggers it for a second.
        if (hit.m_pushForce > 0f) m_pushVelocity += hit.m_dir * hit.m_pushForce / GetMass();
        if (hit.m_staggerMultiplier * (hit.GetTotalDamage() + hit.m_pushForce) > m_health) m_staggerTimer = 1f;
        if (m_health <= 0f) { m_health = 0f; OnDeath(); }
    }

    /// <summary>
    /// m_defeatSetGlobalKey is never set here and no death effects play, while the game sets that
    /// global key when the creature dies.
    /// </summary>
    protected virtual void OnDeath()
    {
        var drop = GetComponent<CharacterDrop>();
        if (drop) drop.DropAll(transform.position);
        ZNetScene.instance.Destroy(gameObject);
    }

    public bool IsDead() => m_health <= 0f;
    public bool IsOwner() => m_nview == null || m_nview.IsOwner();
    public bool IsBoss() => m_boss;
    public virtual bool IsPlayer() => false;
    public bool IsOnGround() => m_groundContact;
    public bool IsSwimming() => m_swimming;
    /// <summary>
    /// This is a fixed 0.5 here, while the game reads the radius of the character's capsule
    /// collider.
    /// </summary>
    public float GetRadius() => 0.5f;
    public float GetMass() => m_body ? m_body.mass : 50f;
    /// <summary>
    /// These are fixed offsets from the feet here, 1 m for the centre and 1.7 m for the eye, while
    /// the game uses the collider's centre and the eye transform.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.7f;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir)
    {
        m_lookDir = dir.normalized;
        if (dir.x != 0f || dir.z != 0f) m_lookYaw = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z));
    }
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public CapsuleCollider GetCollider() => GetComponent<CapsuleCollider>();
    public ZDOID GetZDOID() => m_nview ? m_nview.GetZDO().m_uid : default;
    public int GetLevel() => m_level;
    public void SetLevel(int level) => m_level = level;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void SetSwimming(bool swimming) => m_swimming = swimming;
    public float GetHealth() => m_health;
    /// <summary>
    /// This is always false in this stub, while the game reads the character's PvP flag.
    /// </summary>
    public virtual bool IsPVPEnabled() => false;
    public virtual bool IsTeleporting() => false;
    public virtual bool IsEncumbered() => false;
    public virtual bool InGhostMode() => false;
    public virtual bool IsDebugFlying() => false;
    public virtual bool IsAttached() => false;
    public virtual bool IsStaggering() => m_staggerTimer > 0f;
    public virtual bool IsBlocking() => false;
    public virtual bool InDodge() => false;
    public virtual bool InAttack() => false;
    public virtual bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public virtual void UseStamina(float amount) => m_stamina = Mathf.Max(0f, m_stamina - amount);
    public float GetStamina() => m_stamina;

    /// <summary>Leaps from the ground, as far as the status effects let it.</summary>
    public void Jump()
    {
        if (!IsOnGround() || !m_body) return;
        var jump = Vector3.up * m_jumpForce;
        m_seman.ModifyJump(jump, ref jump);
        m_body.linearVelocity += jump;
    }
    public virtual void AddNoise(float range) { }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;
    protected bool m_handItemsHidden;
    protected float m_attackTime;

    public override bool InAttack() => m_currentAttack != null;

    /// <summary>Advances the attack by animation time: it strikes at half a second and ends at one.</summary>
    public void UpdateAttack(float animationTime)
    {
        if (m_currentAttack == null) return;
        float before = m_attackTime;
        m_attackTime += animationTime;
        if (before < 0.5f && m_attackTime >= 0.5f) m_currentAttack.OnAttackTrigger();
        if (m_attackTime >= 1f) m_currentAttack = null;
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Wears a Utility item or takes another in the right hand, with its equip effect.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        // There are only two slots here, the utility slot and the right hand, while the game also
        // has left hand, helmet, chest, legs, shoulder and ammo slots and picks one by item type.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility)
        {
            if (m_utilityItem != null) UnequipItem(m_utilityItem);
            m_utilityItem = item;
        }
        else
        {
            if (m_rightItem != null) UnequipItem(m_rightItem);
            m_rightItem = item;
        }
        item.m_equipped = true;
        GetComponent<VisEquipment>()?.SetItem(Slot(item), item.m_dropPrefab);
        if (item.m_shared.m_equipStatusEffect) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.m_equipped) return;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_rightItem == item) m_rightItem = null;
        item.m_equipped = false;
        GetComponent<VisEquipment>()?.SetItem(Slot(item), null);
        if (item.m_shared.m_equipStatusEffect) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash());
    }

    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    private static string Slot(ItemDrop.ItemData item) => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility ? "utility" : "right";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        // onlyRightHand and animation are ignored and only the right hand is hidden here, while
        // the game hides the left hand too unless told to hide only the right.
        if (m_handItemsHidden || m_rightItem == null) return false;
        m_handItemsHidden = true;
        GetComponent<VisEquipment>()?.SetItem("right", null);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (!m_handItemsHidden) return;
        m_handItemsHidden = false;
        if (m_rightItem != null) GetComponent<VisEquipment>()?.SetItem("right", m_rightItem.m_dropPrefab);
    }

    /// <summary>Starts the right hand's attack, which triggers at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_rightItem == null || IsDead() || InAttack()) return false;
        m_currentAttackIsSecondary = secondaryAttack;
        m_currentAttack = (secondaryAttack ? m_rightItem.m_shared.m_secondaryAttack : m_rightItem.m_shared.m_attack).Clone();
        m_currentAttack.Start(this, m_rightItem);
        m_attackTime = 0f;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public string m_playerName = "Player";
    public EffectList m_dodgeEffects = new EffectList();
    public readonly List<string> m_messages = new List<string>();

    public static List<Player> GetAllPlayers() => s_players;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (this != m_localPlayer) return;
        // Auto-pickup: items lying within 2 m go into the inventory.
        foreach (var drop in FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (drop.m_itemData.m_dropPrefab && Vector3.Distance(drop.transform.position, transform.position) < 2f &&
                GetInventory().AddItem(drop.m_itemData.m_dropPrefab, drop.m_itemData.m_stack)) Destroy(drop.gameObject);
        if (!TakeInput()) return;
        if (ZInput.GetButton("Attack")) StartAttack(null, false);
        if (ZInput.GetButton("SecondaryAttack")) StartAttack(null, true);
        if (ZInput.GetButton("Jump")) Jump();
        // R, the game's key for hiding and showing the hand items.
        if (ZInput.GetKeyDown(KeyCode.R)) { if (m_handItemsHidden) ShowHandItems(); else HideHandItems(); }
        m_run = ZInput.GetKey(KeyCode.LeftShift);
        if (ZInput.GetButton("Use")) Near<Interactable>(3f)?.Interact(this, false, false);
    }

    /// <summary>The nearest component of type T within reach, as the player's hover finds it.</summary>
    public T Near<T>(float reach) where T : class => FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
        .Where(c => c is T && Vector3.Distance(c.transform.position, transform.position) <= reach)
        .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault() as T;

    private bool TakeInput() => !Jotunn.Managers.GUIManager.InputBlocked;

    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(msg);
        MessageHud.instance?.ShowMessage(type, msg);
    }

    /// <summary>
    /// This only zeroes the health here, while the game's player death also leaves a tombstone
    /// holding the inventory.
    /// </summary>
    protected override void OnDeath() => m_health = 0f;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable }

        public GameObject m_dropPrefab;
        public bool m_equipped;
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_equipped = false;
            return copy;
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public float m_armor, m_armorPerLevel, m_weight = 1f;
            public int m_maxQuality = 1, m_maxStackSize = 1, m_value;
            public bool m_useDurability, m_teleportable = true;
            public StatusEffect m_setStatusEffect, m_equipStatusEffect;
            public string m_setName = "";
            public Sprite[] m_icons = new Sprite[0];
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Adds a copy of the prefab's item, or grows a stack of it.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        // This never merges into a stack already held and never runs out of room here, while the
        // game's inventory fills matching stacks first and refuses an item when its grid is full.
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public string m_stopMessage = "";
    public Sprite m_icon;
    public bool m_cooldownIcon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    protected Character m_character;
    protected float m_time;
    private GameObject[] m_startEffectInstances = new GameObject[0];

    public int NameHash() => name.GetStableHashCode();

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_startEffectInstances = m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public float GetRemaningTime() => m_ttl - m_time;
    public void ResetTime() => m_time = 0f;
    public virtual void Stop()
    {
        foreach (var instance in m_startEffectInstances) if (instance) Destroy(instance);
        if (!string.IsNullOrEmpty(m_stopMessage)) m_character?.Message(MessageHud.MessageType.TopLeft, m_stopMessage);
    }
    public virtual void OnDestroy() { }
    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(m_ttl - m_time).ToString() : "";
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyMaxFallSpeed(ref float speed) { }
    /// <summary>A copy under the same name, so it is found by the same hash.</summary>
    public StatusEffect CreateCopy()
    {
        var copy = Instantiate(this);
        copy.name = name;
        return copy;
    }
}

public class SE_Stats : StatusEffect
{
    public float m_fallDamageModifier;
    public float m_maxMaxFallSpeed;
    public float m_speedModifier;
    public float m_jumpModifier;

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed += baseSpeed * m_speedModifier;
    public override void ModifyFallDamage(float baseDamage, ref float damage) => damage += baseDamage * m_fallDamageModifier;
    public override void ModifyMaxFallSpeed(ref float speed) { if (m_maxMaxFallSpeed > 0f) speed = Mathf.Min(speed, m_maxMaxFallSpeed); }
}

public class SEMan
{
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview) => m_character = character;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        var have = GetStatusEffect(statusEffect.NameHash());
        if (have != null && resetTime) have.ResetTime();
        if (have != null) return have;
        var copy = statusEffect.CreateCopy();
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        var effect = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return effect ? AddStatusEffect(effect, resetTime) : null;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var effect = GetStatusEffect(nameHash);
        if (effect == null) return false;
        m_statusEffects.Remove(effect);
        effect.Stop();
        effect.OnDestroy();
        return true;
    }

    public bool RemoveStatusEffect(StatusEffect effect, bool quiet = false) => RemoveStatusEffect(effect.NameHash(), quiet);

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(e => e.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public void Update(float dt)
    {
        foreach (var effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) RemoveStatusEffect(effect.NameHash());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (var effect in m_statusEffects) effect.ModifySpeed(baseSpeed, ref speed, m_character, dir);
    }

    public void ModifyJump(Vector3 baseJump, ref Vector3 jump)
    {
        foreach (var effect in m_statusEffects) effect.ModifyJump(baseJump, ref jump);
    }

    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        foreach (var effect in m_statusEffects) effect.ModifyFallDamage(baseDamage, ref damage);
    }

    public void ModifyMaxFallSpeed(ref float speed)
    {
        foreach (var effect in m_statusEffects) effect.ModifyMaxFallSpeed(ref speed);
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (var effect in m_statusEffects.ToArray()) effect.OnDamaged(hit, attacker);
    }
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public bool m_dodgeable, m_blockable, m_ranged;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public static class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows }
}

public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina, m_attackEitr, m_attackHealth;
    public GameObject m_attackProjectile;
    protected Humanoid m_character;
    protected ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    public void Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
    }

    /// <summary>Fires the attack's projectile from the attacker's eyes, along its look.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        // Only projectile attacks do anything here, at a fixed 20 m/s along the look, while the
        // game's attacks also strike in melee and take their projectile speed from the attack.
        if (!m_attackProjectile) return;
        var shot = UnityEngine.Object.Instantiate(m_attackProjectile, m_character.GetEyePoint(), Quaternion.identity);
        var projectile = shot.GetComponent<Projectile>();
        if (projectile) projectile.Setup(m_character, m_character.GetLookDir() * 20f, -1f, new HitData { m_damage = m_weapon.m_shared.m_damages }, m_weapon, null);
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer, m_levelMultiplier = true, m_dontScale;
    }

    public void DropAll(Vector3 at)
    {
        // One of each prefab is dropped here, ignoring chance, amounts, level scaling and
        // one-per-player, while the game rolls each drop.
        foreach (var drop in m_drops)
            if (drop.m_prefab) Instantiate(drop.m_prefab, at + Vector3.up * 0.5f, Quaternion.identity);
    }
}

/// <summary>Plays the character's animation: its attack runs by the animator's speed.</summary>
public class CharacterAnimEvent : MonoUpdater
{
    private Character m_character;
    private Animator m_animator;

    protected override void Awake()
    {
        base.Awake();
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CustomFixedUpdate(float deltaTime) => (m_character as Humanoid)?.UpdateAttack(deltaTime * m_animator.speed);
}

public class SE_Shield : StatusEffect
{
    public EffectList m_hitEffects = new EffectList(), m_breakEffects = new EffectList();
}

/// <summary>Dresses the body: an item's "attach_bone" children go on those bones, a held item's "attach" in the right hand.</summary>
public class VisEquipment : MonoBehaviour
{
    public int m_modelIndex;
    public readonly Dictionary<string, List<GameObject>> m_worn = new Dictionary<string, List<GameObject>>();
    public int GetModelIndex() => m_modelIndex;

    public void SetItem(string slot, GameObject prefab)
    {
        if (m_worn.TryGetValue(slot, out var old)) foreach (var instance in old) Destroy(instance);
        m_worn[slot] = new List<GameObject>();
        if (!prefab) return;
        foreach (Transform child in prefab.transform)
        {
            var bone = child.name.StartsWith("attach_") ? Utils.FindChild(transform, child.name.Substring(7))
                : child.name == "attach" && slot == "right" ? Utils.FindChild(transform, "RightHand") : null;
            if (!bone) continue;
            var instance = Instantiate(child.gameObject, bone, false);
            instance.SetActive(true);
            m_worn[slot].Add(instance);
        }
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public static int GetHash(string name) => name.GetStableHashCode();
    /// <summary>
    /// This only stores the value here, while the game also sets it on the animator and syncs it
    /// through the network.
    /// </summary>
    public void SetFloat(int hash, float value) => m_floats[hash] = value;
}
