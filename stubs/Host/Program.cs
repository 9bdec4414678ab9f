// The start: a host example, no game. It does the loader's and the game's part for the mod: it
// makes a small world with a local Player, loads the plug-in as BepInEx does, fires what the game
// and Jotunn fire, then runs frames and reads a script from stdin (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

public static class Host
{
    private const float Frame = 1f / 50f;
    private static Transform s_prefabs;
    private static Terminal s_terminal;
    private static readonly HashSet<int> s_bolts = new HashSet<int>();

    public static int Main(string[] args)
    {
        Run(Console.In, Console.Out);
        return 0;
    }

    /// <summary>Starts the world and the plug-in, then runs each line of the script.</summary>
    public static void Run(TextReader script, TextWriter output)
    {
        Console.SetOut(output);
        Directory.CreateDirectory(Paths.ConfigPath);
        // A game client with a screen, though nothing is drawn.
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
        s_prefabs = new GameObject("Prefabs").transform;
        s_prefabs.gameObject.SetActive(false);

        // The loader: each BaseUnityPlugin of the mod's assembly becomes a component and wakes.
        var mod = Assembly.Load("RingsOfPower");
        var loader = new GameObject("BepInEx_Manager");
        // Unlike BepInEx, which orders plug-ins by their declared dependencies and skips any whose
        // dependency or process checks fail, this loader adds every BepInPlugin type of the one
        // named assembly in the order reflection returns them, with no checks.
        foreach (var type in mod.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            loader.AddComponent(type);

        // The game: its managers, its prefabs, then the world and the local player.
        WorldGenerator.instance = new WorldGenerator(1);
        Physics.ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") }.AddComponent<BoxCollider>();
        ZRoutedRpc.instance = new ZRoutedRpc();
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        foreach (var type in new[] { typeof(ZNet), typeof(EnvMan), typeof(Minimap), typeof(MessageHud), typeof(Hud), typeof(GameCamera), typeof(MonoUpdaters), typeof(Game) })
            main.AddComponent(type);
        var scene = main.AddComponent<ZNetScene>();
        var staff = Item("StaffFireball");
        var fireball = Shot("staff_fireball_projectile");
        staff.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile = fireball;
        scene.m_prefabs.AddRange(new[] { Item("HelmetRootCrown"), Item("Wishbone"), staff, fireball, Shot("projectile_meteor"), Creature("Player") });
        // The game's effects the mod plays; the potion's glow carries the particle shader.
        foreach (var name in new[] { "vfx_Potion_health_medium", "vfx_sledge_iron_hit", "sfx_sledge_iron_hit", "fx_DvergerMage_Nova_ring",
            "fx_GP_Activation", "sfx_thunder", "sfx_staff_lightning_fire", "fx_chainlightning_hit", "sfx_staff_trollstav_meteorite", "vfx_StaffShield", "vfx_Frosted" })
            scene.m_prefabs.Add(Prefab(name));
        GameObject Named(string name) => scene.m_prefabs.Find(p => p.name == name);
        var glow = Named("vfx_Potion_health_medium");
        glow.AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit2"));
        foreach (var name in new[] { "gd_king", "Abomination", "SeekerBrute", "StoneGolem", "GoblinBrute", "FallenValkyrie", "TrollFrost", "Wraith", "Hatchling", "Gjall", "Eikthyr", "Deathsquito", "Greydwarf" })
            scene.m_prefabs.Add(Creature(name));
        main.GetComponent<Game>().m_playerPrefab = Named("Player");
        var db = main.AddComponent<ObjectDB>();
        db.m_items.AddRange(scene.m_prefabs.Where(p => p.GetComponent<ItemDrop>()));
        db.m_StatusEffects.Add(Status<SE_Shield>("Staff_shield", Named("vfx_StaffShield")));
        db.m_StatusEffects.Add(Status<StatusEffect>("Frost", Named("vfx_Frosted")));
        main.SetActive(true);
        main.AddComponent<ZoneSystem>();
        // The terminal wakes with its commands (Terminal.InitTerminal), as in the game.
        s_terminal = main.AddComponent<Terminal>();
        Jotunn.Managers.GUIManager.CustomGUIFront = new GameObject("CustomGUIFront");
        var water = new GameObject("Water").AddComponent<WaterVolume>();
        water.m_waterSurface = new GameObject("WaterSurface").AddComponent<MeshRenderer>();
        water.m_waterSurface.sharedMaterial = new Material(Shader.Find("Custom/Water"));
        var mist = new GameObject("Mist", typeof(ParticleSystem), typeof(ParticleMist)).GetComponent<ParticleSystem>();
        mist.emission.enabled = true;
        mist.Play();
        Player.m_localPlayer = UnityEngine.Object.Instantiate(main.GetComponent<Game>().m_playerPrefab, Vector3.zero, Quaternion.identity).GetComponent<Player>();
        Engine.Frame(Frame);
        Flush();

        string line;
        while ((line = script.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            Step(line);
            Flush();
        }
    }

    private static void Step(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var player = Player.m_localPlayer;
        switch (words[0])
        {
            case "press":
                var key = Key(words[1]);
                ZInput.s_keys.Add(key);
                ZInput.s_pressed.Add(key);
                Engine.Frame(Frame);
                ZInput.s_pressed.Remove(key);
                ZInput.s_keys.Remove(key);
                Engine.Frame(Frame);
                break;
            case "hold": ZInput.s_keys.Add(Key(words[1])); break;
            case "release": ZInput.s_keys.Remove(Key(words[1])); break;
            case "button": ZInput.s_buttons.Add(words[1]); Engine.Frame(Frame); ZInput.s_buttons.Remove(words[1]); break;
            case "equip":
            case "unequip":
                var item = player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab && i.m_dropPrefab.name == words[1]);
                if (item == null) Console.WriteLine("no " + words[1] + " in the inventory");
                else if (words[0] == "equip") player.EquipItem(item);
                else player.UnequipItem(item);
                break;
            case "spawn":
                var prefab = ZNetScene.instance.GetPrefab(words[1]);
                if (prefab) UnityEngine.Object.Instantiate(prefab, new Vector3(float.Parse(words[2]), 0f, float.Parse(words[3])), Quaternion.identity);
                else Console.WriteLine("no prefab " + words[1]);
                break;
            case "aim":
                float down = float.Parse(words[1]) * Mathf.Deg2Rad, yaw = float.Parse(words[2]) * Mathf.Deg2Rad;
                player.SetLookDir(new Vector3(Mathf.Cos(down) * Mathf.Sin(yaw), -Mathf.Sin(down), Mathf.Cos(down) * Mathf.Cos(yaw)));
                break;
            case "move": player.SetMoveDir(new Vector3(float.Parse(words[1]), 0f, float.Parse(words[2]))); break;
            case "wait":
                for (float t = 0f; t < float.Parse(words[1]); t += Frame)
                {
                    Engine.Frame(Frame);
                    // Each lightning bolt drawn is counted once, for the next look.
                    foreach (var bolt in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Where(l => l.name == "RoP_Bolt"))
                        s_bolts.Add(bolt.GetInstanceID());
                }
                break;
            case "look": Look(player); break;
            case "click":
                var label = line.Substring(6);
                var button = Labels().FirstOrDefault(t => t.text == label)?.GetComponentInParent<UnityEngine.UI.Button>();
                if (button) button.onClick.Invoke();
                else Console.WriteLine("no button " + label);
                break;
            default: s_terminal.TryRunCommand(line); break;
        }
    }

    private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    private static void Look(Player player)
    {
        var forced = EnvMan.instance.m_forceEnv != "" ? " (forced)" : "";
        Console.WriteLine($"time {ZNet.instance.GetTimeSeconds():0.0} day {EnvMan.IsDay()} weather {EnvMan.instance.GetCurrentEnvironment()}{forced}");
        foreach (var water in UnityEngine.Object.FindObjectsByType<WaterVolume>(FindObjectsSortMode.None))
            Console.WriteLine($"water waves at {water.m_waterSurface.material.GetFloat("_WaterTime"):0.00} s");
        foreach (var mist in UnityEngine.Object.FindObjectsByType<ParticleMist>(FindObjectsSortMode.None))
            Console.WriteLine($"mist {mist.GetComponent<ParticleSystem>().particleCount} particles");
        foreach (var c in Character.GetAllCharacters().Where(c => Vector3.Distance(c.transform.position, player.transform.position) < 60f))
        {
            var body = c.GetComponent<Rigidbody>();
            var effects = string.Join(",", c.GetSEMan().GetStatusEffects().Select(e => e.name));
            var animator = c.GetComponentInChildren<Animator>();
            var tempo = animator && animator.speed != 1f ? $" animation {animator.speed:0.##}" : "";
            var ai = c.GetBaseAI();
            var target = ai && ai.GetTargetCreature() ? " target " + ai.GetTargetCreature().name : "";
            Console.WriteLine($"{c.name} at {c.transform.position} velocity {(body ? body.linearVelocity : Vector3.zero)} health {c.GetHealth():0.#} stamina {c.GetStamina():0.#} effects [{effects}]{tempo}{target}");
        }
        foreach (var effect in player.GetSEMan().GetStatusEffects().Where(e => e.m_icon))
            Console.WriteLine($"icon {effect.name} {effect.m_icon.texture.width}x{effect.m_icon.texture.height}, {effect.m_icon.texture.GetPixels32().Count(p => p.a > 0)} pixels painted");
        var played = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Select(v => v.name).Where(n => n.StartsWith("fx_") || n.StartsWith("vfx_") || n.StartsWith("sfx_"));
        if (played.Any()) Console.WriteLine($"effects played: {string.Join(", ", played)}");
        if (s_bolts.Count > 0) Console.WriteLine($"lightning: {s_bolts.Count} bolts drawn");
        s_bolts.Clear();
        if (GameCamera.instance.m_shake > 0f) Console.WriteLine($"camera shake {GameCamera.instance.m_shake}");
        GameCamera.instance.m_shake = 0f;
        foreach (var worn in player.GetComponent<VisEquipment>().m_worn.Values.SelectMany(w => w))
            Console.WriteLine($"worn {worn.name} on {worn.transform.parent.name} [{string.Join(", ", worn.transform.Cast<Transform>().Select(t => t.name))}]");
        foreach (var shot in UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None))
            Console.WriteLine($"{shot.name} at {shot.transform.position} velocity {shot.GetVelocity()}");
        foreach (var text in Labels()) Console.WriteLine("gui: " + text.text);
        if (player.Near<Hoverable>(3f) is { } hover) Console.WriteLine("hover: " + hover.GetHoverText().Replace("\n", " | "));
    }

