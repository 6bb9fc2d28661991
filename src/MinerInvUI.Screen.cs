using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // The open screen itself: how it is drawn and how a press on it is taken. The slots, their
    // rules and the drag protocol are in MinerInvUI.cs; this draws them the way the game's
    // containers are drawn and starts the clicks the release (MouseReleased) finishes.
    public partial class MinerInvUI
    {
        static readonly Color LabelColour = MCAssets.Argb(0xFF404040);
        static readonly Color PanelGrey = MCAssets.Argb(0xFFC6C6C6);
        static readonly Color SlotDark = MCAssets.Argb(0xFF373737), SlotLight = Color.white, SlotMid = MCAssets.Argb(0xFF8B8B8B);
        static readonly Color LockedTint = new Color(0.6f, 0f, 0f, 0.35f);

        // Art loaded from the mod's own folders, each file tried once.
        readonly Dictionary<string, Texture2D> screenArt = new Dictionary<string, Texture2D>();
        bool widgetsLoaded;

        Texture2D Art(string path)
        {
            if (!screenArt.TryGetValue(path, out Texture2D t)) screenArt[path] = t = MinerPickaxe.Load(path);
            return t;
        }

        void LoadWidgets()
        {
            if (widgetsLoaded) return;
            widgetsLoaded = true;
            guideBtn = MCData.Gui("recipe_book_button.png");
            guideBtnHi = MCData.Gui("recipe_book_button_highlighted.png");
            button = MCData.Gui("widget_button.png");
            buttonHover = MCData.Gui("widget_button_highlighted.png");
            buttonOff = MCData.Gui("widget_button_disabled.png");
            rotBtn = Art(Path.Combine(Endermite.Dir, "nest_button.png"));
            rotBtnHi = Art(Path.Combine(Endermite.Dir, "nest_button_highlighted.png"));
            backBtn = Art(Path.Combine(Endermite.Dir, "back_button.png"));
            backBtnHi = Art(Path.Combine(Endermite.Dir, "back_button_highlighted.png"));
        }

        // A panel-relative rect on screen, and whether the pointer is over it.
        Rect OnScreen(Rect r) { return new Rect(leftPos + r.x, topPos + r.y, r.width, r.height); }
        bool Over(Rect r) { return OnScreen(r).Contains(new Vector2(mx, my)); }

        // The nest's chamber is the End Pillar's own.
        static bool NestOwner() { return EndPillarBody.Is(ENT_Player.playerObject); }

        // ---------------- the press ----------------

        /// <summary>
        /// A press, as the game's containers take it: the screen's own buttons first; then, with an
        /// empty cursor, the click acts at once (Shift moves the stack across, outside the panel
        /// throws) and its release is swallowed; with a stack on the cursor it starts a drag that
        /// MouseDragged grows and MouseReleased finishes. The same slot and button again within a
        /// quarter second is a double click. Buttons past the middle act as the keys bound to them.
        /// </summary>
        void MouseClicked(int button)
        {
            if (button == 0 && ScreenButton()) return;
            int k = hovered;
            float now = Time.unscaledTime;
            doubleclick = k == lastClickSlot && now - lastClickTime < 0.25f && button == lastClickButton;
            skipNextRelease = false;
            if (button > 2) KeyPressed(KeyCode.Mouse0 + button, false);
            else if (!isQuickCrafting)
            {
                int slot = ClickedOutside(mx, my) && k < 0 ? -999 : k;
                if (MinerInv.Carried.Count == 0)
                {
                    if (button == 2) SlotClicked(slot, button, Click.Clone);
                    else
                    {
                        bool shift = slot != -999 && ShiftDown();
                        Click type = Click.Pickup;
                        if (shift) { lastQuickMoved = k >= 0 && Stack(k).Count > 0 ? Stack(k)[0] : null; type = Click.QuickMove; }
                        else if (slot == -999) type = Click.Throw;
                        SlotClicked(slot, button, type);
                    }
                    skipNextRelease = true;
                }
                else
                {
                    // Left spreads evenly, right places one each, middle a full stack each.
                    isQuickCrafting = true;
                    qcButton = button;
                    qcSlots.Clear();
                    qcType = button == 0 ? 0 : button == 1 ? 1 : 2;
                }
            }
            lastClickSlot = k;
            lastClickTime = now;
            lastClickButton = button;
        }

        // The screen's own buttons; true when the press was taken by one.
        bool ScreenButton()
        {
            Rect? guide = GuideButton();
            if (guide.HasValue && guide.Value.Contains(new Vector2(mx, my))) { OpenGuide(); return true; }
            if (screen == ScreenKind.Inventory && NestOwner() && Over(EndRotButtonInv)) { OpenEndRot(); return true; }
            if (screen == ScreenKind.EndRot && Over(EndRotButtonInv)) { BackFromEndRot(); return true; }
            if (screen == ScreenKind.LehBag && Over(BagButton)) { TryDuplicate(); return true; }
            if (screen == ScreenKind.Stonecutter)
            {
                int? cut = CutAt(mx, my);
                if (cut.HasValue)
                {
                    cutSel = cut.Value;
                    PlayCutClick();
                    UpdateResult();
                    return true;
                }
                // The scroller's track, 12 wide and 54 tall: the handle jumps to the pointer.
                if (CutScrollActive() && mx >= leftPos + 119 && mx < leftPos + 131 && my >= topPos + 14 && my < topPos + 68)
                {
                    cutScrolling = true;
                    MouseDragged(0);
                    return true;
                }
            }
            return false;
        }

        // ---------------- the drawing ----------------

        /// <summary>
        /// The screen as the game draws a container: the world dimmed, the panel with its labels
        /// and buttons (and, for the inventory, the player and the effects beside it), every slot
        /// with its stack and the hovered one lit, the stack on the cursor, and last the tooltip of
        /// what the pointer is over while the cursor is empty.
        /// </summary>
        void DrawScreen()
        {
            LoadWidgets();
            MCAssets.Blit(dimTex, 0f, 0f, W, H);
            DrawPanel();
            MCEffect effect = screen == ScreenKind.Inventory ? MCEffects.DrawInInventory(leftPos, topPos, imageW, W, mx, my) : null;
            List<Item> carried = MinerInv.Carried;
            for (int k = 0; k < menu.Count; k++) DrawSlot(k, carried);
            if (carried.Count > 0)
            {
                // While a drag spreads the stack, the cursor shows what it will keep.
                int count = MinerInv.Count(carried);
                string over = null;
                if (isQuickCrafting && qcSlots.Count > 1) { count = qcRemainder; if (count <= 0) over = "§e0"; }
                Item c = carried[0];
                Glitched.Icon(MinerItems.Icon(c), c, mx - 8f, my - 8f);
                DrawIcon(null, mx - 8f, my - 8f, count, MinerItems.Durability(c), over);
                return;
            }
            Item under = ItemUnder();
            if (under != null) ItemTooltip(under);
            else if (effect != null) EffectTooltip(effect);
        }

        // What the pointer is over: a slot's stack, what the result slot offers, or a cut.
        Item ItemUnder()
        {
            if (hovered >= 0)
            {
                if (menu[hovered].role == Role.Result) return recipe != null ? Preview() ?? ResultItem() : null;
                List<Item> s = Stack(hovered);
                return s.Count > 0 ? s[0] : null;
            }
            int? cut = CutAt(mx, my);
            return cut.HasValue ? MCItems.PrefabOf(cuts[cut.Value].result)?.itemData : null;
        }

        // The item's name (an anvil's name first) in its colour, its enchantments, notes and
        // durability.
        void ItemTooltip(Item it)
        {
            string name = DungeonAnvil.NameOf(it) ?? MinerItems.Name(it);
            Color? colour = Enchants.NameColour(it) ?? (Glitched.Is(it) ? Glitched.Colour : (Color?)null);
            List<(string, Color)> lore = EnderChest.WithBound(it, CuprumUnlock.WithLore(it, Enchants.Lore(it)));
            DrawTooltip(name, MinerItems.Durability(it), colour, lore != null && lore.Count > 0 ? lore : null, it);
        }

        // The background of each screen, its labels and its buttons.
        void DrawPanel()
        {
            switch (screen)
            {
                case ScreenKind.Inventory:
                    Panel(invTex);
                    // The player in the box to the left of the grid, turning towards the pointer.
                    Texture2D me = SteveRenderer.Render(scale, mx - (leftPos + 26), my - (topPos + 8), Time.unscaledTime * 20f);
                    if (me != null) MCAssets.Blit(me, leftPos + 26, topPos + 8, 49f, 70f);
                    Label("Crafting", 97, 8);
                    if (NestOwner()) Widget(EndRotButtonInv, rotBtn, rotBtnHi);
                    break;
                case ScreenKind.Crafting:
                    Panel(MCData.Gui("container_crafting_table.png"));
                    Label("Crafting", 29, 6);
                    Label("Inventory", 8, imageH - 94);
                    break;
                case ScreenKind.Smithing:
                    Panel(MCData.Gui("container_smithing.png"));
                    Label("Upgrade Gear", 44, 15);
                    Label("Inventory", 8, imageH - 94);
                    // All three inputs in and nothing comes of them: the crossed arrow.
                    if (recipe == null && MinerInv.Slots[SmithTemplate].Count > 0 && MinerInv.Slots[SmithBase].Count > 0
                        && MinerInv.Slots[SmithAddition].Count > 0)
                    {
                        Texture2D err = MCData.Gui("container_smithing_error.png");
                        if (err != null) MCAssets.Blit(err, leftPos + 65, topPos + 46, 28f, 21f);
                    }
                    break;
                case ScreenKind.LehBag:
                    Panel(Art(Path.Combine(LehBag.Dir, "screen.png")));
                    Label(LehBag.ScreenTitle, 8, 6);
                    Label("Inventory", 8, imageH - 94);
                    bool cooling = LehBag.ScreenCooling;
                    TextButton(BagButton, cooling ? "Wait " + LehBag.ScreenCoolingSeconds() + "s" : "Duplicate",
                        !cooling && MinerInv.Slots[BagInput].Count > 0);
                    break;
                case ScreenKind.EnderChest:
                    Panel(Art(Path.Combine(EnderChest.Dir, "screen.png")));
                    Label("Ender Chest", 8, 6);
                    Label("Inventory", 8, imageH - 94);
                    break;
                case ScreenKind.Furnace:
                    DrawFurnace();
                    break;
                case ScreenKind.Chest:
                    int rows = (menu.Count - 36) / 9;
                    Texture2D chest = MCData.Gui("container_generic_54.png");
                    // The rows of the chest, then the inventory part from the bottom of the art.
                    if (chest != null)
                    {
                        MCAssets.Blit(chest, leftPos, topPos, 0, 0, 176, rows * 18 + 17);
                        MCAssets.Blit(chest, leftPos, topPos + rows * 18 + 17, 0, 126, 176, 96);
                    }
                    else Panel(null);
                    Label(rows > 3 ? "Large Chest" : "Chest", 8, 6);
                    Label("Inventory", 8, imageH - 94);
                    break;
                case ScreenKind.EndRot:
                    Panel(MCData.Gui("container_dispenser.png"));
                    Label(EndRot.Title, (imageW - MCFont.Width(EndRot.Title)) / 2, 6);
                    Label("Inventory", 8, imageH - 94);
                    // The heart of the ring, where the nest grows.
                    DrawNest(leftPos + 80, topPos + 35);
                    Widget(EndRotButtonInv, backBtn, backBtnHi);
                    break;
                case ScreenKind.Stonecutter:
                    DrawStonecutter(LabelColour);
                    break;
                case ScreenKind.Anvil:
                    DrawAnvil(LabelColour);
                    break;
            }
            Rect? guide = GuideButton();
            if (guide.HasValue)
                MCAssets.Blit(guide.Value.Contains(new Vector2(mx, my)) && guideBtnHi != null ? guideBtnHi : guideBtn,
                    guide.Value.x, guide.Value.y, guide.Value.width, guide.Value.height);
        }

        void DrawFurnace()
        {
            DungeonFurnace fu = DungeonWorld.OpenFurnace;
            string kind = fu != null && fu.blast ? "blast_furnace" : "furnace";
            Panel(MCData.Gui("container_" + kind + ".png"));
            string title = fu != null && fu.blast ? "Blast Furnace" : "Furnace";
            Label(title, (imageW - MCFont.Width(title)) / 2, 6);
            Label("Inventory", 8, imageH - 94);
            if (fu == null) return;
            // The flame burns down from the top as the fuel goes, 14 tall at most.
            if (fu.Lit)
            {
                Texture2D flame = MCData.Gui("container_" + kind + "_lit_progress.png");
                int l = Mathf.CeilToInt(fu.LitProgress * 13f) + 1;
                if (flame != null) MCAssets.Blit(flame, leftPos + 56, topPos + 36 + 14 - l, 0, 14 - l, 14, l);
            }
            // The arrow fills towards the output, 24 wide at most.
            Texture2D arrow = MCData.Gui("container_" + kind + "_burn_progress.png");
            int a = Mathf.CeilToInt(fu.BurnProgress * 24f);
            if (arrow != null && a > 0) MCAssets.Blit(arrow, leftPos + 79, topPos + 34, 0, 0, a, 16);
        }

        // The screen's art, or where it is missing a plain grey panel with the slots framed in it.
        void Panel(Texture2D bg)
        {
            if (bg != null) { MCAssets.Blit(bg, leftPos, topPos, 0, 0, imageW, imageH); return; }
            MCAssets.Fill(leftPos, topPos, imageW, imageH, PanelGrey);
            foreach (MSlot m in menu) SlotFrame(leftPos + m.x, topPos + m.y, Color.white);
        }

        void Label(string text, float x, float y) { MCFont.Draw(text, leftPos + x, topPos + y, LabelColour, false); }

        // An art button: its highlighted picture while the pointer is over it.
        void Widget(Rect r, Texture2D idle, Texture2D hover)
        {
            Rect s = OnScreen(r);
            MCAssets.Blit(Over(r) && hover != null ? hover : idle, s.x, s.y, s.width, s.height);
        }

        // The game's text button, greyed out when it can't be pressed.
        void TextButton(Rect r, string text, bool live)
        {
            Rect s = OnScreen(r);
            MCEffects.NineSlice(!live ? buttonOff : Over(r) ? buttonHover : button, s.x, s.y, s.width, s.height, 3);
            MCFont.Draw(text, Mathf.Floor(s.center.x - MCFont.Width(text) / 2f), s.y + (s.height - 8f) / 2f,
                live ? Color.white : MCAssets.Argb(0xFFA0A0A0), true);
        }

        // The game's sunken slot: dark top and left, light bottom and right, grey inside.
        static void SlotFrame(float x, float y, Color tint)
        {
            MCAssets.Fill(x - 1f, y - 1f, 18f, 18f, SlotMid * tint);
            MCAssets.Fill(x - 1f, y - 1f, 17f, 1f, SlotDark * tint);
            MCAssets.Fill(x - 1f, y - 1f, 1f, 17f, SlotDark * tint);
            MCAssets.Fill(x, y + 16f, 17f, 1f, SlotLight * tint);
            MCAssets.Fill(x + 16f, y, 1f, 17f, SlotLight * tint);
        }

        // One slot: its frame where the art has none, the highlight behind and before a hovered
        // one, and its stack - or what a drag would leave in it, the result on offer, a newborn
        // still crawling in, or the sketch an empty slot shows.
        void DrawSlot(int k, List<Item> carried)
        {
            MSlot m = menu[k];
            float x = leftPos + m.x, y = topPos + m.y;
            bool over = k == hovered;
            if (m.framed) SlotFrame(x, y, m.frameTint.a > 0f ? m.frameTint : Color.white);
            if (over && hlBack != null) MCAssets.Blit(hlBack, x - 4f, y - 4f, 24f, 24f);
            if (m.role == Role.Result) DrawResult(x, y);
            else
            {
                List<Item> s = Stack(k);
                if (isQuickCrafting && qcSlots.Count > 1 && qcSlots.Contains(k) && carried.Count > 0)
                {
                    // The spread's share on top of what is there, yellow where the slot is capped.
                    int max = MaxIn(k, carried);
                    int n = Mathf.Min(QuickCraftPlaceCount(qcSlots.Count, qcType, carried) + MinerInv.Count(s), max);
                    Glitched.Icon(MinerItems.Icon(carried[0]), carried[0], x, y);
                    DrawIcon(null, x, y, n, MinerItems.Durability(carried[0]), n >= max ? "§e" + MCFont.Num(max) : null);
                }
                else if (s.Count > 0)
                {
                    if (m.role == Role.Nest && Time.unscaledTime - EndRot.BornAt[m.chest] < Crawl) DrawNewborn(s[0], x, y, m.chest);
                    else DrawStack(s, x, y, null);
                }
                else
                {
                    Texture2D ghost = m.role == Role.Armor ? emptyIcons[39 - m.armor]
                        : m.role == Role.Offhand && !m.framed ? emptyIcons[4]
                        : Ghost(m.role);
                    if (ghost != null) MCAssets.Blit(ghost, x, y, 16f, 16f);
                }
                if (Locked(m)) MCAssets.Fill(x, y, 16f, 16f, LockedTint);
            }
            if (over && hlFront != null) MCAssets.Blit(hlFront, x - 4f, y - 4f, 24f, 24f);
        }

        // A container place kept as it was saved, which nothing may be put in.
        bool Locked(MSlot m)
        {
            switch (m.role)
            {
                case Role.Chest: return EnderChest.Locked(m.chest);
                case Role.FurnaceIn: case Role.FurnaceFuel: case Role.FurnaceOut:
                    return DungeonWorld.OpenFurnace != null && DungeonWorld.OpenFurnace.Locked(m.chest);
                case Role.Box:
                    DungeonChest[] halves = DungeonWorld.OpenChests;
                    return halves != null && halves[m.chest / 27].Locked(m.chest % 27);
                default: return false;
            }
        }

        // What the result slot offers: the anvil's, the upgrade or the repair as they would come
        // out, or the recipe's item and count.
        void DrawResult(float x, float y)
        {
            if (recipe == null) return;
            Item made = Preview();
            Item shown = made ?? ResultItem();
            if (shown == null) return;
            Glitched.Icon(MinerItems.Icon(shown), shown, x, y);
            DrawIcon(null, x, y, made != null ? 1 : recipe.count, MinerItems.Durability(shown), null);
        }
    }
}
