using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved;

// Abilities on the hotbar: the first one a player has is used on its key.
internal abstract class Ability
{
    internal abstract bool Of(ENT_Player pl);
    internal abstract Texture2D Icon { get; }
    internal virtual float Cooling => 0f;
    internal virtual void DrawOver(float x, float y) { } // over the icon, inside the cell
    internal virtual bool Selected => false;
    // For holding down, not pressing: while true, this key is fed to KeyFrame every
    // frame instead of Use.
    internal virtual bool Held => false;
    internal virtual bool KeyFrame(ENT_Player pl, bool down, bool held, bool up, float wheel) => false;
    internal abstract bool Use(ENT_Player pl);
    // Drawn after the hotbar overlay. w and h are the full screen.
    internal virtual void DrawScreen(float w, float h) { }

    protected static Texture2D CharTex(string character, string file)
    {
        return MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "characters", character, file));
    }
}

internal static class Abilities
{
    internal static readonly List<Ability> All = new() { new ThingSwap(), new EndPillarFight(), new WitheromeoMouth(), new ArchieStaffCall() };
    // Second abilities, drawn next to the first; each only shows while its owner has it.
    internal static readonly List<Ability> Seconds = new() { new ArchieSpellWheel() };

    /// <summary>
    /// Starting at -9 puts every 0.25 s pop and shake window well in the past, so nothing animates
    /// at startup.
    /// </summary>
    static float popAt = -9f, deniedAt = -9f, popAt2 = -9f, deniedAt2 = -9f;

    internal static Ability Of(ENT_Player pl)
    {
        if (pl == null || pl.dead || !ModToggle.On) return null;
        foreach (Ability a in All) if (a.Of(pl)) return a;
        return null;
    }

    // The second ability, when there is one. Null the rest of the time.
    internal static Ability SecondOf(ENT_Player pl)
    {
        if (pl == null || pl.dead || !ModToggle.On) return null;
        foreach (Ability a in Seconds) if (a.Of(pl)) return a;
        return null;
    }

    internal static bool Keys()
    {
        ENT_Player pl = ENT_Player.playerObject;
        bool first = Key(pl, Of(pl), HNRSettings.AbilityKey, false);
        // Both keys are polled every frame: the first result is taken into a local before the ||,
        // so a true from the second key can't skip the first.
        return Key(pl, SecondOf(pl), HNRSettings.SpellKey, true) || first;
    }

    // Held abilities get every frame of the key; the rest fire on press, once cooled off.
    private static bool Key(ENT_Player pl, Ability a, KeyCode k, bool second)
    {
        if (a == null) return false;
        // Only a held ability can make this return true; the press path below always returns
        // false.
        if (a.Held) return a.KeyFrame(pl, Input.GetKeyDown(k), Input.GetKey(k), Input.GetKeyUp(k), Input.mouseScrollDelta.y);

        if (!Input.GetKeyDown(k)) return false;
        // Use is only tried once cooled off; a press while cooling, or a Use that returns false,
        // plays the deny shake instead.
        if (a.Cooling <= 0f && a.Use(pl)) { if (second) PopSecond(); else Pop(); }
        else if (second) DenySecond();
        else Deny();
        return false;
    }
    internal static void Pop() => popAt = Time.unscaledTime;
    internal static void Deny() => deniedAt = Time.unscaledTime;
    internal static void PopSecond() => popAt2 = Time.unscaledTime;
    internal static void DenySecond() => deniedAt2 = Time.unscaledTime;

    internal static void DrawScreen(float w, float h)
    {
        ENT_Player pl = ENT_Player.playerObject;
        Of(pl)?.DrawScreen(w, h);
        SecondOf(pl)?.DrawScreen(w, h);
    }

    // The key read on the icon, first three letters at most.
    private static readonly Dictionary<KeyCode, string> shortKeys = new();
    private static string ShortKey(KeyCode k)
    {
        if (shortKeys.TryGetValue(k, out string s)) return s;
        string n = HNRSettings.KeyName(k);
        // Cached per KeyCode, so KeyName is asked once per key for the run.
        return shortKeys[k] = n.Length > 3 ? n.Substring(0, 3) : n;
    }

