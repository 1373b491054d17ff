using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using CyteBex;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// The stand-ins keep one scene and the plugin keeps static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The game's player as the tests' game has it; its data can be left null to hide health.</summary>
public class Player : MonoBehaviour
{
    public static Player localPlayer;
    public PlayerData data = new PlayerData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(float damage, Vector3 force, Vector3 point) => data.health -= damage;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamageScaled(float scale, int ticks, float damage) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamageTicks(int damageTicks) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamageCount(int count) { }
}

public class PlayerData
{
    public float health = 100f;
    public bool dead;
}

/// <summary>
/// The host as BepInEx and a game join the plugin: a scene with a camera at (0, 1.6, -4) looking
/// along z, a floor whose top is y = 0, players me (local) at the origin and bot at (2, 0, 0), and
/// the plugin added to a kept object, with its config file in a fresh folder.
/// </summary>
public sealed class Game : IDisposable
{
    public readonly StringWriter Log = new StringWriter();
    private readonly TextWriter console = Console.Out;
    private readonly string home = Directory.GetCurrentDirectory();
    public readonly string ConfigPath;
    public GameObject Loader;
    public Camera Camera;
    public Player Me, Bot;

    /// <summary>Settings are lines of the config file, e.g. "[General]", "Intensity = 2".</summary>
    public Game(params string[] settings)
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("blood").FullName);
        ConfigPath = Path.Combine("BepInEx", "config", "CyteBex.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllLines(ConfigPath, settings);
        Console.SetOut(Log);
        BuildScene();
        Load();
    }

    public void BuildScene()
    {
        Camera = new GameObject("Main Camera").AddComponent<Camera>();
        Camera.transform.position = new Vector3(0f, 1.6f, -4f);
        GameObject floor = new GameObject("Floor");
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
        Me = new GameObject("me").AddComponent<Player>();
        Bot = new GameObject("bot").AddComponent<Player>();
        Bot.transform.position = new Vector3(2f, 0f, 0f);
        Player.localPlayer = Me;
    }

    /// <summary>What BepInEx does at start; the first polls then find the players.</summary>
    public void Load()
    {
        Loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(Loader);
        Loader.AddComponent<BloodPlugin>();
        Run(0.1f);
    }

    public void Unload()
    {
        Object.Destroy(Loader);
        new Harmony("CyteBex").UnpatchAll("CyteBex");
    }

    public void Run(float seconds)
    {
        for (int i = 0; i < Math.Round(seconds * 60f); i++) Engine.Frame(1f / 60f);
    }

    public void PressF8()
    {
        Engine.Press(KeyCode.F8);
        Engine.Frame(1f / 60f);
    }

    public static int Chunks() => Resources.FindObjectsOfTypeAll<ParticleSystem>().Sum(p => p.particleCount);

    /// <summary>The newest particle system that holds chunks: the one sprayed when only one spray is alive.</summary>
    public static ParticleSystem Sprayed() => Resources.FindObjectsOfTypeAll<ParticleSystem>().Last(p => p.particleCount > 0);

    /// <summary>Splats carry the mesh "BloodBlob", puddles "BloodPuddle".</summary>
    public static Transform[] Decals(string mesh) => Resources.FindObjectsOfTypeAll<MeshFilter>()
        .Where(f => f.sharedMesh != null && f.sharedMesh.name == mesh).Select(f => f.transform).ToArray();

    public int Count(string text) => Log.ToString().Split(text).Length - 1;

    public void Dispose()
    {
        if (Loader != null) Unload();
        SceneManager.LoadScene("Empty");
        Console.SetOut(console);
        Directory.SetCurrentDirectory(home);
    }
}
