using UnityEngine;

namespace HerobrineNotRemoved;

// THE WATCH. While the player carries the effect (and neither the death nor
// the arena is on), his attention builds to full in about three minutes
// (+-30 s), faster the more often he has been seen lately. Past 0.9 his
// phantom stands on a point ahead; once full he comes when she climbs, or
// after waiting long enough. He leaves after his stay, or when she climbs
// above him, and the attention starts over.
public class KingWatch : MonoBehaviour
{
    internal static float Attention;      // 0..1
    internal static Vector3? Phantom;     // where his phantom stands (seen or not)
    const float Interval = 180f;          // seconds to full from 0 (+-30 per spawn)
    const float Variance = 30f;
    const float Stay = 25f;               // how long he stays once here
    const float Below = 4f;               // how far above his head sends him away
    const float Overdue = 25f;            // full, and patient, this long: he comes

    float cameAt = -1f, fullAt = -1f, nextPlace;
    const float PlaceRetry = 0.25f;       // seconds between placement attempts
    YellowKing seen;
    ENT_Player climber;
    float interval = Interval, logged = -1f;

    internal static void Ensure(GameObject host)
    {
        if (host.GetComponent<KingWatch>() == null) host.AddComponent<KingWatch>();
    }

    internal static string Status()
    {
        ENT_Player pl = ENT_Player.playerObject;
        return "attention " + Attention.ToString("P0") +
            "; d3rlord3 " + (pl != null && MCEffects.Has(pl, MCEffects.EverythingAndNothing)) +
            "; hanging " + (pl != null && pl.IsHanging()) +
            "; here " + (YellowKing.Current != null) +
            "; the end " + KingDeath.Active +
            "; the arena " + EndDimension.ArenaUp;
    }

    static bool Derek(ENT_Player pl)
    {
        CL_GameManager gm = CL_GameManager.gMan;
        return pl != null && !pl.dead && gm != null &&
            MCEffects.Has(pl, MCEffects.EverythingAndNothing) &&
            !KingDeath.Active && !EndDimension.ArenaUp;
    }

    void Update()
    {
        ENT_Player pl = ENT_Player.playerObject;
        float now = Time.time;
        if (pl != climber)
        {
            // A new or missing player object resets the watch and rolls a new interval between 150
            // and 210 s.
            climber = pl; Attention = 0f; Phantom = null; fullAt = -1f;
            interval = Interval + UnityEngine.Random.Range(-Variance, Variance);
        }
        YellowKing latest = YellowKing.Current;
        // Detects a new arrival by reference so his stay is timed from when he appears.
        if (latest != seen) { seen = latest; cameAt = now; }

        if (!Derek(pl))
        {
            // Attention pauses rather than resets while the effect is off, unless there is no
            // player.
            if (pl == null) { Attention = 0f; Phantom = null; }
            return;
        }
        if (CL_GameManager.gMan.isPaused) return;

        if (latest != null)
        {
            // he leaves after his stay, or when she climbs well above him
            float topY = latest.transform.position.y + YellowKing.Height + 0.7734375f;
            if (now - cameAt > Stay || pl.transform.position.y > topY + Below)
            {
                latest.Depart(); Attention = 0f; Phantom = null; fullAt = -1f;
                interval = Interval + UnityEngine.Random.Range(-Variance, Variance);
            }
            return;
        }

        // Being seen more speeds him up by 2% per showing, capped at 1.5 times; at 210 s and the
        // cap, full takes 140 s.
        Attention = Mathf.Min(1f, Attention + Time.deltaTime / interval
            * (1f + Mathf.Min(0.5f, DerekSight.Shown * 0.02f)));

        // the attention is logged in quarters
        float step = Mathf.Floor(Attention * 4f) / 4f;
        if (step != logged) { logged = step; Plugin.Log.LogInfo("[king] his attention: " + Attention.ToString("P0")); }

        // nearly full: his phantom stands on a point ahead
        if (Attention > 0.9f && Phantom == null && now >= nextPlace)
        {
            // The phantom floats at 60% of his height above the found point.
            if (YellowKing.PlaceAhead(pl, out Vector3 looming))
                Phantom = looming + Vector3.up * (YellowKing.Height * 0.6f);
            else nextPlace = now + PlaceRetry;
        }

        if (Attention < 1f) return;
        if (fullAt < 0f) fullAt = now;
        // Once full, he comes right away while she hangs; otherwise he comes after 25 s.
        if (!pl.IsHanging() && now - fullAt < Overdue) return; // full: he comes when she climbs, or once he has waited long enough
        // A failed placement waits 0.25 s before the next try.
        if (now < nextPlace) return;

        // HE COMES at a point ahead; else retry shortly
        if (YellowKing.PlaceAhead(pl, out Vector3 at))
        {
            Plugin.Log.LogInfo("[king] he comes (" + (pl.IsHanging() ? "climbing" : "waited long enough") + ")");
            YellowKing.Appear(at);
            Phantom = null;
        }
        else nextPlace = now + PlaceRetry;
    }
}
