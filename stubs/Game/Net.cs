// Stand-in for the game: packages, object data, the session, routed calls between two processes over a
// loopback TCP socket. Written from what the plug-in calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

/// <summary>
/// Two processes talk over loopback TCP. The host listens and a client retries once a second; each
/// side first sends a hello carrying its id and world name, then sends 4-byte length-prefixed
/// frames of sender, target, method and data. A reader thread per peer queues frames, and ZNet's
/// Update handles them: hellos register peers, position frames update them, frames from this
/// machine go to ZRoutedRpc and the rest are passed on. ZDOs live only in their own process, and
/// the scene rebuilds kept objects from them as their zones load.
/// </summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream.Write(data);
        m_stream.Position = 0;
        (m_writer, m_reader) = (new BinaryWriter(m_stream), new BinaryReader(m_stream));
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(Vector3 v3) { Write(v3.x); Write(v3.y); Write(v3.z); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(byte[] array)
    {
        Write(array.Length);
        m_writer.Write(array);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public byte[] ReadByteArray()
    {
        int n = m_reader.ReadInt32();
        byte[] data = m_reader.ReadBytes(n);
        return data.Length == n ? data : throw new EndOfStreamException();
    }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
}

public readonly record struct ZDOID(long UserID, uint ID);

public class ZDO
{
    private readonly Dictionary<int, byte[]> m_values = new Dictionary<int, byte[]>();
    private readonly int m_prefab;
    public readonly ZDOID m_uid;
    public Vector3 m_position;
    /// <summary>
    /// The owner stays the creating process's id here, as nothing in this stub hands ownership
    /// over, where the game moves it between peers.
    /// </summary>
    public long m_owner = ZNet.GetUID();
    public uint DataRevision;

    public ZDO(ZDOID uid, Vector3 position, int prefab) => (m_uid, m_position, m_prefab) = (uid, position, prefab);

    public int GetPrefab() => m_prefab;
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public void Set(int hash, byte[] value)
    {
        m_values[hash] = value;
        DataRevision++;
    }

    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_values.TryGetValue(hash, out byte[] v) ? v : defaultValue;
}

public readonly record struct SimulationDistance(int m_area, int m_distantArea, bool m_includeDistant);

// This machine's ZDOs, by id and zone ("sector"); none is sent to peers.
public class ZDOMan
{
    // 256 x 256 zones around the origin.
    private const int Width = 256;
    private List<ZDO>[] m_objectsBySector = new List<ZDO>[Width * Width];
    private Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextId;

    public static ZDOMan instance { get; internal set; }

    private static int SectorIndex(Vector2s s)
    {
        int x = s.x + Width / 2, y = s.y + Width / 2;
        return x >= 0 && y >= 0 && x < Width && y < Width ? y * Width + x : -1;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++m_nextId), position, prefab);
        m_objectsByID[zdo.m_uid] = zdo;
        int i = SectorIndex(zdo.GetSector());
        if (i >= 0) (m_objectsBySector[i] ??= new List<ZDO>()).Add(zdo);
        return zdo;
    }

    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int r = Mathf.Max(distance.m_area, distance.m_includeDistant ? distance.m_distantArea : 0);
        for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
            {
                int i = SectorIndex(new Vector2s(sector.x + dx, sector.y + dy));
                if (i >= 0 && m_objectsBySector[i] != null)
                    (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) <= distance.m_area ? sectorObjects : distantSectorObjects)?.AddRange(m_objectsBySector[i]);
            }
    }
}