    /// <summary>The labels shown on the GUI, in the order they were made.</summary>
    private static UnityEngine.UI.Text[] Labels() =>
        Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<UnityEngine.UI.Text>().Where(t => t.gameObject.activeInHierarchy).ToArray();

    /// <summary>Prints what the terminal and the centre of the screen have shown since the last line.</summary>
    private static void Flush()
    {
        foreach (var text in s_terminal.m_lines) Console.WriteLine(text);
        s_terminal.m_lines.Clear();
        foreach (var text in MessageHud.instance.m_shown) Console.WriteLine("[message] " + text);
        MessageHud.instance.m_shown.Clear();
    }

    private static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(s_prefabs, false);
        prefab.AddComponent<ZNetView>();
        return prefab;
    }

    private static GameObject Item(string name)
    {
        var prefab = Prefab(name);
        var drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_shared.m_name = name == "Wishbone" ? "$item_wishbone" : name;
        // Every item other than the staff is typed as a helmet here, the Wishbone included, unlike
        // the game, where the Wishbone is a utility item.
        drop.m_itemData.m_shared.m_itemType = name == "StaffFireball" ? ItemDrop.ItemData.ItemType.TwoHandedWeapon : ItemDrop.ItemData.ItemType.Helmet;
        var attach = new GameObject("attach");
        attach.transform.SetParent(prefab.transform, false);
        attach.AddComponent<MeshFilter>();
        attach.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        return prefab;
    }

    /// <summary>One of the game's status effects, which starts the given effect.</summary>
    private static T Status<T>(string name, GameObject effect) where T : StatusEffect
    {
        var status = ScriptableObject.CreateInstance<T>();
        status.name = name;
        status.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = effect, m_attach = true } };
        return status;
    }

    private static GameObject Shot(string name)
    {
        var prefab = Prefab(name);
        prefab.AddComponent<Projectile>().m_gravity = 2f;
        return prefab;
    }

    /// <summary>A creature, or the player: a body, a collider, and a visual with bones.</summary>
    private static GameObject Creature(string name)
    {
        var prefab = Prefab(name);
        prefab.layer = LayerMask.NameToLayer("character");
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<CapsuleCollider>();
        if (name == "Player") prefab.AddComponent<Player>();
        else
        {
            var creature = prefab.AddComponent<Humanoid>();
            creature.m_name = name;
            creature.m_health = name == "Greydwarf" ? 100f : 800f;
            creature.m_boss = name is "gd_king" or "Eikthyr";
            prefab.AddComponent<MonsterAI>();
            prefab.AddComponent<CharacterDrop>();
        }
        prefab.AddComponent<VisEquipment>();
        prefab.AddComponent<ZSyncAnimation>();
        var visual = new GameObject("Visual");
        visual.transform.SetParent(prefab.transform, false);
        visual.AddComponent<Animator>();
        visual.AddComponent<CharacterAnimEvent>();
        var bones = new Dictionary<string, Transform> { ["Armature"] = new GameObject("Armature").transform };
        bones["Armature"].SetParent(visual.transform, false);
        void Add(string bone, float side)
        {
            var part = bone.Split(' ');
            var made = new GameObject(part[0]).transform;
            made.SetParent(bones[part[1]], false);
            made.localPosition = new Vector3(side * float.Parse(part[2]), float.Parse(part[3]), float.Parse(part[4]));
            bones[part[0]] = made;
        }
        foreach (var bone in s_bones)
        {
            Add(bone, 1f);
            if (bone.StartsWith("Left")) Add(bone.Replace("Left", "Right"), -1f);
        }
        return prefab;
    }

    /// <summary>A body's bones: name, parent, and place on the parent (x y z); the right side mirrors the left.</summary>
    private static readonly string[] s_bones =
    {
        "Hips Armature 0 1 0", "Spine Hips 0 0.1 0", "Spine1 Spine 0 0.15 0", "Spine2 Spine1 0 0.15 0", "Neck Spine2 0 0.2 0", "Head Neck 0 0.1 0",
        "LeftShoulder Spine2 0.05 0.15 0", "LeftArm LeftShoulder 0.12 0 0", "LeftForeArm LeftArm 0.28 0 0", "LeftHand LeftForeArm 0.25 0 0",
        "LeftHandRing1 LeftHand 0.08 0 0.02", "LeftUpLeg Hips 0.1 -0.05 0", "LeftLeg LeftUpLeg 0 -0.45 0", "LeftFoot LeftLeg 0 -0.42 0", "LeftToeBase LeftFoot 0 -0.05 0.12",
    };
}
