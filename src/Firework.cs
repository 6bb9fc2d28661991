using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved {

// The firework rocket: a single-use tool you light to rocket along your view.
// It's built from the blink eye's prefab and hand model. Using it kicks you
// clear of a hold, gives a short boost, the spark trail and a rocket sound,
// and consumes the rocket.
internal static class Firework {
    internal const string Prefab = "Item_HNR_Firework";
    internal const string Id = "wk:Item_HNR_Firework";
    internal const string Title = "Firework Rocket";
    internal const int Stack = 6;
    internal static Item_Object Obj;

    internal static string Dir { get { return Path.Combine(Plugin.AssetDir, "miner", "firework"); } }
    internal static bool Is(Item it) { return it != null && it.prefabName == Prefab; }

    internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
                                  CL_AssetManager.WKDatabaseHolder target, Transform container) {
        var eye = MinerPickaxe.FindItem(holders, "Item_BlinkEye");
        var rocket = MinerPickaxe.Load(Path.Combine(Dir, "rocket.png"));
        var icon = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "icons", "Item_HNR_Firework.png"));
        var hand = eye != null ? eye.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_BlinkEye : null;
        // Without the blink eye, its hand or the rocket texture nothing is registered, and Obj
        // stays null, so the command does nothing.
        if (eye == null || hand == null || rocket == null) {
            Plugin.Log.LogWarning("[firework] none: eye " + (eye != null) + ", its hand " + (hand != null) + ", its texture " + (rocket != null));
            return;
        }
        var go = UnityEngine.Object.Instantiate(eye, container);
        go.name = Prefab;
        var obj = go.GetComponent<Item_Object>();
        var data = obj.itemData;
        data.prefabName = Prefab;
        data.itemAsset = obj;
        data.allowCosmetics = false;       // no hip pins or badges on a rocket
        data.itemName = Title;
        data.itemTags = new List<string>(data.itemTags ?? new List<string>());
        // Copies the tag list before editing so the blink eye's own list is untouched, then drops
        // its artifact tags.
        data.itemTags.RemoveAll(t => t != null && t.StartsWith("artifact", StringComparison.OrdinalIgnoreCase));
        data.data = new List<string>();    // a fresh rocket (count, set on spawn)
        // Pixels-per-unit of four times the width sizes the icon to a quarter unit.
        if (icon != null) data.normalSprite = UnityEngine.Sprite.Create(icon,
            new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f), icon.width * 4f);

        // the rocket's own model replaces the eye's one-tile square
        foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        // Removed immediately, not at end of frame, so only the added BoxCollider stays on the
        // prefab.
        foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
        foreach (var l in go.GetComponentsInChildren<CL_Lamp>(true)) { l.intensity = 0f; l.range = 0f; }
        var body = new GameObject("FireworkBody");
        var mesh = MinerPickaxe.BuildVoxelMesh(rocket, 0);
        body.AddComponent<MeshFilter>().sharedMesh = mesh;
        body.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(rocket, false);
        body.transform.localScale = Vector3.one * 0.5f;
        body.transform.SetParent(go.transform, false);
        body.layer = go.layer;
        var col = go.AddComponent<BoxCollider>();          // level-fitting footprint only
        var b = mesh.bounds;
        // Mesh bounds are halved to match the body's 0.5 scale; depth is pinned to a thin 0.125
        // slab centred at z=0.
        col.center = b.center * 0.5f;
        col.size = new Vector3(b.size.x, b.size.y, 0.125f) * 0.5f;
        col.center = new Vector3(col.center.x, col.center.y, 0f);   // the tiles span x/y
        var hi = MCItems.BuddyHandFor(Id, "Firework", container);   // the held model
        if (hi != null) {
            var hgo = hi.gameObject;
            var held = hgo.GetComponent<MCHeldFX>();
            var itemPath = held != null ? held.itemPath : "";
            // Immediate destroys let FireworkHand take the place of the buddy hand on the same
            // object before the prefab is used.
            if (held != null) UnityEngine.Object.DestroyImmediate(held);
            UnityEngine.Object.DestroyImmediate(hi);
            var fh = hgo.AddComponent<FireworkHand>();
            fh.itemPath = itemPath;
            fh.canUseWhileHanging = true;       // grabbing a hold ends your burn
            fh.useSprintViewSway = true;
            fh.useStats = new List<string>();
            fh.interactionModules = new List<Item_InteractionModule>();
            fh.itemCosmetics = new List<Cosmetic_Item>();   // the hand model's stickers: bare tiles now
            fh.simpleUseModules = new List<SimpleModule>();
            fh.firstGrabFlag = "";                          // the eye's grab stamp is for the eye
            fh.firstGrabEvent = new UnityEngine.Events.UnityEvent();
            fh.itemUseEvent = new UnityEngine.Events.UnityEvent();
            data.handItemAsset = fh;
        }
        target.database.itemPrefabs.Add(go);
        target.RefreshDictionary();
        MCItems.AddOwn(Id, obj);
        Obj = obj;
        Load();
        Plugin.Log.LogInfo("[firework] firework rocket registered");
    }

    // the spark sheet, big to small, and the rocket's sound
    static void Load() {
        var sp = new List<Sprite>();
        // Loads from 7 down to 0 so the sheet runs big to small. Missing frames are skipped, so
        // Sparks may be shorter or empty, and Trail then draws nothing.
        for (int i = 7; i >= 0; i--) {
            var t = MinerPickaxe.Load(Path.Combine(Dir, "spark_" + i + ".png"));
            if (t == null) continue;
            t.filterMode = FilterMode.Point;
            // Pixels-per-unit equal to the width makes each spark one unit wide whatever its
            // resolution.
            var s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), t.width);
            s.name = "FireworkSpark_" + i;
            sp.Add(s);
        }
        Sparks = sp.ToArray();
        if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LoadLaunch());
    }

    static IEnumerator LoadLaunch() {
        var f = Path.Combine(Dir, "launch.ogg");
        if (!File.Exists(f)) yield break;
        using (var w = UnityWebRequestMultimedia.GetAudioClip("file://" + f, AudioType.OGGVORBIS)) {
            yield return w.SendWebRequest();
            // Launch stays null if the file is missing or fails to load, and the launch then plays
            // silently.
            if (w.result == UnityWebRequest.Result.Success) Launch = HnrClip.Named(w);
        }
    }

    internal static AudioClip Launch;
    internal static Sprite[] Sparks = new Sprite[0];

    // Lighting the rocket: kick loose of a hold, then a while of boost and
    // the trail (FireworkBoost)
    internal static void Use(Item it, int hand) {
        var pl = ENT_Player.playerObject;
        if (pl == null || pl.dead || it == null) return;
        // One FireworkBoost per player, reused across rockets.
        var b = pl.GetComponent<FireworkBoost>() ?? pl.gameObject.AddComponent<FireworkBoost>();
        var hi = it.GetHandItem() as FireworkHand;
        // A second use during a burn is ignored, whether the player's boost or the held model is
        // still busy.
        if (b.Busy || hi != null && hi.Busy) return;    // one rocket at a time
        b.Begin(pl, it);
        hi?.Lit(1.05f);      // held model lights up for the burn
    }

    // the rocket is out of fuel: drop one from the equipped stack so the rest
    // stay in hand, or discard the last one once the held model is done
    internal static void Spend(Item it, bool held) {
        if (it == null || it.hasBeenDestroyed) return;
        int n = MCItems.Count(it);
        // The held-model path applies only when held is set and the item is still in one of the
        // hands.
        var hi = held && MinerInv.HandHolding(it) >= 0 ? it.GetHandItem() as FireworkHand : null;
        if (n > 1) {
            // A stack loses one rocket and stays in the slot.
            MCItems.SetCount(it, n - 1);
            hi?.Spent(false, null);
        } else if (hi != null) {
            // The last rocket is discarded only after the held model finishes its spent animation,
            // so the model does not vanish mid-animation.
            hi.Spent(true, () => { MinerInv.Discard(it); MinerInv.Sync(); });
        } else {
            MinerInv.Discard(it);    // no hand out: the slot frees right away
        }
        // Syncs in every branch; the deferred discard syncs again when it runs.
        MinerInv.Sync();
    }

    // /hnr-firework gives a six-stack
    [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
    static class Commands {
        static void Postfix() {
            try {
                CommandConsole.AddCommand("hnr-firework", args => {
                    if (Obj == null || Inventory.instance == null) return;
                    var give = Obj.itemData.GetClone(null, false);
                    MCItems.SetCount(give, Stack);
                    Inventory.instance.AddItemToInventoryScreen(new Vector3(0, 0, 1), give, true, false, true);
                    CommandConsole.Log("firework rockets given");
                }, true);
            } catch (Exception e) { Plugin.Log.LogWarning("[firework] command: " + e.Message); }
        }
    }
}

