// Stand-in for the game's networking (ZNet, ZNetView, ZDO, ZRoutedRpc, ZPackage, ZDOVars): plain members for the plug-ins, not the game.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

public partial class ZNetPeer
{
    public long m_uid;
}

// One machine: this process is the server and the only peer.
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static long s_localUid = 1;      // stand-in: the local peer's uid
    public double m_timeOffset;             // stand-in: world time = m_timeOffset + Time.time
    public bool m_adminOrHost;              // stand-in: what LocalPlayerIsAdminOrHost answers
    private readonly ZNetPeer m_serverPeer = new ZNetPeer { m_uid = s_localUid };

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
        // stand-in: a new world starts at dawn of day 0, on a plain map, with the text UI closed
        SetTime(0.0);
        Heightmap.s_regions.Clear();
        Heightmap.s_defaultBiome = Heightmap.Biome.Meadows;
        WorldGenerator.s_forests.Clear();
        EnvMan.s_forceNight = null;
        Chat.instance = new Chat();
        Console.s_visible = TextInput.s_visible = Hud.s_userHidden = false;
    }

    public double GetTimeSeconds()
    {
        return m_timeOffset + Time.time;
    }

    // stand-in: sets the world time (seconds)
    public void SetTime(double time)
    {
        m_timeOffset = time - Time.time;
    }

    /// <summary>
    /// Answers true on every call, so each caller takes the server path; in the game, a client's
    /// ZNet answers false.
    /// </summary>
    public bool IsServer() => true;
    public ZNetPeer GetServerPeer() => m_serverPeer;
    public bool LocalPlayerIsAdminOrHost() => m_adminOrHost;
}

public struct ZDOID
{
    public long m_userID;
    public uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public override string ToString() => m_userID + ":" + m_id;
}

// A typed key-value store; a string key meets the int key of its GetStableHashCode.
public partial class ZDO
{
    private static uint s_nextId;
    public ZDOID m_uid = new ZDOID(ZNet.s_localUid, ++s_nextId);
    private long m_owner = ZNet.s_localUid;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.s_localUid;

    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
}

public static partial class ZDOVars
{
    public static readonly int s_escape = "escape".GetStableHashCode();
}

// Handlers by name, called at once with the sender's uid first.
internal sealed class RpcTable
{
    private readonly Dictionary<string, Delegate> m_handlers = new Dictionary<string, Delegate>();

    public void Add(string name, Delegate handler) => m_handlers[name] = handler;

    public void Call(string name, long sender, object[] args)
    {
        if (!m_handlers.TryGetValue(name, out Delegate d)) return;
        args = args ?? new object[0];
        object[] all = new object[args.Length + 1];
        all[0] = sender;
        args.CopyTo(all, 1);
        try { d.DynamicInvoke(all); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw(); }
    }
}

public partial class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private RpcTable m_rpc;
    private int m_rpcOf;                    // the instance the table belongs to (clones copy fields)

    private void Awake()
    {
        m_zdo = new ZDO();
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.s_localUid);
    public void Destroy() => UnityEngine.Object.Destroy(gameObject);

    private RpcTable Rpc()
    {
        if (m_rpc == null || m_rpcOf != GetInstanceID()) { m_rpc = new RpcTable(); m_rpcOf = GetInstanceID(); }
        return m_rpc;
    }

    public void Register<T, U>(string name, Action<long, T, U> f) => Rpc().Add(name, f);
    /// <summary>
    /// The handler named by method runs at once, inside this call, with the local uid as sender and
    /// no network step; in the game the call is sent to the ZDO's owner.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters) => Rpc().Call(method, ZNet.s_localUid, parameters);
}

public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly RpcTable m_rpc = new RpcTable();

    public void Register<T>(string name, Action<long, T> f) => m_rpc.Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_rpc.Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_rpc.Add(name, f);

    // Every target is this process.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => m_rpc.Call(methodName, ZNet.s_localUid, parameters);
}

// Values kept in order; reads walk them from the start.
public partial class ZPackage
{
    private readonly List<object> m_data = new List<object>();
    private int m_read;

    public void Write(int data) => m_data.Add(data);
    public void Write(string data) => m_data.Add(data);
    public void Write(Vector3 data) => m_data.Add(data);

    private T Read<T>() => (T)m_data[m_read++];

    public int ReadInt() => Read<int>();
    public string ReadString() => Read<string>();
    public Vector3 ReadVector3() => Read<Vector3>();
}
