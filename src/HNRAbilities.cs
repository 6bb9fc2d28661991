/*
 * Picks the one power that belongs to the current player, sends the ability key to it and draws
 * its slot beside the hotbar. Abilities.Of walks All in order and returns the first power whose Of
 * accepts the player; it returns null for a missing or dead player or while ModToggle.On is false.
 * Keys passes every key frame to a held power through KeyFrame, and only the press to any other.
 * For a press it records the outcome with Pop or Deny, and DrawSlot reads those two timestamps to
 * animate the icon. EndPillarFight is one such power: it switches EndPillarFists between climbing
 * and fighting and draws a guard meter above the slot.
 */
using UnityEngine;

namespace HerobrineNotRemoved {

/// <summary>A character's own power, on its own key and in the slot beside the hotbar.</summary>
abstract class Ability
{
    /// <summary>
    /// True when this power belongs to the given player; Abilities.Of uses the first entry in All
    /// that says so.
    /// </summary>
    internal abstract bool Of(ENT_Player pl);
    internal abstract Texture2D Icon { get; }
    /// <summary>
    /// Runs the power on a key press; returning false makes Keys call Deny instead of Pop.
    /// </summary>
    internal abstract bool Use(ENT_Player pl);
    /// <summary>How much of the cooldown is left, 1 to 0.</summary>
    internal virtual float Cooling => 0f;
    /// <summary>
    /// Called last in DrawSlot with the icon's top-left corner, so anything drawn here lies over
    /// the icon, cooldown and key label.
    /// </summary>
    internal virtual void DrawOver(float x, float y) { }
    /// <summary>Wants every key frame, not just the press.</summary>
    internal virtual bool Held => false;
    /// <summary>
    /// Only called when Held is true. Its result becomes Keys' result, and Keys calls neither Pop
    /// nor Deny for it, so a held power must call them itself.
    /// </summary>
    internal virtual bool KeyFrame(ENT_Player pl, bool down, bool held, bool up, float wheel) => false;
    internal virtual void DrawScreen(float w, float h) { }

    protected static Texture2D CharTex(string character, string file) =>
        MinerPickaxe.Load(System.IO.Path.Combine(HNRMenu.Dir, "characters", character, file));
}

static class Abilities
{
    static Texture2D slotRight;
    static Texture2D slotLeft;

    /// <summary>
    /// Of checks these in this order, so an earlier entry wins if two accept the same player.
    /// </summary>
    internal static readonly System.Collections.Generic.List<Ability> All = new System.Collections.Generic.List<Ability>
    {
        new ThingSwap(), new EndPillarFight(), new WitheromeoMouth(),
    };

    /// <summary>
    /// Unscaled times of the last accepted and refused use. Both animations last 0.25 s, so
    /// starting at -9 keeps them from showing at load.
    /// </summary>
    static float popAt = -9f;
    static float deniedAt = -9f;
    /// <summary>
    /// ShortKey's cache. -1 is no defined KeyCode, so the first call always builds the label.
    /// </summary>
    static KeyCode shortOf = (KeyCode)(-1);
    static string shortIs = "";

    internal static Ability Of(ENT_Player pl)
    {
        if (pl == null || pl.dead || !ModToggle.On) return null;
        foreach (var b in All)
            if (b.Of(pl)) return b;
        return null;
    }

    /// <summary>
    /// Returns a held power's KeyFrame result, and false in every other case, including an accepted
    /// press.
    /// </summary>
    internal static bool Keys()
    {
        var pl = ENT_Player.playerObject;
        var b = Of(pl);
        if (b == null) return false;
        var key = HNRSettings.AbilityKey;
        if (b.Held)
            return b.KeyFrame(pl, Input.GetKeyDown(key), Input.GetKey(key), Input.GetKeyUp(key), Input.mouseScrollDelta.y);
        if (!Input.GetKeyDown(key)) return false;
        // Use is only tried once the cooldown has run out. A press during cooldown and a Use that
        // returns false both shake the slot.
        if (b.Cooling <= 0f && b.Use(pl)) Pop();
        else Deny();
        return false;
    }

