/*
 * Runs a single on-screen inventory component. Each frame, Update ticks many gameplay systems,
 * handles hotbar keys while no screen is open, and closes an open screen when its key is pressed
 * or its table is gone. OnGUI turns mouse and key events into clicks on `menu`, a list of MSlot
 * entries that BuildMenu lays out for the current screen; each entry reads its live item list
 * through a getter. Clicks go through SlotClicked, then DoClick, then AfterClick, which settles
 * containers, syncs and recomputes the result slot. Static entry points set shared state such as
 * `tableThere` or the open furnace or chest before OpenScreen, and CloseScreen clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    /// The Minecraft inventory, drawn with the Minecraft GUI art. Slot maps are the real ones
    /// (41 on are the crafting grid, 36 - 40 the armour and offhand).
    public partial class MinerInvUI : MonoBehaviour
    {
        /// <summary>
        /// Set by OpenScreen and cleared first thing in CloseScreen. Every static Open* entry point
        /// returns early while it is true, so only one screen can be open at a time.
        /// </summary>
        internal static bool Open;
        /// <summary>
        /// Assigned in Awake. Ensure adds the component only while this is null, and every static
        /// entry point does nothing while it is null.
        /// </summary>
        static MinerInvUI instance;

        /// <summary>
        /// Starts at -10, so SwallowPause is false from the first frame: frame 0 is not at or below
        /// -10 + 2.
        /// </summary>
        static int closedFrame = -10;
        /// <summary>
        /// Published by ComputeScale on every OnGUI, so other drawing code can match the hotbar's
        /// pixel scale.
        /// </summary>
        internal static int HudScaleNow = 2;
        /// <summary>
        /// Records the current frame. SwallowPause then stays true for this frame and the two after
        /// it.
        /// </summary>
        internal static void NoteClosed() { closedFrame = Time.frameCount; }
        /// <summary>
        /// True while this screen or either of the other two named screens is open.
        /// </summary>
        internal static bool AnyOpen { get { return Open || GuideBookUI.Open || SignEditUI.Open; } }

        /// True for a couple of frames after a screen closed.
        internal static bool SwallowPause { get { return Time.frameCount <= closedFrame + 2; } }

        /// <summary>
        /// Null-safe check used from outside: EndRot counts only when a screen is open and the
        /// instance exists.
        /// </summary>
        internal static bool EndRotOpen { get { return Open && instance != null && instance.screen == ScreenKind.EndRot; } }

        /// <summary>
        /// Harmony field reference to the player's private "camLocked" flag. OpenScreen reads it
        /// before locking the camera, and CloseScreen writes the saved value back instead of
        /// calling an unlock method.
        /// </summary>
        static readonly AccessTools.FieldRef<ENT_Player, bool> CamLocked = AccessTools.FieldRefAccess<ENT_Player, bool>("camLocked");

        /// <summary>
        /// Loaded once in Awake. dimTex is built in code rather than loaded from a file.
        /// </summary>
        UnityEngine.Texture2D invTex, hotbarTex, selTex, offTex, offRightTex, hlBack, hlFront, dimTex;
        /// <summary>
        /// Indexed 0 to 4 as helmet, chestplate, leggings, boots and shield, in the order Awake
        /// loads them.
        /// </summary>
        readonly UnityEngine.Texture2D[] emptyIcons = new UnityEngine.Texture2D[5];
        UnityEngine.AudioClip pop;
        UnityEngine.AudioSource audioSrc;

        /// <summary>
        /// W and H are the screen size in GUI units at `scale`, and hudW and hudH are the size at
        /// `hudScale`. ComputeScale refreshes all four at the start of every OnGUI.
        /// </summary>
        float W, H, hudW, hudH;
        /// <summary>
        /// Top-left corner of the panel in GUI units, chosen so that the imageW by imageH panel is
        /// centred.
        /// </summary>
        int leftPos, topPos;
        /// <summary>
        /// Mouse position in GUI units. Y is flipped because Unity's mouse position counts up from
        /// the bottom while GUI coordinates count down from the top.
        /// </summary>
        float mx, my;
        /// <summary>
        /// Panel size. BuildMenu resets it to 176 by 166 on every build, and the EnderChest and
        /// Chest screens change the height.
        /// </summary>
        int imageW = 176, imageH = 166;
        int hudScale = 1;

        /// <summary>
        /// Together with lastSel and nameShownAt, detects a change of held item so the item's name
        /// above the hotbar is shown again and fades.
        /// </summary>
        Item lastSelItem;
        int lastSel = -1;
        float nameShownAt = -10f;

        /// <summary>
        /// Captured in OpenScreen and restored in CloseScreen, so closing a screen returns the
        /// camera and cursor to how they were.
        /// </summary>
        bool camWasLocked, cursorWasShown;
        /// <summary>
        /// The player the screen was opened for. CloseScreen treats a null or destroyed reference
        /// as "the run ended under the screen".
        /// </summary>
        ENT_Player openedFor;
        /// <summary>
        /// Predicate that keeps a table screen open. Update closes the screen once it returns
        /// false, and the Open* methods reset it to null when OpenScreen did not open.
        /// </summary>
        static Func<bool> tableThere;

        internal static void Ensure(GameObject host)
        {
            // Safe to call repeatedly: a second component is never added while one exists.
            if (instance == null) host.AddComponent<MinerInvUI>();
        }

        /// <summary>
        /// Sets the singleton before anything else, then loads all textures, the font and sounds.
        /// Sound files load through coroutines, so their clips are null for the first frames and
        /// the play methods must tolerate that.
        /// </summary>
        void Awake()
        {
            instance = this;
            // Turns off IMGUI layout passes for this component. OnGUI only uses absolute drawing.
            useGUILayout = false;
            invTex = MCAssets.Load("inventory.png");
            hotbarTex = MCAssets.Load("hotbar.png");
            selTex = MCAssets.Load("hotbar_selection.png");
            offTex = MCAssets.Load("hotbar_offhand_left.png");
            offRightTex = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "trident", "hotbar_offhand_right.png"));
            // A 1 by 2 texture. With clamp and bilinear filtering, stretching it over an area
            // blends smoothly from its bottom pixel to its top pixel.
            dimTex = new Texture2D(1, 2, TextureFormat.RGBA32, false);
            dimTex.wrapMode = TextureWrapMode.Clamp; dimTex.filterMode = FilterMode.Bilinear;
            // In a Unity texture, y = 1 is the top row and y = 0 the bottom row.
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
            SteveRenderer.Init(MCAssets.Load("steve.png"), null);
            SteveRenderer.PreloadAll();
            // One shared 2D source (spatialBlend 0), used by the pickup pop and the stonecutter
            // sounds.
            audioSrc = gameObject.AddComponent<AudioSource>();
            audioSrc.playOnAwake = false;
            audioSrc.spatialBlend = 0f;
            StartCoroutine(LoadPop());
            StartCoroutine(LoadCutterSounds());
            MCData.Load();
            MCWorld.LoadSounds(this);
            StartCoroutine(MinerPickaxe.LoadSounds());
            StartCoroutine(MinerDisc.LoadSounds());
            MCSurvival.Load(this);
            HerobrineFX.Load();
            Plugin.Log.LogInfo("[mcinv] Minecraft inventory ready");
        }

        IEnumerator LoadPop()
        {
            string p = Path.Combine(MCAssets.Dir, "pop.ogg");
            if (File.Exists(p))
                using (UnityWebRequest w = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS))
                {
                    yield return w.SendWebRequest();
                    if (w.result == UnityWebRequest.Result.Success)
                        pop = HnrClip.Named(w);
                }
        }

        /// <summary>
        /// Routes the source to the game mixer the first time a mixer is available. The pitch is
        /// centred on 2: the difference of two random values lies in -1 to 1, so pitch = ((d × 0.7)
        /// + 1) × 2 ranges from 0.6 to 3.4, and d = 0 gives 2.
        /// </summary>
        internal static void PlayPickup()
        {
            if (instance == null || instance.pop == null) return;
            if (instance.audioSrc.outputAudioMixerGroup == null && AudioManager.instance != null)
                instance.audioSrc.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            instance.audioSrc.pitch = ((UnityEngine.Random.value - UnityEngine.Random.value) * 0.7f + 1f) * 2f;
            SafeAudio.OneShot(instance.audioSrc, instance.pop, 0.5f);
        }

        // ---------------- screen layout ----------------

        enum ScreenKind { Inventory, Crafting, Smithing, LehBag, EnderChest, Furnace, Chest, EndRot, Stonecutter, Anvil }
        /// <summary>
        /// The open screen's kind. Update's close rules, BuildMenu, UpdateResult and QuickMoveStack
        /// all switch on it.
        /// </summary>
        ScreenKind screen;
        /// <summary>
        /// Snapshot taken by ResultLook(true). resultRecipes is compared by reference, so assigning
        /// a new crafting array counts as a change.
        /// </summary>
        ScreenKind resultScreen;    MCRecipe[] resultRecipes;
        /// <summary>
        /// What the result slot offers, or null for nothing. Besides matched recipes, ids "anvil",
        /// "smithing", "stonecutting" and "repair" are created here, so TakeResult can treat all
        /// screens alike.
        /// </summary>
        MCRecipe recipe;

        // Stonecutter cuts: the outputs for the input, and the one picked.
        List<MCCut> cuts = NoCuts;
        /// <summary>
        /// -1 means no cut is picked, which leaves the stonecutter's result empty.
        /// </summary>
        int cutSel = -1;

        // Recipe shapes come from a string array every frame; the matrix width picks one.
        string[] gridIds2, gridIds3;

        /// <summary>
        /// Decides what MayPlace accepts. Normal and CutterIn are not in its switch, so they accept
        /// any non-empty stack.
        /// </summary>
        enum Role { Normal, Result, Armor, Offhand, Template, Base, Addition, BagInput, Chest, FurnaceIn, FurnaceFuel, FurnaceOut, Box, Nest, CutterIn }

        /// <summary>
        /// One drawn, clickable slot, at x and y relative to the panel. Result slots have no
        /// getter, and Stack then returns the shared empty list.
        /// </summary>
        sealed class MSlot
        {
            internal Func<List<Item>> get;     // reads the live contents: slots move around
            internal int x, y;
            internal Role role;
            /// <summary>
            /// For armour slots, the MinerInv slot (36 to 39) whose armour type MayPlace requires.
            /// It stays -1 otherwise.
            /// </summary>
            internal int armor = -1;
            internal bool framed;
            internal Color frameTint;
            /// <summary>
            /// For Box slots, this is the flat index across all chest halves, 27 per half.
            /// </summary>
            internal int chest = -1;           // container slot index, for the lock
        }
        /// <summary>
        /// An item's position in this list is its "slot id" in every click method. BuildMenu's
        /// order fixes these numbers, and the ranges in QuickMoveStack, TakeResult and
        /// AnvilQuickMove are written against them.
        /// </summary>
        readonly List<MSlot> menu = new List<MSlot>();
        /// <summary>
        /// Returned by Stack for getter-less slots, and by the furnace getters when no furnace is
        /// open.
        /// </summary>
        readonly List<Item> noItems = new List<Item>();
        /// <summary>
        /// Crafting grid width: 2 in the inventory, 3 at a crafting table. It selects which cells
        /// UpdateResult reads and how recipes are matched.
        /// </summary>
        int gridW = 2;

        /// <summary>
        /// ResultLook always compares all nine cells (MinerInv slots 41 to 49), whatever the grid
        /// width.
        /// </summary>
        const int GridCells = 9;
        /// <summary>
        /// The first crafting grid cell in MinerInv.Slots. Other screens reuse slot 41 and the
        /// slots after it for their own inputs.
        /// </summary>
        int GridStart { get { return 41; } }

        UnityEngine.Texture2D guideBtn, guideBtnHi;
        /// <summary>
        /// These rects are in panel-local GUI units and are offset by leftPos and topPos when used.
        /// </summary>
        static readonly Rect BagButton = new Rect(44, 48, 88, 20);
        static readonly Rect GuideButtonInv = new Rect(104, 61, 20, 18);
        static readonly Rect GuideButtonCraft = new Rect(5, 34, 20, 18);
        static readonly Rect EndRotButtonInv = new Rect(126, 61, 20, 18);
        UnityEngine.Texture2D rotBtn, rotBtnHi;
        UnityEngine.Texture2D backBtn, backBtnHi;

        /// <summary>
        /// CloseScreen hands loose items back, and then the plain inventory reopens.
        /// </summary>
        void BackFromEndRot()
        {
            CommandBlock.Play2D(CommandBlock.Click, 0.35f, 1f);
            CloseScreen();
            OpenScreen(ScreenKind.Inventory);
        }

        /// <summary>
        /// The sound plays only if OpenScreen actually opened; SceneGuard can refuse.
        /// </summary>
        void OpenEndRot()
        {
            CommandBlock.Play2D(CommandBlock.Click, 0.35f, 1f);
            CloseScreen();
            OpenScreen(ScreenKind.EndRot);
            if (Open) EndRot.Play("rot", 3, 0.3f, 0.75f, 0.85f);
        }

        /// <summary>
        /// Remembers the screen before closing it. The guide's callback reopens that screen only if
        /// the inventory is still active, nothing else has opened one, and the player is alive.
        /// </summary>
        void OpenGuide()
        {
            ScreenKind was = screen;
            CommandBlock.Play2D(CommandBlock.Click, 0.35f, 1f);
            CloseScreen();
            GuideBookUI.ShowFree(() =>
            {
                if (MinerInv.Active && !Open && ENT_Player.playerObject != null && !ENT_Player.playerObject.dead)
                    OpenScreen(was);
            });
        }

        // inventory button or escape key: not while typing a sign, where the key is a letter
        bool CanUseKeys()
        {
            // Used only while no screen is open. It refuses hotbar and inventory keys during
            // pause, while the player is locked, or while the console, wheel, guide, sign editor
            // or scare is up.
            ENT_Player pl = ENT_Player.playerObject;
            CL_GameManager gm = CL_GameManager.gMan;
            return pl != null && !pl.dead && gm != null && !gm.isPaused && !gm.lockPlayer
                && !CommandConsole.IsConsoleVisible() && !CommandWheel.Open && !GuideBookUI.Open && !SignEditUI.Open
                && MazeScare.Live == null;
        }

        /// <summary>
        /// Same effect as Hide: a no-op unless a screen is open.
        /// </summary>
        internal static void ForceClose() { if (Open && instance != null) instance.CloseScreen(); }

        /// <summary>
        /// Runs every frame whether a screen is open or not. Ticks come first, then key handling,
        /// then sync, then pickup pops, then the result check, then the held-name tracking. The
        /// result check relies on keys and sync having already moved items this frame.
        /// </summary>
        void Update()
        {
            // While the inventory is inactive, the component closes any open screen, marks the
            // inventory dirty each frame, and skips all ticks.
            if (!MinerInv.Active) { if (Open) CloseScreen(); MinerInv.MarkDirty(); return; }
            MinerItems.Pump();
            // In dungeon runs the step is unscaled, 0 while paused, and capped at 0.05 s. A 0.2 s
            // hitch therefore advances the clocks by only 50 ms.
            float clockStep = Time.deltaTime;
            // Dungeon runs use unscaled time, stopped while paused.
            if (Dungeon.Active)
                clockStep = CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused ? 0f
                    : Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // Every clock-driven tick shares this step, so they all freeze together while a
            // dungeon run is paused.
            MCSurvival.Tick(clockStep);
            IdleClock.Pass(clockStep);
            TrollClock.Pass(clockStep);
            MinerSpawns.Update();
            MinerSpear.Update();
            KnightKit.Tick();
            PopbobKit.Tick(clockStep);
            if (TrolordHearts.Is(ENT_Player.playerObject)) TrolordKit.Tick(ENT_Player.playerObject);
            CheatersBlessing.Tick(ENT_Player.playerObject);
            EleanorWeather.Tick(clockStep);
            ArchieVoice.Tick();
            CuprumVoice.Tick();
            WitheromeoVoice.Tick();
            EndPillarBody.Tick(clockStep);
            CombatFatigue.Tick();
            ThingArms.Tick();
            ThingChar.Tick();
            MCSave.Update();
            // The screen closes on the inventory key (unless the anvil name is being typed), on
            // Escape, or when the player is gone or dead. The player null check comes before the
            // table and chest checks in this chain, so ChestInReach never sees a null player.
            // Crafting and smithing without a predicate stay open only while their table item is
            // held; stonecutter and anvil need a predicate.
            if (Open)
            {
                // while a name is typed on the anvil the inventory key is a letter
                if ((Input.GetKeyDown(HNRSettings.InventoryKey) && !AnvilTyping()) || Input.GetKeyDown(KeyCode.Escape)
                    || ENT_Player.playerObject == null || ENT_Player.playerObject.dead
                    || (screen == ScreenKind.Crafting && (tableThere != null ? !tableThere() : !HoldsTable()))
                    || (screen == ScreenKind.EnderChest && !ChestInReach())
                    || (screen == ScreenKind.Smithing && (tableThere != null ? !tableThere() : !HoldsTable("smithing_table")))
                    || (screen == ScreenKind.Stonecutter && (tableThere == null || !tableThere()))
                    || (screen == ScreenKind.Anvil && (tableThere == null || !tableThere())))
                    CloseScreen();
            }
            else if (CanUseKeys())
            {
                // Keys 1 to 9 select hotbar slots 0 to 8. A key is ignored while outer arms are in
                // use, or when it points at the other pair's selected slot.
                for (int k = 0; k < 9; k++)
                    if (Input.GetKeyDown(KeyCode.Alpha1 + k))
                    {
                        if (ThingArms.ItemPairs && k == MinerInv.OtherSelected) continue;
                        if (ThingArms.OuterWorked) continue;
                        ArchieStaff.Away();
                        MinerInv.Selected = k;
                        MinerInv.Chose(MinerInv.MainId);
                    }
                // Abilities take the scroll when they use it.
                bool wheel = Abilities.Keys();
                // Read only when the ability keys did not take this frame's scroll.
                float scroll = Input.mouseScrollDelta.y;
                if (scroll != 0f && !wheel)
                {
                    if (!Dungeon.Active || !DungeonWorld.Ctrl) // Ctrl+scroll zooms the camera
                    {
                        if (!ThingArms.OuterWorked)
                        {
                        // Scrolling up (+1) moves the selection left, with wrap-around: from slot
                        // 0, ((0 - 1) % 9 + 9) % 9 = 8. With item pairs, the loop steps once more
                        // past the other pair's slot.
                        int step = (int)Mathf.Sign(scroll);
                        int next = MinerInv.Selected;
                        do { next = ((next - step) % 9 + 9) % 9; }
                        while (ThingArms.ItemPairs && next == MinerInv.OtherSelected);
                        ArchieStaff.Away();
                        MinerInv.Selected = next;
                        MinerInv.Chose(MinerInv.MainId);
                        }
                    }
                }
                // While outer arms are in use, the swap key swaps slots 51 and 50; otherwise it
                // swaps the selected hotbar slot with the offhand.
                if (Input.GetKeyDown(HNRSettings.SwapKey) && !ArchieStaff.Out)
                {
                    if (ThingArms.OuterWorked) SwapOuter(); else SwapOffhand();
                }
                // Ctrl+Q drops the whole stack and plain Q drops one. In outer-arm mode the drop
                // comes from slot 51.
                if (Input.GetKeyDown(KeyCode.Q) && !ArchieStaff.Out)
                    DropSelected(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl),
                        ThingArms.OuterWorked ? 51 : MinerInv.Selected);
                // Same key as the close check above. That check runs only while open, and this
                // branch only while closed, so one press does not open and close at once.
                if (Input.GetKeyDown(HNRSettings.InventoryKey)) OpenScreen(ScreenKind.Inventory);
            }
            MinerInv.SyncIfMoved();
            TrackPops();
            // ResultLook(false) only compares. UpdateResult then calls ResultLook(true) to store
            // the new snapshot, so the work is done only on frames where something changed.
            if (Open) { if (ResultLook(false)) UpdateResult(); }
            // A held staff item overrides the hotbar. Using -1 as its selection index makes
            // switching between staff and hotbar count as a change even for the same item.
            bool staff = ArchieStaff.Out && ArchieStaff.HeldItem != null;
            Item selNow = staff ? ArchieStaff.HeldItem
                : (MinerInv.Slots[MinerInv.Selected].Count > 0 ? MinerInv.Slots[MinerInv.Selected][0] : null);
            int curSel = staff ? -1 : MinerInv.Selected;
            // With an empty hand, nameShownAt is set to -10, so DrawHotbar's fade is already below
            // zero.
            if (selNow != lastSelItem || curSel != lastSel) { nameShownAt = selNow != null ? Time.unscaledTime : -10f; lastSelItem = selNow; lastSel = curSel; }
        }

        /// <summary>
        /// True only when the chest recorded as current is within 5 world units of the player.
        /// </summary>
        static bool ChestInReach()
        {
            EnderChest ch = EnderChest.Current;
            return ch != null && Vector3.Distance(ch.transform.position, ENT_Player.playerObject.transform.position) <= 5f;
        }

        /// <summary>
        /// Looks for the table item in both hand items, in the selected hotbar slot's top item, and
        /// in the offhand slot 40.
        /// </summary>
        static bool HoldsTable(string table = "crafting_table")
        {
            for (int k = 0; k < 2; k++)
                if (MCItems.IdOf(MinerInv.HandItem(k)) == table) return true;
            List<Item> sel = MinerInv.Slots[MinerInv.Selected];
            if (MCItems.IdOf(sel.Count > 0 ? sel[0] : null) == table) return true;
            List<Item> off = MinerInv.Slots[40];
            return MCItems.IdOf(off.Count > 0 ? off[0] : null) == table;
        }

        /// <summary>
        /// Runs after every Update, so while a screen is open any cursor lock set during the frame
        /// is undone before rendering.
        /// </summary>
        void LateUpdate()
        {
            if (!Open) return;
            CL_GameManager.showCursor = true;
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
        }

        /// <summary>
        /// Rebuild comes first so Slots reflects the live inventory. Contents are swapped in place,
        /// so the lists' identities, which menu getters read, stay the same. Both hands are then
        /// re-chosen, because either may now hold a new item.
        /// </summary>
        void SwapOffhand()
        {
            // one-armed: no offhand to swap with
            if (Witheromeo.OneArmed) return;
            MinerInv.Rebuild();
            List<Item> a = MinerInv.Slots[MinerInv.Selected];
            List<Item> b = MinerInv.Slots[40];
            // Two empty slots leave nothing to swap, and no Chose or Sync runs.
            if (a.Count == 0 && b.Count == 0) return;
            SwapLists(a, b);
            MinerInv.Chose(MinerInv.MainId);
            MinerInv.Chose(MinerInv.OffId);
            MinerInv.RetagAll();
            MinerInv.Sync();
        }

        /// <summary>
        /// Same sequence as SwapOffhand, but between the outer-arm slots 51 and 50.
        /// </summary>
        void SwapOuter()
        {
            MinerInv.Rebuild();
            List<Item> a = MinerInv.Slots[51];
            List<Item> b = MinerInv.Slots[50];
            if (a.Count == 0 && b.Count == 0) return;
            SwapLists(a, b);
            MinerInv.Chose(MinerInv.MainId);
            MinerInv.Chose(MinerInv.OffId);
            MinerInv.RetagAll();
            MinerInv.Sync();
        }

        /// <summary>
        /// Copies a before clearing it, so each list ends up holding the other's former items while
        /// both list objects stay the same.
        /// </summary>
        static void SwapLists(List<Item> a, List<Item> b)
        {
            List<Item> tmp = new List<Item>(a); a.Clear(); a.AddRange(b);
            b.Clear(); b.AddRange(tmp);
        }

        /// <summary>
        /// Drops from a MinerInv slot index, not a menu index. An empty slot does nothing.
        /// </summary>
        void DropSelected(bool all, int slot)
        {
            MinerInv.Rebuild();
            List<Item> s = MinerInv.Slots[slot];
            if (s.Count == 0) return;
            Item top = s[0];
            // Without "all", one unit is split off a larger stack. A stack of exactly one drops
            // whole.
            if (!all && MinerInv.Count(top) > 1) top = MinerInv.Split(top, 1);
            MinerInv.DropToWorld(top);
            MinerInv.Sync();
        }

        /// <summary>
        /// The predicate is set before OpenScreen, because the next Update reads it. It is cleared
        /// again if SceneGuard kept the screen from opening.
        /// </summary>
        internal static void OpenCrafting(Func<bool> there = null)
        {
            if (instance == null || Open) return;
            tableThere = there;
            instance.OpenScreen(ScreenKind.Crafting);
            if (!Open) tableThere = null;
        }

        /// <summary>
        /// Clearing cutInput to null makes the next UpdateCuts reload cuts whenever the input slot
        /// already holds an item. With an empty slot, both values stay null and `cuts` is already
        /// NoCuts.
        /// </summary>
        internal static void OpenStonecutter(Func<bool> there)
        {
            if (instance == null || Open) return;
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

        /// <summary>
        /// The chaos flag is set even when OpenScreen refuses to open.
        /// </summary>
        internal static void OpenLehBag(bool chaos = false)
        {
            if (instance == null || Open) return;
            LehBag.ChaosOpen = chaos;
            instance.OpenScreen(ScreenKind.LehBag);
        }

        /// <summary>
        /// Chest contents are loaded before BuildMenu builds slot getters over EnderChest.Slots.
        /// The chest is told it opened only on success.
        /// </summary>
        internal static void OpenEnderChest(EnderChest chest)
        {
            if (instance == null || Open || chest == null) return;
            EnderChest.EnsureLoaded();
            instance.OpenScreen(ScreenKind.EnderChest);
            if (Open) chest.Opened();
        }

        /// <summary>
        /// The furnace must be stored before OpenScreen, because BuildMenu captures
        /// DungeonWorld.OpenFurnace in its slot getters.
        /// </summary>
        internal static void OpenFurnace(DungeonFurnace f)
        {
            if (instance == null || Open || f == null) return;
            DungeonWorld.OpenFurnace = f;
            instance.OpenScreen(ScreenKind.Furnace);
            if (!Open) DungeonWorld.OpenFurnace = null;
        }

        /// <summary>
        /// As with the furnace, the halves are stored first so BuildMenu can size the grid from
        /// them. The return value tells the caller whether the screen opened.
        /// </summary>
        internal static bool OpenChest(DungeonChest[] halves)
        {
            if (instance == null || Open || halves == null || halves.Length == 0) return false;
            DungeonWorld.OpenChests = halves;
            instance.OpenScreen(ScreenKind.Chest);
            if (!Open) DungeonWorld.OpenChests = null;
            return Open;
        }

        /// <summary>
        /// Settles every half of the open chest. It does nothing when no chest is open.
        /// </summary>
        static void SettleChests()
        {
            if (DungeonWorld.OpenChests == null) return;
            foreach (DungeonChest h in DungeonWorld.OpenChests) h.Settle();
        }

        /// <summary>
        /// Reads the bag input slot 41 directly. It does nothing when the slot is empty or the bag
        /// is cooling. A refused duplicate closes the screen after AfterClick has settled the
        /// click.
        /// </summary>
        void TryDuplicate()
        {
            List<Item> s = MinerInv.Slots[BagInput];
            if (s.Count == 0 || LehBag.ScreenCooling) return;
            bool accepted = LehBag.Duplicate(s);
            AfterClick();
            if (!accepted) CloseScreen();
        }

        internal static void OpenSmithing(Func<bool> there = null)
        {
            if (instance == null || Open) return;
            tableThere = there;
            instance.OpenScreen(ScreenKind.Smithing);
            if (!Open) tableThere = null;
            instance.AfterClick(); // settles a base if the grid loaded with one in it
        }

        /// <summary>
        /// Opens smithing from the hand. The predicate always returns true, so Update never closes
        /// this screen for lack of a table. One unit of the template, found in MinerInv slots 0 to
        /// 40, moves into the template slot and is tagged there.
        /// </summary>
        internal static void OpenSmithing(Item template)
        {
            if (instance == null || Open || template == null) return;
            tableThere = () => true; // opened from the hand, not at a table: no table to stay by
            instance.OpenScreen(ScreenKind.Smithing);
            // Plant the given template so the recipe can accept it
            for (int i = 0; i < 41; i++)
                if (MinerInv.Slots[i].Contains(template))
                {
                    // From a stack of several, one unit is split off and the rest stays put. A
                    // single template moves itself, so it is removed from its old slot.
                    Item it = MinerInv.Count(template) > 1 ? MinerInv.Split(template, 1) : template;
                    if (it == template) MinerInv.Slots[i].Remove(template);
                    MinerInv.Slots[SmithTemplate].Add(it);
                    MinerInv.SetTag(it, SmithTemplate);
                    break;
                }
            instance.AfterClick();
        }

        internal static void Hide() { if (Open && instance != null) instance.CloseScreen(); }

        /// <summary>
        /// These share MinerInv slots 41 to 43 with the crafting grid, the bag input, the anvil and
        /// the stonecutter. Which meaning applies depends on `screen`.
        /// </summary>
        const int SmithTemplate = 41, SmithBase = 42, SmithAddition = 43;

        const int BagInput = 41;

        // ---------------- Anvil ----------------

        const int AnvilLeft = 41, AnvilRight = 42;
        /// <summary>
        /// The name typed on the anvil. UpdateAnvil reloads it from the left item whenever that
        /// item object changes.
        /// </summary>
        string anvilName = "";
        Item anvilNameFor;          // the item under the name; changes reset the letters
        Item anvilPreview;          // what the result slot would give
        /// <summary>
        /// Units of the right-hand item the result consumes, filled by DungeonAnvil.Result's out
        /// parameter. TakeAnvil subtracts it from the right stack.
        /// </summary>
        int anvilUsed;

        /// <summary>
        /// Clears the name state before opening. A refused open also tells the dungeon that the
        /// anvil closed.
        /// </summary>
        internal static void OpenAnvil(Func<bool> there)
        {
            if (instance == null || Open) return;
            tableThere = there;
            instance.anvilName = "";
            instance.anvilNameFor = null;
            instance.anvilPreview = null;
            instance.OpenScreen(ScreenKind.Anvil);
            if (!Open) { tableThere = null; DungeonWorld.AnvilClosed(); }
        }

        // While a name is typed the keys are letters, not keybinds.
        bool AnvilTyping() { return Open && screen == ScreenKind.Anvil && MinerInv.Slots[41].Count > 0; }

        float anvilFocusAt;         // caret restarts its blink at a keystroke

        /// <summary>
        /// A new left item restarts the name and the caret. The preview is recomputed on every
        /// call. When there is a preview, a recipe with id "anvil" is set so TakeResult and the
        /// result slot see a non-null recipe.
        /// </summary>
        void UpdateAnvil()
        {
            Item it = Top(MinerInv.Slots[AnvilLeft]);
            if (it != anvilNameFor)
            {
                anvilNameFor = it;
                anvilName = it != null ? DungeonAnvil.Clean(MinerItems.Name(it)) : "";
                anvilFocusAt = Time.unscaledTime;
            }
            anvilPreview = DungeonAnvil.Result(it, Top(MinerInv.Slots[AnvilRight]), it != null ? anvilName : null, out anvilUsed);
            recipe = anvilPreview != null ? new MCRecipe { id = "anvil", result = MCItems.IdOf(anvilPreview) ?? "", count = 1 } : null;
        }

        // typing into the name field
        bool AnvilKey(Event e)
        {
            // Escape is not consumed, so it falls through and Update can close the screen.
            if (!AnvilTyping()) return false;
            if (e.keyCode == KeyCode.Escape) return false;
            string before = anvilName;
            if (e.keyCode == KeyCode.Backspace)
            {
                if (anvilName.Length > 0)
                {
                    if (e.control)
                    {
                        // Ctrl+Backspace strips trailing spaces, then the last word. For "iron
                        // sword  ", n goes from 12 past the two spaces to 10, then past "sword" to
                        // 5, leaving "iron ".
                        int n = anvilName.Length;
                        while (n > 0 && anvilName[n - 1] == ' ') n--;
                        while (n > 0 && anvilName[n - 1] != ' ') n--;
                        anvilName = anvilName.Substring(0, n);
                    }
                    else anvilName = anvilName.Substring(0, anvilName.Length - 1);
                }
            }
            else if (e.control && e.keyCode == KeyCode.V) anvilName = DungeonAnvil.Clean(anvilName + GUIUtility.systemCopyBuffer);
            else if (e.character >= 32 && !e.control) anvilName = DungeonAnvil.Clean(anvilName + e.character);
            // Returns true even when the text did not change, so every key is taken while the name
            // field is live and none reaches KeyPressed.
            if (anvilName != before) { anvilFocusAt = Time.unscaledTime; UpdateAnvil(); }
            return true;
        }

        /// <summary>
        /// Nothing happens when there is no preview, or when a plain click comes while something is
        /// already carried. The whole left stack is discarded, and anvilUsed units come off the
        /// right stack: a right stack of 3 with 1 used keeps 2.
        /// </summary>
        void TakeAnvil(bool toInventory)
        {
            List<Item> carried = MinerInv.Carried;
            Item r = anvilPreview;
            if (r == null || (!toInventory && carried.Count > 0)) return;
            anvilPreview = null;
            List<Item> left = MinerInv.Slots[AnvilLeft];
            foreach (Item i in left) MinerInv.Discard(i);
            left.Clear();
            List<Item> right = MinerInv.Slots[AnvilRight];
            if (anvilUsed > 0 && right.Count > 0)
            {
                Item i = right[0];
                int c = MinerInv.Count(i) - anvilUsed;
                if (c <= 0) { right.Clear(); MinerInv.Discard(i); }
                else MCItems.SetCount(i, c);
            }
            if (toInventory)
            {
                List<Item> one = new List<Item> { r };
                // Menu indices 3 to 38 are the player's inventory on the anvil screen. Reverse
                // order tries the hotbar end first. Whatever does not fit is stored and dropped in
                // the world.
                MoveItemStackTo(one, 3, 39, true);
                if (one.Count > 0) { MinerInv.EnsureStored(one[0]); MinerInv.DropToWorld(one[0]); }
            }
            else carried.Add(r);
            DungeonWorld.AnvilTaken();
            UpdateResult();
        }

        /// <summary>
        /// From the result or the inputs (menu 1 or 2), items go to the player's inventory. From
        /// the inventory, they go to the left input if it is empty, then the right input, then
        /// across between main rows (3 to 29) and hotbar (30 to 38).
        /// </summary>
        bool AnvilQuickMove(int k, List<Item> s)
        {
            if (k == 1 || k == 2) return MoveItemStackTo(s, 3, 39, false);
            if (MinerInv.Slots[AnvilLeft].Count == 0 && MoveItemStackTo(s, 1, 2, false)) return true;
            if (MoveItemStackTo(s, 2, 3, false)) return true;
            return k >= 30 ? MoveItemStackTo(s, 3, 30, false) : MoveItemStackTo(s, 30, 39, false);
        }

        /// <summary>
        /// Draws the panel art, the title, the name field, and an error mark when the inputs give
        /// no result.
        /// </summary>
        void DrawAnvil(Color label)
        {
            MCAssets.Blit(MCData.Gui("container_anvil.png"), leftPos, topPos, 0, 0, 176, 166);
            MCFont.Draw("Repair & Name", leftPos + 60, topPos + 6, label, false);
            MCFont.Draw("Inventory", leftPos + 8, topPos + imageH - 94, label, false);
            bool live = MinerInv.Slots[41].Count > 0;
            Texture2D box = MCData.Gui(live ? "container_anvil_text_field.png" : "container_anvil_text_field_disabled.png");
            if (box != null) MCAssets.Blit(box, leftPos + 59, topPos + 20, 0, 0, 110, 16);
            // the typed name: fits the box, and the caret walks behind it
            if (live)
            {
                string shown = anvilName;
                while (shown.Length > 0 && MCFont.Width(shown) > 100) shown = shown.Substring(1);
                float fx = leftPos + 62, fy = topPos + 24;
                MCFont.Draw(shown, fx, fy, Color.white, true);
                // The caret alternates between 0.3 s shown and 0.3 s hidden, starting shown at the
                // last keystroke. At 0.45 s, (int)1.5 = 1 is odd, so it is hidden.
                if (((int)((Time.unscaledTime - anvilFocusAt) / 0.3f)) % 2 == 0)
                    MCFont.Draw("_", fx + MCFont.Width(shown), fy, Color.white, true);
            }
            if ((MinerInv.Slots[41].Count > 0 || MinerInv.Slots[42].Count > 0) && anvilPreview == null)
            {
                Texture2D err = MCData.Gui("container_anvil_error.png");
                if (err != null) MCAssets.Blit(err, leftPos + 99, topPos + 45, 28, 21);
            }
        }

        const float Crawl = 0.4f;   // seconds a newborn takes to arrive

        enum Click { Pickup, QuickMove, Swap, Clone, Throw, QuickCraft, PickupAll }

        /// <summary>
        /// Rebuilds `menu` for `screen`, which fixes every menu index. Inventory: 0 result, 1 to 4
        /// grid, 5 to 8 armour (slot 39 first), 9 to 35 main, 36 to 44 hotbar, 45 offhand, then 46
        /// (and 47) for extra slots. Crafting: 0 result, 1 to 9 grid, 10 to 45 inventory.
        /// </summary>
        void BuildMenu()
        {
            menu.Clear();
            imageW = 176; imageH = 166;
            switch (screen)
            {
                case ScreenKind.Inventory:
                    gridW = 2;
                    menu.Add(new MSlot { x = 154, y = 28, role = Role.Result });
                    for (int r = 0; r < 2; r++)
                        for (int c = 0; c < 2; c++)
                            menu.Add(Inv(GridStart + c + r * 2, 98 + c * 18, 18 + r * 18));
                    for (int i = 0; i < 4; i++)
                    {
                        MSlot a = Inv(39 - i, 8, 8 + i * 18); a.role = Role.Armor; a.armor = 39 - i; menu.Add(a);
                    }
                    AddPlayerInventory(84);
                    MSlot off = Inv(40, 77, 62); off.role = Role.Offhand; menu.Add(off);
                    // the extra pair sits one slot above the offhand; the outer arms take two
                    if (ThingArms.ItemPairs)
                    {
                        MSlot f = Inv(50, 77, 44); f.role = Role.Offhand; f.framed = true;
                        menu.Add(f);
                    }
                    else if (ThingArms.OuterSlots)
                    {
                        MSlot lo = Inv(50, 77, 44); lo.framed = true; lo.frameTint = OuterTint;
                        menu.Add(lo);
                        MSlot hi = Inv(51, 77, 26); hi.framed = true; hi.frameTint = OuterTint;
                        menu.Add(hi);
                    }
                    break;
                case ScreenKind.Crafting:
                    gridW = 3;
                    menu.Add(new MSlot { x = 124, y = 35, role = Role.Result });
                    for (int r = 0; r < 3; r++)
                        for (int c = 0; c < 3; c++)
                            menu.Add(Inv(GridStart + c + r * 3, 30 + c * 18, 17 + r * 18));
                    AddPlayerInventory(84);
                    break;
                case ScreenKind.LehBag:
                    MSlot x = Inv(BagInput, 80, 25); x.role = Role.BagInput; menu.Add(x);
                    AddPlayerInventory(84);
                    break;
                case ScreenKind.EnderChest:
                    imageH = 133;
                    for (int c = 0; c < 3; c++)
                    {
                        int cc = c;
                        // The loop variable is copied because a C# lambda in a `for` loop captures
                        // the one shared variable. Without the copy, every getter would see the
                        // final value 3.
                        menu.Add(new MSlot { get = () => EnderChest.Slots[cc], x = 62 + cc * 18, y = 20, role = Role.Chest, chest = cc });
                    }
                    AddPlayerInventory(51);
                    break;
                case ScreenKind.Furnace:
                    DungeonFurnace fu = DungeonWorld.OpenFurnace;
                    // The furnace is captured once, at build time. Slots are 0 input, 1 fuel and 2
                    // output, and `chest` carries that index for the lock check in MayPlace.
                    menu.Add(new MSlot { get = () => fu != null ? fu.slots[0] : noItems, x = 56, y = 17, role = Role.FurnaceIn, chest = 0 });
                    menu.Add(new MSlot { get = () => fu != null ? fu.slots[1] : noItems, x = 56, y = 53, role = Role.FurnaceFuel, chest = 1 });
                    menu.Add(new MSlot { get = () => fu != null ? fu.slots[2] : noItems, x = 116, y = 35, role = Role.FurnaceOut, chest = 2 });
                    AddPlayerInventory(84);
                    break;
                case ScreenKind.Chest:
                    DungeonChest[] halves = DungeonWorld.OpenChests;
                    // Three rows per half. One half gives imageH 168 and the inventory at top 85;
                    // two halves give 222 and 139.
                    int rows = halves.Length * 3;
                    imageH = 114 + rows * 18;
                    for (int r = 0; r < rows; r++)
                        for (int c = 0; c < 9; c++)
                        {
                            int idx = r * 9 + c;
                            // idx / 27 picks the half and idx % 27 the slot in it: idx 30 is half
                            // 1, slot 3.
                            DungeonChest ch = halves[idx / 27];
                            int sl = idx % 27;
                            menu.Add(new MSlot { get = () => ch.slots[sl], x = 8 + c * 18, y = 18 + r * 18, role = Role.Box, chest = idx });
                        }
                    AddPlayerInventory(103 + (rows - 4) * 18);
                    break;
                case ScreenKind.EndRot:
                    EndRot.EnsureLoaded();
                    // Eight nest slots in reading order, skipping the centre, so EndRot.Slots 0 to
                    // 7 map to menu 0 to 7, with the inventory after them.
                    int nc2 = 0;
                    for (int nr = 0; nr < 3; nr++)
                        for (int nc = 0; nc < 3; nc++)
                        {
                            if (nr == 1 && nc == 1) continue;   // the heart is not yours to fill
                            int nsl = nc2++;
                            menu.Add(new MSlot { get = () => EndRot.Slots[nsl], x = 62 + nc * 18, y = 17 + nr * 18, role = Role.Nest, chest = nsl });
                        }
                    AddPlayerInventory(84);
                    break;
                case ScreenKind.Stonecutter:
                    // Stonecutter menu: 0 input, 1 result, 2 to 28 main, 29 to 37 hotbar.
                    MSlot sin = Inv(CutterIn, 20, 33); sin.role = Role.CutterIn; menu.Add(sin);
                    menu.Add(new MSlot { x = 143, y = 33, role = Role.Result });
                    AddPlayerInventory(84);
                    break;
                case ScreenKind.Anvil:
                    menu.Add(new MSlot { x = 134, y = 47, role = Role.Result });
                    menu.Add(Inv(AnvilLeft, 27, 47));
                    menu.Add(Inv(AnvilRight, 76, 47));
                    AddPlayerInventory(84);
                    break;
                case ScreenKind.Smithing:
                    menu.Add(new MSlot { x = 98, y = 48, role = Role.Result });
                    MSlot tpl = Inv(SmithTemplate, 8, 48); tpl.role = Role.Template; menu.Add(tpl);
                    MSlot bas = Inv(SmithBase, 26, 48); bas.role = Role.Base; menu.Add(bas);
                    MSlot add = Inv(SmithAddition, 44, 48); add.role = Role.Addition; menu.Add(add);
                    AddPlayerInventory(84);
                    break;
            }
        }

        /// <summary>
        /// The getter looks up MinerInv.Slots[slot] on every call, so it always sees whatever list
        /// that index holds at the time.
        /// </summary>
        MSlot Inv(int slot, int x, int y) { return new MSlot { get = () => MinerInv.Slots[slot], x = x, y = y }; }

        /// <summary>
        /// Adds three rows for MinerInv slots 9 to 35, then the hotbar (slots 0 to 8) 58 units
        /// below the top: three rows of 18 plus a 4-unit gap.
        /// </summary>
        void AddPlayerInventory(int top)
        {
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 9; c++)
                    menu.Add(Inv(c + (r + 1) * 9, 8 + c * 18, top + r * 18));
            for (int c = 0; c < 9; c++) menu.Add(Inv(c, 8 + c * 18, top + 58));
        }

        /// <summary>
        /// Only the inventory and crafting screens have a guide button. The other screens get null.
        /// </summary>
        System.Nullable<Rect> GuideButton()
        {
            Rect gr = screen == ScreenKind.Inventory ? GuideButtonInv : screen == ScreenKind.Crafting ? GuideButtonCraft : default(Rect);
            if (screen != ScreenKind.Inventory && screen != ScreenKind.Crafting) return null;
            return new Rect(leftPos + gr.x, topPos + gr.y, gr.width, gr.height);
        }

        Texture2D button, buttonHover, buttonOff;   // idle, hover, disabled

        // ---------------- mouse ----------------

        int hovered = -1;
        /// <summary>
        /// Starts at -2 so the first OnGUI, with hovered at -1, registers as a change and resets
        /// the bundle selection.
        /// </summary>
        int bundleHover = -2;

        int scale = 2;

        /// <summary>
        /// Finds the largest ns where Screen/(ns+1) is at least 320 by 240, then uses one less. At
        /// 1920 by 1080 the loop stops at ns 4 (1080/5 = 216 &lt; 240), so scale is 3 and W by H is
        /// 640 by 360. At 1280 by 720, ns is 3, scale 2, and the size is again 640 by 360.
        /// </summary>
        void ComputeScale()
        {
            int ns = 1;
            while (Screen.width / (ns + 1) >= 320 && Screen.height / (ns + 1) >= 240) ns++;
            scale = Mathf.Max(1, ns - 1); hudScale = scale; HudScaleNow = hudScale;
            hudW = Mathf.Floor(Screen.width / (float)hudScale);
            hudH = Mathf.Floor(Screen.height / (float)hudScale);
            W = Mathf.Floor(Screen.width / (float)scale);
            H = Mathf.Floor(Screen.height / (float)scale);
            mx = Input.mousePosition.x / scale;
            my = (Screen.height - Input.mousePosition.y) / scale;
            leftPos = ((int)W - imageW) / 2;
            topPos = ((int)H - imageH) / 2;
        }

        /// <summary>
        /// Handles input events first, then draws on Repaint. The GUI matrix is saved and restored
        /// in `finally`, so an exception cannot leave the scale applied to other components' GUI.
        /// </summary>
        void OnGUI()
        {
            if (!MinerInv.Active || KingDeath.Active) return;
            GUI.depth = -1000;
            ComputeScale();
            Matrix4x4 oldM = GUI.matrix;
            // Everything below is drawn and hit-tested in GUI units, the same units as mx, my,
            // leftPos and topPos.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            Event e = Event.current;
            try
            {
                if (Open)
                {
                    hovered = FindSlot(mx, my);
                    // a newly hovered slot resets the bundle selection
                    if (hovered != bundleHover) { bundleHover = hovered; RelicBundle.Selected = -1; }
                    switch (e.type)
                    {
                        case EventType.MouseDown: MouseClicked(e.button); e.Use(); break;
                        case EventType.MouseDrag: MouseDragged(e.button); e.Use(); break;
                        case EventType.MouseUp: MouseReleased(e.button); e.Use(); break;
                        case EventType.ScrollWheel:
                            // Scrolling over a bundle cycles its selection with wrap-around. From
                            // no selection, scrolling down picks 0 and scrolling up picks the last
                            // item. With 3 items, selection 2 plus one step gives (2 + 1 + 3) % 3
                            // = 0.
                            if (hovered >= 0 && Stack(hovered).Count > 0 && RelicBundle.Is(Stack(hovered)[0]) && e.delta.y != 0f)
                            {
                                int nc = RelicBundle.Contents(Stack(hovered)[0]).Count;
                                if (nc > 0)
                                {
                                    int dir = e.delta.y > 0f ? 1 : -1;
                                    RelicBundle.Selected = RelicBundle.Selected < 0 ? (dir > 0 ? 0 : nc - 1) : (RelicBundle.Selected + dir + nc) % nc;
                                }
                                e.Use(); break;
                            }
                            if (screen == ScreenKind.Stonecutter && CutScrollActive() && e.delta.y != 0f)
                            {
                                // One notch moves the handle by one off-screen row. With 20 cuts
                                // there are 5 rows, 2 of them off-screen, so one notch gives 0.5,
                                // and cutStart = (int)(0.5 × 2 + 0.5) × 4 = 4.
                                cutScroll = Mathf.Clamp01(cutScroll + Mathf.Sign(e.delta.y) / CutOffscreenRows());
                                cutStart = (int)(cutScroll * CutOffscreenRows() + 0.5f) * 4;
                            }
                            // Every scroll event is consumed while a screen is open, including
                            // ones that changed nothing.
                            e.Use(); break;
                        case EventType.KeyDown:
                            // typing a name: the keys go to the name field
                            if (screen == ScreenKind.Anvil && AnvilKey(e)) { e.Use(); break; }
                            if (e.keyCode != KeyCode.None) KeyPressed(e.keyCode, e.control);
                            break;
                    }
                }
                // The HUD is drawn at hudScale, then the matrix returns to `scale` for the screen
                // panel, which is drawn on top.
                if (e.type == EventType.Repaint)
                {
                    // the HUD hides while paused, unless a screen is open
                    if (CL_GameManager.gMan == null || !CL_GameManager.gMan.isPaused || Open)
                    {
                        GUI.matrix = Matrix4x4.Scale(new Vector3(hudScale, hudScale, 1));
                        DrawHotbar();
                        MCSurvival.DrawHud(hudW, hudH);
                        WitherCurse.DrawWisps();
                        ArchieMana.DrawHud(hudW, hudH);
                        CombatFatigue.DrawHud(hudW, hudH);
                        MCChat.Draw(hudW, hudH);
                        TridentLoyalty.DrawMarker(hudW, hudH, hudScale);
                        ArchiePull.DrawMarker(hudW, hudH, hudScale);
                        EleanorWeather.DrawHud(hudW, hudH);
                        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
                    }
                    if (Open) DrawScreen();
                }
            }
            catch (Exception ex) { Plugin.Log.LogError("[mcinv] gui: " + ex); }
            finally { GUI.matrix = oldM; }
        }

        /// <summary>
        /// A slot without a getter reads as the shared empty list.
        /// </summary>
        List<Item> Stack(int k) { return menu[k].get != null ? menu[k].get() : noItems; }

        // ---------------- hotbar ----------------

        static readonly UnityEngine.Color OtherPairTint = new UnityEngine.Color(0.62f, 0.1f, 0.1f, 1f);
        static readonly UnityEngine.Color OuterTint = new UnityEngine.Color(1f, 0.66f, 0.66f, 1f);

        /// <summary>
        /// The 182-wide bar is centred on the HUD. Slots step by 20, and the 24 by 23 selection
        /// frame sits 1 unit left of and above its slot. With item pairs, the other pair's
        /// selection is drawn tinted underneath.
        /// </summary>
        void DrawHotbar()
        {
            int cx = (int)hudW / 2;
            float bottom = hudH;
            MCAssets.Blit(hotbarTex, cx - 91, bottom - 22f, 0f, 0f, 182f, 22f);
            bool pairs = ThingArms.ItemPairs;
            Color was = GUI.color;
            if (pairs)
            {
                GUI.color = OtherPairTint;
                MCAssets.Blit(selTex, cx - 91 - 1 + MinerInv.OtherSelected * 20, bottom - 22f - 1f, 0f, 0f, 24f, 23f);
                GUI.color = was;
            }
            if (!ArchieStaff.Out)
                MCAssets.Blit(selTex, cx - 91 - 1 + MinerInv.Selected * 20, bottom - 22f - 1f, 0f, 0f, 24f, 23f);
            List<Item> off = MinerInv.Slots[40];
            bool lefty = HNRSettings.LeftHanded && offRightTex != null;
            // Offhand frames sit 29 units beyond the bar's edge, on the right for left-handed play
            // and on the left otherwise. Each step moves another 29 out. With pairs and Set 1, the
            // offhand takes step 1 and the other pair step 0.
            float OffX(int step) { return lefty ? cx + 91 + step * 29 : cx - 91 - 29 - step * 29; }
            List<Item> other = pairs ? MinerInv.Slots[50] : null;
            int offStep = pairs && ThingArms.Set == 1 ? 1 : 0;
            int otherStep = 1 - offStep;
            if (off.Count > 0)
                MCAssets.Blit(lefty ? offRightTex : offTex, OffX(offStep), bottom - 23f, 0f, 0f, 29f, 24f);
            if (other != null && other.Count > 0)
            {
                GUI.color = OtherPairTint;
                MCAssets.Blit(lefty ? offRightTex : offTex, OffX(otherStep), bottom - 23f, 0f, 0f, 29f, 24f);
                GUI.color = was;
            }
            for (int k = 0; k < 9; k++)
                DrawHotbarStack(k, MinerInv.Slots[k], cx - 90 + k * 20 + 2, bottom - 16f - 3f);
            if (off.Count > 0)
                DrawHotbarStack(9, off, OffX(offStep) + (lefty ? 10 : 3), bottom - 16f - 3f);
            if (other != null && other.Count > 0)
                DrawHotbarStack(10, other, OffX(otherStep) + (lefty ? 10 : 3), bottom - 16f - 3f);
            Drowned.DrawSlot(cx, bottom);
            Abilities.DrawSlot(cx, bottom);
            Abilities.DrawScreen(cx * 2f, bottom);
            // the held item's name fades out two seconds after it was picked
            float fade = 2f - (Time.unscaledTime - nameShownAt);
            Item held = ArchieStaff.HeldItem ?? (MinerInv.Slots[MinerInv.Selected].Count > 0 ? MinerInv.Slots[MinerInv.Selected][0] : null);
            if (fade > 0f && held != null && !Open)
            {
                string name = MinerItems.Name(held);
                float alpha = Mathf.Clamp01(fade * 20f * 256f / 10f / 255f);
                if (alpha > 0.02f)
                {
                    int w = MCFont.Width(name);
                    // The name sits above the hotbar and is raised 8 more units while that extra
                    // bar is shown for the player.
                    MCFont.Draw(name, ((int)hudW - w) / 2, bottom - 59f + 7f - (WitheromeoBar.On(ENT_Player.playerObject) ? 8 : 0), new Color(1f, 1f, 1f, alpha), true);
                }
            }
        }

        // ---------------- pickup pops ----------------

        // hotbar 0 - 8, offhand (9) and the extra pair (10) pop when a stack arrives
        // while no screen is open.
        readonly int[] hotCount = new int[11];
        readonly Item[] hotItem = new Item[11];
        readonly float[] popUntil = new float[11];
        bool hotSeen;

        /// <summary>
        /// Indices 0 to 8 map to hotbar slots, 9 to offhand slot 40 and 10 to slot 50. A pop lasts
        /// 0.25 s and fires when the count rises or an item lands in a slot that was empty. The
        /// first call only records counts, and no pops fire while a screen is open.
        /// </summary>
        void TrackPops()
        {
            for (int k = 0; k < 11; k++)
            {
                List<Item> s = MinerInv.Slots[k == 10 ? 50 : (k == 9 ? 40 : k)];
                int n = MinerInv.Count(s);
                Item it = s.Count > 0 ? s[0] : null;
                if (hotSeen && !Open && n > 0 && (n > hotCount[k] || (it != hotItem[k] && hotItem[k] == null)))
                    popUntil[k] = Time.unscaledTime + 0.25f;
                hotCount[k] = n;
                hotItem[k] = it;
            }
            hotSeen = true;
        }

        void DrawHotbarStack(int index, List<Item> stack, float x, float y)
        {
            if (stack == null || stack.Count == 0) return;
            // `left` counts down in 0.05 s units, from 5 at the start of a pop. squash = 1 +
            // left/5, so the icon starts at half width and 1.5 times height and eases back to 1.
            float left = (popUntil[index] - Time.unscaledTime) / 0.05f;
            if (left <= 0f) { DrawStack(stack, x, y, null); return; }
            Item it = stack[0];
            float squash = 1f + left / 5f;
            Matrix4x4 m = GUI.matrix;
            Vector3 pivot = new Vector3(x + 8f, y + 12f, 0f);
            // Scales about the point (x+8, y+12), near the icon's lower middle, so the squash
            // stays anchored there.
            GUI.matrix = m * Matrix4x4.Translate(pivot) * Matrix4x4.Scale(new Vector3(1f / squash, (squash + 1f) / 2f, 1f)) * Matrix4x4.Translate(-pivot);
            Glitched.Icon(MinerItems.Icon(it), it, x, y);
            GUI.matrix = m;
            // Count and durability are drawn after the matrix is restored, so they do not squash
            // with the icon.
            DrawIcon(null, x, y, MinerInv.Count(stack), MinerItems.Durability(it), null);
            ItemCooldowns.Draw(it, x, y);
        }

        /// <summary>
        /// The durability bar shows only when current is below max. Its width is 13 × fraction and
        /// its hue is fraction/3, so a full item is green and an empty one red. Half durability
        /// gives 7 units (RoundToInt of 6.5 rounds to even, 6) in a yellow hue.
        /// </summary>
        static void DrawIcon(Texture2D icon, float x, float y, int count, (float, float)? dur, string countOverride)
        {
            if (icon != null) MCAssets.Blit(icon, x, y, 16f, 16f);
            if (dur.HasValue && dur.Value.Item1 < dur.Value.Item2)
            {
                float frac = Mathf.Clamp01(dur.Value.Item1 / dur.Value.Item2);
                int bar = Mathf.RoundToInt(13f * frac);
                MCAssets.Fill(x + 2f, y + 13f, 13f, 2f, Color.black);
                MCAssets.Fill(x + 2f, y + 13f, bar, 1f, Color.HSVToRGB(frac / 3f, 1f, 1f));
            }
            string text = countOverride ?? (count > 1 ? MCFont.Num(count) : null);
            if (text != null)
            {
                // Text starting with "§e" is drawn yellow and the marker is removed. Counts are
                // right-aligned to end at x+17.
                Color c = text.Length >= 2 && text[0] == '§' && text[1] == 'e' ? new Color(1f, 1f, 0.33f) : Color.white;
                if (text.IndexOf('§') >= 0) text = text.Replace("§e", "");
                MCFont.Draw(text, x + 19f - 2f - MCFont.Width(text), y + 6f + 3f, c, true);
            }
        }

        static void DrawStack(List<Item> stack, float x, float y, string countOverride)
        {
            if (stack == null || stack.Count == 0) return;
            Item it = stack[0];
            Glitched.Icon(MinerItems.Icon(it), it, x, y);
            DrawIcon(null, x, y, MinerInv.Count(stack), MinerItems.Durability(it), countOverride);
            ItemCooldowns.Draw(it, x, y);
        }

        // ---------------- drawing ----------------

        readonly UnityEngine.Texture2D[] nestTex = new UnityEngine.Texture2D[6];
        /// <summary>
        /// Loaded on first use and cached per stage. Indices 0 to 5 match DrawNest's stages.
        /// </summary>
        UnityEngine.Texture2D NestTex(int f)
        {
            if (nestTex[f] == null) nestTex[f] = MinerPickaxe.Load(Path.Combine(Endermite.Dir, "nest_" + f + ".png"));
            return nestTex[f];
        }

        // the nest shows the rot's progress in five stages and bumps when a stage changes
        int nestShown = -1;
        float nestStepAt = -9f;
        /// <summary>
        /// The stage is floor(progress × 5) clamped to 0 to 4, or 5 when full: a progress of 0.63
        /// gives stage 3. A stage change bumps the nest, except on the first draw, when nestShown
        /// is still -1.
        /// </summary>
        void DrawNest(float x, float y)
        {
            float now = Time.unscaledTime;
            int want = EndRot.Full ? 5 : Mathf.Clamp(Mathf.FloorToInt(EndRot.Progress * 5f), 0, 4);
            if (want != nestShown) { if (nestShown >= 0) nestStepAt = now; nestShown = want; }
            Texture2D nt = NestTex(want);
            if (nt == null) return;
            // a slow, continuous squash, calmer when full
            float scaleX = 1f, scaleY = 1f;
            float shake = EndRot.Full ? 0.015f * Mathf.Sin(now * 1.1f) : 0.035f * Mathf.Sin(now * 2.4f);
            scaleX += shake; scaleY -= shake;
            float since = now - nestStepAt;
            // A decaying wobble over 0.3 s after a stage change. exp(-12t) has dropped below 3% by
            // its end.
            if (since < 0.3f) { float bump = Mathf.Exp(-since * 12f) * Mathf.Sin(since * 30f) * 0.12f; scaleX += bump; scaleY += bump; }
            float since2 = now - EndRot.LastBirth;
            if (since2 < 0.6f) { float wob = Mathf.Exp(-since2 * 7f) * Mathf.Sin(since2 * 22f) * 0.3f; scaleX += wob; scaleY -= wob; }
            float nw = 16f * scaleX, nh = 16f * scaleY;
            // Anchored at the bottom centre of the 16 by 16 cell, so the squash grows upward from
            // the slot floor.
            MCAssets.Blit(nt, x + 8f - nw / 2f, y + 16f - nh, nw, nh);
            Color mote = new Color(0.86f, 0.5f, 1f, 1f);
            // a birth: bright motes burst up out of the heart and die away
            if (since2 < 0.7f)
                for (int m = 0; m < 7; m++)
                {
                    // Seven motes, their angles stepped by 2.39 radians and wrapped to a full
                    // turn, spread around the heart. Each one rises 10 units and fades as 1 - p²
                    // over 0.7 s.
                    float a = (m * 2.39f) % (Mathf.PI * 2f);
                    float p = since2 / 0.7f;
                    float ox = x + 8f + Mathf.Cos(a) * (3f + 8f * p), oy = y + 9f - 10f * p + Mathf.Sin(a) * 3f * p;
                    MCAssets.Fill(Mathf.Floor(ox), Mathf.Floor(oy), 1f, 1f, new Color(mote.r, mote.g, mote.b, 1f - p * p));
                }
            // while growing: a dull mote drifts up, at a different place each time
            if (!EndRot.Full && want > 0)
            {
                float t = now / 0.9f, ph = t - Mathf.Floor(t);
                // The whole-cycle index changes every 0.9 s. Multiplied by a constant and taken
                // modulo 11, it gives a column 0 to 10, so each cycle's mote starts at a different
                // x.
                int slot = Mathf.FloorToInt(t) * 7919;
                float ox = x + 3f + slot % 11, oy = y + 11f - 9f * ph;
                MCAssets.Fill(Mathf.Floor(ox), Mathf.Floor(oy), 1f, 1f, new Color(mote.r, mote.g, mote.b, (1f - ph) * 0.8f));
            }
        }

        // a new thought slides from the heart slot to its place as it arrives
        void DrawNewborn(Item it, float x, float y, int at)
        {
            // p runs from 0 to 1 over Crawl seconds. A cubic ease-out moves the icon from the
            // heart to its slot along an arc peaking 4 units up at mid-flight, and `grow`
            // overshoots and settles at full size.
            Vector2 from = new Vector2(leftPos + 80, topPos + 35);   // the heart slot's middle
            float p = Mathf.Clamp01((Time.unscaledTime - EndRot.BornAt[at]) / Crawl);
            float t = 1f - (1f - p) * (1f - p) * (1f - p);            // ease out
            float cx = Mathf.Lerp(from.x, x, t), cy = Mathf.Lerp(from.y, y, t) - Mathf.Sin(p * Mathf.PI) * 4f;
            // At p = 0, grow is 1 - 1 × 1 = 0, so nothing is drawn until it passes 0.02.
            float grow = 1f - Mathf.Exp(-p * 7f) * Mathf.Cos(p * 11f);
            Texture2D ico = MinerItems.Icon(it);
            if (ico != null && grow > 0.02f)
                MCAssets.Blit(ico, cx + 8f - 8f * grow, cy + 8f - 8f * grow, 16f * grow, 16f * grow);
        }

        static readonly string[] BaseGhosts = { "helmet", "sword", "chestplate", "pickaxe", "leggings", "axe", "boots", "hoe", "shovel", "spear" };
        static readonly string[] BaseGhostFiles = Array.ConvertAll(BaseGhosts, g => "slot_" + g + ".png");

        // the sketch an empty smithing slot shows
        static Texture2D Ghost(Role r)
        {
            switch (r)
            {
                case Role.Template: return MCData.Gui("slot_smithing_template_netherite_upgrade.png");
                case Role.Addition: return MCData.Gui("slot_ingot.png");
                // The empty base slot cycles through the ten sketches, one every 1.5 s: at 16 s,
                // (int)(16/1.5) = 10, and 10 % 10 = 0 shows the helmet.
                case Role.Base: return MCData.Gui(BaseGhostFiles[(int)(Time.unscaledTime / 1.5f) % BaseGhostFiles.Length]);
                default: return null;
            }
        }

        // ---------------- tooltips ----------------

        readonly List<(string, Color)> effLines = new List<(string, Color)>();
        /// <summary>
        /// Cleared and refilled on every draw instead of allocated anew.
        /// </summary>
        readonly List<string> tipLines = new List<string>();
        readonly List<Color> tipColours = new List<Color>();
        static readonly List<(string, Color)> NoLines = new List<(string, Color)>();

        /// <summary>
        /// A negative tick count is shown as "∞", drawn by MCEffects.Infinite and counted as 8
        /// units wide. The name line is followed by a 12-unit gap, and later lines by 10.
        /// </summary>
        void EffectTooltip(MCEffect e)
        {
            int ticks = MCEffects.TicksLeft(e);
            List<(string, Color)> lines = effLines;
            lines.Clear();
            lines.Add((e.name, Color.white));
            lines.Add((ticks >= 0 ? MCEffects.Duration(ticks) : "∞", MCAssets.Argb(0xFF7F7F7F)));
            foreach (string about in e.about) lines.Add((about, MCEffects.AboutColour(e)));
            int w = 0;
            foreach ((string, Color) l in lines) w = Mathf.Max(w, l.Item1 == "∞" ? 8 : MCFont.Width(l.Item1));
            int h = 10 + (lines.Count - 1) * 10;
            float tx = mx + 12f, ty = my - 12f;
            // A tooltip that would pass the right edge flips to the cursor's left, but never
            // closer than 4 units to the left edge. One that would pass the bottom is pushed up to
            // fit.
            if (tx + w > W) tx = Mathf.Max(mx - 24f - w, 4f);
            if (ty + h + 3f > H) ty = H - h - 3f;
            TooltipBackground(tx, ty, w, h);
            float ly = ty;
            for (int k = 0; k < lines.Count; k++)
            {
                if (lines[k].Item1 == "∞") MCEffects.Infinite(tx, ly, lines[k].Item2);
                else MCFont.Draw(lines[k].Item1, tx, ly, lines[k].Item2, true);
                ly += k == 0 ? 12 : 10;
            }
        }

        /// <summary>
        /// Holding Shift swaps lore for loreMore and lists the attributes; without Shift a grey
        /// hint replaces them. When more lines exist, the width is measured over both sets, so
        /// toggling Shift does not change the tooltip's width.
        /// </summary>
        void DrawTooltip(string name, (float, float)? dur, Color? nameColour = null, List<(string, Color)> lore = null, Item item = null, List<(string, Color)> loreMore = null)
        {
            List<string> lines = tipLines;
            List<Color> colours = tipColours;
            lines.Clear();
            colours.Clear();
            lines.Add(name);
            colours.Add(nameColour ?? Color.white);
            bool shift = ShiftDown();
            List<(string, Color)> shown = shift && loreMore != null ? loreMore : lore;
            if (shown != null)
                foreach ((string text, Color colour) in shown) { lines.Add(text); colours.Add(colour); }
            // Durability is listed for any item that has it, except those Endermite.Is matches.
            if (dur.HasValue && !Endermite.Is(item))
            {
                lines.Add("Durability: " + MinerPickaxe.Fmt(dur.Value.Item1) + " / " + MinerPickaxe.Fmt(dur.Value.Item2));
                colours.Add(Color.white);
            }
            List<(string, Color)> attrs = MinerItems.Attributes(item);
            bool more = attrs != null || loreMore != null;
            if (more && !shift)
            {
                lines.Add("Hold Shift for more info");
                colours.Add(MCAssets.Argb(0xFF555555));
            }
            else if (attrs != null)
                foreach ((string text, Color colour) in attrs) { lines.Add(text); colours.Add(colour); }
            int w = 0;
            foreach (string l in lines) w = Mathf.Max(w, MCFont.Width(l));
            if (more)
            {
                w = Mathf.Max(w, MCFont.Width("Hold Shift for more info"));
                foreach ((string text, Color _) in attrs ?? NoLines) w = Mathf.Max(w, MCFont.Width(text));
                foreach ((string text, Color _) in loreMore ?? NoLines) w = Mathf.Max(w, MCFont.Width(text));
            }
            // A single line is 8 high; each further line adds 10, with the first gap counted as 10
            // even though it is drawn 12.
            int h = lines.Count == 1 ? 8 : 10 + (lines.Count - 1) * 10;
            bool bundle = RelicBundle.Is(item);
            int textH = h;
            if (bundle)
            {
                // For a bundle, the box widens to fit the panel and is extended by 4 plus the
                // panel's height. The panel is drawn below the text.
                w = Mathf.Max(w, (int)RelicBundle.PanelWidth, MCFont.Width("Can hold a mixed stack of items"));
                h += 4 + Mathf.CeilToInt(RelicBundle.PanelHeight(item));
            }
            float tx = mx + 12f, ty = my - 12f;
            if (tx + w > W) tx = Mathf.Max(mx - 24f - w, 4f);
            if (ty + h + 3f > H) ty = H - h - 3f;
            TooltipBackground(tx, ty, w, h);
            float ly = ty;
            for (int k = 0; k < lines.Count; k++)
            {
                MCFont.Draw(lines[k], tx, ly, colours[k], true);
                ly += k == 0 ? 12 : 10;
            }
            if (bundle)
                RelicBundle.DrawPanel(item, tx, ty + textH + 4f, (it, ix, iy) =>
                    DrawIcon(MinerItems.Icon(it), ix, iy, MinerInv.Count(it), MinerItems.Durability(it), null));
        }

        /// <summary>
        /// The background is filled with one-unit border rows and columns that stop short of the
        /// corners, which leaves them notched. Two inner rows and a side gradient are drawn on top.
        /// </summary>
        internal static void TooltipBackground(float x, float y, float w, float h)
        {
            Color bg = MCAssets.Argb(0xF0100010);
            Color top = MCAssets.Argb(0x505000FF);
            Color bottom = MCAssets.Argb(0x5028007F);
            float bx = x - 3f, by = y - 3f, bw = w + 6f, bh = h + 6f;
            MCAssets.Fill(bx, by - 1f, bw, 1f, bg);
            MCAssets.Fill(bx, by + bh, bw, 1f, bg);
            MCAssets.Fill(bx, by, bw, bh, bg);
            MCAssets.Fill(bx - 1f, by, 1f, bh, bg);
            MCAssets.Fill(bx + bw, by, 1f, bh, bg);
            float iy = by + 1f, ih = bh - 2f;
            // Each side column blends from `top` to `bottom` one unit at a time.
            for (int k = 0; k < ih - 2f; k++)
            {
                Color c = Color.Lerp(top, bottom, k / Mathf.Max(1f, ih - 3f));
                MCAssets.Fill(bx, iy + k, 1f, 1f, c);
                MCAssets.Fill(bx + bw - 1f, iy + k, 1f, 1f, c);
            }
            MCAssets.Fill(bx, iy - 1f, bw, 1f, top);
            MCAssets.Fill(bx, iy - 1f + ih - 1f, bw, 1f, bottom);
        }

        // ---------------- result slot ----------------

        readonly Item[] resultOf = new Item[9];
        readonly int[] resultCount = new int[9];
        int resultGridW = -1;
        int resultCut = -2;     // -2 never equals a -1, so a fresh screen redraws its result

        // whether the grid, screen or recipes changed since the result was last worked out
        bool ResultLook(bool keep)
        {
            // The recipe list is compared by reference, so only a new array counts as a change.
            bool changed = screen != resultScreen || gridW != resultGridW || cutSel != resultCut || MCData.Crafting != resultRecipes;
            for (int k = 0; k < GridCells; k++)
            {
                List<Item> s = MinerInv.Slots[GridStart + k];
                Item it = s.Count > 0 ? s[0] : null;
                int n = it != null ? MinerInv.Count(s) : 0;
                if (it != resultOf[k] || n != resultCount[k]) changed = true;
                if (keep) { resultOf[k] = it; resultCount[k] = n; }
            }
            if (keep)
            {
                resultScreen = screen;
                resultGridW = gridW;
                resultCut = cutSel;
                resultRecipes = MCData.Crafting;
            }
            return changed;
        }

        /// <summary>
        /// Snapshots first, so this frame's inputs are not seen as changed again. Each screen then
        /// computes `recipe` its own way. Only inventory and crafting fall through to grid
        /// matching.
        /// </summary>
        void UpdateResult()
        {
            ResultLook(true);
            recipe = null;
            if (screen == ScreenKind.Stonecutter)
            {
                UpdateCuts();
                if (cutSel >= 0 && cutSel < cuts.Count)
                    recipe = new MCRecipe { id = "stonecutting", result = cuts[cutSel].result, count = cuts[cutSel].count };
                return;
            }
            if (screen == ScreenKind.Anvil) { UpdateAnvil(); return; }
            if (screen == ScreenKind.Smithing)
            {
                Item tmpl = Top(MinerInv.Slots[SmithTemplate]);
                Item bas = Top(MinerInv.Slots[SmithBase]);
                Item add = Top(MinerInv.Slots[SmithAddition]);
                string up = SmithingTemplate.Is(tmpl) && SmithingTemplate.IsNetherite(add) ? SmithingTemplate.UpgradeOf(bas) : null;
                if (up != null) recipe = new MCRecipe { id = "smithing", result = up, count = 1 };
                return;
            }
            if (screen != ScreenKind.Inventory && screen != ScreenKind.Crafting) return;
            // One cached array per grid width, cleared and refilled on each call. Empty cells stay
            // null in the array passed to Match.
            string[] ids = gridW == 2 ? (gridIds2 ?? (gridIds2 = new string[4]))
                : gridW == 3 ? (gridIds3 ?? (gridIds3 = new string[9]))
                : new string[gridW * gridW];
            Array.Clear(ids, 0, ids.Length);
            bool any = false;
            for (int k = 0; k < ids.Length; k++)
            {
                List<Item> s = MinerInv.Slots[GridStart + k];
                if (s.Count == 0) continue;
                // An item with neither a normal id nor a salvage id stops matching, and `recipe`
                // stays null.
                string nid = MCItems.IdOf(s[0]) ?? MinerSalvage.IdOf(s[0]);
                if (nid == null) return; // a modded item in the grid: the recipe is not ours
                ids[k] = nid;
                any = true;
            }
            // If no recipe matches but the grid holds items, TryRepair may still set a "repair"
            // recipe.
            if (any) recipe = MCRecipes.Match(ids, gridW, gridW);
            // no recipe: two worn items of the same kind may still repair into one
            if (recipe == null && any) TryRepair();
        }

        const string RepairId = "repair";
        Item repairPreview;

        /// <summary>
        /// A repair needs exactly two occupied cells, each holding one unit. A stack larger than
        /// one or a third item ends the search with no result.
        /// </summary>
        void TryRepair()
        {
            repairPreview = null;
            Item a = null, b = null;
            for (int k = 0; k < gridW * gridW; k++)
            {
                List<Item> s = MinerInv.Slots[GridStart + k];
                if (s.Count == 0) continue;
                if (MinerInv.Count(s) != 1 || b != null) return;
                if (a == null) a = s[0]; else b = s[0];
            }
            Item made = Repaired(a, b);
            if (made == null) return;
            repairPreview = made;
            recipe = new MCRecipe { id = RepairId, result = MCItems.IdOf(a), count = 1 };
        }

        // Two of the same item make one: their durabilities summed, plus 5% of the max,
        // capped at the max.
        static Item Repaired(Item a, Item b)
        {
            string id = MCItems.IdOf(a);
            if (id == null || id != MCItems.IdOf(b) || Trident.Is(a) || (MinerPickaxe.TierOf(a)?.corrupt ?? false)) return null;
            (float, float)? durA = MinerItems.Durability(a);
            (float, float)? durB = MinerItems.Durability(b);
            if (!durA.HasValue || !durB.HasValue) return null;
            Item made = MCItems.Create(id, 1);
            if (made == null) return null;
            float cap = durA.Value.Item2;
            // The durability cap comes from the first item: with a max of 250, 100 + 60 + 12.5
            // gives 172.5, and 240 + 200 + 12.5 is capped at 250.
            float sum = Mathf.Min(cap, durA.Value.Item1 + durB.Value.Item1 + cap * 0.05f);
            // Pickaxe tiers store it as uses. Other items store it under "mcdur" with up to three
            // decimals in invariant culture, so 172.5 is written "172.5" under any locale.
            if (MinerPickaxe.TierOf(made) != null) MinerPickaxe.SetUses(made, sum, null);
            else made.SetFirstDataStringsofType("mcdur", sum.ToString("0.###", CultureInfo.InvariantCulture));
            // The new item inherits the binding curse, the bound state and the glitch mark if
            // either input had them.
            if (Enchants.Cursed(a) || Enchants.Cursed(b)) Enchants.Add(made, "binding_curse");
            if (a.HasTag("hnr_bound") || b.HasTag("hnr_bound")) EnderChest.Bind(made);
            if (Glitched.Is(a) || Glitched.Is(b)) Glitched.Mark(made);
            return made;
        }

        // what the result slot shows when it is not a plain recipe: anvil, upgrade or repair
        Item Preview()
        {
            // The anvil shows its own preview. Otherwise a smithing preview wins, and after it the
            // repair preview for a repair recipe.
            if (screen == ScreenKind.Anvil) return anvilPreview;
            Item sp = SmithPreview();
            return sp != null ? sp : recipe != null && recipe.id == RepairId ? repairPreview : null;
        }

        // What the result slot would give, ignoring how many are on offer.
        Item ResultItem() { return recipe == null ? null : MCItems.PrefabOf(recipe.result)?.itemData; }

        Item smithPreview, smithPreviewOf;
        string smithPreviewData;
        /// <summary>
        /// The upgrade is computed again only when the base item object or its data and tag
        /// signature changes, so the preview is not rebuilt on every draw.
        /// </summary>
        Item SmithPreview()
        {
            if (screen != ScreenKind.Smithing || recipe == null) return null;
            Item b = Top(MinerInv.Slots[SmithBase]);
            if (b == null) return null;
            // kept while the base item and its data stay the same
            string sig = string.Join("|", b.data ?? new List<string>()) + "#" + string.Join("|", b.itemTags ?? new List<string>());
            if (b != smithPreviewOf || sig != smithPreviewData)
            {
                smithPreviewOf = b;
                smithPreviewData = sig;
                smithPreview = SmithingTemplate.Upgrade(b);
            }
            return smithPreview;
        }

        /// <summary>
        /// True if any cell in the current grid width holds a glitched item, in which case
        /// CraftOnce marks the output.
        /// </summary>
        bool GridGlitched()
        {
            for (int k = 0; k < gridW * gridW; k++) if (Glitched.Is(Top(MinerInv.Slots[GridStart + k]))) return true;
            return false;
        }

        /// <summary>
        /// A repair hands out its stored preview and clears it, so it cannot be given twice. Other
        /// recipes create a fresh item. The stonecutter uses one input unit; the grid uses one unit
        /// from every occupied cell.
        /// </summary>
        Item CraftOnce()
        {
            if (recipe == null) return null;
            Item made = recipe.id == RepairId ? repairPreview : MCItems.Create(recipe.result, recipe.count);
            if (made == null) return null;
            repairPreview = null;
            if (screen == ScreenKind.Stonecutter ? Glitched.Is(Top(MinerInv.Slots[CutterIn])) : GridGlitched()) Glitched.Mark(made);
            if (screen == ScreenKind.Stonecutter)
            { UseOne(MinerInv.Slots[CutterIn]); PlayCut(); UpdateResult(); return made; }
            for (int k = 0; k < gridW * gridW; k++)
            {
                List<Item> s = MinerInv.Slots[GridStart + k];
                if (s.Count == 0) continue;
                Item it = s[0];
                int left = MinerInv.Count(it) - 1;
                if (left <= 0) { s.Clear(); MinerInv.Discard(it); } else MCItems.SetCount(it, left);
            }
            // Recomputing here makes `recipe` reflect the smaller grid, which is what stops
            // TakeResult's crafting loop once the ingredients run out.
            UpdateResult();
            return made;
        }

        // ---------------- stonecutter ----------------

        const int CutterIn = 41;
        string cutInput;            // id the current cuts belong to
        int cutStart;               // first cut shown; moves a row (four) at a time
        float cutScroll;            // the handle's place, 0 to 1
        /// <summary>
        /// While true, a drag moves the handle. MouseReleased clears it.
        /// </summary>
        bool cutScrolling;
        static readonly List<MCCut> NoCuts = new List<MCCut>();

        UnityEngine.AudioClip cutClick;
        readonly List<UnityEngine.AudioClip> cutSounds = new List<UnityEngine.AudioClip>();
        /// <summary>
        /// The frame of the last cut sound, so a batch of crafts in one frame plays only one.
        /// </summary>
        int cutSoundFrame = -1;

        /// <summary>
        /// The click clip is kept apart from the cut clips, which are picked at random. Missing
        /// files and failed loads are skipped.
        /// </summary>
        IEnumerator LoadCutterSounds()
        {
            foreach (string name in new[] { "random_click", "stonecutter_cut1", "stonecutter_cut2" })
            {
                string p = MCData.SoundPath(name);
                if (!File.Exists(p)) continue;
                using (UnityWebRequest r = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS))
                {
                    yield return r.SendWebRequest();
                    if (r.result != UnityWebRequest.Result.Success) continue;
                    AudioClip c = HnrClip.Named(r);
                    if (name == "random_click") cutClick = c; else cutSounds.Add(c);
                }
            }
        }

        // through the shared 2D source
        void Play2D(UnityEngine.AudioClip c, float vol, float pitch)
        {
            if (c == null) return;
            if (audioSrc.outputAudioMixerGroup == null && AudioManager.instance != null)
                audioSrc.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            audioSrc.pitch = pitch;
            SafeAudio.OneShot(audioSrc, c, vol);
        }
        void PlayCutClick() { Play2D(cutClick, 0.25f, 1f); }

        // at most one cut sound per frame
        void PlayCut()
        {
            // TakeResult can craft up to 64 cuts in one frame, and this check stops them stacking
            // 64 sounds.
            if (cutSounds.Count == 0 || cutSoundFrame == Time.frameCount) return;
            cutSoundFrame = Time.frameCount;
            Play2D(cutSounds[UnityEngine.Random.Range(0, cutSounds.Count)], 1f, UnityEngine.Random.value < 0.5f ? 1f : 0.92f);
        }

        /// <summary>
        /// Runs only when the input's id changes. A different item of the same id keeps the
        /// selection and scroll position.
        /// </summary>
        void UpdateCuts()
        {
            Item it = Top(MinerInv.Slots[CutterIn]);
            string id = it != null ? MCItems.IdOf(it) : null;
            if (id == cutInput) return;
            cutInput = id;
            cuts = id != null ? MCData.CutsOf(id) : NoCuts;
            cutSel = -1;
            cutScroll = 0f;
            cutStart = 0;
        }

        /// <summary>
        /// Twelve cuts fill three rows of four. Only more than that can scroll.
        /// </summary>
        bool CutScrollActive() { return cuts.Count > 12; }
        /// <summary>
        /// Rows beyond the three visible, never less than 1, so divisions by it stay finite: 13
        /// cuts make 4 rows, so 1 row is off-screen.
        /// </summary>
        int CutOffscreenRows() { return Mathf.Max(1, (cuts.Count + 3) / 4 - 3); }

        // which of the 12 visible cuts a point is over, or null
        int? CutAt(float x, float y)
        {
            // Cells are 16 wide and 18 tall, four to a row. The returned index counts from the
            // start of `cuts`, not from the visible window.
            if (screen != ScreenKind.Stonecutter || cuts.Count == 0) return null;
            float left = leftPos + 52, top = topPos + 14;
            for (int k = cutStart; k < cutStart + 12 && k < cuts.Count; k++)
            {
                int c = k - cutStart;
                float px = x - (left + c % 4 * 16), py = y - (top + c / 4 * 18);
                if (px >= 0 && py >= 0 && px < 16 && py < 18) return k;
            }
            return null;
        }

        void DrawStonecutter(Color label)
        {
            MCAssets.Blit(MCData.Gui("container_stonecutter.png"), leftPos, topPos, 0, 0, 176, 166);
            MCFont.Draw("Stonecutter", leftPos + 8, topPos + 6, label, false);
            MCFont.Draw("Inventory", leftPos + 8, topPos + imageH - 94, label, false);
            // the handle rides its track: 41 pixels of throw
            int hand = (int)(41f * cutScroll);
            Texture2D scroll = MCData.Gui(CutScrollActive() ? "container_stonecutter_scroller.png" : "container_stonecutter_scroller_disabled.png");
            if (scroll != null) MCAssets.Blit(scroll, leftPos + 119, topPos + 15 + hand, 0, 0, 12, 15);
            float gx = leftPos + 52, gy = topPos + 14;
            Texture2D recipeTex = MCData.Gui("container_stonecutter_recipe.png");
            Texture2D recipeSel = MCData.Gui("container_stonecutter_recipe_selected.png");
            Texture2D recipeHi = MCData.Gui("container_stonecutter_recipe_highlighted.png");
            int hoverCut = CutAt(mx, my) ?? -1;
            for (int k = cutStart; k < cutStart + 12 && k < cuts.Count; k++)
            {
                int c = k - cutStart;
                // The icon sits 2 units down and its backdrop 1 unit above the icon.
                float px = gx + c % 4 * 16, py = gy + c / 4 * 18 + 2;
                Texture2D bg = k == cutSel ? recipeSel : (k == hoverCut ? recipeHi : recipeTex);
                if (bg != null) MCAssets.Blit(bg, px, py - 1, 0, 0, 16, 18);
                // A cut without a data icon falls back to its prefab's item icon.
                Texture2D ico = MCData.Icon(cuts[k].result) ?? MinerItems.Icon(MCItems.PrefabOf(cuts[k].result)?.itemData);
                if (ico != null) MCAssets.Blit(ico, px, py, 16, 16);
            }
        }

        /// <summary>
        /// True for points outside the panel rectangle. The release handler treats such a click as
        /// a throw.
        /// </summary>
        bool ClickedOutside(float x, float y)
        {
            return x < leftPos || y < topPos || x >= leftPos + imageW || y >= topPos + imageH;
        }

        // ---------------- input ----------------

        static bool ShiftDown() { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); }

        /// <summary>
        /// Dragging the handle maps the mouse onto a 54-unit track, less 7.5 units at each end for
        /// half the handle's height. A mouse at topPos + 14 + 27 gives 0.5. Otherwise the hovered
        /// slot may join a quick-craft drag.
        /// </summary>
        void MouseDragged(int button)
        {
            if (cutScrolling && screen == ScreenKind.Stonecutter)
            {
                float trackTop = topPos + 14 + 7.5f, trackEnd = topPos + 14 + 54f - 7.5f;
                cutScroll = Mathf.Clamp01((my - trackTop) / (trackEnd - trackTop));
                cutStart = (int)(cutScroll * CutOffscreenRows() + 0.5f) * 4;
                return;
            }
            int k = hovered;
            List<Item> carried = MinerInv.Carried;
            // A slot joins a drag only if it can take the carried stack and is not already in it.
            // When spreading evenly or one each, the carried count must also exceed the number of
            // slots already chosen.
            if (isQuickCrafting && k >= 0 && carried.Count > 0)
                if ((MinerInv.Count(carried) > qcSlots.Count || qcType == 2) && CanQuickReplace(k, carried, true) && MayPlace(k, carried) && !qcSlots.Contains(k))
                {
                    qcSlots.Add(k);
                    RecalculateQuickCraftRemaining();
                }
        }

        /// <summary>
        /// A double click either collects matching items onto the cursor, or, with Shift,
        /// quick-moves every stack like the last shift-moved item on the same side: normal slots or
        /// special slots.
        /// </summary>
        void MouseReleased(int button)
        {
            cutScrolling = false;
            int k = hovered;
            // -999 marks a release outside the panel with no slot under it. DoClick throws the
            // carried stack for it.
            bool outside = ClickedOutside(mx, my) && k < 0;
            int slot = k >= 0 ? k : -1;
            if (outside) slot = -999;
            if (doubleclick && k >= 0 && button == 0 && CanTakeForPickAll(k))
            {
                if (ShiftDown())
                {
                    if (lastQuickMoved != null)
                        for (int p = 0; p < menu.Count; p++)
                            if (Stack(p).Count > 0 && SameInventory(p, k) && MinerItems.SameStack(Stack(p)[0], lastQuickMoved))
                                SlotClicked(p, button, Click.QuickMove);
                }
                else SlotClicked(k, button, Click.PickupAll);
                doubleclick = false;
                lastClickTime = 0f;
            }
            else
            {
                // Releasing a different button than the one that started a drag cancels the drag
                // and ignores the next release.
                if (isQuickCrafting && qcButton != button)
                {
                    isQuickCrafting = false;
                    qcSlots.Clear();
                    skipNextRelease = true;
                    return;
                }
                if (skipNextRelease) { skipNextRelease = false; return; }
                if (isQuickCrafting && qcSlots.Count > 0)
                {
                    // Replays the drag through DoClick's state machine: a start header, one add
                    // per chosen slot, then an end header.
                    SlotClicked(-999, QuickcraftMask(0, qcType), Click.QuickCraft);
                    foreach (int slotNum in qcSlots.ToArray()) SlotClicked(slotNum, QuickcraftMask(1, qcType), Click.QuickCraft);
                    SlotClicked(-999, QuickcraftMask(2, qcType), Click.QuickCraft);
                }
                else if (MinerInv.Carried.Count > 0)
                {
                    // Shift-release is a quick move, and the moved item is remembered for a later
                    // shift double click.
                    bool shift = slot != -999 && ShiftDown();
                    if (shift) lastQuickMoved = k >= 0 && Stack(k).Count > 0 ? Stack(k)[0] : null;
                    SlotClicked(slot, button, shift ? Click.QuickMove : Click.Pickup);
                }
            }
            // With nothing carried, the double-click timer resets.
            if (MinerInv.Carried.Count == 0) lastClickTime = 0f;
            isQuickCrafting = false;
        }

        // swap key and number keys swap the hovered slot; Q throws from it
        void KeyPressed(KeyCode key, bool ctrl)
        {
            // Only with an empty cursor over a slot: the swap key exchanges that slot with the
            // offhand (slot 40), and keys 1 to 9 exchange it with hotbar slots 0 to 8.
            if (MinerInv.Carried.Count == 0 && hovered >= 0)
            {
                if (key == HNRSettings.SwapKey) { if (!Witheromeo.OneArmed) SlotClicked(hovered, 40, Click.Swap); return; }
                if (key >= KeyCode.Alpha1 && key <= KeyCode.Alpha9) { SlotClicked(hovered, (int)key - (int)KeyCode.Alpha1, Click.Swap); return; }
            }
            // Q throws one unit, and Ctrl+Q the whole stack (button 1).
            if (key == KeyCode.Q && hovered >= 0 && Stack(hovered).Count > 0)
                SlotClicked(hovered, ctrl ? 1 : 0, Click.Throw);
        }

        // which menu index '[x,y]' belongs to, in window coordinates
        int FindSlot(float x, float y)
        {
            // Each slot's hit box is 18 by 18: its 16-unit icon plus one unit all round. The first
            // slot in menu order wins.
            for (int k = 0; k < menu.Count; k++)
            {
                float lx = x - leftPos, ly = y - topPos;
                if (lx >= menu[k].x - 1 && lx < menu[k].x + 16 + 1 && ly >= menu[k].y - 1 && ly < menu[k].y + 16 + 1)
                    return k;
            }
            return -1;
        }

        // ---------------- click logic ----------------

        readonly List<int> qcSlots = new List<int>();
        int lastClickSlot = -2;
        int lastClickButton = -1;

        float lastClickTime;

        // a click: retag the touched hotbar slots and settle crafted output
        void SlotClicked(int slot, int button, Click type)
        {
            // The hand items are recorded before the click. The click runs inside a try, so
            // AfterClick still syncs after an exception.
            Item selWas = Top(MinerInv.Slots[MinerInv.Selected]);
            Item offWas = Top(MinerInv.Slots[40]);
            try { DoClick(slot, button, type); }
            catch (Exception e) { Plugin.Log.LogError("[mcinv] click: " + e); }
            Item selNow = Top(MinerInv.Slots[MinerInv.Selected]);
            Item offNow = Top(MinerInv.Slots[40]);
            // a new item in a hand is chosen
            if (selNow != null && selNow != selWas) MinerInv.Chose(MinerInv.MainId);
            if (offNow != null && offNow != offWas) MinerInv.Chose(MinerInv.OffId);
            AfterClick();
        }

        static Item Top(List<Item> s) { return s.Count > 0 ? s[0] : null; }

        /// <summary>
        /// Settles whatever container is open, then retags and syncs the inventory, recomputes the
        /// result and marks the save dirty. The result is recomputed after the sync, so it reads
        /// settled slots.
        /// </summary>
        void AfterClick()
        {
            if (screen == ScreenKind.EnderChest) EnderChest.Settle();
            if (screen == ScreenKind.Furnace) DungeonWorld.OpenFurnace?.Settle();
            if (screen == ScreenKind.EndRot) EndRot.Settled();
            if (screen == ScreenKind.Chest)
            {
                SettleChests();
                // Only the first half's change callback is invoked, even for a double chest.
                DungeonWorld.OpenChests?[0].changed?.Invoke();
            }
            MinerInv.RetagAll();
            MinerInv.Sync();
            UpdateResult();
            MCSave.MarkDirty();
        }

        /// <summary>
        /// Throws from the last item in the list: n units split off it, or the whole item when n
        /// covers its count.
        /// </summary>
        void ThrowAway(List<Item> items, int n)
        {
            if (items.Count == 0) return;
            Item it = items[items.Count - 1];
            if (n < MinerInv.Count(it)) it = MinerInv.Split(it, n); else items.Remove(it);
            MinerInv.EnsureStored(it);
            MinerInv.DropToWorld(it);
        }

        /// <summary>
        /// Anvil and smithing have their own paths. Shift-taking crafts repeatedly into the
        /// inventory; a plain click either starts the cursor stack or adds to a matching one.
        /// </summary>
        void TakeResult(bool toInventory)
        {
            if (recipe == null) return;
            List<Item> carried = MinerInv.Carried;
            if (screen == ScreenKind.Anvil) { TakeAnvil(toInventory); return; }
            if (screen == ScreenKind.Smithing)
            {
                if (!toInventory && carried.Count > 0) return;  // one upgrade, one free hand
                Item up = SmithingTemplate.Upgrade(Top(MinerInv.Slots[SmithBase]));
                if (up == null) return;
                // a glitched input marks the upgrade
                if (Glitched.Is(Top(MinerInv.Slots[SmithTemplate])) || Glitched.Is(Top(MinerInv.Slots[SmithBase])) || Glitched.Is(Top(MinerInv.Slots[SmithAddition])))
                    Glitched.Mark(up);
                foreach (int k in new[] { SmithTemplate, SmithBase, SmithAddition }) UseOne(MinerInv.Slots[k]);
                if (toInventory)
                {
                    List<Item> one = new List<Item> { up };
                    // On smithing, menu indices 4 to 39 are the player's inventory, tried from the
                    // hotbar end.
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
                // Crafts at most 64 times, stopping when the recipe disappears, when nothing is
                // made, or when an output does not fit; that output is dropped in the world and
                // the loop ends.
                int safety = 0;
                while (recipe != null && safety++ < 64)
                {
                    Item made = CraftOnce();
                    if (made == null) break;
                    List<Item> one = new List<Item> { made };
                    // Player inventory range per screen: inventory 9 to 44, crafting 10 to 45,
                    // stonecutter 2 to 37.
                    int from = screen == ScreenKind.Crafting ? 10 : screen == ScreenKind.Stonecutter ? 2 : 9;
                    int till = screen == ScreenKind.Crafting ? 46 : screen == ScreenKind.Stonecutter ? 38 : 45;
                    MoveItemStackTo(one, from, till, true);
                    if (one.Count > 0) { MinerInv.EnsureStored(one[0]); MinerInv.DropToWorld(one[0]); break; }
                }
            }
            else
            {
                // A matching carried stack grows only if the whole output fits: 60 sticks plus 4
                // reaches 64 and fits a 64 stack, while 61 plus 4 does not, and nothing is
                // crafted.
                Item would = ResultItem();
                if (carried.Count == 0)
                {
                    Item made = CraftOnce();
                    if (made != null) carried.Add(made);
                }
                else if (would != null && MinerItems.MaxStack(would) > 1 && MinerItems.SameStack(carried[0], would)
                    && MinerInv.Count(carried) + recipe.count <= MinerItems.MaxStack(would))
                {
                    int baseCount = recipe.count;
                    Item made = CraftOnce();
                    // The crafted item's count is added to the carried stack, and the new item
                    // object is discarded.
                    if (made != null) { MCItems.SetCount(carried[0], MinerInv.Count(carried) + baseCount); MinerInv.Discard(made); }
                }
            }
        }

        /// <summary>
        /// Removes one unit and discards the item when that was its last.
        /// </summary>
        static void UseOne(List<Item> s)
        {
            if (s.Count == 0) return;
            Item it = s[0];
            int left = MinerInv.Count(it) - 1;
            if (left <= 0) { s.Clear(); MinerInv.Discard(it); } else MCItems.SetCount(it, left);
        }

        /// <summary>
        /// `slotId` is a menu index here, except -999 for outside, and `button` is a mouse button,
        /// a quick-craft mask or a swap target. Result slots accept only pickup and quick move.
        /// </summary>
        void DoClick(int slotId, int button, Click type)
        {
            List<Item> carried = MinerInv.Carried;
            if (slotId >= 0 && menu[slotId].role == Role.Result)
            {
                if (type == Click.QuickMove) TakeResult(true);
                else if (type == Click.Pickup) TakeResult(false);
                return;
            }
            if (type == Click.QuickCraft)
            {
                // The low two bits are the phase (0 start, 1 add, 2 end), and bits 2 and 3 the
                // spread type. Only the same phase again or add then end is allowed; anything else
                // resets. Any other kind of click while a drag is pending only resets it and does
                // nothing else.
                int oldStatus = mStatus;
                mStatus = button & 3;
                if (!((oldStatus == 1 && mStatus == 2) || oldStatus == mStatus)) { ResetQuickCraft(); return; }
                if (carried.Count == 0) { ResetQuickCraft(); return; }
                if (mStatus == 0)
                {
                    // Only type 0, even spread, and type 1, one each, start a drag. Any other type
                    // resets at once.
                    mType = (button >> 2) & 3;
                    if (mType == 0 || mType == 1) { mStatus = 1; mSlots.Clear(); } else ResetQuickCraft();
                    return;
                }
                if (mStatus == 1)
                {
                    if (slotId >= 0 && CanQuickReplace(slotId, carried, true) && MayPlace(slotId, carried) && (mType == 2 || MinerInv.Count(carried) > mSlots.Count) && !mSlots.Contains(slotId))
                        mSlots.Add(slotId);
                    return;
                }
                if (mStatus == 2)
                {
                    if (mSlots.Count > 0)
                    {
                        // A drag over just one slot becomes a normal click, with the type as the
                        // button: type 0 places everything (left) and type 1 places one (right).
                        if (mSlots.Count == 1)
                        {
                            int onlySlot = mSlots[0];
                            ResetQuickCraft();
                            DoClick(onlySlot, mType, Click.Pickup);
                        }
                        else
                        {
                            int total = MinerInv.Count(carried);
                            // An even spread puts floor(count / slots) in each: 10 items over 3
                            // slots places 3 each, and 1 stays carried.
                            int placeCount = QuickCraftPlaceCount(mSlots.Count, mType, carried);
                            foreach (int slotNum in mSlots)
                            {
                                if (carried.Count == 0) break;
                                if (CanQuickReplace(slotNum, carried, true) && MayPlace(slotNum, carried))
                                    if (mType == 2 || total >= mSlots.Count)
                                    {
                                        List<Item> stackInSlot = Stack(slotNum);
                                        int existing = MinerInv.Count(stackInSlot);
                                        // Each slot is topped up to at most MaxIn, and only the
                                        // difference leaves the cursor.
                                        int withMe = Mathf.Min(placeCount + existing, MaxIn(slotNum, carried));
                                        MinerInv.MoveUnits(carried, stackInSlot, withMe - existing);
                                    }
                            }
                        }
                    }
                    ResetQuickCraft();
                    return;
                }
                ResetQuickCraft();
                return;
            }
            else if (mStatus != 0) { ResetQuickCraft(); return; }
            // Left acts on the whole stack and right on one unit or half.
            if ((type == Click.Pickup || type == Click.QuickMove) && (button == 0 || button == 1))
            {
                bool left = button == 0;
                // Outside the panel, a left click throws the whole carried stack and a right click
                // throws one.
                if (slotId == -999) { if (carried.Count > 0) ThrowAway(carried, left ? MinerInv.Count(carried) : 1); return; }
                if (type == Click.QuickMove)
                {
                    if (slotId < 0 || !MayPickup(slotId)) { return; }
                    Item match;
                    // Shift-click repeats while the slot still holds the same kind of item and the
                    // last pass moved something, so one click can spread a stack over several
                    // targets.
                    while ((match = QuickMoveStack(slotId)) != null && Stack(slotId).Count > 0 && Stack(slotId)[0].prefabName == match.prefabName) { }
                    return;
                }
                if (slotId < 0) return;
                List<Item> stack = Stack(slotId);
                // Bundle rules come first. When they handle the click, normal pickup and placement
                // are skipped.
                if (BundleClick(slotId, stack, carried, left)) return;
                if (stack.Count == 0)
                {
                    if (carried.Count > 0) SafeInsert(slotId, carried, left ? MinerInv.Count(carried) : 1);
                }
                else if (MayPickup(slotId))
                {
                    // Right-clicking takes half, rounded up: 5 gives 3 to the cursor and leaves 2.
                    if (carried.Count == 0) MinerInv.MoveUnits(stack, carried, left ? MinerInv.Count(stack) : (MinerInv.Count(stack) + 1) / 2);
                    else if (MayPlace(slotId, carried))
                    {
                        // A matching stack merges in, everything on left and one unit on right. A
                        // different item swaps with the carried stack only if the carried count
                        // fits this slot.
                        if (Same(stack, carried)) SafeInsert(slotId, carried, left ? MinerInv.Count(carried) : 1);
                        else if (MinerInv.Count(carried) <= MaxIn(slotId, carried)) SwapLists(stack, carried);
                    }
                    else if (Same(stack, carried)) MinerInv.MoveUnits(stack, carried, Mathf.Min(MinerInv.Count(stack), MaxStack(carried) - MinerInv.Count(carried)));
                }
            }
            else if (type == Click.Swap && ((button >= 0 && button < 9) || (button == 40 && !Witheromeo.OneArmed)))
            {
                // `button` here is a MinerInv slot, 0 to 8 or 40, not a menu index. Both sides
                // being the same list, or both empty, does nothing.
                List<Item> hb = MinerInv.Slots[button];
                List<Item> stack = Stack(slotId);
                if (hb == stack || (hb.Count == 0 && stack.Count == 0)) return;
                if (hb.Count == 0) { if (MayPickup(slotId)) MinerInv.MoveUnits(stack, hb, MinerInv.Count(stack)); }
                else if (stack.Count == 0)
                {
                    if (MayPlace(slotId, hb)) { int max = MaxIn(slotId, hb); MinerInv.MoveUnits(hb, stack, Mathf.Min(MinerInv.Count(hb), max)); }
                }
                else if (MayPickup(slotId) && MayPlace(slotId, hb))
                {
                    int max = MaxIn(slotId, hb);
                    // If the hand stack is larger than this slot allows, only the allowed amount
                    // moves in. The slot's old items are re-tagged and inserted back into the
                    // inventory, and dropped if Insert returns above zero.
                    if (MinerInv.Count(hb) > max)
                    {
                        List<Item> back = new List<Item>(stack);
                        stack.Clear();
                        MinerInv.MoveUnits(hb, stack, max);
                        foreach (Item leftover in back)
                        {
                            MinerInv.EnsureStored(leftover);
                            MinerInv.SetTag(leftover, -100);
                            if (MinerInv.Insert(leftover, -1, false) > 0) MinerInv.DropToWorld(leftover);
                        }
                    }
                    else SwapLists(stack, hb);
                }
            }
            else if (type == Click.Throw)
            {
                // Throws only with an empty cursor and a slot the player may take from: button 0
                // throws one unit, otherwise the whole stack.
                if (carried.Count == 0 && slotId >= 0 && MayPickup(slotId))
                {
                    List<Item> stack = Stack(slotId);
                    ThrowAway(stack, button == 0 ? 1 : MinerInv.Count(stack));
                }
            }
            else if (type == Click.PickupAll)
            {
                if (slotId >= 0)
                {
                    List<Item> stack = Stack(slotId);
                    // Collects onto the cursor only when the clicked slot is empty or locked. Left
                    // scans menu order forward and right backward. The first pass skips full
                    // stacks and the second takes from them too, stopping once the cursor is full.
                    if (carried.Count > 0 && (stack.Count == 0 || !MayPickup(slotId)))
                    {
                        int start = button == 0 ? 0 : menu.Count - 1;
                        int step = button == 0 ? 1 : -1;
                        for (int pass = 0; pass < 2; pass++)
                        {
                            for (int p = start; p >= 0 && p < menu.Count && MinerInv.Count(carried) < MaxStack(carried); p += step)
                            {
                                List<Item> s2 = Stack(p);
                                if (s2.Count == 0 || !CanQuickReplace(p, carried, true) || !MayPickup(p) || !CanTakeForPickAll(p)) continue;
                                if (pass == 0 && MinerInv.Count(s2) == MaxStack(s2)) continue;
                                MinerInv.MoveUnits(s2, carried, Mathf.Min(MinerInv.Count(s2), MaxStack(carried) - MinerInv.Count(carried)));
                            }
                        }
                    }
                }
            }
        }

        // Bundle rules first: a carried bundle takes in a clicked stack or gives out into an
        // empty slot; a bundle in a slot takes in the carried stack or gives out to the cursor.
        bool BundleClick(int slotId, List<Item> slot, List<Item> carried, bool primary)
        {
            // A carried bundle takes in the clicked slot's stack on a left click, or gives one
            // item to an empty slot on a right click. An item the slot refuses goes back into the
            // bundle.
            if (carried.Count > 0 && RelicBundle.Is(carried[0]))
            {
                Item b = carried[0];
                if (primary && slot.Count > 0)
                {
                    if (!MayPickup(slotId)) return false;
                    if (IntoBundle(b, slot)) RelicBundle.PlayInsert(); else RelicBundle.PlayFail();
                    return true;
                }
                if (!primary && slot.Count == 0)
                {
                    Item out2 = RelicBundle.TakeOut(b);
                    if (out2 == null) return true;
                    if (!MayPlace(slotId, new List<Item> { out2 })) { RelicBundle.Put(b, out2, MinerInv.Count(out2)); return true; }
                    slot.Add(out2);
                    RelicBundle.PlayRemove();
                    return true;
                }
                return false;
            }
            // A bundle in the slot takes in the carried stack on a left click, or gives one item
            // to an empty cursor on a right click. Other cases fall through to normal clicks.
            if (slot.Count > 0 && RelicBundle.Is(slot[0]) && MayPickup(slotId))
            {
                Item b = slot[0];
                if (primary && carried.Count > 0)
                {
                    if (IntoBundle(b, carried)) RelicBundle.PlayInsert(); else RelicBundle.PlayFail();
                    return true;
                }
                if (!primary && carried.Count == 0)
                {
                    Item out2 = RelicBundle.TakeOut(b);
                    if (out2 != null) { carried.Add(out2); RelicBundle.PlayRemove(); }
                    return true;
                }
            }
            return false;
        }

        // True when any of the stack went in.
        static bool IntoBundle(Item b, List<Item> from)
        {
            // Uses the list's last item. Put's return is taken as the units that went in: with 10
            // units and a return of 4, 6 remain, and a return of 10 removes and discards the item.
            if (from.Count == 0) return false;
            Item it = from[from.Count - 1];
            int units = MinerInv.Count(it), left = RelicBundle.Put(b, it, units);
            if (left <= 0) return false;
            if (units - left <= 0) { from.Remove(it); MinerInv.Discard(it); }
            else MCItems.SetCount(it, units - left);
            return true;
        }

        /// <summary>
        /// Moves at most n units, limited by what is carried and by the room left: n 64, 20
        /// carried, and 50 in a slot of 64 gives 14.
        /// </summary>
        void SafeInsert(int k, List<Item> from, int n)
        {
            if (from.Count == 0 || !MayPlace(k, from)) return;
            List<Item> to = Stack(k);
            int take = Mathf.Min(Mathf.Min(n, MinerInv.Count(from)), MaxIn(k, from) - MinerInv.Count(to));
            if (take <= 0) return;
            if (to.Count == 0 || Same(to, from)) MinerInv.MoveUnits(from, to, take);
        }

        // shift-click: where a stack goes from menu index k; the moved item, or null when nothing moved
        Item QuickMoveStack(int k)
        {
            // Targets are menu index ranges that depend on BuildMenu's layout for each screen.
            // Grid, armour and container slots empty into the player's inventory; inventory stacks
            // try the screen's inputs first, then cross between main rows and hotbar.
            List<Item> s = Stack(k);
            if (s.Count == 0) return null;
            Item it = s[0];
            int before = MinerInv.Count(s);
            int n = menu.Count;
            bool moved;
            switch (screen)
            {
                case ScreenKind.Inventory:
                    MCItemDef def = MCItems.DefOf(it);
                    if (k >= 1 && k < 9) moved = MoveItemStackTo(s, 9, 45, false);
                    else
                    {
                        // Armour from the main rows or hotbar, or from menu 0 to 4, goes to its
                        // own armour slot when that is empty and the player is not one-armed.
                        // armorSlot 39 maps to menu index 8 - 3 = 5.
                        if (def != null && def.IsArmor && !Witheromeo.OneArmed && (k < 5 || k >= 9) && Stack(8 - (def.armorSlot - 36)).Count == 0)
                        {
                            int to = 8 - (def.armorSlot - 36);
                            moved = MoveItemStackTo(s, to, to + 1, false);
                            break;
                        }
                        if (k >= 9 && k < 36) moved = MoveItemStackTo(s, 36, 45, false);
                        else if (k >= 36 && k < 45) moved = MoveItemStackTo(s, 9, 36, false);
                        else moved = MoveItemStackTo(s, 9, 45, false);
                    }
                    break;
                case ScreenKind.Crafting:
                    if (k >= 10 && k < 46)
                    {
                        moved = MoveItemStackTo(s, 1, 10, false);
                        if (!moved) moved = k < 37 ? MoveItemStackTo(s, 37, 46, false) : MoveItemStackTo(s, 10, 37, false);
                    }
                    else moved = MoveItemStackTo(s, 10, 46, false);
                    break;
                case ScreenKind.LehBag:
                    if (k == 0) moved = MoveItemStackTo(s, 1, 37, false);
                    else
                    {
                        moved = MoveItemStackTo(s, 0, 1, false);
                        if (!moved) moved = k < 28 ? MoveItemStackTo(s, 28, 37, false) : MoveItemStackTo(s, 1, 28, false);
                    }
                    break;
                case ScreenKind.EnderChest:
                    // From the chest, stacks go to the inventory starting at the hotbar end; from
                    // the inventory, into the three chest slots.
                    moved = k < 3 ? MoveItemStackTo(s, 3, n, true) : MoveItemStackTo(s, 0, 3, false);
                    break;
                case ScreenKind.Furnace:
                    // Output and inputs empty into the inventory, the output from the hotbar end.
                    // Other stacks go to the input if smeltable (blast furnace rules when set),
                    // then to the fuel slot if burnable, otherwise across between main rows and
                    // hotbar.
                    if (k == 2) moved = MoveItemStackTo(s, 3, 39, true);
                    else if (k == 0 || k == 1) moved = MoveItemStackTo(s, 3, 39, false);
                    else if (DungeonFurnace.CanSmelt(it, DungeonWorld.OpenFurnace?.blast ?? false)) moved = MoveItemStackTo(s, 0, 1, false);
                    else if (DungeonFurnace.IsFuel(it)) moved = MoveItemStackTo(s, 1, 2, false);
                    else moved = k < 30 ? MoveItemStackTo(s, 30, 39, false) : MoveItemStackTo(s, 3, 30, false);
                    break;
                case ScreenKind.Chest:
                    // The last 36 menu entries are the player's inventory, however many chest rows
                    // come before them.
                    int invStart = menu.Count - 36;
                    moved = k < invStart ? MoveItemStackTo(s, invStart, n, true) : MoveItemStackTo(s, 0, invStart, false);
                    break;
                case ScreenKind.EndRot:
                    if (k < 8) moved = MoveItemStackTo(s, 8, n, true);
                    else moved = k < 35 ? MoveItemStackTo(s, 35, n, false) : MoveItemStackTo(s, 8, 35, false);
                    break;
                case ScreenKind.Stonecutter:
                    if (k == 0) moved = MoveItemStackTo(s, 2, 38, false);
                    else if (MCData.CutsOf(MCItems.IdOf(it)).Count > 0) moved = MoveItemStackTo(s, 0, 1, false);
                    else moved = k < 29 ? MoveItemStackTo(s, 29, 38, false) : MoveItemStackTo(s, 2, 29, false);
                    break;
                case ScreenKind.Anvil:
                    moved = AnvilQuickMove(k, s);
                    break;
                case ScreenKind.Smithing:
                    if (k >= 1 && k < 4) moved = MoveItemStackTo(s, 4, 40, false);
                    else
                    {
                        // Routes by kind: template to 1, an upgradable base to 2, netherite
                        // addition to 3. Anything else, or a refused slot, crosses between main
                        // rows and hotbar.
                        int into = SmithingTemplate.Is(it) ? 1 : SmithingTemplate.UpgradeOf(it) != null ? 2 : SmithingTemplate.IsNetherite(it) ? 3 : -1;
                        moved = into > 0 && MoveItemStackTo(s, into, into + 1, false);
                        if (!moved) moved = k < 31 ? MoveItemStackTo(s, 31, 40, false) : MoveItemStackTo(s, 4, 31, false);
                    }
                    break;
                default:
                    moved = false;
                    break;
            }
            // Returns the item only if the source count changed, which QuickMoveStack's caller
            // loop uses to decide whether to keep going.
            return !moved || MinerInv.Count(s) == before ? null : it;
        }

        // fills matching stacks in [start, end) first, then the first empty slot that takes it
        bool MoveItemStackTo(List<Item> stack, int start, int end, bool reverse)
        {
            // `end` is clamped to the menu size. Stackable items first fill matching stacks in the
            // range, then the first empty slot that accepts them; only one empty slot is used.
            // Reverse scans from end-1 down to start.
            bool moved = false;
            end = Mathf.Min(end, menu.Count);
            int k = reverse ? end - 1 : start;
            if (MaxStack(stack) > 1)
            {
                while (stack.Count > 0 && (reverse ? k >= start : k < end))
                {
                    List<Item> to = Stack(k);
                    if (to != stack && to.Count > 0 && Same(stack, to) && MayPlace(k, stack))
                    {
                        int max = MaxIn(k, to);
                        // If everything fits, the whole stack merges; otherwise the target is
                        // filled to its maximum and the rest stays.
                        if (MinerInv.Count(to) + MinerInv.Count(stack) <= max) { MinerInv.MoveUnits(stack, to, MinerInv.Count(stack)); moved = true; }
                        else if (MinerInv.Count(to) < max) { MinerInv.MoveUnits(stack, to, max - MinerInv.Count(to)); moved = true; }
                    }
                    k += reverse ? -1 : 1;
                }
            }
            if (stack.Count > 0)
            {
                k = reverse ? end - 1 : start;
                while (reverse ? k >= start : k < end)
                {
                    List<Item> to = Stack(k);
                    if (to != stack && to.Count == 0 && MayPlace(k, stack))
                    {
                        MinerInv.MoveUnits(stack, to, Mathf.Min(MinerInv.Count(stack), MaxIn(k, stack)));
                        moved = true;
                        break;
                    }
                    k += reverse ? -1 : 1;
                }
            }
            return moved;
        }

        /// <summary>
        /// An empty stack is never placeable. Roles missing from the switch fall through to true.
        /// </summary>
        bool MayPlace(int k, List<Item> s)
        {
            if (s.Count == 0) return false;
            MSlot m = menu[k];
            switch (m.role)
            {
                case Role.Result: return false;
                // Armour goes only into the slot whose index matches its armour slot, and never
                // while one-armed.
                case Role.Armor: { int? a = MCItems.DefOf(s[0])?.armorSlot; return !Witheromeo.OneArmed && a.HasValue && a.Value == m.armor; }
                case Role.BagInput: return LehBag.Takes(s[0]);
                case Role.Chest: return !EnderChest.Locked(m.chest) && EnderChest.Takes(s[0]);
                case Role.FurnaceIn: return DungeonWorld.OpenFurnace != null && !DungeonWorld.OpenFurnace.Locked(m.chest) && EnderChest.Takes(s[0]);
                case Role.FurnaceFuel: return DungeonWorld.OpenFurnace != null && !DungeonWorld.OpenFurnace.Locked(m.chest) && DungeonFurnace.IsFuel(s[0]) && EnderChest.Takes(s[0]);
                case Role.FurnaceOut: return false;
                // The lock is checked on the right half, chest / 27, at slot chest % 27.
                case Role.Box:
                { DungeonChest[] halves = DungeonWorld.OpenChests; return halves != null && !halves[m.chest / 27].Locked(m.chest % 27) && EnderChest.Takes(s[0]); }
                case Role.Nest: return false; // the nest is what it is; the heart rules it
                case Role.Offhand: return MinerInv.Accepts(40, s[0]);
                case Role.Template: return SmithingTemplate.Is(s[0]);
                case Role.Base: return SmithingTemplate.UpgradeOf(s[0]) != null;
                case Role.Addition: return SmithingTemplate.IsNetherite(s[0]);
            }
            return true;
        }

        /// <summary>
        /// Empty slots always pass. A stack whose top item KnightKit reports as bound cannot be
        /// taken.
        /// </summary>
        bool MayPickup(int k) { List<Item> s = Stack(k); return s.Count == 0 || !KnightKit.IsBound(s[0]); }

        /// <summary>
        /// An empty list counts as 99, so it never limits a merge.
        /// </summary>
        static int MaxStack(List<Item> s) { return s.Count > 0 ? MinerItems.MaxStack(s[0]) : 99; }
        /// <summary>
        /// The item's max stack, never above 99. The slot index does not affect it.
        /// </summary>
        int MaxIn(int k, List<Item> s) { return s.Count > 0 ? Mathf.Min(99, MaxStack(s)) : 99; }
        static bool Same(List<Item> a, List<Item> b) { return a.Count > 0 && b.Count > 0 && MinerItems.SameStack(a[0], b[0]); }

        /// <summary>
        /// Sorts slots into two sides, normal or special, for the shift double-click gather.
        /// </summary>
        bool SameInventory(int a, int b) { return (menu[a].role == Role.Normal) == (menu[b].role == Role.Normal); }
        bool CanTakeForPickAll(int k) { return menu[k].role != Role.Result; }

        /// <summary>
        /// With ignoreCount, any matching stack qualifies; without it, the combined count must fit
        /// the stack's max.
        /// </summary>
        bool CanQuickReplace(int k, List<Item> stack, bool ignoreCount)
        {
            List<Item> s = k >= 0 ? Stack(k) : null;
            bool empty = s == null || s.Count == 0;
            return empty || (Same(stack, s) && MinerInv.Count(s) + (ignoreCount ? 0 : MinerInv.Count(stack)) <= MaxStack(stack));
        }

        /// <summary>
        /// Type 0 gives floor(count / slots), type 1 gives 1, type 2 gives a full stack, and any
        /// other type the whole count.
        /// </summary>
        static int QuickCraftPlaceCount(int slots, int type, List<Item> stack)
        {
            switch (type)
            {
                case 0: return Mathf.FloorToInt(MinerInv.Count(stack) / (float)slots);
                case 1: return 1;
                case 2: return MaxStack(stack);
                default: return MinerInv.Count(stack);
            }
        }

        /// <summary>
        /// Header in bits 0 and 1, type in bits 2 and 3: header 2 with type 1 gives 2 | 4 = 6.
        /// </summary>
        static int QuickcraftMask(int header, int type) { return (header & 3) | ((type & 3) << 2); }

        int mStatus;    // 0 = not, 1 = adding, 2 = done
        /// <summary>
        /// The spread type from bits 2 and 3 of the start mask. Only 0 and 1 survive the start
        /// phase.
        /// </summary>
        int mType;
        readonly List<int> mSlots = new List<int>();

        void ResetQuickCraft() { mStatus = 0; mSlots.Clear(); }

        /// <summary>
        /// What would stay on the cursor after the planned spread: 10 carried over 3 empty slots
        /// with type 0 places 3 each, leaving 1. Type 2 sets it to a full stack.
        /// </summary>
        void RecalculateQuickCraftRemaining()
        {
            List<Item> c = MinerInv.Carried;
            if (c.Count == 0 || !isQuickCrafting) return;
            if (qcType == 2) qcRemainder = MinerItems.MaxStack(c[0]);
            else
            {
                qcRemainder = MinerInv.Count(c);
                foreach (int slotNum in qcSlots)
                {
                    int existing = MinerInv.Count(Stack(slotNum));
                    int max = MaxIn(slotNum, c);
                    int placed = Mathf.Min(QuickCraftPlaceCount(qcSlots.Count, qcType, c) + existing, max);
                    qcRemainder -= placed - existing;
                }
            }
        }

        /// <summary>
        /// isQuickCrafting marks a drag in progress. skipNextRelease drops the release after a
        /// cancelled drag.
        /// </summary>
        bool isQuickCrafting, skipNextRelease;
        int qcButton, qcType, qcRemainder;

        Item lastQuickMoved;
        bool doubleclick;

        /// <summary>
        /// `screen` must be set before BuildMenu, which switches on it, and Rebuild must run before
        /// it so getters read current slots. The camera and cursor state are saved before being
        /// changed so CloseScreen can restore them. UpdateResult fills the result slot at once.
        /// </summary>
        void OpenScreen(ScreenKind k)
        {
            ENT_Player pl = ENT_Player.playerObject;
            if (SceneGuard.Blocks(pl)) return;
            screen = k; Open = true;
            openedFor = pl;
            camWasLocked = CamLocked(pl);
            pl.LockCamera();
            cursorWasShown = CL_GameManager.showCursor;
            CL_GameManager.showCursor = true;
            Cursor.lockState = CursorLockMode.None;
            isQuickCrafting = false;
            qcSlots.Clear();
            ResetQuickCraft();
            MinerInv.Rebuild();
            BuildMenu();
            UpdateResult();
        }

        void CloseScreen()
        {
            // Open is cleared first, so code reached from here sees the screen as closed.
            Open = false;
            // Unity's == treats a destroyed player object as null, so this also catches a player
            // that no longer exists.
            bool mine = openedFor == null;   // the player the screen was opened for is gone
            openedFor = null;
            if (screen == ScreenKind.Anvil) { DungeonWorld.AnvilClosed(); anvilPreview = null; }
            if (mine)
            {
                // nothing to hand the loose items back to: forget them
                DungeonWorld.OpenFurnace = null; DungeonWorld.OpenChests = null;
                // Loose items are forgotten rather than returned, and the camera is left alone
                // because there is no player to restore it on.
                MinerInv.Forget();
                closedFrame = Time.frameCount;
                CL_GameManager.showCursor = cursorWasShown;
                Cursor.lockState = Dungeon.Active ? CursorLockMode.None : CursorLockMode.Locked;
                Plugin.Log.LogInfo("[mcinv] the run went from under the open screen: its items forgotten");
                return;
            }
            // Each container is settled and released. Chest halves are detached from DungeonWorld
            // before their shut callbacks run.
            if (screen == ScreenKind.EnderChest) EnderChest.Current?.Closed();
            if (screen == ScreenKind.Furnace && DungeonWorld.OpenFurnace != null) { DungeonWorld.OpenFurnace.Settle(); DungeonWorld.OpenFurnace = null; }
            if (screen == ScreenKind.Chest && DungeonWorld.OpenChests != null) { SettleChests(); DungeonChest[] cc = DungeonWorld.OpenChests; DungeonWorld.OpenChests = null; foreach (DungeonChest h in cc) h.shut?.Invoke(); }
            closedFrame = Time.frameCount;
            ENT_Player pl = ENT_Player.playerObject;
            // Loose items go back inside a try, so a failure there still lets the camera and
            // cursor be restored below.
            try { MinerInv.ReturnLoose(); }
            catch (Exception e) { Plugin.Log.LogError("[mcinv] close: " + e); }   // restore the camera whatever happened
            // Writes the saved flag back through the field reference, so a camera that was locked
            // before opening stays locked.
            if (pl != null) CamLocked(pl) = camWasLocked;
            CL_GameManager.showCursor = cursorWasShown;
            // Outside dungeon runs the cursor is locked again on close; inside them it stays free.
            Cursor.lockState = Dungeon.Active ? CursorLockMode.None : CursorLockMode.Locked;
            MCSave.MarkDirty();
        }
    }
}
