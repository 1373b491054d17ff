/*
 * Each test sets one rule through config lines on a Game host, triggers damage by a hooked call, a
 * polled health change or F8, and counts chunks, decals or log lines. A hooked call sprays within
 * one frame, while a polled drop waits out a delay. Each victim is throttled to one spray per 0.3
 * s, so tests wait 0.35 s before hitting the same player again.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The rules and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void ChunkCountIsDamageTimesThreeTimesIntensityBetweenTenAndTheMaximum()
    {
        using Game game = new Game("[General]", "Intensity = 2", "MaxParticlesPerHit = 100");
        game.Me.TakeDamage(1f, Vector3.right, Vector3.zero);
        game.Run(1f / 60f);
        // 1 × 3 × 2 = 6 chunks is raised to the minimum of 10.
        Assert.Equal(10, Game.Chunks());
        game.Bot.TakeDamage(10f, Vector3.right, Vector3.zero);
        game.Run(1f / 60f);
        // 10 × 3 × 2 = 60 chunks, from a different victim than the first hit.
        Assert.Equal(10 + 60, Game.Chunks());
        game.Run(0.35f);
        game.Bot.TakeDamage(25f, Vector3.right, Vector3.zero);
        game.Run(1f / 60f);
        // 25 × 3 × 2 = 150 chunks, capped at the MaxParticlesPerHit of 100.
        Assert.Equal(10 + 60 + 100, Game.Chunks());
    }

    [Fact]
    public void DropsUnderMinDamageAndHealingGiveNothing()
    {
        using Game game = new Game("[General]", "MinDamage = 5");
        game.Bot.TakeDamage(3f, Vector3.right, Vector3.zero);
        game.Run(0.5f);
        game.Bot.data.health += 30f;
        game.Run(0.5f);
        game.Me.data.health -= 4f;
        game.Run(0.5f);
        // A 3-damage hit, a gain of 30 health and a 4-damage drop all fall under the rule of at
        // least 5 damage.
        Assert.Equal(0, Game.Chunks());
    }

    [Fact]
    public void EachVictimIsSprayedAtMostOnceIn0_3Seconds()
    {
        using Game game = new Game();
        game.Bot.TakeDamage(10f, Vector3.right, Vector3.zero);
        game.Run(0.1f);
        game.Bot.TakeDamage(10f, Vector3.right, Vector3.zero);
        game.Me.TakeDamage(10f, Vector3.right, Vector3.zero);
        game.Run(1f / 60f);
        // The bot's second hit comes 0.1 s after its first and is dropped, while the other player
        // still gets 30.
        Assert.Equal(30 + 30, Game.Chunks());
        game.Run(0.25f);
        game.Bot.TakeDamage(10f, Vector3.right, Vector3.zero);
        game.Run(1f / 60f);
        // About 0.37 s after its first spray, the bot sprays again.
        Assert.Equal(30 + 30 + 30, Game.Chunks());
    }

    [Fact]
    public void UnreadableHealthWarnsOnce()
    {
        using Game game = new Game();
        game.Bot.data = null;
        game.Run(1f);
        Assert.Equal(1, game.Count("Could not read player health."));
    }

    [Fact]
    public void PostfixGuessesTheDamageArgument()
    {
        using Game game = new Game();
        // An int counts only when named for damage; a float named for damage wins over the first float.
        game.Bot.TakeDamageScaled(0.5f, 99, 20f);
        game.Me.TakeDamageTicks(30);
        game.Run(1f / 60f);
        // TakeDamageScaled gives 20 damage, or 60 chunks, and TakeDamageTicks gives 30, or 90.
        Assert.Equal(60 + 90, Game.Chunks());
        game.Run(0.35f);
        game.Bot.TakeDamageCount(30);
        game.Run(1f / 60f);
        // After the throttle has passed, a count argument still adds nothing.
        Assert.Equal(60 + 90, Game.Chunks());
        Assert.Equal(1, game.Count("Hooked 4 damage method(s)."));
    }

    [Fact]
    public void AHitDirectionIsUsedForOneSecondOnly()
    {
        using Game game = new Game();
        // Under MinDamage the hit records its direction but sprays nothing itself.
        game.Bot.TakeDamage(0.5f, Vector3.right, Vector3.zero);
        game.Bot.data.health -= 10f;
        game.Run(0.3f);
        // The polled drop comes within a second of the weak hit, so it sprays as a cone.
        Assert.Equal(ParticleSystemShapeType.Cone, Game.Sprayed().shape.shapeType);
        game.Run(3f);
        game.Bot.TakeDamage(0.5f, Vector3.right, Vector3.zero);
        game.Run(1.1f);
        game.Bot.data.health -= 10f;
        game.Run(0.3f);
        // 1.1 s after the weak hit its direction has lapsed, so the drop sprays as a sphere.
        Assert.Equal(ParticleSystemShapeType.Sphere, Game.Sprayed().shape.shapeType);
    }

    [Fact]
    public void AtMaxBloodSplatsTheOldestDecalsAreReused()
    {
        using Game game = new Game("[Floor]", "MaxBloodSplats = 10");
        game.PressF8();
        game.Run(0.5f);
        game.PressF8();
        game.Run(1f);
        int[] first = Game.Decals("BloodBlob").Concat(Game.Decals("BloodPuddle")).Select(t => t.GetInstanceID()).ToArray();
        // Two sprays make more splats than the cap, so exactly 10 decals remain.
        Assert.Equal(10, first.Length);
        game.PressF8();
        game.Run(1f);
        // A third spray must reuse those same ten decal objects, not create new ones.
        Assert.Equal(first.OrderBy(id => id), Game.Decals("BloodBlob").Concat(Game.Decals("BloodPuddle")).Select(t => t.GetInstanceID()).OrderBy(id => id));
    }

    [Fact]
    public void TwelvePooledSystemsAreReusedInTurn()
    {
        using Game game = new Game();
        for (int i = 0; i < 14; i++) game.PressF8();
        // 14 sprays make only 12 systems, the first two being reused, and each holds a single full
        // spray of 120 chunks.
        Assert.Equal(12, Resources.FindObjectsOfTypeAll<ParticleSystem>().Length);
        Assert.Equal(12 * 120, Game.Chunks());
    }

    [Fact]
    public void ShaderOverrideIsUsedWhenItExistsAndOtherwiseFallsBack()
    {
        // An override that Shader.Find knows is used, while an unknown name falls back to
        // Sprites/Default.
        foreach ((string name, string used) in new[] { ("Standard", "Standard"), ("No/Such Shader", "Sprites/Default") })
        {
            using Game game = new Game("[Debug]", "ShaderOverride = " + name);
            game.PressF8();
            Assert.Equal(used, Game.Sprayed().GetComponent<ParticleSystemRenderer>().sharedMaterial.shader.name);
        }
    }
}