    internal static void Pop() { popAt = Time.unscaledTime; }
    internal static void Deny() { deniedAt = Time.unscaledTime; }

    internal static void DrawScreen(float w, float h) { Of(ENT_Player.playerObject)?.DrawScreen(w, h); }

    static string ShortKey(KeyCode k)
    {
        if (k != shortOf)
        {
            var name = HNRSettings.KeyName(k);
            // Labels longer than three characters are cut to their first three, so a six-letter
            // key name shows only its first three letters.
            shortIs = name.Length > 3 ? name.Substring(0, 3) : name;
            shortOf = k;
        }
        return shortIs;
    }

    internal static void DrawSlot(float cx, float h)
    {
        var a = Of(ENT_Player.playerObject);
        if (a == null) return;
        if (slotRight == null)
        {
            slotRight = MinerPickaxe.Load(System.IO.Path.Combine(Plugin.AssetDir, "miner", "trident", "hotbar_offhand_right.png"));
            slotLeft = MCAssets.Load("hotbar_offhand_left.png");
        }
        // Left-handed placement also needs the right texture. Without it, the right-side position
        // is used and no background is drawn.
        bool left = HNRSettings.LeftHanded && slotRight != null;
        if (left)
        {
            if (slotLeft != null) MCAssets.Blit(slotLeft, cx - 91f - 29f, h - 23f, 0f, 0f, 29f, 24f);
        }
        else if (slotRight != null) MCAssets.Blit(slotRight, cx + 91f, h - 23f, 0f, 0f, 29f, 24f);

        // The icon sits 26 px left of cx - 91 or 10 px right of cx + 91, with its top 19 px above
        // the bottom edge h.
        float x = left ? cx - 91f - 26f : cx + 91f + 10f;
        float y = h - 16f - 3f;
        // A short shake when it is refused.
        float since = Time.unscaledTime - deniedAt;
        // The sway has a 2 px amplitude that shrinks to zero over 0.25 s. For example, at since =
        // 0.025: sin(1.5)·2·0.9 ≈ 1.80, which rounds to 2.
        if (since < 0.25f) x += Mathf.Round(Mathf.Sin(since * 60f) * 2f * (1f - since / 0.25f));

        var icon = a.Icon;
        if (icon != null)
        {
            // pop is 5 at the moment of use and reaches 0 at 0.25 s, so the squash lasts a quarter
            // second.
            float pop = (0.25f - (Time.unscaledTime - popAt)) / 0.05f;
            if (pop > 0f)
            {
                // s falls from 2 to 1. At s = 2 the icon is half as wide and 1.5 times as tall,
                // scaled about a point 4 px below its middle. The matrix is restored after the
                // draw.
                float s = 1f + pop / 5f;
                var was = GUI.matrix;
                var pivot = new Vector3(x + 8f, y + 12f, 0f);
                GUI.matrix = was * Matrix4x4.Translate(pivot) * Matrix4x4.Scale(new Vector3(1f / s, (s + 1f) / 2f, 1f)) * Matrix4x4.Translate(-pivot);
                MCAssets.Blit(icon, x, y, 16f, 16f);
                GUI.matrix = was;
            }
            else MCAssets.Blit(icon, x, y, 16f, 16f);
        }
        float cooling = a.Cooling;
        if (cooling > 0f)
        {
            // The half-transparent white cover fills the bottom share of the icon equal to
            // cooling. For example, cooling 0.3 gives top = y + floor(11.2) = y + 11, a cover 5 px
            // tall.
            float top = y + Mathf.Floor(16f * (1f - cooling));
            MCAssets.Fill(x, top, 16f, y + 16f - top, new Color(1f, 1f, 1f, 0.5f));
        }
        var key = ShortKey(HNRSettings.AbilityKey);
        // The label is right-aligned to end at x + 17, whatever its width.
        MCFont.DrawOutlined(key, x + 19f - 2f - MCFont.Width(key), y + 6f + 3f, Color.white);
        a.DrawOver(x, y);
    }
}

/// <summary>The End Pillar's switch between climbing and fighting, with its guard shown over the slot.</summary>
sealed class EndPillarFight : Ability
{
    /// <summary>
    /// Seconds from FightSince until the switch can be used again; Cooling runs from 1 to 0 across
    /// them.
    /// </summary>
    internal const float Commit = 1f;
    /// <summary>
    /// Seconds the guard takes to come back; GuardBrokenLeft is read as the part of them still to
    /// go.
    /// </summary>
    const float GuardTime = 10f;
    /// <summary>
    /// Seconds the swell plays once the guard is whole again.
    /// </summary>
    const float Burst = 0.3f;

