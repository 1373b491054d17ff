/*
 * Each test builds a Game host, which writes the given config lines, fills the scene and starts
 * the plugin. The test then advances it at 60 frames a second and checks the result through
 * particle counts, decal transforms, log text and the config file. Disposing the host unloads the
 * plugin and clears the scene, so the next test starts empty. Chunk counts follow damage × 3 ×
 * Intensity, capped by MaxParticlesPerHit (120 by default).
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>One test for each job of the plugin, as BepInEx and the game drive it.</summary>
public class JobTests
{
    /// <summary>
    /// Passes when the two points lie closer than the tolerance, 0.01 by default, and shows both in
    /// the failure message.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
        Assert.True((expected - actual).magnitude < tolerance, "expected " + expected + ", got " + actual);

    [Fact]
    public void LoadWritesTheSettingsAndUsesAnEditedValueOnTheNextStart()
    {
        using Game game = new Game();
        string[] lines = File.ReadAllLines(game.ConfigPath);
        // A fresh start writes 19 key lines, not counting comments, under exactly three sections
        // in this order.
        Assert.Equal(19, lines.Count(l => !l.StartsWith("#") && l.Contains(" = ")));
        Assert.Contains("MaxParticlesPerHit = 120", lines);
        Assert.Contains("# Maximum number of blood chunks per hit.", lines);
        Assert.Equal(new[] { "[General]", "[Floor]", "[Debug]" }, lines.Where(l => l.StartsWith("[")));
        Assert.NotNull(GameObject.FindObjectsOfType(typeof(Transform)).Cast<Transform>().Single(t => t.name == "BloodPool"));
        Assert.NotNull(GameObject.FindObjectsOfType(typeof(Transform)).Cast<Transform>().Single(t => t.name == "BloodDecals"));
        Assert.Equal(1, game.Count("[Info: Blood Mod] Blood Mod loaded."));

        game.Unload();
        // The edit is made while the plugin is unloaded, so the next Load must read it: F8 then
        // gives 20 chunks instead of 120.
        File.WriteAllText(game.ConfigPath, File.ReadAllText(game.ConfigPath).Replace("MaxParticlesPerHit = 120", "MaxParticlesPerHit = 20"));
        game.Load();
        game.PressF8();
        Assert.Equal(20, Game.Chunks());
    }

    [Fact]
    public void F8SpraysInFrontOfTheCameraAndSplatsTheFloor()
    {
        using Game game = new Game();
        game.PressF8();
        // 120 is the default MaxParticlesPerHit, which the F8 spray fills.
        Assert.Equal(120, Game.Chunks());
        // The camera is at (0, 1.6, -4) and looks along z, so the spray sits 2 units in front of
        // it.
        Near(new Vector3(0f, 1.6f, -2f), Game.Sprayed().transform.position);
        game.Run(1f);
        Transform[] decals = Game.Decals("BloodBlob").Concat(Game.Decals("BloodPuddle")).ToArray();
        Assert.NotEmpty(Game.Decals("BloodPuddle"));
        // Splats and puddles must lie on the floor's top at y = 0, at most 0.03 above it.
        Assert.All(decals, d => Assert.InRange(d.position.y, 0f, 0.03f));
    }

    [Fact]
    public void FindsThePlayerTypeAndHooksEachTakeDamageMethod()
    {
        using Game game = new Game();
        // Player declares four methods whose names start with TakeDamage, and each must be hooked,
        // logged in one line.
        Assert.Equal(1, game.Count("Hooked 4 damage method(s)."));
    }

    [Fact]
    public void APolledHealthDropSpraysAfterItsDelay()
    {
        using Game game = new Game();
        game.Bot.data.health -= 20f;
        game.Run(0.1f);
        // The drop is polled but still waiting out its delay at 0.1 s; by 0.25 s it sprays 20 × 3
        // = 60 chunks.
        Assert.Equal(0, Game.Chunks());
        game.Run(0.15f);
        Assert.Equal(60, Game.Chunks());
    }

    [Fact]
    public void TakeDamageSpraysAtOnceBackAtTheAttackerOrAlongTheHit()
    {
        using Game game = new Game();
        game.Bot.TakeDamage(25f, new Vector3(3f, 0f, 0f), Vector3.zero);
        game.Run(1f / 60f);
        // 25 damage × 3 gives 75 chunks within one frame, with no polling delay.
        Assert.Equal(75, Game.Chunks());
        ParticleSystem system = Game.Sprayed();
        Assert.Equal(ParticleSystemShapeType.Cone, system.shape.shapeType);
        // The force points along +x, so spraying back at the attacker faces -x.
        Near(Vector3.left, system.transform.forward);
        // The spray sits 0.25 toward -x from the bot at (2, 0, 0) and 1.2 above its feet.
        Near(new Vector3(1.75f, 1.2f, 0f), system.transform.position);
        // Disposed here so the second host builds its scene and plugin from empty.
        game.Dispose();

        using Game along = new Game("[General]", "SprayTowardsAttacker = false");
        along.Bot.TakeDamage(25f, new Vector3(3f, 0f, 0f), Vector3.zero);
        along.Run(1f / 60f);
        // With the setting off, the spray follows the force along +x.
        Near(Vector3.right, Game.Sprayed().transform.forward);
    }

    [Fact]
    public void DeathBurstSpraysPastTheThrottle()
    {
        using Game game = new Game();
        game.Bot.TakeDamage(10f, Vector3.right, Vector3.zero);
        game.Run(0.1f);
        Assert.Equal(30, Game.Chunks());
        // The hit left health at 90, so 85 is a drop of 5, arriving 0.1 s after the last spray and
        // thus inside the 0.3 s throttle.
        game.Bot.data.health = 85f;
        game.Bot.data.dead = true;
        game.Run(0.25f);
        // The last drop is 5: max(5, 20) x 1.5 = 30 damage, 90 chunks.
        Assert.Equal(30 + 90, Game.Chunks());
    }

    [Fact]
    public void TheLocalPlayersBloodAppearsInFrontOfTheCamera()
    {
        using Game game = new Game();
        game.Me.data.health -= 20f;
        game.Run(0.3f);
        // The local player's spray is placed 0.8 in front of the camera and 0.15 below it, not at
        // the player.
        Near(new Vector3(0f, 1.45f, -3.2f), Game.Sprayed().transform.position);
    }

    [Fact]
    public void PuddlesGrowAndDecalsFadeOutAndASceneLoadClearsThem()
    {
        using Game game = new Game("[Floor]", "SplatLifetimeMinutes = 0.2");
        game.PressF8();
        while (Game.Decals("BloodPuddle").Length == 0) game.Run(1f / 60f);
        Transform puddle = Game.Decals("BloodPuddle")[0];
        float first = puddle.localScale.x;
        game.Run(5f);
        float full = puddle.localScale.x;
        // A puddle grows to about ten times its first size within 5 seconds.
        Assert.InRange(full / first, 9.5f, 10.01f);
        game.Run(5.5f);
        // Fading shrinks a puddle, to about half its full size 10.5 s after it appeared.
        Assert.InRange(puddle.localScale.x / full, 0.4f, 0.6f);
        game.Run(1.6f);
        // 0.2 minutes is 12 seconds, so 12.1 s after the first puddle no decal of either kind is
        // left.
        Assert.Empty(Game.Decals("BloodPuddle"));
        Assert.Empty(Game.Decals("BloodBlob"));

        game.PressF8();
        game.Run(1f);
        Assert.NotEmpty(Game.Decals("BloodBlob"));
        UnityEngine.SceneManagement.SceneManager.LoadScene("Next");
        // The decals must be gone right after the load, before any frame runs.
        Assert.Empty(Game.Decals("BloodBlob"));
        Assert.Empty(Game.Decals("BloodPuddle"));
    }

    [Fact]
    public void TroubleshootingSettingsDumpMembersOnceAndLogDetails()
    {
        using Game game = new Game("[Debug]", "DumpPlayerMembers = true", "VerboseLogging = true");
        game.Run(2.5f);
        // 2.5 s of polling would dump many times, yet each header appears once because the plugin
        // writes DumpPlayerMembers back to false.
        Assert.Equal(1, game.Count("---- Members of Player (Player) ----"));
        Assert.Equal(1, game.Count("---- Members of Player.data (PlayerData) ----"));
        Assert.Equal(1, game.Count("  Field    Single health"));
        Assert.Contains("DumpPlayerMembers = false", File.ReadAllLines(game.ConfigPath));
        game.PressF8();
        // F8 stands for 40 damage, and 40 × 3 = 120 chunks, which is also the cap.
        Assert.Equal(1, game.Count("Blood: damage 40.0, 120 chunks"));
    }

    [Fact]
    public void SwitchedOffOrAtZeroIntensityThereIsNoBlood()
    {
        // Either switch alone must stop both F8 and hooked damage from spraying or splatting.
        foreach (string setting in new[] { "Enabled = false", "Intensity = 0" })
        {
            using Game game = new Game("[General]", setting);
            game.PressF8();
            game.Bot.TakeDamage(50f, Vector3.right, Vector3.zero);
            game.Run(1f);
            Assert.Equal(0, Game.Chunks());
            Assert.Empty(Game.Decals("BloodBlob"));
        }
    }

    [Fact]
    public void UnloadingDestroysWhatThePluginMade()
    {
        using Game game = new Game();
        game.PressF8();
        game.Run(1f);
        game.Unload();
        // Unloading must remove every object and mesh named Blood and the BloodMaterial.
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name.StartsWith("Blood"));
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Mesh>(), m => m.name.StartsWith("Blood"));
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Material>(), m => m.name == "BloodMaterial");
        // With the hooks removed, damage after the unload sprays nothing.
        game.Bot.TakeDamage(50f, Vector3.right, Vector3.zero);
        game.Run(1f);
        Assert.Equal(0, Game.Chunks());
    }
}
