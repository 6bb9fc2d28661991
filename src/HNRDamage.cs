using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved;

/// <summary>While a machine run is on, scripted blows whose type contains "nonlethal" are dealt
/// with "dontkill", so they never take the last of the player's health</summary>
[HarmonyPatch(typeof(UT_DamagePlayer), "DamagePlayer")]
internal static class NonlethalBlows
{
    private static bool Prefix(UT_DamagePlayer __instance, float amount)
    {
        try
        {
            // Blows without the marker, or outside a machine run, go through the game's own
            // handler unchanged.
            if (!HnrMachines.Run || __instance == null || __instance.type == null
                || __instance.type.IndexOf("nonlethal", System.StringComparison.OrdinalIgnoreCase) < 0)
            {
                return true;
            }
            ENT_Player pl = ENT_Player.GetPlayer();
            if (pl == null || pl.dead)
            {
                // A blow on a missing or dead player is dropped; the original handler is not run.
                return false;
            }
            // The damage goes to the player directly, tagged "dontkill", in place of the original
            // call; returning false stops the original from dealing it a second time.
            pl.Damage(Damageable.DamageInfo.CreateDamageInfo(amount, "", new System.Collections.Generic.List<string> { "dontkill" }));
            Plugin.Log.LogInfo($"[blow] a scripted blow ({__instance.name}, {amount:0.#}): never past the last of the health");
            return false;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("[blow] " + e.Message);
            // If anything above throws, the original handler deals the blow.
            return true;
        }
    }
}

/// <summary>Reusable contact buffer for box overlap tests, so no fresh array is made on each pass</summary>
internal sealed class Overlaps
{
    /// <summary>Box around the zone's transform, buffer grown (never shrunk) so the count is
    /// never truncated by a fixed array</summary>
    internal int Box(BoxCollider zone, int mask)
    {
        var t = zone.transform;
        Vector3 s = t.lossyScale;
        Vector3 half = Vector3.Scale(zone.size, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))) / 2f;
        while (true)
        {
            int n = Physics.OverlapBoxNonAlloc(t.position, half, hits, t.rotation, mask);
            // A count equal to the buffer length may mean hits were cut off, so the buffer doubles
            // and the test runs again; a count below the length is complete.
            if (n < hits.Length) return n;
            hits = new Collider[hits.Length * 2];
        }
    }

    /// <summary>
    /// Valid only for indices below the count from the last Box call; any slots past it may hold
    /// older results.
    /// </summary>
    internal Collider this[int i] => hits[i];

    private Collider[] hits = new Collider[64];
}
