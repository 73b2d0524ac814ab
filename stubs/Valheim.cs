// Stand-in for the game, Valheim (assembly_valheim): terrain tiles, their water, wind and the local player,
// and the network (ZNet, ZNetPeer, ZRpc, ZPackage) over TCP on 127.0.0.1. Only the members that the
// plug-in, the example host and the tests call; no world generator, physics or rendering.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class BiomeSector
{
    public Heightmap.Biome Biome;
}

public class Heightmap : MonoBehaviour
{
    /// <summary>
    /// The game's Biome enum has more members; this stub defines only Meadows and Ocean.
    /// </summary>
    public enum Biome
    {
        Meadows = 1,
        Ocean = 256
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    // The terrain's ocean depth in metres at the corners NW, NE, SE, SW; Regenerate builds the tile from it.
    public readonly float[] m_terrainDepth;
    private readonly BiomeSector[] m_cornerBiomes;
    private readonly float[] m_oceanDepth = new float[4];

    // cornerBiomes in the order SW, SE, NW, NE.
    public Heightmap(Vector3 center, Biome[] cornerBiomes, float[] terrainDepth)
    {
        transform.position = center;
        m_cornerBiomes = cornerBiomes.Select(biome => new BiomeSector { Biome = biome }).ToArray();
        m_terrainDepth = terrainDepth;
        terrainDepth.CopyTo(m_oceanDepth, 0);
        s_heightmaps.Add(this);
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
        {
            float half = heightmap.m_width * heightmap.m_scale / 2f;
            Vector3 center = heightmap.transform.position;
            if (Math.Abs(point.x - center.x) <= half && Math.Abs(point.z - center.z) <= half)
            {
                return heightmap;
            }
        }
        return null;
    }

    public float[] GetOceanDepth()
    {
        return m_oceanDepth;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate()
    {
        m_terrainDepth.CopyTo(m_oceanDepth, 0);
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }
}

public class WaterVolume : MonoBehaviour
{
    public Heightmap m_heightmap;
    public float m_forceDepth = -1f;
    public bool m_useGlobalWind = true;
    public MeshRenderer m_waterSurface = new MeshRenderer();
    public float m_surfaceOffset;
    private readonly float[] m_normalizedDepth = new float[4];
    private float m_oneDepth = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DetectWaterDepth()
    {
        float[] oceanDepth = m_heightmap.GetOceanDepth();
        for (int i = 0; i < 4; i++)
        {
            m_normalizedDepth[i] = Mathf.Clamp01(oceanDepth[i] / 10f);
        }
        m_oneDepth = -1f;
        m_waterSurface.material.SetFloatArray(Shader.PropertyToID("_depth"), m_normalizedDepth);
    }

    public float Depth(Vector3 point)
    {
        if (m_oneDepth >= 0f)
        {
            return m_oneDepth;
        }
        float size = m_heightmap.m_width * m_heightmap.m_scale;
        float x = (point.x - transform.position.x) / size + 0.5f;
        float z = (point.z - transform.position.z) / size + 0.5f;
        return Mathf.Lerp(Mathf.Lerp(m_normalizedDepth[3], m_normalizedDepth[2], x),
            Mathf.Lerp(m_normalizedDepth[0], m_normalizedDepth[1], x), z);
    }

    public float GetWaterSurface(Vector3 point, float waveFactor)
    {
        float wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
        return transform.position.y + m_surfaceOffset + CalcWave(point, Depth(point),
            new Vector4(1f, 0f, 0f, wind), Time.realtimeSinceStartup, waveFactor, 1f);
    }

    // The wave's height follows the depth through one Lerp, so vanilla never goes past a depth of 1.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float CalcWave(Vector3 worldPos, float depth, Vector4 wind, float waterTime, float waveFactor, float waveHeight)
    {
        float height = Mathf.Lerp(0f, wind.w * waveHeight, depth) * waveFactor;
        return height * (float)Math.Sin(waterTime + (worldPos.x * wind.x + worldPos.z * wind.z) * 0.1f);
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_windIntensity;

    public float GetWindIntensity()
    {
        return m_windIntensity;
    }
}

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

    public void Write(int data)
    {
        m_writer.Write(data);
    }

    public void Write(bool data)
    {
        m_writer.Write(data);
    }

    public void Write(float data)
    {
        m_writer.Write(data);
    }

    public void Write(string data)
    {
        m_writer.Write(data);
    }

    public int ReadInt()
    {
        return m_reader.ReadInt32();
    }

    public bool ReadBool()
    {
        return m_reader.ReadBoolean();
    }

