using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{

// The trader's shop: counters of stone, the wares laid out on them, and one trigger on the
// front counter that forges the cuprum put there and counts what rests there toward barter.
public class TestificateShop : MonoBehaviour
{
	internal const string PriceKey = "hnr_price";
	internal const string ShopKey = "hnr_shop";

	private const float C = 1.25f;

	private int seed;
	private readonly List<Entry> stock = new List<Entry>();
	internal CounterZone counter;
	internal Testificate trader;
	internal CuprumForge forge;
	private readonly List<Item_Object> onCounter = new List<Item_Object>();
	private readonly List<Item_Object> offered = new List<Item_Object>();
	private int reckonedFrame = -1;
	private int price;
	private int worth;
	private Vector3 offeredAt;

	private const string SmithingWare = "smithing_template";

	// Set when wares are carried out unpaid.
	private const string ThiefFlag = "hnr_testificate_thief";
	internal static bool Thief
	{
		get
		{
			// A missing flag or any exception reads as false.
			try { return CL_GameManager.GetGameFlag(ThiefFlag)?.state ?? false; }
			catch { return false; }
		}
	}
	internal static bool Closed(int seed)
	{
		try { return CL_GameManager.GetGameFlag("hnr_testificate_" + seed)?.state ?? false; }
		catch { return false; }
	}

	// What there is to buy: the ware, its weight in the draw, and its price.
	private static readonly (string,float,int)[] Wares = {
		("emerald_pickaxe",2f,11), ("emerald_sword",2f,7), ("emerald_axe",2f,11), ("emerald_shovel",2f,4), ("emerald_hoe",1.5f,7),
		("emerald_spear",1.5f,5), ("emerald_disc",1.5f,14), ("emerald_helmet",1.5f,18), ("emerald_chestplate",1.5f,28),
		("emerald_leggings",1.5f,25), ("emerald_boots",1.5f,14), ("diamond",4f,9), ("book",4f,10), ("wk:Item_HNR_EnderPearl",2f,15),
		("trinket",3f,14), (SmithingWare,0.4f,22)
	};

	internal static bool Carried(Item it)
	{
		Inventory inv = Inventory.instance;
		return it != null && inv != null && (MinerInv.HandHolding(it) >= 0 || inv.bagItems.Contains(it));
	}

	/// <summary>
	/// A missing or non-numeric price counts as 0.
	/// </summary>
	internal static int PriceOf(Item it) => it != null && int.TryParse(MCItems.Data(it, PriceKey), out int p) ? p : 0;

	internal bool Carrying()
	{
		foreach (Entry e in stock) if (Ours(e.item) && Carried(e.item)) return true;
		return false;
	}

	private static readonly string[] Trinkets = { "Item_Trinket_Carabiner", "Item_Trinket_Chalk", "Item_Trinket_ClimbingShoes", "Item_Trinket_EmployeeID", "Item_Trinket_Headlamp", "Item_Trinket_Helmet", "Item_Trinket_MassDamper", "Item_Trinket_MoonRock", "Item_Trinket_Nugget", "Item_Trinket_PhotoOfHome" };

	internal static TestificateShop Build(Transform island, int seed, float farZ, int bTop)
	{
		GameObject go = new GameObject("Testificate_Shop"); go.transform.SetParent(island, false);
		go.transform.localPosition = new Vector3(-0.5f, bTop, farZ - 0.5f) * C;
		TestificateShop shop = go.AddComponent<TestificateShop>();
		shop.seed = seed;
		shop.Tables();
		shop.trader = Testificate.Make(go.transform, new Vector3(0, 0, 0.75f), shop);
		shop.forge = CuprumForge.Make(shop);
		shop.Stock();
		return shop;
	}

	// The front counter and the two side counters, with the trigger over the front one.
	private void Tables()
	{
		BlockMesh mb = new BlockMesh();
		BlockMesh emblem = new BlockMesh();
		Table(new Vector3(-2f, 0, -1f), new Vector3(2f, 0, 0f), true, false, ref mb, ref emblem);
		Table(new Vector3(-4f, 0, -4f), new Vector3(-3f, 0, -1f), false, false, ref mb, ref emblem);
		Table(new Vector3(3f, 0, -4f), new Vector3(4f, 0, -1f), false, false, ref mb, ref emblem);
		mb.Attach(gameObject, "Tables", HnrBazaar.StoneMat);
		// Layer 2 is Unity's built-in Ignore Raycast layer, so the trigger box does not catch
		// raycasts aimed at the wares.
		GameObject gz = new GameObject("Counter"); gz.transform.SetParent(transform, false); gz.layer = 2;
		BoxCollider bc = gz.AddComponent<BoxCollider>(); bc.isTrigger = true;
		// In block units this spans x -2 to 2, z -1 to 0, and y 0.975 to 1.925, just above the
		// front counter's top at y 1.
		bc.center = new Vector3(0f, 1.45f, -0.5f) * C; bc.size = new Vector3(4f, 0.95f, 1f) * C;
		counter = gz.AddComponent<CounterZone>(); counter.shop = this;
	}

	// One counter: a top a block long per step, on two legs at its ends.
	private static void Table(Vector3 from, Vector3 to, bool alongX, bool slot, ref BlockMesh mb, ref BlockMesh emblem)
	{
		int n = Mathf.RoundToInt(alongX ? to.x - from.x : to.z - from.z);
		for (int i = 0; i < n; i++)
		{
			Vector3 a = from + (alongX ? Vector3.right : Vector3.forward) * i;
			Vector3 b = a + (alongX ? new Vector3(1, 0, to.z - from.z) : new Vector3(to.x - from.x, 0, 1));
			if (slot && i == n - 1)
			{
				mb.Box(new Vector3(a.x, .5f, a.z), new Vector3(a.x + .5f, 1f, b.z), null);
				mb.Box(new Vector3(a.x + .5f, .5f, a.z), new Vector3(b.x, 1f, b.z), emblem);
			}
			else mb.Box(new Vector3(a.x, .5f, a.z), new Vector3(b.x, 1f, b.z), null);
		}
		if (alongX)
		{
			mb.Box(new Vector3(from.x, 0, from.z), new Vector3(from.x + .5f, .5f, to.z), null);
			mb.Box(new Vector3(to.x - .5f, 0, from.z), new Vector3(to.x, .5f, to.z), slot ? emblem : null);
		}
		else
		{
			mb.Box(new Vector3(from.x, 0, from.z), new Vector3(to.x, .5f, from.z + .5f), null);
			mb.Box(new Vector3(from.x, 0, to.z - .5f), new Vector3(to.x, .5f, to.z), null);
		}
	}

	// Six distinct wares drawn by weight from the seed, three on each side counter, each tagged
	// unpurchased with its price and this shop's seed.
	private void Stock()
	{
		// The generator is seeded from the shop's seed, so one level always gets the same wares,
		// books and trinkets in the same places. Adding or reordering any rnd draw here or in
		// SpawnWare changes the layout for every seed.
		System.Random rnd = new System.Random(seed ^ 0x5eed);
		HashSet<string> taken = new HashSet<string>();
		float total = 0f; foreach (var w in Wares) total += w.Item2;
		for (int i = 0; i < 6; i++)
		{
			var w = Wares[0];
			// If all 40 draws hit wares already taken, the last draw is kept, so a ware can appear
			// twice.
			for (int t = 0; t < 40; t++)
			{
				double p = rnd.NextDouble() * total;
				// Weighted draw: p falls in [0, total) and each ware's weight is taken off until p
				// reaches zero. The weights total 31.9, so the smithing template comes up about
				// once in 80 draws (0.4 / 31.9).
				foreach (var cand in Wares) { p -= cand.Item2; if (p <= 0) { w = cand; break; } }
				if (!taken.Contains(w.Item1)) break;
			}
			taken.Add(w.Item1);
			float side = i < 3 ? -3.5f : 3.5f;
			// Places in block units before scaling by C: x is -3.5 or 3.5 and z runs -3.5, -2.5,
			// -1.5, which centres three wares along each side counter (z -4 to -1).
			float z = -3.5f + (i % 3);
			Vector3 at = transform.TransformPoint(new Vector3(side, 1.15f, z) * C);
			Item_Object o = SpawnWare(w.Item1, at, rnd);
			// A ware that fails to spawn leaves its place empty and is never stocked, but its name
			// and its draws are still used up.
			if (o == null) continue;
			// Flat wares and spears are laid down on the counter, spears along a diagonal;
			// the rest are turned to face the middle of the shop.
			if (IsGames(w.Item1) || w.Item1.EndsWith("_spear")) LayDown(o, transform.TransformPoint(new Vector3(side, 1f, z) * C), left: i < 3, diagonal: w.Item1.EndsWith("_spear"));
			else o.transform.rotation = transform.rotation * Quaternion.Euler(0, i < 3 ? 90f : -90f, 0) * Quaternion.Euler(90f, 0, 0);
			Item it = o.itemData;
			if (it.itemTags == null) it.itemTags = new List<string>();
			if (!it.HasTag("unpurchased")) it.itemTags.Add("unpurchased");
			it.SetFirstDataStringsofType(PriceKey, w.Item3.ToString());
			it.SetFirstDataStringsofType(ShopKey, seed.ToString());
			Rigidbody rb = o.GetComponent<Rigidbody>();
			if (rb != null) rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
			// Home is kept in the shop's own space, so PutBack follows the shop if it moves.
			stock.Add(new Entry { item = it, price = w.Item3, home = transform.InverseTransformPoint(o.transform.position), homeRot = Quaternion.Inverse(transform.rotation) * o.transform.rotation });
		}
		Plugin.Log.LogInfo($"[testificate] the shop (seed {seed}): {string.Join(", ", stock.ConvertAll(e => MinerItems.Name(e.item) + " " + e.price))}");
	}

	// The trinket cards and the world's own items are laid flat.
	private static bool IsGames(string what) => what == "trinket" || what.StartsWith("wk:");

	// Lays a ware on its thinnest side, squared to the shop, and sets it down on the counter top.
	private void LayDown(Item_Object o, Vector3 top, bool left, bool diagonal = false)
	{
		Transform t = o.transform;
		Quaternion shop = transform.rotation;
		// The world bounds are turned into the shop's axes, and their signs are dropped so the
		// sizes compare.
		Vector3 Size() { Vector3 s = Quaternion.Inverse(shop) * Seen(o).size; return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); }
		t.rotation = shop;
		Vector3 sz = Size();
		// With no visible mesh, the ware is left squared to the shop where it was spawned.
		if (sz == Vector3.zero) return;
		Quaternion lay = Quaternion.identity;
		// The thinnest axis is turned to point up. When y is already thinnest, the ware stays as
		// it is.
		if (sz.x <= sz.y && sz.x <= sz.z) lay = Quaternion.Euler(0f, 0, 90f);
		else if (sz.z <= sz.y && sz.z <= sz.x) lay = Quaternion.Euler(90f, 0, 0);
		t.rotation = shop * lay;
		sz = Size();
		// The long side is turned to run along the side counter. Wares on the right are turned
		// half round to mirror the left, and spears get a further 45°.
		Quaternion side = Quaternion.Euler(0f, (sz.x > sz.z ? 90f : 0f) + (left ? 0f : 180f) + (diagonal ? (left ? 45f : -45f) : 0f), 0f);
		t.rotation = shop * side * lay;
		// Centre what is seen of it over the given point and rest its underside on the counter.
		Bounds b = Seen(o);
		Vector3 up = transform.up;
		// Only the sideways part of the offset is kept here; the height is set next, with a 0.01
		// gap above the top.
		Vector3 off = top - b.center; off -= up * Vector3.Dot(off, up);
		t.position += off + up * (Vector3.Dot(top - b.center, up) + b.extents.y + 0.01f);
	}

	private static Bounds Seen(Item_Object o)
	{
		Bounds b = new Bounds();
		bool any = false;
		foreach (Renderer r in o.GetComponentsInChildren<Renderer>())
		{
			// Only mesh renderers count, so particles or sprites do not stretch the box.
			if (r == null || !r.enabled || !(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
			if (!any) b = r.bounds; else b.Encapsulate(r.bounds);
			any = true;
		}
		// With no renderer this is an empty box of zero size, which LayDown checks for.
		return b;
	}

	private Item_Object SpawnWare(string what, Vector3 at, System.Random rnd)
	{
		Transform par = transform;
		if (what == "book") return Enchants.SpawnBook(Enchants.All[rnd.Next(Enchants.All.Length)], at, par);
		if (what == SmithingWare) return Spawn(SmithingTemplate.Obj, at, par);
		if (what == "trinket") return Spawn(CL_AssetManager.GetAssetGameObject(Trinkets[rnd.Next(Trinkets.Length)])?.GetComponent<Item_Object>(), at, par);
		if (what.StartsWith("wk:")) return Spawn(CL_AssetManager.GetAssetGameObject(what.Substring(3))?.GetComponent<Item_Object>(), at, par);
		return MCItems.Spawn(what, 1, at, par);
	}

	// A stock asset of the game's, instantiated under the shop.
	private static Item_Object Spawn(Item_Object prefab, Vector3 at, Transform parent)
	{
		if (prefab == null) return null;
		// This yaw does not follow the seed, and Stock sets every ware's rotation afterwards.
		Item_Object o = Object.Instantiate(prefab, at, Quaternion.Euler(0, Random.Range(0f, 360f), 0), parent);
		o.gameObject.SetActive(true);
		o.itemData.itemAsset = prefab;
		return o;
	}

	// Puts an unpurchased ware of this shop back where it was laid out.
	internal bool PutBack(Item_Object o)
	{
		Entry e = stock.Find(x => x.item == (Item)o.itemData);
		if (e == null || !Ours(e.item)) return false;
		o.transform.SetPositionAndRotation(transform.TransformPoint(e.home), transform.rotation * e.homeRot);
		return true;
	}

	private bool Ours(Item it) => it != null && !it.hasBeenDestroyed && it.HasTag("unpurchased") && MCItems.Data(it, ShopKey) == seed.ToString();

	// What a thing on the counter is worth as payment: nothing for unpurchased or glitched items.
	private static double WorthOf(Item it)
	{
		// Unpurchased wares of any shop, not just this one, pay nothing here.
		if (it == null || it.HasTag("unpurchased") || Glitched.Is(it)) return 0;
		double? u = ItemValue.Unit(it);
		// With a unit value, 3 each × 4 = 12. Without one, the item's worth counts at least once
		// even when its count is 0.
		return u.HasValue ? u.Value * MCItems.Count(it) : it.worth * Mathf.Max(1, MCItems.Count(it));
	}

	// Once a frame: the price of the wares on the counter, and the worth and centre of what is offered.
	private void Reckon()
	{
		// Price, Offer and Buy may all ask in one frame, and the counter is walked only once per
		// frame.
		if (reckonedFrame == Time.frameCount) return;
		reckonedFrame = Time.frameCount;
		price = 0; double sum = 0; offered.Clear();
		Vector3 c = Vector3.zero;
		foreach (Item_Object o in counter.HeldObjects(onCounter))
		{
			Item it = o.itemData;
			// This shop's own wares add to the price and are never counted as payment.
			if (Ours(it)) price += PriceOf(it);
			else
			{
				double w = WorthOf(it);
				if (w <= 0) continue;
				sum += w; offered.Add(o); c += o.transform.position;
			}
		}
		// The small margin keeps a sum like 8.9999999 from floating-point error from rounding down
		// to 8.
		worth = (int)System.Math.Floor(sum + 1e-6);
		offeredAt = offered.Count > 0 ? c / offered.Count : Vector3.zero;
	}

	internal int Price { get { Reckon(); return price; } }

	// The worth offered on the counter and where it lies; false if nothing is offered.
	internal bool Offer(out int w, out Vector3 at)
	{
		Reckon();
		w = worth; at = offeredAt;
		return offered.Count > 0;
	}

	// If what is offered covers the price, the wares on the counter are bought and the payment taken.
	internal bool Buy()
	{
		Reckon();
		// Without a ware of this shop on the counter, the price is 0 and nothing happens.
		// Everything offered is taken even when it is worth more than the price, and no change is
		// given.
		if (price <= 0 || worth < price) return false;
		int pd = price, grr = worth;
		// The wares first: once they are purchased they are no longer "Ours", and would be
		// counted as payment toward themselves.
		foreach (Item_Object o in onCounter) if (o != null && Ours(o.itemData)) Paid(o.itemData);
		// This is a copy, because offered is refilled by the next Reckon and its count is needed
		// for the log.
		var thanks = new List<Item_Object>(offered);
		foreach (Item_Object o in thanks)
		{
			// This is dropped from the set before it is destroyed, since Unity sends no
			// OnTriggerExit for a destroyed object.
			counter.Forget(o);
			if (o == null) continue;
			Smoke(o.transform.position);
			Item it = o.itemData; Object.Destroy(o.gameObject);
			try { it?.Destroy(true); } catch { }
		}
		// This forces a fresh reckoning, even within the same frame.
		reckonedFrame = -1;
		MinerInv.Sync();
		MCSave.MarkDirty();
		Plugin.Log.LogInfo($"[testificate] bartered: {thanks.Count} things worth {grr} for {pd}");
		return true;
	}

	// Unmarks a ware of this shop's: the tag and the shop's data go, and it leaves the stock.
	private void Paid(Item it)
	{
		it.itemTags.Remove("unpurchased");
		// Data entries are matched as the key followed by a colon.
		it.data?.RemoveAll(d => d != null && (d.StartsWith(PriceKey + ":") || d.StartsWith(ShopKey + ":")));
		// Once it is out of the stock, Carrying, Empty and Vanish no longer see it.
		stock.RemoveAll(e => e.item == (Item)it);
	}

	// Wares of this shop found anywhere in the player's inventory were carried out unpaid.
	internal void Stolen()
	{
		MinerInv.Rebuild();
		List<Item> found = new List<Item>();
		// One item can show in a slot, the bag and a hand at once, so each is taken only once.
		void Look(List<Item> l) { if (l != null) foreach (Item it in l) if (Ours(it) && !found.Contains(it)) found.Add(it); }
		foreach (List<Item> s in MinerInv.Slots) Look(s);
		Look(MinerInv.Carried);
		Inventory inv = Inventory.instance;
		if (inv != null) { Look(inv.bagItems); for (int hand = 0; hand < 2; hand++) { Item h = MinerInv.HandItem(hand); if (h != null && Ours(h) && !found.Contains(h)) found.Add(h); } }
		if (found.Count == 0) return;
		// Stolen wares are unmarked and become the player's own, so they can no longer be put back
		// or sold as this shop's.
		foreach (Item it in found) Paid(it);
		Plugin.Log.LogInfo($"[testificate] carried out unpaid for: {found.Count}");
		Achievements.Grant("bazaar_thief");
		try { CL_GameManager.SetGameFlag(ThiefFlag, true); } catch { }
		MCSave.MarkDirty();
	}

	// Destroys the unpurchased wares that are not being carried.
	internal void Empty()
	{
		foreach (Entry e in stock)
		{
			Item it = e.item;
			// Stock is cleared afterwards, so carried wares leave it too. Carrying then returns
			// false, while Stolen still finds them by their tag and seed.
			if (!Ours(it) || Carried(it)) continue;
			Item_Object o = it.GetDropObject(false);
			if (o != null) Object.Destroy(o.gameObject);
			try { it.Destroy(true); } catch { }
		}
		stock.Clear();
	}

	// Takes every unpurchased ware away, carried or not, and closes this shop for good.
	internal void Vanish()
	{
		ENT_Player p = ENT_Player.playerObject;
		foreach (Entry e in stock)
		{
			Item it = e.item;
			if (!Ours(it)) continue;
			if (Carried(it))
			{
				Smoke(p != null ? p.cam.transform.position + p.cam.transform.forward * 0.6f : transform.position);
				MinerInv.Discard(it);
			}
			else
			{
				Item_Object o = it.GetDropObject(false);
				if (o != null) { Smoke(o.transform.position); Object.Destroy(o.gameObject); }
				try { it.Destroy(true); } catch { }
			}
		}
		stock.Clear();
		MinerInv.Sync();
		// This is the flag Closed(seed) reads, so the shop stays closed for this seed.
		try { CL_GameManager.SetGameFlag("hnr_testificate_" + seed, true); } catch { }
		Plugin.Log.LogInfo("[testificate] gone, and its shop with it");
	}

	internal static void Smoke(Vector3 at)
	{
		Sprite[] f = HerobrineFX.GenericFrames;
		if (f == null || f.Length == 0) return;
		for (int i = 0; i < 14; i++)
			MCParticles.Sprite(f, at + Random.insideUnitSphere * 0.3f, (Vector3.up * 0.05f + Random.insideUnitSphere * 0.04f) * C, -0.1f, 0.92f, Random.Range(10, 18), 0.16f, new Color(0.55f, 0.55f, 0.55f));
	}

	private sealed class Entry
	{
		internal Item item;
		internal int price;
		internal Vector3 home;
		internal Quaternion homeRot;
	}
}

// The counter's trigger: cuprum put down goes to the forge, anything else is kept as lying on it.
public class CounterZone : MonoBehaviour
{
	internal TestificateShop shop;
	private readonly HashSet<Item_Object> on = new HashSet<Item_Object>();

	private void OnTriggerEnter(Collider c)
	{
		Item_Object io = c.GetComponentInParent<Item_Object>();
		if (io == null) return;
		// Cuprum set down goes to the forge and never joins the set. Cuprum brought in while
		// carried is kept like anything else.
		if (CuprumUnlock.Is(io.itemData) && !TestificateShop.Carried(io.itemData))
		{
			shop?.forge?.Given(io);
			return;
		}
		on.Add(io);
	}

	private void OnTriggerExit(Collider c)
	{
		Item_Object io = c.GetComponentInParent<Item_Object>();
		if (io != null) on.Remove(io);
	}

	// The items lying on the counter and not being carried.
	internal List<Item> Held() => Held(new List<Item>());

	// Fills the given list rather than building a new one each time.
	internal List<Item_Object> HeldObjects(List<Item_Object> l)
	{
		l.Clear();
		// Destroyed or inactive objects are dropped before counting.
		on.RemoveWhere(o => o == null || !o.gameObject.activeInHierarchy);
		foreach (Item_Object o in on) if (o.itemData != null && !TestificateShop.Carried(o.itemData)) l.Add(o);
		return l;
	}

	internal void Forget(Item_Object o) => on.Remove(o);

	internal List<Item> Held(List<Item> l)
	{
		l.Clear();
		on.RemoveWhere(o => o == null || !o.gameObject.activeInHierarchy);
		foreach (Item_Object o in on) if (o.itemData != null && !TestificateShop.Carried(o.itemData)) l.Add(o.itemData);
		return l;
	}
}

// The trader's skin, eyes, thumbs-up sprite and sounds.
internal static class TestificateArt
{
	internal static string Dir => HnrBazaar.Dir;

	internal static Texture2D Skin, Eyes;

	// The game's own "interact-hand-thumbs" sprite.
	internal static Sprite Thumbs;

	internal static AudioClip[] Idle = new AudioClip[0], Yes = new AudioClip[0], No = new AudioClip[0];
	internal static AudioClip[] Hurt = new AudioClip[0], Death = new AudioClip[0];

	private static Material eyeMat;
	/// <summary>
	/// The material is made once, and made again if Unity has destroyed it.
	/// </summary>
	internal static Material EyeMat => eyeMat != null ? eyeMat : (eyeMat = new Material(Shader.Find("Sprites/Default")) { name = "hnr_testificate_eyes", color = Color.white });

	private static bool loaded;

	internal static void Load()
	{
		if (loaded) return;
		// This is set before loading, so a failed load is not retried.
		loaded = true;
		Skin = MinerPickaxe.Load(System.IO.Path.Combine(Dir, "testificate.png"));
		Eyes = MinerPickaxe.Load(System.IO.Path.Combine(Dir, "testificate_eyes.png"));
		foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>()) if (s != null && s.name == "interact-hand-thumbs") { Thumbs = s; break; }
		// Sounds load over later frames. Until they do, the sets are empty and Play stays silent.
		if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LoadSounds());
		Plugin.Log.LogInfo($"[testificate] art: skin {Skin != null}, eyes {Eyes != null}, thumbs up {Thumbs != null}");
	}

	private static System.Collections.IEnumerator LoadSounds()
	{
		// Each set is read from numbered .ogg files (or a single unnumbered one when the count is 0).
		foreach (var set in new[] { ("testificate_idle", 3, (System.Action<AudioClip[]>)(c => Idle = c)), ("testificate_yes", 3, (System.Action<AudioClip[]>)(c => Yes = c)), ("testificate_no", 3, (System.Action<AudioClip[]>)(c => No = c)), ("testificate_hurt", 4, (System.Action<AudioClip[]>)(c => Hurt = c)), ("testificate_death", 0, (System.Action<AudioClip[]>)(c => Death = c)) })
		{
			string name = set.Item1;
			int n = set.Item2;
			var var = new System.Collections.Generic.List<AudioClip>();
			// For a count of n, files 1 to n are read, as testificate_hurt1.ogg to
			// testificate_hurt4.ogg. For 0, only the unnumbered file is read. Missing files and
			// failed reads are skipped.
			for (int i = n > 0 ? 1 : 0; i <= n; i++)
			{
				string p = System.IO.Path.Combine(Dir, n == 0 ? name + ".ogg" : name + i.ToString() + ".ogg");
				if (!System.IO.File.Exists(p)) continue;
				using (UnityEngine.Networking.UnityWebRequest r = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS))
				{
					yield return r.SendWebRequest();
					if (r.result == UnityEngine.Networking.UnityWebRequest.Result.Success) var.Add(HnrClip.Named(r));
				}
			}
			// The set is assigned even when no clip loaded.
			set.Item3(var.ToArray());
		}
	}

	// Plays one clip of the set at a point, with a slight random pitch.
	internal static void Play(AudioClip[] set, Vector3 at, float vol = 1)
	{
		if (set == null || set.Length == 0) return;
		// The integer Random.Range excludes its maximum, so any clip of the set can play.
		AudioManager.PlaySound(set[Random.Range(0, set.Length)], at, vol, Random.Range(0.92f, 1.06f));
	}
}
}
