/*
 * Keeps Archie's spell state (the current spell, its icons, particle art, sounds and costs), plus
 * a picker ability that switches the current spell. ArchieSpells is a static hub. It loads icons
 * and art from the spells folder on first use and loads ogg clips in a coroutine. It plays sounds
 * on three persistent 2D AudioSources, created the first time each is needed. ArchieSpellWheel
 * opens on key down and steps its choice with the scroll wheel each frame. On release it commits
 * the choice to Current unless a spell is busy. Until then, Shown reports the pondered spell.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved;

internal static class ArchieSpells
{
    /// <summary>
    /// Indexed by the integer value of ArchieSpell, in step with Files, icons and iconTried; Count,
    /// and so the number of wheel slots, comes from its length.
    /// </summary>
    internal static readonly string[] Names = { "Pull", "Hex", "Write" };
    private static readonly string[] Files = { "pull.png", "hex/icon.png", "write.png" };
    internal static int Count => Names.Length;
    internal static ArchieSpell Current = ArchieSpell.Pull;
    private static readonly Texture2D[] icons = new Texture2D[Names.Length];
    /// <summary>
    /// Marks a load attempt so a missing icon file is tried once, not on every call to Icon.
    /// </summary>
    private static readonly bool[] iconTried = new bool[Names.Length];
    internal static bool DungeonBusy;
    internal static string Dir => Path.Combine(ArchieStaff.Dir, "spells");
    // What the wheel is showing while it turns, so the next key acts on the spell
    // you are reading rather than the one you left; Current changes only on release.
    internal static ArchieSpell Shown => ArchieSpellWheel.Pondered ?? Current;
    internal static Texture2D Icon(ArchieSpell s)
    {
        int i = (int)s;
        // Loads lazily; a failed load leaves null, and iconTried stops it being retried.
        if (icons[i] == null && !iconTried[i])
        {
            iconTried[i] = true;
            icons[i] = MinerPickaxe.Load(Path.Combine(Dir, Files[i]));
        }
        return icons[i];
    }

    /// <summary>
    /// The wheel refuses to open or switch while any of the three spells or the dungeon flag
    /// reports busy.
    /// </summary>
    internal static bool Busy => ArchiePull.Busy || ArchieHex.Busy || ArchieWrite.Busy || DungeonBusy;
    /// <summary>
    /// Reports Pull's cast time while Pull is busy, otherwise Hex's.
    /// </summary>
    internal static float CastTime => ArchiePull.Busy ? ArchiePull.CastTime : ArchieHex.CastTime;
    /// <summary>
    /// The strongest of the three flares, so whichever spell is glowing drives the value.
    /// </summary>
    internal static float Flare => Mathf.Max(Mathf.Max(ArchiePull.Flare, ArchieHex.Flare), ArchieWrite.Flare);
    internal static void Cancel()
    {
        ArchiePull.Cancel();
        ArchieHex.Cancel();
        ArchieWrite.Cancel();
    }
    /// <summary>
    /// Write costs 70, Hex 10, and anything else, Pull here, 2.
    /// </summary>
    internal static float CostOf(ArchieSpell s) => s == ArchieSpell.Write ? 70f : s == ArchieSpell.Hex ? 10f : 2f;

    internal static Sprite[] Spell = System.Array.Empty<Sprite>(), Star = System.Array.Empty<Sprite>();
    internal static Texture2D[] Shards = System.Array.Empty<Texture2D>();
    internal static Texture2D Spark;
    internal static UnityEngine.AudioClip[] SndRaise = System.Array.Empty<UnityEngine.AudioClip>();
    internal static UnityEngine.AudioClip[] SndCast = System.Array.Empty<UnityEngine.AudioClip>();
    internal static UnityEngine.AudioClip[] SndAppear = System.Array.Empty<UnityEngine.AudioClip>();
    internal static UnityEngine.AudioClip[] SndBone = System.Array.Empty<UnityEngine.AudioClip>();
    /// <summary>
    /// Guards Art so it runs once even when some files are missing.
    /// </summary>
    private static bool artTried;

    /// <summary>
    /// Pixels per unit equals the texture width, so every sprite is one world unit wide whatever
    /// its resolution: a 16-pixel texture gives 16 pixels per unit.
    /// </summary>
    private static Sprite Particle(string file)
    {
        var t = MinerPickaxe.Load(Path.Combine(Dir, file));
        if (t == null) return null;
        return Sprite.Create(t, new Rect(0, 0, t.width, t.height),
            new Vector2(0.5f, 0.5f), t.width);
    }

    internal static void Art()
    {
        if (artTried) return;
        artTried = true;
        var spell = new System.Collections.Generic.List<Sprite>();
        // Tries spell_0 to spell_7; missing frames are skipped, so Spell may be shorter than eight
        // with the gaps closed up.
        for (int i = 0; i < 8; i++)
        {
            var s = Particle($"spell_{i}.png");
            if (s != null) spell.Add(s);
        }
        Spell = spell.ToArray();
        var star = Particle("enchanted_hit.png");
        // Star holds zero or one sprite, so users can test its Length.
        Star = star != null ? new[] { star } : System.Array.Empty<Sprite>();
        var shards = new System.Collections.Generic.List<Texture2D>();
        for (int i = 0; i < 4; i++)
        {
            var s = MinerPickaxe.Load(Path.Combine(Dir, $"ring_shard_{i}.png"));
            if (s != null) shards.Add(s);
        }
        Shards = shards.ToArray();
        Spark = MinerPickaxe.Load(Path.Combine(Dir, "ring_spark.png"));
        Plugin.Log.LogInfo($"[spells] art: spell {Spell.Length}, star {Star.Length}, shards {Shards.Length}, spark {Spark != null}");
    }

    /// <summary>
    /// A coroutine to be started by the caller. Each group loads name1.ogg up to nameN.ogg one
    /// request at a time, for example bone1 to bone5. It replaces its array only after the whole
    /// group finishes, so the earlier empty array stays until then.
    /// </summary>
    internal static System.Collections.IEnumerator LoadSounds()
    {
        string d = Path.Combine(Dir, "sounds");
        foreach ((string name, int n, System.Action<AudioClip[]> set) in new (string, int, System.Action<AudioClip[]>)[] {
            ("raise", 2, c => SndRaise = c), ("cast", 2, c => SndCast = c),
            ("appear", 2, c => SndAppear = c), ("bone", 5, c => SndBone = c) })
        {
            var ls = new System.Collections.Generic.List<AudioClip>();
            for (int i = 1; i <= n; i++)
            {
                string f = Path.Combine(d, name + i + ".ogg");
                // Numbers with no file are skipped rather than ending the group.
                if (!File.Exists(f)) continue;
                using (var w = UnityWebRequestMultimedia.GetAudioClip("file://" + f, AudioType.OGGVORBIS))
                {
                    ((DownloadHandlerAudioClip)w.downloadHandler).compressed = true;
                    yield return w.SendWebRequest();
                    // Failed requests are dropped, so a group can end up shorter than n.
                    if (w.result == UnityWebRequest.Result.Success) ls.Add(HnrClip.Named(w));
                }
            }
            set(ls.ToArray());
        }
        Plugin.Log.LogInfo($"[spells] sounds: raise {SndRaise.Length}, cast {SndCast.Length}, appear {SndAppear.Length}, bone {SndBone.Length}");
    }

    /// <summary>
    /// Staff and thing sounds use separate sources, so one doesn't cut off the other; each source
    /// plays one clip at a time.
    /// </summary>
    internal static void Play(AudioClip[] set, bool thing, float volume, float pitchMin, float pitchMax)
        { if (thing) PlayOn(ref thingVoice, "HNR_SpellThing", set, volume, pitchMin, pitchMax); else PlayOn(ref staffVoice, "HNR_SpellStaff", set, volume, pitchMin, pitchMax); }

    internal static void Bone()
        { PlayOn(ref groundVoice, "HNR_SpellGround", SndBone, 0.7f, 0.85f, 1f); }

    private static AudioSource staffVoice, thingVoice, groundVoice;
    /// <summary>
    /// An empty set returns before any source is made. The source is created once, survives scene
    /// loads and is non-spatial. The mixer group is retried on later calls until AudioManager
    /// exists. Stop restarts the source with a random clip; the integer Random.Range excludes its
    /// upper bound, so the index stays in range.
    /// </summary>
    private static void PlayOn(ref AudioSource src, string name, AudioClip[] set, float volume, float pitchMin, float pitchMax)
    {
        if (set == null || set.Length == 0) return;
        if (src == null)
        {
            var go = new GameObject(name);
            Object.DontDestroyOnLoad(go);
            src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 0f;
        }
        if (src.outputAudioMixerGroup == null && AudioManager.instance != null)
            src.outputAudioMixerGroup = AudioManager.instance.gameMixer;
        src.Stop();
        src.clip = set[Random.Range(0, set.Length)];
        src.volume = volume;
        src.pitch = Random.Range(pitchMin, pitchMax);
        // A failing Play is logged as a warning rather than thrown to the caller.
        try { src.Play(); }
        catch (System.Exception e) { Plugin.Log.LogWarning("[spells] sound: " + e.Message); }
    }

    /// <summary>
    /// Silences only the staff voice; thing and ground sounds play on.
    /// </summary>
    internal static void Stop()
    {
        if (staffVoice != null && staffVoice.isPlaying) staffVoice.Stop();
    }

    // The burn's colour by intensity: steel at rest, cold white at full.
    internal static Color Curse(float k) => Color.Lerp(new Color(0.08f, 0.60f, 0.78f), new Color(0.78f, 1f, 1f), k);
}

/// <summary>
/// The spell picker as an ability. All its work happens in KeyFrame, so Use does nothing. Pondered
/// exposes its choice while it is open.
/// </summary>
internal sealed class ArchieSpellWheel : Ability
{
    private static Texture2D bg, slot, selection;
    private static bool artTried;
    private bool open;
    private int chosen;
    private int lastFrame;
    // What the wheel chose while it is open and its finger is still down, so the
    // rest can read it before release; null when no wheel is out.
    private static ArchieSpellWheel wheelNow;
    /// <summary>
    /// Counts only if KeyFrame touched the wheel within the last two frames, so a wheel whose key
    /// handling stopped leaves no stale choice behind.
    /// </summary>
    internal static ArchieSpell? Pondered => wheelNow != null && wheelNow.open && Time.frameCount - wheelNow.lastFrame <= 2 ? (ArchieSpell)wheelNow.chosen : null;

    /// <summary>
    /// Offered only to the archie character with the staff out and present.
    /// </summary>
    internal override bool Of(ENT_Player pl) => ArchieStaff.Out && ArchieStaff.Obj != null && HNRCharacters.IdOf(pl) == "archie";
    internal override Texture2D Icon => ArchieSpells.Icon(ArchieSpells.Current);
    internal override bool Use(ENT_Player pl) => false;
    internal override bool Held => true;

    internal override bool KeyFrame(ENT_Player pl, bool down, bool held, bool up, float wheel)
    {
        if (down && !open)
        {
            // Opening while a spell is busy is denied, and the key is not consumed.
            if (ArchieSpells.Busy) { Abilities.DenySecond(); return false; }
            open = true;
            chosen = (int)ArchieSpells.Current;
        }
        if (!open) return false;       // the scroll keeps its old use until the key is down
        // Stamped each frame for Pondered and for the timeout in DrawScreen.
        wheelNow = this;
        lastFrame = Time.frameCount;
        int n = ArchieSpells.Count;
        // Scrolling down steps forward and scrolling up steps back; the double modulo wraps
        // negatives. With n=3 and chosen 0, scrolling up gives (-1 % 3 + 3) % 3 = 2, Write.
        if (wheel != 0f) chosen = ((chosen + (wheel < 0 ? 1 : -1)) % n + n) % n;
        // Closes on release or if the key is no longer held, covering a lost up event.
        if (up || !held)
        {
            open = false;
            var pick = (ArchieSpell)chosen;
            if (pick != ArchieSpells.Current)
            {
                // A spell that became busy while the wheel was open discards the new choice, and
                // Current stays; picking the same spell does nothing.
                if (ArchieSpells.Busy) Abilities.DenySecond();
                else { ArchieSpells.Current = pick; Abilities.PopSecond(); }
            }
        }
        return true;
    }

    internal override void DrawScreen(float w, float h)
    {
        if (!open) return;
        // Closes the wheel if KeyFrame hasn't run for over two frames.
        if (Time.frameCount - lastFrame > 2) { open = false; return; }
        // The three textures are tried once. A missing background is just skipped here.
        if (bg == null && !artTried)
        {
            artTried = true;
            string d = Path.Combine(HNRMenu.Dir, "characters", "witheromeo");
            bg = MinerPickaxe.Load(Path.Combine(d, "stance_bg.png"));
            slot = MinerPickaxe.Load(Path.Combine(d, "stance_slot.png"));
            selection = MinerPickaxe.Load(Path.Combine(d, "stance_selection.png"));
        }
        // Centred layout: the background is 125×75 at cx-62, the label sits 51 px above the
        // centre, and the slot row's top is 31 px above it.
        int cx = (int)w / 2, cy = (int)h / 2;
        if (bg != null) MCAssets.Blit(bg, cx - 62, cy - 31 - 27, 0, 0, 125, 75);
        var label = ArchieSpells.Names[chosen];
        MCFont.Draw(label, cx - MCFont.Width(label) / 2, cy - 31 - 20, Color.white, true);
        int n = ArchieSpells.Count;
        // Slots are 26 px wide on a 31 px pitch, so the row spans n*31-5; for three spells that is
        // 88, starting at cx-44.
        int used = n * 31 - 5;
        for (int i = 0; i < n; i++)
        {
            float sx = cx - used / 2 + i * 31, sy = cy - 31;
            MCAssets.Blit(slot, sx, sy, 26, 26);
            MCAssets.Blit(ArchieSpells.Icon((ArchieSpell)i), sx + 5, sy + 5, 16, 16);
            if (i == chosen) MCAssets.Blit(selection, sx, sy, 26, 26);
        }
        // cyA is the width of the highlighted part and cyB the width of the whole hint, used to
        // centre it under the slots.
        int cyA = MCFont.Width("[ Scroll ]"), cyB = cyA + MCFont.Width(" Next");
        float hx = cx - cyB / 2;
        MCFont.Draw("[ Scroll ]", hx, cy + 5, new Color(0.333f, 1f, 1f), true);
        MCFont.Draw(" Next", hx + cyA, cy + 5, Color.white, true);
    }
}