    public float ReadSingle()
    {
        return m_reader.ReadSingle();
    }

    public string ReadString()
    {
        return m_reader.ReadString();
    }

    public int Size()
    {
        return (int)m_stream.Length;
    }

    public byte[] GetArray()
    {
        return m_stream.ToArray();
    }
}

// One connection: Invoke sends a named package; what arrives waits until Update runs its handler.
public class ZRpc
{
    private readonly TcpClient m_socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private readonly ConcurrentQueue<(string, byte[])> m_inbox = new ConcurrentQueue<(string, byte[])>();
    private volatile bool m_closed;

    public ZRpc(TcpClient socket)
    {
        m_socket = socket;
        socket.NoDelay = true;
        new Thread(Receive) { IsBackground = true }.Start();
    }

    public void Register<T>(string name, Action<ZRpc, T> handler)
    {
        m_functions[name] = (rpc, package) => handler(rpc, (T)(object)package);
    }

    public void Unregister(string name)
    {
        m_functions.Remove(name);
    }

    public void Invoke(string method, ZPackage package)
    {
        var frame = new BinaryWriter(new MemoryStream());
        frame.Write(method);
        frame.Write(package.Size());
        frame.Write(package.GetArray());
        try
        {
            m_socket.GetStream().Write(((MemoryStream)frame.BaseStream).ToArray());
        }
        catch (Exception error) when (error is IOException || error is InvalidOperationException)
        {
            m_closed = true;
        }
    }

    public bool Update()
    {
        bool open = !m_closed;
        while (m_inbox.TryDequeue(out (string, byte[]) message))
        {
            if (m_functions.TryGetValue(message.Item1, out Action<ZRpc, ZPackage> handler))
            {
                handler(this, new ZPackage(message.Item2));
            }
        }
        return open;
    }

    public void Close()
    {
        m_closed = true;
        m_socket.Close();
    }

    private void Receive()
    {
        try
        {
            var reader = new BinaryReader(m_socket.GetStream());
            while (true)
            {
                string method = reader.ReadString();
                m_inbox.Enqueue((method, reader.ReadBytes(reader.ReadInt32())));
            }
        }
        catch (Exception)
        {
            m_closed = true;
        }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public bool m_server;
    public string m_playerName = "";

    // Ready once the peer has told its player's name.
    public bool IsReady()
    {
        return m_playerName != "";
    }
}

// A world hosted on, or joined at, 127.0.0.1 and a port.
public class ZNet
{
    public static ZNet instance;
    public readonly int m_hostPort;
    private readonly string m_playerName;
    private readonly TcpListener m_listener;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public ZNet(bool server, int port, string playerName)
    {
        m_playerName = playerName;
        if (server)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            m_hostPort = ((IPEndPoint)m_listener.LocalEndpoint).Port;
        }
        else
        {
            var socket = new TcpClient();
            socket.Connect(IPAddress.Loopback, port);
            m_hostPort = port;
            SendPeerInfo(AddPeer(socket, true));
        }
    }

    public bool IsServer()
    {
        return m_listener != null;
    }

    public List<ZNetPeer> GetPeers()
    {
        return m_peers;
    }

    public ZNetPeer GetServerPeer()
    {
        return m_peers.Find(peer => peer.m_server);
    }

    public void Disconnect(ZNetPeer peer)
    {
        peer.m_rpc.Close();
        m_peers.Remove(peer);
    }

    // Accepts new connections and runs what has arrived; a peer whose connection is gone is dropped.
    public void Update()
    {
        while (m_listener != null && m_listener.Pending())
        {
            AddPeer(m_listener.AcceptTcpClient(), false);
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (!peer.m_rpc.Update())
            {
                m_peers.Remove(peer);
            }
        }
    }

    public void Shutdown()
    {
        m_listener?.Stop();
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            Disconnect(peer);
        }
    }

    private ZNetPeer AddPeer(TcpClient socket, bool server)
    {
        var peer = new ZNetPeer { m_rpc = new ZRpc(socket), m_server = server };
        peer.m_rpc.Register<ZPackage>("PeerInfo", (rpc, package) =>
        {
            peer.m_playerName = package.ReadString();
            if (IsServer())
            {
                SendPeerInfo(peer);
            }
        });
        m_peers.Add(peer);
        return peer;
    }

    private void SendPeerInfo(ZNetPeer peer)
    {
        var package = new ZPackage();
        package.Write(m_playerName);
        peer.m_rpc.Invoke("PeerInfo", package);
    }
}
