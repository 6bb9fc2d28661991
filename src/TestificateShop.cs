/*
 * Builds and runs a trader's shop on an island. Build lays out three tables, a counter trigger,
 * the trader, a forge and an emerald slot, then seeds six weighted-random wares, each tagged
 * unpurchased with its price and shop seed. CounterZone tracks the items lying on the counter:
 * Owed sums their prices and Buy spends emeralds and clears their tags. Stolen, Empty and Vanish
 * settle the remaining stock when wares leave unpaid, the shop is cleared or the trader dies. A
 * game flag keyed by seed records the closed shop, and TestificateArt loads the trader's textures
 * and sounds once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// A trader's shop: a handful of random wares laid out on his tables, each priced in emeralds and
    /// paid for at his counter. Wares carried off unpaid mark the player a thief; when he is struck
    /// down, his unpaid stock vanishes with him and the shop closes.
    /// </summary>
    public class TestificateShop : MonoBehaviour
    {
        /// <summary>
        /// Multiplies every local offset of the shop, the ware spots and the counter collider, so
        /// layout numbers below are written before scaling.
        /// </summary>
        const float C = 1.25f;

        /// <summary>
        /// Item data keys: each ware carries its price and its shop's seed, so a shop only ever
        /// claims wares with its own seed.
        /// </summary>
        internal const string PriceKey = "hnr_price";
        internal const string ShopKey = "hnr_shop";
        const string ThiefFlag = "hnr_testificate_thief";

        /// <summary>
        /// Home position and rotation are kept in shop-local space, so PutBack returns a ware to
        /// the right place even if the shop has moved.
        /// </summary>
        class Entry { internal Item item; internal int price; internal Vector3 home; internal Quaternion homeRot; }
        readonly List<Entry> stock = new List<Entry>();
        /// <summary>
        /// Scratch list reused by Owed on every call instead of allocating a new one.
        /// </summary>
        readonly List<Item> owedHeld = new List<Item>();
        int seed;
        internal CounterZone counter;
        internal Testificate trader;
        internal CuprumForge forge;

        /// <summary>
        /// Any exception from the flag lookup reads as not a thief; a missing flag also reads
        /// false.
        /// </summary>
        internal static bool Thief { get { try { return CL_GameManager.GetGameFlag(ThiefFlag)?.state == true; } catch { return false; } } }
        /// <summary>
        /// Reads the per-seed flag that Vanish sets, so a shop whose trader was killed can be
        /// detected by its seed alone.
        /// </summary>
        internal static bool Closed(int seed) { try { return CL_GameManager.GetGameFlag("hnr_testificate_" + seed)?.state ?? false; } catch { return false; } }

        /// <summary>
        /// Weights are relative, not percentages: they sum to 45.8, so an iron pickaxe (3) comes up
        /// on about 6.5% of draws. Prices are in emeralds. "trinket", "book", "netherite_upgrade"
        /// and "wk:" names are resolved specially in SpawnWare.
        /// </summary>
        static readonly (string what, float weight, int price)[] Wares =
        {
            ("iron_pickaxe", 3, 8), ("iron_sword", 3, 6), ("iron_axe", 3, 8), ("iron_shovel", 3, 4),
            ("iron_hoe", 2, 5), ("iron_spear", 2, 5),
            ("diamond_pickaxe", 1, 24), ("diamond_sword", 1, 18), ("diamond_axe", 1, 24), ("diamond_shovel", 1, 10),
            ("diamond_hoe", .8f, 14), ("diamond_spear", .8f, 16),
            ("iron_helmet", 2, 12), ("iron_chestplate", 2, 18), ("iron_leggings", 2, 16), ("iron_boots", 2, 10),
            ("diamond_helmet", .7f, 30), ("diamond_chestplate", .7f, 45), ("diamond_leggings", .7f, 40), ("diamond_boots", .7f, 26),
            ("diamond", 4, 9), ("book", 4, 10), ("wk:Item_HNR_EnderPearl", 2, 15),
            ("trinket", 3, 14), ("netherite_upgrade", .4f, 22)
        };
        /// <summary>
        /// Asset names, one of which is chosen by the seeded generator whenever "trinket" is drawn.
        /// </summary>
        static readonly string[] Trinkets =
        {
            "Item_Trinket_Carabiner", "Item_Trinket_Chalk", "Item_Trinket_ClimbingShoes", "Item_Trinket_EmployeeID",
            "Item_Trinket_Headlamp", "Item_Trinket_Helmet", "Item_Trinket_MassDamper", "Item_Trinket_MoonRock",
            "Item_Trinket_Nugget", "Item_Trinket_PhotoOfHome"
        };

        /// <summary>
        /// Order matters: the seed must be set before Stock, and Tables creates the counter that
        /// Owed and Buy read later. Stock runs last, once the trader and forge exist.
        /// </summary>
        internal static TestificateShop Build(Transform island, int seed, float farZ, int bTop)
        {
            GameObject go = new GameObject("Testificate_Shop");
            go.transform.SetParent(island, false);
            go.transform.localPosition = new Vector3(-.5f, bTop, farZ - .5f) * C;
            TestificateShop s = go.AddComponent<TestificateShop>();
            s.seed = seed;
            s.Tables();
            s.trader = Testificate.Make(go.transform, new Vector3(0, 0, .75f), s);
            s.forge = CuprumForge.Make(s);
            EmeraldSlot.Make(go.transform, new Vector3(1.5f, 0, -1));
            s.Stock();
            return s;
        }

        /// <summary>
        /// All table boxes go into one BlockMesh; emblem-faced boxes go into a second mesh so they
        /// can take the emerald slot's material.
        /// </summary>
        void Tables()
        {
            BlockMesh mb = new BlockMesh(), emblem = new BlockMesh();

            // Builds a one-block-deep table from from to to, one unit segment at a time, with tops
            // between heights .5 and 1 and two legs. If slot is set, the last segment's second
            // half and the far leg go into the emblem mesh.
            void Aisle(Vector3 from, Vector3 to, bool alongX, bool slot = false)
            {
                // Length along the chosen axis, rounded: the front table from x -2 to 2 gives four
                // segments.
                int n = Mathf.RoundToInt(alongX ? to.x - from.x : to.z - from.z);
                for (int i = 0; i < n; i++)
                {
                    Vector3 lo = from + (alongX ? Vector3.right : Vector3.forward) * i;
                    Vector3 hi = lo + (alongX ? new Vector3(1, 0, to.z - from.z) : new Vector3(to.x - from.x, 0, 1));
                    if (slot && i == n - 1)
                    {
                        mb.Box(new Vector3(lo.x, .5f, lo.z), new Vector3(lo.x + .5f, 1, hi.z), null);
                        mb.Box(new Vector3(lo.x + .5f, .5f, lo.z), new Vector3(hi.x, 1, hi.z), emblem);
                    }
                    else mb.Box(new Vector3(lo.x, .5f, lo.z), new Vector3(hi.x, 1, hi.z), null);
                }
                // legs at both ends
                if (alongX)
                {
                    mb.Box(new Vector3(from.x, 0, from.z), new Vector3(from.x + .5f, .5f, to.z), null);
                    mb.Box(new Vector3(to.x - .5f, 0, from.z), new Vector3(to.x, .5f, to.z), slot ? emblem : null);
                    return;
                }
                mb.Box(new Vector3(from.x, 0, from.z), new Vector3(to.x, .5f, from.z + .5f), null);
                mb.Box(new Vector3(from.x, 0, to.z - .5f), new Vector3(to.x, .5f, to.z), null);
            }

            // the front table, with the emerald slot at its end
            Aisle(new Vector3(-2, 0, -1), new Vector3(2, 0, 0), true, EmeraldSlot.FaceMat != null);
            // wings, east and west
            Aisle(new Vector3(-4, 0, -4), new Vector3(-3, 0, -1), false, false);
            Aisle(new Vector3(3, 0, -4), new Vector3(4, 0, -1), false, false);
            // Tables are attached before the counter trigger is created, so the collider is a
            // separate child.
            mb.Attach(gameObject, "Tables", HnrBazaar.StoneMat);
            // When FaceMat is null, the front table was built without a slot, and the emblem mesh
            // stays empty and is not attached.
            if (EmeraldSlot.FaceMat != null) emblem.Attach(gameObject, "Counter_Emerald", EmeraldSlot.FaceMat);
            // the counter itself, as wide as the front table
            GameObject counterGo = new GameObject("Counter");
            counterGo.transform.SetParent(transform, false);
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            counterGo.layer = 2;
            BoxCollider box = counterGo.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // Spans x -2..2 and z -1..0 in the table's unscaled units, the front table's
            // footprint, and heights from about .98 to 1.93, just above its top at 1.
            box.center = new Vector3(0, 1.45f, -.5f) * C;
            box.size = new Vector3(4 * C, .95f * C, 1 * C);
            counter = counterGo.AddComponent<CounterZone>();
            counter.shop = this;
        }

        void Stock()
        {
            // Seeded from the shop seed, so the same seed draws the same wares, books and trinkets
            // each time.
            System.Random rnd = new System.Random(seed ^ 0x5EED);
            HashSet<string> got = new HashSet<string>();
            float total = 0;
            foreach (var w in Wares) total += w.weight;
            // six pieces, by weight, none twice if forty draws allow it
            for (int n = 0; n < 6; n++)
            {
                // Fallback if a draw never brings the running sum to zero or below.
                var pick = Wares[0];
                for (int tries = 0; tries < 40; tries++)
                {
                    // Roulette draw: with total 45.8 and at = 7.0, subtracting 3, 3, 3 crosses
                    // zero on the third entry, iron_axe. A duplicate is redrawn up to 40 times,
                    // after which it is kept.
                    double at = rnd.NextDouble() * total;
                    foreach (var w in Wares) { at -= w.weight; if (at <= 0) { pick = w; break; } }
                    if (!got.Contains(pick.what)) break;
                }
                got.Add(pick.what);
                // six slots: three along each wing
                float side = n < 3 ? -3.5f : 3.5f;
                // Wing slots: n 0-2 sit at x -3.5 and n 3-5 at x 3.5, each at z -3.5, -2.5 and
                // -1.5, the centers of a wing's three segments.
                float along = -3.5f + n % 3;
                Vector3 spot = transform.TransformPoint(new Vector3(side, 1.15f, along) * C);
                Item_Object o = SpawnWare(pick.what, spot, rnd);
                // A ware that fails to spawn leaves its slot empty and is not stocked; its name
                // still counts as drawn.
                if (o == null) continue;
                // game items and spears are laid down by their shape; the rest lie flat across the table
                bool diagonal = pick.what.EndsWith("_spear");
                // LayDown gets the table top at height 1 rather than the spawn height 1.15, and
                // settles the item onto it by its rendered bounds.
                if (IsGames(pick.what) || diagonal) LayDown(o, transform.TransformPoint(new Vector3(side, 1f, along) * C), side < 0, diagonal);
                else o.transform.rotation = transform.rotation * Quaternion.Euler(0, side < 0 ? 90 : -90, 0) * Quaternion.Euler(90, 0, 0);
                Item it = o.itemData;
                // Tag list may be null on a fresh item, so it is created before adding the tag.
                if (it.itemTags == null) it.itemTags = new List<string>();
                if (!it.HasTag("unpurchased")) it.itemTags.Add("unpurchased");
                it.SetFirstDataStringsofType(PriceKey, pick.price.ToString());
                it.SetFirstDataStringsofType(ShopKey, seed.ToString());
                Rigidbody rb = o.GetComponent<Rigidbody>();
                // Continuous speculative detection makes a fast-moving ware less likely to pass
                // through the table or the counter.
                if (rb != null) rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                // Records the ware's final settled pose, after LayDown or the flat rotation, as
                // its home.
                stock.Add(new Entry { item = it, price = pick.price, home = transform.InverseTransformPoint(o.transform.position), homeRot = Quaternion.Inverse(transform.rotation) * o.transform.rotation });
            }
            // Logs the shop's contents and prices for this seed.
            Plugin.Log.LogInfo("[testificate] the shop (seed " + seed + "): " + string.Join(", ", stock.ConvertAll(e => MinerItems.Name(e.item) + " " + e.price)));
        }

        /// <summary>Trinkets and other items from the game itself, laid down by their shape.</summary>
        static bool IsGames(string what) { return what == "trinket" || what.StartsWith("wk:"); }

        /// <summary>
        /// Laid on his table, square to it and resting on its top, thinnest side down.
        /// </summary>
        void LayDown(Item_Object o, Vector3 top, bool left, bool diagonal = false)
        {
            // Size gives the rendered bounds measured along the shop's axes. The thinnest axis is
            // found with no roll, rolled into the vertical, and then the yaw is chosen.
            Transform t = o.transform;
            Quaternion shop = transform.rotation;
            Vector3 Size()
            {
                Vector3 d = Quaternion.Inverse(shop) * Seen(o).size;
                return new Vector3(Mathf.Abs(d.x), Mathf.Abs(d.y), Mathf.Abs(d.z));
            }
            t.rotation = shop;
            Vector3 s = Size();
            // With no enabled mesh or skinned renderer, Seen returns empty bounds, and the item is
            // left square to the shop where it spawned.
            if (s == Vector3.zero) return;
            Quaternion roll = Quaternion.identity;
            // the thinnest side goes down
            if (s.x <= s.y && s.x <= s.z) roll = Quaternion.Euler(0, 0, 90);
            else if (s.z <= s.y && s.z <= s.x) roll = Quaternion.Euler(90, 0, 0);
            t.rotation = shop * roll;
            s = Size();
            // turned square to the table and toward the aisle; spears run at an angle
            Quaternion along = Quaternion.Euler(0, (s.x > s.z ? 90 : 0) + (left ? 0 : 180) + (diagonal ? (left ? 45 : -45) : 0), 0);
            t.rotation = shop * along * roll;
            Bounds b = Seen(o);
            Vector3 up = transform.up;
            Vector3 shift = top - b.center;
            shift -= up * Vector3.Dot(shift, up);
            // Moves the bounds' center over top horizontally, then lifts so the bottom sits .01
            // above the table top.
            t.position += shift + up * (Vector3.Dot(top - b.center, up) + b.extents.y + .01f);
        }

        /// <summary>
        /// Union of the world-space bounds of enabled mesh and skinned mesh renderers only, so
        /// particle or other renderers don't inflate the size.
        /// </summary>
        static Bounds Seen(Item_Object o)
        {
            Bounds b = new Bounds(); bool any = false;
            foreach (Renderer r in o.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled || !(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                if (!any) b = r.bounds; else b.Encapsulate(r.bounds);
                any = true;
            }
            return b;
        }

        Item_Object SpawnWare(string what, Vector3 at, System.Random rnd)
        {
            Transform parent = transform;
            // Each branch keeps using rnd, so the book enchant and trinket choice follow the seed
            // too.
            if (what == "book") return Enchants.SpawnBook(Enchants.All[rnd.Next(Enchants.All.Length)], at, parent);
            if (what == "netherite_upgrade") return Spawn(SmithingTemplate.Obj, at, parent);
            if (what == "trinket") return Spawn(CL_AssetManager.GetAssetGameObject(Trinkets[rnd.Next(Trinkets.Length)], "")?.GetComponent<Item_Object>(), at, parent);
            if (what.StartsWith("wk:")) return Spawn(CL_AssetManager.GetAssetGameObject(what.Substring(3), "")?.GetComponent<Item_Object>(), at, parent);
            // Ordinary names such as iron_sword or diamond go to MCItems.
            return MCItems.Spawn(what, 1, at, parent);
        }

        static Item_Object Spawn(Item_Object prefab, Vector3 at, Transform parent)
        {
            if (prefab == null) return null;
            // Random yaw is overwritten in Stock once the ware is laid out.
            Item_Object o = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0), parent);
            o.gameObject.SetActive(true);
            // Points the spawned item's data back at its prefab.
            o.itemData.itemAsset = prefab;
            return o;
        }

        /// <summary>A ware that hasn't been paid for goes back on his table rather than into someone's bag.</summary>
        internal bool PutBack(Item_Object o)
        {
            // Matches by reference to the item data, not by name, so two identical wares stay
            // distinct.
            Entry e = stock.Find(x => ReferenceEquals(x.item, o.itemData));
            // Returns false for paid, destroyed or foreign items so the caller can handle them
            // normally.
            if (e == null || !Ours(e.item)) return false;
            o.transform.SetPositionAndRotation(transform.TransformPoint(e.home), transform.rotation * e.homeRot);
            return true;
        }

        /// <summary>
        /// A ware is this shop's only while undestroyed, still tagged unpurchased, and stamped with
        /// this seed.
        /// </summary>
        bool Ours(Item it) { return it != null && !it.hasBeenDestroyed && it.HasTag("unpurchased") && MCItems.Data(it, ShopKey) == seed.ToString(); }
        /// <summary>
        /// Counts as carried when in either hand or in the bag; false if there is no inventory.
        /// </summary>
        internal static bool Carried(Item it) { Inventory inv = Inventory.instance; return it != null && inv != null && (MinerInv.HandHolding(it) >= 0 || inv.bagItems.Contains(it)); }
        /// <summary>
        /// Missing or unparsable price gives 0, which adds nothing to a bill.
        /// </summary>
        internal static int PriceOf(Item it) { return it != null && int.TryParse(MCItems.Data(it, PriceKey), out int p) ? p : 0; }

        /// <summary>Whether anything of his, still unpaid, is being carried.</summary>
        internal bool Carrying()
        {
            foreach (Entry e in stock) if (Ours(e.item) && Carried(e.item)) return true;
            return false;
        }

        /// <summary>
        /// Held already skips carried items, so only unpaid wares of this shop lying on the counter
        /// are billed.
        /// </summary>
        internal int Owed() { int d = 0; foreach (Item i in counter.Held(owedHeld)) if (Ours(i)) d += PriceOf(i); return d; }

        internal bool Buy()
        {
            int s = Owed();
            // All or nothing: with nothing owed or too few emeralds, nothing is spent and no tags
            // change.
            if (s <= 0 || Emeralds.Run < s) return false;
            Emeralds.Spend(s);
            // Uses a fresh Held list, so the same set Owed billed is marked paid.
            foreach (Item i in counter.Held())
                if (Ours(i)) Paid(i);
            Plugin.Log.LogInfo("[testificate] sold for " + s + " (left " + Emeralds.Run + ")");
            return true;
        }

        /// <summary>Marks a ware as paid for and takes it out of his stock.</summary>
        void Paid(Item it)
        {
            // Removes the price and shop entries stored as "key:..." strings, then drops the stock
            // entry so Empty and Vanish no longer touch the item.
            it.itemTags.Remove("unpurchased");
            it.data?.RemoveAll(d => d != null && (d.StartsWith(PriceKey + ":") || d.StartsWith(ShopKey + ":")));
            stock.RemoveAll(e => ReferenceEquals(e.item, it));
        }

        /// <summary>
        /// Anything of his carried off unpaid: it is let go as sold, and the player is marked a thief.
        /// </summary>
        internal void Stolen()
        {
            // Rebuild is called before MinerInv.Slots and Carried are read.
            MinerInv.Rebuild();
            List<Item> found = new List<Item>();
            // Collects each unpaid ware once, even if it appears in several lists.
            void Look(List<Item> l)
            {
                if (l == null) return;
                foreach (Item i in l)
                    if (Ours(i) && !found.Contains(i)) found.Add(i);
            }
            foreach (List<Item> slot in MinerInv.Slots) Look(slot);
            Look(MinerInv.Carried);
            Inventory inv = Inventory.instance;
            if (inv != null)
            {
                Look(inv.bagItems);
                // Both hands are checked separately, in case a held item is in none of the lists.
                for (int hand = 0; hand < 2; hand++)
                {
                    Item held = MinerInv.HandItem(hand);
                    if (held != null && Ours(held) && !found.Contains(held)) found.Add(held);
                }
            }
            // Nothing unpaid found: no flag, achievement or save.
            if (found.Count == 0) return;
            // Stolen wares become ordinary items, and the thief flag is set once any are found.
            foreach (Item i in found) Paid(i);
            Plugin.Log.LogInfo("[testificate] carried out unpaid for: " + found.Count);
            Achievements.Grant("bazaar_thief", false, 0f, false);
            try { CL_GameManager.SetGameFlag(ThiefFlag, true, "", false, false); } catch { }
            MCSave.MarkDirty();
        }

        /// <summary>
        /// Clears what is left on his table.
        /// </summary>
        internal void Empty()
        {
            // Wares being carried, or no longer ours, stay in the world. The whole stock list is
            // still cleared afterwards.
            foreach (Entry e in stock)
            {
                Item it = e.item;
                if (!Ours(it) || Carried(it)) continue;
                // Destroys the world object if there is one, then the item data; a failure while
                // destroying the item is swallowed so the loop continues.
                Item_Object o = it.GetDropObject(false);
                if (o != null) UnityEngine.Object.Destroy(o.gameObject);
                try { it.Destroy(true); } catch { }
            }
            stock.Clear();
        }

        /// <summary>Struck down: his unpaid wares vanish with him, and the shop closes.</summary>
        internal void Vanish()
        {
            // Carried wares puff smoke .6 in front of the player's camera and are discarded from
            // the inventory; wares on the table smoke where they lie and are destroyed.
            ENT_Player player = ENT_Player.playerObject;
            foreach (Entry e in stock)
            {
                Item it = e.item;
                if (!Ours(it)) continue;
                if (Carried(it))
                {
                    Smoke(player != null ? player.cam.transform.position + player.cam.transform.forward * .6f : transform.position);
                    MinerInv.Discard(it);
                }
                else
                {
                    Item_Object o = it.GetDropObject(false);
                    if (o != null) { Smoke(o.transform.position); UnityEngine.Object.Destroy(o.gameObject); }
                    try { it.Destroy(true); } catch { }
                }
            }
            stock.Clear();
            // Sync runs once after all discards.
            MinerInv.Sync();
            // Sets the per-seed flag that Closed reads.
            try { CL_GameManager.SetGameFlag("hnr_testificate_" + seed, true, "", false, false); } catch { }
            Plugin.Log.LogInfo("[testificate] gone, and its shop with it");
        }

        internal static void Smoke(Vector3 at)
        {
            var frames = HerobrineFX.GenericFrames;
            if (frames == null || frames.Length == 0) return;
            // Fourteen grey sprites jittered within .3 of the point, drifting upward; nothing is
            // shown if no frames are loaded.
            for (int i = 0; i < 14; i++)
                MCParticles.Sprite(frames, at + UnityEngine.Random.insideUnitSphere * .3f,
                                   (Vector3.up * .05f + UnityEngine.Random.insideUnitSphere * .04f) * C, -.1f,
                                   .92f, UnityEngine.Random.Range(10, 18), .16f, new Color(.55f, .55f, .55f));
        }
    }

    /// <summary>
    /// His counter: keeps track of the items lying in it, which are what a sale is rung up for. Items
    /// that unlock the forge are handed to it instead.
    /// </summary>
    public class CounterZone : MonoBehaviour
    {
        internal TestificateShop shop;
        /// <summary>
        /// Item objects currently inside the trigger. Destroyed or inactive ones are pruned only
        /// when Held is called.
        /// </summary>
        readonly HashSet<Item_Object> on = new HashSet<Item_Object>();

        void OnTriggerEnter(Collider c)
        {
            Item_Object o = c.GetComponentInParent<Item_Object>();
            if (o == null) return;
            // A forge-unlock item dropped on the counter goes to the forge and is never added to
            // the set. One held by the player is counted like any other item.
            if (CuprumUnlock.Is(o.itemData) && !TestificateShop.Carried(o.itemData))
            {
                // handed over to be forged, never counted toward a sale
                shop?.forge?.Given(o);
                return;
            }
            on.Add(o);
        }

        void OnTriggerExit(Collider c)
        {
            Item_Object o = c.GetComponentInParent<Item_Object>();
            if (o != null) on.Remove(o);
        }

        /// <summary>
        /// Convenience overload that returns a new list each call.
        /// </summary>
        internal List<Item> Held() { return Held(new List<Item>()); }

        /// <summary>
        /// Clears the list first, so a reused list never keeps last call's items.
        /// </summary>
        internal List<Item> Held(List<Item> into)
        {
            into.Clear();
            // Unity's null check catches destroyed objects; disabled ones are dropped as well.
            on.RemoveWhere(o => o == null || !o.gameObject.activeInHierarchy);
            foreach (Item_Object o in on)
                if (o.itemData != null && !TestificateShop.Carried(o.itemData)) into.Add(o.itemData);
            return into;
        }
    }

    internal static class TestificateArt
    {
        internal static string Dir { get { return HnrBazaar.Dir; } }
        internal static Texture2D Skin, Eyes;
        internal static Sprite Thumbs;
        static Material eyeMat;
        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        internal static Material EyeMat { get { return eyeMat != null ? eyeMat : (eyeMat = new Material(Shader.Find("Sprites/Default")) { name = "hnr_testificate_eyes", color = Color.white }); } }
        static bool loaded;

        internal static void Load()
        {
            // Flag is set before loading, so a failed load is not retried.
            if (loaded) return;
            loaded = true;
            Skin = MinerPickaxe.Load(Path.Combine(Dir, "testificate.png"));
            Eyes = MinerPickaxe.Load(Path.Combine(Dir, "testificate_eyes.png"));
            // Searches all loaded sprites by name and takes the first match; Thumbs stays null if
            // none is found.
            foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
                if (s != null && s.name == "interact-hand-thumbs") { Thumbs = s; break; }
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LoadSounds());
            Plugin.Log.LogInfo("[testificate] art: skin " + (Skin != null) + ", eyes " + (Eyes != null) + ", thumbs up " + (Thumbs != null));
        }

        /// <summary>
        /// Start empty, so Play is silent until LoadSounds fills each set.
        /// </summary>
        internal static AudioClip[] Idle = new AudioClip[0], Yes = new AudioClip[0], No = new AudioClip[0], Hurt = new AudioClip[0], Death = new AudioClip[0];

        static IEnumerator LoadSounds()
        {
            // A count of 0 means one file named without a number; otherwise files are numbered
            // from 1. testificate_hurt with 4 loads testificate_hurt1.ogg to
            // testificate_hurt4.ogg.
            foreach (var spec in new[] { ("testificate_idle", 3, new Action<AudioClip[]>(c => Idle = c)), ("testificate_yes", 3, new Action<AudioClip[]>(c => Yes = c)), ("testificate_no", 3, new Action<AudioClip[]>(c => No = c)), ("testificate_hurt", 4, new Action<AudioClip[]>(c => Hurt = c)), ("testificate_death", 0, new Action<AudioClip[]>(c => Death = c)) })
            {
                List<AudioClip> got = new List<AudioClip>();
                for (int i = spec.Item2 == 0 ? 0 : 1; i <= spec.Item2; i++)
                {
                    string p = Path.Combine(Dir, spec.Item2 == 0 ? spec.Item1 + ".ogg" : spec.Item1 + i + ".ogg");
                    // Missing or failed files are skipped, so a set may hold fewer clips than its
                    // count.
                    if (File.Exists(p))
                        using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS))
                        {
                            yield return www.SendWebRequest();
                            if (www.result == UnityWebRequest.Result.Success) got.Add(HnrClip.Named(www));
                        }
                }
                // Each set is replaced as soon as its own files are done.
                spec.Item3(got.ToArray());
            }
        }

        /// <summary>One of a set at random, played at a point, with a slight change of pitch.</summary>
        internal static void Play(AudioClip[] set, Vector3 at, float vol = 1f)
        {
            // Nothing plays for an empty or unloaded set.
            if (set == null || set.Length == 0) return;
            AudioManager.PlaySound(set[UnityEngine.Random.Range(0, set.Length)], at, vol, UnityEngine.Random.Range(.92f, 1.06f), 1, false, 1, null, "");
        }
    }
}
