using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved;

internal static class Torch
{
    internal const string Prefab = "Item_HNR_Torch", HeldId = "hnr:torch", Title = "Torch";

    // seconds each frame of the held animation shows
    internal const float FrameTime = 0.09f;

    internal const float PixelsPerUnit = 100f;

    internal static Item_Object Obj;
    private static Texture2D tex, icon;
    internal static string Dir
    {
        get
        {
            return Path.Combine(Plugin.AssetDir, "miner", "torch");
        }
    }
    private static Texture2D Tex
    {
        get
        {
            return tex != null ? tex : tex = MinerPickaxe.Load(Path.Combine(Dir, "torch.png"));
        }
    }
    internal static Texture2D Icon
    {
        get
        {
            return icon != null ? icon : icon = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "icons", Prefab + ".png"));
        }
    }
    internal static readonly List<Sprite> Frames = new List<Sprite>();
    internal static int Frame
    {
        get
        {
            // Unscaled time keeps the frames stepping while time scale is 0. At 1.0 s: 1.0 / 0.09
            // = 11, and with 4 frames 11 % 4 gives frame 3. With no frames it is 0.
            return Frames.Count > 0 ? (int)(Time.unscaledTime / FrameTime) % Frames.Count : 0;
        }
    }

    internal const string SlotName = "Item_Hands_ItemFL";

    // the held sprite's own material, shared by every hand built here
    private static Material HeldMat;
    internal static Material HeldMaterial { get { return HeldMat; } }

    // the game's own object for this sprite slot, or null
    internal static SpriteRenderer Slot(GameObject hand)
    {
        // Inactive children are searched too, and the first one with the slot's name wins.
        foreach (SpriteRenderer r in hand.GetComponentsInChildren<SpriteRenderer>(true))
            if (r.gameObject.name == SlotName) return r;
        return null;
    }

    // the frames for a kind: 0 the torch, 1 the soul torch, 2 the soul lantern
    internal static List<Sprite> FramesOf(int kind)
    {
        switch (kind)
        {
            case 2:
                // An out lantern falls back to its lit frames when no off frames were loaded.
                return MazeSoul.LanternOut && MazeSoul.LanternOffFrames.Count > 0
                    ? MazeSoul.LanternOffFrames : MazeSoul.LanternFrames;
            case 1: return MazeSoul.TorchFrames;
            default: return Frames;
        }
    }

    // the visible voxel body, scaled into the sprite's square
    private static GameObject Body()
    {
        GameObject body = new GameObject("TorchBody");
        body.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(Tex, 0);
        body.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(Tex);
        body.transform.localScale = Vector3.one * 0.5f;
        return body;
    }

    internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
        CL_AssetManager.WKDatabaseHolder target, Transform container)
    {
        // Without the texture Obj stays null, and Grant only logs.
        if (Tex == null) { Plugin.Log.LogWarning("[torch] no texture: not registered"); return; }
        // LoadFrames clears the list first, so registering again does not duplicate frames.
        LoadFrames(Frames, Dir, "held_");
        Obj = MakeHeld(holders, target, container, Prefab, Title, "hnrtorch", Body(), Icon, Frames,
            0, new Vector3(0.5f, 0.5f, 0.125f), Vector3.zero);
        if (Obj != null)
            Plugin.Log.LogInfo("[torch] registered; held: " + Frames.Count + " frames");
    }

    // the shared core of every held item: clone the hammer for its prefab, give it
    // a body, its own sprite, a box collider and a hand of its own
    internal static Item_Object MakeHeld(List<CL_AssetManager.WKDatabaseHolder> holders,
        CL_AssetManager.WKDatabaseHolder target, Transform container, string prefab, string title,
        string tag, GameObject body, Texture2D icon, List<Sprite> frames, int kind,
        Vector3 boxSize, Vector3 boxCentre)
    {
        // any one-handed item will do: the clone is immediately given its own sprite and hand
        GameObject baseObj = MinerPickaxe.FindItem(holders, "Item_Hammer");
        if (baseObj == null)
        {
            Plugin.Log.LogWarning("[torch] no hammer: " + prefab + " not registered");
            // Nothing else holds the body yet, so it is destroyed here rather than left in the
            // scene.
            if (body != null) Object.Destroy(body);
            return null;
        }
        GameObject clone = Object.Instantiate(baseObj, container);
        clone.name = prefab;
        Item_Object obj = clone.GetComponent<Item_Object>();
        Item item = obj.itemData;
        item.prefabName = prefab;
        item.itemAsset = obj;
        item.allowCosmetics = false;
        item.itemName = title;
        item.itemTags = new List<string> { tag };
        item.data = new List<string>();
        item.upDirection = Vector3.forward;
        if (icon != null)
            item.normalSprite = Sprite.Create(icon,
                new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f), icon.width * 4f);

        // the base's own renderers are hidden and its colliders removed
        foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        // DestroyImmediate removes the colliders now, before the new box is added, instead of at
        // the end of the frame.
        foreach (Collider c in clone.GetComponentsInChildren<Collider>(true))
            Object.DestroyImmediate(c);

        if (body != null)
        {
            body.transform.SetParent(clone.transform, false);
            // The body takes the clone's layer so it renders and is hit like the item itself.
            body.layer = clone.layer;
        }
        var box = clone.AddComponent<BoxCollider>();
        box.size = boxSize; box.center = boxCentre;

        // a held hand of its own: the base's swings are not inherited
        HandItem hand = OwnHand(container, prefab);
        if (hand != null)
        {
            SpriteRenderer slot = Slot(hand.gameObject);
            if (slot != null)
            {
                // The first frame shows until TorchHand steps the animation.
                if (frames.Count > 0) slot.sprite = frames[0];
                // One material is created on first need, and every held item made here shares it.
                slot.sharedMaterial = HeldMat != null ? HeldMat
                    : HeldMat = new Material(Shader.Find("Sprites/Default")) { name = "hnr_torch_held" };
            }
            // the torch's light, none for a negative kind
            if (kind >= 0) hand.gameObject.AddComponent<TorchHand>().kind = kind;
            item.handItemAsset = hand;
        }
        // The dictionary is rebuilt so that lookups see the new prefab.
        target.database.itemPrefabs.Add(clone);
        target.RefreshDictionary();
        return obj;
    }

    // a hand carrying only its held-item slot, like the vanilla one minus its swinging
    private static HandItem OwnHand(Transform container, string prefab)
    {
        HandItem h = HandRig.Build(container, "Item_Hands_" + prefab).AddComponent<HandItem>();
        h.anim = null;
        h.canUseWhileHanging = true;
        h.useSprintViewSway = true;
        h.useStats = new List<string>();
        h.interactionModules = new List<Item_InteractionModule>();
        h.itemCosmetics = new List<Cosmetic_Item>();
        h.simpleUseModules = new List<SimpleModule>();
        h.firstGrabFlag = "";
        h.firstGrabEvent = new UnityEngine.Events.UnityEvent();
        h.itemUseEvent = new UnityEngine.Events.UnityEvent();
        return h;
    }

    // the frames stem0.png, stem1.png, ... in order, until one is missing
    internal static void LoadFrames(List<Sprite> into, string dir, string stem)
    {
        // Numbering starts at 0 and stops at the first gap. With held_0, held_1 and held_3, only
        // two frames load.
        into.Clear();
        for (int n = 0; ; n++)
        {
            Texture2D t = MinerPickaxe.Load(Path.Combine(dir, stem + n + ".png"));
            if (t == null) break;
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            // At 100 px per unit, a 32 px frame is 0.32 units wide.
            Sprite s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), PixelsPerUnit);
            s.name = "hnr_" + stem + n;
            into.Add(s);
        }
    }

    internal static void Grant()
    {
        if (Obj == null) { Plugin.Log.LogWarning("[torch] none to give"); return; }
        // Each grant gives a new clone of the registered item.
        MinerPickaxe.GrantInstead(Obj.itemData.GetClone(null, false), "torch");
    }
}

