using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // the torch: a held item cloned from the hammer, with its own voxel body,
    // and the flashlight's hand animating the torch's held frames.
    internal static class Torch
    {
        internal const string Prefab = "Item_HNR_Torch";
        internal const string HeldId = "hnr:torch";
        internal const string Title = "Torch";

        // the held frames, one every 0.09 seconds.
        internal const float FrameTime = 0.09f;
        internal static Item_Object Obj;

        private static Texture2D tex, icon;

        internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", "torch");
        private static Texture2D Tex => tex != null ? tex : tex = MinerPickaxe.Load(Path.Combine(Dir, "torch.png"));

        // the pixels-to-units the held frames are created at.
        internal const float PixelsPerUnit = 100f;

        // the name of the sprite slot in the hand that shows the frames.
        internal const string SlotName = "Item_Hands_ItemFL";
        internal static Texture2D Icon => icon != null ? icon : icon = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "icons", "Item_HNR_Torch.png"));

        // the torch's held frames, loaded from its folder.
        internal static readonly List<Sprite> Frames = new List<Sprite>();

        /// <summary>
        /// The frame index follows unscaled time, so a paused or slowed game keeps the flame
        /// moving; at 0.09 seconds a frame, 1.0 second in with 4 frames gives (int)(11.1) % 4 = 3.
        /// </summary>
        internal static int Frame =>
            Frames.Count > 0 ? (int)(Time.unscaledTime / FrameTime) % Frames.Count : 0;

        // which frames a torch-shaped item in hand plays, by the lamp it holds:
        // the torch's own, the maze soul's torch, or its lantern, whose
        // unlit frames are swapped in while the lantern is out
        internal static List<Sprite> FramesOf(int kind)
        {
            // The unlit lantern frames are used only when some exist; otherwise the lit lantern
            // frames keep playing while it is out.
            if (kind == 2 && MazeSoul.LanternOut && MazeSoul.LanternOffFrames.Count > 0)
                return MazeSoul.LanternOffFrames;
            // Any kind other than 1 or 2 falls back to the torch's own frames.
            return kind == 1 ? MazeSoul.TorchFrames : kind == 2 ? MazeSoul.LanternFrames : Frames;
        }

        // the held voxel body, built from the torch texture.
        private static GameObject Body()
        {
            GameObject g = new GameObject("TorchBody");
            g.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(Tex);
            g.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(Tex);
            g.transform.localScale = Vector3.one * 0.5f;
            return g;
        }

        // the registration: the held frames, then the torch item built on them.
        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
                                      CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            // Without the texture neither the body nor the icon can be built, so nothing is
            // registered and Obj stays null.
            if (Tex == null) { Plugin.Log.LogWarning("[torch] no texture: not registered"); return; }
            LoadFrames(Frames, Dir, "held_");
            // The frames are loaded first, because MakeHeld puts frame 0 into the hand slot.
            Obj = MakeHeld(holders, target, container, Prefab, Title, "hnrtorch", Body(), Icon,
                Frames, 0, new Vector3(0.5f, 0.5f, 0.125f), Vector3.zero);
            if (Obj != null)
                Plugin.Log.LogInfo($"[torch] registered; held: {Frames.Count} frames");
        }

        // one held-torch item: a clone of the hammer with the given voxel body
        // and inventory sprite, and the flashlight's hand playing the frames;
        // `kind` tells the hand which lamp it carries
        internal static Item_Object MakeHeld(List<CL_AssetManager.WKDatabaseHolder> holders,
                                             CL_AssetManager.WKDatabaseHolder target, Transform container,
                                             string prefab, string title, string tag, GameObject body,
                                             Texture2D icon, List<Sprite> frames, int kind,
                                             Vector3 boxSize, Vector3 boxCentre)
        {
            GameObject hammerPrefab = MinerPickaxe.FindItem(holders, "Item_Hammer");
            // If the hammer is missing, the body built for this item is destroyed so it does not
            // linger in the scene.
            if (hammerPrefab == null)
            {
                Plugin.Log.LogWarning($"[torch] no hammer: {prefab} not registered");
                if (body != null) UnityEngine.Object.Destroy(body);
                return null;
            }
            // The clone sits under the container, so it stays out of the scene's own objects.
            GameObject go = UnityEngine.Object.Instantiate(hammerPrefab, container);
            go.name = prefab;

            Item_Object obj = go.GetComponent<Item_Object>();
            // itemData is changed in place on the clone, so every field it still shares with the
            // hammer has to be replaced here.
            Item data = obj.itemData;
            data.prefabName = prefab;
            data.itemAsset = obj;
            data.allowCosmetics = false;
            data.itemName = title;
            data.itemTags = new List<string> { tag };
            data.data = new List<string>();
            data.upDirection = Vector3.forward;
            // At an icon width times 4 pixels per unit, the sprite is a quarter unit wide whatever
            // the icon's size.
            if (icon != null)
                data.normalSprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height),
                                                  new Vector2(0.5f, 0.5f), icon.width * 4f);

            // hammer's cube meshes are off
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // Destroyed at once, not at the end of the frame, so the hammer's colliders are gone
            // before the new box is added and only that box remains.
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(col);

            // the held voxel body
            if (body != null)
            {
                body.transform.SetParent(go.transform, false);
                body.layer = go.layer;
            }
            // The box collider is added even without a body, so the item can still be picked up.
            BoxCollider bc = go.AddComponent<BoxCollider>();
            bc.size = boxSize;
            bc.center = boxCentre;

            // flashlight's hand: the first frame in its sprite slot, the shared
            // held material, and the TorchHand that animates it.
            HandItem handItem = FlashlightHand(holders, container, prefab);
            if (handItem != null)
            {
                SpriteRenderer slot = Slot(handItem.gameObject);
                if (slot != null)
                {
                    if (frames.Count > 0) slot.sprite = frames[0];
                    // The material is made once and shared by every torch-shaped hand.
                    slot.sharedMaterial = HeldMat
                        ?? (HeldMat = new Material(Shader.Find("Sprites/Default")) { name = "hnr_torch_held" });
                }
                // kind is set just after AddComponent; Awake has already run by then, but Start
                // and LateUpdate read kind later.
                handItem.gameObject.AddComponent<TorchHand>().kind = kind;
                data.handItemAsset = handItem;
            }

            target.database.itemPrefabs.Add(go);
            target.RefreshDictionary();
            return obj;
        }

        // the one material every torch-shaped held item shares
        private static Material HeldMat;

        // the first sprite renderer in a hand named Item_Hands_ItemFL,
        // or null when a hand has none.
        internal static SpriteRenderer Slot(GameObject hand)
        {
            // The search includes inactive children, so the slot is still found while the hand is
            // hidden.
            foreach (SpriteRenderer r in hand.GetComponentsInChildren<SpriteRenderer>(true))
                if (r.gameObject.name == SlotName) return r;
            return null;
        }

        // a copy of the flashlight's hand with its scripts, sounds, lamps and
        // flare stripped, and a fresh HandItem that keeps the original's
        // hanging and sprint sway settings.
        private static HandItem FlashlightHand(List<CL_AssetManager.WKDatabaseHolder> holders,
                                               Transform container, string prefab)
        {
            GameObject flashlightPrefab = MinerPickaxe.FindItem(holders, "Item_Flashlight");
            HandItem source = flashlightPrefab != null
                ? flashlightPrefab.GetComponent<Item_Object>()?.itemData?.handItemAsset : null;
            if (source == null)
            {
                Plugin.Log.LogWarning("[torch] no flashlight hand: the torch has none");
                return null;
            }

            GameObject core = UnityEngine.Object.Instantiate(source.gameObject, container);
            core.name = "Item_Hands_" + prefab;
            HandItem copy = core.GetComponent<HandItem>();
            // These two settings are read before the HandItem is destroyed; with no HandItem,
            // hanging use is off and sprint sway is on.
            bool wall = copy != null && copy.canUseWhileHanging;
            bool sway = copy == null || copy.useSprintViewSway;
            // DestroyImmediate removes the cloned HandItem now, so the HandItem added below is the
            // only one GetComponent can return.
            foreach (HandItem cloned in core.GetComponents<HandItem>()) UnityEngine.Object.DestroyImmediate(cloned);
            foreach (UT_AudioClipHandler cloned in core.GetComponentsInChildren<UT_AudioClipHandler>(true)) UnityEngine.Object.DestroyImmediate(cloned);
            foreach (AudioSource cloned in core.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(cloned);
            // The whole lamp object goes, so the flashlight's light cannot shine beside the
            // torch's own lamp.
            foreach (CL_Lamp cloned in core.GetComponentsInChildren<CL_Lamp>(true)) UnityEngine.Object.DestroyImmediate(cloned.gameObject);
            foreach (SpriteRenderer cloned in core.GetComponentsInChildren<SpriteRenderer>(true))
                if (cloned != null && cloned.gameObject.name.StartsWith("Item_Hands_Flare")) UnityEngine.Object.DestroyImmediate(cloned.gameObject);
            // ViewSway is added only when missing, so the hand never has two.
            if (core.GetComponent<ViewSway>() == null) core.AddComponent<ViewSway>();
            HandItem handItem = core.AddComponent<HandItem>();
            handItem.anim = core.GetComponent<Animator>();
            handItem.canUseWhileHanging = wall;
            handItem.useSprintViewSway = sway;
            // the fresh HandItem's list and event fields
            handItem.useStats = new List<string>();
            handItem.interactionModules = new List<Item_InteractionModule>();
            handItem.itemCosmetics = new List<Cosmetic_Item>();
            handItem.simpleUseModules = new List<SimpleModule>();
            handItem.firstGrabFlag = "";
            handItem.firstGrabEvent = new UnityEngine.Events.UnityEvent();
            handItem.itemUseEvent = new UnityEngine.Events.UnityEvent();
            return handItem;
        }

        // loads numbered frames stem0.png, stem1.png, ... until one is missing.
        // filterMode point, because bilinear would smear the pixels.
        internal static void LoadFrames(List<Sprite> into, string dir, string stem)
        {
            into.Clear();
            // The loop has no upper bound: it stops at the first missing number, so a gap makes
            // any later frames unreachable.
            for (int i = 0; ; i++)
            {
                Texture2D raw = MinerPickaxe.Load(Path.Combine(dir, $"{stem}{i}.png"));
                if (raw == null) break;
                // Point filtering keeps the pixel-art edges sharp, and clamping stops the edge
                // pixels from wrapping round.
                raw.filterMode = FilterMode.Point;
                raw.wrapMode = TextureWrapMode.Clamp;
                Sprite s = Sprite.Create(raw, new Rect(0, 0, raw.width, raw.height),
                                         new Vector2(0.5f, 0.5f), PixelsPerUnit);
                s.name = $"hnr_{stem}{i}";
                into.Add(s);
            }
        }

        // gives the torch to the player
        internal static void Grant()
        {
            if (Obj == null) { Plugin.Log.LogWarning("[torch] none to give"); return; }
            // A fresh clone is given each time, so the registered item data itself is never handed
            // out.
            MinerPickaxe.GrantInstead(Obj.itemData.GetClone(null), "torch");
        }
    }

    // the torch light: a lamp that follows the camera, and the hand's sprite
    // slot animated with the held frames.
    public class TorchHand : MonoBehaviour
    {
        internal static int Held;
        public int kind;            // 0 torch, 1 maze soul torch, 2 maze soul lantern
        internal static float Intensity = 1.1f;
        internal static float Range = 7f;
        private CL_Lamp lamp;
        private SpriteRenderer slot;

        /// <summary>
        /// Held counts the enabled hands; the Max on disable keeps it from going below zero.
        /// </summary>
        private void OnEnable() => Held++;
        private void OnDisable() => Held = Mathf.Max(0, Held - 1);

        // the torch's flame, a real CL_Lamp.
        private void Start()
        {
            GameObject flame = new GameObject("Torch Light");
            flame.transform.SetParent(transform, false);
            lamp = flame.AddComponent<CL_Lamp>();
            Style(lamp, kind);
            Place();
        }

        // every lamp field the torch sets, by the kind of lamp it carries.
        const float MazeDim = 0.9f;
        internal static void Style(CL_Lamp lamp, int kind)
        {
            lamp.lampActive = true;
            // Setting startColor too means the flicker starts from the same colour the lamp shows.
            lamp.color = lamp.startColor = kind == 1 ? new Color(0.72f, 0.88f, 1f)
                : kind == 2 ? new Color(0.62f, 0.85f, 1f)
                : new Color(1f, 0.8f, 0.55f);
            lamp.bypassLightmap = 1f;
            lamp.emissiveMult = 1f;
            // Only the maze soul torch is dimmed, to 0.9 of the base: 1.1 becomes 0.99, and the
            // range 7 becomes 6.3.
            lamp.intensity = kind == 1 ? Intensity * MazeDim : Intensity;
            lamp.range = lamp.curRange = kind == 1 ? Range * MazeDim : Range;
            lamp.anim = CL_Lamp.Animations.Torch;
            lamp.animSpeed = 9f;
            lamp.animAmplitude = 0.35f;
            lamp.flickerLerpSpeed = 14f;
            lamp.prioritizeOnEnable = true;
            // The lamp goes to the front of the queue at once, so it is lit in the first frame it
            // is held.
            lamp.MoveToFrontOfQueue();
        }

        // where the flame is held, by the camera's own basis.
        internal static Vector3 LampAt(Camera cam) =>
            cam.transform.position + cam.transform.forward * 0.5f
                                   - cam.transform.up * 0.2f + cam.transform.right * 0.3f;

        // the flame is moved to the camera's offset every frame.
        private void Place()
        {
            Camera cam = Camera.main;
            if (lamp != null && cam != null) lamp.transform.position = LampAt(cam);
        }

        private void Awake() { slot = Torch.Slot(gameObject); }

        // the lantern's lamp goes dark while it is out; the maze soul torch
        // is guided while held; the slot's frame is timed here.
        private void LateUpdate()
        {
            // The camera moves every frame, so the lamp is moved again before anything else is
            // done.
            Place();
            // The lantern's lamp is turned off here while it is out, and lit again once it is relit.
            if (lamp != null && kind == 2 && MazeSoul.LanternOut && lamp.lampActive)
                lamp.lampActive = false;
            else if (lamp != null && kind == 2 && !MazeSoul.LanternOut && !lamp.lampActive)
                lamp.lampActive = true;
            if (kind == 1) MazeSoul.Guide();
            List<Sprite> frames = Torch.FramesOf(kind);
            if (slot == null || frames.Count == 0) return;
            // The frame is computed the same way as Torch.Frame but over this kind's list, so the
            // held hands keep time together.
            Sprite want = frames[(int)(Time.unscaledTime / Torch.FrameTime) % frames.Count];
            if (slot.sprite != want) slot.sprite = want;
        }
    }
}
