/*
 * Runs a block-game style inventory interface as one Unity component: Ensure adds it once, Awake
 * loads its textures and sounds, and each Update ticks many game systems and reads the hotbar,
 * swap, drop and open keys while no screen is up. Opening a screen locks the camera, frees the
 * cursor and fills the menu list with MSlot entries whose delegates resolve to item lists in
 * MinerInv.Slots or in an open container. OnGUI turns the pointer into a menu index and routes
 * mouse and key events into SlotClicked, which wraps DoClick and then runs AfterClick to settle
 * the open store, retag, sync, recompute the recipe result and mark the save dirty. CloseScreen
 * reverses the open: it returns loose items and restores the camera lock and cursor state captured
 * by OpenScreen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    // Minecraft's inventory GUI, drawn from the game's own assets: the case,
    // the 2x2 and 3x3 crafting grids, the armour column, the hotbar and the
    // other container screens. Shift-clicks predict the game's own slot
    // ranges for each screen.
    public partial class MinerInvUI : MonoBehaviour
    {
        /// <summary>
        /// Static flag for whether one of this class's screens is shown. Every Open* entry refuses
        /// when it is already true, so only one screen is up at a time, and Update, OnGUI and
        /// LateUpdate all branch on it.
        /// </summary>
        internal static bool Open;
        /// <summary>
        /// Frame stamp of the last close. It starts at -10 so that SwallowPause is false from the
        /// first frame, because the frame count never falls to -8 or below.
        /// </summary>
        static int closedFrame = -10;
        /// <summary>
        /// True on the closing frame and the two frames after it: closed at frame 100, it holds
        /// through frame 102, so a caller can ignore a pause key that arrives in that window.
        /// </summary>
        internal static bool SwallowPause => Time.frameCount <= closedFrame + 2;
        /// <summary>
        /// Also counts the guide book and the sign editor, so callers can ask about every
        /// full-screen interface at once.
        /// </summary>
        internal static bool AnyOpen => Open || GuideBookUI.Open || SignEditUI.Open;
        /// <summary>
        /// Stamps the same frame CloseScreen stamps, for a screen that was closed by other code, so
        /// SwallowPause covers it too.
        /// </summary>
        internal static void NoteClosed() { closedFrame = Time.frameCount; }
        /// <summary>
        /// The screen kind lives on the instance, so the instance has to exist before it is read.
        /// </summary>
        internal static bool EndRotOpen => Open && instance != null && instance.screen == ScreenKind.EndRot;
        /// <summary>
        /// Static copy of hudScale, written by ComputeScale on every OnGUI pass; the 2 only holds
        /// until the first GUI pass runs.
        /// </summary>
        internal static int HudScaleNow = 2;

        /// <summary>
        /// The one live component. Awake sets it, and every static entry point returns early while
        /// it is null.
        /// </summary>
        static MinerInvUI instance;

        /// <summary>
        /// Adds the component only while no instance exists. Awake, which Unity runs as a component
        /// is added to an active object, sets instance, so a second call made later finds it.
        /// </summary>
        internal static void Ensure(GameObject host)
        {
            if (instance == null) host.AddComponent<MinerInvUI>();
        }

        Texture2D invTex, hotbarTex, selTex, offTex, offRightTex;
        /// <summary>
        /// Harmony field reference to ENT_Player's private camLocked flag, looked up by name.
        /// OpenScreen reads it before calling LockCamera and CloseScreen writes the saved value
        /// back, so a camera that was already locked stays locked after the screen closes.
        /// </summary>
        static readonly HarmonyLib.AccessTools.FieldRef<ENT_Player, bool> CamLocked =
            HarmonyLib.AccessTools.FieldRefAccess<ENT_Player, bool>("camLocked");
        Texture2D dimTex, hlBack, hlFront;
        /// <summary>
        /// Filled in Awake: entries 0 to 3 are the helmet, chestplate, leggings and boots, and
        /// entry 4 is the shield.
        /// </summary>
        readonly Texture2D[] emptyIcons = new Texture2D[5];  // hollow silhouettes for empty armour and offhand slots
        /// <summary>
        /// These button boxes are in GUI pixels relative to the panel's corner (leftPos, topPos);
        /// GuideButton adds that corner before hit-testing.
        /// </summary>
        static readonly Rect BagButton = new Rect(44, 48, 88, 20);
        static readonly Rect GuideButtonInv = new Rect(104, 61, 20, 18);
        static readonly Rect GuideButtonCraft = new Rect(5, 34, 20, 18);
        Texture2D guideBtn, guideBtnHi;
        Texture2D rotBtn, rotBtnHi;
        Texture2D backBtn, backBtnHi;
        Texture2D button, buttonHover, buttonOff;
        /// <summary>
        /// Sits two pixels right of the inventory's guide button: 104 + 20 + 2 gives 126.
        /// </summary>
        static readonly Rect EndRotButtonInv = new Rect(126, 61, 20, 18);
        /// <summary>
        /// OtherPairTint is laid under the hotbar selection and socket of the paired hand;
        /// OuterTint colours the frames of the outer and inner slots.
        /// </summary>
        static readonly Color OtherPairTint = new Color(0.62f, 0.1f, 0.1f, 1f);
        static readonly Color OuterTint = new Color(1f, 0.66f, 0.66f, 1f);
        AudioClip pop;
        AudioSource audioSrc;
        /// <summary>
        /// Indices into MinerInv.Slots. They are the same 41 to 43 that the crafting grid starts
        /// at, so the smithing inputs share storage with the grid's first three cells, and the
        /// bag's slot (and the cutter's input, below) is slot 41 as well.
        /// </summary>
        const int SmithTemplate = 41, SmithBase = 42, SmithAddition = 43;
        const int BagInput = 41;
        /// <summary>
        /// Predicate given by OpenCrafting or OpenStonecutter; Update closes the screen once it
        /// returns false, and the opener clears it again when the open is refused.
        /// </summary>
        static Func<bool> tableThere;
        /// <summary>
        /// Captured by OpenScreen and consumed by CloseScreen. If the player object has been
        /// destroyed by close time, Unity's null comparison makes openedFor read as null and
        /// CloseScreen takes its owner-gone path.
        /// </summary>
        ENT_Player openedFor;
        bool camWasLocked;
        bool cursorWasShown;

        float W, H, hudW, hudH;   // the screen and the HUD, in GUI pixels
        /// <summary>
        /// ComputeScale sets both scales to the same value on each GUI pass; they are kept as two
        /// fields because the HUD and the screen switch between their own matrices.
        /// </summary>
        int scale = 2;
        int hudScale = 1;
        /// <summary>
        /// The panel's size in GUI pixels; BuildMenu resets it for each screen and ComputeScale
        /// centres it through leftPos and topPos.
        /// </summary>
        int imageW = 176, imageH = 166, leftPos, topPos;
        /// <summary>
        /// The pointer in GUI pixels with y growing downward, converted from Unity's bottom-up
        /// mouse position.
        /// </summary>
        float mx, my;
        /// <summary>
        /// When the held item's name began to show. The -10 start is far more than the two-second
        /// fade in the past, so nothing shows before the first change.
        /// </summary>
        float nameShownAt = -10;
        /// <summary>
        /// The -1 never matches a real selection, so the first Update always records the held item.
        /// </summary>
        int lastSel = -1;

        /// <summary>
        /// The open screen's slots in the order BuildMenu adds them; menu indices, not Slots
        /// indices, are what FindSlot returns and what QuickMoveStack's ranges count.
        /// </summary>
        readonly List<MSlot> menu = new List<MSlot>();
        /// <summary>
        /// Shared empty list returned for slots with no storage, such as result slots and a missing
        /// furnace; code reads it for Count checks.
        /// </summary>
        readonly List<Item> noItems = new List<Item>();
        /// <summary>
        /// Width of the crafting grid on the current screen: 2 on the inventory and 3 on the
        /// crafting table.
        /// </summary>
        int gridW = 2;
        /// <summary>
        /// Menu index under the pointer, or -1 when it is over no slot; set at the start of every
        /// open OnGUI pass.
        /// </summary>
        int hovered = -1;

        /// <summary>
        /// ResultLook compares all nine grid slots, 41 to 49, even on the 2x2 grid, so a change in
        /// any of them triggers a recompute.
        /// </summary>
        const int GridCells = 9;
        /// <summary>
        /// Drag-painting state on the mouse side: qcSlots are the painted menu indices, qcButton
        /// the button that began the drag, qcType the split mode (0 an even split, 1 one each, 2 a
        /// full stack) and qcRemainder what the carried stack would keep.
        /// </summary>
        bool isQuickCrafting;
        readonly List<int> qcSlots = new List<int>();
        int qcButton;
        int qcType;
        int qcRemainder;
        /// <summary>
        /// Snapshot that ResultLook compares against. resultGridW starts at -1 and resultCut at -2,
        /// values no grid width or cutter selection (which may be -1) can take, so the first
        /// comparison always reports a change.
        /// </summary>
        ScreenKind resultScreen = ScreenKind.Inventory;
        MCRecipe[] resultRecipes;
        readonly Item[] resultOf = new Item[9];
        readonly int[] resultCount = new int[9];
        int resultGridW = -1;
        int resultCut = -2;
        string[] gridIds2, gridIds3;   // the match's input, reused between matches
        /// <summary>
        /// Marks a recipe that TryRepair made up, so CraftOnce and Preview use repairPreview
        /// instead of creating the result by id.
        /// </summary>
        const string RepairId = "repair";
        Item repairPreview;
        /// <summary>
        /// Cache for SmithPreview: the base item it was made from and that item's joined data and
        /// tags.
        /// </summary>
        Item smithPreview, smithPreviewOf;
        string smithPreviewData;
        /// <summary>
        /// Set when a drag is abandoned by changing buttons, so the next mouse-up does nothing.
        /// </summary>
        bool skipNextRelease;
        /// <summary>
        /// Double-click state: the last click's time, slot and button; lastClickSlot and
        /// lastClickButton start at values no real click produces.
        /// </summary>
        bool doubleclick;
        float lastClickTime;
        Item lastQuickMoved;
        int lastClickSlot = -2, lastClickButton = -1;
        /// <summary>
        /// The DoClick side of drag painting: mStatus 0 waits for a start, 1 collects slots, 2
        /// applies; mType is the split mode and mSlots the collected menu indices.
        /// </summary>
        int mStatus, mType;
        readonly List<int> mSlots = new List<int>();
        int bundleHover = -2;  // the slot the bundle's selection belongs to

        /// <summary>
        /// MayPlace switches on a slot's role; player, grid and extra-hand slots made by Inv stay
        /// Normal unless changed.
        /// </summary>
        enum Role
        {
            Normal, Result, Armor, Offhand,
            Template, Base, Addition, // the smithing screen
            BagInput,                  // a Leh Bag's tattoo slot
            Chest,                     // the ender chest's slots
            FurnaceIn, FurnaceFuel, FurnaceOut,  // the dungeon's furnace
            Box,                       // a double chest's slots, row-major across its halves
            Nest,                      // the End-rot terrarium's eight cells
            CutterIn,                  // the stonecutter's single input stack
        }
        enum ScreenKind { Inventory, Crafting, Smithing, LehBag, EnderChest, Furnace, Chest, EndRot, Stonecutter }
        ScreenKind screen;

        /// <summary>
        /// Nest stage images 0 to 5, loaded on first use. nestShown starts at -1 so the first draw
        /// records a stage without a bounce, and nestStepAt starts far enough back to keep the
        /// bounce idle.
        /// </summary>
        Texture2D[] nestTex = new Texture2D[6];
        int nestShown = -1;
        float nestStepAt = -9;

        /// <summary>
        /// Click kinds passed to SlotClicked and DoClick; for Swap the button argument is a Slots
        /// index, and for QuickCraft it is a mask from QuickcraftMask.
        /// </summary>
        enum Click { Pickup, QuickMove, Swap, Clone, Throw, QuickCraft, PickupAll }

        /// <summary>
        /// One drawn slot: x and y are its top-left in panel pixels, armor the Slots index an
        /// armour slot serves, chest the index within its container, and framed with frameTint
        /// draws a tinted frame.
        /// </summary>
        class MSlot
        {
            public Func<List<Item>> get;   // re-resolved each frame: the player's case object is rebuilt
            public int x, y;
            public Role role;
            public int armor = -1;
            public int chest = -1;        // which of the container's slots this slot shows
            public bool framed;
            public Color frameTint;
        }

        MCRecipe recipe;
        void Awake()
        {
            // Sets instance first, before the loads below, so static entries such as Ensure see it
            // as soon as the component exists.
            instance = this;
            useGUILayout = false;
            invTex = MCAssets.Load("inventory.png");
            hotbarTex = MCAssets.Load("hotbar.png");
            selTex = MCAssets.Load("hotbar_selection.png");
            offTex = MCAssets.Load("hotbar_offhand_left.png");
            offRightTex = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "trident", "hotbar_offhand_right.png"));
            // A two-pixel texture, point-filtered and clamped, whose two pixels get separate
            // colours below; Apply uploads them to the GPU.
            dimTex = new Texture2D(1, 2, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point };
            dimTex.SetPixel(0, 1, MCAssets.Argb(0xC0101010));
            dimTex.SetPixel(0, 0, MCAssets.Argb(0xD0101010));
            dimTex.Apply(false);
            hlBack = MCAssets.Load("slot_highlight_back.png");
            hlFront = MCAssets.Load("slot_highlight_front.png");
            emptyIcons[0] = MCAssets.Load("helmet.png");
            emptyIcons[1] = MCAssets.Load("chestplate.png");
            emptyIcons[2] = MCAssets.Load("leggings.png");
            emptyIcons[3] = MCAssets.Load("boots.png");
            emptyIcons[4] = MCAssets.Load("shield.png");
            MCFont.Load();
            // Sound loads run as coroutines, so pop and the cutter clips stay null until their
            // requests finish and the play methods skip a null clip until then.
            SteveRenderer.Init(MCAssets.Load("steve.png"), null);
            SteveRenderer.PreloadAll();
            audioSrc = gameObject.AddComponent<AudioSource>();
            audioSrc.playOnAwake = false;
            audioSrc.spatialBlend = 0f;   // the inventory is an interface; the pickup plays flat
            StartCoroutine(LoadPop());
            StartCoroutine(LoadCutterSounds());
            MCData.Load();
            MCWorld.LoadSounds(this);
            StartCoroutine(MinerPickaxe.LoadSounds());
            MCSurvival.Load(this);
            HerobrineFX.Load();
            Plugin.Log.LogInfo("[mcinv] Minecraft inventory ready");
        }

        IEnumerator LoadPop()
        {
            string p = Path.Combine(MCAssets.Dir, "pop.ogg");
            if (!File.Exists(p)) yield break;
            using (var r = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS))
            {
                yield return r.SendWebRequest();
                if (r.result == UnityWebRequest.Result.Success) pop = HnrClip.Named(r);
            }
        }

        /// <summary>
        /// The mixer group is assigned lazily on first use, once AudioManager exists. The pitch is
        /// the difference of two uniform randoms times 0.7 plus 1, doubled: from 0.6 to 3.4, most
        /// often near 2.
        /// </summary>
        internal static void PlayPickup()
        {
            if (instance == null || instance.pop == null) return;
            if (instance.audioSrc.outputAudioMixerGroup == null && AudioManager.instance != null)
                instance.audioSrc.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            instance.audioSrc.pitch = ((UnityEngine.Random.value - UnityEngine.Random.value) * 0.7f + 1.0f) * 2.0f;
            SafeAudio.OneShot(instance.audioSrc, instance.pop, 0.5f);
        }

        /// <summary>
        /// The delegate captures the slot index rather than a list, so every call reads whatever
        /// list MinerInv.Slots holds for that index at the time.
        /// </summary>
        MSlot Inv(int slot, int x, int y) { return new MSlot { get = () => MinerInv.Slots[slot], x = x, y = y }; }

        /// <summary>
        /// Appends 36 menu entries: the 27 main slots 9 to 35 in three rows, then the hotbar 0 to 8
        /// at top + 58, four pixels below the third row at top + 36. Every screen adds these last,
        /// and QuickMoveStack's ranges rely on that.
        /// </summary>
        void AddPlayerInventory(int top)
        {
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 9; c++)
                    menu.Add(Inv(9 + c + r * 9, 8 + c * 18, top + r * 18));
            for (int c = 0; c < 9; c++)
                menu.Add(Inv(c, 8 + c * 18, top + 58));
        }

        /// <summary>
        /// Menu layout per screen. Inventory: 0 result, 1-4 grid, 5-8 armour, 9-35 main, 36-44
        /// hotbar, 45 offhand, then one or two extra hand slots. Crafting: 0 result, 1-9 grid,
        /// 10-36 main, 37-45 hotbar.
        /// </summary>
        void BuildMenu()
        {
            menu.Clear();
            imageW = 176; imageH = 166;
            if (screen == ScreenKind.Inventory)
            {
                gridW = 2;
                menu.Add(new MSlot { x = 154, y = 28, role = Role.Result });
                for (int r = 0; r < 2; r++)
                    for (int c = 0; c < 2; c++)
                        menu.Add(Inv(41 + c + r * 2, 98 + c * 18, 18 + r * 18));
                for (int a = 0; a < 4; a++)
                {
                    // Helmet first: a = 0 gives Slots 39 at y 8 and menu index 5, a = 3 gives
                    // Slots 36 at y 62 and menu index 8, matching the 8 - (armorSlot - 36) that
                    // QuickMoveStack uses.
                    var armorSlot = Inv(39 - a, 8, 8 + a * 18);
                    armorSlot.role = Role.Armor;
                    armorSlot.armor = 39 - a;
                    menu.Add(armorSlot);
                }
                AddPlayerInventory(84);
                var off = Inv(40, 77, 62);
                off.role = Role.Offhand;
                menu.Add(off);
                // With item pairs, Slots 50 is a second offhand and is checked by the offhand
                // rule; with outer slots, 50 and 51 are plain slots with tinted frames.
                if (ThingArms.ItemPairs)
                {
                    var other = Inv(50, 77, 44);
                    other.role = Role.Offhand;
                    other.framed = true;
                    menu.Add(other);
                }
                else if (ThingArms.OuterSlots)
                {
                    var outer = Inv(50, 77, 44);
                    outer.framed = true;
                    outer.frameTint = OuterTint;
                    menu.Add(outer);
                    var inner = Inv(51, 77, 26);
                    inner.framed = true;
                    inner.frameTint = OuterTint;
                    menu.Add(inner);
                }
            }
            else if (screen == ScreenKind.Crafting)
            {
                gridW = 3;
                menu.Add(new MSlot { x = 124, y = 35, role = Role.Result });
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 3; c++)
                        menu.Add(Inv(41 + c + r * 3, 30 + c * 18, 17 + r * 18));
                AddPlayerInventory(84);
            }
            else if (screen == ScreenKind.LehBag)
            {
                // The bag's GUI: the tattoo slot, its one button, and the
                // player's own inventory beneath.
                var s = Inv(BagInput, 80, 25);
                // Bag screen: menu 0 is Slots 41, 1-27 the main slots, 28-36 the hotbar.
                s.role = Role.BagInput;
                menu.Add(s);
                AddPlayerInventory(84);
            }
            else if (screen == ScreenKind.EnderChest)
            {
                // Ender chest: menu 0-2 are the chest, 3-29 main, 30-38 hotbar. k copies i because
                // a C# for-loop variable is shared by every closure made in the loop.
                imageH = 133;
                for (int i = 0; i < 3; i++)
                {
                    int k = i;
                    menu.Add(new MSlot { get = () => EnderChest.Slots[k], x = 62 + i * 18, y = 20,
                                         role = Role.Chest, chest = k });
                }
                AddPlayerInventory(51);
            }
            else if (screen == ScreenKind.Furnace)
            {
                // Furnace: menu 0 input, 1 fuel, 2 output, 3-29 main, 30-38 hotbar. The furnace is
                // captured when the menu is built, and each delegate falls back to the empty list
                // while it is null.
                var f = DungeonWorld.OpenFurnace;
                menu.Add(new MSlot { get = () => f != null ? f.slots[0] : noItems, x = 56, y = 17,
                                     role = Role.FurnaceIn, chest = 0 });
                menu.Add(new MSlot { get = () => f != null ? f.slots[1] : noItems, x = 56, y = 53,
                                     role = Role.FurnaceFuel, chest = 1 });
                menu.Add(new MSlot { get = () => f != null ? f.slots[2] : noItems, x = 116, y = 35,
                                     role = Role.FurnaceOut, chest = 2 });
                AddPlayerInventory(84);
            }
            else if (screen == ScreenKind.Chest)
            {
                var halves = DungeonWorld.OpenChests;
                // Three rows per half: one half gives imageH 168 and the case at y 85, two halves
                // give imageH 222 and the case at y 139. A cell's k picks its half and slot: k 30
                // is half 1, slot 3.
                int rows = halves.Length * 3;
                imageH = 114 + rows * 18;
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < 9; c++)
                    {
                        int k = r * 9 + c;
                        DungeonChest ch = halves[k / 27];
                        int i = k % 27;
                        menu.Add(new MSlot { get = () => ch.slots[i], x = 8 + c * 18, y = 18 + r * 18,
                                             role = Role.Box, chest = k });
                    }
                AddPlayerInventory(103 + (rows - 4) * 18);
            }
            else if (screen == ScreenKind.EndRot)
            {
                // Terrarium: the centre cell is skipped and k numbers the other eight 0 to 7
                // row-major; menu 8-34 are main and 35-43 the hotbar.
                EndRot.EnsureLoaded();
                int k = 0;
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 3; c++)
                    {
                        if (r == 1 && c == 1) continue;   // the thing itself, bigger and not yours to hold
                        int idx = k++;
                        menu.Add(new MSlot { get = () => EndRot.Slots[idx], x = 62 + c * 18, y = 17 + r * 18,
                                             role = Role.Nest, chest = idx });
                    }
                AddPlayerInventory(84);
            }
            else if (screen == ScreenKind.Stonecutter)
            {
                // Stonecutter: menu 0 is the input (Slots 41), 1 the result, 2-28 main, 29-37
                // hotbar.
                var input = Inv(41, 20, 33);
                input.role = Role.CutterIn;
                menu.Add(input);
                menu.Add(new MSlot { x = 143, y = 33, role = Role.Result });
                AddPlayerInventory(84);
            }
            else if (screen == ScreenKind.Smithing)
            {
                // Smithing: menu 0 result, 1-3 template, base and addition, 4-30 main, 31-39
                // hotbar.
                menu.Add(new MSlot { x = 98, y = 48, role = Role.Result });
                var tpl = Inv(SmithTemplate, 8, 48);
                tpl.role = Role.Template;
                menu.Add(tpl);
                var bas = Inv(SmithBase, 26, 48);
                bas.role = Role.Base;
                menu.Add(bas);
                var add = Inv(SmithAddition, 44, 48);
                add.role = Role.Addition;
                menu.Add(add);
                AddPlayerInventory(84);
            }
        }

        // The guide button's box: on the case and the crafting screen only.

        Rect? GuideButton()
        {
            // Returns the button's box in GUI pixels on the current panel, or null on screens that
            // have none.
            Rect? lr = screen == ScreenKind.Inventory ? GuideButtonInv
                    : screen == ScreenKind.Crafting ? GuideButtonCraft : (Rect?)null;
            if (lr == null) return null;
            Rect r = lr.Value;
            return new Rect(leftPos + r.x, topPos + r.y, r.width, r.height);
        }

        // The terrarium and its case trade the whole screen. The way back does
        // not return to whatever was open before it.
        void BackFromEndRot()
        {
            // CloseScreen runs before OpenScreen because OpenScreen does not close anything
            // itself: the old screen's loose items are returned and its containers settled first.
            CommandBlock.Play2D(CommandBlock.Click, 0.35f, 1f);
            CloseScreen();
            OpenScreen(ScreenKind.Inventory);
        }

        void OpenEndRot()
        {
            CommandBlock.Play2D(CommandBlock.Click, 0.35f, 1f);
            CloseScreen();
            OpenScreen(ScreenKind.EndRot);
            // OpenScreen can refuse through SceneGuard, so the sound plays only when the screen
            // really opened.
            if (Open) EndRot.Play("rot", 3, .3f, 0.75f, 0.85f);
        }

        void OpenGuide()
        {
            // The screen kind is taken before CloseScreen; the callback reopens it only while the
            // inventory is active, nothing else is open and the player is alive.
            ScreenKind was = screen;
            CommandBlock.Play2D(CommandBlock.Click, 0.35f, 1f);
            CloseScreen();
            GuideBookUI.ShowFree(() =>
            {
                if (MinerInv.Active && !Open && ENT_Player.playerObject != null
                    && !ENT_Player.playerObject.dead)
                    OpenScreen(was);
            });
        }

        // Keys are live only out in the world. The case and its screens are not.

        bool CanUseKeys()
        {
            // Every condition must hold for hotbar keys, scrolling, swap, drop and E to act; any
            // open overlay or a locked player blocks them all.
            ENT_Player p = ENT_Player.playerObject;
            CL_GameManager g = CL_GameManager.gMan;
            return p != null && !p.dead && g != null
                && !g.isPaused && !g.lockPlayer           // a chat or a mini-game
                && !CommandConsole.IsConsoleVisible()      // the debug console is open
                && !CommandWheel.Open                      // its wheel has the cursor
                && !GuideBookUI.Open                       // so does the guide book
                && !SignEditUI.Open                        // and the sign being filled in
                && MazeScare.Live == null;                 // and a mini-game has the keys
        }

        // New game or a return to the menu: let whatever is open go.
        internal static void ForceClose()
        {
            // Closing goes through CloseScreen, so the usual return of loose items and cursor
            // restore still run.
            if (Open && instance != null) instance.CloseScreen();
        }

        void Update()
        {
            // A bare install shows nothing and keeps the stock keys: re-slotting
            // the items is held back until the player joins a world.
            if (!MinerInv.Active) { if (Open) CloseScreen(); MinerInv.MarkDirty(); return; }

            MinerItems.Pump();

            float dt = Time.deltaTime;
            // Inside the dungeon the systems tick on unscaled time capped at 0.05 s, and on zero
            // while paused; elsewhere they use the scaled frame time.
            if (Dungeon.Active) dt = (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) ? 0f : Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            MCSurvival.Tick(dt);
            IdleClock.Pass(dt);
            MinerSpawns.Update();
            MinerSpear.Update();
            KnightKit.Tick();
            PopbobKit.Tick();
            EleanorWeather.Tick(dt);
            ArchieVoice.Tick();
            CuprumVoice.Tick();
            WitheromeoVoice.Tick();
            EndPillarBody.Tick(dt);
            CombatFatigue.Tick();
            ThingArms.Tick();
            ThingChar.Tick();
            MCSave.Update();
            if (Open)
            {
                // E and Escape close, as do a missing or dead player. The crafting table closes
                // when its predicate fails, or, without one, when no hand holds a table; the ender
                // chest closes out of reach; the cutter closes without a predicate or when it
                // fails.
                if (Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.Escape)
                    || ENT_Player.playerObject == null || ENT_Player.playerObject.dead
                    || (screen == ScreenKind.Crafting
                        && (tableThere != null ? !tableThere() : !HoldsTable()))
                    || (screen == ScreenKind.EnderChest && !ChestInReach())
                    || (screen == ScreenKind.Stonecutter && (tableThere == null || !tableThere())))
                    CloseScreen();
            }
            else if (CanUseKeys())
            {
                // Keys 1 to 9 select hotbar 0 to 8, except the cell the paired hand already holds,
                // and not at all while the outer hand is wielded.
                for (int i = 0; i < 9; i++)
                    if (Input.GetKeyDown((KeyCode)((int)KeyCode.Alpha1 + i)))
                        if (!ThingArms.ItemPairs || i != MinerInv.OtherSelected)   // its hand already sits there
                            if (!ThingArms.OuterWorked) { MinerInv.Selected = i; MinerInv.Chose(MinerInv.MainId); }
                bool c = Abilities.Keys();
                float scroll = Input.mouseScrollDelta.y;
                // Scrolling is ignored on frames where Abilities.Keys returned true, and inside
                // the dungeon while DungeonWorld.Ctrl is set.
                if (scroll != 0 && !c)
                {
                    if (!Dungeon.Active || !DungeonWorld.Ctrl)
                        // The wielded outer hand has no hotbar slot of its own.
                        if (!ThingArms.OuterWorked)
                        {
                            // Scrolling up moves the selection left and wraps: from 0 with step 1,
                            // ((0 - 1) % 9 + 9) % 9 gives 8. The loop steps past the paired hand's
                            // cell.
                            int step = (int)Mathf.Sign(scroll);
                            int s = MinerInv.Selected;
                            do { s = ((s - step) % 9 + 9) % 9; }
                            while (ThingArms.ItemPairs && s == MinerInv.OtherSelected);
                            MinerInv.Selected = s;
                            MinerInv.Chose(MinerInv.MainId);
                        }
                }
                if (Input.GetKeyDown(HNRSettings.SwapKey))
                {
                    if (ThingArms.OuterWorked) SwapOuter();
                    else SwapOffhand();
                }
                // Q drops one unit, and Q with either Control drops the whole stack; while the
                // outer hand is wielded the drop comes from Slots 51.
                if (Input.GetKeyDown(KeyCode.Q))
                    DropSelected(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl),
                                 ThingArms.OuterWorked ? 51 : MinerInv.Selected);
                // This branch only runs while closed, so an E that closed the screen earlier in
                // this Update cannot reopen it in the same frame.
                if (Input.GetKeyDown(KeyCode.E)) OpenScreen(ScreenKind.Inventory);
            }
            MinerInv.SyncIfMoved();
            TrackPops();
            // The recipe is recomputed only when ResultLook reports a change, so a still grid
            // costs one comparison pass per frame.
            if (Open && ResultLook(false)) UpdateResult();
            // A change of held item or selection restarts the name fade; switching to an empty
            // cell sets the time back so nothing shows.
            Item cur = MinerInv.Slots[MinerInv.Selected].Count > 0 ? MinerInv.Slots[MinerInv.Selected][0] : null;
            if (cur != lastSelItem || MinerInv.Selected != lastSel)
            {
                nameShownAt = cur != null ? Time.unscaledTime : -10f;
                lastSelItem = cur;
                lastSel = MinerInv.Selected;
            }
        }

        // The ender chest's screen stays open only within reach of the chest.
        static bool ChestInReach()
        {
            // Reach is 5 units between chest and player. Update evaluates this only after its
            // player-null check has passed, because of the short-circuit order.
            EnderChest ch = EnderChest.Current;
            return ch != null
                && Vector3.Distance(ch.transform.position, ENT_Player.playerObject.transform.position) <= 5f;
        }
        static bool HoldsTable()
        {
            // Both hands may hold one.
            for (int h = 0; h < 2; h++)
                if (MCItems.IdOf(MinerInv.HandItem(h)) == "crafting_table") return true;
            return MCItems.IdOf(MinerInv.Slots[MinerInv.Selected].Count > 0
                                    ? MinerInv.Slots[MinerInv.Selected][0] : null) == "crafting_table"
                || MCItems.IdOf(MinerInv.Slots[40].Count > 0 ? MinerInv.Slots[40][0] : null) == "crafting_table";
        }
        Item lastSelItem;

        // While a screen is open the cursor stays shown and free every frame.
        void LateUpdate()
        {
            // LateUpdate runs after every Update in the frame, so whatever other code set for the
            // cursor in its Update is overridden while a screen is open.
            if (!Open) return;
            CL_GameManager.showCursor = true;
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
        }

        void SwapOffhand()
        {
            // Rebuild first so Slots reflects the player's current case. SwapLists swaps contents
            // in place, so menu delegates and other holders of these lists keep valid references;
            // both hands are then re-chosen, retagged and synced.
            if (Witheromeo.OneArmed) return;   // no left arm to reach with
            MinerInv.Rebuild();
            var main = MinerInv.Slots[MinerInv.Selected];
            var off = MinerInv.Slots[40];
            if (main.Count == 0 && off.Count == 0) return;
            SwapLists(main, off);
            MinerInv.Chose(MinerInv.MainId);
            MinerInv.Chose(MinerInv.OffId);
            MinerInv.RetagAll();
            MinerInv.Sync();
        }

        // The outer hand trades with the inner one while the outer is wielded.
        void SwapOuter()
        {
            // Same order as SwapOffhand, between Slots 51 (inner) and 50 (outer); nothing happens
            // when both are empty.
            MinerInv.Rebuild();
            var inner = MinerInv.Slots[51];
            var outer = MinerInv.Slots[50];
            if (inner.Count == 0 && outer.Count == 0) return;
            SwapLists(inner, outer);
            MinerInv.Chose(MinerInv.MainId);
            MinerInv.Chose(MinerInv.OffId);
            MinerInv.RetagAll();
            MinerInv.Sync();
        }

        static void SwapLists(List<Item> a, List<Item> b)
        {
            // a is copied before it is cleared, or its items would be lost; afterwards both lists
            // keep their identity with exchanged contents.
            var t = new List<Item>(a);
            a.Clear();
            a.AddRange(b);
            b.Clear();
            b.AddRange(t);
        }

        // ======================================================================
        // Opening and closing
        // ======================================================================
        // Drops the selected stack at the player's feet. Ctrl-Q throws the
        // whole stack, exactly as in the inventory screen.
        void DropSelected(bool all, int slot)
        {
            // With all false and more than one unit, Split takes one off and drops it; otherwise
            // the whole item, one unit or a full stack, goes to the world.
            MinerInv.Rebuild();
            var s = MinerInv.Slots[slot];
            if (s.Count == 0) return;
            Item item = s[0];
            if (!all && MinerInv.Count(item) > 1) item = MinerInv.Split(item, 1);
            MinerInv.DropToWorld(item);
            MinerInv.Sync();
        }

        internal static void OpenCrafting(Func<bool> there = null)
        {
            if (instance == null || Open) return;
            // The predicate is set before OpenScreen because Update reads it from the next frame,
            // and it is cleared again when SceneGuard refused the open.
            tableThere = there;
            instance.OpenScreen(ScreenKind.Crafting);
            if (!Open) tableThere = null;
        }

        internal static void OpenStonecutter(Func<bool> there)
        {
            if (instance == null || Open) return;
            // Cutter state is reset before OpenScreen, which calls UpdateResult and so UpdateCuts;
            // a null cutInput makes any input already in Slots 41 rebuild its option list.
            tableThere = there;
            instance.cutInput = null;
            instance.cuts = NoCuts;
            instance.cutSel = -1;
            instance.cutScroll = 0f;
            instance.cutStart = 0;
            instance.cutScrolling = false;
            instance.OpenScreen(ScreenKind.Stonecutter);
            if (!Open) tableThere = null;
        }

        // The bag's own GUI: its one slot, the player's case beneath.
        internal static void OpenLehBag()
        {
            if (instance == null || Open) return;
            instance.OpenScreen(ScreenKind.LehBag);
        }

        internal static void OpenEnderChest(EnderChest chest)
        {
            if (instance == null || Open || chest == null) return;
            // The chest's slots are loaded before the menu is built, since its delegates read
            // EnderChest.Slots; Opened is told only when the screen really opened.
            EnderChest.EnsureLoaded();
            instance.OpenScreen(ScreenKind.EnderChest);
            if (Open) chest.Opened();
        }

        internal static void OpenFurnace(DungeonFurnace f)
        {
            if (instance == null || Open || f == null) return;
            // Set before OpenScreen because BuildMenu captures the furnace into its slot
            // delegates.
            DungeonWorld.OpenFurnace = f;
            instance.OpenScreen(ScreenKind.Furnace);
            if (!Open) DungeonWorld.OpenFurnace = null;
        }

        // Returns whether the screen opened.
        internal static bool OpenChest(DungeonChest[] halves)
        {
            if (instance == null || Open || halves == null || halves.Length == 0) return false;
            // Same pattern: the halves are published for BuildMenu, MayPlace and AfterClick, and
            // withdrawn if the open was refused.
            DungeonWorld.OpenChests = halves;
            instance.OpenScreen(ScreenKind.Chest);
            if (!Open) DungeonWorld.OpenChests = null;
            return Open;
        }

        // The two halves are one store: each is settled in turn.
        static void SettleChests()
        {
            // Does nothing when no chest is open, so AfterClick and CloseScreen can call it
            // unconditionally.
            if (DungeonWorld.OpenChests == null) return;
            foreach (DungeonChest h in DungeonWorld.OpenChests) h.Settle();
        }

        // The bag copies the item in its slot; a failed copy closes the screen.
        void TryDuplicate()
        {
            var s = MinerInv.Slots[41];
            // No copy while the slot is empty or the bag is cooling. AfterClick runs before any
            // close, so the result of the copy is settled and synced before CloseScreen returns
            // loose items.
            if (s.Count == 0 || LehBag.Cooling) return;
            bool ok = LehBag.Duplicate(s);
            AfterClick();
            if (!ok) CloseScreen();
        }

        internal static void OpenSmithing(Item template)
        {
            if (instance == null || Open || template == null) return;
            // Scans Slots 0 to 40 for the given template object. With more than one unit, Split
            // hands over a single new item and the original stays; with one unit the item itself
            // moves. Either way one unit lands in Slots 41, tagged 41.
            instance.OpenScreen(ScreenKind.Smithing);
            // Plant the given template so the recipe can accept it
            for (int i = 0; i < 41; i++)
                if (MinerInv.Slots[i].Contains(template))
                {
                    Item it = MinerInv.Count(template) > 1 ? MinerInv.Split(template, 1) : template;
                    if (it == template) MinerInv.Slots[i].Remove(template);
                    MinerInv.Slots[SmithTemplate].Add(it);
                    MinerInv.SetTag(it, SmithTemplate);
                    break;
                }
            instance.AfterClick();
        }

        // Closes whatever screen is open.
        internal static void Hide()
        {
            if (Open && instance != null) instance.CloseScreen();
        }

        void OpenScreen(ScreenKind k)
        {
            ENT_Player p = ENT_Player.playerObject;
            // A blocked open changes nothing; callers detect it by reading Open afterwards.
            if (SceneGuard.Blocks(p)) return;
            screen = k;
            Open = true;
            openedFor = p;
            // The camera flag is read before LockCamera changes it, so CloseScreen can put back
            // the earlier state.
            camWasLocked = CamLocked(p);
            p.LockCamera();
            // Unlock the mouse
            cursorWasShown = CL_GameManager.showCursor;
            CL_GameManager.showCursor = true;
            Cursor.lockState = CursorLockMode.None;
            // Both quick-craft state machines start empty. Rebuild runs before BuildMenu so the
            // delegates read the current case, and UpdateResult comes last because it reads the
            // new screen's slots.
            isQuickCrafting = false;
            qcSlots.Clear();
            ResetQuickCraft();
            MinerInv.Rebuild();
            BuildMenu();
            UpdateResult();
        }

        void CloseScreen()
        {
            // Open is cleared first, so static checks made during the rest of the close already
            // see the screen as shut.
            Open = false;
            // Owner gone: no container is settled or notified, MinerInv.Forget drops the loose
            // items, and the camera flag is not written back.
            bool ownerGone = openedFor == null;
            openedFor = null;
            if (ownerGone)
            {
                // The open screen died with the run. Forget its loose items,
                // then give back the cursor the screen held.
                DungeonWorld.OpenFurnace = null;
                DungeonWorld.OpenChests = null;
                MinerInv.Forget();
                closedFrame = Time.frameCount;   // the next screen must not see a stray click
                CL_GameManager.showCursor = cursorWasShown;
                Cursor.lockState = Dungeon.Active ? CursorLockMode.None : CursorLockMode.Locked;
                Plugin.Log.LogInfo("[mcinv] the run went from under the open screen: its items forgotten");
                return;
            }
            // Each container is notified or settled before ReturnLoose runs. The chest's halves
            // are withdrawn before their shut callbacks run, so a callback sees no open chest.
            if (screen == ScreenKind.EnderChest) EnderChest.Current?.Closed();
            if (screen == ScreenKind.Furnace) { DungeonWorld.OpenFurnace?.Settle(); DungeonWorld.OpenFurnace = null; }
            if (screen == ScreenKind.Chest && DungeonWorld.OpenChests != null)
            {
                SettleChests();
                var halves = DungeonWorld.OpenChests;
                DungeonWorld.OpenChests = null;
                foreach (DungeonChest h in halves) if (h.shut != null) h.shut();
            }
            closedFrame = Time.frameCount;
            ENT_Player p = ENT_Player.playerObject;
            // ReturnLoose sits in a try so the camera flag and cursor are restored even when it
            // throws. The cursor is left free inside the dungeon and locked elsewhere.
            try { MinerInv.ReturnLoose(); }
            catch (Exception e) { Plugin.Log.LogError("[mcinv] close: " + e); }   // the screen still gives up the lock and the cursor
            if (p != null) CamLocked(p) = camWasLocked;
            CL_GameManager.showCursor = cursorWasShown;
            Cursor.lockState = Dungeon.Active ? CursorLockMode.None : CursorLockMode.Locked;
            MCSave.MarkDirty();
        }

        // ======================================================================
        // Slot mapping
        // ======================================================================
        // The crafting grid's first slot in the case.

        int GridStart { get { return 41; } }

        // ======================================================================
        // Recipe result
        // ======================================================================
        // Whether anything the result depends on has changed since it was worked
        // out, keeping the seen look when asked.
        bool ResultLook(bool keep)
        {
            // Reports a change of screen, grid width, cutter selection, recipe table (by
            // reference) or any of the nine grid tops, compared by reference and unit count. With
            // keep true it also stores the current values as the new snapshot.
            bool moved = screen != resultScreen || gridW != resultGridW || resultCut != cutSel
                       || !ReferenceEquals(MCData.Crafting, resultRecipes);
            for (int i = 0; i < GridCells; i++)
            {
                var lst = MinerInv.Slots[GridStart + i];
                Item it = lst.Count > 0 ? lst[0] : null;
                int n = it != null ? MinerInv.Count(lst) : 0;
                if (!ReferenceEquals(it, resultOf[i]) || n != resultCount[i]) moved = true;
                if (keep) { resultOf[i] = it; resultCount[i] = n; }
            }
            if (keep)
            {
                resultScreen = screen;
                resultGridW = gridW;
                resultCut = cutSel;
                resultRecipes = MCData.Crafting;
            }
            return moved;
        }

        void UpdateResult()
        {
            // Stores the snapshot first, so Update's next ResultLook(false) compares against what
            // this pass used.
            ResultLook(true);
            recipe = null;

            // The cutter's match is one input against the clicked option.
            if (screen == ScreenKind.Stonecutter)
            {
                // The cutter's recipe is built from the selected option's result and count; with
                // no valid selection it stays null.
                UpdateCuts();
                if (cutSel >= 0 && cutSel < cuts.Count)
                    recipe = new MCRecipe { id = "stonecutting", result = cuts[cutSel].result,
                                            count = cuts[cutSel].count };
                return;
            }

            if (screen == ScreenKind.Smithing)
            {
                // Smithing needs a template, a netherite addition and a base with a known upgrade;
                // missing any of them leaves recipe null.
                Item t = Top(MinerInv.Slots[SmithTemplate]), b = Top(MinerInv.Slots[SmithBase]),
                     a = Top(MinerInv.Slots[SmithAddition]);
                string up = SmithingTemplate.Is(t) && SmithingTemplate.IsNetherite(a) ? SmithingTemplate.UpgradeOf(b) : null;
                if (up != null) recipe = new MCRecipe { id = "smithing", result = up, count = 1 };
                return;
            }
            // Other screens have no result, so recipe stays null.
            if (screen != ScreenKind.Inventory && screen != ScreenKind.Crafting) return;
            int w = gridW;
            // The 2x2 and 3x3 id arrays are allocated once and reused; they are cleared each time
            // because empty cells must read null for the match.
            string[] ids = w == 2 ? (gridIds2 ?? (gridIds2 = new string[4]))
                         : w == 3 ? (gridIds3 ?? (gridIds3 = new string[9])) : new string[w * w];
            Array.Clear(ids, 0, ids.Length);
            bool any = false;
            for (int i = 0; i < w * w; i++)
            {
                var lst = MinerInv.Slots[GridStart + i];
                if (lst.Count == 0) continue;
                string id = MCItems.IdOf(lst[0]) ?? MinerSalvage.IdOf(lst[0]);
                if (id == null) return;   // an item the book does not name: no result
                ids[i] = id;
                any = true;
            }
            // Repair is tried only when no recipe matched and the grid is not empty.
            if (any) recipe = MCRecipes.Match(ids, w, w);
            if (recipe == null && any) TryRepair();
        }

        // Two of the same worn tool, one each in the grid, mend into one.
        void TryRepair()
        {
            // Needs exactly two occupied cells each holding one unit: a stack of two returns at
            // once, and a third occupied cell returns because b is already set.
            repairPreview = null;
            Item a = null, b = null;
            for (int i = 0; i < gridW * gridW; i++)
            {
                List<Item> s = MinerInv.Slots[GridStart + i];
                if (s.Count == 0) continue;
                if (MinerInv.Count(s) != 1 || b != null) return;
                if (a == null) a = s[0]; else b = s[0];
            }
            Item made = Repaired(a, b);
            if (made == null) return;
            repairPreview = made;
            recipe = new MCRecipe { id = RepairId, result = MCItems.IdOf(a), count = 1 };
        }

        static Item Repaired(Item a, Item b)
        {
            string id = MCItems.IdOf(a);
            // Both ids must match, and tridents and corrupt-tier pickaxes are refused.
            if (id == null || id != MCItems.IdOf(b) || Trident.Is(a) || MinerPickaxe.TierOf(a)?.corrupt == true) return null;
            (float rem, float max)? da = MinerItems.Durability(a);
            (float rem, float max)? db = MinerItems.Durability(b);
            if (da == null || db == null) return null;
            Item made = MCItems.Create(id, 1);
            if (made == null) return null;
            float cap = da.Value.max;
            // Minecraft: the pair's remaining durability plus five percent of
            // one tool's durability.
            float uses = Mathf.Min(cap, da.Value.rem + db.Value.rem + cap * .05f);
            if (MinerPickaxe.TierOf(made) != null) MinerPickaxe.SetUses(made, uses);
            else made.SetFirstDataStringsofType("mcdur", uses.ToString("0.###", CultureInfo.InvariantCulture));
            // A curse on either input gives the result binding_curse.
            if (Enchants.Cursed(a) || Enchants.Cursed(b)) Enchants.Add(made, "binding_curse");
            // A bound tool passes its binding on to the mended one.
            if (a.HasTag("hnr_bound") || b.HasTag("hnr_bound")) EnderChest.Bind(made);
            return made;
        }

        Item Preview()
        {
            // The smithing preview wins; otherwise only a repair has a preview item, and plain
            // recipes show none.
            return SmithPreview() ?? (recipe?.id == RepairId ? repairPreview : null);
        }

        Item ResultItem()
        {
            // Returns the prefab's own item data, used as a prototype for comparison and stack
            // size; it is not a new item.
            if (recipe == null) return null;
            var prefab = MCItems.PrefabOf(recipe.result);
            return prefab != null ? prefab.itemData : null;
        }

        Item SmithPreview()
        {
            if (screen != ScreenKind.Smithing || recipe == null) return null;
            Item b = Top(MinerInv.Slots[SmithBase]);
            if (b == null) return null;
            // Data and tags are joined into a key, so a change inside the same base object also
            // re-makes the preview.
            string key = string.Join("|", b.data ?? new List<string>()) + "#" + string.Join("|", b.itemTags ?? new List<string>());
            if (!ReferenceEquals(b, smithPreviewOf) || key != smithPreviewData)
            { smithPreviewOf = b; smithPreviewData = key; smithPreview = SmithingTemplate.Upgrade(b); }
            return smithPreview;   // cached: a still frame must not re-make the same preview every time
        }

        Item CraftOnce()
        {
            if (recipe == null) return null;
            // A repair hands over the cached preview item itself and then clears the cache, so the
            // same object is never given out twice.
            Item made = recipe.id == RepairId
                ? repairPreview
                : MCItems.Create(recipe.result, recipe.count);
            if (made == null) return null;
            repairPreview = null;
            if (screen == ScreenKind.Stonecutter)
            {
                // The clicked option's single input pays for the piece.
                UseOne(MinerInv.Slots[41]);
                PlayCut();
                UpdateResult();
                return made;
            }
            // Every occupied grid cell loses one unit, whatever the recipe's shape; a cell at one
            // unit is cleared and its item discarded. UpdateResult then recomputes, so a loop of
            // crafts stops once the grid no longer matches.
            for (int i = 0; i < gridW * gridW; i++)
            {
                var lst = MinerInv.Slots[GridStart + i];
                if (lst.Count == 0) continue;
                Item it = lst[0];
                int left = MinerInv.Count(it) - 1;
                if (left <= 0) { lst.Clear(); MinerInv.Discard(it); }
                else MCItems.SetCount(it, left);
            }
            UpdateResult();
            return made;
        }

        // ======================================================================
        // GUI scaling and events
        // ======================================================================
        void ComputeScale()
        {
            // One GUI pixel is this many screen pixels: one step below the
            // largest scale that still fits 320x240.
            int want = 1;
            while (Screen.width / (want + 1) >= 320 && Screen.height / (want + 1) >= 240) want++;
            // Example 1920x1080: want climbs to 4 (480x270 fits, 384x216 does not), scale becomes
            // 3, W 640 and H 360, and the 176x166 panel sits at leftPos 232 and topPos 97.
            scale = Mathf.Max(1, want - 1);
            hudScale = scale;
            HudScaleNow = hudScale;
            hudW = Mathf.Floor((float)Screen.width / hudScale);
            hudH = Mathf.Floor((float)Screen.height / hudScale);
            W = Mathf.Floor((float)Screen.width / scale);
            H = Mathf.Floor((float)Screen.height / scale);
            mx = Input.mousePosition.x / scale;
            my = (Screen.height - Input.mousePosition.y) / scale;
            leftPos = ((int)W - imageW) / 2;
            topPos = ((int)H - imageH) / 2;
        }

        void OnGUI()
        {
            // Nothing is drawn while the inventory is inactive or KingDeath is active.
            if (!MinerInv.Active || KingDeath.Active) return;
            GUI.depth = -1000;   // above console panel
            ComputeScale();
            Matrix4x4 saved = GUI.matrix;
            // From here on everything is drawn in GUI pixels; the finally block restores the saved
            // matrix even if drawing throws.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));

            Event e = Event.current;
            try
            {
                if (Open)
                {
                    hovered = FindSlot(mx, my);
                    // Moving onto another slot drops the bundle's wheel selection.
                    if (hovered != bundleHover)
                    {
                        bundleHover = hovered;
                        RelicBundle.Selected = -1;
                    }
                    // Each mouse event is marked used, so other GUI handlers do not see it.
                    if (e.type == EventType.MouseDown) { MouseClicked(e.button); e.Use(); }
                    else if (e.type == EventType.MouseDrag) { MouseDragged(e.button); e.Use(); }
                    else if (e.type == EventType.MouseUp) { MouseReleased(e.button); e.Use(); }
                    else if (e.type == EventType.ScrollWheel)
                    {
                        if (hovered >= 0 && Stack(hovered).Count > 0
                            && RelicBundle.Is(Stack(hovered)[0]) && e.delta.y != 0)
                        {
                            // The wheel turns the bundle's selection over its contents.
                            int n = RelicBundle.Contents(Stack(hovered)[0]).Count;
                            if (n > 0)
                            {
                                // The wheel downward steps forward: with none selected the first
                                // turn picks the first or last entry, otherwise it wraps; with 3
                                // entries, from 2 a step of +1 gives 0.
                                int step = e.delta.y > 0 ? 1 : -1;
                                RelicBundle.Selected = RelicBundle.Selected < 0
                                    ? (step > 0 ? 0 : n - 1)
                                    : ((RelicBundle.Selected + step) % n + n) % n;
                            }
                            e.Use();
                            return;
                        }
                        // The stonecutter's list scrolls a row at a time.
                        if (screen == ScreenKind.Stonecutter && CutScrollActive() && e.delta.y != 0)
                        {
                            // Each notch moves 1/offscreen rows and cutStart snaps to a row start:
                            // with 20 cuts there are 5 rows and 2 offscreen, so scroll 0.5 gives
                            // row 1 and cutStart 4.
                            cutScroll = Mathf.Clamp01(cutScroll + Mathf.Sign(e.delta.y) / CutOffscreenRows());
                            cutStart = (int)(cutScroll * CutOffscreenRows() + 0.5f) * 4;
                        }
                        e.Use();
                    }
                    else if (e.type == EventType.KeyDown && e.keyCode != KeyCode.None)
                        KeyPressed(e.keyCode, e.control);
                }
                if (e.type == EventType.Repaint)
                {
                    // The HUD, unless the game is paused with no screen open.
                    if ((CL_GameManager.gMan == null || !CL_GameManager.gMan.isPaused) || Open)
                    {
                        GUI.matrix = Matrix4x4.Scale(new Vector3(hudScale, hudScale, 1f));
                        DrawHotbar();
                        MCSurvival.DrawHud(hudW, hudH);
                        CombatFatigue.DrawHud(hudW, hudH);
                        MCChat.Draw(hudW, hudH);
                        TridentLoyalty.DrawMarker(hudW, hudH, hudScale);
                        EleanorWeather.DrawHud(hudW, hudH);
                        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
                    }
                    if (Open) DrawScreen();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[mcinv] gui: " + ex);
            }
            finally
            {
                GUI.matrix = saved;
            }
        }

        // The item list a slot answers for, or nothing where a screen has none.

        List<Item> Stack(int k) { return menu[k].get != null ? menu[k].get() : noItems; }

        // The stock hotbar: hotbar.png is the 182x22 strip; hotbar_offhand_left.png
        // holds the off-hand slot drawn to its left. The item is 16x16 on the game's
        // own 3px margin.

        void DrawHotbar()
        {
            // The 182-pixel strip is centred on cx. The selection frame is 24x23 and starts one
            // pixel up and left of its cell, with cells every 20 pixels: selection 3 puts it at cx
            // - 92 + 60.
            int cx = (int)hudW / 2;
            float y = hudH;
            MCAssets.Blit(hotbarTex, cx - 91, y - 22, 0, 0, 182, 22);
            bool pair = ThingArms.ItemPairs;
            Color tinted = GUI.color;
            if (pair)   // the hotbar's other cell lit in its own hand's tint
            {
                GUI.color = OtherPairTint;
                MCAssets.Blit(selTex, cx - 91 - 1 + MinerInv.OtherSelected * 20, y - 22 - 1, 0, 0, 24, 23);
                GUI.color = tinted;
            }
            MCAssets.Blit(selTex, cx - 91 - 1 + MinerInv.Selected * 20, y - 22 - 1, 0, 0, 24, 23);
            var off = MinerInv.Slots[40];
            bool lefty = HNRSettings.LeftHanded && offRightTex != null;
            // Left-handed sockets stack rightward from the strip's right edge, otherwise leftward
            // from its left edge, 29 pixels apart; with pairs and Set 1 the offhand takes the
            // outer socket and the paired hand the inner one.
            float OffX(int step) { return lefty ? cx + 91 + step * 29 : cx - 91 - 29 - step * 29; }
            var paired = pair ? MinerInv.Slots[50] : null;
            int pickSub = pair && ThingArms.Set == 1 ? 1 : 0;
            int offSub = 1 - pickSub;
            if (off.Count > 0) MCAssets.Blit(lefty ? offRightTex : offTex, OffX(pickSub), y - 23, 0, 0, 29, 24);
            if (paired != null && paired.Count > 0)   // the paired hand's socket, tinted
            {
                GUI.color = OtherPairTint;
                MCAssets.Blit(lefty ? offRightTex : offTex, OffX(offSub), y - 23, 0, 0, 29, 24);
                GUI.color = tinted;
            }
            // Items sit 3 pixels in from each cell's edge; pop indices 9 and 10 are the offhand
            // and the paired hand, matching TrackPops.
            for (int i = 0; i < 9; i++) DrawHotbarStack(i, MinerInv.Slots[i], cx - 90 + i * 20 + 2, y - 16 - 3);
            if (off.Count > 0) DrawHotbarStack(9, off, OffX(pickSub) + (lefty ? 10 : 3), y - 16 - 3);
            if (paired != null && paired.Count > 0) DrawHotbarStack(10, paired, OffX(offSub) + (lefty ? 10 : 3), y - 16 - 3);
            Drowned.DrawSlot(cx, y);
            Abilities.DrawSlot(cx, y);
            Abilities.DrawScreen(cx * 2f, y);
            // nameTime counts down from 2 s. The alpha is nameTime times 20 x 256 / 10 / 255,
            // about 2.01 times nameTime, so it is full until the last half second: at 0.25 s left
            // it is about 0.5. The name is hidden while a screen is open and raised 8 pixels while
            // WitheromeoBar shows.
            float nameTime = 2f - (Time.unscaledTime - nameShownAt);
            var curStack = MinerInv.Slots[MinerInv.Selected];
            if (nameTime > 0 && curStack.Count > 0 && !Open)
            {
                string nm = MinerItems.Name(curStack[0]);
                float ntAlpha = Mathf.Clamp01(nameTime * 20 * 256 / 10 / 255);
                if (ntAlpha > 0.02f)
                {
                    int w = MCFont.Width(nm);
                    MCFont.Draw(nm, ((int)hudW - w) / 2, (int)(y - 59 + 7 - (WitheromeoBar.On(ENT_Player.playerObject) ? 8 : 0)),
                                new Color(1f, 1f, 1f, ntAlpha), true);
                }
            }
        }

        // The hotbar pop: a cell whose stack grows, or fills from empty, pops
        // for a moment.
        readonly int[] hotCount = new int[11];   // hotbar 0..8, then the offhand and the paired hand
        readonly Item[] hotItem = new Item[11];
        readonly float[] popUntil = new float[11];
        bool hotSeen;

        void TrackPops()
        {
            for (int a = 0; a < 11; a++)
            {
                // Pop indices 0 to 8 are the hotbar, 9 the offhand (Slots 40) and 10 Slots 50.
                int slot = a < 9 ? a : (a == 9 ? 40 : 50);
                var lst = MinerInv.Slots[slot];
                int n = MinerInv.Count(lst);
                Item top = lst.Count > 0 ? lst[0] : null;
                // While the screen is open a slot's stack only changes because
                // the player is shuffling: no pop then.
                if (hotSeen && !Open && n > 0 && (n > hotCount[a] || (!ReferenceEquals(top, hotItem[a]) && hotItem[a] == null)))
                    popUntil[a] = Time.unscaledTime + 0.25f;
                hotCount[a] = n;
                hotItem[a] = top;
            }
            hotSeen = true;
        }

        // One hotbar cell: the stack's 16px item, its durability bar, the count,
        // and the pop when the stack just arrived.

        void DrawHotbarStack(int index, List<Item> stack, float x, float y)
        {
            if (stack == null || stack.Count == 0) return;
            // t runs from 5 down to 0 over the last 0.05 s of the pop. The matrix applies only to
            // the icon: at t 5, scale is 2, width is halved and height is 1.5 times, around the
            // point (x + 8, y + 12).
            float t = (popUntil[index] - Time.unscaledTime) / 0.05f;
            if (t <= 0f) { DrawStack(stack, x, y, null); return; }   // the common case: no matrix cost
            Item item = stack[0];
            float scale = 1f + t / 5f;
            Matrix4x4 saved = GUI.matrix;
            Vector3 around = new Vector3(x + 8, y + 12, 0);
            GUI.matrix = saved * Matrix4x4.Translate(around)
                               * Matrix4x4.Scale(new Vector3(1f / scale, (scale + 1f) / 2f, 1f))
                               * Matrix4x4.Translate(-around);
            Texture2D icon = MinerItems.Icon(item);
            if (icon != null) MCAssets.Blit(icon, x, y, 16, 16);
            GUI.matrix = saved;   // the count and the bar do not bounce, as in the game
            DrawIcon(null, x, y, MinerInv.Count(stack), MinerItems.Durability(item), null);
            ItemCooldowns.Draw(item, x, y);
        }

        // An item cell: the icon filling the 16px cell, then the durability bar
        // and the count, drawn the way the game's hotbar draws them.

        static void DrawIcon(Texture2D icon, float x, float y, int count, (float rem, float max)? dur, string countOverride)
        {
            if (icon != null) MCAssets.Blit(icon, x, y, 16, 16);
            // The bar shows only on damaged items; its width is 13 times the remaining share and
            // its hue a third of it, from red when worn out to green when new. At 0.3 remaining
            // the bar is 4 pixels wide with hue 0.1.
            if (dur != null && dur.Value.rem < dur.Value.max)
            {
                float frac = Mathf.Clamp01(dur.Value.rem / dur.Value.max);
                int w = Mathf.RoundToInt(13 * frac);
                // The game's bar: a black 13x2 with the coloured share of what
                // remains on top.
                MCAssets.Fill(x + 2, y + 13, 13, 2, Color.black);
                MCAssets.Fill(x + 2, y + 13, w, 1, Color.HSVToRGB(frac / 3f, 1f, 1f));
            }
            string num = countOverride ?? (count > 1 ? MCFont.Num(count) : null);
            if (num != null)
            {
                // A count may carry the yellow colour code: drawn yellow, without the code.
                Color copt = num.Length >= 2 && num[0] == '§' && num[1] == 'e' ? new Color(1f, 1f, .33f) : Color.white;
                if (num.IndexOf('§') >= 0) num = num.Replace("§e", "");
                MCFont.Draw(num, x + 19 - 2 - MCFont.Width(num), y + 6 + 3, copt, true);
            }
        }

        // The same icon/count/durability cell, for the screens' grid and player
        // slots.

        static void DrawStack(List<Item> stack, float x, float y, string countOverride)
        {
            // Cooldown overlays are drawn after the count and bar, so they sit on top.
            if (stack == null || stack.Count == 0) return;
            Item item = stack[0];
            DrawIcon(MinerItems.Icon(item), x, y, MinerInv.Count(stack), MinerItems.Durability(item), countOverride);
            ItemCooldowns.Draw(item, x, y);
        }

        // The nest's stage images, loaded once each.
        Texture2D NestTex(int f)
        {
            // Each stage file is loaded on first use; a null result stays unset and is loaded
            // again on the next call.
            if (nestTex[f] == null)
                nestTex[f] = MinerPickaxe.Load(Path.Combine(Endermite.Dir,
                                                            "nest_" + f + ".png"));
            return nestTex[f];
        }

        void DrawNest(float x, float y)
        {
            float t = Time.unscaledTime;
            // The stage is Progress times 5, floored and held to 0..4, or 5 when full: Progress
            // 0.62 gives 3. A change after the first draw starts a 0.3 s damped bounce.
            int k = EndRot.Full ? 5 : Mathf.Clamp(Mathf.FloorToInt(EndRot.Progress * 5f), 0, 4);
            if (k != nestShown)
            {
                if (nestShown >= 0) nestStepAt = t;
                nestShown = k;
            }
            Texture2D tx = NestTex(k);
            if (tx == null) return;
            // The nest's shivering: stretch x, squash y.
            float sx = 1f, sy = 1f;
            // A full nest shivers slower and less than a growing one. The image is scaled about
            // its bottom centre, at x + 8 and y + 16.
            float shiver = EndRot.Full ? 0.015f * Mathf.Sin(t * 1.1f)
                                       : 0.035f * Mathf.Sin(t * 2.4f);
            sx += shiver; sy -= shiver;
            float since = t - nestStepAt;
            if (since < 0.3f) { float s = Mathf.Exp(-since * 12f) * Mathf.Sin(since * 30f) * 0.12f; sx += s; sy += s; }
            float since2 = t - EndRot.LastBirth;
            if (since2 < 0.6f) { float s2 = Mathf.Exp(-since2 * 7f) * Mathf.Sin(since2 * 22f) * 0.3f; sx += s2; sy -= s2; }
            float bw = 16 * sx, bh = 16 * sy;
            MCAssets.Blit(tx, x + 8 - bw / 2f, y + 16 - bh, bw, bh);
            // Specks burst out of it when one is born.
            Color egg = new Color(0.86f, 0.5f, 1f, 1f);
            if (since2 < 0.7f)
                for (int i = 0; i < 7; i++)
                {
                    // Seven specks at angles i times 2.39 radians spread from 3 to 11 pixels out,
                    // rise 10 pixels and fade as 1 - k2 squared over 0.7 s.
                    float a = i * 2.39f % (2f * Mathf.PI), k2 = since2 / 0.7f;
                    float px = x + 8 + Mathf.Cos(a) * (3 + 8 * k2);
                    float py = y + 9 - 10 * k2 + Mathf.Sin(a) * 3 * k2;
                    MCAssets.Fill(Mathf.Floor(px), Mathf.Floor(py), 1, 1, new Color(egg.r, egg.g, egg.b, 1 - k2 * k2));
                }
            // And drift up one after another while it grows.
            if (!EndRot.Full && k > 0)
            {
                // One speck every 0.9 s; i2 times 7919 mod 11 gives each one a column 0 to 10
                // pixels in, and it rises 9 pixels while fading.
                float period = t / 0.9f, ph = period - Mathf.Floor(period);
                int i2 = Mathf.FloorToInt(period);
                float px = x + 3 + (i2 * 7919 % 11), py = y + 11 - 9 * ph;
                MCAssets.Fill(Mathf.Floor(px), Mathf.Floor(py), 1, 1, new Color(egg.r, egg.g, egg.b, (1 - ph) * 0.8f));
            }
        }

        // A newborn travels from the nest to its cell, growing as it goes.
        void DrawNewborn(Item it, float x, float y, int at)
        {
            // Over 0.4 s a cubic ease-out carries the icon from the panel point (80, 35) to its
            // cell, lifted up to 4 pixels at mid-flight: at half time the ease is 0.875. The size
            // overshoots and settles through the damped cosine.
            float since = Mathf.Clamp01((Time.unscaledTime - EndRot.BornAt[at]) / 0.4f);
            float e = 1 - (1 - since) * (1 - since) * (1 - since);
            float startX = leftPos + 80, startY = topPos + 35;
            float nx = Mathf.Lerp(startX, x, e), ny = Mathf.Lerp(startY, y, e) - Mathf.Sin(since * Mathf.PI) * 4;
            float appear = 1 - Mathf.Exp(-since * 7) * Mathf.Cos(since * 11f);
            Texture2D icon = MinerItems.Icon(it);
            if (icon != null && appear > 0.02f)
                MCAssets.Blit(icon, nx + 8 - 8 * appear, ny + 8 - 8 * appear, 16 * appear, 16 * appear);
        }

        // The hints drawn in empty smithing slots; the base slot cycles
        // through the kinds it takes.
        static Texture2D Ghost(Role r)
        {
            // The base hint changes every 1.5 s, cycling through the ten file names built below.
            if (r == Role.Template) return MCData.Gui("slot_smithing_template_netherite_upgrade.png");
            if (r == Role.Addition) return MCData.Gui("slot_ingot.png");
            if (r == Role.Base) return MCData.Gui(BaseGhostFiles[(int)(Time.unscaledTime / 1.5f) % BaseGhostFiles.Length]);
            return null;
        }
        static readonly string[] BaseGhosts = { "helmet", "sword", "chestplate", "pickaxe",
                                                "leggings", "axe", "boots", "hoe", "shovel", "spear" };
        static readonly string[] BaseGhostFiles = Array.ConvertAll(BaseGhosts, g => "slot_" + g + ".png");

        readonly List<(string, Color)> effLines = new List<(string, Color)>();

        void EffectTooltip(MCEffect e)
        {
            // A negative tick count shows the infinity line, which MCEffects.Infinite draws and
            // which is counted as 8 pixels wide.
            int ticks = MCEffects.TicksLeft(e);
            var all = effLines;
            all.Clear();
            all.Add((e.name, Color.white));
            all.Add(ticks >= 0 ? (MCEffects.Duration(ticks), MCAssets.Argb(0xFF7F7F7F)) : ("∞", MCAssets.Argb(0xFF7F7F7F)));
            foreach (string a in e.about) all.Add((a, e.harmful ? MCAssets.Argb(0xFFFF5555) : MCAssets.Argb(0xFF5555FF)));
            int w = 0;
            foreach (var l in all) w = Mathf.Max(w, l.Item1 == "∞" ? 8 : MCFont.Width(l.Item1));
            int h = 10 + (all.Count - 1) * 10;
            // The tip sits 12 pixels right of and above the pointer; past the right edge it flips
            // to the pointer's left, kept at least 4 pixels in, and past the bottom it moves up.
            float x = mx + 12, y = my - 12;
            if (x + w > W) x = Mathf.Max(mx - 24 - w, 4);
            if (y + h + 3 > H) y = H - h - 3;
            TooltipBackground(x, y, w, h);
            float py = y;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].Item1 == "∞") MCEffects.Infinite(x, py, all[i].Item2);
                else MCFont.Draw(all[i].Item1, x, py, all[i].Item2, true);
                py += i == 0 ? 12 : 10;
            }
        }

        readonly List<string> tipLines = new List<string>();
        readonly List<Color> tipColours = new List<Color>();
        static readonly List<(string, Color)> NoLines = new List<(string, Color)>();

        void DrawTooltip(string name, (float rem, float max)? dur, Color? nameColour = null,
                         List<(string text, Color col)> lore = null, Item item = null,
                         List<(string, Color)> loreMore = null)
        {
            var lines = tipLines;
            var cols = tipColours;
            lines.Clear(); cols.Clear();
            lines.Add(name); cols.Add(nameColour ?? Color.white);
            // Shift swaps the lore for its longer form and shows the attributes.
            bool shift = ShiftDown();
            // Shift swaps in the long lore and the attribute lines; without Shift a grey hint
            // stands in whenever either exists.
            var lr = shift && loreMore != null ? loreMore : lore;
            if (lr != null) foreach (var (text, col) in lr) { lines.Add(text); cols.Add(col); }
            if (dur != null && !Endermite.Is(item))   // no durability line for it
            {
                lines.Add("Durability: " + MinerPickaxe.Fmt(dur.Value.rem) + " / " + MinerPickaxe.Fmt(dur.Value.max));
                cols.Add(Color.white);
            }
            var attrs = MinerItems.Attributes(item);
            // With more to show, the hint stands in for it until Shift is down.
            bool more = attrs != null || loreMore != null;
            if (more && !shift) { lines.Add("Hold Shift for more info"); cols.Add(MCAssets.Argb(0xFF555555)); }
            else if (attrs != null) foreach (var (text, col) in attrs) { lines.Add(text); cols.Add(col); }

            int w = 0;
            foreach (string l in lines) w = Mathf.Max(w, MCFont.Width(l));
            // The width also counts the lines hidden behind Shift, so the tip does not change
            // width when Shift is pressed.
            if (more)
            {
                w = Mathf.Max(w, MCFont.Width("Hold Shift for more info"));
                foreach (var (text, c) in attrs ?? NoLines) w = Mathf.Max(w, MCFont.Width(text));
                foreach (var (text, c) in loreMore ?? NoLines) w = Mathf.Max(w, MCFont.Width(text));
            }
            // One line is 8 pixels tall; every extra line adds 10, and the first line is followed
            // by a 2-pixel gap when drawn.
            int h = lines.Count == 1 ? 8 : 10 + (lines.Count - 1) * 10;
            bool cards = RelicBundle.Is(item);
            int stats = h;
            // A bundle's panel goes 4 pixels below the text lines, widening the tip to fit it.
            if (cards)
            {
                w = Mathf.Max(w, (int)RelicBundle.PanelWidth, MCFont.Width("Can hold a mixed stack of items"));
                h += 4 + Mathf.CeilToInt(RelicBundle.PanelHeight(item));
            }

            float x = mx + 12, y = my - 12;
            if (x + w > W) x = Mathf.Max(mx - 24 - w, 4);
            if (y + h + 3 > H) y = H - h - 3;
            TooltipBackground(x, y, w, h);
            float py = y;
            for (int i = 0; i < lines.Count; i++)
            {
                MCFont.Draw(lines[i], x, py, cols[i], true);
                py += i == 0 ? 12 : 10;
            }
            if (cards)
            {
                RelicBundle.DrawPanel(item, x, y + stats + 4, (it, ix, iy) =>
                    DrawIcon(MinerItems.Icon(it), ix, iy, MinerInv.Count(it),
                             MinerItems.Durability(it), null));
            }
        }

        // Minecraft's tooltip chrome: a dark purple frame over a deep gradient.
        internal static void TooltipBackground(float x, float y, float w, float h)
        {
            Color border = MCAssets.Argb(0xF0100010);
            Color top = MCAssets.Argb(0x505000FF);
            Color bot = MCAssets.Argb(0x5028007F);
            // The box grows 3 pixels on each side of the text; the 1-pixel strips above, below and
            // beside it leave the corners unfilled.
            float tx = x - 3, ty = y - 3, tw = w + 6, th = h + 6;
            MCAssets.Fill(tx, ty - 1, tw, 1, border);
            MCAssets.Fill(tx, ty + th, tw, 1, border);
            MCAssets.Fill(tx, ty, tw, th, border);
            MCAssets.Fill(tx - 1, ty, 1, th, border);
            MCAssets.Fill(tx + tw, ty, 1, th, border);
            // The two 1px gradient strips the game blends top to bottom.
            float grad1 = ty + 1;
            float grad2 = th - 2;
            // The gradient edges run down both inner side columns, then the top and bottom inner
            // rows are drawn in the two end colours.
            for (int i = 0; i < grad2 - 2; i++)
            {
                Color c = Color.Lerp(top, bot, i / Mathf.Max(1f, grad2 - 3));
                MCAssets.Fill(tx, grad1 + i, 1, 1, c);
                MCAssets.Fill(tx + tw - 1, grad1 + i, 1, 1, c);
            }
            MCAssets.Fill(tx, grad1 - 1, tw, 1, top);
            MCAssets.Fill(tx, grad1 - 1 + grad2 - 1, tw, 1, bot);
        }

        int FindSlot(float x, float y)
        {
            // Each hit box is 18x18, one pixel around the 16-pixel icon; the first match in menu
            // order wins.
            for (int k = 0; k < menu.Count; k++)
                if (x >= leftPos + menu[k].x - 1 && x < leftPos + menu[k].x + 16 + 1 &&
                    y >= topPos + menu[k].y - 1 && y < topPos + menu[k].y + 16 + 1)
                    return k;
            return -1;
        }

        bool ClickedOutside(float x, float y)
        {
            // Outside means past the panel's box, whether or not a slot lies there.
            return x < leftPos || y < topPos || x >= leftPos + imageW || y >= topPos + imageH;
        }

        static bool ShiftDown() { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); }

        // Dragging moves the stonecutter's scroller, or paints a quick craft
        // across the slots.

        void MouseDragged(int button)
        {
            if (cutScrolling && screen == ScreenKind.Stonecutter)
            {
                // The scroller's track is 54 pixels with a 15-pixel button; the pointer is kept at
                // its centre, so my at y0 + 7.5 gives 0 and y0 + 46.5 gives 1.
                float y0 = topPos + 14, y1 = y0 + 54;   // the scroller's track
                cutScroll = Mathf.Clamp01((my - y0 - 7.5f) / (y1 - y0 - 15f));
                cutStart = (int)(cutScroll * CutOffscreenRows() + 0.5f) * 4;
                return;
            }
            int slot = hovered;
            var carried = MinerInv.Carried;
            if (!isQuickCrafting || slot < 0 || carried.Count <= 0) return;
            // A slot joins the drag only while the carried stack has more units than slots painted
            // (or in full-stack mode), the slot accepts the kind, and it is new.
            if (MinerInv.Count(carried) > qcSlots.Count || qcType == 2)
                if (CanQuickReplace(slot, carried, true) && MayPlace(slot, carried) && !qcSlots.Contains(slot))
                {
                    qcSlots.Add(slot);
                    RecalculateQuickCraftRemaining();
                }
        }

        void MouseReleased(int button)
        {
            cutScrolling = false;
            int slot = hovered;
            // -999 stands for a release outside the panel and over no slot; DoClick throws the
            // carried stack there.
            bool isOutside = ClickedOutside(mx, my) && slot < 0;
            int slotIndex = slot >= 0 ? slot : -1;
            if (isOutside) slotIndex = -999;

            // A double click picks up everything of the same kind
            if (doubleclick && slot >= 0 && button == 0 && CanTakeForPickAll(slot))
            {
                if (ShiftDown())
                {
                    if (lastQuickMoved != null)
                        for (int a = 0; a < menu.Count; a++)
                            if (Stack(a).Count > 0 && SameInventory(a, slot) && MinerItems.SameStack(Stack(a)[0], lastQuickMoved))
                                SlotClicked(a, button, Click.QuickMove);
                }
                else
                {
                    SlotClicked(slot, button, Click.PickupAll);
                }
                doubleclick = false;
                lastClickTime = 0f;
                isQuickCrafting = false;
                return;
            }
            // End quick craft if button was changed midway through
            if (isQuickCrafting && qcButton != button)
            {
                isQuickCrafting = false;
                qcSlots.Clear();
                skipNextRelease = true;
                return;
            }
            if (skipNextRelease)
            {
                skipNextRelease = false;
                return;
            }

            if (isQuickCrafting && qcSlots.Count > 0)
            {
                // A painted drag is replayed as start, one add per slot, and end, each through
                // SlotClicked so every step is followed by AfterClick.
                SlotClicked(-999, QuickcraftMask(0, qcType), Click.QuickCraft);
                foreach (int s in qcSlots.ToArray())
                    SlotClicked(s, QuickcraftMask(1, qcType), Click.QuickCraft);
                SlotClicked(-999, QuickcraftMask(2, qcType), Click.QuickCraft);
            }
            else if (MinerInv.Carried.Count > 0)
            {
                // A Shift release over a slot quick-moves that slot, remembering its item for a
                // later Shift double click.
                bool shouldCopyThingItem = slotIndex != -999 && ShiftDown();
                if (shouldCopyThingItem)
                    lastQuickMoved = slot >= 0 && Stack(slot).Count > 0 ? Stack(slot)[0] : null;
                SlotClicked(slotIndex, button, shouldCopyThingItem ? Click.QuickMove : Click.Pickup);
            }
            // An empty cursor clears the click time, so the next click cannot count as a double
            // click.
            if (MinerInv.Carried.Count == 0)
                lastClickTime = 0f;
            isQuickCrafting = false;
        }

        void KeyPressed(KeyCode key, bool ctrl)
        {
            // Swap keys act only with nothing carried: the swap key trades with the offhand,
            // except one-armed, and keys 1 to 9 trade with hotbar 0 to 8.
            if (MinerInv.Carried.Count == 0 && hovered >= 0)
            {
                if (key == HNRSettings.SwapKey)
                {
                    if (!Witheromeo.OneArmed) SlotClicked(hovered, 40, Click.Swap);
                    return;
                }
                if (key >= KeyCode.Alpha1 && key <= KeyCode.Alpha9)
                    SlotClicked(hovered, key - KeyCode.Alpha1, Click.Swap);
            }
            // Q throws one unit and Ctrl-Q the whole stack of the hovered slot.
            if (key == KeyCode.Q && hovered >= 0 && Stack(hovered).Count > 0)
                SlotClicked(hovered, ctrl ? 1 : 0, Click.Throw);
        }

        // What the carried stack will have left once the painted slots are filled.
        void RecalculateQuickCraftRemaining()
        {
            var carried = MinerInv.Carried;
            if (carried.Count == 0 || !isQuickCrafting) return;
            // Full-stack mode reports the kind's stack size instead of subtracting.
            if (qcType == 2) { qcRemainder = MinerItems.MaxStack(carried[0]); return; }
            // Example: 10 carried over three empty slots in split mode gives each floor(10/3) = 3,
            // leaving a remainder of 1.
            qcRemainder = MinerInv.Count(carried);
            foreach (int idx in qcSlots)
            {
                int sizeAt = MinerInv.Count(Stack(idx));
                int cap = MaxIn(idx, carried);
                int size = Mathf.Min(QuickCraftPlaceCount(qcSlots.Count, qcType, carried) + sizeAt, cap);
                qcRemainder -= size - sizeAt;
            }
        }

        // Slot.mayPlace: whether the carried kind belongs in this slot.

        bool MayPlace(int k, List<Item> s)
        {
            // An empty carried list fits nowhere.
            if (s.Count == 0) return false;
            var sl = menu[k];
            switch (sl.role)
            {
                case Role.Result: return false;
                case Role.Armor:
                    // The item's armour slot must equal the Slots index this slot serves, 36 to
                    // 39.
                    return !Witheromeo.OneArmed && MCItems.DefOf(s[0])?.armorSlot == sl.armor;
                case Role.BagInput: return LehBag.Takes(s[0]);
                case Role.Chest: return !EnderChest.Locked(sl.chest) && EnderChest.Takes(s[0]);
                case Role.FurnaceIn: return DungeonWorld.OpenFurnace != null && !DungeonWorld.OpenFurnace.Locked(sl.chest) && EnderChest.Takes(s[0]);
                case Role.FurnaceFuel: return DungeonWorld.OpenFurnace != null && !DungeonWorld.OpenFurnace.Locked(sl.chest) && DungeonFurnace.IsFuel(s[0]) && EnderChest.Takes(s[0]);
                case Role.FurnaceOut: return false;
                case Role.Box:
                    DungeonChest[] halves = DungeonWorld.OpenChests;
                    // The chest index is split into its half and the slot within that half, as
                    // BuildMenu numbered them.
                    return halves != null && !halves[sl.chest / 27].Locked(sl.chest % 27) && EnderChest.Takes(s[0]);
                case Role.Nest: return false;   // the terrarium's cells take nothing from the player
                case Role.Offhand: return MinerInv.Accepts(40, s[0]);
                case Role.Template: return SmithingTemplate.Is(s[0]);
                case Role.Base: return SmithingTemplate.UpgradeOf(s[0]) != null;
                case Role.Addition: return SmithingTemplate.IsNetherite(s[0]);
                default: return true;
            }
        }

        // Slot.mayPickup: a bound item stays where it is.

        bool MayPickup(int k)
        {
            var s = Stack(k);
            // An empty slot can always be clicked; only a bound top item is held in place.
            return s.Count == 0 || !KnightKit.IsBound(s[0]);
        }

        // The most a stack may hold, and the most one slot takes of it: never
        // more than 99.

        static int MaxStack(List<Item> s) { return s.Count != 0 ? MinerItems.MaxStack(s[0]) : 99; }

        int MaxIn(int k, List<Item> s)
        {
            // The cap depends only on the stack, at most 99.
            return s.Count != 0 ? Mathf.Min(99, MaxStack(s)) : 99;
        }

        static bool Same(List<Item> a, List<Item> b) { return a.Count > 0 && b.Count > 0 && MinerItems.SameStack(a[0], b[0]); }

        bool SameInventory(int a, int b)
        {
            // Grid, case and extra-hand slots are all Normal and count as one side; every other
            // role counts as the other.
            return (menu[a].role == Role.Normal) == (menu[b].role == Role.Normal);
        }

        // Result slot is never treated as container.
        bool CanTakeForPickAll(int k)
        {
            var sl = menu[k];
            // Excludes only the result slot, so the cursor never pulls from it.
            return sl.role != Role.Result;
        }

        // Whether the stack may join this slot: empty, or the same kind with room.

        bool CanQuickReplace(int k, List<Item> stack, bool ignoreCount)
        {
            // With ignoreCount true, only the slot's own count is checked against the carried
            // kind's stack size.
            List<Item> s = k >= 0 ? Stack(k) : null;
            bool empty = s == null || s.Count == 0;
            if (!empty && Same(stack, s))
                return MinerInv.Count(s) + (ignoreCount ? 0 : MinerInv.Count(stack)) <= MaxStack(stack);
            return empty;
        }

        // How much each slot receives during a drag quick craft: an even
        // split, one each, or a full stack.

        static int QuickCraftPlaceCount(int slots, int type, List<Item> stack)
        {
            // Split mode floors: 7 units over 3 slots places 2 in each.
            switch (type)
            {
                case 0: return Mathf.FloorToInt((float)MinerInv.Count(stack) / slots);
                case 1: return 1;
                case 2: return MaxStack(stack);
                default: return MinerInv.Count(stack);
            }
        }

        /// <summary>
        /// Header in bits 0-1 and type in bits 2-3: header 1 with type 2 gives 9; DoClick reads
        /// them back with &amp; 3 and &gt;&gt; 2.
        /// </summary>
        static int QuickcraftMask(int header, int type) { return (header & 3) | ((type & 3) << 2); }

        // ======================================================================
        // Click dispatch
        // ======================================================================

        void ResetQuickCraft()
        {
            mStatus = 0;
            mSlots.Clear();
        }
        void SlotClicked(int slot, int button, Click type)
        {
            // The hand tops are compared by reference before and after, so only a new non-null top
            // re-chooses its hand. A throwing click is logged and AfterClick still runs.
            Item oldSel = Top(MinerInv.Slots[MinerInv.Selected]), oldOff = Top(MinerInv.Slots[40]);
            try { DoClick(slot, button, type); }
            catch (Exception ex) { Plugin.Log.LogError("[mcinv] click: " + ex); }
            Item newSel = Top(MinerInv.Slots[MinerInv.Selected]), newOff = Top(MinerInv.Slots[40]);
            if (newSel != null && newSel != oldSel) MinerInv.Chose(MinerInv.MainId);
            if (newOff != null && newOff != oldOff) MinerInv.Chose(MinerInv.OffId);
            AfterClick();
        }

        static Item Top(List<Item> s) { return s.Count > 0 ? s[0] : null; }

        // After any click: settle the open store, retag, sync and save.

        void AfterClick()
        {
            // A sort or a return into the chest is as durable as a deposit.
            if (screen == ScreenKind.EnderChest) EnderChest.Settle();
            if (screen == ScreenKind.Furnace) DungeonWorld.OpenFurnace?.Settle();
            if (screen == ScreenKind.EndRot) EndRot.Settled();
            if (screen == ScreenKind.Chest) { SettleChests(); DungeonWorld.OpenChests?[0].changed?.Invoke(); }
            MinerInv.RetagAll();
            MinerInv.Sync();
            UpdateResult();
            MCSave.MarkDirty();
        }

        // Q: drop the whole stack (ctrl) or one item.

        void ThrowAway(List<Item> items, int n)
        {
            if (items.Count == 0) return;
            // Throws from the last item in the list; fewer units than it holds are split off,
            // otherwise the item leaves the list whole.
            Item stack = items[items.Count - 1];
            if (n < MinerInv.Count(stack)) stack = MinerInv.Split(stack, n);
            else items.Remove(stack);
            MinerInv.EnsureStored(stack);
            MinerInv.DropToWorld(stack);
        }

        // Take from the result slot: a plain click picks it up, a shift-click
        // crafts into the case.

        void TakeResult(bool toInventory)
        {
            if (recipe == null) return;
            var carried = MinerInv.Carried;

            if (screen == ScreenKind.Smithing)
            {
                // A plain click on the smithing result is refused while anything is carried, and
                // one unit of each of the three inputs is used.
                if (!toInventory && carried.Count > 0) return;   // no stacking armour on the carried stack
                Item up = SmithingTemplate.Upgrade(Top(MinerInv.Slots[SmithBase]));
                if (up == null) return;
                foreach (int slot in new[] { SmithTemplate, SmithBase, SmithAddition }) UseOne(MinerInv.Slots[slot]);
                if (toInventory)
                {
                    var one = new List<Item> { up };
                    // Shift sends the result into menu 4 to 40 from the end, so the hotbar is
                    // tried first, and drops what does not fit.
                    MoveItemStackTo(one, 4, 40, true);
                    if (one.Count > 0) { MinerInv.EnsureStored(one[0]); MinerInv.DropToWorld(one[0]); }
                }
                else carried.Add(up);
                SmithingTemplate.PlaySound();
                UpdateResult();
                return;
            }

            if (toInventory)
            {
                // Craft again while the grid pays and the case takes the result.
                for (int guard = 0; recipe != null && guard++ < 64; )
                {
                    Item made = CraftOnce();
                    if (made == null) break;
                    var one = new List<Item> { made };
                    // The case's menu range for each screen: Crafting 10-46, Stonecutter 2-38,
                    // Inventory 9-45, filled from the end so the hotbar comes first. A result that
                    // does not fit is dropped and the loop ends.
                    int a = screen == ScreenKind.Crafting ? 10 : (screen == ScreenKind.Stonecutter ? 2 : 9), b = screen == ScreenKind.Crafting ? 46 : (screen == ScreenKind.Stonecutter ? 38 : 45);
                    MoveItemStackTo(one, a, b, true);
                    if (one.Count > 0)
                    {
                        MinerInv.EnsureStored(one[0]);   // so the drop can bank it again
                        MinerInv.DropToWorld(one[0]);
                        return;
                    }
                }
                return;
            }

            var prototype = ResultItem();
            if (carried.Count == 0)
            {
                Item made = CraftOnce();
                if (made != null) carried.Add(made);
            }
            else if (prototype != null && MinerItems.MaxStack(prototype) > 1
                     && MinerItems.SameStack(carried[0], prototype) && MinerInv.Count(carried) + recipe.count <= MinerItems.MaxStack(prototype))
            {
                int add = recipe.count;
                Item made = CraftOnce();
                if (made != null)
                {
                    MCItems.SetCount(carried[0], MinerInv.Count(carried) + add);
                    MinerInv.Discard(made);
                }
            }
        }

        static void UseOne(List<Item> s)
        {
            // Nothing happens on an empty list; the last unit clears the list and discards the
            // item.
            if (s.Count == 0) return;
            Item it = s[0];
            int left = MinerInv.Count(it) - 1;
            if (left <= 0) { s.Clear(); MinerInv.Discard(it); }
            else MCItems.SetCount(it, left);
        }

        void DoClick(int slotId, int button, Click type)
        {
            var carried = MinerInv.Carried;

            // Result slots take only pickup and quick-move clicks; anything else on them does
            // nothing.
            if (slotId >= 0 && menu[slotId].role == Role.Result)
            {
                if (type == Click.QuickMove) TakeResult(true);
                else if (type == Click.Pickup) TakeResult(false);
                return;
            }

            if (type == Click.QuickCraft)
            {
                int prevStatus = mStatus;
                // The state steps 0, then 1 (repeated), then 2; any other change of status resets
                // and ignores the click.
                mStatus = button & 3;
                if (!(prevStatus == 1 && mStatus == 2))
                    if (prevStatus != mStatus) { ResetQuickCraft(); return; }
                if (carried.Count == 0) ResetQuickCraft();
                else if (mStatus == 0)
                {
                    mType = (button >> 2) & 3;
                    // Only modes 0 and 1 start a drag here; mode 2 resets at the start.
                    if (mType == 0 || mType == 1) { mStatus = 1; mSlots.Clear(); }
                    else ResetQuickCraft();
                }
                else if (mStatus == 1)
                {
                    if (slotId >= 0 && CanQuickReplace(slotId, carried, true) && MayPlace(slotId, carried)
                        && (mType == 2 || MinerInv.Count(carried) > mSlots.Count) && !mSlots.Contains(slotId))
                        mSlots.Add(slotId);
                }
                else if (mStatus == 2)
                {
                    if (mSlots.Count > 0)
                    {
                        // A single painted slot is replayed as a plain pickup with button set to
                        // the mode: mode 0 places all, mode 1 places one.
                        if (mSlots.Count == 1)
                        {
                            int single = mSlots[0];
                            ResetQuickCraft();
                            DoClick(single, mType, Click.Pickup);
                            return;
                        }
                        int origCount = MinerInv.Count(carried);
                        int each = QuickCraftPlaceCount(mSlots.Count, mType, carried);
                        foreach (int s in mSlots)
                        {
                            if (carried.Count == 0) break;
                            if (CanQuickReplace(s, carried, true) && MayPlace(s, carried))
                            {
                                // Split modes need at least one unit per painted slot; each slot
                                // is filled to its count plus the share, capped by MaxIn.
                                if (mType == 2 || origCount >= mSlots.Count)
                                {
                                    var sl = Stack(s);
                                    int size = MinerInv.Count(sl);
                                    int cap = MaxIn(s, carried);
                                    int target = Mathf.Min(each + size, cap);
                                    MinerInv.MoveUnits(carried, sl, target - size);
                                }
                            }
                        }
                    }
                    ResetQuickCraft();
                }
                else ResetQuickCraft();
                return;
            }

            // Any other click during a drag cancels it and is ignored.
            if (mStatus != 0) { ResetQuickCraft(); return; }
            if (type == Click.Pickup || type == Click.QuickMove)
            {
                if (button != 0 && button != 1) return;
                bool primary = button == 0;
                if (slotId == -999)
                {
                    // Outside the panel the left button throws the whole carried stack and the
                    // right button one unit.
                    if (carried.Count > 0) ThrowAway(carried, primary ? MinerInv.Count(carried) : 1);
                    return;
                }
                if (type == Click.QuickMove)
                {
                    if (slotId < 0 || !MayPickup(slotId)) return;
                    Item prev;
                    // Quick-move repeats while something moved and the same kind remains in the
                    // slot, for a stack larger than the first place it went to.
                    do
                    {
                        prev = QuickMoveStack(slotId);
                    }
                    while (prev != null && Stack(slotId).Count > 0 && prev.prefabName == Stack(slotId)[0].prefabName);
                    return;
                }
                if (slotId < 0) return;

                var slot = Stack(slotId);
                // A bundle on either side takes the click first.
                if (BundleClick(slotId, slot, carried, primary)) return;
                // Empty slot: left places all, right places one. Full slot with empty cursor: left
                // takes all, right takes half rounded up, 3 of 5.
                if (slot.Count == 0)
                {
                    if (carried.Count > 0)
                        SafeInsert(slotId, carried, primary ? MinerInv.Count(carried) : 1);
                }
                else
                {
                    if (!MayPickup(slotId)) return;
                    if (carried.Count == 0)
                        MinerInv.MoveUnits(slot, carried, primary ? MinerInv.Count(slot) : (MinerInv.Count(slot) + 1) / 2);
                    else if (MayPlace(slotId, carried))
                    {
                        // Same kind merges; another kind swaps only when the whole carried stack
                        // fits.
                        if (Same(slot, carried))
                            SafeInsert(slotId, carried, primary ? MinerInv.Count(carried) : 1);
                        else if (MinerInv.Count(carried) <= MaxIn(slotId, carried))
                            SwapLists(slot, carried);
                    }
                    else if (Same(slot, carried))
                        MinerInv.MoveUnits(slot, carried, Mathf.Min(MinerInv.Count(slot), MaxStack(carried) - MinerInv.Count(carried)));
                }
                return;
            }
            if (type == Click.Swap)
            {
                // Only hotbar indices 0 to 8 and offhand 40 are accepted, and 40 is refused when
                // one-armed.
                if (button < 0 || button >= 9 && (button != 40 || Witheromeo.OneArmed)) return;

                var hb = MinerInv.Slots[button];
                var slot = Stack(slotId);
                if (hb == slot || (hb.Count == 0 && slot.Count == 0)) return;
                if (hb.Count == 0)
                {
                    if (!MayPickup(slotId)) return;
                    MinerInv.MoveUnits(slot, hb, MinerInv.Count(slot));
                }
                else if (slot.Count == 0)
                {
                    if (!MayPlace(slotId, hb)) return;
                    int cap = MaxIn(slotId, hb);   // a single slot can only take a 99
                    MinerInv.MoveUnits(hb, slot, Mathf.Min(MinerInv.Count(hb), cap));
                }
                else
                {
                    // More than the slot takes: the slot's old stack goes back
                    // into the case, or to the ground.
                    if (!MayPickup(slotId) || !MayPlace(slotId, hb)) return;
                    // When the hotbar stack exceeds the slot's cap, the slot's old items are
                    // reinserted into the case with tag -100, and any that does not fit is
                    // dropped.
                    int fitted = MaxIn(slotId, hb);
                    if (MinerInv.Count(hb) > fitted)
                    {
                        Item[] evicted = new List<Item>(slot).ToArray();
                        slot.Clear();
                        MinerInv.MoveUnits(hb, slot, fitted);
                        foreach (Item it in evicted) { MinerInv.EnsureStored(it); MinerInv.SetTag(it, -100); if (MinerInv.Insert(it, -1, false) > 0) MinerInv.DropToWorld(it); }
                        return;
                    }
                    SwapLists(slot, hb);
                }
                return;
            }
            if (type == Click.Throw && carried.Count == 0 && slotId >= 0)
            {
                if (!MayPickup(slotId)) return;
                var slot = Stack(slotId);
                ThrowAway(slot, button == 0 ? 1 : MinerInv.Count(slot));
                return;
            }
            if (type == Click.PickupAll && slotId >= 0)
            {
                var slot = Stack(slotId);
                if (carried.Count == 0 || (slot.Count > 0 && MayPickup(slotId))) return;
                // Left button scans menu indices up from 0, right down from the end.
                int dir = button == 0 ? 1 : -1;
                int every = menu.Count;
                int start = button == 0 ? 0 : every - 1;
                // The first pass skips full stacks, the second takes from any stack, until the
                // cursor holds a full stack.
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int i = start; i >= 0 && i < every && MinerInv.Count(carried) < MaxStack(carried); i += dir)
                    {
                        var compat = Stack(i);
                        if (compat.Count > 0 && CanQuickReplace(i, carried, true) && MayPickup(i)
                            && CanTakeForPickAll(i)
                            && (pass != 0 || MinerInv.Count(compat) != MaxStack(compat)))
                            MinerInv.MoveUnits(compat, carried, Mathf.Min(MinerInv.Count(compat), MaxStack(carried) - MinerInv.Count(carried)));
                    }
                }
            }
        }

        // A carried bundle takes the clicked stack in, or hands its selected
        // item out into an empty slot; a clicked bundle does the same with
        // the carried stack.

        bool BundleClick(int slotId, List<Item> slot, List<Item> carried, bool primary)
        {
            // A carried bundle: left on a filled slot feeds it in, right on an empty slot takes
            // one item out, and an item the slot refuses goes back into the bundle.
            if (carried.Count > 0 && RelicBundle.Is(carried[0]))
            {
                Item panel = carried[0];
                if (primary && slot.Count > 0)
                {
                    if (!MayPickup(slotId)) return false;
                    if (IntoBundle(panel, slot)) RelicBundle.PlayInsert();
                    else RelicBundle.PlayFail();
                    return true;
                }
                if (!primary && slot.Count == 0)
                {
                    Item card = RelicBundle.TakeOut(panel);
                    if (card != null && MayPlace(slotId, new List<Item> { card }))
                    {
                        slot.Add(card);
                        RelicBundle.PlayRemove();
                    }
                    else if (card != null) RelicBundle.Put(panel, card, MinerInv.Count(card));
                    return true;
                }
                return false;
            }
            // A bundle in the slot: left with a carried stack feeds it, right with an empty cursor
            // takes an item onto the cursor.
            if (slot.Count > 0 && RelicBundle.Is(slot[0]) && MayPickup(slotId))
            {
                Item panel = slot[0];
                if (primary && carried.Count > 0)
                {
                    if (IntoBundle(panel, carried)) RelicBundle.PlayInsert();
                    else RelicBundle.PlayFail();
                    return true;
                }
                if (!primary && carried.Count == 0)
                {
                    Item card = RelicBundle.TakeOut(panel);
                    if (card != null) { carried.Add(card); RelicBundle.PlayRemove(); }
                    return true;
                }
            }
            return false;
        }

        static bool IntoBundle(Item b, List<Item> from)
        {
            if (from.Count == 0) return false;
            // Feeds from the list's last item; Put returns how many units it took, and the rest
            // stays in that item.
            Item top = from[from.Count - 1];
            int n = MinerInv.Count(top);
            int fed = RelicBundle.Put(b, top, n);
            if (fed <= 0) return false;
            if (n - fed <= 0) { from.Remove(top); MinerInv.Discard(top); }
            else MCItems.SetCount(top, n - fed);
            return true;
        }

        void SafeInsert(int k, List<Item> from, int n)
        {
            if (from.Count == 0) return;
            var slot = Stack(k);
            if (!MayPlace(k, from)) return;
            // The amount is capped by the request, the supply and the slot's room: a slot of 60
            // with a cap of 64 takes at most 4.
            int movable = Mathf.Min(Mathf.Min(n, MinerInv.Count(from)), MaxIn(k, from) - MinerInv.Count(slot));
            if (movable <= 0) return;
            // An occupied slot of another kind takes nothing.
            if (slot.Count == 0 || Same(slot, from)) MinerInv.MoveUnits(from, slot, movable);
        }

        // Shift-click: each screen's own ranges, as the game moves the stack.
        // Returns the moved item while part of it moved.

        Item QuickMoveStack(int k)
        {
            var stack = Stack(k);
            if (stack.Count == 0) return null;
            Item item = stack[0];
            int before = MinerInv.Count(stack);
            int n = menu.Count;
            bool moved;
            switch (screen)
            {
                case ScreenKind.Inventory:
                    MCItemDef def = MCItems.DefOf(item);
                    // Inventory: the grid and armour go to the case. Armour from the result or the
                    // case goes to its slot when that is empty, helmet 39 to menu index 5;
                    // otherwise main and hotbar trade, and the offhand and extra slots go to the
                    // case.
                    if (k >= 1 && k < 9)
                        moved = MoveItemStackTo(stack, 9, 45, false);
                    else if (def != null && def.IsArmor && !Witheromeo.OneArmed && (k < 5 || k >= 9) && Stack(8 - (def.armorSlot - 36)).Count == 0)
                        { int slot = 8 - (def.armorSlot - 36); moved = MoveItemStackTo(stack, slot, slot + 1, false); }
                    else if (k >= 9 && k < 36)
                        moved = MoveItemStackTo(stack, 36, 45, false);
                    else if (k >= 36 && k < 45)
                        moved = MoveItemStackTo(stack, 9, 36, false);
                    else
                        moved = MoveItemStackTo(stack, 9, 45, false);
                    break;
                case ScreenKind.Crafting:
                    // From the case: into the grid first, then the other half
                    // of the case. From the grid or the result: into the case.
                    if (k >= 10 && k < 46)
                    {
                        // Case to grid first; when nothing moved, main 10-36 trades with hotbar
                        // 37-45.
                        moved = MoveItemStackTo(stack, 1, 10, false);
                        if (!moved) moved = k < 37 ? MoveItemStackTo(stack, 37, 46, false) : MoveItemStackTo(stack, 10, 37, false);
                    }
                    else moved = MoveItemStackTo(stack, 10, 46, false);
                    break;
                case ScreenKind.LehBag:
                    // From the tattoo slot into the case; from the case into
                    // the tattoo slot, then the other half of the case.
                    if (k == 0) moved = MoveItemStackTo(stack, 1, 37, false);
                    else { moved = MoveItemStackTo(stack, 0, 1, false); if (!moved) moved = k < 28 ? MoveItemStackTo(stack, 28, 37, false) : MoveItemStackTo(stack, 1, 28, false); }
                    break;
                case ScreenKind.EnderChest:
                    // The three chest cells go to the case from the end; the case goes to the
                    // chest cells.
                    moved = k < 3 ? MoveItemStackTo(stack, 3, n, true) : MoveItemStackTo(stack, 0, 3, false);
                    break;
                case ScreenKind.Furnace:
                    // The output goes to the case from the end; a smeltable goes to the input,
                    // fuel to the fuel slot, and anything else trades between main 3-29 and hotbar
                    // 30-38.
                    if (k == 2) moved = MoveItemStackTo(stack, 3, 39, true);
                    else if (k == 0 || k == 1) moved = MoveItemStackTo(stack, 3, 39, false);
                    else if (DungeonFurnace.CanSmelt(item, DungeonWorld.OpenFurnace?.blast == true)) moved = MoveItemStackTo(stack, 0, 1, false);
                    else if (DungeonFurnace.IsFuel(item)) moved = MoveItemStackTo(stack, 1, 2, false);
                    else moved = k < 30 ? MoveItemStackTo(stack, 30, 39, false) : MoveItemStackTo(stack, 3, 30, false);
                    break;
                case ScreenKind.Chest:
                    // The chest's cells are everything before the final 36 entries.
                    int start = menu.Count - 36;
                    moved = k < start ? MoveItemStackTo(stack, start, n, true) : MoveItemStackTo(stack, 0, start, false);
                    break;
                case ScreenKind.EndRot:
                    // The terrarium's eight cells go to the case from the end; main 8-34 and
                    // hotbar 35-43 trade.
                    moved = k < 8 ? MoveItemStackTo(stack, 8, n, true) : (k < 35 ? MoveItemStackTo(stack, 35, n, false) : MoveItemStackTo(stack, 8, 35, false));
                    break;
                case ScreenKind.Stonecutter:
                    // A kind with cuts goes to the input; the input goes back to the case.
                    if (k == 0) moved = MoveItemStackTo(stack, 2, 38, false);
                    else if (MCData.CutsOf(MCItems.IdOf(item)).Count > 0) moved = MoveItemStackTo(stack, 0, 1, false);
                    else moved = k < 29 ? MoveItemStackTo(stack, 29, 38, false) : MoveItemStackTo(stack, 2, 29, false);
                    break;
                case ScreenKind.Smithing:
                    if (k >= 1 && k < 4) { moved = MoveItemStackTo(stack, 4, 40, false); break; }
                    // A template goes to menu 1, an upgradable base to 2, netherite to 3; when
                    // none applies or nothing moved, main and hotbar trade.
                    int to = SmithingTemplate.Is(item) ? 1 : SmithingTemplate.UpgradeOf(item) != null ? 2 : SmithingTemplate.IsNetherite(item) ? 3 : -1;
                    moved = to > 0 && MoveItemStackTo(stack, to, to + 1, false);
                    if (!moved) moved = k < 31 ? MoveItemStackTo(stack, 31, 40, false) : MoveItemStackTo(stack, 4, 31, false);
                    break;
                default:
                    return null;
            }
            // The item is returned only when the count really fell, which stops the repeat loop in
            // DoClick.
            return moved && MinerInv.Count(stack) != before ? item : null;
        }

        // Minecraft's moveItemStackTo: fill matching stacks first, then the
        // first empty slot, each capped at what the slot takes.

        bool MoveItemStackTo(List<Item> stack, int start, int end, bool reverse)
        {
            bool moved = false;
            // end is clamped to the menu, so a range past the last slot is safe.
            end = Mathf.Min(end, menu.Count);
            int i = reverse ? end - 1 : start;
            // First pass, stackable kinds only: tops up matching stacks, skipping the source list
            // itself. Example: 40 against a 50 of max 64 moves 14, then 26 go into the first empty
            // slot.
            if (MaxStack(stack) > 1)
                while (stack.Count > 0 && (reverse ? i >= start : i < end))
                {
                    var sl = Stack(i);
                    if (ReferenceEquals(sl, stack)) { i += reverse ? -1 : 1; continue; }
                    if (sl.Count > 0 && Same(stack, sl) && MayPlace(i, stack))
                    {
                        int cap2 = MaxIn(i, sl);
                        if (MinerInv.Count(sl) + MinerInv.Count(stack) <= cap2)
                        {
                            MinerInv.MoveUnits(stack, sl, MinerInv.Count(stack));
                            moved = true;
                        }
                        else if (MinerInv.Count(sl) < cap2)
                        {
                            MinerInv.MoveUnits(stack, sl, cap2 - MinerInv.Count(sl));
                            moved = true;
                        }
                    }
                    i += reverse ? -1 : 1;
                }
            if (stack.Count > 0)
            {
                // Second pass: only the first empty slot that accepts the kind receives, capped by
                // MaxIn.
                i = reverse ? end - 1 : start;
                while (reverse ? i >= start : i < end)
                {
                    var sl = Stack(i);
                    if (sl.Count == 0 && MayPlace(i, stack))
                    {
                        MinerInv.MoveUnits(stack, sl, Mathf.Min(MinerInv.Count(stack), MaxIn(i, stack)));
                        moved = true;
                        break;
                    }
                    i += reverse ? -1 : 1;
                }
            }
            return moved;
        }

        // ======================================================================
        // The stonecutter and its sounds
        // ======================================================================
        // Clicking a recipe puts it in the output slot.

        const float Crawl = 0.4f;

        /// <summary>
        /// The cutter's input is Slots 41, the same slot as the bag's and the grid's first cell.
        /// </summary>
        const int CutterIn = BagInput;

        readonly List<AudioClip> cutSounds = new List<AudioClip>();
        AudioClip   cutClick;
        string cutInput;
        int    cutStart;      // first visible cell of the scrolled list
        float  cutScroll;     // the scroller's 0..1 position
        bool   cutScrolling;
        /// <summary>
        /// Frame of the last cut sound, so PlayCut sounds at most once per frame.
        /// </summary>
        int cutSoundFrame = -1;
        List<MCCut> cuts = NoCuts;
        int cutSel = -1;

        static readonly List<MCCut> NoCuts = new List<MCCut>();

        IEnumerator LoadCutterSounds()
        {
            // Missing files are skipped; the click is kept alone and the two cuts go into the
            // random pool.
            foreach (string n in new[] { "random_click", "stonecutter_cut1", "stonecutter_cut2" })
            {
                string p = MCData.SoundPath(n);
                if (!File.Exists(p)) continue;
                using (var r = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS))
                {
                    yield return r.SendWebRequest();
                    if (r.result == UnityWebRequest.Result.Success)
                    {
                        AudioClip c = HnrClip.Named(r);
                        // The click is kept apart from the two cuts.
                        if (n == "random_click") cutClick = c; else cutSounds.Add(c);
                    }
                }
            }
        }

        /// <summary>
        /// Pitch is set on the shared source each call, since PlayPickup also changes it.
        /// </summary>
        void Play2D(AudioClip c, float vol, float pitch)
        {
            if (c == null) return;
            if (audioSrc.outputAudioMixerGroup == null && AudioManager.instance != null)
                audioSrc.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            audioSrc.pitch = pitch;
            SafeAudio.OneShot(audioSrc, c, vol);
        }

        void PlayCutClick() { Play2D(cutClick, 0.25f, 1f); }

        // One of the two cuts, at most once a frame, at one of two pitches.
        void PlayCut()
        {
            // A shift-click crafts many pieces in one frame, but only one cut sounds.
            if (cutSounds.Count == 0 || cutSoundFrame == Time.frameCount) return;
            cutSoundFrame = Time.frameCount;
            Play2D(cutSounds[UnityEngine.Random.Range(0, cutSounds.Count)], 1f,
                   UnityEngine.Random.value < 0.5f ? 1f : 0.92f);
        }

        void UpdateCuts()
        {
            // Selection and scroll reset only when the input's kind changes; a change of count
            // alone keeps them.
            Item s = Top(MinerInv.Slots[CutterIn]);
            string id = s != null ? MCItems.IdOf(s) : null;
            if (id == cutInput) return;
            cutInput = id;
            cuts = id != null ? MCData.CutsOf(id) : NoCuts;
            cutSel = -1;
            cutScroll = 0f;
            cutStart = 0;
        }

        // The list scrolls once it holds more than the three rows shown.

        bool CutScrollActive() { return cuts.Count > 12; }   // three rows of shown cells
        /// <summary>
        /// Rows are the cuts divided by four and rounded up: 20 cuts give 5 rows and 2 offscreen;
        /// the minimum of 1 keeps the callers' division defined.
        /// </summary>
        int CutOffscreenRows() { return Mathf.Max(1, (cuts.Count + 3) / 4 - 3); }

        // The cell the pointer is over, or none.

        int? CutAt(float x, float y)
        {
            // Cells are 16 wide and 18 tall in four columns from (52, 14); only the 12 cells from
            // cutStart are tested.
            if (screen != ScreenKind.Stonecutter || cuts.Count == 0) return null;
            float gx = leftPos + 52, gy = topPos + 14;
            for (int s = cutStart; s < cutStart + 12 && s < cuts.Count; s++)
            {
                int t = s - cutStart;
                float rx = x - (gx + t % 4 * 16), ry = y - (gy + t / 4 * 18);
                if (rx >= 0 && ry >= 0 && rx < 16 && ry < 18) return s;
            }
            return null;
        }

        // Its panel: the background, the titles, the scroller and the
        // recipe cells.

        void DrawStonecutter(Color label)
        {
            MCAssets.Blit(MCData.Gui("container_stonecutter.png"), leftPos, topPos, 0, 0, 176, 166);
            MCFont.Draw("Stonecutter", leftPos + 8, topPos + 6, label);
            MCFont.Draw("Inventory", leftPos + 8, topPos + imageH - 94, label);
            // The button travels 41 pixels from top to bottom of its track.
            int offY = (int)(41f * cutScroll);   // the 12x15 button's travel
            var scroller = MCData.Gui(CutScrollActive() ? "container_stonecutter_scroller.png" : "container_stonecutter_scroller_disabled.png");
            if (scroller != null) MCAssets.Blit(scroller, leftPos + 119, topPos + 15 + offY, 0, 0, 12, 15);
            float gx = leftPos + 52, gy = topPos + 14;
            var recipe0 = MCData.Gui("container_stonecutter_recipe.png");
            var recipeSel = MCData.Gui("container_stonecutter_recipe_selected.png");
            var recipeHi = MCData.Gui("container_stonecutter_recipe_highlighted.png");
            int? hit = CutAt(mx, my);
            for (int s = cutStart; s < cutStart + 12 && s < cuts.Count; s++)
            {
                int k = s - cutStart;
                // Cells are drawn 2 pixels lower than CutAt tests, with their background a pixel
                // above the icon.
                float x = gx + k % 4 * 16, y = gy + k / 4 * 18 + 2f;
                var rt = s == cutSel ? recipeSel : (hit == s ? recipeHi : recipe0);
                if (rt != null) MCAssets.Blit(rt, x, y - 1f, 0, 0, 16, 18);
                var ic = MCData.Icon(cuts[s].result) ?? MinerItems.Icon(MCItems.PrefabOf(cuts[s].result)?.itemData);
                if (ic != null) MCAssets.Blit(ic, x, y, 16, 16);   // item centred in the 16x18 cell
            }
        }
    }
}
