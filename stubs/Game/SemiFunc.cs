/*
 * Stand-in for the game's own assembly (Assembly-CSharp): the static helpers that the plug-in
 * calls by name. The kind of run and the multiplayer answer are host-side values, set by the
 * example and the tests; the nearest enemy is computed from the live Enemy objects.
 */
using UnityEngine;

public static class SemiFunc
{
    /// <summary>The stand-in's own, host-side: what the current run is.</summary>
    public enum RunKind { Menu, Level, Shop, Arena }

    /// <summary>The stand-in's own, host-side values.</summary>
    public static RunKind CurrentRun = RunKind.Level;
    public static bool Multiplayer;

    public static bool RunIsLevel() => CurrentRun == RunKind.Level;
    public static bool RunIsShop() => CurrentRun == RunKind.Shop;
    public static bool RunIsArena() => CurrentRun == RunKind.Arena;
    public static bool IsMultiplayer() => Multiplayer;

    /// <summary>The nearest active enemy within the radius of the position, else null; the flag is not modelled.</summary>
    public static Enemy EnemyGetNearest(Vector3 position, float radius, bool flag)
    {
        Enemy nearest = null;
        float best = radius * radius;
        foreach (var enemy in Object.FindObjectsByType<Enemy>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            float sqr = (enemy.transform.position - position).sqrMagnitude;
            if (sqr <= best) { best = sqr; nearest = enemy; }
        }
        return nearest;
    }
}
