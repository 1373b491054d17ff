// The host of the plugin: BepInEx's loader (find the [BepInPlugin] class, add it to a kept object)
// and a small game (a camera, a floor and two players) on the Unity stand-in, driven by commands
// read from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

const float FrameTime = 1f / 60f;
const string Usage = "usage: f8 | hit <me|bot> <damage> [fx fy fz] | health <me|bot> <value> | die <me|bot> | wait <seconds> | scene";

// Loads the plugin assembly by name and takes the first type marked with BepInPlugin; First throws
// if none is marked, so the program stops before any game object is made.
Type pluginType = Assembly.Load("BloodPlugin").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
GameObject loader = new GameObject("BepInEx_Manager");
// Registers the loader object to be kept across scene loads, since the scene command below reloads
// the scene.
Object.DontDestroyOnLoad(loader);
// Adding the component creates the plugin and calls its Awake, if it has one, before BuildScene
// makes the players.
loader.AddComponent(pluginType);

Dictionary<string, Player> players = BuildScene();
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // Arguments come after the command word for wait and after the player name for every other
    // command: "hit bot 30 0 5 0" gives [30, 0, 5, 0], "wait 0.5" gives [0.5], and "f8" gives
    // none.
    float[] numbers = words.Skip(words[0] == "wait" ? 1 : 2).Select(Number).ToArray();
    // False when the second word is missing or names neither me nor bot, so commands that need a
    // player fall through to the usage line.
    bool player = words.Length > 1 && players.ContainsKey(words[1]);
    int frames = 1;
    // Number turns a word that does not parse into NaN, so one non-numeric argument rejects the
    // whole line.
    if (numbers.Any(float.IsNaN)) { Console.WriteLine(Usage); continue; }
    if (words[0] == "f8" && words.Length == 1) Engine.Press(KeyCode.F8);
    else if (words[0] == "hit" && player && (numbers.Length == 1 || numbers.Length == 4))
    {
        Player victim = players[words[1]];
        // Without the three force values the hit uses zero force; the hit point is always the
        // victim's own position.
        Vector3 force = numbers.Length == 4 ? new Vector3(numbers[1], numbers[2], numbers[3]) : Vector3.zero;
        victim.TakeDamage(numbers[0], force, victim.transform.position);
    }
    else if (words[0] == "health" && player && numbers.Length == 1) players[words[1]].data.health = numbers[0];
    else if (words[0] == "die" && player && words.Length == 2) { players[words[1]].data.health = 0f; players[words[1]].data.dead = true; }
    else if (words[0] == "wait" && numbers.Length == 1 && numbers[0] >= 0f) frames = (int)Math.Round(numbers[0] / FrameTime);
    else if (words[0] == "scene" && words.Length == 1) { SceneManager.LoadScene("Game"); players = BuildScene(); }
    else { Console.WriteLine(Usage); continue; }
    // Every accepted command except wait runs exactly one frame, so Update sees the new health or
    // the pressed key before the scene is printed.
    for (int i = 0; i < frames; i++) Engine.Frame(FrameTime);
    PrintScene();
}
// Reached at the end of input; destroying the loader destroys the plugin component and calls its
// OnDestroy.
Object.Destroy(loader);

// The invariant culture makes "0.5" parse the same way under any system locale.
static float Number(string word) => float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : float.NaN;

static Dictionary<string, Player> BuildScene()
{
    GameObject camera = new GameObject("Main Camera");
    camera.AddComponent<Camera>();
    camera.transform.position = new Vector3(0f, 1.6f, -4f);
    GameObject floor = new GameObject("Floor");
    floor.transform.position = new Vector3(0f, -0.5f, 0f);
    floor.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
    Dictionary<string, Player> players = new Dictionary<string, Player>();
    // me stands at the origin and bot two units to its right, both on the floor's top face at y =
    // 0.
    foreach ((string name, float x) in new[] { ("me", 0f), ("bot", 2f) })
    {
        GameObject body = new GameObject(name);
        body.transform.position = new Vector3(x, 0f, 0f);
        players[name] = body.AddComponent<Player>();
    }
    // Each rebuild points localPlayer at the new me.
    Player.localPlayer = players["me"];
    return players;
}

/// <summary>One line: blood chunks alive, then the count and largest scale of splats and of puddles.</summary>
static void PrintScene()
{
    // Sums live particles over every particle system, including those on inactive objects, because
    // FindObjectsOfTypeAll does not filter on activity.
    int chunks = Resources.FindObjectsOfTypeAll<ParticleSystem>().Sum(p => p.particleCount);
    MeshFilter[] decals = Resources.FindObjectsOfTypeAll<MeshFilter>();
    string Describe(string mesh)
    {
        // Decals are told apart by the name of their shared mesh, and a decal's x scale stands for
        // its size.
        float[] scales = decals.Where(f => f.sharedMesh != null && f.sharedMesh.name == mesh).Select(f => f.transform.localScale.x).ToArray();
        // Gives text such as "0" or "2 (largest 0.35)".
        return scales.Length + (scales.Length > 0 ? " (largest " + scales.Max().ToString("F2", CultureInfo.InvariantCulture) + ")" : "");
    }
    Console.WriteLine("chunks " + chunks + ", splats " + Describe("BloodBlob") + ", puddles " + Describe("BloodPuddle"));
}
