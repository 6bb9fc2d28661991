/*
 * Replaces the game's roach currency with emeralds whenever HnrMachines.Run is set and no bypass
 * is raised. Harmony prefixes on CL_GameManager's roach methods redirect reads and writes to a run
 * stack (Run, clamped to 0–999 and mirrored into a game flag) and a bank (Bank, kept in
 * HNRCharacters.Emeralds and clamped to 0–9999). Register clones the hammer prefab into an emerald
 * and an emerald-block item, and vending-machine slots are patched to accept only those and pay
 * their Worth. The roach bank popup is re-iconed, can be pinned open, and restarts its show when
 * changed mid-display. Save, load and stat-save paths raise bypass so the game's own roach code
 * runs untouched, and LoadSession restores Run from its flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using DG.Tweening;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace HerobrineNotRemoved
{
    internal static class Emeralds
    {
        /// <summary>
        /// Matched against Item.prefabName in Is and Worth, and prefixed with "wk:" to form the
        /// recipe and MCItems keys.
        /// </summary>
        internal const string EmeraldPrefab = "Item_Emerald";
        internal const string BlockPrefab = "Item_EmeraldBlock";
        /// <summary>
        /// Used by Worth, by the block's item worth and by its deposit module's interactData. The
        /// unshaped recipe's count of 9 is written separately.
        /// </summary>
        internal const int BlockWorth = 9;   // in emerald terms
        /// <summary>
        /// WithdrawPatch draws Min(Bank, 20), so a bank of 12 yields a run of 12.
        /// </summary>
        internal const int StartingDraw = 20; // what a fresh run walks away with
        internal const int RunMax = 999;      // what a run holds
        internal const int BankMax = 9999;    // what the real bank holds
        /// <summary>
        /// Run is written here as a decimal string by SetRun and parsed back by SessionLoadPatch
        /// after a load.
        /// </summary>
        private const string RunFlag = "hnr_emeralds";

        /// <summary>
        /// Both stay null until Register succeeds; Spawn and Icon check for that.
        /// </summary>
        internal static Item_Object Emerald, Block;

        // Raised while the game's own save paths run: the swap stands down.
        private static int bypass;

        /// <summary>
        /// Root folder for the emerald body textures, the prop repaint textures under "tex" and the
        /// trade sounds.
        /// </summary>
        internal static string Dir
        {
            get { return Path.Combine(Plugin.AssetDir, "miner", "emerald"); }
        }

        // The run stack lives as long as the scene lives; only the save persists it.
        internal static int Run { get; private set; }

        // Our piggy bank. Rides in the save.
        internal static int Bank
        {
            get { return HNRCharacters.Emeralds; }
            // Clamps every write, so Bank = 10005 stores 9999 and a negative result stores 0.
            set { HNRCharacters.Emeralds = Mathf.Clamp(value, 0, BankMax); }
        }

        /// <summary>
        /// Every currency redirect below tests this first and falls back to the game's own method
        /// when it is false.
        /// </summary>
        internal static bool On { get { return bypass == 0 && HnrMachines.Run; } }

        /// <summary>
        /// Clamps first, then mirrors the clamped value into the game flag; a failing flag write is
        /// swallowed, so Run still changes. SetRun(1200) leaves Run at 999.
        /// </summary>
        internal static void SetRun(int v)
        {
            Run = Mathf.Clamp(v, 0, RunMax);
            try { CL_GameManager.SetGameFlag(RunFlag, true, Run.ToString(), false, false); } catch { }
        }

        // The vanilla roach banner for an emerald gain.
        private static void Gained(int n)
        {
            // Called after Run has already grown, so Run - n is the count before the gain; the
            // credit change is passed as 0.
            try { UI_RoachBankPopup.ShowRoachChangePopup(n, 0, Run - n, Bank); } catch { }
        }

        // A spend is only shown when the popup is pinned or already up.
        internal static void Spend(int n)
        {
            // Run floors at 0, so with Run 5, Spend(8) ends at 0 and the banner shows the actual
            // change of -5 (Run - before), not -8.
            int before = Run;
            SetRun(Run - n);
            // With Run already at 0 nothing changed, and no popup is raised.
            if (Run == before) return;
            try
            {
                // Spends stay silent unless the popup is pinned or some popup instance is
                // mid-show, where a change would otherwise go unshown.
                bool taken = Pinned;
                foreach (UI_RoachBankPopup p in Object.FindObjectsOfType<UI_RoachBankPopup>())
                    taken |= ShowingOf(p);
                if (taken) UI_RoachBankPopup.ShowRoachChangePopup(Run - before, 0, before, Bank);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[emerald] spent: " + e.Message); }
        }

        // ---- the bank popup dresses itself in the bank's own icons -------------

        private static readonly Dictionary<Image, Sprite> wore = new Dictionary<Image, Sprite>();
        /// <summary>
        /// Loaded lazily by Dress on first use in emerald mode; if the load fails they stay null
        /// and the vanilla sprite is kept.
        /// </summary>
        private static Sprite emeraldIcon, blockIcon;

        /// <summary>
        /// Field refs into private popup state by the names given. ShowingOf is both read and
        /// assigned through the ref.
        /// </summary>
        private static readonly AccessTools.FieldRef<UI_RoachBankPopup, Vector2> RootOf =
            AccessTools.FieldRefAccess<UI_RoachBankPopup, Vector2>("rootPositon");
        private static readonly AccessTools.FieldRef<UI_RoachBankPopup, RectTransform> RectOf =
            AccessTools.FieldRefAccess<UI_RoachBankPopup, RectTransform>("rectTransform");
        private static readonly AccessTools.FieldRef<UI_RoachBankPopup, bool> ShowingOf =
            AccessTools.FieldRefAccess<UI_RoachBankPopup, bool>("showingAnimation");

        /// <summary>
        /// Uses pixelsPerUnit equal to the texture width, so the sprite is one unit wide. Make's
        /// item sprite uses four times that value, making it a quarter unit wide.
        /// </summary>
        private static Sprite IconSprite(string prefab)
        {
            Texture2D t = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "icons", prefab + ".png"));
            return t == null ? null : Sprite.Create(t,
                new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), t.width);
        }

        // Every vanilla sprite is kept by image, so the popup can be swapped back
        // and forth: roach icons become emeralds, bank icons become blocks.
        private static void Dress(UI_RoachBankPopup p)
        {
            try
            {
                bool on = HnrMachines.Run;
                // Both icons are loaded together, only once, and only in emerald mode.
                if (on && emeraldIcon == null) { emeraldIcon = IconSprite(EmeraldPrefab); blockIcon = IconSprite(BlockPrefab); }
                foreach (Image im in p.GetComponentsInChildren<Image>(true))
                {
                    Sprite vanilla;
                    if (!wore.TryGetValue(im, out vanilla))
                    {
                        // Images with no sprite on first sight are not recorded and stay
                        // untouched.
                        if (im.sprite == null) continue;
                        wore[im] = vanilla = im.sprite;
                        Plugin.Log.LogInfo("[emerald] bank popup icon: " + im.name + " (" + vanilla.name + ")");
                    }
                    // Matches on the lower-cased sprite name plus the image name. "roach" is
                    // tested first, so an image matching both terms gets the emerald icon.
                    string what = (vanilla.name + " " + im.name).ToLowerInvariant();
                    Sprite s = vanilla;
                    if (on && what.Contains("roach")) s = emeraldIcon ?? vanilla;
                    else if (on && (what.Contains("credit") || what.Contains("coin") || what.Contains("bank"))) s = blockIcon ?? vanilla;
                    im.sprite = s;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[emerald] popup: " + e.Message); }
        }

        /// <summary>
        /// Read by Spend and PopupPatch to decide whether a change only counts in place.
        /// </summary>
        internal static bool Pinned { get; private set; }

        // Holds every bank popup open (or sends it away) and shows the ledger.
        internal static void Pin(bool on)
        {
            // Repeated calls with the same value do nothing, so the slide tween is not restarted.
            if (Pinned == on) return;
            Pinned = on;
            try
            {
                foreach (UI_RoachBankPopup p in Object.FindObjectsOfType<UI_RoachBankPopup>())
                {
                    RectTransform rt = RectOf(p);
                    if (rt == null) continue;
                    // Stops running coroutines, clears the showing flag and kills tweens before
                    // locking the texts. Without this, a running Count or Again could overwrite
                    // the ledger values or slide the badge away later.
                    p.StopAllCoroutines();
                    ShowingOf(p) = false;
                    rt.DOKill();
                    Dress(p);
                    // Lock the displays to the ledger.
                    if (p.roachText != null) { p.roachText.text = Run.ToString(); p.roachText.transform.localScale = Vector3.one; }
                    if (p.creditText != null) { p.creditText.text = Bank.ToString(); p.creditText.transform.localScale = Vector3.one; }
                    // Pinned slides to the stored root position and unpinned to root plus the hide
                    // offset; SetUpdate(true) keeps the slide moving while timeScale is 0.
                    rt.DOAnchorPos(on ? RootOf(p) : RootOf(p) + p.hidePositionOffset,
                        p.openSpeed, false).SetUpdate(true).SetEase(Ease.InOutSine);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[emerald] pin: " + e.Message); }
        }

        // A change while the popup is already up must not land on the hold it is
        // in: the hide tween would slide the badge out from under the new rolls.
        // Restart at home, show the change, then the same hold and slide back.
        private static IEnumerator Again(UI_RoachBankPopup p,
            int roaches, int credits, int roachStart, int creditStart)
        {
            // Marks the popup as showing so further changes during this run are routed back here
            // by PopupPatch.
            RectTransform rt = RectOf(p);
            ShowingOf(p) = true;
            // Returns home at twice the open speed, since the badge may already be partway out.
            if (rt != null) { rt.DOKill(); rt.DOAnchorPos(RootOf(p), p.openSpeed * 0.5f, false).SetUpdate(true); }
            yield return Count(p, roaches, credits, roachStart, creditStart);
            yield return new WaitForSecondsRealtime(p.holdTime);
            if (rt != null) rt.DOAnchorPos(RootOf(p) + p.hidePositionOffset, p.openSpeed, false)
                .SetUpdate(true).SetEase(Ease.InOutSine);
            // Waits out the slide before clearing the flag, so a change during the slide still
            // counts as mid-show.
            yield return new WaitForSecondsRealtime(p.openSpeed);
            ShowingOf(p) = false;
        }

        // The game's count-up on unscaled time, so a timeScale of 0 does not
        // freeze the counter mid-roll.
        private static IEnumerator Count(UI_RoachBankPopup p,
            int roaches, int credits, int roachStart, int creditStart)
        {
            // The start values are never changed; each frame interpolates from them, not from the
            // last shown value.
            int shownRoaches = roachStart, shownCredits = creditStart;
            int roachEnd = roachStart + roaches, creditEnd = creditStart + credits;
            // Longer rolls for bigger changes: 10 gives 0.15 + 0.3 = 0.45 s, 50 gives 1.65 s
            // clamped to 1.2 s, and 1 gives 0.18 s raised to 0.2 s.
            float duration = Mathf.Clamp(
                0.15f + Mathf.Max(Mathf.Abs(roaches), Mathf.Abs(credits)) * 0.03f, 0.2f, 1.2f);
            p.transform.DOPunchScale(Vector3.one * 0.05f, 0.5f, 3, 1.2f);
            int lastRoach = shownRoaches, lastCredit = shownCredits;
            // The first pass runs at t = 0, and the loop exits only after drawing k = 1, so the
            // exact end values are always shown.
            for (float t = 0f; ; t += Time.unscaledDeltaTime)
            {
                float k = Mathf.Clamp01(t / duration);
                int a = Mathf.RoundToInt(Mathf.Lerp(shownRoaches, roachEnd, k));
                int b = Mathf.RoundToInt(Mathf.Lerp(shownCredits, creditEnd, k));
                if (p.roachText != null)
                {
                    p.roachText.text = a.ToString();
                    // A changed digit pops to 1.35 when rising or 0.85 when falling, then eases
                    // back toward 1 at a rate of 12 per second of unscaled time.
                    if (a != lastRoach) p.roachText.transform.localScale = Vector3.one * (a > lastRoach ? 1.35f : 0.85f);
                    p.roachText.transform.localScale = Vector3.Lerp(p.roachText.transform.localScale, Vector3.one, Time.unscaledDeltaTime * 12f);
                }
                if (p.creditText != null)
                {
                    p.creditText.text = b.ToString();
                    if (b != lastCredit) p.creditText.transform.localScale = Vector3.one * (b > lastCredit ? 1.35f : 0.85f);
                    p.creditText.transform.localScale = Vector3.Lerp(p.creditText.transform.localScale, Vector3.one, Time.unscaledDeltaTime * 12f);
                }
                lastRoach = a; lastCredit = b;
                if (k >= 1f) break;
                yield return null;
            }
            // Settles any scale still mid-ease back to exactly 1.
            if (p.roachText != null) p.roachText.transform.DOScale(1f, 0.3f);
            if (p.creditText != null) p.creditText.transform.DOScale(1f, 0.3f);
        }

        // ---------------------------------------------------------------------

        internal static bool Is(Item it)
        {
            // True for either prefab name; a null item is false.
            return it != null && (it.prefabName == EmeraldPrefab || it.prefabName == BlockPrefab);
        }

        // ---- crafting -------------------------------------------------------
        // A 3x3 block out of nine, and back.
        internal static IEnumerable<MCRecipe> Recipes()
        {
            // The "wk:" prefix matches the keys Register passes to MCItems.AddOwn.
            const string e = "wk:" + EmeraldPrefab, b = "wk:" + BlockPrefab;
            string[] nine = new string[9];
            for (int i = 0; i < 9; i++) nine[i] = e;
            // Shaped 3×3 with all nine cells holding emeralds yields one block; the shapeless
            // recipe below turns one block back into nine.
            yield return new MCRecipe { id = "emerald_block", shaped = true, w = 3, h = 3, cells = nine, result = b, count = 1 };
            yield return new MCRecipe { id = "emerald", shaped = false, cells = new[] { b }, result = e, count = 9 };
        }

        internal static Texture2D Icon
        {
            get
            {
                // Null until Register has run and the emerald's item sprite exists.
                return Emerald != null && Emerald.itemData?.normalSprite != null
                    ? Emerald.itemData.normalSprite.texture : null;
            }
        }

        // What a stack is worth, in emeralds: a block deposits nine.
        internal static int Worth(Item it)
        {
            // The prefab's unit value times the stack count: three blocks give 27, five emeralds
            // give 5, any other item or null gives 0.
            return it == null ? 0 : (it.prefabName == BlockPrefab ? BlockWorth : it.prefabName == EmeraldPrefab ? 1 : 0) * MCItems.Count(it);
        }

        /// <summary>
        /// Built once by BlockBody and shared as the sharedMesh of every block body.
        /// </summary>
        private static Mesh cube;

        private static GameObject EmeraldBody()
        {
            // The body is a voxel mesh built from the emerald texture, drawn at half scale.
            Texture2D tex = MinerPickaxe.Load(Path.Combine(Dir, "emerald.png"));
            GameObject go = new GameObject("EmeraldBody");
            go.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(tex, 0);
            go.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(tex, false);
            go.transform.localScale = Vector3.one * 0.5f;
            return go;
        }

        private static GameObject BlockBody()
        {
            Texture2D tex = MinerPickaxe.Load(Path.Combine(Dir, "emerald_block.png"));
            if (cube == null) cube = CommandBlock.Cube(0, 0, 0, 1);
            GameObject go = new GameObject("EmeraldBlockBody");
            go.AddComponent<MeshFilter>().sharedMesh = cube;
            go.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(tex, false);
            go.transform.localScale = Vector3.one * 0.32f;
            return go;
        }

        // The prefabs are cloned off the hammer.
        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
            CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            // Without a hammer nothing is registered, and Emerald and Block stay null.
            GameObject hammer = MinerPickaxe.FindItem(holders, "Item_Hammer");
            if (hammer == null) return;
            // The roach deposit's hand module is copied onto the emerald hands.
            Item_InteractionModule deposit = RoachDeposit(holders);
            Emerald = Make(hammer, target, container, EmeraldPrefab, "Emerald", "emerald:item",
                EmeraldBody, 0.5f, 1, deposit);
            Block = Make(hammer, target, container, BlockPrefab, "Block of Emerald", "emerald:block",
                BlockBody, 0.32f, BlockWorth, deposit);
            MCItems.AddOwn("wk:" + EmeraldPrefab, Emerald);
            MCItems.AddOwn("wk:" + BlockPrefab, Block);
            // Sounds load asynchronously; until they finish, PlayTrade finds null clips and stays
            // silent.
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(LoadTrade());
            Plugin.Log.LogInfo("[emerald] emeralds registered"
                + (deposit == null ? " (no roach deposit found to copy)" : ""));
        }

        /// <summary>
        /// Returns the first Deposit-type module found on any Pickup item's hand asset, scanning
        /// holders and prefabs in order; if there is none, it returns null.
        /// </summary>
        private static Item_InteractionModule RoachDeposit(List<CL_AssetManager.WKDatabaseHolder> holders)
        {
            foreach (CL_AssetManager.WKDatabaseHolder h in holders)
            {
                if (h?.database?.itemPrefabs == null) continue;
                foreach (GameObject g in h.database.itemPrefabs)
                {
                    Item_Object o = g == null ? null : g.GetComponent<Item_Object>();
                    Item d = o == null ? null : o.itemData;
                    if (d == null || d.interactType != Item.InteractType.Pickup) continue;
                    if (d.handItemAsset?.interactionModules == null) continue;
                    foreach (Item_InteractionModule m in d.handItemAsset.interactionModules)
                        if (m != null && m.interactionType == Item_InteractionModule.InteractionType.Deposit)
                            return m;
                }
            }
            return null;
        }

        /// <summary>
        /// Turns a hammer clone into a currency item: it rewrites the item data, replaces the
        /// visuals and collider, and attaches a hand with a deposit module. The finished prefab is
        /// added to the target database.
        /// </summary>
        private static Item_Object Make(GameObject hammer, CL_AssetManager.WKDatabaseHolder target,
            Transform container, string prefab, string title, string heldId,
            Func<GameObject> body, float size, int worth, Item_InteractionModule deposit)
        {
            // Registered before the body is built, so the held-item lookup under heldId can find
            // the same body factory.
            MCItems.CustomBodies[heldId] = body;
            GameObject go = Object.Instantiate(hammer, container);
            go.name = prefab;
            Item_Object io = go.GetComponent<Item_Object>();
            Item data = io.itemData;
            data.prefabName = prefab;
            data.itemAsset = io;
            data.allowCosmetics = false;
            data.itemName = title;
            data.itemTags = new List<string> { "emerald", "currency" };
            data.data = new List<string>();   // cloned items share the asset's list: no touching it
            data.worth = worth;
            data.interactType = Item.InteractType.Pickup;
            data.upDirection = Vector3.forward;
            // A missing icon file leaves the hammer's sprite in place.
            Texture2D icon = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "icons", prefab + ".png"));
            if (icon != null)
                data.normalSprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height),
                    new Vector2(0.5f, 0.5f), icon.width * 4f);

            // Every one of the hammer's renderers is hidden and every collider goes.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // Removed immediately, not at frame end, so the BoxCollider added below is the only
            // collider left on the item.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(c);
            GameObject body0 = body();
            body0.transform.SetParent(go.transform, false);
            // Keeps the body on the item's layer, so it renders and is hit like the rest of the
            // item.
            body0.layer = go.layer;

            // The cage straight off the mesh, no offset.
            Bounds b = new Bounds(Vector3.zero, Vector3.one * size);
            MeshFilter mf = body0.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                Bounds m = mf.sharedMesh.bounds;
                // The box follows the mesh bounds scaled by the body's local scale. The center is
                // also rotated by the body's rotation, but the size is not.
                b = new Bounds(body0.transform.localRotation * Vector3.Scale(m.center, body0.transform.localScale),
                    Vector3.Scale(m.size, body0.transform.localScale));
            }
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = b.center;
            // Each axis is at least 0.12, so a very thin mesh still gets a box with some depth.
            box.size = new Vector3(Mathf.Max(b.size.x, 0.12f), Mathf.Max(b.size.y, 0.12f), Mathf.Max(b.size.z, 0.12f));

            MCItems.Shine(go, body0);
            // The hand name is the prefab name without "Item_", giving "Emerald" or
            // "EmeraldBlock".
            BuddyHand hand = MCItems.BuddyHandFor(heldId, prefab.Replace("Item_", ""), container);
            if (hand != null)
            {
                // Copies the vanilla deposit's look and tag, but sets interactData to this item's
                // worth, so a block deposit carries "9" and an emerald "1".
                if (deposit != null) hand.interactionModules.Add(new Item_InteractionModule
                {
                    interactorName = deposit.interactorName,
                    interactionTag = deposit.interactionTag,
                    interactionSprite = deposit.interactionSprite,
                    interactData = worth.ToString(),
                    canFocusFastInteract = deposit.canFocusFastInteract,
                    interactionType = Item_InteractionModule.InteractionType.Deposit,
                });
                data.handItemAsset = hand;
            }
            target.database.itemPrefabs.Add(go);
            // Refreshed after the add so lookups by prefab name see the new item.
            target.RefreshDictionary();
            return io;
        }

        // A stack in the world, ready to drop, with this prefab's count stamped on it.
        internal static Item_Object Spawn(bool block, int count, Vector3 pos, Transform parent)
        {
            // Block or emerald prototype; returns null before Register has produced it.
            Item_Object proto = block ? Block : Emerald;
            if (proto == null) return null;
            // Each drop gets a random yaw; the clone is then activated and its data pointed back
            // at the prototype, as Make did for the prefab.
            Item_Object nw = Object.Instantiate(proto, pos, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0f), parent);
            nw.gameObject.SetActive(true);
            nw.itemData.itemAsset = proto;
            MCItems.SetCount(nw.itemData, count);
            return nw;
        }

        // The repaint: walk a prefab's renderers and swap each material whose
        // main texture has an emerald edition for a copy wearing it.
        private static readonly string[] Painted =
            { "Prop_VendingMachine", "Prop_VendingMachine_T2", "Prop_RoachDeposit_01", "Prop_RoachDeposit_01_Blue" };
        // source material -> repainted copy
        private static readonly Dictionary<Material, Material> repainted = new Dictionary<Material, Material>();
        // sources with nothing to paint, so they are not looked up or re-swapped again
        private static readonly HashSet<Material> plain = new HashSet<Material>();
        /// <summary>
        /// One buffer reused across calls; it is cleared at the end of each call.
        /// </summary>
        private static readonly List<Material> mats = new List<Material>();
        private static Dictionary<string, Texture2D> repaints;

        internal static void Repaint(Transform root)
        {
            if (root == null) return;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true)) Repaint(r);
        }

        internal static void Repaint(Renderer r)
        {
            if (r == null) return;
            // Loaded on the first call only; a missing file just leaves that name out, and its
            // props keep their vanilla look.
            if (repaints == null)
            {
                repaints = new Dictionary<string, Texture2D>();
                foreach (string batch in Painted)
                {
                    Texture2D t = MinerPickaxe.Load(Path.Combine(Dir, "tex", batch + ".png"));
                    if (t != null) { t.name = batch + " (emerald)"; repaints[batch] = t; }
                }
            }
            // A source is looked up and copied once: a repeat Repaint is a dictionary hit.
            if (plain.Count > 8192) plain.Clear();
            // The material buffer is reused from call to call.
            r.GetSharedMaterials(mats);
            bool swap = false;
            for (int i = 0; i < mats.Count; i++)
            {
                Material m = mats[i];
                if (m == null || plain.Contains(m)) continue;
                Material rp;
                if (!repainted.TryGetValue(m, out rp))
                {
                    Texture2D t;
                    if (!m.HasProperty("_MainTex") || m.mainTexture == null
                        || !repaints.TryGetValue(m.mainTexture.name, out t))
                    {
                        plain.Add(m);   // cache THIS result: paintless sources never re-look-up
                        continue;
                    }
                    // Keyed by the source material, so every renderer sharing a material also
                    // shares one repainted copy.
                    rp = new Material(m) { name = m.name + " (emerald)", mainTexture = t };
                    repainted[m] = rp;
                    plain.Add(rp);      // the repaint is final: skip it next time round
                }
                mats[i] = rp; swap = true;
            }
            // Assigns only when something changed, so untouched renderers keep their material
            // array as is.
            if (swap) r.sharedMaterials = mats.ToArray();
            mats.Clear();
        }

        // ---- trade sounds ---------------------------------------------------

        // Three pieces with up to three takes each; a 35% chance of a variant take.
        private static readonly AudioClip[,] trade = new AudioClip[3, 3];
        private const float MoshChance = 0.35f;

        /// <summary>
        /// Loads trade_1_0.wav to trade_3_2.wav one after another; missing files and failed
        /// requests leave their slot null.
        /// </summary>
        private static IEnumerator LoadTrade()
        {
            for (int i = 0; i < 3; i++)
                for (int take = 0; take < 3; take++)
                {
                    string path = Path.Combine(Dir, string.Format("trade_{0}_{1}.wav", i + 1, take));
                    if (!File.Exists(path)) continue;
                    using (UnityWebRequest r = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.WAV))
                    {
                        yield return r.SendWebRequest();
                        if (r.result == UnityWebRequest.Result.Success) trade[i, take] = HnrClip.Named(r);
                    }
                }
        }

        /// <summary>
        /// In emerald mode a slot accepts only emerald items while active; returning false skips
        /// the game's own check.
        /// </summary>
        [HarmonyPatch(typeof(ENV_VendingMachine_Slot), "CanInteract")]
        private static class SlotTakesPatch
        {
            private static bool Prefix(ENV_VendingMachine_Slot __instance, Interaction info, ref bool __result)
            {
                if (!On) return true;
                Item hand = info?.curhand?.inventoryHand?.currentItem;
                __result = __instance.active && Is(hand);
                return false;
            }
        }

        /// <summary>
        /// In emerald mode a non-emerald hand cancels the interaction entirely. Otherwise the
        /// game's Interact runs with the pay set to the stack's worth, so two blocks pay "18".
        /// </summary>
        [HarmonyPatch(typeof(ENV_VendingMachine_Slot), "Interact", typeof(Clickable.InteractionInfo))]
        private static class SlotPaysPatch
        {
            private static bool Prefix(Clickable.InteractionInfo info)
            {
                if (!On) return true;
                Item hand = info?.hand?.inventoryHand?.currentItem;
                if (!Is(hand)) return false;
                // The slot's pay amount rides interactionString: a block counts as nine.
                info.interactionString = Worth(hand).ToString();
                return true;
            }
        }

        [HarmonyPatch(typeof(ENV_VendingMachine), "Buy", typeof(int), typeof(bool), typeof(bool))]
        private static class BuyPatch
        {
            // Sampled before Buy: a sound plays only when the run stack dropped.
            private static void Prefix(out int __state) { __state = Run; }

            private static void Postfix(ENV_VendingMachine __instance, int __state)
            {
                try
                {
                    // A buy that did not lower Run, or one made outside emerald mode, plays no
                    // trade sound.
                    if (!On || Run >= __state) return;   // nothing dropped: a vanilla buy
                    PlayTrade(__instance.transform.position);
                }
                catch { }
            }
        }

        private static void PlayTrade(Vector3 at)
        {
            // Picks one of three pieces. Take 0 plays 65% of the time, otherwise take 1 or 2 (the
            // upper bound of the integer Range is exclusive); a missing variant falls back to take
            // 0, and nothing plays if that is missing too.
            int piece = UnityEngine.Random.Range(0, 3);
            int take = UnityEngine.Random.value < MoshChance ? UnityEngine.Random.Range(1, 3) : 0;
            AudioClip c = trade[piece, take] ?? trade[piece, 0];
            if (c != null) AudioManager.PlaySound(c, at, 0.9f);
        }

        // A pinned popup only counts; one already up restarts its show.
        [HarmonyPatch(typeof(UI_RoachBankPopup), "Popup")]
        private static class PopupPatch
        {
            /// <summary>
            /// Dress runs on every popup so the icons follow the current mode. After that, a pinned
            /// popup only counts in place, one mid-show restarts via Again, and any other case runs
            /// the game's own Popup.
            /// </summary>
            private static bool Prefix(UI_RoachBankPopup __instance,
                int roaches, int credits, int roachStart, int creditStart)
            {
                Dress(__instance);
                try
                {
                    if (Pinned)
                    {
                        __instance.StartCoroutine(
                            Count(__instance, roaches, credits, roachStart, creditStart));
                        return false;
                    }
                    if (ShowingOf(__instance))
                    {
                        __instance.StopAllCoroutines();
                        __instance.StartCoroutine(
                            Again(__instance, roaches, credits, roachStart, creditStart));
                        return false;
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[emerald] popup change: " + e.Message); }
                return true;
            }
        }
        [HarmonyPatch(typeof(CL_GameManager), "GetRoaches")]
        private static class GetPatch
        {
            /// <summary>
            /// global selects the bank, otherwise the run stack.
            /// </summary>
            private static bool Prefix(bool global, ref int __result)
            {
                if (!On) return true;
                __result = global ? Bank : Run;
                return false;
            }
        }

        [HarmonyPatch(typeof(CL_GameManager), "SetRoaches", typeof(int), typeof(bool))]
        private static class SetPatch
        {
            private static bool Prefix(int amount, bool global)
            {
                if (!On) return true;
                // Both branches clamp: the bank through Bank's setter, the run through SetRun.
                if (global) Bank = amount; else SetRun(amount);
                return false;
            }
        }

        [HarmonyPatch(typeof(CL_GameManager), "AddRoaches")]
        private static class AddPatch
        {
            /// <summary>
            /// Negative run amounts go through Spend (i = -3 spends 3). Positive ones add and raise
            /// the gain banner (i = 4 adds 4 and shows +4). Zero only rewrites the flag. Bank adds
            /// show no banner.
            /// </summary>
            private static bool Prefix(int i, bool global)
            {
                if (!On) return true;
                if (global) Bank += i;
                else if (i < 0) Spend(-i);
                else { SetRun(Run + i); if (i > 0) Gained(i); }
                return false;
            }
        }

        [HarmonyPatch(typeof(CL_GameManager), "GetCombinedRoaches")]
        private static class CombinedPatch
        {
            private static bool Prefix(ref int __result)
            {
                if (!On) return true;
                // Both values are already clamped, so the sum is at most 10998.
                __result = Bank + Run;
                return false;
            }
        }

        // A run draws its start from the bank, as much as the bank holds.
        [HarmonyPatch(typeof(CL_GameManager), "WithdrawRoachesFromGlobalBank")]
        private static class WithdrawPatch
        {
            private static bool Prefix(ref int __result)
            {
                if (!On) return true;
                // The draw is capped by both StartingDraw and the bank: Bank 100 gives 20 and
                // leaves 80, Bank 12 gives 12 and leaves 0. The drawn amount is also the method's
                // result.
                int drawn = Mathf.Min(Bank, StartingDraw);
                Bank -= drawn;
                SetRun(Run + drawn);
                __result = drawn;
                Plugin.Log.LogInfo($"[emerald] {drawn} drawn from the bank ({Bank} left)");
                return false;
            }
        }

        [HarmonyPatch(typeof(CL_GameManager), "MoveRunRoachesIntoBank")]
        private static class DepositPatch
        {
            private static bool Prefix()
            {
                if (!On) return true;
                // The whole run stack moves to the bank and the run empties, which also resets the
                // flag.
                Bank += Run;
                SetRun(0);
                return false;
            }
        }

        // New game: the stack empties.
        [HarmonyPatch(typeof(CL_GameManager), "GrabSavedRoaches")]
        private static class GrabPatch
        {
            /// <summary>
            /// Run is zeroed without touching the flag. Bypass keeps the game's own grab on its
            /// roach values, and the Finalizer lowers it even when the original throws.
            /// </summary>
            private static void Prefix() { Run = 0; bypass++; }
            private static void Finalizer() { bypass--; }
        }

        // The game's own save and load run with the swap off; a load brings the
        // run stack back from its flag.
        [HarmonyPatch(typeof(CL_SaveManager), "SaveSession")]
        private static class SessionSavePatch { private static void Prefix() { bypass++; } private static void Finalizer() { bypass--; } }

        [HarmonyPatch(typeof(CL_SaveManager), "LoadSession")]
        private static class SessionLoadPatch
        {
            /// <summary>
            /// Raised so the game's own load runs without the swap.
            /// </summary>
            private static void Prefix() { bypass++; }
            private static void Finalizer()
            {
                // Lowered before restoring. The flag is used only in emerald mode; a missing flag
                // gives null data, TryParse fails, and Run stays as it was.
                bypass--;
                try
                {
                    string saved = CL_GameManager.GetGameFlag(RunFlag)?.data;
                    int v;
                    if (HnrMachines.Run && int.TryParse(saved, out v)) Run = Mathf.Clamp(v, 0, RunMax);
                }
                catch { }
            }
        }

        // When all stats are written and no save is left, what the run stack
        // held goes to the bank.
        [HarmonyPatch(typeof(StatManager), "SaveStats")]
        private static class SaveStatsPatch
        {
            /// <summary>
            /// Banks the run only when every stat is written, Run is positive and no save remains.
            /// The popup is shown first, with -Run against the bank before the transfer, then the
            /// bank is credited and Run zeroed. Bypass is raised afterwards even if this branch
            /// threw, because the exception is caught.
            /// </summary>
            private static void Prefix(bool writeAll)
            {
                try
                {
                    if (writeAll && Run > 0 && !CL_SaveManager.HasAnySaves())
                    {
                        try { UI_RoachBankPopup.ShowRoachChangePopup(-Run, Run, Run, Bank); } catch { }
                        Bank += Run;
                        Plugin.Log.LogInfo($"[emerald] {Run} banked ({Bank} in the bank)");
                        SetRun(0);
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[emerald] bank: " + e.Message); }
                bypass++;
            }

            private static void Finalizer() { bypass--; }
        }

        // Console commands to fill and to clear the emeralds.
        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class Commands
        {
            /// <summary>
            /// Registers two console commands; a failure here is logged and the game's command
            /// setup is otherwise unaffected.
            /// </summary>
            private static void Postfix()
            {
                try
                {
                    CommandConsole.AddCommand("hnr-emeralds-give", args =>
                    {
                        // In emerald mode this adds 999 to the run, clamped, and the banner shows
                        // the real gain: Run 400 becomes 999 and shows +599. Otherwise 999 goes to
                        // the bank, clamped to 9999.
                        if (HnrMachines.Run) { int before = Run; SetRun(Run + RunMax); Gained(Run - before);
                            CommandConsole.Log($"Emeralds: {Run} this run, {Bank} in the bank."); }
                        else { Bank += RunMax; CommandConsole.Log($"Emeralds: {Bank} in the bank."); }
                    }, true);
                    CommandConsole.AddCommand("hnr-emeralds-clear", args =>
                    {
                        // SetRun also clears the flag in emerald mode; outside it, Run is zeroed
                        // directly and the flag is left as is.
                        if (HnrMachines.Run) SetRun(0); else Run = 0;
                        Bank = 0;
                        CommandConsole.Log("Emeralds: none, this run or in the bank.");
                    }, true);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[emerald] console: " + e.Message); }
            }
        }
    }
}
