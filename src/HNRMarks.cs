using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Marks: won by beating a seal's boss and drawn on the save card, with the upgrades (curses, Hardcore,
    // every curse on Hardcore) that held when the run ended. Plain seals and their alt art are files; the
    // fog over alt art, the foil and the snow are drawn in code.
    internal static class HNRMarks
    {
        // The ids are saved, so a rename orphans every mark.
        internal const string Herobrine = "herobrine";
        internal const string Storm = "storm";
        internal const string John = "john";
        internal const string JohnSlain = "john_slain";
        internal const string King = "king";

        // The overlay an upgrade draws over its seal.
        internal const int Snowfall = 1;
        /// <summary>
        /// Zero means no overlay; FileName leaves out any upgrade with a non-zero overlay.
        /// </summary>
        internal const int Holofoil = 2;

        // What the tip under the mouse shows, for its colours.
        private static bool tipVibrant;
        /// <summary>
        /// Set by Draw only for the hovered mark, and read by LineColour and TitleColour.
        /// </summary>
        private static int tipRedLines;
        private static int tipMask;

        private const float Size = 18f;
        private const float Gap = 2f;
        private const float ShadowOff = 1f;
        private const float StampFor = 0.42f;
        private const float StampLand = 0.2f;

        // "mark@tag@tag" is the saved form. With no upgrades it is the bare id, so older saves still read.
        private static readonly Dictionary<(string, int), string> keys = new Dictionary<(string, int), string>();
        private static readonly Dictionary<string, (Mark, int)> parsed = new Dictionary<string, (Mark, int)>();
        private static readonly Dictionary<(string, int), string[]> tips = new Dictionary<(string, int), string[]>();
        private static readonly Dictionary<string, Texture2D> texes = new Dictionary<string, Texture2D>();

        // The id, the title, which seal it sits on, and its weight: the heaviest mark on a seal is the one
        // shown.
        private sealed class Mark
        {
            internal string id, title, seal;
            internal int weight;
        }

        // The title's colour for Hardcore marks, and the colour of the lines under it.
        internal static readonly Color HardTip = new Color(1f, 0.33f, 0.33f);
        internal static readonly Color LineTip = new Color(0.66f, 0.69f, 0.74f);

        // The colour of the tip's line-th line under the title.
        internal static Color LineColour(int line)
        {
            var of = 0;
            for (var i = 0; i < Upgrades.Length; i++)
                if ((tipMask & (1 << i)) != 0 && Upgrades[i].line != null)
                {
                    of += Upgrades[i].more != null ? 2 : 1;
                    if (of >= line)
                        return Upgrades[i].vibrant ? VibrantTip
                            : (tipRedLines & (1 << i)) != 0 ? HardTip : LineTip;
                }
            return LineTip;
        }

        // Whether the mask holds the every-curse upgrade.
        private static bool Vibrant(int mask)
        {
            return (mask & VibrantMask()) != 0;
        }

        internal static Color VibrantTip
        {
            get
            {
                // Swings between the two reds, a full cycle about every two seconds (2π / 3.2).
                var flux = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3.2f);
                return Color.Lerp(new Color(1f, 0.1f, 0.18f), new Color(1f, 0.3f, 0.45f), flux);
            }
        }

        internal static Color TitleColour()
        {
            return tipVibrant ? VibrantTip : HardTip;
        }

        // An upgrade a mark can carry: a curse that was on, Hardcore, or every curse on Hardcore. The
        // curses with their own art or overlay come first, then the rest, so the bits stay where they were.
        private sealed class Upgrade
        {
            internal string tag;       // what "mark@tag" saves
            internal int weight;       // counted next to the mark's own
            internal Func<bool> holds;
            internal string line;      // the extra line under the title
            internal string more;      // its second
            internal bool red;         // lines it red
            internal int overlay;      // Snowfall or Holofoil
            internal bool lineOnly;    // shown as a line only, never in the art's file name
            internal string notOn;     // the seal it is never won on
            internal bool vibrant;     // every curse
        }

        private static Upgrade[] MakeUpgrades()
        {
            var ups = new List<Upgrade>();
            // Two passes over the curses: first those with their own art or an overlay, then the
            // line-only ones. A bit is an upgrade's index here, and Key writes tags in bit order,
            // so reordering changes the saved string for the same upgrades.
            for (var plainFirst = 0; plainFirst < 2; plainFirst++)
                foreach (var curse in Curses.All)
                {
                    var plain = curse.markArt || curse.markOverlay != 0;
                    if (plain != (plainFirst == 0))
                        continue;
                    var id = curse.id;
                    ups.Add(new Upgrade
                    {
                        tag = id, holds = () => Curses.Has(id), line = curse.markLine ?? curse.name,
                        overlay = curse.markOverlay, lineOnly = !plain, notOn = curse.markNotOn,
                    });
                }
            // Hardcore has no line, so it shows only as red and as its 2000 weight, which outranks
            // any mark's own weight in Best.
            ups.Add(new Upgrade { tag = "hardcore", weight = 2000, holds = () => RunMode.Hard, red = true });
            // Every-curse is a line upgrade of weight 0, so it never decides which mark is shown.
            // Best drops it unless the shown mark carries Hardcore.
            ups.Add(new Upgrade
            {
                tag = "cursed", holds = () => EveryCurse() && RunMode.Hard,
                line = "With every curse on at once", more = "All of it on Hardcore", overlay = Holofoil, vibrant = true,
            });
            // Masks are ints with one bit per index, and C# takes a shift count modulo 32.
            if (ups.Count > 31)
                Plugin.Log.LogWarning("[marks] more than 31 upgrades: the last are lost");
            return ups.ToArray();
        }

        /// <summary>
        /// Static fields start in textual order, so MakeUpgrades must reach nothing of this class
        /// declared below this line.
        /// </summary>
        private static readonly Upgrade[] Upgrades = MakeUpgrades();

        private static int Allowed(Mark m)
        {
            // notOn is null for most upgrades, which never equals a seal, so those are allowed
            // everywhere.
            var mask = 0;
            for (var i = 0; i < Upgrades.Length; i++)
                if (Upgrades[i].notOn != m.seal) mask |= 1 << i;
            return mask;
        }

        private static readonly Mark[] All =
        {
            new Mark { id = Herobrine, title = "Defeated Herobrine", seal = "herobrine" },
            new Mark { id = Storm, title = "Defeated The Storm", seal = "storm" },
            new Mark { id = JohnSlain, title = "Defeated John", seal = "john", weight = 1 },
            new Mark { id = King, title = "Escaped The King in Yellow", seal = "king" },
        };

        private static bool EveryCurse()
        {
            // Without this check, an empty curse list would make every-curse hold on any Hardcore
            // run.
            if (Curses.All.Count == 0)
                return false;
            foreach (var c in Curses.All)
                if (!Curses.Has(c.id))
                    return false;
            return true;
        }

        private static int VibrantMask()
        {
            var mask = 0;
            for (var i = 0; i < Upgrades.Length; i++)
                if (Upgrades[i].vibrant) mask |= 1 << i;
            return mask;
        }

        // Gives the player's character the mark, with every upgrade that holds right now.
        internal static void Grant(string mark)
        {
            try
            {
                var who = HNRCharacters.IdOf(ENT_Player.playerObject);
                var m = Array.Find(All, x => x.id == mark);
                // Without a character or a known mark nothing is saved. An exception is logged and
                // swallowed, so the caller carries on.
                if (string.IsNullOrEmpty(who) || m == null) return;
                var mask = 0;
                for (var i = 0; i < Upgrades.Length; i++)
                    if (Upgrades[i].notOn != m.seal && Upgrades[i].holds()) mask |= 1 << i;
                var key = Key(mark, mask);
                if (HNRCharacters.AddMark(who, key)) Plugin.Log.LogInfo($"[marks] {who}: {key}");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[marks] {e.Message}"); }
        }

        // The heaviest mark on `who`'s seal, with its weighted upgrades and the lines of every mark on that
        // seal. A mark on another seal says nothing about this one.
        private static bool Best(string who, string seal, out Mark best, out int mask, out int redLines)
        {
            best = null;
            mask = 0;
            redLines = 0;
            // Starts at -1 so a mark of weight 0 still wins the first comparison.
            var bestWeight = -1;
            var bestExtra = 0;
            var shineExtra = 0;
            var marks = HNRCharacters.MarksOf(who);
            if (marks == null)
                return false;

            for (var i = 0; i < marks.Count; i++)
            {
                // Unknown ids and marks on other seals are skipped.
                if (!Parse(marks[i], out var m, out var bits) || m.seal != seal)
                    continue;
                var weight = m.weight;
                var extra = 0;
                // Red is decided per saved mark, so a Hardcore clear reddens only the lines that
                // clear carried.
                var red = Red(bits);
                for (var j = 0; j < Upgrades.Length; j++)
                {
                    var bit = 1 << j;
                    if ((bits & bit) == 0) continue;
                    // An upgrade without a line counts toward the mark's weight, as Hardcore does, and
                    // so decides which mark is shown.
                    if (Upgrades[j].line == null)
                    {
                        weight += Upgrades[j].weight;
                        extra |= bit;
                    }
                    else
                    {
                        // Lines gather from every mark on this seal, whether it is the one shown
                        // or not.
                        shineExtra |= bit;
                        if (red) redLines |= bit; // recolours that upgrade's own line
                    }
                }
                // Strict >, so on equal weight the earlier entry in the save keeps the spot.
                // Example: john_slain alone weighs 1, and john_slain@hardcore weighs 2001.
                if (weight > bestWeight) { bestWeight = weight; best = m; bestExtra = extra; }
            }

            // Every-curse is Hardcore on every curse: it needs Hardcore to be won.
            if ((shineExtra & VibrantMask()) != 0 && !Red(bestExtra))
            {
                shineExtra &= ~VibrantMask();
                redLines &= ~VibrantMask();
            }
            // With every curse shown, the single curse lines are left out.
            if ((shineExtra & VibrantMask()) != 0)
            {
                var railings = 0;
                for (var i = 0; i < Upgrades.Length; i++)
                    if (Upgrades[i].line != null && !Upgrades[i].vibrant) railings |= 1 << i;
                shineExtra &= ~railings;
                redLines &= ~railings;
            }
            // The shown mark's weighted upgrades plus the lines gathered from all marks on the
            // seal, so art, overlays and tip follow every clear on it.
            mask = bestExtra | shineExtra;
            return best != null;
        }
        private static string Key(string id, int mask)
        {
            if (mask == 0) return id;
            // Cached per (id, mask). Tags go in bit order, so the same upgrades always give the
            // same string. Example: Hardcore alone on storm gives "storm@hardcore".
            if (!keys.TryGetValue((id, mask), out var key))
            {
                key = id;
                for (var i = 0; i < Upgrades.Length; i++)
                    if ((mask & (1 << i)) != 0) key += "@" + Upgrades[i].tag;
                keys[(id, mask)] = key;
            }
            return key;
        }

        private static bool Parse(string key, out Mark mark, out int mask)
        {
            // Cached per whole string, unknown ones included. A tag no longer in Upgrades is
            // dropped, so that mark reads with fewer upgrades.
            if (!parsed.TryGetValue(key, out var p))
            {
                var parts = key.Split(new[] { '@' });
                // Split always yields at least one part, the id.
                p.Item1 = Array.Find(All, x => x.id == parts[0]);
                p.Item2 = 0;
                for (var i = 1; i < parts.Length; i++)
                    for (var j = 0; j < Upgrades.Length; j++)
                        if (parts[i] == Upgrades[j].tag)
                            p.Item2 |= 1 << j;
                parsed[key] = p;
            }
            mark = p.Item1;
            mask = p.Item2;
            return mark != null;
        }

        private static bool Red(int mask)
        {
            for (var i = 0; i < Upgrades.Length; i++)
                if ((mask & (1 << i)) != 0 && Upgrades[i].red) return true;
            return false;
        }

        // The title, then a line for each upgrade it wears, and its second line where it has one. A
        // clear that wins two upgrades shows both.
        private static string[] Tip(Mark m, int mask)
        {
            // Cached per (id, mask) and handed out shared, so callers must not change the array.
            if (!tips.TryGetValue((m.id, mask), out var lines))
            {
                var title = m.title;
                var list = new List<string> { title };
                for (var i = 0; i < Upgrades.Length; i++)
                    if ((mask & (1 << i)) != 0 && Upgrades[i].line != null)
                    {
                        list.Add(Upgrades[i].line);
                        if (Upgrades[i].more != null) list.Add(Upgrades[i].more);
                    }
                tips[(m.id, mask)] = lines = list.ToArray();
            }
            return lines;
        }

        private static Texture2D Art(string name)
        {
            // A null from Load is cached too, so a missing file is only looked for once.
            if (!texes.TryGetValue(name, out var t))
                texes[name] = t = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "marks", name + ".png"));
            return t;
        }

        // The art's file name: the seal, then the tags of the upgrades drawn into it. Without alts only
        // the upgrades that have no line count.
        private static string FileName(string seal, int mask, bool alts)
        {
            // Example: storm with Hardcore and a curse that has its own art gives
            // "storm_TAG_hardcore" with alts and "storm_hardcore" without. Overlay and line-only
            // upgrades never enter the name.
            var file = seal;
            for (var i = 0; i < Upgrades.Length; i++)
                if ((mask & (1 << i)) != 0 && Upgrades[i].overlay == 0 && !Upgrades[i].lineOnly
                    && (alts || Upgrades[i].line == null))
                    file += "_" + Upgrades[i].tag;
            return file;
        }

        // The seal's art with its upgrades. An alt art of its own gets moving mist, with the plain art
        // showing through its pink.
        private static Texture2D Tex(string seal, int mask)
        {
            var file = FileName(seal, mask, true);
            // Faces are cached by file name, so every mask that maps to one file shares one
            // animation.
            if (fogFaces.TryGetValue(file, out var fog))
                return fog.Tick();
            var alt = Art(file);
            var plain = FileName(seal, mask, false);
            // No alt file, or no upgrade that changes the name: the art is drawn still.
            if (alt == null || file == plain)
                return alt ?? Art(plain);
            fog = FogFace.Make(alt, Art(plain));
            // An unreadable alt is drawn still. Nothing is cached, so Make is tried again on the
            // next call.
            if (fog == null)
                return alt;
            fogFaces[file] = fog;
            return fog.Tick();
        }

        private static bool Overlaid(int mask, int kind)
        {
            for (var i = 0; i < Upgrades.Length; i++)
                if ((mask & (1 << i)) != 0 && Upgrades[i].overlay == kind) return true;
            return false;
        }

        // The foil over the seal, or null where its art does not match what is drawn.
        private static Texture2D Holo(string seal, int mask, Texture2D drawn, float tilt)
        {
            var file = FileName(seal, mask, true);
            if (!holoFaces.TryGetValue(file, out var face))
            {
                // The foil takes its shape from the alt art, or from the plain one when there is
                // no alt.
                var shape = Art(file) ?? Art(FileName(seal, mask, false));
                Texture2D glowAlt = null;
                // The first art-bearing line upgrade this mask lacks names the alt whose pink the
                // foil keeps clear of.
                for (var i = 0; i < Upgrades.Length && glowAlt == null; i++)
                    if (Upgrades[i].line != null && Upgrades[i].overlay == 0 && !Upgrades[i].lineOnly
                        && (mask & (1 << i)) == 0)
                        glowAlt = Art(FileName(seal, mask | (1 << i), true));
                // Cached by file name against the size of the first texture drawn. A null face
                // stays cached, so a mismatch is never checked again.
                holoFaces[file] = face = shape != null && shape.width == drawn.width && shape.height == drawn.height
                    ? HoloFace.Make(shape, glowAlt) : null;
            }
            return face?.Tick(tilt);
        }

        // The snow over the seal, or null where its art does not match what is drawn.
        private static Texture2D Snow(string seal, int mask, Texture2D drawn)
        {
            var file = FileName(seal, mask, true);
            if (!snowFaces.TryGetValue(file, out var face))
            {
                var shape = Art(file) ?? Art(FileName(seal, mask, false));
                snowFaces[file] = face = shape != null && shape.width == drawn.width && shape.height == drawn.height
                    ? SnowFace.Make(shape) : null;
            }
            return face?.Tick();
        }

        // Moving mist over an alt art: its pink shows the plain art, the outline stays, the rest is fogged.
        private sealed class FogFace
        {
            private const float Step = 1f / 12f; // twelve frames a second
            private Texture2D tex;
            private Color32[] alt, glow, buf;
            private byte[] kind;               // 0 clear, 1 outline, 2 fogged, 3 shows the plain art
            private int w, h;
            /// <summary>
            /// Starts at -1 so the first Tick always draws.
            /// </summary>
            private float at = -1f;

            internal static FogFace Make(Texture2D altTex, Texture2D plainTex)
            {
                Color32[] alt;
                // GetPixels32 throws on a texture not marked readable, and then there is no fog.
                try { alt = altTex.GetPixels32(); } catch { return null; } // not readable
                var w = altTex.width;
                var h = altTex.height;
                Color32[] plain = null;
                try
                {
                    // A plain art of another size is not used, and the pink then shows white.
                    if (plainTex != null && plainTex.width == w && plainTex.height == h)
                        plain = plainTex.GetPixels32();
                }
                catch { }
                var main = new FogFace { w = w, h = h, alt = alt, glow = new Color32[alt.Length],
                    buf = new Color32[alt.Length], kind = new byte[alt.Length] };
                for (var i = 0; i < alt.Length; i++)
                {
                    // Pure pink is matched whatever its alpha. The two outline colours stay as
                    // drawn; SnowFace and HoloFace leave out the same two.
                    var p = alt[i];
                    if (p.a == 0) main.kind[i] = 0;
                    else if (p.r == Pink.r && p.g == Pink.g && p.b == Pink.b)
                    {
                        main.kind[i] = 3;
                        // The plain art's pixel, or white without one.
                        main.glow[i] = plain != null ? plain[i] : (Color32)Color.white;
                    }
                    else main.kind[i] = p.r == 14 && p.g == 12 && p.b == 16
                            || p.r == 200 && p.g == 22 && p.b == 22 ? (byte) 1 : (byte) 2;
                }
                var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                t.filterMode = FilterMode.Point;
                t.wrapMode = TextureWrapMode.Clamp;
                t.name = altTex.name + "_moving";
                main.tex = t;
                return main;
            }

            private static readonly Color32 Pink = new Color32(255, 0, 255, 255);
            private static readonly Vector3 Mist = new Vector3(142, 148, 158);

            internal Texture2D Tick()
            {
                var now = Time.unscaledTime;
                if (at >= 0f && now - at < Step)
                    return tex;
                at = now;
                // t snaps to the step, so the waves move in even jumps.
                var t = Mathf.Floor(now / Step) * Step;
                var cell = 40f / w; // the art spans forty units whatever its size
                for (var i = 0; i < alt.Length; i++)
                    switch (kind[i])
                    {
                        case 0:
                        case 1:
                            buf[i] = alt[i];
                            break;
                        case 3: // the plain art shows through
                            buf[i] = glow[i];
                            break;
                        default:
                            // Rows are stored bottom first, so y counts from the top row. With a
                            // 20-pixel art, cell is 2 and wx runs from 13 to 51.
                            var x = i % w;
                            var y = h - 1 - i / w;
                            var wx = 12f + (x + 0.5f) * cell;
                            var wy = 12f + (y + 0.5f) * cell;
                            var fog = 0.5f + 0.5f * Mathf.Sin(wy * 0.17f
                                      + Mathf.Sin(wx * 0.07f + 1.3f + t * 0.3f) * 2.3f - t * 0.9f);
                            // Only the upper half of the wave counts, stretched to 0..1.
                            fog = Mathf.Clamp01((fog - 0.5f) / 0.5f);
                            var crosswind = 0.5f + 0.5f * Mathf.Sin(wx * 0.21f - wy * 0.05f + t * 0.55f);
                            // Only the top 40% of this wave counts, and it reaches at most 0.8.
                            crosswind = Mathf.Clamp01((crosswind - 0.6f) / 0.4f) * 0.8f;
                            // It thickens higher up, and the two waves roll over that.
                            var height = Mathf.Clamp01((wy - 22f) / 40f);
                            var block = 0.12f + 0.3f * height
                                + 0.34f * Mathf.Max(fog, crosswind) * (0.35f + 0.65f * height);
                            // Snapped to steps of 0.12, so the mist covers at least 0.12 of the
                            // colour and at most 0.72, since 0.76 rounds down.
                            block = Mathf.Round(block / 0.12f) * 0.12f;
                            var c = alt[i];
                            var o = new Vector3(c.r * (1 - block) + Mist.x * block,
                                                c.g * (1 - block) + Mist.y * block,
                                                c.b * (1 - block) + Mist.z * block);
                            buf[i] = new Color32((byte) Mathf.Min(255, o.x), (byte) Mathf.Min(255, o.y), (byte) Mathf.Min(255, o.z), 255);
                            break;
                    }
                tex.SetPixels32(buf);
                tex.Apply(false);
                return tex;
            }
        }

        // Snow falling over the seal's own pixels, twelve steps a second.
        private sealed class SnowFace
        {
            private const float Step = 1f / 12f;
            private Texture2D tex;
            private bool[] on;
            private Color32[] buf;
            private Vector4[] flakes; // x, y, fall speed, drift speed
            private byte[] bright;
            private int w, h;
            private float at = -1f;

            internal static SnowFace Make(Texture2D shape)
            {
                Color32[] px;
                try { px = shape.GetPixels32(); } catch { return null; }
                var w = shape.width;
                var h = shape.height;
                var m = new SnowFace { w = w, h = h, on = new bool[px.Length], buf = new Color32[px.Length] };
                for (var i = 0; i < px.Length; i++)
                {
                    var p = px[i];
                    // Not over clear pixels or the outline.
                    m.on[i] = p.a > 0 && !(p.r == 14 && p.g == 12 && p.b == 16) && !(p.r == 200 && p.g == 22 && p.b == 22);
                }
                // A flake per eighteen pixels, seeded by the size so a seal always snows the same way.
                var rnd = new System.Random(w * 31 + h);
                var many = Mathf.Max(4, w * h / 18);
                m.flakes = new Vector4[many];
                m.bright = new byte[many];
                for (var i = 0; i < many; i++)
                {
                    // The start row spans h + 2 so a flake can sit a row above or below the art.
                    // Flakes fall 4 to 9 and drift 1.5 to 3.5 pixels a second.
                    m.flakes[i] = new Vector4((float) rnd.NextDouble() * w, (float) rnd.NextDouble() * (h + 2),
                        4f + (float) rnd.NextDouble() * 5f, 1.5f + (float) rnd.NextDouble() * 2f);
                    // About three flakes in ten are dimmer.
                    m.bright[i] = (byte) (rnd.NextDouble() < 0.3 ? 170 : 240);
                }
                var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                t.filterMode = FilterMode.Point;
                t.wrapMode = TextureWrapMode.Clamp;
                t.name = shape.name + "_snow";
                m.tex = t;
                return m;
            }

            internal Texture2D Tick()
            {
                var now = Time.unscaledTime;
                if (at >= 0f && now - at < Step)
                    return tex;
                at = now;
                var t = Mathf.Floor(now / Step) * Step;
                for (var i = 0; i < buf.Length; i++)
                    buf[i] = default;
                for (var i = 0; i < flakes.Length; i++)
                {
                    var f = flakes[i];
                    var y = Mathf.Repeat(f.y + t * f.z, h + 2f) - 1f; // above the top, off the bottom
                    var x = (int) Mathf.Repeat(f.x + t * f.w, w);     // and onto the other side again
                    var px = h - 1 - (int) Mathf.Floor(y);            // rows are stored the bottom way up
                    if (x < 0 || x >= w || px < 0 || px >= h)
                        continue;
                    var n = px * w + x;
                    // A flake over a clear or outline pixel is not drawn.
                    if (!on[n])
                        continue;
                    var b = bright[i];
                    buf[n] = new Color32(b, b, (byte) Mathf.Min(255, b + 12), 235);
                }
                tex.SetPixels32(buf);
                tex.Apply(false);
                return tex;
            }
        }

        // The overlaid seals' moving faces, made the first time each is drawn.
        private static readonly Dictionary<string, FogFace> fogFaces = new Dictionary<string, FogFace>();
        private static readonly Dictionary<string, HoloFace> holoFaces = new Dictionary<string, HoloFace>();
        private static readonly Dictionary<string, SnowFace> snowFaces = new Dictionary<string, SnowFace>();

        // A foil shine sweeping diagonally over the seal, twenty steps a second, leaning with the mouse.
        private sealed class HoloFace
        {
            private const float Step = 1f / 20f;   // twenty steps a second
            private const int ShineRest = 44;      // empty diagonals between the last band and the next
            private const int BandW = 6;           // six diagonals wide
            private Texture2D tex;
            private bool[] on;                   // the pixels that hold the shine
            private byte[] level;                // the palette step off the art's brightness
            private int[] diag;                  // x + (rows - row), to find a band from
            private Color32[] buf;
            private int w, h;
            private float at = -1f;
            private int lastPos = int.MinValue, lastOff = int.MinValue;

            internal static HoloFace Make(Texture2D shape, Texture2D glowAlt)
            {
                Color32[] px;
                try { px = shape.GetPixels32(); } catch { return null; }
                var w = shape.width;
                var h = shape.height;
                // An alt art's pink marks where it shows through, which the foil keeps clear of.
                Color32[] alt = null;
                try
                {
                    if (glowAlt != null && glowAlt.width == w && glowAlt.height == h)
                        alt = glowAlt.GetPixels32();
                }
                catch { }
                var m = new HoloFace { w = w, h = h, on = new bool[px.Length], level = new byte[px.Length],
                    diag = new int[px.Length], buf = new Color32[px.Length] };
                // Every palette must be as long as the first, which sets the brightest step.
                var strongest = Foil[0].Length - 1;
                for (var i = 0; i < px.Length; i++)
                {
                    var p = px[i];
                    // Not over clear pixels, the outline, pink, or the alt art's pink.
                    m.on[i] = p.a > 0 && !(p.r == 14 && p.g == 12 && p.b == 16) && !(p.r == 200 && p.g == 22 && p.b == 22)
                        && !(p.r == 255 && p.g == 0 && p.b == 255)
                        && !(alt != null && alt[i].r == 255 && alt[i].g == 0 && alt[i].b == 255);
                    var lum = (0.3f * p.r + 0.59f * p.g + 0.11f * p.b) / 255f;
                    // Brightness is raised by a tenth and capped, then mapped to a step from 0 to
                    // 5.
                    m.level[i] = (byte) Mathf.RoundToInt(Mathf.Min(1f, lum * 1.1f) * strongest);
                    // Pixels on one diagonal share x plus row-from-top, which runs from 0 to w + h
                    // - 2.
                    m.diag[i] = (i % w) + (h - 1 - (i / w));
                }
                var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                t.filterMode = FilterMode.Point;
                t.wrapMode = TextureWrapMode.Clamp;
                t.name = shape.name + "_foil";
                m.tex = t;
                return m;
            }

            // Three palettes, dark to light, that the bands alternate between.
            private static Color32 C(int r, int g, int b) { return new Color32((byte) r, (byte) g, (byte) b, 255); }
            private static readonly Color32[][] Foil =
            {
                new Color32[] { C(44, 6, 12), C(120, 16, 26), C(198, 36, 40), C(240, 84, 70), C(255, 156, 136), C(255, 222, 210) },
                new Color32[] { C(40, 4, 16), C(112, 10, 34), C(188, 22, 52), C(232, 62, 92), C(255, 128, 156), C(255, 214, 224) },
                new Color32[] { C(38, 4, 22), C(106, 10, 46), C(180, 22, 74), C(228, 60, 116), C(252, 128, 176), C(255, 214, 232) },
            };

            // The palette of each band in turn.
            private static readonly int[] BandOrder = { 0, 1, 2, 1 };

            internal Texture2D Tick(float tilt)
            {
                var now = Time.unscaledTime;
                if (at >= 0f && now - at < Step)
                    return tex;
                at = now;
                // fly advances twenty a second. One sweep lasts wrap steps: 88, or 4.4 s, for a 20
                // by 20 art.
                var fly = (int) (now * 20f);
                var wrap = w + h + 4 + ShineRest;
                // The lean shifts the shine along its diagonals, and the bands too.
                var pos = (fly % wrap) - 4 + Mathf.RoundToInt(tilt * 3f);
                var off = Mathf.RoundToInt(tilt * 3f);
                // The last diagonal is w + h - 2 and the shine reaches three behind pos, so from w
                // + h + 2 on no pixel changes.
                if ((pos == lastPos || pos > w + h + 2 && lastPos > w + h + 2) && off == lastOff)
                    return tex; // nothing has moved, or the shine is still off the seal
                lastPos = pos;
                lastOff = off;
                var strongest = Foil[0].Length - 1;
                for (var i = 0; i < buf.Length; i++)
                {
                    if (!on[i]) { buf[i] = default; continue; }
                    var dg = diag[i];
                    // The band a pixel is in picks its palette; the shine lightens it where it passes.
                    var same = new Color32[][] { Foil[BandOrder[(int) Mathf.Repeat(Mathf.Floor((dg + off) / (float) BandW), BandOrder.Length)]] };
                    var o = same[0];
                    var lead = pos - dg;
                    // The shine adds two steps on the diagonal at pos and the one behind it, and
                    // one step three behind. The sum is capped at the brightest.
                    var shine = lead == 0 || lead == 1 ? 2 : lead == 3 ? 1 : 0;
                    var n = level[i] + shine;
                    buf[i] = o[n > strongest ? strongest : n];
                }
                tex.SetPixels32(buf);
                tex.Apply(false);
                return tex;
            }
        }

        private static readonly float[] spotX = new float[8]; // x of each shown mark; at most eight
        /// <summary>
        /// Keyed by character and shown key, and kept across calls.
        /// </summary>
        private static readonly Dictionary<string, float> lift = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> stampAt = new Dictionary<string, float>();

        // Where the dust puffs go as a mark lands.
        private static readonly Vector2[] puff =
        {
            new Vector2(-1, -0.2f), new Vector2(-0.8f, -0.6f), new Vector2(-0.5f, 0.1f),
            new Vector2(1f, -0.25f), new Vector2(0.75f, -0.65f), new Vector2(0.55f, 0.1f),
        };

        // Called by the menu every unscaled frame. Returns the tip lines while one of the seals is under
        // the mouse.
        internal static string[] Draw(HNRCharacters.Character c, float x, float y, float w, float mx, float my, float a, bool repaint, out bool landed, out bool tipRed)
        {
            landed = tipRed = false;

            // Rebuilt every call in Seals order, so a mark won mid-session shows on the next
            // frame.
            shown.Clear();
            foreach (var (seal, tilt) in Seals)
                if (Best(c.id, seal, out var m, out var mask, out var rl))
                    shown.Add(new Shown
                    {
                        mark = m, mask = mask, redLines = rl, tilt = tilt,
                        // Two of a kind with different upgrades are different caches, or the lift and
                        // the stamp would carry from one to the other as the mark is won and lost.
                        key = rl != 0 ? Key(m.id, mask) + "#" + rl : Key(m.id, mask),
                    });
            if (shown.Count == 0) return null;

            string[] tip = null;
            var now = Time.unscaledTime;
            // Capped so a long frame moves the easing no further than 50 ms would.
            var dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            // Right to left, each as wide as its tilted card.
            var cx = x + w - 6f;
            // The last shown mark sits rightmost, so Seals reads left to right. An untilted card
            // is 18 wide, half 9; at 7° the half is 9 × (cos 7° + sin 7°) ≈ 10.0.
            for (var i = Mathf.Min(shown.Count, spotX.Length) - 1; i >= 0; i--)
            {
                var half = HalfWidth(shown[i]);
                spotX[i] = cx - half;
                cx -= 2f * half + Gap + ShadowOff;
            }

            for (var i = 0; i < shown.Count && i < spotX.Length; i++)
            {
                var sm = shown[i];
                var m = sm.mark;
                var key = c.id + ":" + sm.key;
                var spot = spotX[i];
                var rx = spot - Size / 2f;
                var ry = y - 1f;
                // The hit box is the untilted, unscaled square at the spot.
                var hot = new Rect(rx, ry - Size / 2f, Size, Size).Contains(new Vector2(mx, my));
                // Where boxes overlap, the last hot mark sets the tip.
                if (hot)
                {
                    tip = Tip(m, sm.mask);
                    tipVibrant = Vibrant(sm.mask);
                    tipRed = Red(sm.mask) || tipVibrant;
                    tipMask = sm.mask;
                    tipRedLines = sm.redLines;
                }
                if (!repaint) continue; // a pass that does not draw still says what is under the mouse
                var tex = Tex(m.seal, sm.mask);
                // A seal with no art is skipped before it is marked seen, so its stamp waits until
                // art exists.
                if (tex == null) continue;

                // Eases up while under the mouse and back down after.
                lift.TryGetValue(key, out var lk);
                // An exponential ease that holds at any frame rate: at 60 fps it covers about 23%
                // of the gap each frame.
                lk = Mathf.Lerp(lk, hot ? 1f : 0f, 1f - Mathf.Exp(-dt * 16f));
                lift[key] = lk;

                // It overshoots a little on the way up.
                var bulge = lk + Mathf.Sin(lk * Mathf.PI) * 0.12f;
                // About 1.14 at lk 0.5, and 1.22 at rest under the mouse.
                var scale = 1f + 0.22f * bulge;

                // A lifted card turns upright, and its shadow falls one pixel further off.
                var ang = sm.tilt * (1f - lk);
                var sh = a;
                var drop = 1f + lk;

                // A mark not seen before stamps down: it drops from large, then squashes and puffs dust.
                if (!HNRCharacters.MarkSeen(c.id, sm.key))
                {
                    // Seen is saved per character and shown key, so each new upgrade combination
                    // stamps once.
                    HNRCharacters.SeeMark(c.id, sm.key);
                    stampAt[key] = now;
                }
                if (stampAt.TryGetValue(key, out var s0))
                {
                    var e = now - s0;
                    // Done after 0.42 s: 0.2 s falling, then 0.22 s of squash.
                    if (e >= StampFor) stampAt.Remove(key);
                    else if (e < StampLand)
                    {
                        // From over twice its size, fading in, tilted further and its shadow far off.
                        var un = e / StampLand;
                        // Squared, so it starts slow and lands fast. The shadow is fully in by 40%
                        // of the fall, the angle goes from three times the tilt to the tilt, and
                        // the shadow offset goes from 6 down to 1.
                        var u = un * un;
                        scale = Mathf.Lerp(2.6f, 1f, u);
                        sh = a * Mathf.Clamp01(un * 2.5f);
                        ang = sm.tilt * (1f + 2f * (1f - un));
                        drop = 1f + 5f * (1f - un);
                    }
                    else
                    {
                        var k = (e - StampLand) / (StampFor - StampLand);
                        // True on one frame only, the first whose start was still in the fall.
                        if (e - dt < StampLand) landed = true; // the first frame it is down
                        // The squash peaks near k 0.36 at about 9% smaller, and is gone by the
                        // end.
                        scale *= 1f - 0.16f * (Mathf.Sin(k * Mathf.PI) * (1f - k));
                        Dust(spot, ry, k, a);
                    }
                }

                // The red edge extends past the glyph, so its quad is wider than Size, by the same factor.
                var side = Red(sm.mask) ? Size * tex.width / (tex.width - 2f) : Size;
                // The shadow goes first, offset by drop, at 40% of the card's alpha.
                Quad(tex, spot + drop, ry + drop, scale, ang, side, new Color(0f, 0f, 0f, 0.4f * sh));
                Quad(tex, spot, ry, scale, ang, side, new Color(1f, 1f, 1f, sh));
                if (Overlaid(sm.mask, Holofoil))
                {
                    // The lean is the mouse's x off the card over 40, clamped to -1..1.
                    var foil = Holo(m.seal, sm.mask, tex, Mathf.Clamp((mx - spot) / 40f, -1f, 1f));
                    if (foil != null) Quad(foil, spot, ry, scale, ang, side, new Color(1f, 1f, 1f, sh));
                }
                if (Overlaid(sm.mask, Snowfall))
                {
                    var sn = Snow(m.seal, sm.mask, tex);
                    if (sn != null) Quad(sn, spot, ry, scale, ang, side, new Color(1f, 1f, 1f, sh));
                }
            }
            return tip;
        }
        // The half-width a shown mark's card needs at its tilt, before it is drawn.
        private static float HalfWidth(Shown sm)
        {
            var tex = Tex(sm.mark.seal, sm.mask);
            // Must match the side Draw uses, or the cards overlap or leave gaps.
            var side = tex != null && Red(sm.mask) ? Size * tex.width / (tex.width - 2f) : Size;
            var r = sm.tilt * Mathf.Deg2Rad;
            // The bounding half-width of a square turned by the tilt.
            return side * 0.5f * (Mathf.Abs(Mathf.Cos(r)) + Mathf.Abs(Mathf.Sin(r)));
        }

        private static void Quad(Texture2D tex, float cx, float cy, float scale, float ang, float side, Color col)
        {
            // Turns and scales about its own centre rather than the screen's.
            var prev = GUI.matrix;
            GUI.matrix = prev * Matrix4x4.TRS(new Vector3(cx, cy, 0f), Quaternion.Euler(0f, 0f, ang), new Vector3(scale, scale, 1f))
                              * Matrix4x4.TRS(new Vector3(-cx, -cy, 0f), Quaternion.identity, Vector3.one);
            GUI.color = col;
            GUI.DrawTexture(new Rect(cx - side / 2f, cy - side / 2f, side, side), tex);
            // Colour and matrix are put back so later GUI drawing is not tinted or turned.
            GUI.color = Color.white;
            GUI.matrix = prev;
        }

        private static void Dust(float cx, float cy, float k, float a)
        {
            var fade = (1f - k) * a;
            for (var i = 0; i < puff.Length; i++)
            {
                var d = puff[i];
                // Puffs spread from 11 to 20 pixels out and move up to 6 vertically as k goes from
                // 0 to 1, fading out by the end.
                var spread = 11f + 9f * Mathf.Sqrt(k);
                var px = Mathf.Round(cx + d.x * spread);
                var py = Mathf.Round(cy + Size / 2f - 2f + d.y * 6f * Mathf.Sqrt(k));
                // Gap doubles as a 2-pixel puff; alternate puffs are 1 pixel.
                var size = i % 2 == 0 ? Gap : 1f;
                MCAssets.Fill(px, py, size, size, new Color(0.8f, 0.8f, 0.8f, 0.85f * fade));
            }
        }

        // Which seals are drawn, in order, and how far each is tilted.
        private static readonly (string, float)[] Seals =
        {
            ("herobrine", -7f), ("storm", 5f),
            ("john", -3f), ("king", 4f),
        };

        private static readonly List<Shown> shown = new List<Shown>(4);
        private struct Shown { internal Mark mark; internal int mask, redLines; internal float tilt; internal string key; }

        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class Commands
        {
            /// <summary>
            /// A Harmony postfix, so it runs after the game's own commands are set up. An exception
            /// stops the rest from being added and is logged.
            /// </summary>
            private static void Postfix()
            {
                try
                {
                    // QA: every mark on your save right now, so what they look like can be seen.
                    CommandConsole.AddCommand("hnr_marks_all", args =>
                    {
                        // Plain ids only; each true from AddMark counts one new entry.
                        var added = 0;
                        foreach (var c in HNRCharacters.All)
                            foreach (var m in All)
                                if (HNRCharacters.AddMark(c.id, m.id)) added++;
                        CommandConsole.Log($"Every mark on every character ({added} new) - plain, no upgrades (hnr_marks_max: with every one: fog, snow, hardcore).");
                    }, true);
                    // Every upgrade but every-curse: each seal at its highest otherwise.
                    CommandConsole.AddCommand("hnr_marks_max", args =>
                    {
                        var added = 0;
                        foreach (var c in HNRCharacters.All)
                            foreach (var m in All)
                                if (HNRCharacters.AddMark(c.id, Key(m.id, Allowed(m) & ~VibrantMask()))) added++;
                        CommandConsole.Log($"Every mark with every upgrade but every-curse on every character, each seal at its highest ({added} new). hnr_marks_super_max: with every curse too.");
                    }, true);
                    CommandConsole.AddCommand("hnr_marks_super_max", args =>
                    {
                        var added = 0;
                        foreach (var c in HNRCharacters.All)
                            foreach (var m in All)
                                if (HNRCharacters.AddMark(c.id, Key(m.id, Allowed(m)))) added++;
                        CommandConsole.Log($"Every mark with every upgrade, every curse on too, on every character ({added} new).");
                    }, true);
                    // hnr_mark <id> [tag] [tag] ... for one mark with the upgrades named.
                    CommandConsole.AddCommand("hnr_mark", args =>
                    {
                        var m = args.Length > 0 ? Array.Find(All, x => x.id == args[0]) : null;
                        if (m == null) { CommandConsole.Log("hnr_mark <" + string.Join("|", Array.ConvertAll(All, x => x.id)) + "> [" + string.Join("] [", Array.ConvertAll(Upgrades, u => u.tag)) + "]"); return; }
                        var mask = 0;
                        // Unknown tags are ignored, and the order they are typed in does not
                        // matter, since Key writes them in bit order.
                        for (var i = 1; i < args.Length; i++)
                            for (var j = 0; j < Upgrades.Length; j++)
                                if (args[i] == Upgrades[j].tag)
                                    mask |= 1 << j;
                        // Upgrades never won on this seal are dropped.
                        mask &= Allowed(m);
                        var added = 0;
                        foreach (var c in HNRCharacters.All)
                            if (HNRCharacters.AddMark(c.id, Key(m.id, mask))) added++;
                        CommandConsole.Log($"{Key(m.id, mask)} on every character ({added} new).");
                    }, true);
                    CommandConsole.AddCommand("hnr_marks_clear", args =>
                    {
                        HNRCharacters.ClearMarks();
                        CommandConsole.Log("Every mark taken off every character.");
                    }, true);
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[marks] console: {e.Message}"); }
            }
        }
    }
}