    static Texture2D climb;
    static Texture2D fight;
    static Texture2D guardBack;
    static Texture2D guardFull;

    internal override bool Of(ENT_Player pl) => EndPillarBody.Is(pl) && !Dungeon.Active;

    internal override Texture2D Icon
    {
        get
        {
            if (climb == null)
            {
                climb = CharTex("endpillar", "ability_climb.png");
                fight = CharTex("endpillar", "ability_fight.png");
            }
            return EndPillarFists.Fighting ? fight : climb;
        }
    }

    /// <summary>
    /// For example, 0.4 s after FightSince this gives 0.6. Before FightSince it clamps to 1, and
    /// from 1 s on it is 0.
    /// </summary>
    internal override float Cooling => Mathf.Clamp01(1f - (Time.time - EndPillarFists.FightSince) / Commit);

    internal override bool Use(ENT_Player pl)
    {
        // Always returns true, so the only refusal for this power is the cooldown.
        EndPillarFists.SetFighting(!EndPillarFists.Fighting);
        return true;
    }

    internal override void DrawOver(float x, float y)
    {
        if (!EndPillarFists.Fighting) return;
        float left = EndPillarFists.GuardBrokenLeft;
        float since = Time.time - EndPillarFists.GuardBrokenAt - GuardTime;
        // Draws only while the guard is still refilling, or within Burst seconds after it came
        // back.
        if (left <= 0f && (since < 0f || since > Burst)) return;
        if (guardBack == null)
        {
            guardBack = CharTex("endpillar", "guard_x_back.png");
            guardFull = CharTex("endpillar", "guard_x.png");
        }
        if (guardBack == null || guardFull == null) return;

        // The meter is 16 px tall and ends 6 px above the icon.
        float gy = y - 3f - 16f - 3f;
        if (left <= 0f)
        {
            // Back in full: a quick swell that fades away.
            float t = since / Burst;
            // t runs from 0 to 1 over Burst. The scale peaks at 1.35 when t = 0.5, and the alpha 1
            // - t² is 0.75 at that point.
            float s = 1f + 0.35f * Mathf.Sin(t * Mathf.PI);
            var was = GUI.matrix;
            var pivot = new Vector3(x + 8f, gy + 8f, 0f);
            GUI.matrix = was * Matrix4x4.Translate(pivot) * Matrix4x4.Scale(new Vector3(s, s, 1f)) * Matrix4x4.Translate(-pivot);
            GUI.color = new Color(1f, 1f, 1f, 1f - t * t);
            MCAssets.Blit(guardFull, x, gy, 16f, 16f);
            // Colour and matrix are reset so later GUI draws are not tinted or scaled.
            GUI.color = Color.white;
            GUI.matrix = was;
            return;
        }
        MCAssets.Blit(guardBack, x, gy, 16f, 16f);
        // The full image rises from the bottom as the refill goes on, in 17 steps clamped to 16.
        // For example, left = 5 gives (int)(0.5·17) = 8 rows, drawn from gy + 8 with source offset
        // 8. The meter reaches 16 rows only once left ≤ about 0.59.
        int filled = Mathf.Clamp((int)((1f - left / GuardTime) * 17f), 0, 16);
        if (filled > 0) MCAssets.Blit(guardFull, x, gy + 16f - filled, 0f, 16 - filled, 16f, filled);
    }
}}
