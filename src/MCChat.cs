using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>A Minecraft-style chat overlay: lines wrap at a fixed width, carry
    /// §-colour codes across wraps and fade with age; Herobrine's name in his own
    /// speech garbles while he is fading.</summary>
    internal static class MCChat
    {
        internal static readonly Color Yellow = new Color(1f, 1f, 0.333f);              // #FFFF55

        const int WrapAt = 320;

        // One entry per wrapped row, taken when the line is added.
        static readonly List<(string text, Color colour, float at, bool unscaled, bool nick)>
            lines = new List<(string, Color, float, bool, bool)>();

        static float Age((string text, Color colour, float at, bool unscaled, bool nick) l)
        {
            // Lines added in a dungeon age on unscaled time, the rest on the scene clock.
            return (l.unscaled ? Time.unscaledTime : SceneClock.Now) - l.at;
        }

        // The sixteen §0..§f colours.
        static readonly Color[] Codes =
        {
            Argb(0x000000),
            Argb(0x0000AA), Argb(0x00AA00), Argb(0x00AAAA),
            Argb(0xAA0000), Argb(0xAA00AA), Argb(0xFFAA00), Argb(0xAAAAAA),
            Argb(0x555555), Argb(0x5555FF), Argb(0x55FF55), Argb(0x55FFFF),
            Argb(0xFF5555), Argb(0xFF55FF), Argb(0xFFFF55), Argb(0xFFFFFF),
        };

        internal static void Add(string text, Color colour)
        {
            bool unscaled = Dungeon.Active;
            float now = unscaled ? Time.unscaledTime : SceneClock.Now;
            // Only the first row of his speech carries his name.
            bool nick = text != null && text.StartsWith(SpeakPrefix);
            var rows = Wrap(text ?? "");
            for (int i = 0; i < rows.Count; i++)
                lines.Insert(0, (rows[i], colour, now, unscaled, nick && i == 0));
            while (lines.Count > 10) lines.RemoveAt(lines.Count - 1);
        }

        // §-codes take no width of their own.
        static int Shown(string s)
        {
            if (s.IndexOf('§') < 0) return MCFont.Width(s);
            var plain = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // A § in the last place has no code after it, so it counts as text.
                if (s[i] == '§' && i < s.Length - 1) { i++; continue; }
                plain.Append(s[i]);
            }
            return MCFont.Width(plain.ToString());
        }

        static string LastCode(string s, string was)
        {
            // The search starts one before the end, so a trailing § is never taken. It returns the
            // § and its code character, or was if there is none.
            for (int i = s.Length - 2; i >= 0; i--)
                if (s[i] == '§') return s.Substring(i, 2);
            return was;
        }

        /// <summary>Break after the last space that still fits, as in the game; a word
        /// longer than a whole line is broken rather than left to spill over the edge.
        /// A row ending mid-colour opens with its last code, as Minecraft's colours
        /// carry across wrapped lines.</summary>
        static List<string> Wrap(string text)
        {
            var rows = new List<string>();
            string carryOver = "";
            string row = "";
            foreach (var word in text.Split(' '))
            {
                string test = row.Length == 0 ? word : row + " " + word;
                if (Shown(test) <= WrapAt || row.Length == 0 && Shown(word) <= WrapAt)
                {
                    row = test;
                    continue;
                }
                if (row.Length > 0)
                {
                    rows.Add(row);
                    carryOver = LastCode(row, carryOver);
                    row = carryOver;
                }
                var piece = word;
                // A piece too wide for the row is cut. take starts at 1, so each pass makes
                // progress even when one character does not fit.
                while (Shown(row + piece) > WrapAt && piece.Length > 1)
                {
                    int take = 1;
                    while (take < piece.Length && Shown(row + piece.Substring(0, take + 1)) <= WrapAt)
                        take++;
                    rows.Add(row + piece.Substring(0, take));
                    carryOver = LastCode(row + piece.Substring(0, take), carryOver);
                    row = carryOver;
                    piece = piece.Substring(take);
                }
                row += piece;
            }
            // Empty text still gives one empty row.
            if (row.Length > 0 || rows.Count == 0) rows.Add(row);
            return rows;
        }

        static Color Argb(int rgb)
        {
            // For example, 0xFFAA00 becomes (1, 0.667, 0).
            return new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f);
        }

        const string Name = "Herobrine";
        static readonly char[] named = Name.ToCharArray();

        // Characters a wrong letter is drawn from on the way to the goal.
        const string Garble = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        static string goal = Name;
        static float holdUntil = -1f;
        static float nextEdit;
        static readonly List<int> wrong = new List<int>();

        static float[] nameAt;
        static float nameWidth;
        static string nameNow = Name;

        // His speech lines open with this prefix.
        const string SpeakPrefix = "<Herobrine> ";

        /// <summary>"Steve" or "steve" spread over the name's places, the rest spaces.</summary>
        static string SteveGoal()
        {
            string steve = Random.value < 0.5f ? "Steve" : "steve";
            // Four spaces are spread over nine places. A space is chosen with probability spaces /
            // placesLeft, and forced once every letter has been used, so the letters keep their
            // order.
            int spaces = Name.Length - steve.Length;
            var sb = new StringBuilder(Name.Length);
            int next = 0;
            for (int i = 0; i < Name.Length; i++)
            {
                int placesLeft = Name.Length - i;
                int lettersLeft = steve.Length - next;
                if (spaces > 0 && (lettersLeft == 0 || Random.Range(0, placesLeft) < spaces))
                {
                    sb.Append(' ');
                    spaces--;
                }
                else sb.Append(steve[next++]);
            }
            return sb.ToString();
        }

        // The fading stage of the first raging Herobrine that is fading, or 0.
        static int Stage()
        {
            foreach (Herobrine he in HerobrineManager.All)
                if (he != null && he.rage && he.FadingStage > 0) return he.FadingStage;
            return 0;
        }

        static bool Same(char[] a, string b)
        {
            if (b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        // What his name reads this frame.
        static string NameNow()
        {
            int stage = Stage();
            if (stage == 0)
            {
                // Not fading: the name is restored at once.
                if (Same(named, Name) == false)
                {
                    // The name is restored in place, because named is shared by later frames.
                    Name.CopyTo(0, named, 0, Name.Length);
                    goal = Name;
                    holdUntil = -1f;
                }
                return Name;
            }

            float now = SceneClock.Now;
            // The name alternates between itself and a spaced-out "Steve", holding each
            // form for a while once reached; stage 2 runs faster.
            float tempo = stage == 2 ? 0.6f : 1f;
            if (Same(named, goal))
            {
                if (holdUntil < 0f)
                    holdUntil = now + (goal == Name ? Random.Range(0.8f, 2.2f) : Random.Range(0.3f, 0.9f)) * tempo;
                if (now >= holdUntil) { goal = goal == Name ? SteveGoal() : Name; holdUntil = -1f; }
            }
            else if (now >= nextEdit)
            {
                // Towards the goal one character at a time; a letter may first turn into
                // a random wrong one.
                wrong.Clear();
                for (int i = 0; i < Name.Length; i++) if (named[i] != goal[i]) wrong.Add(i);
                if (wrong.Count > 0)
                {
                    int i = wrong[Random.Range(0, wrong.Count)];
                    // Spaces are never garbled. A garbled letter stays wrong, so it is picked
                    // again on a later edit.
                    named[i] = goal[i] != ' ' && Random.value < 0.25f
                        ? Garble[Random.Range(0, Garble.Length)] : goal[i];
                }
                nextEdit = now + Random.Range(0.04f, 0.11f) * tempo;
            }

            // Now and then one character shows as a space for a frame.
            if (Random.value >= (stage == 2 ? 0.2f : 0.1f)) return new string(named);
            var a = (char[])named.Clone();
            a[Random.Range(0, a.Length)] = ' ';
            return new string(a);
        }

        static readonly string[] letters = new string[128];

        static string Letter(char ch)
        {
            // Cached single-character strings for ASCII. Other characters allocate a new string on
            // each call.
            if (ch >= letters.Length) return "" + ch;
            return letters[ch] ?? (letters[ch] = "" + ch);
        }

        /// <summary>A speech line whose name is drawn as it reads this frame, each
        /// character where the real name's letter would start.</summary>
        static void DrawHis(string text, float x, float y, Color colour, float alpha)
        {
            // The unchanged name, or a line not in his format, draws as ordinary coded text.
            if (nameNow == Name || text.StartsWith("<Herobrine") == false)
            {
                DrawCoded(text, x, y, colour, alpha);
                return;
            }
            var c = new Color(colour.r, colour.g, colour.b, alpha);

            float bx = x + MCFont.Width("<");
            MCFont.Draw("<", x, y, c, /*shadow*/true);

            // Measured once; nameAt[i] is the width of the name's first i letters.
            if (nameAt == null || nameWidth <= 0f)
            {
                nameAt = new float[Name.Length];
                for (int i = 0; i < Name.Length; i++) nameAt[i] = MCFont.Width(Name.Substring(0, i));
                nameWidth = MCFont.Width("<Herobrine");
            }
            // Spaces keep their letter's column and draw nothing.
            for (int i = 0; i < nameNow.Length && i < Name.Length; i++)
                if (nameNow[i] != ' ') MCFont.Draw(Letter(nameNow[i]), bx + nameAt[i], y, c, /*shadow*/true);

            // The rest of the line starts right after "<Herobrine", drawn at that prefix's real
            // width.
            DrawCoded(text.Substring("<".Length + Name.Length), x + nameWidth, y, colour, alpha);
        }

        /// <summary>§-codes set the colour from where they stand to the end of the line,
        /// until the next one.</summary>
        static void DrawCoded(string text, float x, float y, Color colour, float alpha)
        {
            if (text.IndexOf('§') < 0)
            {
                MCFont.Draw(text, x, y, new Color(colour.r, colour.g, colour.b, alpha), /*shadow*/true);
                return;
            }
            var current = colour;
            bool italic = false;
            int start = 0;
            // The loop runs to text.Length so the last piece is flushed.
            for (int i = 0; i <= text.Length; i++)
            {
                // A § in the last place is drawn as text.
                bool code = i < text.Length - 1 && text[i] == '§';
                if (i < text.Length && code == false) continue;

                if (i > start)
                {
                    var piece = text.Substring(start, i - start);
                    DrawPiece(piece, x, y, new Color(current.r, current.g, current.b, alpha), italic);
                    x += MCFont.Width(piece);
                }
                if (code)
                {
                    char k = char.ToLowerInvariant(text[i + 1]);
                    int d = "0123456789abcdef".IndexOf(k);
                    // Unknown codes change nothing, but their two characters are still skipped.
                    if (d >= 0) { current = Codes[d]; italic = false; }
                    else if (k == 'o') italic = true;     // italic until recoloured
                    else if (k == 'r') { current = colour; italic = false; }
                    i++;
                    start = i + 1;
                }
            }
        }

        /// <summary>Italic runs are sheared about their baseline, 8 px below y.</summary>
        static void DrawPiece(string piece, float x, float y, Color c, bool italic)
        {
            if (italic == false) { MCFont.Draw(piece, x, y, c, /*shadow*/true); return; }
            var saved = GUI.matrix;
            var shear = Matrix4x4.identity;
            // x' = x - 0.125 * (y - baseline), so a point 8 px above the baseline moves 1 px
            // right.
            shear.m01 = -0.125f;
            float bl = y + 8f;
            GUI.matrix = saved
                       * Matrix4x4.Translate(new Vector3(x, bl, 0f))
                       * shear
                       * Matrix4x4.Translate(new Vector3(-x, -bl, 0f));
            MCFont.Draw(piece, x, y, c, /*shadow*/true);
            GUI.matrix = saved;
        }

        internal static void Draw(float w, float h)
        {
            nameNow = NameNow();
            // Newest line at the bottom; each shows for ten seconds, fading over the last.
            float bottom = h - 40f + 7f;
            for (int i = 0; i < lines.Count; i++)
            {
                var (text, colour, at, _, nick) = lines[i];
                // Age becomes a fraction of ten seconds; (1 - f) * 10 stays at or above 1 until 9
                // s and then falls to 0 at 10 s. Squaring it means 9.5 s gives 0.5, so alpha is
                // 0.25.
                double age = Age(lines[i]) * 20.0 / 200.0;
                age = (1.0 - age) * 10.0;
                age = System.Math.Max(0, System.Math.Min(1, age));
                float alpha = (float)(age * age);
                if (alpha <= 0.01f) continue;

                // Rows are 9 px tall, stacked upward from the bottom.
                float row = bottom - i * 9;
                MCAssets.Fill(0f, row - 9f, 328f, 9f,
                              new Color(0f, 0f, 0f, 0.5f * alpha));
                if (nick)
                    DrawHis(text, 4f, row - 8f, colour, alpha);
                else
                    DrawCoded(text, 4f, row - 8f, colour, alpha);
            }
        }
    }
}
