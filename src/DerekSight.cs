using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved;

/// <summary>
/// What Derek sees.
/// Whatever is lying around and has its own icon gets picked out: the books, the tools, the
/// weapons, the instruments. Creatures worth noting and enemies get a mark too, a skull for the enemies.
/// Close by, a mark only shows while something is behind a wall.
/// </summary>
public class DerekSight : MonoBehaviour
{
    /// <summary>
    /// Range and Plain are metres; ScanEvery and LookEvery are seconds between a full scan and one
    /// wall test per mark.
    /// </summary>
    private const float Range = 90f, ScanEvery = 0.5f, LookEvery = 0.12f;
    private const float Plain = 12f;                   // closer than this, a mark shows only through a wall
    private const float BazaarRange = 250f;
    private sealed class Mark
    {
        public Transform t;
        public Vector3 local;
        public Texture2D icon;
        public Item item;                              // the item, if it is one
        public bool standIn;                           // we are showing somebody elses picture for now
        public bool enemy;
        public Component self;                         // what to leave out in the line of sight test
        public float alpha, nextLook, dist;
        public bool hidden, seenThisScan;
    }

    /// <summary>
    /// Keyed by Unity instance id of the component, so one mark per thing.
    /// </summary>
    private readonly Dictionary<int, Mark> marks = new();
    private readonly HashSet<int> unmarked = new();    // creatures that got no icon; not asked about again
    private readonly List<Mark> order = new();
    private readonly List<int> gone = new();
    private readonly List<Rect> drawn = new();
    private int lookAt;
    private float nextScan;
    internal static int Shown;

    private const int LooksPerFrame = 24;

    /// <summary>The dropped things themselves. I keep track of them from the moment they start so I do not have to scan the whole world in search of something.</summary>
    private static readonly HashSet<Item_Object> things = new();
    /// <summary>
    /// Filled during Scan with destroyed entries, removed after the loop because the set cannot
    /// change while it is enumerated.
    /// </summary>
    private static readonly List<Item_Object> dropped = new();

    [HarmonyPatch(typeof(Item_Object), "Start")]
    private static class Lying
    {
        /// <summary>
        /// Runs for every item spawned; only kept while the player is Derek or not yet known.
        /// </summary>
        private static void Postfix(Item_Object __instance)
        {
            if (__instance == null) return;
            var pl = ENT_Player.playerObject;
            var derek = pl != null ? HNRCharacters.IdOf(pl) : "";
            // Another character is playing, so the list is dropped and nothing more is tracked.
            if (derek != "" && derek != "derek") { if (things.Count > 0) things.Clear(); return; }
            // Destroyed items stay in the set until pruned; past 2048 they are swept out here.
            if (things.Count > 2048) things.RemoveWhere(o => o == null);
            things.Add(__instance);
        }
    }
    private static Texture2D shadow;

    internal static void Ensure(GameObject host)
    {
        if (host.GetComponent<DerekSight>() == null) host.AddComponent<DerekSight>();
    }

    private static bool Active(ENT_Player pl)
    {
        var gm = CL_GameManager.gMan;
        return pl != null && !pl.dead && gm != null && !gm.isPaused
               && MCEffects.Has(pl, MCEffects.EverythingAndNothing);
    }

    // ------------------------------- icons -------------------------------

    private static readonly Dictionary<string, Texture2D> icons = new();

