// The host's part: what the game and the mod loader do around the plugin, kept short. It lists the
// mods named on the command line as installed, loads the plugin as the loader does, builds a small
// world as the game would, runs frames and types each line of standard input into the console.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using PerformantWorld;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

public static class Program
{
    private const int FramesPerLine = 60;

    public static void Main(string[] installedMods)
    {
        LoadPlugin(installedMods);
        World world = World.Build();
        world.Frames(FramesPerLine);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            Console.WriteLine("> " + line);
            if (Enum.TryParse(line, true, out KeyCode key) && key != KeyCode.None)
            {
                world.Press(key);
            }
            else if (line.Length > 0)
            {
                foreach (string answer in world.Type(line))
                {
                    Console.WriteLine("  " + answer);
                }
            }
            // The message HUD prints its own messages as they are shown.
            world.Frames(FramesPerLine);
            foreach (string overlay in GUI.Drawn)
            {
                Console.WriteLine("  [overlay]\n    " + overlay.Replace("\n", "\n    "));
            }
        }
        world.Close();
    }

    // The mods named are listed as installed before the plugin loads, as the loader does for the
    // plugins it finds.
    public static void LoadPlugin(IEnumerable<string> installedMods)
    {
        foreach (string guid in installedMods)
        {
            Chainloader.PluginInfos[guid] = new PluginInfo(guid, guid);
        }
        Chainloader.LoadPlugin(typeof(PerformantWorldPlugin));
    }
}

// A small world as the game builds one: camera, network, objects made from prefabs, a player,
// grass, map, ground, a few building pieces, a creature, a torch, a smoke puff, messages and the
// console.
public sealed class World
{
    private const float FrameSeconds = 1f / 60f;

    public GameObject Root;
    public GameObject Prefabs;
    public Camera Camera;
    public ZNet Net;
    public ZNetScene Scene;
    public Player Player;
    public MessageHud Hud;
    public Terminal Terminal;
    public Minimap Minimap;
    public ClutterSystem Clutter;
    public Heightmap Ground;
    public Shader FadingShader;

    public static World Build()
    {
        World world = new World();
        world.Prefabs = new GameObject("prefabs");
        // Prefabs sit under an inactive object, so they never run themselves.
        world.Prefabs.SetActive(false);
        GameObject cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        world.Camera = cameraObject.AddComponent<Camera>();
        world.Camera.transform.position = new Vector3(0f, 2f, 0f);

        world.Root = new GameObject("world");
        world.Net = world.Root.AddComponent<ZNet>();
        world.Scene = world.Root.AddComponent<ZNetScene>();
        world.Hud = world.Root.AddComponent<MessageHud>();
        world.Terminal = world.Root.AddComponent<Terminal>();
        world.Minimap = world.Root.AddComponent<Minimap>();

        world.FadingShader = new Shader("Custom/Piece", new[] { "LOD_FADE_CROSSFADE" });
        Shader plainShader = new Shader("Custom/Item");
        world.Scene.m_prefabs.Add(world.Prefab("wood_wall", world.FadingShader, typeof(ZNetView), typeof(WearNTear)));
        world.Scene.m_prefabs.Add(world.Prefab("Rock", world.FadingShader, typeof(ZNetView)));
        world.Scene.m_prefabs.Add(world.Prefab("Coins", plainShader, typeof(ZNetView)));
        world.Scene.m_prefabs.Add(world.Prefab("Boar", world.FadingShader, typeof(ZNetView), typeof(Character), typeof(MonsterAI)));

        world.Player = new GameObject("Player").AddComponent<Player>();

        GameObject grass = world.Prefab("Grass", new Shader("Custom/Grass"), typeof(InstanceRenderer));
        InstanceRenderer grassRenderer = grass.GetComponent<InstanceRenderer>();
        grassRenderer.m_useLod = true;
        grassRenderer.m_lodMinDistance = 10f;
        grassRenderer.m_lodMaxDistance = 30f;
        GameObject clutterObject = new GameObject("clutter");
        world.Clutter = clutterObject.AddComponent<ClutterSystem>();
        world.Clutter.m_clutter.Add(new ClutterSystem.Clutter { m_name = "grass", m_prefab = grass, m_instanced = true, m_amount = 20 });

        Shader terrainShader = new Shader("Custom/Heightmap", null,
            new[] { ("_Color", ShaderPropertyType.Color), ("_Smoothness", ShaderPropertyType.Float) });
        Material terrain = new Material(terrainShader);
        terrain.SetColor("_Color", new Color(0.4f, 0.6f, 0.3f, 1f));
        terrain.SetFloat("_Smoothness", 0.2f);
        world.Ground = new GameObject("zone").AddComponent<Heightmap>();
        world.Ground.m_material = terrain;

        for (int i = 0; i < 3; i++)
        {
            world.Scene.Enqueue(new ZDO("wood_wall", new Vector3(30f + 2f * i, Heightmap.GetGroundHeight(new Vector3(30f + 2f * i, 0f, 0f)), 0f)));
            world.Scene.Enqueue(new ZDO("Rock", new Vector3(-40f, 0f, 10f * i)));
        }
        world.Scene.Enqueue(new ZDO("Coins", new Vector3(3f, 0f, 3f)));
        world.Scene.Enqueue(new ZDO("Boar", new Vector3(80f, 0f, 80f)));

        GameObject torch = new GameObject("torch");
        torch.transform.position = new Vector3(60f, 1f, 0f);
        torch.AddComponent<Light>();
        torch.AddComponent<LightFlicker>();

        GameObject puff = new GameObject("smoke");
        puff.transform.position = new Vector3(5f, 3f, 5f);
        puff.AddComponent<Rigidbody>().useGravity = false;
        puff.AddComponent<Smoke>();
        return world;
    }

    // A prefab with a renderer drawing with the given shader, and the components given.
    public GameObject Prefab(string name, Shader shader, params Type[] components)
    {
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(Prefabs.transform);
        prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        prefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(shader) };
        foreach (Type component in components)
        {
            prefab.AddComponent(component);
        }
        return prefab;
    }

    public void Frames(int count, float seconds = FrameSeconds)
    {
        for (int i = 0; i < count; i++)
        {
            EngineLoop.RunFrame(seconds);
        }
    }

    // Presses a key for one frame.
    public void Press(KeyCode key)
    {
        Input.Press(key);
        EngineLoop.RunFrame(FrameSeconds);
    }

    // Types a line into the console and gives back what it wrote.
    public List<string> Type(string line)
    {
        Terminal.m_output.Clear();
        Terminal.TryRunCommand(line);
        return new List<string>(Terminal.m_output);
    }

    // The world closes, as when the player logs out.
    public void Close()
    {
        Object.Destroy(Root);
    }
}