    private const float SecondApart = 24f;
    // The offhand's slot next to the bar, with an icon in it.
    private static Texture2D slotRight, slotLeft, selection;
    internal static void DrawSlot(float cx, float h)
    {
        ENT_Player pl = ENT_Player.playerObject;
        Ability a = Of(pl);
        if (a == null) return;
        if (slotRight == null)
        {
            slotRight = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "trident", "hotbar_offhand_right.png"));
            slotLeft = MCAssets.Load("hotbar_offhand_left.png");
        }
        // Left-handed layout is used only when the right slot texture loaded; otherwise the icon
        // stays on the right.
        bool lefty = HNRSettings.LeftHanded && slotRight != null;
        DrawOne(a, HNRSettings.AbilityKey, cx, h, lefty, 0f, popAt, deniedAt);
        Ability b = SecondOf(pl);
        if (b != null) DrawOne(b, HNRSettings.SpellKey, cx, h, lefty, SecondApart, popAt2, deniedAt2);
    }

    // One ability into its slot, `apart` past the first, out past the hotbar's edge.
    private static void DrawOne(Ability a, KeyCode key, float cx, float h, bool lefty, float apart, float popAt, float deniedAt)
    {
        if (lefty)
        {
            if (slotLeft != null) MCAssets.Blit(slotLeft, cx - 91f - 29f - apart, h - 23f, 0, 0, 29, 24);
        }
        else if (slotRight != null) MCAssets.Blit(slotRight, cx + 91f + apart, h - 23f, 0, 0, 29, 24);

        // Mirrored around the bar's ±91 edge: right-handed, the icon spans cx+101..cx+117 inside a
        // slot at cx+91..cx+120; left-handed, it spans cx-117..cx-101 inside cx-120..cx-91.
        float x = lefty ? cx - 91f - 26f - apart : cx + 91f + 10f + apart, y = h - 16f - 3f;
        if (a.Selected)
        {
            if (selection == null) selection = MCAssets.Load("hotbar_selection.png");
            if (selection != null) MCAssets.Blit(selection, x - 4f, y - 4f, 0, 0, 24, 23);
        }
        // A little shake when denied, fading out.
        float shake = Time.unscaledTime - deniedAt;
        // Amplitude falls from 2 px to 0 over 0.25 s; rounding keeps the icon on whole pixels.
        if (shake < 0.25f) x += Mathf.Round(Mathf.Sin(shake * 60f) * 2f * (1f - shake / 0.25f));
        Texture2D icon = a.Icon;
        if (icon != null)
        {
            float pop = 0.25f - (Time.unscaledTime - popAt);
            if (pop <= 0f) MCAssets.Blit(icon, x, y, 16, 16);
            else
            {
                // Up and out of proportion a little, settling back.
                float s = 1f + pop / 0.25f;
                Matrix4x4 m = GUI.matrix; Vector3 c = new(x + 8f, y + 12f, 0f);
                GUI.matrix = m * Matrix4x4.Translate(c) * Matrix4x4.Scale(new Vector3(1f / s, (s + 1f) / 2f, 1f)) * Matrix4x4.Translate(-c);
                MCAssets.Blit(icon, x, y, 16, 16);
                // Restoring the matrix keeps everything drawn later unscaled.
                GUI.matrix = m;
            }
        }
        // Cooling: darken from the bottom.
        float cool = a.Cooling;
        // cool is 0..1: at 0.25, top is y+12, so the bottom 4 of 16 rows are covered.
        if (cool > 0f) { float top = y + Mathf.Floor(16f * (1f - cool)); MCAssets.Fill(x, top, 16, y + 16f - top, new Color(1f, 1f, 1f, 0.5f)); }
        // Truncated to three letters and right-aligned.
        string k = ShortKey(key);
        // Right edge of the text sits at x+17.
        MCFont.DrawOutlined(k, x + 19f - 2f - MCFont.Width(k), y + 6f + 3f, Color.white);
        a.DrawOver(x, y);
    }
}