// the torch's own light: a dynamic lamp kept at the first-person pose
public class TorchHand : MonoBehaviour
{
    // what it burns with: the torch's yellow, the blue of soul flames, the pale
    // glow of a soul lantern - and the frames it swaps to while held
    public int kind;
    private CL_Lamp lamp;

    // how many held torch hands are enabled
    internal static int Held;
    internal static float Intensity = 1.1f, Range = 7f;
    internal static void Style(CL_Lamp lamp, int kind)
    {
        lamp.lampActive = true;
        // Kind 2 is the lantern and 1 the soul torch; any other value burns torch yellow.
        lamp.color = lamp.startColor = kind == 2 ? new Color(0.62f, 0.85f, 1f)
            : kind == 1 ? new Color(0.72f, 0.88f, 1f)
            : new Color(1f, 0.8f, 0.55f);
        lamp.bypassLightmap = 1f;
        lamp.emissiveMult = 1f;
        // The soul torch burns at 90 %: intensity 1.1 × 0.9 = 0.99 and range 7 × 0.9 = 6.3.
        lamp.intensity = kind == 1 ? Intensity * 0.9f : Intensity;
        lamp.range = lamp.curRange = kind == 1 ? Range * 0.9f : Range;
        lamp.anim = CL_Lamp.Animations.Flicker;
        lamp.animSpeed = 9f;
        lamp.animAmplitude = 0.35f;
        lamp.flickerLerpSpeed = 14f;
        lamp.prioritizeOnEnable = true;
        lamp.MoveToFrontOfQueue();
    }

    // where the torch's lamp sits in the first-person pose
    internal static Vector3 LampAt(Camera cam)
    {
        // In camera space the lamp sits 0.5 forward, 0.2 down and 0.3 right.
        return cam.transform.position + cam.transform.forward * 0.5f
            - cam.transform.up * 0.2f + cam.transform.right * 0.3f;
    }

    private void OnEnable() { Held++; }
    private void OnDisable() { Held = Mathf.Max(0, Held - 1); }

    private void Start()
    {
        GameObject go = new GameObject("Torch Light");
        // As a child of the hand, the light goes when the hand is destroyed. Place overwrites its
        // position every frame.
        go.transform.SetParent(transform, false);
        lamp = go.AddComponent<CL_Lamp>();
        Style(lamp, kind);
        Place();
    }

    private void Place()
    {
        Camera cam = Camera.main;
        // Without a main camera the lamp stays where it last was.
        if (lamp != null && cam != null) lamp.transform.position = LampAt(cam);
    }

    private SpriteRenderer slot;
    private void Awake() { slot = Torch.Slot(gameObject); }

    // follows the camera, puts the lantern out where the maze does, and steps the held frames
    private void LateUpdate()
    {
        Place();
        // The lantern's lamp goes dark while it is out, and lights again once it is relit.
        if (lamp != null && kind == 2 && MazeSoul.LanternOut && lamp.lampActive)
            lamp.lampActive = false;
        else if (lamp != null && kind == 2 && !MazeSoul.LanternOut && !lamp.lampActive)
            lamp.lampActive = true;
        if (kind == 1) MazeSoul.Guide();
        List<Sprite> frames = Torch.FramesOf(kind);
        if (slot == null || frames.Count == 0) return;
        // The index uses the same formula as Torch.Frame, so every hand shows the same frame.
        Sprite want = frames[(int)(Time.unscaledTime / Torch.FrameTime) % frames.Count];
        if (slot.sprite != want) slot.sprite = want;
    }
}