// The burn of a lit rocket:
//   - Begin: kick loose of a hold and any grapple, with the sound.
//   - For 1.05s the velocity chases a target along the view direction, easing
//     down to 55% over the last 0.2s, with gravity cut to 12%.
//   - A hold grabbed mid-burn, the rocket put away or dropped, or death ends it.
public class FireworkBoost : MonoBehaviour {
    internal const float Seconds = 1.05f;
    internal const float Speed = 22f;   // velocity target, game units/s
    const float VelScale = 175f;        // game velocity = speed/VelScale

    ENT_Player pl;
    Item item;                          // non-null while a rocket is burning
    float started = -10f, sparkDebt;

    static readonly AccessTools.FieldRef<ENT_Player, Vector3> Vel = AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");

    internal bool Busy { get { return item != null; } }

    internal void Begin(ENT_Player p, Item it) {
        pl = p;
        item = it;
        started = Time.time;
        try {
            pl.DropHang(0f, 1f, false, "drop", false);
            pl.ClearGrapple();
            pl.FOVShock(5f, true);
        } catch (Exception e) { Plugin.Log.LogWarning("[firework] launch: " + e.Message); }
        if (Firework.Launch != null) AudioManager.PlaySound(Firework.Launch, pl.transform.position,
                                                            0.9f, UnityEngine.Random.Range(0.95f, 1.05f));
        Plugin.Log.LogInfo("[firework] launched");
    }