// Flips between the fists and the climb.
internal sealed class EndPillarFight : Ability
{
    internal override bool Of(ENT_Player pl) => EndPillarBody.Is(pl) && !Dungeon.Active;
    // It cools off per switch, not per swing.
    internal const float Commit = 1f;
    // Loaded once, not per read: Icon is asked while drawing the bar every frame.
    private static Texture2D climb, fight;
    internal override Texture2D Icon
    {
        get
        {
            if (climb == null) { climb = CharTex("endpillar", "ability_climb.png"); fight = CharTex("endpillar", "ability_fight.png"); }
            return EndPillarFists.Fighting ? fight : climb;
        }
    }
    /// <summary>
    /// 1 right after a switch, down to 0 after Commit seconds; uses scaled time, unlike the other
    /// abilities.
    /// </summary>
    internal override float Cooling => Mathf.Clamp01(1f - (Time.time - EndPillarFists.FightSince) / Commit);
    internal override bool Use(ENT_Player pl)
    {
        EndPillarFists.SetFighting(!EndPillarFists.Fighting);
        return true;
    }
    private static Texture2D guardBack, guardFull;
    // Above the icon while fighting: the guard's bar while it is broken, then a short pop when it's back.
    internal override void DrawOver(float x, float y)
    {
        if (!EndPillarFists.Fighting) return;
        float left = EndPillarFists.GuardBrokenLeft;
        // Once the bar is done, the pop only lasts 0.3s past breaking+10s.
        float since = Time.time - EndPillarFists.GuardBrokenAt - 10f;
        if (left <= 0f && (since < 0f || since > 0.3f)) return;
        if (guardBack == null) { guardBack = CharTex("endpillar", "guard_x_back.png"); guardFull = CharTex("endpillar", "guard_x.png"); }
        if (guardBack == null || guardFull == null) return;
        float gx = x, gy = y - 3f - 16f - 3f;
        if (left <= 0f)
        {
            float t = since / 0.3f;
            // Scale peaks at 1.35 halfway through; alpha fades as 1 - t².
            float s = 1f + 0.35f * Mathf.Sin(t * Mathf.PI);
            Matrix4x4 m = GUI.matrix; Vector3 c = new(gx + 8f, gy + 8f, 0f);
            GUI.matrix = m * Matrix4x4.Translate(c) * Matrix4x4.Scale(new Vector3(s, s, 1f)) * Matrix4x4.Translate(-c);
            GUI.color = new Color(1f, 1f, 1f, 1f - t * t);
            MCAssets.Blit(guardFull, gx, gy, 16f, 16f);
            GUI.color = Color.white;
            GUI.matrix = m;
            return;
        }
        MCAssets.Blit(guardBack, gx, gy, 16f, 16f);
        // left 10 gives 0 rows and left 5 gives 8; with ×17, all 16 rows show once left drops
        // below about 0.59.
        int fill = Mathf.Clamp((int)((1f - left / 10f) * 17), 0, 16);
        if (fill > 0) MCAssets.Blit(guardFull, gx, gy + (16 - fill), 0, 16 - fill, 16, fill);
    }
}

// Archie's staff: takes it out or puts it away. It cools off for a moment after it's taken out.
internal sealed class ArchieStaffCall : Ability
{
    const float Commit = 0.3f;
    // One icon per mana level and HUD scale, loaded the first time it's needed.
    private static readonly Texture2D[,] icons = new Texture2D[5, 4];
    private static float usedAt = -9f;
    internal override bool Of(ENT_Player pl) => ArchieStaff.Obj != null && HNRCharacters.IdOf(pl) == "archie";
    internal override Texture2D Icon
    {
        get
        {
            // (int)Level indexes the first dimension of 5; size is clamped to 1..4 for the second.
            int lvl = (int)ArchieMana.Level, size = Mathf.Clamp(MinerInvUI.HudScaleNow, 1, 4);
            Texture2D t = icons[lvl, size - 1];
            if (t == null) icons[lvl, size - 1] = t = CharTex("archie", "orb_icon_" + ArchieMana.Level.ToString().ToLowerInvariant() + "_" + size + ".png");
            return t;
        }
    }
    /// <summary>
    /// 1 at use, 0 after 0.3 s of unscaled time; usedAt at -9 means not cooling at start.
    /// </summary>
    internal override float Cooling => Mathf.Clamp01((usedAt + Commit - Time.unscaledTime) / Commit);
    internal override bool Selected => ArchieStaff.Out;
    internal override bool Use(ENT_Player pl)
    {
        // A refused toggle leaves usedAt alone, so no cooldown starts.
        if (!ArchieStaff.Toggle()) return false;
        usedAt = Time.unscaledTime;
        return true;
    }
}
