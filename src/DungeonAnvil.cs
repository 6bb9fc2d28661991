using System;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>How an anvil works, with nothing of the player's world in it: the name carried,
    /// and what one anvil makes of what is laid on it.</summary>
    internal static class DungeonAnvil
    {
        // What a worn anvil is called; all three are the one anvil at three stages of wear.
        internal const string Fresh = "anvil", Chipped = "chipped_anvil", Damaged = "damaged_anvil";

        // The name it was given, kept on the item itself so it saves and carries with it.
        internal const string NameKey = "hnr_name";

        // The longest name an anvil keeps.
        internal const int MaxName = 50;

        // Odds a use wears it down a stage.
        internal const float WearChance = 0.12f;

        internal static bool Is(string id) => id == Fresh || id == Chipped || id == Damaged;

        // One stage down; a damaged anvil has none left.
        internal static string Worse(string id) =>
            id == Fresh ? Chipped : id == Chipped ? Damaged : null;

        /// <summary>The name an anvil item carries, or null.</summary>
        internal static string NameOf(Item it) =>
            it != null && !string.IsNullOrEmpty(MCItems.Data(it, NameKey)) ? MCItems.Data(it, NameKey) : null;

        /// <summary>A name as a sign is allowed to say it: printable characters only, no colon and no
        /// section sign, at most MaxName of them.</summary>
        internal static string Clean(string s)
        {
            // Null or empty input gives an empty string, never null.
            if (string.IsNullOrEmpty(s)) return "";
            var b = new StringBuilder(s.Length);
            foreach (char c in s)
                if (c >= ' ' && c != ':' && c != '§' && c < 127 && b.Length < MaxName) b.Append(c);
            return b.ToString();
        }

        // ------------------------------------------------------------------ repairing

        /// <summary>What a gear is made of, for mending: the tier's material, or the material its id
        /// starts with. Null for what nothing mends with.</summary>
        private static string MaterialOf(Item it)
        {
            string material;
            // Tridents, bound kit items and gear without durability never mend.
            if (it == null || Trident.Is(it) || KnightKit.IsBound(it)) return null;
            if (MinerItems.Durability(it) is null) return null;
            var tier = MinerPickaxe.TierOf(it);
            if (tier != null)
            {
                // Unbreakable, corrupt and plain tiers have no mending material.
                if (tier.unbreakable || tier.corrupt || tier.plain) return null;
                material = tier.material;
            }
            else
            {
                string id = MCItems.IdOf(it);
                if (id == null) return null;
                // A shield mends with planks.
                if (id == "shield") return "planks";
                // The material is the id up to its first underscore: "iron_sword" gives "iron". An
                // id with no underscore, or one that starts with it, gives null.
                int cut = id.IndexOf('_');
                if (cut <= 0) return null;
                material = id.Substring(0, cut);
            }
            // Chainmail mends with iron ingots. A material not listed gives null.
            return material switch
            {
                "wooden" => "planks",
                "stone" => "stone",
                "copper" => "copper_ingot",
                "iron" => "iron_ingot",
                "chainmail" => "iron_ingot",
                "golden" => "gold_ingot",
                "diamond" => "diamond",
                // Emerald gear has nothing to mend it with.
                "emerald" => null,
                "netherite" => "netherite_ingot",
                "leather" => "leather",
                "turtle" => "turtle_scute",
                _ => null,
            };
        }

        /// <summary>Whether one stack is a material's own: any "_planks" for planks, cobblestone,
        /// cobbled deepslate or blackstone for stone, the item itself otherwise.</summary>
        private static bool Mends(string mat, Item m)
        {
            if (m == null) return false;
            string id = MCItems.IdOf(m);
            return mat == "planks" ? id != null && id.EndsWith("_planks")
                : mat == "stone" ? id == "cobblestone" || id == "cobbled_deepslate" || id == "blackstone"
                : id == mat;
        }

        /// <summary>Whether a right-hand stack would mend this gear.</summary>
        internal static bool MendsIt(Item left, Item right)
        {
            string mat = MaterialOf(left);
            return mat != null && Mends(mat, right);
        }

        /// <summary>What the anvil makes of a left item, a right-hand stack and a name.
        ///
        /// A mend spends as many of the right-hand stack as the repair needs and no more, each restoring
        /// a quarter of the durability, and fails with nothing spent where there is nothing to mend or the
        /// stack is not the gear's material. A new name is written on the item; a blank one clears it.
        /// Null when nothing would change. The count is how many of the right-hand stack the mend used.</summary>
        internal static Item Result(Item left, Item right, string name, out int used)
        {
            used = 0;
            if (left == null) return null;
            Item fixedIt = null;
            if (right != null)
            {
                string mat = MaterialOf(left);
                // A right-hand stack that isn't the material refuses the whole result, even when a
                // name was typed as well.
                if (mat == null || !Mends(mat, right)) return null;
                var durability = MinerItems.Durability(left);
                // Refused when the gear is already full, to within 0.0001, or when the left slot
                // holds more than one item.
                if (durability is null || durability.Value.left >= durability.Value.max - 0.0001f || MinerInv.Count(left) != 1) return null;
                float total = durability.Value.max, left2 = durability.Value.left;
                // One item restores a quarter.
                float one = total / 4f;
                int n = MinerInv.Count(right);
                while (left2 < total - 0.0001f && used < n)
                {
                    left2 = Mathf.Min(total, left2 + one);
                    used++;
                }
                // The mend goes on a clone, so the left item stays as it was until the result is
                // taken.
                fixedIt = left.GetClone(); SetLeft(fixedIt, left2);
            }
            // The name is cleaned before the comparison, so one that differs only by dropped
            // characters counts as unchanged.
            var taken = name != null ? Clean(name) : null;
            if (taken != null && taken != MinerItems.Name(left))
            {
                if (fixedIt == null) fixedIt = left.GetClone();
                // A blank or whitespace-only name clears it.
                bool off = taken.Trim().Length == 0;
                // Clearing a name that isn't there, with nothing to mend, changes nothing.
                if (off && NameOf(left) == null && right == null) return null;
                // A cleared name is stored as an empty string, which NameOf reads as no name.
                fixedIt.SetFirstDataStringsofType(NameKey, off ? "" : taken);
            }
            return fixedIt;
        }

        /// <summary>Writes gear's remaining durability back, through its tier where it has one.</summary>
        private static void SetLeft(Item it, float left)
        {
            var tier = MinerPickaxe.TierOf(it);
            if (tier != null) { MinerPickaxe.SetUses(it, left, tier); return; }
            // Written in invariant culture with up to three decimals, so a comma-decimal locale
            // still writes 12.5.
            it.SetFirstDataStringsofType("mcdur",
                left.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    // ------------------------------------------------------------------ a sign, two faces

    /// <summary>What was written on a sign's two faces: four lines each, and the textures drawn
    /// for them.</summary>
    internal sealed class SignText
    {
        /// <summary>
        /// Always four lines per face. Load pads a shorter saved array with empty strings.
        /// </summary>
        internal readonly string[] front = { "", "", "", "" };
        internal readonly string[] back = { "", "", "", "" };
        /// <summary>
        /// One texture per face. They are Unity objects, so Free destroys them instead of leaving
        /// them to the garbage collector.
        /// </summary>
        internal readonly Texture2D[] tex = new Texture2D[2];

        internal bool Empty =>
            Array.TrueForAll(front, string.IsNullOrEmpty) && Array.TrueForAll(back, string.IsNullOrEmpty);

        internal void Free()
        {
            for (int i = 0; i < tex.Length; i++)
            {
                if (tex[i] != null)
                {
                    UnityEngine.Object.Destroy(tex[i]);
                    tex[i] = null;
                }
            }
        }

        internal string Save(Vector3Int c) =>
            JsonConvert.SerializeObject(new Saved { x = c.x, y = c.y, z = c.z, front = front, back = back });

        /// <summary>
        /// Unreadable JSON is logged and gives null with c left at default. Null lines become empty
        /// strings, and lines past four are ignored.
        /// </summary>
        internal static SignText Load(string line, out Vector3Int c)
        {
            c = default;
            Saved s;
            try { s = JsonConvert.DeserializeObject<Saved>(line); }
            catch (Exception e) { Plugin.Log.LogWarning("[sign] unreadable: " + e.Message); return null; }
            if (s == null) return null;
            c = new Vector3Int(s.x, s.y, s.z);
            var t = new SignText();
            for (int i = 0; i < 4; i++)
            {
                t.front[i] = s.front == null || i >= s.front.Length ? "" : s.front[i] ?? "";
                t.back[i] = s.back == null || i >= s.back.Length ? "" : s.back[i] ?? "";
            }
            return t;
        }

        /// <summary>
        /// The field names are the saved keys, so renaming one stops older saves from loading it.
        /// </summary>
        [Serializable] private class Saved { public int x, y, z; public string[] front, back; }
    }
}