public class ZNetView : MonoBehaviour
{
    // A kept object's ZDO, for the view the scene spawns next.
    internal static ZDO s_spawnZdo;
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = s_spawnZdo ?? ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.GetStableHashCode());
        s_spawnZdo = null;
        ZNetScene.instance?.m_instances.Add(m_zdo, this);
    }

    private void OnDestroy() { if (m_zdo != null) ZNetScene.instance?.m_instances.Remove(m_zdo); }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    // What it can spawn from ZDOs, by name hash.
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    // Stand-in: what builds each prefab at a point, as nothing copies objects here.
    private readonly Dictionary<int, Action<Vector3>> m_builders = new Dictionary<int, Action<Vector3>>();
    private readonly List<ZDO> m_near = new List<ZDO>();

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;

    internal void AddPrefab(string name, Action<Vector3> build)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        prefab.transform.SetParent(transform, false);
        m_namedPrefabs[name.GetStableHashCode()] = prefab;
        m_builders[name.GetStableHashCode()] = build;
    }

    // Kept objects come back once their zone has loaded.
    private void Update()
    {
        ZoneSystem zs = ZoneSystem.instance;
        m_near.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()), new SimulationDistance(zs.m_activeArea, 0, false), m_near, null);
        foreach (ZDO zdo in m_near)
            if (m_builders.TryGetValue(zdo.GetPrefab(), out Action<Vector3> build) && FindInstance(zdo) == null && zs.IsZoneLoaded(zdo.GetSector()))
            {
                // The game instantiates the prefab itself for the ZDO. Here the registered builder
                // runs instead, and the ZNetView it adds picks this ZDO up from s_spawnZdo in its
                // Awake.
                ZNetView.s_spawnZdo = zdo;
                build(zdo.m_position);
            }
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView v) ? v : null;

    public bool OutsideActiveArea(Vector3 point) => OutsideActiveArea(point, ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()));

    public static bool OutsideActiveArea(Vector3 point, Vector2s zone)
    {
        Vector2s z = ZoneSystem.GetZone(point);
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 1;
        return Mathf.Max(Mathf.Abs(z.x - zone.x), Mathf.Abs(z.y - zone.y)) > area;
    }
}

public class ZNetPeer
{
    public long m_uid;
    // Where the peer's world loads, sent once a second.
    public Vector3 m_refPos;
    internal TcpClient m_socket;

