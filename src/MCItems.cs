/*
 * Turns each Minecraft item definition into a game item by cloning the hammer prefab, hiding its
 * parts and giving it a generated body, a collider, a count label and a copy of the Calming Buddy
 * hand. Two maps tie ids to prefabs and prefab names back to ids, and IdOf uses the second to tell
 * Minecraft items apart. Per-item state is kept as "key:value" strings in the item's data list:
 * the stack count and, for tools, the durability left. Register must run before Create, Spawn or
 * Body, since it loads MCData and finds the materials, hand and shine sources they use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;

namespace HerobrineNotRemoved;

// Every Minecraft item: a clone of the hammer (Item_Hammer) with its own body, icon, count label and hand.
internal static class MCItems {
  /// <summary>
  /// Maps id to prefab. It holds pickaxe tier objects, registered items and AddOwn entries.
  /// </summary>
  static readonly Dictionary<string, Item_Object> prefabs = new Dictionary<string, Item_Object>();
  /// <summary>
  /// Maps prefab name to id; this reverse lookup is behind IdOf and IsMC.
  /// </summary>
  static readonly Dictionary<string, string> idOfPrefab = new Dictionary<string, string>();
  internal static readonly Dictionary<string, Func<GameObject>> CustomBodies = new Dictionary<string, Func<GameObject>>();

  internal const string CountKey = "mccount";
  internal const string Prefix = "Item_MC_";
  internal const float FlatSize = 0.5f;
  internal const float BlockDropSize = 0.32f;

  internal static Material WorldMat;
  internal static Material CutoutMat;

  /// <summary>
  /// Returns null when the item, its prefabName or its registration is missing.
  /// </summary>
  internal static string IdOf(Item item) {
    return item != null && item.prefabName != null && idOfPrefab.TryGetValue(item.prefabName, out string id) ? id : null;
  }
  internal static string IdOfPrefab(string prefab) {
    return prefab != null && idOfPrefab.TryGetValue(prefab, out string id) ? id : null;
  }
  internal static MCItemDef DefOf(Item item) { return MCData.Def(IdOf(item)); }
  internal static bool IsMC(Item item) { return IdOf(item) != null; }
  internal static Item_Object PrefabOf(string id) {
    return id != null && prefabs.TryGetValue(id, out Item_Object o) ? o : null;
  }
  /// <summary>
  /// Only the id-to-prefab map is written, so IdOf does not learn this prefab's name from here.
  /// </summary>
  internal static void AddOwn(string id, Item_Object o) { prefabs[id] = o; }

  /// <summary>
  /// Parsed values, keyed by the whole entry string. The cache is emptied all at once when it
  /// passes 4096 entries.
  /// </summary>
  static readonly Dictionary<string, string> dataValues = new Dictionary<string, string>();
  /// <summary>
  /// Returns the value of the first entry that contains type followed directly by a colon, else an
  /// empty string. For type "mccount", the entry "mccount:12" gives "12".
  /// </summary>
  internal static string Data(Item item, string type) {
    List<string> entries = item != null ? item.data : null;
    if (entries == null) return "";
    for (int i = 0; i < entries.Count; i++) {
      string e = entries[i];
      if (e == null) continue;
      int j = e.IndexOf(type, StringComparison.Ordinal);
      // Occurrences not followed by ':', or at the end of the entry, are skipped, and the search
      // goes on from the next position.
      while (j >= 0 && (j + type.Length >= e.Length || e[j + type.Length] != ':'))
        j = e.IndexOf(type, j + 1, StringComparison.Ordinal);
      if (j >= 0) {
        if (!dataValues.TryGetValue(e, out string value)) {
          if (dataValues.Count > 4096) dataValues.Clear();
          // The value is the text between the entry's first and second colons.
          dataValues[e] = value = e.Split(':')[1];
        }
        return value;
      }
    }
    return "";
  }
  internal static int Count(Item i) {
    if (i == null) return 0;
    // A null item counts 0. A missing, unparsable, zero or negative count reads as 1.
    return int.TryParse(Data(i, CountKey), out int n) && n > 0 ? n : 1;
  }
  internal static void SetCount(Item i, int n) {
    // Counts below 1 are stored as 1.
    if (i != null) i.SetFirstDataStringsofType(CountKey, Mathf.Max(1, n).ToString());
  }

  internal static Item Create(string id, int count = 1) {
    // Unknown ids give null. Otherwise the prefab's item data is cloned and given the count, full
    // pickaxe uses when it has a tier, and full durability.
    Item_Object o = PrefabOf(id);
    if (o == null) return null;
    Item i = o.itemData.GetClone();
    SetCount(i, count);
    MinerPickaxe.Tier tier = MinerPickaxe.TierOf(i);
    if (tier != null) MinerPickaxe.SetUses(i, tier.maxUses, tier);
    InitDurability(i);
    return i;
  }

  internal const string DurKey = "mcdur";
  /// <summary>
  /// Durability in the data is the definition's durability times this factor; for example, 100
  /// becomes about 7.634.
  /// </summary>
  internal const float DurScale = 0.07633588f;

  // Tools wear in mcuses; pickaxe tiers keep their own use counts and have no durability here.
  internal static float MaxDurability(Item it) {
    MCItemDef d = DefOf(it);
    // Zero means the item has no durability here: there is no definition, its durability is not
    // positive, or it has a pickaxe tier.
    if (d == null || d.durability <= 0 || MinerPickaxe.TierOf(it) != null) return 0;
    return d.durability * DurScale;
  }
  internal static float DurabilityLeft(Item it) {
    float max = MaxDurability(it);
    if (max <= 0) return 0;
    // A missing or unparsable entry means an unworn tool. Stored values are clamped into 0..max.
    return float.TryParse(Data(it, DurKey), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? Mathf.Clamp(v, 0, max) : max;
  }
  internal static void InitDurability(Item it) {
    // Only an empty entry is filled, so an item that has already worn keeps its value. It is
    // written with up to three decimals in the invariant culture.
    if (it != null && MaxDurability(it) > 0 && string.IsNullOrEmpty(Data(it, DurKey))) it.SetFirstDataStringsofType(DurKey, MaxDurability(it).ToString("0.###", CultureInfo.InvariantCulture));
  }
  // Returns true when this wear emptied the tool.
  internal static bool Wear(Item it, int mcUses, bool held = false) {
    // Bound items and items without durability never wear and never report empty.
    if (KnightKit.IsBound(it)) return false;
    if (MaxDurability(it) <= 0) return false;
    // Each use costs DurScale, scaled by enchantments and, when held, by the held-wear factor. At
    // factors of 1, three uses take about 0.229.
    float f = DurabilityLeft(it) - mcUses * DurScale * Enchants.WearFactor(it) * (held ? MCEffects.HeldWearScale() : 1f);
    it.SetFirstDataStringsofType(DurKey, Mathf.Max(0, f).ToString("0.###", CultureInfo.InvariantCulture));
    // The test uses the unrounded result, so a remainder at or below 0.0001 counts as empty; the
    // stored value is floored at 0.
    return f <= 0.0001f;
  }

  // Placed items are Item_Objects, not items in a container: they carry the count in their own data list.
  internal static Item_Object Spawn(string id, int count, Vector3 pos, Transform parent = null) {
    Item_Object prefab = PrefabOf(id);
    if (prefab == null) return null;
    // The clone gets a random yaw and is activated whatever the prefab's active state.
    Item_Object o = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0), parent);
    o.gameObject.SetActive(true);
    // The instance's data names the prefab, not this clone, as its asset.
    o.itemData.itemAsset = prefab;
    SetCount(o.itemData, count);
    MinerPickaxe.Tier tier = MinerPickaxe.TierOf(o.itemData);
    if (tier != null) MinerPickaxe.SetUses(o.itemData, tier.maxUses, tier);
    InitDurability(o.itemData);
    return o;
  }

  // -- Registration ------------------------------------------------------------------

  internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders, CL_AssetManager.WKDatabaseHolder target, Transform container) {
    // Definitions, atlas and icons come from MCData, so it loads first. Pickaxe tiers are
    // registered before the loop, so their ids are skipped there.
    MCData.Load();
    foreach (MinerPickaxe.Tier tier in MinerPickaxe.Tiers)
      if (tier.obj != null) {
        prefabs[tier.mcId] = tier.obj;
        idOfPrefab[tier.prefab] = tier.mcId;
      }
    GameObject hammer = null;
    // The last Item_Hammer found across all holders becomes the donor.
    foreach (CL_AssetManager.WKDatabaseHolder h in holders)
      if (h?.database?.itemPrefabs != null)
        foreach (GameObject go in h.database.itemPrefabs)
          if (go != null && go.name == "Item_Hammer")
            hammer = go;
    // Without a donor no items are built, though the tier entries above stay registered.
    if (hammer == null) {
      Plugin.Log.LogWarning("[mc] no hammer donor; Minecraft items skipped");
      return;
    }
    // Materials, the buddy hand and the shine sources must be found before RegisterItem, which
    // reads all three.
    FindMaterials(hammer);
    FindBuddy(holders);
    FindShine(holders, container);
    int added = 0;
    foreach (MCItemDef d in MCData.Items.Values) {
      if (prefabs.ContainsKey(d.id)) continue;
      // A failing item is logged and left out of the count; the rest still register.
      try {
        RegisterItem(d, hammer, target, container);
        added++;
      } catch (Exception e) {
        Plugin.Log.LogError("[mc] " + d.id + ": " + e.Message);
      }
    }
    // Refreshed once, after every new prefab has been added to the target database.
    target.RefreshDictionary();
    Plugin.Log.LogInfo(string.Format("[mc] registered {0} Minecraft items (spawnitem {1}<id>), {2} in all", added, Prefix, prefabs.Count));
  }

  /// <summary>
  /// When this is null, each item keeps the hammer's hand. If several holders carry the buddy, the
  /// last one wins.
  /// </summary>
  static HandItem buddyHand;

  static void FindBuddy(List<CL_AssetManager.WKDatabaseHolder> holders) {
    foreach (CL_AssetManager.WKDatabaseHolder h in holders)
      if (h?.database?.itemPrefabs != null)
        foreach (GameObject go in h.database.itemPrefabs)
          if (go != null && go.name == "Item_Trinket_CalmingBuddy")
            buddyHand = go.GetComponent<Item_Object>()?.itemData?.handItemAsset;
    if (buddyHand == null) Plugin.Log.LogWarning("[mc] Calming Buddy hand not found: Minecraft items keep the hammer's hand");
  }
  static HandItem BuddyHand(MCItemDef d, Transform container) {
    return BuddyHandFor(d.id, "MC_" + d.id, container);
  }

  // A copy of the Calming Buddy's hand with its own hand items, animators and sounds stripped.
  internal static HandItem BuddyHandFor(string id, string handName, Transform container) {
    // Returns null when no buddy hand was found.
    if (buddyHand == null) return null;
    GameObject go = UnityEngine.Object.Instantiate(buddyHand.gameObject, container);
    go.name = "Item_Hands_" + handName;
    // DestroyImmediate removes components at once, so the check and the AddComponent calls below
    // see the stripped object.
    foreach (HandItem h in go.GetComponents<HandItem>()) UnityEngine.Object.DestroyImmediate(h);
    foreach (Animator a in go.GetComponentsInChildren<Animator>(true)) UnityEngine.Object.DestroyImmediate(a);
    foreach (AudioSource s in go.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(s);
    if (go.GetComponent<ViewSway>() == null) go.AddComponent<ViewSway>();
    // The new HandItem starts with empty stat, module and cosmetic lists and fresh events.
    HandItem h2 = go.AddComponent<HandItem>();
    h2.canUseWhileHanging = true;
    h2.useSprintViewSway = true;
    h2.useStats = new List<string>();
    h2.interactionModules = new List<Item_InteractionModule>();
    h2.itemCosmetics = new List<Cosmetic_Item>();
    h2.simpleUseModules = new List<SimpleModule>();
    h2.firstGrabFlag = "";
    h2.firstGrabEvent = new UnityEvent();
    h2.itemUseEvent = new UnityEvent();
    MCHeldFX fx = go.AddComponent<MCHeldFX>();
    fx.id = id;
    // The held effect is pointed at the first sprite that is named Trinket_Sprite or uses a
    // Trinket_Buddy sprite. If there is none, itemPath stays unset.
    foreach (SpriteRenderer sr in go.GetComponentsInChildren<SpriteRenderer>(true)) {
      string spr = sr.sprite != null ? sr.sprite.name : "";
      if (sr.gameObject.name != "Trinket_Sprite" && !spr.StartsWith("Trinket_Buddy", StringComparison.OrdinalIgnoreCase)) continue;
      fx.itemPath = MCHeldFX.PathOf(sr.transform, go.transform);
      break;
    }
    return h2;
  }

  // -- Materials ---------------------------------------------------------------------

  const string LooseName = "hnr_textured";
  /// <summary>
  /// Keyed by texture. An entry whose material has been destroyed is rebuilt.
  /// </summary>
  static readonly Dictionary<Texture, Material> stageMats = new Dictionary<Texture, Material>();

  // The world material is a copy of the hammer's own; the cutout material is the renderer material that clips
  // its own alpha, preferring a "cutout" shader, then the plainest shader that has a cutoff and an albedo.
  static void FindMaterials(GameObject hammer) {
    // The first renderer with a material, in hierarchy order, supplies the world material;
    // Standard is the fallback.
    foreach (Renderer r in hammer.GetComponentsInChildren<Renderer>(true))
      if (r.sharedMaterial != null) {
        WorldMat = new Material(r.sharedMaterial) { name = "MC_World" };
        break;
      }
    if (WorldMat == null) WorldMat = new Material(Shader.Find("Standard"));
    // Both materials draw the atlas untiled. The colour is reset to white, emission to black and
    // shimmer to zero, wherever the shader has those properties.
    WorldMat.mainTexture = MCData.Atlas;
    WorldMat.mainTextureScale = Vector2.one;
    WorldMat.mainTextureOffset = Vector2.zero;
    if (WorldMat.HasProperty("_Color")) WorldMat.color = Color.white;
    if (WorldMat.HasProperty("_Emission")) WorldMat.SetTexture("_Emission", Texture2D.blackTexture);
    if (WorldMat.HasProperty("_Shimmer")) WorldMat.SetFloat("_Shimmer", 0f);
    Material found = null;
    int foundScore = -1;
    HashSet<string> kinds = new HashSet<string>();
    // Every loaded material with a cutoff and a main texture is a candidate. Each new shader name
    // is logged once, before the name filters.
    foreach (Material m in Resources.FindObjectsOfTypeAll<Material>()) {
      if (m == null || m.shader == null || !m.HasProperty("_Cutoff") || !m.HasProperty("_MainTex")) continue;
      string name = m.shader.name.ToLowerInvariant();
      if (kinds.Add(name)) Plugin.Log.LogInfo("[mc] alpha-clip shader candidate: " + m.shader.name + " (" + m.name + ")");
      if (name.Contains("ui") || name.Contains("particle") || name.Contains("sprite") || name.Contains("skybox")) continue;
      if (name.Contains("text") || name.Contains("font") || name.Contains("tmp") || name.Contains("hidden")) continue;
      // The score is 3 for cutout, 2 for foliage, grate or fence, 1 for standard or lit, else 0;
      // "custom/foliage lit" scores 2. Only a strictly higher score replaces the choice, so the
      // first among equals is kept.
      int score = name.Contains("cutout") ? 3 : name.Contains("foliage") || name.Contains("grate") || name.Contains("fence") ? 2 : name.Contains("standard") || name.Contains("lit") ? 1 : 0;
      if (score > foundScore) { found = m; foundScore = score; }
    }
    if (found != null) {
      CutoutMat = new Material(found) { name = "MC_Cutout" };
    } else {
      // Fallback: clone the world mat and set the transparent-cutout render state by hand.
      CutoutMat = new Material(WorldMat) { name = "MC_Cutout" };
    }
    CutoutMat.mainTexture = MCData.Atlas;
    CutoutMat.mainTextureScale = Vector2.one;
    CutoutMat.mainTextureOffset = Vector2.zero;
    if (CutoutMat.HasProperty("_Cutoff")) CutoutMat.SetFloat("_Cutoff", 0.5f);
    // When the shader is the built-in Standard, whether found or cloned, it is switched to
    // alpha-tested mode: one/zero blending, depth writes, the AlphaTest queue, and no gloss or
    // metal.
    if (CutoutMat.shader.name == "Standard") {
      CutoutMat.SetFloat("_Mode", 1);
      CutoutMat.SetOverrideTag("RenderType", "TransparentCutout");
      CutoutMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
      CutoutMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
      CutoutMat.SetInt("_ZWrite", 1);
      CutoutMat.EnableKeyword("_ALPHATEST_ON");
      CutoutMat.DisableKeyword("_ALPHABLEND_ON");
      CutoutMat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
      CutoutMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
      if (CutoutMat.HasProperty("_Glossiness")) CutoutMat.SetFloat("_Glossiness", 0f);
      if (CutoutMat.HasProperty("_Metallic")) CutoutMat.SetFloat("_Metallic", 0f);
    }
    if (CutoutMat.HasProperty("_Color")) CutoutMat.color = Color.white;
    Plugin.Log.LogInfo("[mc] world shader " + WorldMat.shader.name + ", cutout shader " + CutoutMat.shader.name);
  }

  // One material per texture: a clone of the cutout material when it is the stock "Standard", else a plain
  // "Standard" material.
  internal static Material StageMat(Texture tex) {
    // A null texture means the atlas.
    if (tex == null) tex = MCData.Atlas;
    if (!stageMats.TryGetValue(tex, out Material m) || m == null) {
      // CutoutMat is cloned only when it is Standard; otherwise a plain Standard material is made.
      m = CutoutMat.shader.name == "Standard" ? new Material(CutoutMat) : new Material(Shader.Find("Standard"));
      m.name = "MC_Stage";
      m.mainTexture = tex;
      m.mainTextureScale = Vector2.one;
      m.mainTextureOffset = Vector2.zero;
      stageMats[tex] = m;
    }
    return m;
  }

  /// <summary>
  /// Blocks whose textures need clipping get the shared cutout material; all others get the shared
  /// world material.
  /// </summary>
  internal static Material BlockMat(MCBlockDef b) { return MCData.NeedsCutout(b) ? CutoutMat : WorldMat; }

  /// <summary>
  /// Each call makes a new material, named so that DropLoose can tell it from the shared ones.
  /// </summary>
  internal static Material TexturedMat(Texture2D tex, bool cutout = false) { return new Material(cutout ? CutoutMat : WorldMat) { mainTexture = tex, name = LooseName }; }

  // Only materials made by TexturedMat are destroyed here.
  internal static void DropLoose(Material m) {
    if (m != null && m.name == LooseName) UnityEngine.Object.Destroy(m);
  }

  // -- Items -------------------------------------------------------------------------

  static void RegisterItem(MCItemDef d, GameObject hammer, CL_AssetManager.WKDatabaseHolder target, Transform container) {
    // The clone's name, Item_MC_<id>, becomes its prefab name and entity id, and idOfPrefab is
    // keyed on it below.
    GameObject go = UnityEngine.Object.Instantiate(hammer, container);
    go.name = Prefix + d.id;
    Item_Object obj = go.GetComponent<Item_Object>();
    Item item = obj.itemData;
    item.prefabName = go.name;
    item.itemAsset = obj;
    CL_Prop prop = go.GetComponent<CL_Prop>();
    if (prop != null) prop.entityPrefabID = go.name;
    item.allowCosmetics = false;
    item.itemName = d.name;
    // Tags and data are replaced, so none of the hammer's carry over; the data holds just the
    // count.
    item.itemTags = new List<string> { "mcitem" };
    item.data = new List<string>();
    SetCount(item, 1);
    // Blocks use forward as their up direction, flat items use back.
    item.upDirection = d.block ? Vector3.forward : Vector3.back;
    Texture2D icon = MCData.Icon(d.id);
    // A pixels-per-unit value of width × 4 makes the icon 0.25 units wide.
    if (icon != null) item.normalSprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f), icon.width * 4f);
    // The hammer's renderers stay but are disabled. Its colliders are removed at once, so only the
    // new box remains.
    foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
    foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
    GameObject body = Body(d);
    body.transform.SetParent(go.transform, false);
    body.layer = go.layer;
    Bounds bounds = new Bounds(Vector3.zero, Vector3.one * 0.3f);
    MeshFilter mf = body.GetComponent<MeshFilter>();
    if (mf != null && mf.sharedMesh != null) {
      Bounds mb = mf.sharedMesh.bounds;
      // Mesh bounds are moved into the root's space: the centre is rotated and scaled, the size
      // only scaled. A unit block mesh at 0.32 scale gives a 0.32 box; with no mesh, the 0.3
      // default stands.
      bounds = new Bounds(body.transform.localRotation * Vector3.Scale(mb.center, body.transform.localScale), Vector3.Scale(mb.size, body.transform.localScale));
    }
    BoxCollider box = go.AddComponent<BoxCollider>();
    box.center = bounds.center;
    // Each side of the box is at least 0.12.
    box.size = new Vector3(Mathf.Max(bounds.size.x, 0.12f), Mathf.Max(bounds.size.y, 0.12f), Mathf.Max(bounds.size.z, 0.12f));
    if (Shines.Contains(d.id)) Shine(go, body);
    GameObject label = new GameObject("MCCount");
    label.transform.SetParent(go.transform, false);
    // The count label floats 0.12 above the top of the collider bounds.
    label.transform.localPosition = new Vector3(0, bounds.max.y + 0.12f, 0);
    label.AddComponent<MCCountLabel>();
    HandItem hand = BuddyHand(d, container);
    if (hand != null) item.handItemAsset = hand;
    // Database and registry entries are written last, so an earlier throw leaves this id
    // unregistered.
    target.database.itemPrefabs.Add(go);
    prefabs[d.id] = obj;
    idOfPrefab[go.name] = d.id;
  }

  // -- Shine -------------------------------------------------------------------------

  // The money items shine like the platinum roach: its shimmer material and its sparkle particles.
  static readonly HashSet<string> Shines = new HashSet<string>() { "diamond", "gold_ingot", "gold_nugget" };
  /// <summary>
  /// Holds the material of the first MeshRenderer on the roach that has _Shimmer.
  /// </summary>
  static Material shineFrom;
  /// <summary>
  /// Holds a stripped copy of the roach, kept under the container as the template for Sparkle.
  /// </summary>
  static GameObject sparkles;

  static void FindShine(List<CL_AssetManager.WKDatabaseHolder> holders, Transform container) {
    GameObject roach = MinerPickaxe.FindItem(holders, "Denizen_Roach_Platinum");
    if (roach == null) {
      Plugin.Log.LogWarning("[mc] no platinum roach: diamonds will not shine");
      return;
    }
    foreach (Renderer r in roach.GetComponentsInChildren<MeshRenderer>(true))
      if (r.sharedMaterial != null && r.sharedMaterial.HasProperty("_Shimmer")) {
        shineFrom = r.sharedMaterial;
        break;
      }
    // Sparkles are built only when the roach root has a ParticleSystem.
    if (roach.GetComponent<ParticleSystem>() != null) {
      GameObject copy = UnityEngine.Object.Instantiate(roach, container);
      copy.name = "MC_Sparkles";
      // Children are removed back to front so the indices stay valid.
      for (int i = copy.transform.childCount - 1; i >= 0; i--)
        UnityEngine.Object.DestroyImmediate(copy.transform.GetChild(i).gameObject);
      // Several passes: a component another one requires can only go once its dependant is gone.
      for (int pass = 0; pass < 3; pass++)
        foreach (Component c in copy.GetComponents<Component>()) {
          if (c is Transform || c is ParticleSystem || c is ParticleSystemRenderer) continue;
          // A component that cannot be removed yet throws here and is tried again on a later pass.
          try { UnityEngine.Object.DestroyImmediate(c); } catch { }
        }
      sparkles = copy;
    }
    Plugin.Log.LogInfo(string.Format("[mc] the money roaches' shine: shimmer {0}, sparkles {1}", shineFrom != null, sparkles != null));
  }

  internal static void Shine(GameObject go, GameObject body) {
    MeshRenderer mr = body != null ? body.GetComponent<MeshRenderer>() : null;
    // The body's material is copied before shimmering, so shared materials such as WorldMat stay
    // plain. Sparkles are added even when no shimmer source was found.
    if (mr != null && mr.sharedMaterial != null && shineFrom != null) {
      Material m = new Material(mr.sharedMaterial) { name = mr.sharedMaterial.name + "_shine" };
      ShineMat(m);
      mr.sharedMaterial = m;
    }
    Sparkle(go);
  }

  internal static void ShineMat(Material m) {
    if (m != null && shineFrom != null) MinerPickaxe.Shimmer(m, shineFrom, null);
  }

  internal static void Sparkle(GameObject go) {
    if (sparkles == null || go == null) return;
    // Each call adds a new copy at the object's origin; only the copy's root takes the object's
    // layer.
    GameObject s = UnityEngine.Object.Instantiate(sparkles, go.transform, false);
    s.name = "Sparkles";
    s.transform.localPosition = Vector3.zero;
    s.transform.localRotation = Quaternion.identity;
    s.layer = go.layer;
  }

  // -- Bodies ------------------------------------------------------------------------

  // A block item shows its block's default state mesh; a flat item (or a block without state) its extruded icon.
  internal static GameObject Body(MCItemDef d) {
    // A block item uses the first block listed for it and that block's default state. Its mesh is
    // used unless the item is flat and has a flat texture. An item with neither gets an empty
    // body, and RegisterItem then falls back to its default bounds.
    GameObject go = new GameObject("MCBody");
    MeshFilter mf = go.AddComponent<MeshFilter>();
    MeshRenderer mr = go.AddComponent<MeshRenderer>();
    Texture2D flat = d.flat ? MCData.Flat(d.id) : null;
    MCState state = null;
    MCBlockDef block = null;
    if (d.block && MCData.BlocksOfItem.TryGetValue(d.id, out List<MCBlockDef> blocks) && blocks.Count > 0) {
      block = blocks[0];
      state = MCData.State(block, null);
    }
    if (state != null && (!d.flat || flat == null)) {
      mf.sharedMesh = MCData.BuildMesh(state.quads, true, 0);
      mr.sharedMaterial = BlockMat(block);
      go.transform.localScale = Vector3.one * BlockDropSize;
    } else if (flat != null) {
      mf.sharedMesh = MinerPickaxe.BuildVoxelMesh(flat, 0);
      mr.sharedMaterial = TexturedMat(flat, false);
      go.transform.localScale = Vector3.one * FlatSize;
    }
    return go;
  }
}
