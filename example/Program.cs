/*
 * Runs a console host for the CalmTheStorms plug-in: World builds three water tiles and the local
 * player, and Main loads the plug-in unless --vanilla is given, hosts or joins a ZNet session and
 * then loops frames. A background thread feeds typed lines into a blocking queue, while the main
 * thread alone runs frames and commands. Each frame sets the clock, updates ZNet, drains the
 * ThreadingHelper queue, then calls every behaviour's Update. Only the screen command draws a
 * frame with OnGUI.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace CalmTheStorms.Example;

// The host's part, on the stand-ins in stubs/: BepInEx loads the plug-in, Unity runs its frames,
// and the game holds a small world of three tiles with the local player on the coast.
public sealed class World
{
    public readonly List<WaterVolume> m_waters = new List<WaterVolume>();
    public readonly Player m_player = new Player();

    public World()
    {
        Heightmap.Biome ocean = Heightmap.Biome.Ocean, land = Heightmap.Biome.Meadows;
        // Tiles are centred 64 apart on x; the middle one mixes two ocean and two land corners.
        AddTile(-64f, new[] { ocean, ocean, ocean, ocean }, new[] { 30f, 30f, 30f, 30f });
        AddTile(0f, new[] { ocean, ocean, land, land }, new[] { 3f, 5f, 12f, 20f });
        AddTile(64f, new[] { land, land, land, land }, new[] { 4f, 4f, 4f, 4f });
        EnvMan.instance = new EnvMan { m_windIntensity = 0.6f };
        Player.m_localPlayer = m_player;
    }

    // As BepInEx does: the class marked [BepInPlugin] in the plug-in's assembly is added as a behaviour.
    public static MonoBehaviour LoadPlugin(Assembly assembly)
    {
        // First throws InvalidOperationException when no type in the assembly carries
        // [BepInPlugin].
        return MonoBehaviour.Add(assembly.GetTypes().First(type => type.GetCustomAttribute<BepInPlugin>() != null));
    }

    public void LoadTiles()
    {
        foreach (WaterVolume water in m_waters)
        {
            water.DetectWaterDepth();
        }
    }

    public void Frame(float time, bool draw)
    {
        Time.realtimeSinceStartup = time;
        ZNet.instance?.Update();
        // Actions handed in by other threads run before the behaviours' Update, so Update sees
        // their changes in the same frame.
        ThreadingHelper.RunQueue();
        MonoBehaviour.RunFrame(draw);
    }

    public void Destroy()
    {
        foreach (WaterVolume water in m_waters)
        {
            UnityEngine.Object.Destroy(water.m_heightmap);
            UnityEngine.Object.Destroy(water);
        }
        Player.m_localPlayer = null;
        EnvMan.instance = null;
    }

    private void AddTile(float x, Heightmap.Biome[] biomes, float[] depth)
    {
        var center = new Vector3(x, 0f, 0f);
        var water = new WaterVolume { m_heightmap = new Heightmap(center, biomes, depth) };
        water.transform.position = center;
        m_waters.Add(water);
    }
}

public static class Program
{
    private const string Commands = "Commands: move X Z | terrain NW NE SE SW (ocean depths in metres) | screen | quit";

    public static void Main(string[] args)
    {
        // --vanilla may appear anywhere. "server 2500 Host --vanilla" gives words [server, 2500,
        // Host], which means server mode on port 2500 without the plug-in. A port that is not a
        // number makes int.Parse throw.
        string[] words = args.Where(arg => arg != "--vanilla").ToArray();
        bool server = words.FirstOrDefault() == "server";
        int port = words.Length > 1 ? int.Parse(words[1]) : 2456;
        var world = new World();
        MonoBehaviour plugin = args.Contains("--vanilla") ? null : World.LoadPlugin(Assembly.Load("CalmTheStorms"));
        world.LoadTiles();
        ZNet.instance = new ZNet(server, port, words.Length > 2 ? words[2] : (server ? "Host" : "Viking"));
        Console.WriteLine((server ? "Hosting" : "Joined") + " a world on 127.0.0.1:" + ZNet.instance.m_hostPort + ". " + Commands);

        var input = new BlockingCollection<string>();
        // ReadLine blocks, so it runs on a background thread that cannot keep the process alive;
        // end of input completes the queue, which ends the main loop once the queue is drained.
        new Thread(() =>
        {
            string typed;
            while ((typed = Console.ReadLine()) != null)
            {
                input.Add(typed);
            }
            input.CompleteAdding();
        }) { IsBackground = true }.Start();

        Stopwatch clock = Stopwatch.StartNew();
        string line = null;
        while (line != "quit" && !input.IsCompleted)
        {
            world.Frame((float)clock.Elapsed.TotalSeconds, false);
            if (!server && ZNet.instance.GetServerPeer() == null)
            {
                Console.WriteLine("Disconnected: the connection to the server is gone.");
                break;
            }
            // Waits at most 200 ms, so idle frames run about five times a second; on a timeout
            // line becomes null, so the quit test stays false.
            if (input.TryTake(out line, 200))
            {
                Run(world, line, (float)clock.Elapsed.TotalSeconds);
            }
        }
        // The plug-in's OnDestroy runs while ZNet is still up, before its Shutdown.
        if (plugin != null)
        {
            UnityEngine.Object.Destroy(plugin);
        }
        ZNet.instance.Shutdown();
    }

    private static void Run(World world, string line, float time)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        float[] numbers = new float[Math.Max(0, words.Length - 1)];
        // Arguments parse in the invariant culture, so "1.5" works and "1,5" fails; a bare command
        // counts as numeric because All over an empty sequence is true.
        bool numeric = words.Skip(1).Select((word, i) => float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i])).All(parsed => parsed);
        Heightmap terrain = Heightmap.FindHeightmap(world.m_player.transform.position);
        WaterVolume water = world.m_waters.Find(tile => tile.m_heightmap == terrain);
        switch (words.FirstOrDefault())
        {
            // A failed guard falls to default and prints the commands, as "move 10" does, while
            // "move 10 -5" puts the player at (10, 0, -5).
            case "move" when numeric && numbers.Length == 2:
                world.m_player.transform.position = new Vector3(numbers[0], 0f, numbers[1]);
                break;
            // Overwrites the first four depths of the heightmap under the player and rebuilds it.
            case "terrain" when numeric && numbers.Length == 4 && terrain != null:
                numbers.CopyTo(terrain.m_terrainDepth, 0);
                terrain.Regenerate();
                break;
            case "screen":
                if (water != null)
                {
                    float[] depth = water.m_waterSurface.material.GetFloatArray(Shader.PropertyToID("_depth"));
                    Console.WriteLine("_depth NW NE SE SW: " + string.Join("  ", depth.Select(value => value.ToString("0.000"))));
                    Console.WriteLine("Water height at the player: " + water.GetWaterSurface(world.m_player.transform.position, 1f).ToString("0.000"));
                }
                // Draws with the time taken before the command ran, so the clock does not advance
                // for this frame.
                world.Frame(time, true);
                break;
            case "quit":
                break;
            default:
                Console.WriteLine(Commands);
                break;
        }
    }
}
