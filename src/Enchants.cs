/*
 * Keeps an item's enchants as one comma-separated string in its metadata, such as
 * "sharpness=2,haste", and turns that string into levels, fit checks, stat factors, tooltip lines
 * and name colours. Parse caches one array per distinct string, and Of, Level, Has and Worth all
 * read through it. Add rewrites the whole string one level at a time, and ApplyBook adds a book's
 * levels this way, so caps hold. Register must run before SpawnBook or CreateBook can return
 * anything, because it builds the book prefab from the hammer and stores it in Book; it also
 * starts the sound loading. A console command hands out books.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;

namespace HerobrineNotRemoved
{
    /// <summary>The enchants, kept as a list on the item, and the enchanted book that carries them
    /// onto a tool or armour piece.</summary>
    internal static class Enchants
    {
        // Every enchant lives here, as "id" or "id=2" in a string on the item, one metadata key.
        internal const string Key = "mcench";
        internal const string Unbreaking = "unbreaking";
        internal const string Loyalty = "loyalty";
        internal const string Haste = "haste";
        internal const string AidingRunes = "aiding_runes";
        internal const string Sharpness = "sharpness";
        internal const string StrongHold = "strong_hold";
        internal const string BindingCurse = "binding_curse";

        internal const string Twisted = "twisted";
        /// <summary>
        /// The number of levels a Twisted item adds through Worth to Unbreaking, Sharpness and
        /// Haste, even when the item has none of them.
        /// </summary>
        internal const int TwistedLevels = 3;
        internal const string ArchieBook = "unbreaking=2,binding_curse";

        /// <summary>
        /// Parse reads this id as Unbreaking, so strings that carry it count toward Unbreaking.
        /// </summary>
        private const string OldUnbreaking = "unbreakable";

        /// <summary>
        /// WearFactor is 1/(1 + this × level): level 1 gives 0.7, level 2 gives 0.538 and level 3
        /// gives 0.4375.
        /// </summary>
        internal const float UnbreakingLife = 0.42857143f;
        internal const float SharpnessStep = 0.1f;
        internal const float StrongHoldStep = 0.1f;
        internal const float HasteStep = 0.083333336f; // 2/24
        internal const float LeechShare = 0.2f;

        internal const string BookPrefab = "Item_EnchantedBook";
        internal const string BookHeld = "ench:book";
        internal const string BookTitle = "Enchanted Book";
        internal const string CursedTitle = "Cursed Book";
        /// <summary>
        /// The ids the console offers; Twisted and the curse are left out.
        /// </summary>
        internal static readonly string[] All = { "unbreaking", "sharpness", "haste", "strong_hold", "loyalty", "aiding_runes" };
        /// <summary>
        /// One shared empty result for null items and empty strings, so no array is allocated for
        /// them.
        /// </summary>
        static readonly (string Id, int Max)[] none = new (string, int)[0];
        /// <summary>
        /// Keyed by the exact string, and each cached array is handed to every caller, so callers
        /// must not modify what Parse or Of return.
        /// </summary>
        static readonly Dictionary<string, (string Id, int Max)[]> parsed = new Dictionary<string, (string, int)[]>();
        internal static readonly Color Grey = MCAssets.Argb(0xFFAAAAAA);
        static readonly Color Aqua = MCAssets.Argb(0xFF55FFFF);
        static readonly Color Yellow = MCAssets.Argb(0xFFFFFF55);
        static readonly Color Red = MCAssets.Argb(0xFFFF5555);
        internal static Item_Object Book;
        static Texture2D bookTex;
        // The book's picture, which its body is built from; null until Register loads it.
        internal static Texture2D BookTex => bookTex;

        internal static Texture2D BookIcon;

        internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", "enchant");
        internal static bool IsCurse(string id) => id == BindingCurse;
        internal static bool IsBook(Item it) => it != null && it.prefabName == BookPrefab;
        /// <summary>
        /// A book's identity is its first enchant, so "unbreaking=2,binding_curse" gives
        /// "unbreaking"; a non-book or an empty book gives null.
        /// </summary>
        internal static string BookOf(Item it) => IsBook(it) && Of(it).Length > 0 ? Of(it)[0].Id : null;
        /// <summary>
        /// Writes level 2 of the blessing when it can go past level 1: "haste" becomes
        /// "haste=2,binding_curse", while "loyalty" becomes "loyalty,binding_curse".
        /// </summary>
        internal static string CursedBook(string blessing) => blessing + (Max(blessing) > 1 ? "=2," : ",") + BindingCurse;

        internal static string Title(string id)
        {
            switch (id)
            {
                case "unbreaking":
                    return "Unbreaking";
                case "loyalty":
                    return "Loyalty";
                case "haste":
                    return "Haste";
                case "aiding_runes":
                    return "Aiding Runes";
                case "sharpness":
                    return "Sharpness";
                case "strong_hold":
                    return "Strong Hold";
                case "binding_curse":
                    return "Curse of Binding";
                case "twisted":
                    return "Twisted";
                default:
                    // An unknown id is shown as it is.
                    return id;
            }
        }

        /// <summary>
        /// Any id not named here, including an unknown one, gets a cap of 3.
        /// </summary>
        internal static int Max(string id) => id == Loyalty || id == AidingRunes || id == Twisted || IsCurse(id) ? 1 : 3;

        internal static string Roman(int n)
        {
            switch (n)
            {
                case 3:
                    return "III";
                case 2:
                    return "II";
                case 1:
                    return "I";
            }

            // Levels outside 1 to 3 fall back to digits, so 4 shows as "4".
            return n.ToString();
        }

        /// <summary>
        /// For example, "unbreaking=2,binding_curse" gives "Unbreaking II, Curse of Binding",
        /// because level 1 and single-level enchants drop the numeral.
        /// </summary>
        internal static string Spells(string v)
        {
            List<string> names = new List<string>();
            foreach ((string id, int lvl) in Parse(v))
                names.Add(Max(id) == 1 || lvl == 1 ? Title(id) : Title(id) + " " + Roman(lvl));

            return string.Join(", ", names);
        }

        internal static (string Id, int Lvl)[] Of(Item it)
        {
            if (it == null) return none;
            // A missing metadata value reaches Parse as null or empty and comes back as the shared
            // empty array.
            return Parse(MCItems.Data(it, Key));
        }

        internal static (string Id, int Lvl)[] Parse(string v)
        {
            // Parses "id" or "id=n" entries; empty entries from ",," are dropped.
            if (string.IsNullOrEmpty(v)) return none;
            if (parsed.TryGetValue(v, out (string, int)[] c)) return c;
            var list = new List<(string, int)>();
            foreach (var part in v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = part.IndexOf('=');
                var id = eq < 0 ? part : part.Substring(0, eq);
                if (id == OldUnbreaking) id = Unbreaking;
                // Level 1 is used when the entry has no '=', when the text after it isn't a
                // number, or when the number is 0 or less: "sharpness=0" and "haste=" both give
                // level 1, and "sharpness=3" gives 3.
                list.Add((id, eq < 0 || !(int.TryParse(part.Substring(eq + 1), out var l) && l > 0) ? 1 : l));
            }

            return parsed[v] = list.ToArray();
        }

        internal static bool Any(Item it) => Of(it).Length > 0;

        internal static int Level(Item it, string id)
        {
            // The first matching entry wins, and an absent id gives 0.
            foreach ((string d, int l) in Of(it))
                    if (d == id)
                        return l;
            return 0;
        }

        internal static bool Has(Item it, string id) => Level(it, id) > 0;
        /// <summary>
        /// Twisted raises every stat that reads Worth: an item with Twisted and Sharpness 0 still
        /// deals 1 + 0.1 × 3 = 1.3 times damage.
        /// </summary>
        static int Worth(Item it, string id) => Level(it, id) + (Has(it, Twisted) ? TwistedLevels : 0);
        internal static bool Cursed(Item it) => Cursed(Of(it));
        internal static bool Cursed((string Id, int)[] l)
        {
            foreach ((string id, int _) in l)
                if (IsCurse(id))
                    return true;
            return false;
        }

        internal static void Add(Item it, string id)
        {
            // Only the cap is checked here, not whether the item suits the enchant; CanTake does
            // that.
            if (it == null || Level(it, id) >= Max(id)) return;
            var list = new List<string>();
            var hit = false;
            // Rebuilds the string in its existing order and bumps only the matching entry; a level
            // of 1 is written without "=1". Adding sharpness to "sharpness" gives "sharpness=2",
            // and adding haste to that gives "sharpness=2,haste".
            foreach ((string e, int l) in Of(it))
            {
                var add = e == id ? l + 1 : l;
                hit = hit || e == id;
                list.Add(add > 1 ? e + "=" + add : e);
            }

            if (!hit) list.Add(id);
            it.SetFirstDataStringsofType(Key, string.Join(",", list));

            if (Trident.Is(it)) Trident.RememberEnchants(it);

            if (id == BindingCurse) EnderChest.Bind(it);

            // Three levels in all on one item earn the achievement.
            var n = 0;
            // Re-reads the item after the write, so the level just added counts toward the total.
            foreach ((string _, int l) in Of(it))
                n += l;
            if (n >= 3)
                Achievements.Grant("spellbound", false, 0f, false);
        }

        internal static void ApplyBook(Item book, Item it)
        {
            // Adding one level at a time keeps each enchant under its cap: a book with
            // "unbreaking=2" put on an item that already has Unbreaking 2 raises it to 3, and the
            // second call stops at the cap.
            foreach ((string id, int lvl) in Of(book))
                for (var i = 0; i < lvl; i++)
                    Add(it, id);
        }

        internal static bool Curses(Item book, Item it)
        {
            foreach ((string id, int _) in Of(book))
                if (IsCurse(id) && CanTake(it, id) == Fit.Ok) return true;
            return false;
        }

        internal static void CopyTo(Item from, Item to)
        {
            var v = MCItems.Data(from, Key);
            // An empty source leaves the target's enchants as they were; nothing is cleared.
            if (to != null && !string.IsNullOrEmpty(v)) to.SetFirstDataStringsofType(Key, v);
        }

        internal static float WearFactor(Item it) => 1f / (1f + UnbreakingLife * Worth(it, Unbreaking));
        internal static float DamageFactor(Item it) => 1f + SharpnessStep * Worth(it, Sharpness);
        /// <summary>
        /// Reads Level rather than Worth, so Twisted doesn't raise the jump.
        /// </summary>
        internal static float JumpFactor(Item it) => 1f + StrongHoldStep * Level(it, StrongHold);
        /// <summary>
        /// Haste 3 gives 1 + 0.0833 × 3 = 1.25, and a Twisted item with no Haste gets the same.
        /// </summary>
        internal static float SpeedFactor(Item it) => 1f + HasteStep * Worth(it, Haste);

        // Called once per swing that landed: a Twisted weapon heals the living player a share of the hit.
        internal static void Leech(HandItem_Melee melee, bool charged)
        {
            if (melee == null || !Has(melee.item, Twisted)) return;
            var p = ENT_Player.playerObject;
            if (p == null || p.dead || p.health >= p.maxHealth) return;
            var hit = charged ? melee.chargeAttackDamage : melee.damage;
            if (hit <= 0f) return;
            // Scaled by maxHealth / 20: a 10-damage hit with maxHealth 100 heals 10 × 0.2 × 100 /
            // 20 = 10, while the log shows the unscaled 2.
            p.Heal(hit * LeechShare * p.maxHealth / 20f);
            var r = MinerPickaxe.HitRef(melee);
            // Souls appear at the hit point when the swing's raycast struck a collider, otherwise
            // at the player; a charged swing gives 5 instead of 3.
            HerobrineFX.Souls(r.collider != null ? r.point : p.transform.position, 0.3f, charged ? 5 : 3);
            Plugin.Log.LogInfo($"[ench] twisted: {hit * LeechShare:0.##} back");
        }

        internal static Fit CanTake(Item it, string ench)
        {
            // The order of checks matters: a book or a non-vessel is NoMagic, then a capped
            // enchant is WrongVessel, and only after that are the per-enchant rules applied.
            if (it == null || IsBook(it)) return Fit.NoMagic;
            var tier = MinerPickaxe.TierOf(it);
            var armor = MCItems.DefOf(it)?.IsArmor ?? false;
            var shield = MCItems.IdOf(it) == "shield";
            if (tier == null && !armor && !shield) return Fit.NoMagic;
            if (Level(it, ench) >= Max(ench)) return Fit.WrongVessel; // already at this one's cap
            if (IsCurse(ench))
                return Fit.Ok; // Anything holdable: that's the trap.

            if (ench == Twisted)
                return Fit.WrongVessel; // Made and given only, never written.
            if (ench == Loyalty)
                return tier != null && tier.kind == MinerPickaxe.Kind.Spear && !Trident.Is(it) ? Fit.Ok : Fit.WrongVessel;
            if (ench == AidingRunes)
                return tier != null && tier.kind == MinerPickaxe.Kind.Spear ? Fit.Ok : Fit.WrongVessel;
            if (ench == Haste || ench == Sharpness)
                return tier != null && tier.kind != MinerPickaxe.Kind.Spear ? Fit.Ok : Fit.WrongVessel;
            if (ench == StrongHold)
                return tier != null && (tier.kind == MinerPickaxe.Kind.Sword || tier.kind == MinerPickaxe.Kind.Hoe)
                    ? Fit.Ok
                    : Fit.WrongVessel;

            if (ench == Unbreaking)
                return (tier != null && tier.unbreakable) || (armor && KnightKit.IsBound(it))
                    ? Fit.WrongVessel
                    : Fit.Ok; // Past all wear already: an unbreakable tier, or bound armour.

            // An id not handled above, such as an unknown one, is treated as something no item can
            // take.
            return Fit.NoMagic;
        }

        // The first of the book's enchants that doesn't fit decides; a curse is skipped unless
        // the item takes no magic at all.
        internal static Fit CanTakeBook(Item it, Item book)
        {
            // A book with no enchants falls through to Ok. For example,
            // "unbreaking=2,binding_curse" on an unbreakable-tier tool returns WrongVessel from
            // Unbreaking before the curse is reached.
            foreach ((string ench, int _) in Of(book)) {
                var f = CanTake(it, ench);
                if (f == Fit.NoMagic) return Fit.NoMagic;
                if (!IsCurse(ench) && f != Fit.Ok) return f;
            }

            return Fit.Ok;
        }

        // Books and enchanted vessels get the two colours Minecraft reaches for: aqua for magic,
        // yellow for a book.
        internal static Color? NameColour(Item it) => IsBook(it) ? Yellow : Any(it) ? Aqua : (Color?)null;

        // One grey line per enchant, curses in red; the Curse of Binding shows only on books.
        internal static List<(string, Color)> Lore(Item it, List<(string, Color)> after = null)
        {
            List<(string, Color)> lore = new List<(string, Color)>();
            var book = IsBook(it);
            // Off a book, a multi-level enchant always shows its numeral ("Sharpness I"), while on
            // a book level 1 shows as plain "Sharpness".
            foreach ((string e, int l) in Of(it))
                    if (book || e != BindingCurse)
                        lore.Add((Max(e) == 1 || book && l == 1 ? Title(e) : Title(e) + " " + Roman(l), IsCurse(e) ? Red : Grey));
            // Caller-supplied lines come after the enchant lines.
            if (after != null) lore.AddRange(after);
            return lore;
        }

        internal static Item_Object SpawnBook(string id, Vector3 pos, Transform parent)
        {
            if (Book == null) return null;
            // Gives the spawned book a random yaw around the vertical axis.
            var n = UnityEngine.Object.Instantiate(Book, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), parent);
            n.gameObject.SetActive(true);
            // Points the item data back at the registered prefab, not at the new instance.
            n.itemData.itemAsset = Book;
            n.itemData.SetFirstDataStringsofType(Key, id);
            // The id passes through Parse, so a string such as ArchieBook, with its curse, names
            // the book Cursed Book.
            if (Cursed(Parse(id))) n.itemData.itemName = CursedTitle;
            return n;
        }

        internal static Item CreateBook(string id)
        {
            // Null until Register has finished.
            if (Book == null) return null;
            // A cursed book's name says so.
            if (Cursed(Parse(id)))
            {
                var c = Book.itemData.GetClone(null);
                c.SetFirstDataStringsofType(Key, id);
                c.itemName = CursedTitle;
                return c;
            }

            Item b = Book.itemData.GetClone();
            b.SetFirstDataStringsofType(Key, id);
            return b;
        }

        // The book's body: a voxel mesh built from book.png, at half scale.
        static GameObject BookBody()
        {
            var body = new GameObject("EnchantedBookBody");
            // Reads bookTex when it is called, not when it is registered, so Register loads the
            // texture before storing this factory in CustomBodies.
            body.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(bookTex, 0);
            body.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(bookTex);
            body.transform.localScale = Vector3.one * 0.5f;
            return body;
        }

        // The book as an item: the hammer donor with its renderers and colliders gone and the
        // book's body in their place.
        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
            CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            Glint.Load(holders);
            var donor = MinerPickaxe.FindItem(holders, "Item_Hammer");
            bookTex = MinerPickaxe.Load(Path.Combine(Dir, "book.png"));
            // On failure Book stays null, so SpawnBook, CreateBook and the console command produce
            // nothing.
            if (donor == null || bookTex == null)
            {
                Plugin.Log.LogWarning("[enchant] the book's art or donor is missing; no books");
                return;
            }

            MCItems.CustomBodies[BookHeld] = BookBody;

            var cut = UnityEngine.Object.Instantiate(donor, container);
            cut.name = BookPrefab;
            Item_Object obj = cut.GetComponent<Item_Object>();
            Item def = obj.itemData;
            def.prefabName = BookPrefab;
            def.itemAsset = obj;
            def.allowCosmetics = false;
            def.itemName = BookTitle;
            def.itemTags = new List<string> { "enchantedbook" };
            // Starts with empty data so the book doesn't carry over any of the hammer's metadata
            // before the enchant string is written.
            def.data = new List<string>();
            def.worth = 0;
            def.upDirection = Vector3.back;

            Texture2D icon = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "icons", "Item_EnchantedBook.png"));
            // Sets pixels per unit to four times the width, so the sprite is always 0.25 units
            // wide; a 16-pixel icon gets 64.
            if (icon != null) def.normalSprite = Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f), icon.width * 4f);
            BookIcon = icon;

            // The donor's renderers are only disabled, but its colliders are destroyed at once so
            // the new BoxCollider is the only one the book has.
            foreach (Renderer r in cut.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (Collider col in cut.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(col);
            GameObject mesh = BookBody();
            mesh.transform.SetParent(cut.transform, false);
            mesh.layer = cut.layer;
            cut.AddComponent<BoxCollider>().size = new Vector3(0.45f, 0.45f, 0.075f);

            cut.AddComponent<ArchieTome>();

            HandItem hand = MCItems.BuddyHandFor(BookHeld, "EnchantedBook", container);
            if (hand != null) def.handItemAsset = hand;

            target.database.itemPrefabs.Add(cut);
            // Refreshes the database after the prefab is added so that lookups can find it.
            target.RefreshDictionary();
            // Set last, so Book is non-null only after the prefab is fully built and in the
            // database.
            Book = obj;

            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LoadSounds());
            Plugin.Log.LogInfo("[enchant] enchanted book registered");
        }

        /// <summary>
        /// Each set starts empty and is filled by LoadSounds; Play ignores an empty set, so calls
        /// made before loading finishes are silent.
        /// </summary>
        internal static AudioClip[] Bound = new AudioClip[0];
        internal static AudioClip[] Flip = new AudioClip[0];
        internal static AudioClip[] Put = new AudioClip[0];
        internal static AudioClip[] Pop = new AudioClip[0];
        internal static AudioClip[] Cast = new AudioClip[0];
        internal static AudioClip[] Summon = new AudioClip[0];
        internal static AudioClip[] Deny = new AudioClip[0];
        static IEnumerator LoadSounds()
        {
            var inv = Path.Combine(Plugin.AssetDir, "miner", "mcinv");
            var packs = new[]
            {
                (Dir, "enchant", 3, (Action<AudioClip[]>)(c => Bound = c)),
                (Dir, "flip", 3, (Action<AudioClip[]>)(c => Flip = c)),
                (Dir, "put", 2, (Action<AudioClip[]>)(c => Put = c)),
                (inv, "pop", 0, (Action<AudioClip[]>)(c => Pop = c)),
                (Dir, "cast", 2, (Action<AudioClip[]>)(c => Cast = c)),
                (Dir, "summon", 0, (Action<AudioClip[]>)(c => Summon = c)),
                (Dir, "deny", 0, (Action<AudioClip[]>)(c => Deny = c))
            };
            foreach ((string dir, string name, int n, Action<AudioClip[]> set) in packs)
            {
                var got = new List<AudioClip>();
                // A count of 0 means one file without a number ("pop.ogg" from the mcinv folder);
                // a count of 3 means name1.ogg to name3.ogg.
                for (var i = n == 0 ? 0 : 1; i <= n; i++)
                {
                    var path = Path.Combine(dir, n == 0 ? name + ".ogg" : name + i + ".ogg");
                    if (File.Exists(path))
                        using (var w = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
                        {
                            yield return w.SendWebRequest();
                            if (w.result == UnityWebRequest.Result.Success) got.Add(HnrClip.Named(w));
                        }
                }

                set(got.ToArray());
            }
        }

        internal static void Play(AudioClip[] set, Vector3 at, float volume = 1, float pitch = 1)
        {
            if (set == null || set.Length == 0) return;
            AudioManager.PlaySound(set[UnityEngine.Random.Range(0, set.Length)], at, volume,
                pitch * UnityEngine.Random.Range(0.92f, 1.08f));
        }

        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        static class Commands
        {
            /// <summary>
            /// Runs after the game's own commands are set up; an exception while adding the command
            /// is logged, not rethrown.
            /// </summary>
            static void Postfix()
            {
                try
                    {
                        CommandConsole.AddCommand(
                            "hnr-book",
                            args =>
                            {
                                var id = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "";
                                var pick = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : "";
                                // "hnr-book cursed" picks a random blessing from All, and
                                // "hnr-book cursed haste" gives "haste=2,binding_curse". "hnr-book
                                // cursed twisted" doesn't match and falls to the next test, where
                                // "cursed" isn't in All, so the usage text is shown.
                                if (id == "cursed" && (pick == "" || Array.IndexOf(All, pick) >= 0))
                                    id = CursedBook(pick != "" ? pick : All[UnityEngine.Random.Range(0, All.Length)]);
                                else if (Array.IndexOf(All, id) < 0)
                                {
                                    CommandConsole.Log("hnr-book " + string.Join("|", All) + " | hnr-book cursed [" + string.Join("|", All) + "]");
                                    return;
                                }

                                var book = CreateBook(id);
                                // A null book means Register never finished; either case gets the
                                // same message.
                                if (book == null || !MinerInv.Active)
                                {
                                    CommandConsole.Log("Only in a Herobrine Not Removed run.");
                                    return;
                                }

                                MinerInv.Rebuild();
                                // Whatever doesn't fit in the inventory is dropped into the world.
                                if (MinerInv.Insert(book, -1, false) > 0) MinerInv.DropToWorld(book);
                                MinerInv.RetagAll();
                                MinerInv.Sync();
                                CommandConsole.Log((Cursed(Parse(id)) ? CursedTitle : BookTitle) + " (" + Spells(id) +
                                                   ") given.");
                            }, true);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("[enchant] console: " + e.Message);
                    }
            }
        }

        // What CanTake reports: Ok, or why the item can't take the enchant.
        internal enum Fit
        {
            Ok,
            WrongVessel,
            NoMagic
        }
    }
}
