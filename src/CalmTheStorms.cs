/*
 * Scales water wave depth at each tile corner by a multiplier chosen by whether that corner's
 * biome is Ocean, and makes the server's multipliers binding on every client. A postfix on
 * DetectWaterDepth stores the unscaled depths in a Tile and rewrites the volume's normalized depth
 * array, and a transpiler swaps the one clamped Lerp in CalcWave for LerpUnclamped. Update runs
 * every half second: it reloads the config when the file watcher has queued a reload, resets state
 * when the session or role changes, runs the server or client handshake, recaptures tiles whose
 * terrain regenerated and rebuilds the overlay text. The server numbers each settings change as a
 * revision and disconnects clients that do not acknowledge it in time; clients disconnect if no
 * settings arrive.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CalmTheStorms;

[BepInPlugin(PluginId, "Calm the Storms", "0.2.1")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginId = "local.calmthestorms";
    /// <summary>
    /// The same RPC name serves both directions; every message carries Protocol and is dropped if
    /// it does not match.
    /// </summary>
    private const string RpcName = "CalmTheStorms_Config_v2";
    private const int Protocol = 2;
    /// <summary>
    /// Time a peer has to acknowledge settings, and time a client waits for settings, before the
    /// connection is dropped.
    /// </summary>
    private const float GraceSeconds = 30f;
    /// <summary>
    /// Private fields reached by reflection; Awake throws before patching if any of them is
    /// missing.
    /// </summary>
    private static readonly FieldInfo DepthField = AccessTools.Field(typeof(WaterVolume), "m_normalizedDepth");
    private static readonly FieldInfo OneDepthField = AccessTools.Field(typeof(WaterVolume), "m_oneDepth");
    private static readonly FieldInfo BiomesField = AccessTools.Field(typeof(Heightmap), "m_cornerBiomes");
    /// <summary>
    /// Maps depth-array index i to the index in m_cornerBiomes of the same corner, so Tile.Ocean[i]
    /// lines up with Tile.Vanilla[i].
    /// </summary>
    private static readonly int[] BiomeCornerOrder = { 2, 3, 1, 0 };
    private static readonly int DepthPropertyId = Shader.PropertyToID("_depth");
    private static Plugin instance;
    private ConfigEntry<bool> enabledSetting;
    private ConfigEntry<bool> overlaySetting;
    /// <summary>
    /// One entry per captured water volume; entries whose volume was destroyed are removed in
    /// RefreshTerrain.
    /// </summary>
    private readonly Dictionary<WaterVolume, Tile> tiles = new Dictionary<WaterVolume, Tile>();
    /// <summary>
    /// Server side only: client peers keyed by their RPC, so handshake messages can be matched to
    /// their state.
    /// </summary>
    private readonly Dictionary<ZRpc, Peer> peers = new Dictionary<ZRpc, Peer>();
    /// <summary>
    /// Filled by TerrainPatch and drained once per tick by RefreshTerrain.
    /// </summary>
    private readonly HashSet<Heightmap> dirtyTerrain = new HashSet<Heightmap>();
    private GUIStyle overlayStyle;
    private string overlayText = "";
    private ConfigEntry<float> nonOceanSetting, oceanSetting;
    private Harmony harmony;
    private ZNet session;
    private ZRpc serverRpc;
    private bool active, received, wasServer;
    /// <summary>
    /// The effective settings applied to water; while active is false, Scale returns the vanilla
    /// depth whatever the multipliers hold.
    /// </summary>
    private float nextTick, nextHello, connectedAt, nonOceanMultiplier = 0.1f, oceanMultiplier = 1f;
    /// <summary>
    /// On the server, the count of settings changes sent; on a client, the last revision accepted.
    /// 0 means none yet.
    /// </summary>
    private int revision;
    private FileSystemWatcher configWatcher;
    /// <summary>
    /// Set by the file watcher and consumed by ReloadConfig once configReloadAfter passes.
    /// </summary>
    private bool configReloadPending;
    private float configReloadAfter;
    private int configReloadRetries;

    /// <summary>
    /// Unscaled normalized depth and Ocean flag for the four corners of one water volume.
    /// </summary>
    private sealed class Tile
    {
        internal readonly float[] Vanilla = new float[4];
        internal readonly bool[] Ocean = new bool[4];
    }

    /// <summary>
    /// Handshake state of one client: Hello is set by a valid hello, Ack holds the last
    /// acknowledged revision (-1 for none), and Deadline is when a missing acknowledgement leads to
    /// a disconnect.
    /// </summary>
    private sealed class Peer
    {
        internal ZNetPeer Net;
        internal bool Hello;
        internal float Deadline;
        internal int Ack = -1;
    }

    /// <summary>
    /// Config.Save writes any missing defaults to disk. If patching fails, Awake undoes the patches
    /// and clears instance, so any postfix still reached does nothing, then rethrows.
    /// </summary>
    private void Awake()
    {
        instance = this;
        enabledSetting = Config.Bind("Server", "Enabled", true, "Server-authoritative non-Ocean wave suppression.");
        nonOceanSetting = Config.Bind("Server", "NonOceanMultiplier", 0.10f, "Non-Ocean wave multiplier: 0 to 1.5 (0% to 150%). 1 is vanilla. Server authoritative.");
        oceanSetting = Config.Bind("Server", "OceanMultiplier", 1f, "Ocean wave multiplier: 0 to 1.5 (0% to 150%). 1 is vanilla. Server authoritative.");
        overlaySetting = Config.Bind("Display", "ShowOverlay", false, "Show live tile diagnostics on this client. Reloads when the local config is saved.");
        Config.Save();
        if (DepthField == null || OneDepthField == null || BiomesField == null)
        {
            throw new MissingFieldException("Water/terrain fields changed.");
        }

        harmony = new Harmony(PluginId);
        try
        {
            harmony.PatchAll(typeof(Plugin).Assembly);
        }
        catch
        {
            harmony.UnpatchSelf();
            instance = null;
            throw;
        }

        StartConfigWatcher();
        Logger.LogInfo("Calm the Storms test loaded. Server config: " + Config.ConfigFilePath);
    }

    [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.DetectWaterDepth))]
    private static class WaterDepthPatch
    {
        /// <summary>
        /// Runs after vanilla has filled the depth array, so Capture can read the unscaled depths
        /// and overwrite them.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(WaterVolume __instance)
        {
            if (instance != null)
            {
                instance.Capture(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Regenerate))]
    private static class TerrainPatch
    {
        /// <summary>
        /// Only marks the terrain; the recapture happens on the next throttled Update.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Heightmap __instance)
        {
            if (instance != null)
            {
                instance.dirtyTerrain.Add(__instance);
            }
        }
    }

    /// <summary>
    /// The argument types select one CalcWave overload.
    /// </summary>
    [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.CalcWave), new[] {
        typeof(Vector3), typeof(float), typeof(Vector4), typeof(float), typeof(float), typeof(float)})]
    private static class WaveAmplitudePatch
    {
        // Every instruction is copied and only calls to Mathf.Lerp are retargeted. Any count other
        // than one throws, which makes PatchAll fail and runs Awake's cleanup.
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo lerp = AccessTools.Method(typeof(Mathf), "Lerp", new[] {
                typeof(float), typeof(float), typeof(float)});
            MethodInfo lerpUnclamped = AccessTools.Method(typeof(Mathf), "LerpUnclamped", new[] {
                typeof(float), typeof(float), typeof(float)});
            var result = new List<CodeInstruction>();
            int replacements = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                var copy = new CodeInstruction(instruction);
                if (copy.Calls(lerp))
                {
                    // Both methods are static, so a plain Call is correct.
                    copy.opcode = OpCodes.Call;
                    copy.operand = lerpUnclamped;
                    replacements++;
                }
                result.Add(copy);
            }
            if (replacements != 1)
            {
                throw new InvalidOperationException("Water wave depth scaling changed; expected one Lerp.");
            }
            return result;
        }
    }

    private void Update()
    {
        // Realtime clock, so the half-second throttle holds even when game time is paused or
        // scaled.
        if (Time.realtimeSinceStartup < nextTick)
        {
            return;
        }
        nextTick = Time.realtimeSinceStartup + 0.5f;
        try
        {
            ReloadConfig();
            ZNet net = ZNet.instance;
            bool serverNow = net != null && net.IsServer();
            // A new ZNet or a host/client switch drops all handshake state and falls back to
            // vanilla depths until settings are known again.
            if (session != net || wasServer != serverNow)
            {
                ClearNetwork();
                session = net;
                wasServer = serverNow;
                SetEffective(false, 0.10f, 1f);
            }
            if (net != null)
            {
                if (serverNow) ServerTick(net); else ClientTick(net);
            }
            RefreshTerrain();
            UpdateOverlay();
        }
        catch (Exception error)
        {
            Logger.LogError("Calm the Storms update: " + error);
        }
    }

    /// <summary>
    /// A missing file counts as an IO error, so a save done as delete-then-write is retried rather
    /// than read half-done.
    /// </summary>
    private void ReloadConfig()
    {
        if (!configReloadPending || Time.realtimeSinceStartup < configReloadAfter)
        {
            return;
        }

        configReloadPending = false;
        try
        {
            if (!File.Exists(Config.ConfigFilePath))
            {
                throw new IOException("Config temporarily missing.");
            }

            Config.Reload();
            Logger.LogInfo("Config reloaded. Multiplayer clients use server wave settings.");
        }
        catch (IOException error)
        {
            RetryConfigReload(error);
        }
        catch (UnauthorizedAccessException error)
        {
            RetryConfigReload(error);
        }
    }

    /// <summary>
    /// Watches only the config file. Handlers run through BepInEx's synchronizing object. It ends
    /// by queueing a reload, so a restart after a watcher error still rereads the file.
    /// </summary>
    private void StartConfigWatcher()
    {
        if (configWatcher != null)
        {
            configWatcher.Dispose();
        }

        configWatcher = new FileSystemWatcher(
            Path.GetDirectoryName(Config.ConfigFilePath),
            Path.GetFileName(Config.ConfigFilePath));
        configWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size |
            NotifyFilters.LastWrite;
        configWatcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
        configWatcher.Changed += ConfigFileChanged;
        configWatcher.Created += ConfigFileChanged;
        configWatcher.Renamed += ConfigFileChanged;
        configWatcher.Error += ConfigWatchFailed;
        configWatcher.EnableRaisingEvents = true;
        QueueConfigReload();
    }

    private void ConfigFileChanged(object sender, FileSystemEventArgs args)
    {
        // Ignores events from a watcher that has already been replaced.
        if (ReferenceEquals(sender, configWatcher))
        {
            QueueConfigReload();
        }
    }

    /// <summary>
    /// Each event pushes the reload back to 0.25 s after the last change and resets the retry
    /// count, so a burst of writes triggers one reload.
    /// </summary>
    private void QueueConfigReload()
    {
        configReloadPending = true;
        configReloadAfter = Time.realtimeSinceStartup + 0.25f;
        configReloadRetries = 0;
    }

    private void ConfigWatchFailed(object sender, ErrorEventArgs args)
    {
        if (!ReferenceEquals(sender, configWatcher))
        {
            return;
        }
        Logger.LogWarning("Config watcher error; restarting: " + args.GetException().Message);
        StartConfigWatcher();
    }

    /// <summary>
    /// Up to five retries 0.5 s apart; the sixth failure in a row logs and waits for the next file
    /// event.
    /// </summary>
    private void RetryConfigReload(Exception error)
    {
        if (++configReloadRetries <= 5)
        {
            configReloadPending = true;
            configReloadAfter = Time.realtimeSinceStartup + 0.5f;
        }
        else
        {
            Logger.LogWarning("Config reload failed; save again to retry: " + error.Message);
        }
    }

    /// <summary>
    /// Floats are compared exactly. Any change reapplies to every live tracked volume, so water
    /// already loaded switches at once.
    /// </summary>
    private void SetEffective(bool enabled, float nonOcean, float ocean)
    {
        if (active == enabled && nonOceanMultiplier == nonOcean && oceanMultiplier == ocean)
        {
            return;
        }
        active = enabled; nonOceanMultiplier = nonOcean; oceanMultiplier = ocean;
        foreach (KeyValuePair<WaterVolume, Tile> pair in tiles)
        {
            if (pair.Key != null)
            {
                Apply(pair.Key, pair.Value);
            }
        }
    }

    /// <summary>
    /// A new revision is issued only when both multipliers are valid and something differs, or on
    /// the first tick (revision 0). Invalid config values leave the last good settings in force.
    /// </summary>
    private void ServerTick(ZNet net)
    {
        float nonOcean = nonOceanSetting.Value;
        float ocean = oceanSetting.Value;
        if (WaveRules.ValidMultiplier(nonOcean) && WaveRules.ValidMultiplier(ocean) &&
            (active != enabledSetting.Value || nonOceanMultiplier != nonOcean ||
             oceanMultiplier != ocean || revision == 0))
        {
            SetEffective(enabledSetting.Value, nonOcean, ocean); revision++;
            foreach (Peer state in peers.Values)
            {
                // Peers that acknowledged the previous revision get a fresh grace period for the
                // new one; peers still behind keep their original deadline.
                if (state.Ack == revision - 1)
                {
                    state.Deadline = Time.realtimeSinceStartup + GraceSeconds;
                }
                // Peers that have not sent a hello get the settings when their hello arrives.
                if (state.Hello)
                {
                    SendSettings(state.Net.m_rpc);
                }
            }
            Logger.LogInfo("Server settings revision " + revision + ": enabled=" + active +
                ", non-Ocean=" + nonOceanMultiplier + ", Ocean=" + oceanMultiplier);
        }
        foreach (ZNetPeer peer in net.GetPeers().ToArray())
        {
            // The server's own peer entry is skipped; each ready client is tracked once with a
            // fresh grace deadline.
            if (peer.IsReady() && !peer.m_server && !peers.ContainsKey(peer.m_rpc))
            {
                peers.Add(peer.m_rpc, new Peer { Net = peer,
                    Deadline = Time.realtimeSinceStartup + GraceSeconds });
                peer.m_rpc.Register<ZPackage>(RpcName, ReceiveServer);
            }
        }
        // Iterates a copy because entries are removed inside the loop.
        foreach (KeyValuePair<ZRpc, Peer> pair in new List<KeyValuePair<ZRpc, Peer>>(peers))
        {
            if (!net.GetPeers().Contains(pair.Value.Net))
            {
                pair.Key.Unregister(RpcName); peers.Remove(pair.Key);
            }
            else if (pair.Value.Ack != revision && Time.realtimeSinceStartup > pair.Value.Deadline)
            {
                Logger.LogWarning("Disconnecting " + pair.Value.Net.m_playerName +
                    ": compatible Calm the Storms config acknowledgement missing.");
                net.Disconnect(pair.Value.Net); peers.Remove(pair.Key);
            }
        }
    }

    private void ClientTick(ZNet net)
    {
        ZNetPeer server = net.GetServerPeer();
        // Without a ready server the client unhooks its handler and reverts to vanilla depths.
        if (server == null || !server.IsReady())
        {
            if (serverRpc != null) { serverRpc.Unregister(RpcName); serverRpc = null; }
            received = false; SetEffective(false, 0.10f, 1f); return;
        }
        // A new server connection resets revision to 0, so any revision from 1 up is accepted, and
        // restarts the grace clock.
        if (serverRpc != server.m_rpc)
        {
            if (serverRpc != null) serverRpc.Unregister(RpcName);
            serverRpc = server.m_rpc; received = false; revision = 0;
            connectedAt = Time.realtimeSinceStartup; nextHello = 0f; SetEffective(false, 0.10f, 1f);
            serverRpc.Register<ZPackage>(RpcName, ReceiveClient);
        }
        // Hello message: kind 0 and the protocol number, re-sent every 2 s until settings arrive.
        if (!received && Time.realtimeSinceStartup >= nextHello)
        {
            nextHello = Time.realtimeSinceStartup + 2f;
            var package = new ZPackage(); package.Write(0); package.Write(Protocol);
            Send(serverRpc, package);
        }
        if (!received && Time.realtimeSinceStartup > connectedAt + GraceSeconds)
        {
            Logger.LogError("Server did not supply compatible Calm the Storms settings; disconnecting.");
            net.Disconnect(server);
        }
    }

    private static void Send(ZRpc rpc, ZPackage package) { rpc.Invoke(RpcName, package); }

    /// <summary>
    /// Kind 1 layout: kind, protocol and revision as ints, then the enabled flag and the two
    /// multipliers. ReceiveClient requires this exact byte size.
    /// </summary>
    private void SendSettings(ZRpc rpc)
    {
        var package = new ZPackage();
        package.Write(1); package.Write(Protocol); package.Write(revision);
        package.Write(active); package.Write(nonOceanMultiplier); package.Write(oceanMultiplier);
        Send(rpc, package);
    }

    /// <summary>
    /// Accepts only packages of two ints (hello, kind 0) or three ints (acknowledgement, kind 2),
    /// checked again against the kind.
    /// </summary>
    private void ReceiveServer(ZRpc rpc, ZPackage package)
    {
        Peer peer;
        if (session == null || !session.IsServer() || !peers.TryGetValue(rpc, out peer))
        {
            return;
        }
        try
        {
            if (package.Size() != sizeof(int) * 2 && package.Size() != sizeof(int) * 3)
            {
                return;
            }
            int kind = package.ReadInt();
            int protocol = package.ReadInt();
            if (protocol != Protocol)
            {
                return;
            }
            if (kind == 0 && package.Size() == sizeof(int) * 2)
            {
                peer.Hello = true;
                SendSettings(rpc);
            }
            else if (kind == 2 && package.Size() == sizeof(int) * 3 && peer.Hello)
            {
                int ackRevision = package.ReadInt();
                if (ackRevision == revision)
                {
                    peer.Ack = ackRevision;
                }
            }
        }
        catch (Exception error)
        {
            Logger.LogWarning("Invalid config handshake: " + error.Message);
        }
    }

    /// <summary>
    /// Only the server peer's messages are read, and only while this instance is a client.
    /// </summary>
    private void ReceiveClient(ZRpc rpc, ZPackage package)
    {
        if (session == null || session.IsServer() || rpc != serverRpc)
        {
            return;
        }
        try
        {
            if (package.Size() != sizeof(int) * 3 + sizeof(bool) + sizeof(float) * 2 ||
                package.ReadInt() != 1 || package.ReadInt() != Protocol)
            {
                return;
            }
            int updateRevision = package.ReadInt();
            bool enabled = package.ReadBool();
            float nonOcean = package.ReadSingle();
            float ocean = package.ReadSingle();
            // Revisions older than the one held are refused. An equal revision is accepted and
            // acknowledged again, which answers repeated hellos.
            if (!WaveRules.ValidMultiplier(nonOcean) || !WaveRules.ValidMultiplier(ocean) ||
                updateRevision < 1 || updateRevision < revision)
            {
                return;
            }
            SetEffective(enabled, nonOcean, ocean); revision = updateRevision; received = true;
            // Acknowledgement: kind 2, protocol and the revision now applied.
            var ack = new ZPackage(); ack.Write(2); ack.Write(Protocol); ack.Write(revision);
            Send(rpc, ack);
        }
        catch (Exception error) { Logger.LogWarning("Invalid server config: " + error.Message); }
    }

    /// <summary>
    /// Unhooks every registered handler and resets handshake state.
    /// </summary>
    private void ClearNetwork()
    {
        foreach (ZRpc rpc in peers.Keys) rpc.Unregister(RpcName);
        peers.Clear();
        if (serverRpc != null) { serverRpc.Unregister(RpcName); }
        serverRpc = null; received = false; revision = 0;
    }

    /// <summary>
    /// Volumes without a heightmap, with a forced depth or without global wind are not tracked and
    /// keep vanilla depths. All four corner biomes must be present.
    /// </summary>
    private void Capture(WaterVolume water)
    {
        if (water.m_heightmap == null || water.m_forceDepth >= 0f || !water.m_useGlobalWind)
        {
            return;
        }
        var corners = (BiomeSector[])BiomesField.GetValue(water.m_heightmap);
        if (corners == null || corners.Length != 4)
        {
            return;
        }
        for (int i = 0; i < 4; i++)
        {
            if (corners[i] == null)
            {
                return;
            }
        }
        Tile tile;
        if (!tiles.TryGetValue(water, out tile))
        {
            tile = new Tile();
            tiles.Add(water, tile);
        }
        float[] live = water.m_heightmap.GetOceanDepth();
        for (int i = 0; i < 4; i++)
        {
            // Ocean depth is normalized to 0..1 over 10 units: a depth of 4 gives 0.4, and any
            // depth of 10 or more gives 1.
            tile.Vanilla[i] = Mathf.Clamp01(live[i] / 10f);
            tile.Ocean[i] = corners[BiomeCornerOrder[i]].Biome == Heightmap.Biome.Ocean;
        }
        Apply(water, tile);
    }

    /// <summary>
    /// The array from DepthField is the volume's own array, so writing its elements changes the
    /// depth used by the water.
    /// </summary>
    private void Apply(WaterVolume water, Tile tile)
    {
        var depth = (float[])DepthField.GetValue(water);
        for (int i = 0; i < 4; i++)
        {
            // Example: a Non-Ocean corner at 0.4 with multiplier 0.1 becomes 0.04; an Ocean corner
            // at 0.4 with 1.5 becomes 0.6.
            depth[i] = WaveRules.Scale(tile.Vanilla[i], tile.Ocean[i], active,
                nonOceanMultiplier, oceanMultiplier);
        }
        OneDepthField.SetValue(water, WaveRules.ConstantDepth(depth));
        if (water.m_waterSurface != null)
        {
            // The surface material gets the same four values as the depth array.
            water.m_waterSurface.material.SetFloatArray(DepthPropertyId, depth);
        }
    }

    /// <summary>
    /// A destroyed Unity object compares equal to null, so its entry is removed. The dirty set is
    /// cleared every tick, so marks for terrain without tracked water are discarded.
    /// </summary>
    private void RefreshTerrain()
    {
        foreach (KeyValuePair<WaterVolume, Tile> pair in new List<KeyValuePair<WaterVolume, Tile>>(tiles))
        {
            if (pair.Key == null)
            {
                tiles.Remove(pair.Key);
            }
            else if (dirtyTerrain.Contains(pair.Key.m_heightmap))
            {
                Capture(pair.Key);
            }
        }
        dirtyTerrain.Clear();
    }

    /// <summary>
    /// Builds text in Update at the throttled rate; OnGUI only draws it. Empty text means nothing
    /// is drawn.
    /// </summary>
    private void UpdateOverlay()
    {
        overlayText = "";
        if (!overlaySetting.Value || Player.m_localPlayer == null)
        {
            return;
        }

        Vector3 position = Player.m_localPlayer.transform.position;
        Heightmap terrain = Heightmap.FindHeightmap(position);
        var text = new StringBuilder();
        string mode = session == null ? "Waiting for world" :
            (session.IsServer() ? "Local host" :
            (received ? "Server enforced" : "Waiting for server settings"));
        text.AppendFormat("{0}   Revision: {1}\n", mode, revision);
        text.AppendFormat("Enabled: {0}   Non-Ocean: {1:0.##}x   Ocean: {2:0.##}x\n",
            active, nonOceanMultiplier, oceanMultiplier);
        if (terrain == null)
        {
            overlayText = text + "Tile: not loaded";
            return;
        }

        Vector3 center = terrain.transform.position;
        float tileSize = terrain.m_width * terrain.m_scale;
        text.AppendFormat("Tile center: {0:0}, {1:0}   Size: {2:0} m\n", center.x, center.z, tileSize);

        WaterVolume water = null;
        Tile tile = null;
        // Shows the first tracked volume whose heightmap is the tile under the player.
        foreach (KeyValuePair<WaterVolume, Tile> pair in tiles)
        {
            if (pair.Key != null && pair.Key.m_heightmap == terrain)
            {
                water = pair.Key;
                tile = pair.Value;
                break;
            }
        }
        if (water == null)
        {
            overlayText = text + "Water: no tracked volume";
            return;
        }

        var effective = (float[])DepthField.GetValue(water);
        string[] corners = { "NW", "NE", "SE", "SW" };
        for (int i = 0; i < 4; i++)
        {
            text.AppendFormat("{0}  {1}   {2:0.000} -> {3:0.000}\n",
                corners[i], tile.Ocean[i] ? "Ocean" : "Non-Ocean", tile.Vanilla[i], effective[i]);
        }

        // Player position as a 0..1 fraction across the tile. Example: 16 m east of centre on a 64
        // m tile gives u = 0.75.
        float u = (position.x - center.x) / tileSize + 0.5f;
        float v = (position.z - center.z) / tileSize + 0.5f;
        float vanillaAtPlayer = WaveRules.Interpolate(tile.Vanilla, u, v);
        float effectiveAtPlayer = water.Depth(position);
        text.AppendFormat("At player: {0:0.000} -> {1:0.000}   Strength: {2}\n",
            vanillaAtPlayer, effectiveAtPlayer,
            vanillaAtPlayer > 0f ? (100f * effectiveAtPlayer / vanillaAtPlayer).ToString("0.0") + "%" : "n/a");

        float windIntensity = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
        float rawSurface = water.GetWaterSurface(position, 1f);
        text.AppendFormat("Wind: {0:0.000}   Water Y: {1:0.00}   Offset: {2:+0.00;-0.00;0.00} m",
            windIntensity, rawSurface, rawSurface - water.transform.position.y - water.m_surfaceOffset);

        overlayText = text.ToString();
    }

    private void OnGUI()
    {
        if (overlaySetting == null || !overlaySetting.Value || Player.m_localPlayer == null || string.IsNullOrEmpty(overlayText))
        {
            return;
        }
        // Created lazily, since GUI.skin may only be read inside OnGUI.
        if (overlayStyle == null)
        {
            overlayStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                wordWrap = false,
                richText = false
            };
        }
        overlayStyle.normal.textColor = Color.white;
        // Fixed 520 by 230 panel drawn 250 px above the bottom of the screen, never above 16 px
        // from the top.
        var panel = new Rect(16f, Mathf.Max(16f, Screen.height - 250f), 520f, 230f);
        Color oldColor = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.85f);
        GUI.DrawTexture(panel, Texture2D.whiteTexture);
        GUI.color = Color.white;
        GUI.Label(new Rect(panel.x + 10f, panel.y + 8f, panel.width - 20f, panel.height - 16f), overlayText, overlayStyle);
        GUI.color = oldColor;
    }

    /// <summary>
    /// Turning the effect off before unpatching writes vanilla depths back into every tracked
    /// volume.
    /// </summary>
    private void OnDestroy()
    {
        if (configWatcher != null)
        {
            configWatcher.Dispose();
            configWatcher = null;
        }
        ClearNetwork(); SetEffective(false, nonOceanMultiplier, oceanMultiplier);
        if (harmony != null) harmony.UnpatchSelf();
        tiles.Clear();
        instance = null;
    }
}

/// <summary>
/// Pure helpers shared by capture, apply, network validation and the overlay.
/// </summary>
internal static class WaveRules
{
    internal static bool ValidMultiplier(float value)
    {
        // Accepts 0 to 1.5 inclusive and rejects NaN and infinities, so bad config or network
        // values cannot reach the depth arrays.
        return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f && value <= 1.5f;
    }

    internal static float Scale(float vanilla, bool ocean, bool enabled, float nonOceanMultiplier, float oceanMultiplier)
    {
        // When disabled, the vanilla depth is returned unchanged whatever the multipliers hold.
        return enabled ? vanilla * (ocean ? oceanMultiplier : nonOceanMultiplier) : vanilla;
    }

    /// <summary>
    /// Bilinear blend with x and z clamped to 0..1: corners 3 to 2 at z = 0, corners 0 to 1 at z =
    /// 1. Example: corners {1, 1, 0, 0} at z = 0.5 give 0.5.
    /// </summary>
    internal static float Interpolate(float[] corners, float x, float z)
    {
        x = Math.Max(0f, Math.Min(1f, x));
        z = Math.Max(0f, Math.Min(1f, z));
        float south = corners[3] + (corners[2] - corners[3]) * x;
        float north = corners[0] + (corners[1] - corners[0]) * x;
        return south + (north - south) * z;
    }

    /// <summary>
    /// Returns the shared value when all four corners are equal, and -1 otherwise.
    /// </summary>
    internal static float ConstantDepth(float[] corners)
    {
        return corners[0] == corners[1] && corners[0] == corners[2] && corners[0] == corners[3]
            ? corners[0] : -1f;
    }
}