    private static Texture2D Icon(string name)
    {
        // Misses are cached as null too, so a missing file is not looked for again.
        if (icons.TryGetValue(name, out var t)) return t;
        // a custom picture in miner/derek/esp/ wins over whatever Minecraft shows
        t = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "derek", "esp", name + ".png"));
        if (t == null) t = MCData.Icon(name);
        if (t) { t.filterMode = FilterMode.Point; t.wrapMode = TextureWrapMode.Clamp; }
        return icons[name] = t;
    }

    /// <summary>A thing's picture, or null for our own tools and throwables.</summary>
    internal static Texture2D IconFor(Item item) => IconFor(item, out _);

    private static Texture2D IconFor(Item item, out bool standIn)
    {
        standIn = false;
        if (item == null) return null;
        var name = item.prefabName ?? "";
        // The first rule has no icon; its keywords mark things never shown at all.
        foreach (var s in Rules[0].kw)                    // it is our own tools and throwables, and nobody is looking for them.
            if (name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0) return null;
        // the thing's own picture first
        var picture = MinerItems.Icon(item);
        if (picture) return picture;
        standIn = true;                           // what follows is somebody elses picture
        // Order matters, since 'Rebar_Explosive' must match before plain 'Rebar'.
        foreach (var (icon, kw) in Rules)       // otherwise its our own rules, in order
            if (icon != null) foreach (var s in kw) if (name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0) return Icon(icon);
        // Logged once per prefab name.
        if (unknown.Add(name)) Plugin.Log.LogInfo($"[derek] no icon of its own for '{name}' yet: a bundle meanwhile");
        return Icon("bundle");              // better a bundle than a skull
    }

    /// <summary>A picture of a living thing itself, if the stock pack has one.</summary>
    private static Texture2D CreatureIcon(GameEntity e, string alias = null)
    {
        var n = alias ?? e.gameObject.name.Replace("(Clone)", "").Trim();            // 'BOTD_Critter_Moth' as often as not
        // The navmesh variant shares the picture of the plain creature.
        if (n.EndsWith("_Navmesh")) n = n[..^"_Navmesh".Length];
        if (!icons.TryGetValue("inv:" + n, out var t))
        {
            var file = Path.Combine(Plugin.AssetDir, "miner", "icons", n + ".png");
            // Cached under an 'inv:' prefix so it cannot collide with a name used by Icon.
            icons["inv:" + n] = t = File.Exists(file) ? MinerPickaxe.Load(file) : null;
            if (t != null) t.filterMode = FilterMode.Point;
        }
        return t;
    }

    private static Texture2D IconFor(GameEntity e, out bool enemy)
    {
        enemy = false;
        var t = e.GetType().Name;
        // Matched on the type name, so a subclass with another name falls through to the enemy
        // case.
        if (t == "DEN_Roach")                                       // the ordinary roaches are not interesting, but some of them are!
        {
            var n = e.gameObject.name;
            if (n.IndexOf("Gold", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Platinum", StringComparison.OrdinalIgnoreCase) >= 0)
                return CreatureIcon(e) ?? Icon("emerald");          // its own picture if the pack has one, else an emerald
            if (n.IndexOf("Explosive", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Tick", StringComparison.OrdinalIgnoreCase) >= 0) { enemy = true; return Icon("skull"); }
            return null;
        }
        if (t == "DEN_GiantRoach")
            return Icon("emerald");                                 // worth an emerald, one for each
        if (t == "DEN_SlugGrub")
            return CreatureIcon(e, "food_grub") ?? Icon("golden_apple");
        if (t == "DEN_Critter" || t == "DEN_Mother" || t == "DEN_PathSteerer" || t == "DEN_Remains_Active")
            return null;                                            // the flying ones are not the point
        // Any AI entity not named above counts as an enemy.
        enemy = true;
        return Icon("skull");
    }

    // ------------------------------- scan -------------------------------

    private void Scan(Vector3 eye)
    {
        // Cleared first; anything not seen again by the end of this scan loses its mark.
        foreach (var m in marks.Values) m.seenThisScan = false;
        dropped.Clear();                                            // things that were destroyed while nobody was looking
        foreach (var io in things)
        {
            // Unity's null check is true for destroyed objects, so these are collected for
            // removal.
            if (io == null) { dropped.Add(io); continue; }
            if (!io.canPickup || io.itemData == null || !io.gameObject.activeInHierarchy) continue;
            if ((io.transform.position - eye).sqrMagnitude > Range * Range) continue;
            Keep(io, io.transform, item: io.itemData, icon: null, enemy: false);
        }
        foreach (var dead in dropped) things.Remove(dead);

        foreach (var e in GameEntity.entities)
        {
            if (e == null || e.dead || e is not AIGameEntity || !e.isActiveAndEnabled) continue;
            if ((e.transform.position - eye).sqrMagnitude > Range * Range) continue;
            var id = e.GetInstanceID();
            // Creatures without an icon are skipped without asking IconFor again.
            if (unmarked.Contains(id)) continue;
            // An existing mark only needs confirming; the icon is not worked out again.
            if (marks.TryGetValue(id, out _)) { marks[id].seenThisScan = true; continue; }   // still alive
            var icon = IconFor(e, out var enemy);
            if (icon != null) { Keep(e, e.transform, item: null, icon: icon, enemy: enemy); continue; }
            // Clearing means those creatures are asked about once more on the next scan, which
            // costs little.
            if (unmarked.Count > 4000) unmarked.Clear();            // so it does not grow over a long run
            unmarked.Add(id);                                       // once and never asked about again
        }
        foreach (var m in MCMob.All)                                // Minecraft mobs are spawned outside the GameEntity registry
        {
            if (m == null || m.Dead || (m.Centre - eye).sqrMagnitude >= Range * Range) continue;
            Keep(m, m.transform, item: null, icon: Icon("skull"), enemy: true,
                 middle: m.transform.InverseTransformPoint(m.Centre));
        }
        foreach (var h in HerobrineManager.All)                     // the module's Herobrine
        {
            if (h == null || (h.transform.position - eye).sqrMagnitude >= Range * Range) continue;
            Keep(h, h.transform, item: null, icon: Icon("skull"), enemy: true,
                 middle: Vector3.up * 1.2375001f);                  // at his chest, not at his feet
        }
        foreach (var door in BazaarDoor.All)                        // the hidden Bazaar doors, from farther away
        {
            var h = door != null && door.hinge != null ? door.hinge.transform : null;
            // Doors use their own, larger range because they are meant to be found from afar.
            if (h == null || (h.position - eye).sqrMagnitude > BazaarRange * BazaarRange) continue;
            var c = h.GetComponentInChildren<Renderer>();
            Keep(door, h, item: null, icon: Icon("testificate"), enemy: false,
                 middle: c != null ? h.InverseTransformPoint(c.bounds.center) : Vector3.zero);
        }

        order.Clear(); gone.Clear();
        foreach (var kv in marks)
            if (!kv.Value.seenThisScan || kv.Value.t == null) gone.Add(kv.Key); else order.Add(kv.Value);
        foreach (var id in gone) marks.Remove(id);
    }

    private void Keep(Component c, Transform t, Item item, Texture2D icon, bool enemy, Vector3? middle = null)
    {
        var id = c.GetInstanceID();
        if (!marks.TryGetValue(id, out var m))
        {
            var standIn = false;
            // An icon passed in wins; otherwise the item decides, and null means nothing is shown.
            var picture = icon != null ? icon : IconFor(item, out standIn);
            if (picture == null) return;                            // nothing to show
            m = new Mark
            {
                t = t, icon = picture, item = item, standIn = standIn, enemy = enemy, self = c,
                // the middle of its collider: the transform sits at the floor.
                local = middle.HasValue ? middle.Value
                        : c.GetComponentInChildren<Collider>() is { } col ? t.InverseTransformPoint(col.bounds.center) : Vector3.zero,
            };
            marks[id] = m;
        }
        else if (m.standIn && m.item != null)                       // a stand-in gets replaced once the
        {                                                           // item has a picture of its own
            var own = MinerItems.Icon(m.item);
            if (own) { m.icon = own; m.standIn = false; }
        }
        m.seenThisScan = true;
    }

    /// <summary>True when something solid is between Derek and the thing, avoiding itself and the player.</summary>
    private static bool Behind(Mark m, Vector3 eye, Vector3 at, int mask)
    {
        var to = at - eye;
        var dist = to.magnitude;
        // Within half a metre nothing counts as in between.
        if (dist < 0.5f) return false;
        // Stops a quarter metre short so the thing's own surface does not count as a wall.
        if (!Physics.Raycast(eye, to / dist, out var hit, dist - 0.25f, mask, QueryTriggerInteraction.Ignore))
            return false;
        if (hit.collider.transform.IsChildOf(m.t)) return false;    // its own legs
        // A hit on another part of the same entity is not a wall.
        if (m.self is GameEntity g && hit.collider.GetComponentInParent<GameEntity>() == g) return false;
        return true;
    }

    // -------------------------- update and gui --------------------------

    private void Update()
    {
        var pl = ENT_Player.playerObject;
        var cam = Camera.main;
        // Marks are dropped when the effect ends so nothing stale shows when it returns.
        if (!Active(pl) || cam == null) { if (marks.Count > 0) { marks.Clear(); order.Clear(); } return; }

        var eye = cam.transform.position;
        if (Time.time >= nextScan) { nextScan = Time.time + ScanEvery; Scan(eye); }

        // Excludes the player's own layer, so the ray does not hit the player first.
        var mask = ~(1 << 2 | 1 << pl.gameObject.layer);            // layer 2 Ignore Raycast, and the player
        var dt = Time.deltaTime;

        // at most LooksPerFrame raycasts a frame, taking turns over all the marks
        var done = 0;
        var n = order.Count;
        for (var j = 0; j < n; j++)
        {
            // Starts where the last frame stopped, so with many marks every one gets its turn.
            var m = order[(lookAt + j) % n];
            if (m.t == null) continue;
            var at = m.t.TransformPoint(m.local);
            var toC = at - eye;
            m.dist = toC.magnitude;
            // Behind the camera the icon is faded out, since it cannot be placed on screen.
            if (Vector3.Dot(toC, cam.transform.forward) <= 0f) { m.hidden = false; continue; }  // behind, so plain
            // Past Plain, the hidden flag is set to show the icon regardless of walls.
            if (m.dist > Plain) m.hidden = true;                              // far away: always shown
            else if (Time.time >= m.nextLook && done < LooksPerFrame)         // close: shown only through a wall
            {
                done++;
                // The random spread keeps marks from all testing on the same frame.
                m.nextLook = Time.time + LookEvery * UnityEngine.Random.Range(0.8f, 1.2f);
                m.hidden = Behind(m, eye, at, mask);
            }
            // Fades fully in or out in a quarter of a second.
            m.alpha = Mathf.MoveTowards(m.alpha, m.hidden ? 1f : 0f, dt * 4f);
        }
        // Advances only by the tests actually made, so untested marks come first next frame.
        if (n > 0) lookAt = (lookAt + done) % n;
    }
    private static readonly Color Gold = new(1f, 0.72f, 0.2f);      // #FFB833

    private void OnGUI()
    {
        GUI.depth = 10;
        if (Event.current.type != EventType.Repaint
            || (order.Count == 0 && KingWatch.Phantom == null)
            || MinerInvUI.Open || CommandConsole.IsConsoleVisible()) return;
        if (!Active(ENT_Player.playerObject) || KingDeath.Active) return;
        var cam = Camera.main;
        if (cam == null) return;
        if (shadow == null) shadow = Icon("shadow");
        GUI.depth = 10;                     // set again now that we know we are drawing

        // Sorted nearest first so overlap resolution below keeps the closest one.
        order.Sort((a, b) => a.dist.CompareTo(b.dist));             // nearest first: closer is more interesting
        drawn.Clear();
        // Never below 1x, even when the HUD scale is smaller.
        var use = Mathf.Max(1, MinerInvUI.HudScaleNow);             // noticeable in full view too: >= 1x
        var keep = GUI.color;
        int shown = 0;
        foreach (var m in order)
        {
            if (m.t == null || m.alpha <= 0.01f) continue;
            var p = cam.WorldToScreenPoint(m.t.TransformPoint(m.local));
            // Points at or behind the camera plane would project to wrong places.
            if (p.z <= 0.1f) continue;
            var far = Mathf.InverseLerp(Plain, Range, m.dist);
            // one step bigger closer than 30 m; a little bigger while fading in
            var px = 16f * (m.dist < 30f ? use : Mathf.Max(1, use - 1)) * (1f + 0.25f * (1f - m.alpha));
            var center = new Vector2(p.x, Screen.height - p.y);
            var r = new Rect(center.x - px / 2, center.y - px / 2, px, px);
            var overlap = false;
            // Icons whose centres are closer than 60% of a width are treated as one cluster.
            foreach (var o in drawn) if (Vector2.Distance(o.center, center) < px * 0.6f) { overlap = true; break; }
            if (overlap) continue;                                  // keep the nearest of a cluster
            drawn.Add(r); shown++;

            // Faded further with distance; enemies stay a little more visible.
            var a = m.alpha * Mathf.Lerp(m.enemy ? 0.95f : 0.85f, m.enemy ? 0.5f : 0.35f, far);
            if (shadow != null) { GUI.color = new Color(1, 1, 1, a * 0.8f); float e = px * 2; GUI.DrawTexture(new Rect(center.x - e/2, center.y - e/2, e, e), shadow); }
            var tint = Color.white;
            // while the King is watching closely, some marks flicker gold
            if (KingWatch.Attention > 0.7f && m.self != null && Mathf.PerlinNoise(m.self.GetInstanceID() * 0.173f, Time.time * 1.7f) > Mathf.Lerp(0.8f, 0.62f, (KingWatch.Attention - 0.7f) / 0.3f)) tint = Gold;
            GUI.color = new Color(tint.r, tint.g, tint.b, a);
            GUI.DrawTexture(r, m.icon);
        }
        Shown = shown;                                       // how many were drawn
                                                            // a phantom skull where nothing is
        if (KingWatch.Phantom is { } ph && cam.WorldToScreenPoint(ph) is { z: > 0.1f } pp && Icon("skull") is { } si && UnityEngine.Random.value > 0.08f)
        {
            // never steady, and not for long
            var a = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Time.time * 1.3f)), 2f) * 0.9f;
            var px = 16f * use; var c = new Vector2(pp.x, Screen.height - pp.y);
            if (shadow != null) { GUI.color = new Color(1, 1, 1, a * 0.8f); GUI.DrawTexture(new Rect(c.x - px, c.y - px, px * 2, px * 2), shadow); }
            GUI.color = new Color(Gold.r, Gold.g, Gold.b, a); GUI.DrawTexture(new Rect(c.x - px / 2, c.y - px / 2, px, px), si);
        }
        // Restores the GUI colour so other OnGUI code is not tinted.
        GUI.color = keep;
    }

    // ------------------------------- rules -------------------------------

    private static readonly (string icon, string[] kw)[] Rules =
    {
        // ours: the throwables and whatnot. The player must know where they are; Derek does not need to.
        (null, new[] { "_Empty", "_Eaten", "Item_Physics", "Item_Rubble", "Item_Mesh", "Item_Data",
                       "Item_Event", "Item_Spawner", "Item_Temp", "Item_Component", "Item_Hold_Root",
                       "Rope_Segment", "Rope_End", "Rope_Start", "RopePlacement" }),

        // the rest, in order: the first rule with a matching keyword wins
        ("golden_apple", new[] { "Injector", "Inoculator", "Pill", "Beans_Periphery", "Milk_Rho", "Buff", "SlugGrub", "Bandage" }),
        ("apple", new[] { "Beans", "Food", "Milk", "Cocoa", "Wine", "Candy" }),
        ("spectral_arrow", new[] { "Rebar_Return" }),
        ("fire_charge", new[] { "Rebar_Explosive", "Grenade" }),
        ("arrow", new[] { "Rebar", "Spear" }),
        ("tripwire_hook", new[] { "Piton", "AdaptedHook" }),
        ("fishing_rod", new[] { "Grappl", "BarnacleHook" }),
        ("lead", new[] { "Rope" }),
        ("gunpowder", new[] { "Ammo", "Magazine", "10mm", "9mm" }),
        ("crossbow", new[] { "Flaregun", "Handgun", "Cryogun", "Shoot" }),
        ("redstone", new[] { "Powercell" }),
        ("music_disc_11", new[] { "Floppy" }),
        ("paper", new[] { "Note" }),
        ("trial_key", new[] { "Key" }),
        ("clock", new[] { "Timepiece" }),
        ("recovery_compass", new[] { "Rewind" }),
        ("ender_pearl", new[] { "Translocator" }),
        ("ender_eye", new[] { "BlinkEye" }),
        ("lever", new[] { "Remote" }),
        ("leather", new[] { "Glove" }),
        ("crafting_table", new[] { "CraftCube", "Crafter" }),
        ("iron_sword", new[] { "Rapier", "Melee" }),
        ("mace", new[] { "Hammer" }),
        ("iron_axe", new[] { "Cleaver" }),
        ("shears", new[] { "Scissors" }),
        ("iron_hoe", new[] { "Pipewrench" }),
        ("lantern", new[] { "Flashlight", "Headlamp" }),
        ("compass", new[] { "Scanner" }),
        ("note_block", new[] { "Radio" }),
        ("echo_shard", new[] { "RhoStone", "Artifact" }),
        // the last: trinkets and pouches
        ("bundle", new[] { "Trinket", "Pouch" }),
    };
    private static readonly HashSet<string> unknown = new();
}