    void Update() {
        if (item == null) return;
        float age = Time.time - started;
        bool spent = pl == null || pl.dead || age >= Seconds;
        // a hold grabbed mid-burn ends it
        bool grabbed = false;
        // The 0.15s grace keeps the hold being let go at launch from reading as a new grab. If
        // IsHanging throws, it counts as not hanging.
        try { grabbed = pl != null && pl.IsHanging() && age > 0.15f; } catch { }
        // or when it isn't the rocket in hand any more: put away or dropped
        bool down = item.hasBeenDestroyed || MinerInv.HandHolding(item) < 0;
        if (spent || grabbed || down) {
            var it = item;
            // item is cleared before Spend, so Busy is false again and this branch runs only once
            // per burn.
            item = null;
            // When the rocket is no longer in hand, it is spent as not held, so it goes without
            // waiting on a held-model animation.
            Firework.Spend(it, !down);
            Plugin.Log.LogInfo("[firework] " + (down ? "put away: spent, over" : grabbed ? "a hold grabbed: over" : "spent"));
            return;
        }
        Vector3 dir = (pl.cam != null ? pl.cam.transform : pl.transform).forward;
        try {
            // full is 1 until 0.2s before the end, then drops to 0 at Seconds. At age 0.95 it is
            // (1.05-0.95)/0.2 = 0.5, which gives 77.5% speed.
            float full = Mathf.Clamp01((Seconds - age) / 0.2f);   // eases down over the last 0.2s
            // Speed is in units/s, and the player's vel field wants it divided by VelScale: at
            // full strength 22/175 ≈ 0.126 per axis-length, and in the last 0.2s it falls to 55%
            // of that, about 0.069.
            Vector3 target = dir * (Speed * Mathf.Lerp(0.55f, 1f, full) / VelScale);
            // chase the target fast for the first fraction of a second, then
            // more gently for the rest of the burn
            Vel(pl) = Vector3.Lerp(Vel(pl), target,
                1f - Mathf.Exp(-Time.deltaTime * (age < 0.12f ? Speed : 9f)));
            // 12% of gravity while the burn lasts
            pl.SetTempGravityMult(0.12f);
        } catch (Exception e) { Plugin.Log.LogWarning("[firework] boost: " + e.Message); }
        Trail(dir);
    }

    // the spark trail, flying out behind
    void Trail(Vector3 dir) {
        if (Firework.Sparks.Length == 0) return;
        const float Thick = 1.25f;   // the rocket is thick: the trail is fatter with it
        // At 70 sparks per second; the leftover fraction carries to the next frame so low frame
        // rates still emit the full count. At 60 fps this is about 1.17 per frame.
        sparkDebt += Time.deltaTime * 70f;
        // Sparks start behind the player along the view and a little below, both scaled by Thick.
        var outAt = pl.transform.position - dir * (0.55f * Thick) - Vector3.up * (0.25f * Thick);
        while (sparkDebt >= 1f) {
            sparkDebt -= 1f;
            var at = outAt + UnityEngine.Random.insideUnitSphere * (0.18f * Thick);
            // spread out from the line of flight, a little back
            var v = new Vector3(Gauss() * 0.05f, Gauss() * 0.02f, Gauss() * 0.05f) - dir * 0.06f;
            v *= Thick;
            // a near-white tint, varied a little per spark
            float core = UnityEngine.Random.Range(0.85f, 1f);
            MCParticles.Sprite(Firework.Sparks, at, v, 0.1f, 0.91f, UnityEngine.Random.Range(22, 34),
                               0.075f, new Color(core, core, core));
        }
    }

    static float Gauss() {
        // Box-Muller: u1 is taken as 1-value so it lies in (0,1] and Log never sees zero. Gives a
        // standard normal sample.
        float u1 = 1f - UnityEngine.Random.value, u2 = UnityEngine.Random.value;
        return Mathf.Sqrt(-2f * Mathf.Log(u1)) * Mathf.Cos(Mathf.PI * 2f * u2);
    }
}
}
