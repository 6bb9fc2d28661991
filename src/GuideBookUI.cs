using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public class GuideBookUI : MonoBehaviour
    {
        private static GuideBookUI instance;
        private static readonly System.Collections.Generic.Dictionary<string, string[]> cellOpts = new System.Collections.Generic.Dictionary<string, string[]>();
        private static readonly AccessTools.FieldRef<ENT_Player, bool> CamLocked =
            AccessTools.FieldRefAccess<ENT_Player, bool>("camLocked");

        static readonly string[] Tiers = { "wooden", "stone", "copper", "iron", "golden", "diamond", "netherite" };
        static readonly string[] ToolKinds = { "_pickaxe", "_axe", "_shovel", "_hoe", "_sword", "_spear" };
        static readonly string[] ArmorKinds = { "_helmet", "_chestplate", "_leggings", "_boots" };

        static readonly Dictionary<string, Texture2D> fileIcons = new Dictionary<string, Texture2D>();

        bool open;
        Item item;
        Action closed;           // run once, when the book closes
        int page;

        // The scale the book is drawn at, the view's size in that scale and
        // the mouse in it. 320x240 is the smallest view per step of scale.
        float scale = 2f, W, H, mx, my;
        bool camWasLocked, cursorWasShown;

        Texture2D book, fwd, fwdHi, back, backHi, button, buttonHover, arrowTex, slotTex;

        List<Page> pages;

        const float SlotSize = 18f, Gap = 6f, Inner = 4f;
        const float ArrowW = 22f, ArrowH = 15f;
        const float LineH = 9f, LineGap = 2f;
        const float TextW = 120f - 6f;
        const float TitleY = 32f;
        const float Top = 43f, Bottom = 157f;
        const string CursedIcon = "cursed:book";

        // The name of whatever the mouse is over, drawn last.
        string tip;

        // One entry on a page: a way to make something, with every recipe
        // the game has for it cycled on screen, a short passage of prose, or
        // a chapter in the contents.
        sealed class Entry
        {
            public List<MCRecipe> variants;         // a way to make things
            public string icon, name;               // a passage's item and heading
            public List<string> lines;              // a passage, wrapped
            public int to = -1;                     // a chapter's page; these read as a contents

            // The grid as it is drawn; a shapeless recipe is one row.
            public int GridW { get { return variants[0].shaped ? variants[0].w : variants[0].cells.Length; } }
            public int GridH { get { return variants[0].shaped ? variants[0].h : 1; } }

            /// <summary>
            /// Recipes are as tall as their grid. A passage is its lines plus 19 for the icon and
            /// heading row, so 3 lines come to 3 * 9 + 19 = 46. A chapter takes one line.
            /// </summary>
            public float Height { get { return variants == null ? (to < 0 ? lines.Count * LineH + 19f : LineH) : GridH * SlotSize; } }
            public float Space { get { return to < 0 ? Gap : LineGap; } }  // chapters run close together
        }

        // What goes on one page of the book.
        sealed class Page
        {
            public string title;                    // at the top
            public readonly List<Entry> entries = new List<Entry>();

            public float Height
            {
                get
                {
                    float h = 0;
                    // The gap comes before every entry but the first, so two 18-unit recipes take
                    // 18 + 6 + 18 = 42.
                    for (int i = 0; i < entries.Count; i++) h += (i > 0 ? entries[i].Space : 0) + entries[i].Height;
                    return h;
                }
            }

            // The widest recipe on it, so every recipe on the page starts
            // in the same column.
            public float GridCol
            {
                get
                {
                    int c = 1;
                    foreach (Entry e in entries) if (e.variants != null) c = Mathf.Max(c, e.GridW);
                    return c * SlotSize;
                }
            }
        }

        static readonly Color Ink = new Color(0, 0, 0);
        static readonly Color Words = new Color(0.25f, 0.25f, 0.25f);
        static readonly Color Link = new Color(0f, 0f, 0.67f);

        void Awake() { useGUILayout = false; }

        internal static bool Open { get { return instance != null && instance.open; } }

        // Wraps <text> to <width>, a word at a time.
        static List<string> Wrap(string text, float width)
        {
            var lines = new List<string>();
            string line = "";
            foreach (string word in text.Split(' '))
            {
                string t = line.Length == 0 ? word : line + " " + word;
                // A word is moved to a new line only when the line already has some words; a
                // single word wider than width stays on a line of its own rather than being split.
                if (MCFont.Width(t) > width && line.Length > 0) { lines.Add(line); line = word; }
                else line = t;
            }
            if (line.Length > 0) lines.Add(line);
            return lines;
        }

        // What it was made of, for putting the materials of a kind in order.
        // No match sorts after the tiers.
        static int TierOrder(string result)
        {
            // Matches the tier followed by an underscore, so "golden_axe" reads as golden. A
            // result with no tier sorts after netherite.
            for (int i = 0; i < Tiers.Length; i++) if (result.StartsWith(Tiers[i] + "_")) return i;
            return Tiers.Length;
        }

        // The pages: a chapter per kind of thing, from the game's own
        // recipes and a few passages of prose, laid out page by page. The
        // contents come first, so the chapters' page numbers are moved on
        // by as many pages as the contents take.
        void Build()
        {
            pages = new List<Page>();
            var chapters = new List<(string title, List<Entry> entries)>();

            // How to use a tool.
            var how = new List<Entry>();
            void How(string icon, string name, string text)
            { how.Add(new Entry { icon = icon, name = name, lines = Wrap(text, TextW) }); }

            How("iron_pickaxe", "Pickaxe",
                "A charged swing bites into walls and holds on until used again. Each bite costs durability.");
            How("iron_sword", "Sword",
                "The main weapon. A charged swing deals more damage.");
            How("iron_axe", "Axe",
                "Deals the most damage of any tool.");
            How("iron_hoe", "Hoe",
                "Bites into walls like a pickaxe, but loses durability much faster.");
            How("iron_shovel", "Shovel",
                "Deals the least damage of any tool.");
            How("iron_spear", "Spear",
                "Can be thrown. Stuck in a wall, it holds on for a few seconds before falling out.");
            How("shield", "Shield",
                "Blocks attacks from the front while raised. Raising it slows walking.");
            How("wk:Item_AdaptedHook", "Adapted Hook",
                "Works as a piton: set it in a wall to hold on to it. Hammer it in, or it slips out.");
            How("iron_chestplate", "Armor",
                "Reduces damage taken. Using it equips it.");
            How("crafting_table", "Crafting Table",
                "Using it opens a 3x3 crafting grid.");
            How("stonecutter", "Stonecutter",
                "Cuts a stone block into its stairs, slabs, walls and other shapes, one block at a time. Stairs come cheaper here than at the crafting table.");
            How("wk:Item_Emerald", "Emeralds",
                "The currency of vending machines. A block of emerald is worth 9 emeralds.");
            How("smith:template", "Netherite Upgrade",
                "Combined with netherite, upgrades diamond tools into netherite tools.");
            How("diamond", "Materials",
                "Better materials deal more damage and last longer. Gold is weak and wears out fast.");
            chapters.Add(("Using Tools", how));

            // How enchanting works.
            var enchanting = new List<Entry>();
            string enchantedBook = "wk:Item_EnchantedBook";
            void Enchant(string name, string text)
            { enchanting.Add(new Entry { icon = enchantedBook, name = name, lines = Wrap(text, TextW) }); }

            Enchant("Enchanting",
                "Throw an enchanted book onto Rho's altar, then the item to enchant. Another book of the same kind raises its level.");
            Enchant("Unbreaking I-III",
                "Tools, armor and shields wear more slowly. Each level makes them last longer.");
            Enchant("Sharpness I-III",
                "Tools and swords deal more damage. Not spears.");
            Enchant("Haste I-III",
                "Tools and swords recover faster between swings. Not spears.");
            Enchant("Strong Hold I-III",
                "Pickaxes and hoes. Jumping off one bitten into a wall throws you further.");
            Enchant("Loyalty",
                "Spears and tridents. Look at a thrown one and press a free hand to call it back. Lost far away, it comes back on its own. It can still break.");
            Enchant("Aiding Runes",
                "Spears and tridents. Stuck in a wall, it lets down a rope of light that draws up as the spear works loose.");

            // How cursed books work.
            var cursed = new List<Entry>();
            void Curse(string name, string text)
            { cursed.Add(new Entry { icon = CursedIcon, name = name, lines = Wrap(text, TextW) }); }

            Curse("Cursed Books",
                "Can be found out there. Each holds a blessing and the curse, and gives both at once. Use it as any enchanted book.");
            Curse("The Blessing",
                "Any of the enchantments. One that has levels always comes at level II.");
            Curse("The Curse",
                "The item becomes Bound to this run. It can never be stored in an Ender Chest, but it stays with you when you die.");

            // The game's own crafting recipes, sorted into chapters.
            var salvage = new List<Entry>();
            var basics = new List<Entry>();
            var metals = new List<Entry>();

            var byTool = new Dictionary<string, List<MCRecipe>>();
            var byArmor = new Dictionary<string, List<MCRecipe>>();
            var nuggets = new List<MCRecipe>();
            var blasting = new List<MCRecipe>();
            var other = new List<Entry>();
            var woodMade = new Dictionary<string, List<MCRecipe>>();
            var stoneMade = new Dictionary<string, List<MCRecipe>>();

            foreach (MCRecipe r in MCData.Crafting)
            {
                if (r == null || r.result == null) continue;

                // The recipes this mod adds have ids of their own; shapeless
                // ones for the same result and count are one entry.
                if (r.id != null && r.id.StartsWith("wk_"))
                {
                    // Only a shapeless recipe is grouped; a shaped one always gets an entry of its
                    // own. Grouping needs the same result and count, so 9 nuggets and 4 nuggets of
                    // one result stay apart.
                    Entry g = r.shaped ? null : salvage.Find(e => !e.variants[0].shaped && e.variants[0].result == r.result && e.variants[0].count == r.count);
                    if (g != null) g.variants.Add(r);
                    else salvage.Add(new Entry { variants = new List<MCRecipe> { r } });
                    continue;
                }

                string kind;
                // Matched on the end of the result, so "iron_pickaxe" falls under "_pickaxe". The
                // order of ToolKinds matters: the first suffix that matches wins.
                if ((kind = Array.Find(ToolKinds, k => r.result.EndsWith(k))) != null)
                {
                    if (!byTool.TryGetValue(kind, out var ways)) byTool[kind] = ways = new List<MCRecipe>();
                    ways.Add(r);
                    continue;
                }
                if ((kind = Array.Find(ArmorKinds, k => r.result.EndsWith(k))) != null)
                {
                    if (!byArmor.TryGetValue(kind, out var ways)) byArmor[kind] = ways = new List<MCRecipe>();
                    ways.Add(r);
                    continue;
                }

                // The nugget and the ingot are made of each other, so they
                // go together.
                if (r.result.EndsWith("_nugget")) { nuggets.Add(r); continue; }
                // Only an ingot made from nuggets joins the nugget entry; an ingot made any other
                // way goes on to the checks below.
                if (r.result.EndsWith("_ingot") && Array.Exists(r.cells, c => c != null && c.EndsWith("_nugget"))) { blasting.Add(r); continue; }

                string made;
                if ((made = GuideBook.WoodPart(r.result)) != null)
                {
                    if (!woodMade.TryGetValue(made, out var ways)) woodMade[made] = ways = new List<MCRecipe>();
                    ways.Add(r);
                }
                else if ((made = GuideBook.StonePart(r.result)) != null)
                {
                    if (!stoneMade.TryGetValue(made, out var ways)) stoneMade[made] = ways = new List<MCRecipe>();
                    ways.Add(r);
                }
                else if (r.result == "stick" || r.result == "crafting_table") basics.Add(new Entry { variants = new List<MCRecipe> { r } });
                else other.Add(new Entry { variants = new List<MCRecipe> { r } });
            }

            // One entry per wood part, every kind of wood cycled in it.
            // Planks go to Basics, the rest to Wood.
            var wood = new List<Entry>();
            foreach (string part in GuideBook.WoodParts)
                if (woodMade.TryGetValue(part, out var ways))
                {
                    ways.Sort((a, b) => GuideBook.WoodOrder(a.result).CompareTo(GuideBook.WoodOrder(b.result)));
                    (part == "planks" ? basics : wood).Add(new Entry { variants = ways });
                }
            var stone = new List<Entry>();
            foreach (string part in GuideBook.StoneParts)
                if (stoneMade.TryGetValue(part, out var ways))
                {
                    ways.Sort((a, b) => string.CompareOrdinal(a.result, b.result));
                    stone.Add(new Entry { variants = ways });
                }

            // Planks, then sticks, then the crafting table.
            int BasicsOrder(Entry e)
            {
                // Planks are keyed by their wood part, the others by their result. Anything not in
                // the list gets -1 and sorts first.
                return Array.IndexOf(new[] { "planks", "stick", "crafting_table" }, GuideBook.WoodPart(e.variants[0].result) ?? e.variants[0].result);
            }
            basics.Sort((a, b) => BasicsOrder(a).CompareTo(BasicsOrder(b)));
            if (blasting.Count > 0) metals.Add(new Entry { variants = blasting });
            if (nuggets.Count > 0) metals.Add(new Entry { variants = nuggets });

            var tools = new List<Entry>();
            foreach (string kind in ToolKinds)
                if (byTool.TryGetValue(kind, out var ways))
                {
                    ways.Sort((a, b) => TierOrder(a.result).CompareTo(TierOrder(b.result)));
                    tools.Add(new Entry { variants = ways });
                }
            // The adapted hook goes with the tools.
            tools.AddRange(other.FindAll(e => e.variants[0].result == "wk:Item_AdaptedHook"));
            // Taken out of Other once added to Tools, so it is never listed twice.
            other.RemoveAll(e => e.variants[0].result == "wk:Item_AdaptedHook");
            var armor = new List<Entry>();
            foreach (string kind in ArmorKinds)
                if (byArmor.TryGetValue(kind, out var ways))
                {
                    ways.Sort((a, b) => TierOrder(a.result).CompareTo(TierOrder(b.result)));
                    armor.Add(new Entry { variants = ways });
                }
            // The shield goes with the armor.
            armor.AddRange(other.FindAll(e => e.variants[0].result == "shield"));
            // Taken out of Other once added to Armor, so it is never listed twice.
            other.RemoveAll(e => e.variants[0].result == "shield");

            // The netherite upgrade of every tool and armor piece, one entry
            // cycling through them. A kind the game has no item for is left out.
            var smithing = new List<MCRecipe>();
            foreach (string kind in ToolKinds)
                smithing.Add(new MCRecipe { id = "smith", result = "netherite" + kind, count = 1,
                    cells = new[] { "smith:template", "diamond" + kind, "netherite_ingot" } });
            foreach (string kind in ArmorKinds)
                smithing.Add(new MCRecipe { id = "smith", result = "netherite" + kind, count = 1,
                    cells = new[] { "smith:template", "diamond" + kind, "netherite_ingot" } });
            // Leaves out the upgrades with no prefab, such as a spear the game has no netherite
            // form of.
            smithing.RemoveAll(r => MCItems.PrefabOf(r.result) == null);

            chapters.Add(("Salvage", salvage));
            chapters.Add(("Basics", basics));
            if (wood.Count > 0) chapters.Add(("Wood", wood));
            if (stone.Count > 0) chapters.Add(("Stone", stone));
            chapters.Add(("Metal", metals));
            chapters.Add(("Tools", tools));
            chapters.Add(("Armor", armor));
            if (smithing.Count > 0) chapters.Add(("Smithing", new List<Entry> { new Entry { variants = smithing } }));
            chapters.Add(("Enchanting", enchanting));
            chapters.Add(("Cursed Books", cursed));
            chapters.Add(("Other", other));

            // The chapters are laid out first, to know where each starts;
            // the contents go ahead of them.
            var body = new List<Page>();
            var contents = new List<Entry>();
            foreach (var (title, entries) in chapters)
            {
                // A chapter with no entries gets neither a contents line nor a page.
                if (entries.Count == 0) continue;
                contents.Add(new Entry { name = title, to = body.Count });
                Lay(body, title, entries);
            }
            // The contents is laid out after the body so that every chapter's page is known, yet
            // it lands ahead of the body in the book.
            Lay(pages, "Contents", contents);
            // The chapters' page numbers were counted within the body alone; adding the contents'
            // page count now makes them absolute. With two contents pages, a chapter at body page
            // 0 turns to page 2.
            foreach (Entry chapter in contents) chapter.to += pages.Count;
            pages.AddRange(body);
        }

        // Lays <entries> out onto pages titled <title>, starting a new page
        // when the next one does not fit.
        static void Lay(List<Page> onto, string title, List<Entry> entries)
        {
            Page p = null;
            foreach (Entry e in entries)
            {
                // A new page begins when the entry would run past Bottom - Top (114 units). An
                // entry taller than that still goes alone on a fresh page and overflows it, since
                // the first entry on a page is always accepted.
                if (p == null || p.Height + e.Space + e.Height > Bottom - Top)
                {
                    p = new Page { title = title };
                    onto.Add(p);
                }
                p.entries.Add(e);
            }
        }

        // An icon from the mod's own files, kept once loaded; null where
        // there is none.
        static Texture2D FileIcon(string prefab)
        {
            Texture2D icon;
            if (!fileIcons.TryGetValue(prefab, out icon))
            {
                string path = Path.Combine(Plugin.AssetDir, "miner", "icons", prefab + ".png");
                // A missing file is also cached, as null, so the disk is checked only once for
                // each prefab.
                fileIcons[prefab] = icon = File.Exists(path) ? MinerPickaxe.Load(path) : null;
            }
            return icon;
        }

        // An item from its prefab, for the name the game gives it and its icon.
        static Item PrefabItem(string prefab)
        {
            // Any failure while looking up the asset is treated as no item.
            try { return CL_AssetManager.GetAssetGameObject(prefab, "")?.GetComponent<Item_Object>()?.itemData; }
            catch { return null; }
        }

        // The icon of <id>, whichever table it is in: this mod's own, the
        // game's items, or the blocks.
        static Texture2D IconOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (id == CursedIcon) return Glint.On(Enchants.BookIcon, 1f, 1f);
            if (id == "smith:template") return SmithingTemplate.Icon;
            if (id.StartsWith("wk:"))
            {
                string prefab = id.Substring(3);
                // An icon file of its own where there is one, else the item's.
                return FileIcon(prefab) ?? MinerItems.Icon(PrefabItem(prefab));
            }

            var made = MinerPickaxe.TierByMcId(id);
            if (made?.icon != null) return made.icon.texture;
            return MCData.Icon(id);
        }

        // What the game calls <id>.
        static string NameOf(string id)
        {
            if (id == CursedIcon) return "Cursed Book";
            if (id == "smith:template") return "Netherite Upgrade";
            if (id.StartsWith("wk:"))
            {
                Item it = PrefabItem(id.Substring(3));
                // Falls back to the bare prefab name when the prefab cannot be found.
                return it == null ? id.Substring(3) : MinerItems.Name(it);
            }
            // Tries this mod's tiers, then the game's data, and last the raw id.
            return MinerPickaxe.TierByMcId(id)?.title ?? MCData.Def(id)?.name ?? id;
        }

        // Opens the book for <it>, which has to stay in hand while it is
        // open; null opens it for no item.
        internal static void Show(Item it)
        {
            if (instance == null)
            {
                var go = new GameObject("GuideBookUI");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<GuideBookUI>();
            }
            instance.OpenFor(it);
        }

        // Opens the book for no item, running <back> when it closes.
        internal static void ShowFree(Action back) { Show(null); if (instance != null && instance.open) instance.closed = back; }

        internal static void Hide() { if (Open) instance.Close(); }

        void OpenFor(Item it)
        {
            ENT_Player player = ENT_Player.playerObject;
            // Opening is ignored while the book is already open, so the saved camera and cursor
            // state is never overwritten by the book's own state.
            if (player == null || open || SceneGuard.Blocks(player)) return;
            if (book == null)
            {
                book = MCData.Gui("book.png");
                fwd = MCData.Gui("page_forward.png");
                fwdHi = MCData.Gui("page_forward_highlighted.png");
                back = MCData.Gui("page_backward.png");
                backHi = MCData.Gui("page_backward_highlighted.png");
                arrowTex = MCData.Gui("guide_arrow.png");
                slotTex = MCData.Gui("guide_slot.png");
                string dir = Path.Combine(Plugin.AssetDir, "miner", "hnr");
                button = MinerPickaxe.Load(Path.Combine(dir, "button.png"));
                buttonHover = MinerPickaxe.Load(Path.Combine(dir, "button_highlighted.png"));
            }
            // The pages are built once on first opening and kept; the game's recipes are not read
            // again later.
            if (pages == null) Build();
            item = it;
            // Cleared here so that a callback from an earlier opening never runs; ShowFree sets it
            // after Show returns.
            closed = null;
            open = true;
            // Keeps the last page read, clamped in case there are now fewer pages. With no pages
            // it becomes 0.
            page = Mathf.Clamp(page, 0, Mathf.Max(0, pages.Count - 1));

            // The camera is held and the cursor let go while the book is open.
            camWasLocked = CamLocked(player);
            player.LockCamera();
            cursorWasShown = CL_GameManager.showCursor;
            CL_GameManager.showCursor = true;
            Cursor.lockState = CursorLockMode.None;
            CommandBlock.Play2D(GuideBook.Turn, 1f, 1f);
        }

        void Close()
        {
            open = false;
            MinerInvUI.NoteClosed();
            ENT_Player player = ENT_Player.playerObject;
            // Puts the camera lock flag back as it was, instead of unlocking outright, so a lock
            // the game held before opening is kept.
            if (player != null) CamLocked(player) = camWasLocked;
            CL_GameManager.showCursor = cursorWasShown;
            Cursor.lockState = CursorLockMode.Locked;
            // Clears the callback before running it, so a callback that reopens the book or closes
            // it again cannot run twice.
            Action then = closed;
            closed = null;
            if (then != null) then();
        }

        void LateUpdate()
        {
            // Closes when the player dies or the book leaves the hand; keeps
            // the cursor free otherwise.
            if (!open) return;
            ENT_Player player = ENT_Player.playerObject;
            // An item given to the book must still exist and be in a hand; a book opened for no
            // item stays open until it is closed.
            if (player == null || ((GameEntity)player).dead || (item != null && (item.hasBeenDestroyed || MinerInv.HandHolding(item) < 0))) { Close(); return; }
            CL_GameManager.showCursor = true;
            // Done every frame because the game may lock the cursor again while the book is open.
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
        }

        void TurnTo(int p)
        {
            // Page turns from keys, the wheel and the arrows all pass through this clamp, so they
            // never go past either end.
            p = Mathf.Clamp(p, 0, pages.Count - 1);
            if (p == page) return;
            page = p;
            CommandBlock.Play2D(GuideBook.Turn, 1f, 1f);
        }

        void OnGUI()
        {
            if (!open) return;
            GUI.depth = -1500;
            Event e = Event.current;

            int k = 1;
            while (Screen.width / (k + 1) >= 320 && Screen.height / (k + 1) >= 240) k++;
            scale = Mathf.Max(1, k - 1);
            W = Mathf.Floor(Screen.width / scale);
            H = Mathf.Floor(Screen.height / scale);
            mx = e.mousePosition.x / scale;
            my = e.mousePosition.y / scale;

            bool click = e.type == EventType.MouseDown && e.button == 0;

            if (e.type == EventType.KeyDown)
            {
                if (e.keyCode == KeyCode.Escape) Close();
                else if (e.keyCode == KeyCode.RightArrow || e.keyCode == KeyCode.PageDown) TurnTo(page + 1);
                else if (e.keyCode == KeyCode.LeftArrow || e.keyCode == KeyCode.PageUp) TurnTo(page - 1);
            }
            else if (e.type == EventType.ScrollWheel) TurnTo(page + (e.delta.y > 0 ? 1 : -1));

            Matrix4x4 outer = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            // The matrix is put back in finally so that an exception while drawing cannot leave
            // later GUI code in the game drawing at this scale.
            try { Draw(e, click); }
            finally { GUI.matrix = outer; }

            // Only the events the book acted on are used up, so that other input is left for the
            // rest of the game.
            if (click || e.type == EventType.KeyDown || e.type == EventType.ScrollWheel)
                e.Use();
        }

        void Draw(Event e, bool click)
        {
            bool repaint = e.type == EventType.Repaint;
            float left = Mathf.Floor((W - 192) / 2f);
            tip = null;

            if (repaint)
            {
                MCAssets.Fill(0, 0, W, H, new Color(0.06f, 0.06f, 0.06f, 0.55f));
                MCAssets.Blit(book, left, 2, 0, 0, 192, 192);
                string n = "Page " + (page + 1) + " of " + Mathf.Max(pages.Count, 1);
                MCFont.Draw(n, left - MCFont.Width(n) + 192 - 44, 18, Ink, false);
            }

            if (pages.Count > 0)
            {
                Page p = pages[page];
                float cx = left + 36;

                // The title sits on the 114px text line, centred over it.
                if (repaint) MCFont.Draw(p.title, cx + Mathf.Floor((TextW - MCFont.Width(p.title)) / 2), TitleY, Ink, false);

                // The recipes are centred as a block: the widest grid, the
                // arrow and the result.
                float col = p.GridCol, rowLeft = cx + Mathf.Floor((TextW - (col + Inner + ArrowW + Inner + SlotSize)) / 2);
                // Uses TextW for the height as well, so the entries are centred in a TextW-tall
                // box below Top. A page taller than that gets a negative offset and starts above
                // Top.
                float y = Top + Mathf.Floor((TextW - p.Height) / 2);    // a short page sits in the middle
                foreach (Entry en in p.entries)
                {
                    if (en.variants != null) DrawRecipe(en, rowLeft, col, y, repaint);
                    else if (en.to >= 0) { if (DrawChapter(en, cx, y, repaint) && click) { TurnTo(en.to); break; } }
                    else DrawWords(en, cx, y, repaint);
                    y += en.Height + en.Space;
                }
            }

            // The arrows show only where there is a page to turn to.
            if (page < pages.Count - 1 && Arrow(new Rect(left + 116, 159, ArrowW + 1, ArrowH - 2), fwd, fwdHi, repaint) && click) TurnTo(page + 1);
            if (page > 0 && Arrow(new Rect(left + 43, 159, ArrowW + 1, ArrowH - 2), back, backHi, repaint) && click) TurnTo(page - 1);

            if (Button(new Rect(Mathf.Floor(W / 2) - 100, 194 + 2, 200, 20), "Done", repaint) && click) Close();

            if (repaint && tip != null) Tooltip(tip, mx + 12, my - 12);
        }

        // One way to make things: the recipe's grid, an arrow and the item
        // made. The recipes of an entry, and the items a cell takes, are
        // shown in turn.
        void DrawRecipe(Entry en, float x, float col, float y, bool repaint)
        {
            // Every 1.5 seconds of unscaled time, the shown recipe and each cell's choice move on
            // together, so they keep cycling while the game is paused.
            int t = (int)(Time.unscaledTime / 1.5f);
            float mid = y + en.Height / 2;
            MCRecipe r = en.variants[t % en.variants.Count];
            int w = en.GridW, h = en.GridH;

            // Grids narrower than the page's widest are centred in its column, which keeps every
            // arrow and result lined up.
            float gx = x + Mathf.Floor((col - w * SlotSize) / 2);   // a narrow grid sits in the middle of the column
            for (int row = 0; row < h; row++)
                for (int i = 0; i < w; i++)
                {
                    // Cells are stored row by row, w to a row.
                    string cell = r.cells[row * w + i];
                    string opt = null;
                    // A cell that takes several items lists them with commas.
                    if (!string.IsNullOrEmpty(cell))
                    {
                        // Splitting a cell is cached by its string, so a cell's split is done once
                        // and not on every frame.
                        if (!cellOpts.TryGetValue(cell, out string[] opts)) cellOpts[cell] = opts = cell.Split(',');
                        // Uses the same tick as the recipe, so cells with the same number of
                        // options change together.
                        opt = opts[t % opts.Length];
                    }
                    Slot(opt, 0, gx + i * SlotSize, y + row * SlotSize, repaint);
                }

            ArrowRight(x + col + Inner, Mathf.Floor(mid - ArrowH / 2), repaint);
            Slot(r.result, r.count, x + col + Inner + ArrowW + Inner, Mathf.Floor(mid - SlotSize / 2), repaint);
        }

        // A passage: its item and heading centred on a line, the words
        // centred under them.
        void DrawWords(Entry en, float left, float y, bool repaint)
        {
            float iw = 16 + 4 + MCFont.Width(en.name);
            float x = left + Mathf.Floor((TextW - iw) / 2);
            Rect iconRect = new Rect(x, y, 16, 16);

            if (repaint)
            {
                Texture2D icon = IconOf(en.icon);
                if (icon != null) MCAssets.Blit(icon, x, y, 16, 16);

                MCFont.Draw(en.name, x + 16 + 4, y + 4, Ink, false);
                for (int i = 0; i < en.lines.Count; i++)
                    MCFont.Draw(en.lines[i], left + Mathf.Floor((TextW - MCFont.Width(en.lines[i])) / 2), y + 19 + i * LineH, Words, false);
            }
            // Tips are checked on every event, not only on repaint, so tip is set before the
            // repaint that draws it.
            if (iconRect.Contains(new Vector2(mx, my))) tip = NameOf(en.icon);
        }

        // A chapter, underlined in the link colour when the mouse is on it,
        // with its page to the right.
        bool DrawChapter(Entry en, float left, float y, bool repaint)
        {
            // The area under the mouse runs the full text width and one pixel above, so the page
            // number on the right also reacts.
            bool over = new Rect(left, y - 1, TextW, LineH + LineGap).Contains(new Vector2(mx, my));
            if (repaint)
            {
                Color c = over ? Link : Ink;
                string at = (en.to + 1).ToString();
                MCFont.Draw(en.name, left, y, c, false);
                MCFont.Draw(at, left + TextW - MCFont.Width(at), y, over ? Link : Words, false);
                if (over) MCAssets.Fill(left, y + LineH - 1, MCFont.Width(en.name) - 1, 1, c);
            }
            return over;
        }

        void Slot(string id, int n, float x, float y, bool repaint)
        {
            if (repaint)
            {
                MCAssets.Blit(slotTex, x, y, SlotSize, SlotSize);
                Texture2D icon = IconOf(id);
                if (icon != null) MCAssets.Blit(icon, x + 1, y + 1, 16, 16);
                // The count at the slot's corner, only where there is more
                // than one.
                if (n > 1)
                {
                    string s = n.ToString();
                    MCFont.Draw(s, x + SlotSize - MCFont.Width(s), y + 10, Color.white, true);
                }
            }
            if (id != null && new Rect(x, y, SlotSize, SlotSize).Contains(new Vector2(mx, my))) tip = NameOf(id);
        }

        void ArrowRight(float x, float y, bool repaint)
        {
            if (!repaint || arrowTex == null) return;
            MCAssets.Blit(arrowTex, x, y, ArrowW, ArrowH);
        }

        // Returns whether the mouse is on <r>.
        bool Arrow(Rect r, Texture2D tex, Texture2D hi, bool repaint)
        {
            bool over = r.Contains(new Vector2(mx, my));
            if (repaint) MCAssets.Blit(over ? hi : tex, r.x, r.y, r.width, r.height);
            return over;
        }

        bool Button(Rect r, string label, bool repaint)
        {
            bool over = r.Contains(new Vector2(mx, my));
            if (repaint)
            {
                Texture2D tex = over ? buttonHover : button;
                float half = Mathf.Floor(r.width / 2);   // its two ends, cut in two to fit the width
                MCAssets.Blit(tex, r.x, r.y, 0, 0, half, 20);
                // The right half is taken from the right end of the 200-wide texture, so both end
                // caps show at any width up to 200.
                MCAssets.Blit(tex, r.x + half, r.y, 200 - (r.width - half), 0, r.width - half, 20);
                MCFont.Draw(label, Mathf.Floor(r.center.x - MCFont.Width(label) / 2f), r.y + (20 - 8) / 2f, over ? new Color(1, 1, 0.63f) : Color.white, true);
            }
            return over;
        }

        // A tooltip, kept on screen.
        void Tooltip(string text, float x, float y)
        {
            float w = MCFont.Width(text);
            // Flips the tip to the left of the mouse when it would run past the right edge,
            // keeping at least 4 units from the left.
            if (x + w > W) x = Mathf.Max(x - 24 - w, 4);
            if (y + 8 + 3 > H) y = H - 8 - 3;
            MinerInvUI.TooltipBackground(x, y, w, 8);
            MCFont.Draw(text, x, y, Color.white, true);
        }
    }
}
