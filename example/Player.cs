using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The game's player, as the plugin reads it: data.health, data.dead, localPlayer and TakeDamage.</summary>
public class Player : MonoBehaviour
{
    public static Player localPlayer;
    public PlayerData data = new PlayerData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(float damage, Vector3 force, Vector3 point)
    {
        data.health = Mathf.Max(0f, data.health - damage);
        data.dead = data.health <= 0f;
    }
}

public class PlayerData
{
    public float health = 100f;
    public bool dead;
}
