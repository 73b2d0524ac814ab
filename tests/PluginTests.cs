/*
 * Runs the plug-in end to end through the example host. Each test loads it in a fresh temporary
 * folder and may seed its config file first. It then hosts or joins a loopback world and steps
 * game time in half-second frames, checking corner depths, console output and the packages
 * exchanged. Settings packages built by Package start with a kind (0 hello, 1 settings, 2
 * acknowledgement) and protocol 2. Settings add a revision, the enabled flag and the non-ocean and
 * ocean multipliers; an acknowledgement adds a revision. The working directory, Console and
 * ZNet.instance belong to the whole process, so parallel test runs are turned off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using CalmTheStorms.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalmTheStorms.Tests;

// The plug-in as the example host runs it, in a folder of its own; game time moves only when a test steps it.
public sealed class PluginTests : IDisposable
{
    private const string RpcName = "CalmTheStorms_Config_v2";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder, deleted
    /// again in Dispose.
    /// </summary>
    private readonly string m_folder = Directory.CreateTempSubdirectory("calmthestorms").FullName;
    private readonly StringWriter m_console = new StringWriter();
    private readonly World m_world = new World();
    private readonly List<ZNet> m_nets = new List<ZNet>();
    private MonoBehaviour m_plugin;
    /// <summary>
    /// Game clock in seconds that only Step advances; World.Frame receives it in place of real
    /// time.
    /// </summary>
    private float m_time;

    public PluginTests()
    {
        // Makes the test folder current, so the config file that ConfigPath names is per test.
        Directory.SetCurrentDirectory(m_folder);
        // Captures everything written to the console, so Count and the overlay test can search the
        // plug-in's output.
        Console.SetOut(m_console);
        Time.realtimeSinceStartup = 0f;
    }

    private string ConfigPath => Path.Combine(m_folder, "BepInEx", "config", Plugin.PluginId + ".cfg");
    private WaterVolume Coast => m_world.m_waters[1];

    public void Dispose()
    {
        if (m_plugin != null)
        {
            UnityEngine.Object.Destroy(m_plugin);
        }
        m_world.Destroy();
        m_nets.ForEach(net => net.Shutdown());
        // Clears the shared instance so the next test doesn't find this test's shut-down net.
        ZNet.instance = null;
        // Moves out of the folder before it is deleted, so the folder being removed isn't the
        // working directory.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(m_folder, true);
    }

    [Fact]
    public void LoadWritesFourSettingsPatchesAndKeepsASavedValueOverARestart()
    {
        Load();
        string saved = File.ReadAllText(ConfigPath);
        foreach (string line in new[] { "[Server]", "Enabled = True", "NonOceanMultiplier = 0.1", "OceanMultiplier = 1", "[Display]", "ShowOverlay = False" })
        {
            Assert.Contains(line, saved);
        }
        // Exactly three patched methods must list the plug-in's id among their owners.
        Assert.Equal(3, Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.PluginId)));
        // Changes a saved value and reloads the plug-in, which must keep 0.5 rather than write the
        // default 0.1 back.
        File.WriteAllText(ConfigPath, saved.Replace("NonOceanMultiplier = 0.1", "NonOceanMultiplier = 0.5"));
        UnityEngine.Object.Destroy(m_plugin);
        Load();
        Assert.Contains("NonOceanMultiplier = 0.5", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void CoastTileScalesNonOceanAndOceanCornersAndAMultiplierAbove1RaisesTheWave()
    {
        Load("[Server]\nNonOceanMultiplier = 0.5\nOceanMultiplier = 1.5");
        Host();
        // The vanilla coast corners are 0.3, 0.5, 1 and 1 (NW, NE, SE, SW); the two non-ocean
        // corners are multiplied by 0.5, giving 0.15 and 0.25, and the two ocean corners by 1.5,
        // giving 1.5.
        Assert.Equal(new[] { 0.15, 0.25, 1.5, 1.5 }, Depth(Coast));
        Assert.Equal(new[] { 0.15, 0.25, 1.5, 1.5 }, Rounded(Coast.m_waterSurface.material.GetFloatArray(Shader.PropertyToID("_depth"))));
        var wind = new Vector4(1f, 0f, 0f, 1f);
        // The wave at depth 1.5 must be 1.5 times the wave at depth 1, which the clamped Lerp in
        // CalcWave alone would not give.
        Assert.Equal(1.5f * WaterVolume.CalcWave(default, 1f, wind, 1f, 1f, 1f), WaterVolume.CalcWave(default, 1.5f, wind, 1f, 1f, 1f), 4);
    }

    [Fact]
    public void RegeneratedTerrainIsCapturedAgainAndDestroyedWaterIsDropped()
    {
        Load();
        Host();
        WaterVolume inland = m_world.m_waters[2];
        Coast.m_heightmap.m_terrainDepth[0] = 10f;
        Coast.m_heightmap.Regenerate();
        UnityEngine.Object.Destroy(inland);
        inland.m_heightmap.m_terrainDepth[0] = 10f;
        inland.m_heightmap.Regenerate();
        Step();
        // The NW terrain depth of 10 m normalises to 1 (10 / 10, clamped) and times the default
        // 0.1 gives 0.1, so the coast was captured again; the destroyed inland volume keeps its
        // earlier 0.04 at every corner.
        Assert.Equal(new[] { 0.1, 0.05, 1, 1 }, Depth(Coast));
        Assert.Equal(new[] { 0.04, 0.04, 0.04, 0.04 }, Depth(inland));
    }

    [Fact]
    public void SavedConfigReloadsLiveAndAnOutOfRangeValueIsIgnored()
    {
        Load();
        Host();
        File.WriteAllText(ConfigPath, "[Server]\nNonOceanMultiplier = 0.5");
        // Waits for the file watcher: 0.15 is the vanilla NW 0.3 times the new 0.5.
        Until(() => Step() && Depth(Coast)[0] == 0.15);
        int reloads = Count("Config reloaded");
        // 1.6 is above the 1.5 limit, so the reload must leave the NW depth at 0.15 and must not
        // advance the revision from 2 to 3.
        File.WriteAllText(ConfigPath, "[Server]\nNonOceanMultiplier = 1.6");
        Until(() => Step() && Count("Config reloaded") > reloads);
        Step();
        Assert.Equal(0.15, Depth(Coast)[0]);
        Assert.Equal(0, Count("Server settings revision 3"));
    }

    [Fact]
    public void ServerAnswersHelloResendsChangesAndDisconnectsAClientThatNeverAcknowledges()
    {
        Load();
        Host();
        var inbox = new List<ZPackage>();
        var unanswered = new List<ZPackage>();
        ZNet modded = Join(inbox);
        ZNet unmodded = Join(unanswered);
        Step();
        // Malformed hellos (wrong size, protocol, kind) and an acknowledgement before hello are ignored.
        foreach (ZPackage package in new[] { Package(2, 2, 1), Package(0, 2, 1), Package(0, 3), Package(5, 2) })
        {
            unmodded.GetServerPeer().m_rpc.Invoke(RpcName, package);
        }
        ZRpc rpc = modded.GetServerPeer().m_rpc;
        // The client's hello must be answered with revision 1 and the defaults: enabled, non-ocean
        // 0.1, ocean 1.
        rpc.Invoke(RpcName, Package(0, 2));
        Until(() => inbox.Count == 1);
        Assert.Equal(Package(1, 2, 1, true, 0.1f, 1f).GetArray(), inbox[0].GetArray());
        // Changing the ocean multiplier must push revision 2 with 0.5 to the connected client
        // without it asking.
        File.WriteAllText(ConfigPath, "[Server]\nOceanMultiplier = 0.5");
        ((BaseUnityPlugin)m_plugin).Config.Reload();
        Step();
        Until(() => inbox.Count == 2);
        Assert.Equal(Package(1, 2, 2, true, 0.1f, 0.5f).GetArray(), inbox[1].GetArray());
        // Acknowledges revision 2 and then says hello again, which must bring a third settings
        // package.
        rpc.Invoke(RpcName, Package(2, 2, 2));
        rpc.Invoke(RpcName, Package(0, 2));
        Until(() => inbox.Count == 3);
        // Thirty seconds of game time: the client that never sent a proper hello or
        // acknowledgement is dropped, the modded one stays and the unanswered inbox stays empty.
        Step(60);
        Until(() => unmodded.GetServerPeer() == null);
        Assert.NotNull(modded.GetServerPeer());
        Assert.Empty(unanswered);
    }

    [Fact]
    public void ClientStaysVanillaLeavesAServerWithoutSettingsAndAppliesAndAcknowledgesSettings()
    {
        Load();
        ZNet server = Net(true, 0);
        var inbox = new List<ZPackage>();
        ZRpc rpc = Connect(server, inbox);
        // Two seconds of game time without an answer must bring a second, identical hello from the
        // plug-in.
        Step(4);
        Until(() => inbox.Count == 2);
        Assert.All(inbox, hello => Assert.Equal(Package(0, 2).GetArray(), hello.GetArray()));
        // Another 29 seconds without settings: the plug-in leaves this server and the coast keeps
        // its vanilla depths.
        Step(58);
        Until(() => ZNet.instance.GetServerPeer() == null);
        Assert.Equal(new[] { 0.3, 0.5, 1, 1 }, Depth(Coast));

        inbox.Clear();
        rpc = Connect(server, inbox);
        Until(() => inbox.Count == 1);
        // Revision 1 with 0.5 and 1.5 must be acknowledged as Package(2, 2, 1) and applied, giving
        // 0.15, 0.25, 1.5 and 1.5.
        rpc.Invoke(RpcName, Package(1, 2, 1, true, 0.5f, 1.5f));
        Until(() => inbox.Count == 2);
        Assert.Equal(Package(2, 2, 1).GetArray(), inbox[1].GetArray());
        Assert.Equal(new[] { 0.15, 0.25, 1.5, 1.5 }, Depth(Coast));
        // Once settings were acknowledged, a further 30.5 seconds must not make the plug-in leave.
        Step(61);
        Assert.NotNull(ZNet.instance.GetServerPeer());
    }

    [Fact]
    public void ClientIgnoresMalformedStaleAndInvalidSettings()
    {
        Load();
        ZNet server = Net(true, 0);
        var inbox = new List<ZPackage>();
        ZRpc rpc = Connect(server, inbox);
        Until(() => inbox.Count == 1);
        // In order: ocean multiplier missing, kind 3, protocol 3, revision 0, non-ocean 1.6, ocean
        // NaN, then valid revision 3, stale revision 2 and valid revision 4. Only revisions 3 and
        // 4 may be acknowledged.
        foreach (ZPackage package in new[] { Package(1, 2, 1, true, 0.5f), Package(3, 2, 1, true, 0.5f, 0.5f),
            Package(1, 3, 1, true, 0.5f, 0.5f), Package(1, 2, 0, true, 0.5f, 0.5f), Package(1, 2, 1, true, 1.6f, 0.5f),
            Package(1, 2, 1, true, 0.5f, float.NaN), Package(1, 2, 3, true, 0.5f, 0.5f), Package(1, 2, 2, true, 1f, 1f),
            Package(1, 2, 4, true, 0.2f, 0.5f) })
        {
            rpc.Invoke(RpcName, package);
        }
        Until(() => inbox.Count >= 3);
        Assert.Equal(new[] { Package(2, 2, 3).GetArray(), Package(2, 2, 4).GetArray() }, inbox.Skip(1).Select(ack => ack.GetArray()));
        // Revision 4 wins: 0.3 and 0.5 times 0.2 give 0.06 and 0.1, and the ocean corners times
        // 0.5 give 0.5.
        Assert.Equal(new[] { 0.06, 0.1, 0.5, 0.5 }, Depth(Coast));
    }

    [Fact]
    public void OverlayShowsModeMultipliersTileCornersAndWavesAtThePlayer()
    {
        Load("[Display]\nShowOverlay = true");
        Host();
        m_world.Frame(m_time, true);
        // Corners are listed NW, NE, SE, SW with vanilla and scaled values, and the strength 74.3%
        // matches 0.520 / 0.700.
        Assert.Contains("Local host   Revision: 1\nEnabled: True   Non-Ocean: 0.1x   Ocean: 1x\nTile center: 0, 0   Size: 64 m\n" +
            "NW  Non-Ocean   0.300 -> 0.030\nNE  Non-Ocean   0.500 -> 0.050\nSE  Ocean   1.000 -> 1.000\nSW  Ocean   1.000 -> 1.000\n" +
            "At player: 0.700 -> 0.520   Strength: 74.3%\nWind: 0.600   Water Y: ", m_console.ToString());
    }

    [Fact]
    public void UnloadPutsTheWaterBackToVanillaAndRemovesThePatches()
    {
        Load();
        Host();
        UnityEngine.Object.Destroy(m_plugin);
        // Destroying the plug-in must restore the vanilla 0.3, 0.5, 1 and 1 and remove every patch
        // owned by its id.
        Assert.Equal(new[] { 0.3, 0.5, 1, 1 }, Depth(Coast));
        Assert.False(Harmony.HasAnyPatches(Plugin.PluginId));
    }

    [Theory]
    [InlineData(0f, true)]
    [InlineData(1.5f, true)]
    [InlineData(-0.01f, false)]
    [InlineData(1.51f, false)]
    [InlineData(float.NaN, false)]
    [InlineData(float.PositiveInfinity, false)]
    public void MultipliersAreValidFrom0To1Point5(float value, bool valid)
    {
        Assert.Equal(valid, WaveRules.ValidMultiplier(value));
    }

    [Fact]
    public void CornersInterpolateAcrossTheTileAndEqualCornersGiveOneDepth()
    {
        float[] corners = { 0.1f, 0.2f, 0.3f, 0.4f };
        // The corner array is in the order NW, NE, SE, SW, with x running west to east and z south
        // to north, so (0, 1) is NW at index 0. The point (2, -1) lies outside the tile and gives
        // SE's 0.3, as if clamped to the nearest corner.
        Assert.Equal(0.1, WaveRules.Interpolate(corners, 0f, 1f), 5);
        Assert.Equal(0.3, WaveRules.Interpolate(corners, 2f, -1f), 5);
        // Corners that differ give -1, the same marker WaterVolume uses for "no single depth";
        // four equal corners give their shared value.
        Assert.Equal(-1f, WaveRules.ConstantDepth(corners));
        Assert.Equal(0.5f, WaveRules.ConstantDepth(new[] { 0.5f, 0.5f, 0.5f, 0.5f }));
    }

    private void Load(string settings = null)
    {
        if (settings != null)
        {
            // The config is written before the plug-in starts, so it is read on load; the folder
            // has to exist first.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, settings);
        }
        m_plugin = World.LoadPlugin(typeof(Plugin).Assembly);
        m_world.LoadTiles();
    }

    // The plug-in hosts the world: its first tick as a server applies its settings.
    private void Host()
    {
        // Port 0 lets the system pick a free port, which ZNet reads back into m_hostPort for later
        // joins.
        ZNet.instance = Net(true, 0);
        Step();
    }

    // A client of the test's own joins the plug-in's server; what the plug-in sends it lands in the inbox.
    private ZNet Join(List<ZPackage> inbox)
    {
        ZNet client = Net(false, ZNet.instance.m_hostPort);
        // The handler is registered right after connecting, before the handshake is awaited.
        client.GetServerPeer().m_rpc.Register<ZPackage>(RpcName, (rpc, package) => inbox.Add(package));
        Until(() => client.GetServerPeer().IsReady());
        return client;
    }

    // The plug-in joins the test's own server; what it sends lands in the inbox; the server's end is returned.
    private ZRpc Connect(ZNet server, List<ZPackage> inbox)
    {
        Step();
        ZNet.instance = Net(false, server.m_hostPort);
        Until(() => ZNet.instance.GetServerPeer().IsReady());
        // The plug-in's connection is the server's newest peer, so Last gives its end.
        ZRpc rpc = server.GetPeers().Last().m_rpc;
        rpc.Register<ZPackage>(RpcName, (sender, package) => inbox.Add(package));
        Step();
        return rpc;
    }

    private ZNet Net(bool server, int port)
    {
        var net = new ZNet(server, port, "Viking");
        m_nets.Add(net);
        return net;
    }

    // Half a second of game time a step: one frame of the host, with the test's own peers run too.
    private bool Step(int steps = 1)
    {
        for (int i = 0; i < steps; i++)
        {
            // Each step is half a second, so Step(60) is thirty seconds of game time.
            m_time += 0.5f;
            Pump();
        }
        // Always true, so a Step can be chained inside an Until condition with &&.
        return true;
    }

    private void Pump()
    {
        m_world.Frame(m_time, false);
        // ZNet.instance is left out here; every other net this test created is updated once per
        // frame.
        foreach (ZNet net in m_nets.Where(net => net != ZNet.instance))
        {
            net.Update();
        }
    }

    // Waits in real time for what a socket or the file watcher delivers, then a little longer for anything after it.
    private void Until(Func<bool> condition)
    {
        // Gives up after 500 tries of 10 ms, about five seconds, and the assertion below then
        // fails the test.
        for (int i = 0; i < 500 && !condition(); i++)
        {
            Thread.Sleep(10);
            Pump();
        }
        Assert.True(condition());
        Thread.Sleep(50);
        Pump();
    }

    private int Count(string text)
    {
        // Splitting on the text gives one more part than it has occurrences: "a X b X" gives three
        // parts, so two.
        return m_console.ToString().Split(text).Length - 1;
    }

    private static double[] Depth(WaterVolume water)
    {
        // Reads the private normalised depths by reflection and rounds them to three places, so
        // 0.15000001 compares equal to 0.15.
        return Rounded((float[])AccessTools.Field(typeof(WaterVolume), "m_normalizedDepth").GetValue(water));
    }

    private static double[] Rounded(float[] values)
    {
        return values.Select(value => Math.Round(value, 3)).ToArray();
    }

    private static ZPackage Package(params object[] values)
    {
        var package = new ZPackage();
        foreach (object value in values)
        {
            // Values that are neither int nor bool must be boxed floats, since unboxing a double
            // as float throws.
            if (value is int number)
            {
                package.Write(number);
            }
            else if (value is bool flag)
            {
                package.Write(flag);
            }
            else
            {
                package.Write((float)value);
            }
        }
        return package;
    }
}
