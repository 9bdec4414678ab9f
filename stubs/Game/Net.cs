// Stand-in for the game's network, scene, item table and interface classes: a plain host that
// lets the mod's code run. It is no copy of the game; members are those the mod calls, written
// from its calls. There is one peer, the host, which is also the server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// IsServer is fixed at true and GetUID at 1 here, so every caller takes the server path under one
/// peer ID, where the game answers each of these per peer.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private double m_netTime = 2100.0;
    private void Awake() => instance = this;
    private void Update() => m_netTime += Time.deltaTime;
    public bool IsServer() => true;
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;
    public long GetUID() => 1L;
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
}

/// <summary>An object's synced values.</summary>
public class ZDO
{
    private static uint s_next;
    public ZDOID m_uid = new ZDOID { UserID = 1L, ID = ++s_next };
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public bool GetBool(int hash, bool defaultValue = false) => m_values.TryGetValue(hash, out var v) ? (bool)v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_values.TryGetValue(hash, out var v) ? (int)v : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public bool m_persistent;
    private ZDO m_zdo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (!m_forceDisableInit) m_zdo = new ZDO();
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    /// <summary>
    /// Any view that has a ZDO counts as owner here, and ClaimOwnership does nothing, whereas in
    /// the game ownership belongs to one peer at a time and claiming it moves it to the caller.
    /// </summary>
    public bool IsOwner() => m_zdo != null;
    public void ClaimOwnership() { }
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

/// <summary>A buffer of written values, read back in the same order.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void Write(int value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public void Write(Vector3 value) { m_writer.Write(value.x); m_writer.Write(value.y); m_writer.Write(value.z); }
    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
}

/// <summary>
/// Routed calls. A call goes through its bytes, as on the wire: packages are copied, and the
/// one peer receives what is sent to the server or to everybody.
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();
    public readonly List<string> m_sent = new List<string>();

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, args) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0]);

    public void InvokeRoutedRPC(string method, params object[] parameters) => InvokeRoutedRPC(ZNet.instance.GetUID(), method, parameters);

    /// <summary>
    /// The target peer is ignored here: every call with a registered handler runs at once on this
    /// host, with this host's ID as sender. In the game, a call addressed to another peer does not
    /// run locally.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string method, params object[] parameters)
    {
        m_sent.Add(method);
        var copies = Array.ConvertAll(parameters, p => p is ZPackage package ? new ZPackage(package.GetArray()) : p);
        if (m_functions.TryGetValue(method, out var f)) f(ZNet.instance.GetUID(), copies);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
    }

    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var prefab) ? prefab : null;

    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
        Jotunn.Managers.ItemManager.Register(this);
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(e => e.NameHash() == nameHash);
}

/// <summary>The console: commands by name, and the lines it shows.</summary>
public class Terminal : MonoBehaviour
{
    public static bool m_cheat;
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> m_lines = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        private readonly ConsoleEvent m_action;
        public ConsoleOptionsFetcher m_tabOptionsFetcher;

        /// <summary>
        /// The cheat, network, server-only and secret flags are taken and dropped, so TryRunCommand
        /// runs cheat commands even while cheats are off, unlike the game, which refuses them until
        /// cheats are enabled.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command;
            Description = description;
            m_action = action;
            m_tabOptionsFetcher = optionsFetcher;
            commands[command.ToLower()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    private void Awake() => InitTerminal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        new ConsoleCommand("devcommands", "toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("goto", "goto x z", args =>
            Player.m_localPlayer.transform.position = new Vector3(float.Parse(args.Args[1]), 0f, float.Parse(args.Args[2])));
    }

    public void AddString(string text) => m_lines.Add(text);

    /// <summary>Runs a typed line as the console does.</summary>
    public void TryRunCommand(string text)
    {
        AddString(text);
        var args = new ConsoleEventArgs(text, this);
        if (args.Args.Length == 0) return;
        if (commands.TryGetValue(args.Args[0].ToLower(), out var command)) command.RunAction(args);
        else AddString("Unknown command " + args.Args[0]);
    }
}

/// <summary>Keys and buttons, as the host presses them.</summary>
public static class ZInput
{
    public static readonly HashSet<KeyCode> s_keys = new HashSet<KeyCode>();
    public static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();
    public static readonly HashSet<string> s_buttons = new HashSet<string>();

    public static bool GetKey(KeyCode key, bool logWarning = true) => s_keys.Contains(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_pressed.Contains(key);
    public static bool GetButton(string name) => s_buttons.Contains(name);
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }
    public readonly List<string> m_shown = new List<string>();
    private void Awake() => instance = this;
    /// <summary>
    /// The message type is ignored, and the text is only recorded, not shown.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => m_shown.Add(text);
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_fov = 65f;
    public float m_tempFov, m_tempFovTime;
    private void Awake() => instance = this;
    public void SetTempFOV(float fov, float time) { m_tempFov = fov; m_tempFovTime = time; }
    public void ResetTempFOV() => m_tempFov = 0f;
    public float m_shake;
    public void AddShake(Vector3 point, float range, float strength, bool continous) => m_shake = Mathf.Max(m_shake, strength);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private void Awake() => instance = this;
    /// <summary>
    /// Empty here, whereas the game flashes the stamina bar.
    /// </summary>
    public void StaminaBarEmptyFlash() { }
}