    internal bool Send(byte[] frame)
    {
        try
        {
            NetworkStream s = m_socket.GetStream();
            s.Write(BitConverter.GetBytes(frame.Length), 0, 4);
            s.Write(frame, 0, frame.Length);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

public class ZNet : MonoBehaviour
{
    // The host's loopback port.
    public static int m_port = int.TryParse(Environment.GetEnvironmentVariable("VOXELTERRAIN_PORT"), out int p) ? p : 27315;
    private static readonly long s_uid = new System.Random().NextInt64(1, long.MaxValue);
    private const string Hello = "\u0001hello", RefPos = "\u0001pos";
    public static ZNet instance { get; private set; }
    // Where the world loads while there is no local player.
    public Vector3 m_referencePosition;
    public bool m_dedicated;
    private bool m_server;
    private World m_world;
    private TcpListener m_listener;
    private float m_nextConnect, m_nextRefPos;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    // Frames and their peer (null: this machine), handled in Update.
    private readonly ConcurrentQueue<(ZNetPeer, byte[])> m_inbox = new ConcurrentQueue<(ZNetPeer, byte[])>();

    private void Awake() => instance = this;

    internal void Init(string worldName, bool server)
    {
        m_world = new World { m_name = worldName };
        m_server = server;
        if (!server) return;
        // A port in use leaves the host alone: no peer can join.
        try
        {
            m_listener = new TcpListener(IPAddress.Loopback, m_port);
            m_listener.Start();
        }
        catch (SocketException e)
        {
            m_listener = null;
            Debug.LogWarning("ZNet: port " + m_port + ": " + e.Message);
        }
    }

    private void OnDestroy()
    {
        m_listener?.Stop();
        foreach (ZNetPeer peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
        if (instance == this) instance = null;
    }

    public static long GetUID() => s_uid;
    public bool IsServer() => m_server;
    public bool IsDedicated() => m_dedicated;
    public World GetWorld() => m_world;
    public List<ZNetPeer> GetPeers() => m_peers;

    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;

    internal long ServerUID() => m_server ? s_uid : m_peers.Count > 0 ? m_peers[0].m_uid : 0L;

    private void Update()
    {
        if (m_server)
        {
            while (m_listener != null && m_listener.Pending()) AddPeer(m_listener.AcceptTcpClient());
        }
        else if (m_peers.Count == 0 && Time.unscaledTime >= m_nextConnect)
        {
            m_nextConnect = Time.unscaledTime + 1f;
            var socket = new TcpClient();
            try
            {
                socket.Connect(IPAddress.Loopback, m_port);
                AddPeer(socket);
                m_nextConnect = float.MaxValue;
            }
            catch (SocketException)
            {
                socket.Close();
            }
        }
        if (Time.unscaledTime >= m_nextRefPos)
        {
            m_nextRefPos = Time.unscaledTime + 1f;
            var pos = new ZPackage();
            pos.Write(GetReferencePosition());
            foreach (ZNetPeer peer in m_peers) peer.Send(Frame(s_uid, 0L, RefPos, pos.GetArray()));
        }
        while (m_inbox.TryDequeue(out (ZNetPeer from, byte[] frame) item)) Receive(item.from, item.frame);
    }

    private void AddPeer(TcpClient socket)
    {
        var peer = new ZNetPeer { m_socket = socket };
        var hello = new ZPackage();
        hello.Write(m_world.m_name);
        peer.Send(Frame(s_uid, 0L, Hello, hello.GetArray()));
        new Thread(() => Read(peer)) { IsBackground = true }.Start();
    }

    // A null frame marks the end.
    private void Read(ZNetPeer peer)
    {
        try
        {
            var r = new BinaryReader(peer.m_socket.GetStream());
            while (true) m_inbox.Enqueue((peer, r.ReadBytes(r.ReadInt32())));
        }
        catch (Exception)
        {
            m_inbox.Enqueue((peer, null));
        }
    }

    private static byte[] Frame(long sender, long target, string method, byte[] data)
    {
        var pkg = new ZPackage();
        pkg.Write(sender);
        pkg.Write(target);
        pkg.Write(method);
        pkg.Write(data);
        return pkg.GetArray();
    }

    internal void Route(long sender, long target, string method, byte[] data, ZNetPeer from)
    {
        byte[] frame = Frame(sender, target, method, data);
        if (target == ZRoutedRpc.Everybody || target == s_uid) m_inbox.Enqueue((null, frame));
        if (target == s_uid) return;
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            // The host passes calls on; a client sends all to the host.
            bool wanted = target == ZRoutedRpc.Everybody || peer.m_uid == target || !m_server;
            if (peer != from && wanted && !peer.Send(frame)) m_peers.Remove(peer);
        }
    }

    private void Receive(ZNetPeer from, byte[] frame)
    {
        if (frame == null)
        {
            m_peers.Remove(from);
            from.m_socket.Close();
            m_nextConnect = 0f;
            return;
        }
        var pkg = new ZPackage(frame);
        long sender = pkg.ReadLong(), target = pkg.ReadLong();
        string method = pkg.ReadString();
        byte[] data = pkg.ReadByteArray();
        if (method == Hello)
        {
            from.m_uid = sender;
            m_peers.Add(from);
            // A client plays in the host's world.
            if (!m_server) m_world = new World { m_name = new ZPackage(data).ReadString() };
        }
        else if (method == RefPos)
        {
            from.m_refPos = new ZPackage(data).ReadVector3();
        }
        else if (from == null)
        {
            ZRoutedRpc.instance?.Deliver(sender, method, data);
        }
        else
        {
            Route(sender, target, method, data, from);
        }
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public static ZRoutedRpc instance { get; internal set; }

    // The one argument is a package.
    public void Register<T>(string name, Action<long, T> f) where T : ZPackage
    {
        // Only ZPackage arguments are accepted here, where the game's routed calls also carry
        // ints, strings and other values.
        m_functions[name] = (sender, pkg) => f(sender, (T)pkg.ReadPackage());
    }

    // To the host (dropped while not connected).
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        long host = ZNet.instance.ServerUID();
        if (host != 0L) InvokeRoutedRPC(host, methodName, parameters);
    }

    // To a peer or everybody, this machine too; handled in ZNet's Update.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        // Any argument that is not a ZPackage throws an InvalidCastException in this stub.
        foreach (object a in parameters) pkg.Write((ZPackage)a);
        ZNet.instance.Route(ZNet.GetUID(), targetPeerID, methodName, pkg.GetArray(), null);
    }

    internal void Deliver(long sender, string method, byte[] data)
    {
        if (m_functions.TryGetValue(method, out Action<long, ZPackage> f)) f(sender, new ZPackage(data));
    }
}
