// Stand-in for the host game's asset database contents (no counterpart in the game's API): the "base" database that
// CL_AssetManager holds, filled at start with the prefabs, trinkets, perks, gamemodes and levels the game ships, in
// their plainest form: an item is a GameObject with its Item_Object (its Item data: name, tags, worth) and, when it is
// held, a hand prefab with its HandItem kind; shooters carry their projectile and what it leaves behind.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public static class GameAssets
{
    public static WKAssetDatabase Base { get; private set; }

    static CL_AssetManager.WKDatabaseHolder holder;

    /// <summary>Makes the base database (anew, when the game starts over).</summary>
    public static void Build()
    {
        if (holder != null) CL_AssetManager.GetDatabases().Remove(holder);
        Base = ScriptableObject.CreateInstance<WKAssetDatabase>();
        Base.name = "WK_Base_Database";
        holder = new CL_AssetManager.WKDatabaseHolder { id = "base", database = Base };
        CL_AssetManager.AddDatabase(holder);

        // ---- tools and things to hold ----
        HandItem_Melee hammer = Hand<HandItem_Melee>("Item_Hands_Hammer");
        // the hand drawn holding it: palm and fingers under the hammer's sprite
        GameObject palm = Child(hammer.transform.Find("Sprite").gameObject, "Hand");
        palm.AddComponent<SpriteRenderer>().sprite = PlainSprite("Hand");
        Child(palm, "Fingers").AddComponent<SpriteRenderer>();
        // its sounds: the "hit" group's sets for a hold it hammers in, and for one it makes secure
        hammer.aud = hammer.gameObject.AddComponent<UT_AudioClipHandler>();
        var hits = new UT_AudioClipHandler.AudioGroup { name = "hit" };
        hits.audioSets.Add(new UT_AudioClipHandler.AudioSet { name = "hit-piton" });
        hits.audioSets.Add(new UT_AudioClipHandler.AudioSet { name = "hit-secure" });
        hammer.aud.groups.Add(hits);
        Item("Item_Hammer", "Hammer", 0, new[] { "hammer", "tool", "melee" }, hammer);
        GameObject rebarHold = Prefab("Item_Rebar_Handhold");
        rebarHold.AddComponent<CL_Handhold>();
        // the rod's box, through the point it struck: half in, half standing out back along the throw (-z)
        BoxCollider rod = rebarHold.AddComponent<BoxCollider>();
        rod.size = new Vector3(0.15f, 0.15f, 1.6f);
        HandItem_Shoot rebarHand = Shooter("Item_Hands_Rebar", Projectile<Projectile_ReturnRebar>("Projectile_Rebar", rebarHold));
        // the rod drawn in the hand, aimed while the button is held and thrown when it comes up
        rebarHand.transform.Find("Sprite").GetComponent<SpriteRenderer>().sprite = PlainSprite("Item_Hands_Rebar");
        rebarHand.shootOnStopUse = true;
        Item("Item_Rebar", "Rebar", 5, new[] { "rebar", "tool", "projectile" }, rebarHand);
        Item("Item_RebarRope", "Rope Rebar", 10, new[] { "rebar", "rope", "tool", "projectile" },
            Shooter("Item_Hands_RebarRope", Projectile<Projectile>("Projectile_RebarRope", RopeHit())));
        GameObject blast = Prefab("FX_Rebar_Explosion");
        blast.AddComponent<UT_Explosion>();
        Item("Item_Rebar_Explosive", "Explosive Rebar", 15, new[] { "rebar", "tool", "projectile", "explosive" },
            Shooter("Item_Hands_Rebar_Explosive", Projectile<Projectile>("Projectile_Rebar_Explosive", blast)));
        GameObject pitonHold = Prefab("Item_Piton_Handhold");
        pitonHold.AddComponent<ObjectTagger>().tags.Add("Handhold");
        pitonHold.AddComponent<CL_Handhold>();
        // the piton's box, through the point it went in: half in, half standing out along the wall's normal (+z)
        pitonHold.AddComponent<BoxCollider>().size = new Vector3(0.15f, 0.15f, 0.6f);
        GameObject pitonGeo = Child(pitonHold, "Item_Piton_Handhold_GEO");
        pitonGeo.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Item_Piton_Handhold_GEO" };
        pitonGeo.AddComponent<MeshRenderer>().sharedMaterial = Mat("Item_Piton");
        HandItem_Piton piton = Hand<HandItem_Piton>("Item_Hands_Piton");
        piton.pitonWorldObject = pitonHold;
        Item("Item_Piton", "Piton", 3, new[] { "piton", "tool" }, piton);
        HandItem_BlinkEye blink = Hand<HandItem_BlinkEye>("Item_Hands_BlinkEye");
        blink.eyeSprite = Child(blink.gameObject, "Eye").AddComponent<SpriteRenderer>();
        Item("Item_BlinkEye", "Blink Eye", 20, new[] { "artifact", "blinkeye" }, blink);
        HandItem flashlight = Hand<HandItem>("Item_Hands_Flashlight");
        Child(flashlight.gameObject, "FX_Flare").AddComponent<Light>();
        Item("Item_Flashlight", "Flashlight", 5, new[] { "flashlight", "tool", "light" }, flashlight);
        HandItem_Note note = Hand<HandItem_Note>("Item_Hands_Note");
        note.noteObject = Child(note.gameObject, "Note").AddComponent<SpriteRenderer>();
        Item("Item_Note_01", "Note", 0, new[] { "note", "paper" }, note);
        // a floppy held in the hand is put into the computer drive it is used on
        HandItem floppyHand = Hand<HandItem>("Item_Hands_Floppy");
        floppyHand.interactionModules.Add(new Item_InteractionModule
        {
            interactorName = "Insert", interactionTag = FloppyTag, interactData = "disk",
            interactionType = Item_InteractionModule.InteractionType.Deposit,
        });
        Item("Item_Floppy_T1", "Floppy Disk", 5, new[] { "floppy", "disk" }, floppyHand);
        Item("Item_Rubble", "Rubble", 0, new[] { "rubble", "junk" }, null);
        // a roach held in the hand is paid into what its deposit module's tag names
        HandItem roachHand = Hand<HandItem>("Item_Hands_Roach");
        roachHand.interactionModules.Add(new Item_InteractionModule
        {
            interactorName = "Deposit", interactionTag = RoachDepositTag, interactData = "1",
            interactionType = Item_InteractionModule.InteractionType.Deposit,
        });
        Item("Item_Roach", "Roach", 1, new[] { "roach", "currency" }, roachHand);
        HandItem_GrapplingHook hook = Hand<HandItem_GrapplingHook>("Item_Hands_GrapplingHook");
        hook.foodTags = new[] { "Flesh" };
        hook.lesserFoodTags = new[] { "Scrap" };
        hook.foodBlacklistTags = new[] { "Player" };
        Item("Item_GrapplingHook", "Barnacle Hook", 20, new[] { "tool", "hook" }, hook);

        // ---- food and buffs ----
        Item("Item_Food_Bar", "Food Bar", 5, new[] { "food" }, Buff<HandItem_Buff>("Item_Hands_Food_Bar", ("energized", 1f), ("roided", 0.5f)));
        GameObject eatenCan = Item("Item_Beans_Eaten", "Empty Can", 0, new[] { "junk", "can" }, null);
        HandItem_Food beans = Hand<HandItem_Food>("Item_Hands_Beans");
        beans.buff = Buffs("Item_Hands_Beans", ("energized", 0.5f));
        beans.useBuff = true;
        beans.healAmount = 5f;
        beans.gripAmountAdded = 10f;
        beans.usedObject = eatenCan.GetComponent<Item_Object>();
        Item("Item_Beans", "Beans", 5, new[] { "food", "beans" }, beans);
        Item("Item_Injector", "Injector", 10, new[] { "medical" }, Buff<HandItem_Buff>("Item_Hands_Injector", ("healing", 1f)));
        Item("Item_Pillbottle", "Pills", 10, new[] { "medical" }, Buff<HandItem_Buff>("Item_Hands_Pillbottle", ("pilled", 1f)));
        // the grub drawn in the fist: its body's sprites under its root, the fingers closed over it, animated
        HandItem_Buff_Grub grub = Buff<HandItem_Buff_Grub>("Item_Hands_SlugGrub", ("grubbed", 1f));
        Child(Child(grub.gameObject, "Slub_Root"), "Slub_Body").AddComponent<SpriteRenderer>();
        Child(grub.gameObject, "Slub_Fingers").AddComponent<SpriteRenderer>();
        grub.gameObject.AddComponent<Animator>();
        Item("Item_SlugGrub", "Slug Grub", 5, new[] { "food", "grub" }, grub);

        // ---- artifacts ----
        HandItem glove = Hand<HandItem>("Item_Hands_EVAGlove");
        Child(glove.gameObject, "Item_Hands_EVAGlove").AddComponent<SpriteRenderer>();
        GameObject eva = Item("Item_Artifact_EVAGlove", "E.V.A. Glove", 50, new[] { "artifact" }, glove);
        eva.AddComponent<MeshRenderer>();
        GameObject cube = Item("Item_Artifact_CraftCube", "Craft Cube", 50, new[] { "artifact" }, null);
        // Rho's stone, used from the hand as a buff item is
        Item("Item_RhoStone", "Rho Stone", 50, new[] { "artifact" }, Buff<HandItem_Buff>("Item_Hands_RhoStone"));

        // ---- trinkets (each an item and a trinket asset) ----
        var trinkets = ScriptableObject.CreateInstance<TrinketList>();
        foreach (string t in new[] { "Headlamp", "Helmet", "Chalk", "ClimbingShoes", "Carabiner", "CalmingBuddy", "MoonRock", "PhotoOfHome", "Nugget", "EmployeeID", "MassDamper" })
        {
            // the Calming Buddy is held in the hand, its plush drawn on the hand's trinket sprite
            HandItem held = null;
            if (t == "CalmingBuddy")
            {
                held = Hand<HandItem>("Item_Hands_CalmingBuddy");
                Child(held.gameObject, "Trinket_Sprite").AddComponent<SpriteRenderer>();
            }
            Item("Item_Trinket_" + t, t, 25, new[] { "trinket" }, held);
            var trinket = ScriptableObject.CreateInstance<Trinket>();
            trinket.name = "Trinket_" + t;
            trinket.title = t;
            trinket.icon = Icon("Trinket_" + t + "_Icon");
            trinket.cost = 1;
            Base.trinketAssets.Add(trinket);
            trinkets.trinkets.Add(trinket);
        }
        var binding = ScriptableObject.CreateInstance<Trinket>();
        binding.name = "Trinket_Binding_Frailty";
        binding.title = "Frailty";
        binding.isBinding = true;
        binding.cost = -1;
        binding.scoreBonus = 100f;
        binding.scoreMultiplierBonus = 1.25f;
        Base.trinketAssets.Add(binding);
        trinkets.trinkets.Add(binding);

        // ---- perks ----
        foreach (string p in new[] { "Perk_Stamina", "Perk_Strength", "Perk_Lucky", "Perk_Binding_Frailty" })
        {
            var perk = ScriptableObject.CreateInstance<Perk>();
            perk.name = p;
            perk.id = p;
            perk.title = p.Substring(5).Replace('_', ' ');
            Base.perkAssets.Add(perk);
        }

        // ---- creatures ----
        GameObject roach = Prefab("Denizen_Roach_Platinum");
        roach.AddComponent<DEN_Roach>().entityPrefabID = "Denizen_Roach_Platinum";
        roach.AddComponent<MeshRenderer>();
        Base.itemPrefabs.Add(roach);
        Entity<DEN_Roach>("Denizen_Roach");
        Entity<DEN_Bloodbug>("Denizen_Bloodbug");
        Barnacle();
        DEN_Face face = Entity<DEN_Face>("Denizen_Face");
        face.movementModule = face.gameObject.AddComponent<DenizenMovement_SteeringVehicle>();
        face.movementModule.blockMask = LayerMask.GetMask("Default");   // the levels' layer, not the player's
        Entity<DEN_Gasbag>("Denizen_Gasbag");
        Entity<DEN_SlugGrub>("Denizen_SlugGrub");

        // ---- levels ----
        // Each level's first standing place is (0, 1, 0), facing +z, the eyes 1.6 above it; the run's levels follow
        // one another along +x, so the way on is clear along x with z = 0. The first has a wall on the left, in reach.
        GameObject safe = Level("M1_Silos_SafeArea_01", true);
        Box(safe, "Wall", new Vector3(-2.1f, 2.5f, 0f), new Vector3(0.4f, 5f, 6f));
        Radio(safe, new Vector3(0f, 2.6f, -1.5f));
        // two small wooden crates stacked ahead on the right, that a few blows break
        CL_Prop crate = Prop("Prop_Crate_Small", new Vector3(0.8f, 0.8f, 0.8f));
        crate.health = crate.maxHealth = 2f;
        foreach (float y in new[] { 1.6f, 2.4f })
            Place(safe, crate.gameObject, new Vector3(1f, y, 1.5f));
        GameObject storage = Level("M1_Silos_Storage_01", false);
        Computer(storage, "STORAGE-01", new Vector3(-3f, 2.6f, 1.5f));
        Trader(storage, new Vector3(0f, 1f, 2.5f));
        Vending(storage, new Vector3(-2f, 2.6f, -1.5f));
        Deposit(storage, new Vector3(0f, 2.6f, -1.5f));
        Bazaar(storage, new Vector3(-1.5f, 0f, 1.5f));
        Blow(storage, new Vector3(4f, 2f, 0f), 10f, "nonlethal");
        GameObject transit = Level("M4_Abyss_Transit_03", false);
        // Rho's altar a few steps ahead of where the level is entered, its mouth a box the player can drop into
        GameObject altarAt = Child(transit, "ENV_RhoAltar");
        altarAt.transform.localPosition = new Vector3(0f, 0f, 6f);
        ENV_RhoAltar altar = altarAt.AddComponent<ENV_RhoAltar>();
        altar.sacrifices.Add(new ENV_RhoAltar.SacrificeTag { name = "tool", itemTag = "tool", value = 1 });
        altar.zone = altarAt.AddComponent<BoxCollider>();
        altar.zone.isTrigger = true;
        altar.zone.center = new Vector3(0f, 2f, 0f);
        altar.zone.size = new Vector3(2f, 2f, 2f);
        Prison(Level("Campaign_Interlude_Abyss_To_Nest_01_Prison", false));
        GameObject interlude = Level("Campaign_Interlude_Abyss_To_Nest_01_SafeArea", true);
        // a lower floor a step down behind the ground, its top at the level's own height, where the maze's floppy is laid
        Box(interlude, "Floor_Lower", new Vector3(-12.5f, -0.5f, -40f), new Vector3(25f, 1f, 30f));

        // ---- gamemodes ----
        Gamemode("GM_Campaign", "Campaign", trinkets, "M1_Silos_SafeArea_01", "M1_Silos_Storage_01", "M4_Abyss_Transit_03",
            "Campaign_Interlude_Abyss_To_Nest_01_SafeArea");
        Gamemode("GM_Endless", "Endless", trinkets, "M1_Silos_Storage_01").competitive = true;
        M_Gamemode tester = Gamemode("GM_Level_Tester", "Level Tester", trinkets, "M1_Silos_Storage_01");
        tester.devOnly = true;
    }

    /// <summary>A new prefab: an asset object, in no scene.</summary>
    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        EngineHost.MakePrefab(go);
        return go;
    }

    /// <summary>A blank sprite of that name.</summary>
    public static Sprite PlainSprite(string name)
    {
        Sprite sp = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f);
        sp.name = name;
        return sp;
    }

    /// <summary>A trinket's icon: a plain opaque 16x16 picture of that name (its art doesn't ship).</summary>
    static Sprite Icon(string name)
    {
        var tex = new Texture2D(16, 16) { name = name };
        var px = new Color[16 * 16];
        for (int i = 0; i < px.Length; i++) px[i] = Color.white;
        tex.SetPixels(px);
        tex.Apply();
        Sprite sp = Sprite.Create(tex, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 100f);
        sp.name = name;
        return sp;
    }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    static GameObject Item(string name, string itemName, int worth, string[] tags, HandItem hand)
    {
        GameObject go = Prefab(name);
        go.AddComponent<BoxCollider>();
        // a loose item is a body that can be thrown and fall
        go.AddComponent<Rigidbody>();
        Item_Object obj = go.AddComponent<Item_Object>();
        obj.entityPrefabID = name;
        obj.itemData = new Item
        {
            prefabName = name,
            itemName = itemName,
            itemTags = new List<string>(tags),
            itemAsset = obj,
            handItemAsset = hand,
            worth = worth,
        };
        if (hand != null) hand.item = obj.itemData;
        Base.itemPrefabs.Add(go);
        return go;
    }

    static T Hand<T>(string name) where T : HandItem
    {
        GameObject go = Prefab(name);
        Child(go, "Sprite").AddComponent<SpriteRenderer>();
        return go.AddComponent<T>();
    }

    static HandItem_Shoot Shooter(string name, GameObject projectile)
    {
        HandItem_Shoot shoot = Hand<HandItem_Shoot>(name);
        shoot.projectile = projectile;
        return shoot;
    }

    static GameObject Projectile<T>(string name, GameObject hitEffect) where T : Projectile
    {
        GameObject go = Prefab(name);
        go.AddComponent<T>().hitEffect = hitEffect;
        return go;
    }

    /// <summary>What a rope rebar leaves: its rebar handhold with the placed rope (its holds under the mesh root).</summary>
    static GameObject RopeHit()
    {
        GameObject hit = Prefab("Item_RebarRope_Handhold");
        hit.AddComponent<CL_Handhold>();
        GameObject placement = Child(hit, "Item_Rope_Placement");
        ENV_Rope rope = placement.AddComponent<ENV_Rope>();
        rope.meshRoot = Child(placement, "RopeMesh");
        for (int i = 0; i < 8; i++)
        {
            GameObject h = Child(rope.meshRoot, "RopeHold_" + i);
            h.transform.localPosition = Vector3.down * rope.nodeDistance * 2f * i;
            h.AddComponent<CL_Handhold_Rope>();
        }
        return hit;
    }

    static T Buff<T>(string name, params (string id, float amount)[] buffs) where T : HandItem_Buff
    {
        T hand = Hand<T>(name);
        hand.buff = Buffs(name, buffs);
        return hand;
    }

    static BuffContainer Buffs(string name, params (string id, float amount)[] buffs)
    {
        var c = new BuffContainer { id = name, buffs = new List<BuffContainer.Buff>() };
        foreach ((string id, float amount) in buffs)
            c.buffs.Add(new BuffContainer.Buff { id = id, maxAmount = amount });
        return c;
    }

    static T Entity<T>(string name) where T : GameEntity
    {
        GameObject go = Prefab(name);
        T e = go.AddComponent<T>();
        e.entityPrefabID = name;
        // its body, what strikes it hits
        go.AddComponent<BoxCollider>();
        Base.entityPrefabs.Add(go);
        return e;
    }

    /// <summary>The small barnacle: its sounds, and the tongue interface with one tongue (a root and its mesh). The mesh
    /// runs along z from the root, 0 to 1, stretched to the tip; its box is what a blow lands on, a damageable part that a
    /// charged blow cuts.</summary>
    static void Barnacle()
    {
        DEN_Barnacle b = Entity<DEN_Barnacle>("Denizen_Barnacle_Small");
        b.clipHandler = b.gameObject.AddComponent<UT_AudioClipHandler>();
        Barnacle_Tongue_Interface_Module_Basic tongues = Child(b.gameObject, "Tongue_Interface").AddComponent<Barnacle_Tongue_Interface_Module_Basic>();
        GameObject tongue = Child(tongues.gameObject, "Tongue");
        GameObject mesh = Child(tongue, "Tongue_Mesh");
        mesh.AddComponent<MeshRenderer>().sharedMaterial = Mat("Tongue");
        BoxCollider box = mesh.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0f, 0.5f);
        box.size = new Vector3(0.2f, 0.2f, 1f);
        UT_Damage hurt = mesh.AddComponent<UT_Damage>();
        hurt.health = hurt.maxHealth = 3f;
        mesh.AddComponent<ObjectTagger>().tags.Add("Damageable");
        tongues.tongues.Add(new Barnacle_Tongue_Interface_Module_Basic.Tongue { tongue = tongue.transform });
        b.tongueInterface = tongues;
    }

    /// <summary>The tag of what takes roaches (vending machine slots, the roach deposit).</summary>
    public const string RoachDepositTag = "RoachDeposit";
    public const string FloppyTag = "FloppyInserter";

    /// <summary>A solid box in a level.</summary>
    static GameObject Box(GameObject level, string name, Vector3 center, Vector3 size)
    {
        GameObject go = Child(level, name);
        go.transform.localPosition = center;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    /// <summary>A material with a main texture of that name (the texture a prop is painted with).</summary>
    static Material Mat(string texture)
    {
        var m = new Material(Shader.Find("Standard"));
        m.name = texture;
        m.mainTexture = new Texture2D(1, 1) { name = texture };
        return m;
    }

    /// <summary>A radio prop: its button switches it on and off; it has one (silent) song.</summary>
    static void Radio(GameObject level, Vector3 at)
    {
        GameObject go = Prop("Prop_Radio", new Vector3(0.4f, 0.3f, 0.2f)).gameObject;
        go.AddComponent<AudioSource>();
        ENV_Radio radio = go.AddComponent<ENV_Radio>();
        radio.songs = new[] { AudioClip.Create("Radio_Song", 44100 * 3, 1, 44100, false) };
        go.AddComponent<CL_Button>().activeEvent.AddPersistentListener(radio, nameof(ENV_Radio.Toggle));
        Place(level, go, at);
    }

    /// <summary>A prop's prefab, a box of that size, among the database's entities (a save makes it again by its id).</summary>
    static CL_Prop Prop(string name, Vector3 size)
    {
        GameObject go = Prefab(name);
        go.AddComponent<BoxCollider>().size = size;
        CL_Prop prop = go.AddComponent<CL_Prop>();
        prop.entityPrefabID = name;
        Base.entityPrefabs.Add(go);
        return prop;
    }

    /// <summary>A copy of a prefab in a level, at that place.</summary>
    static void Place(GameObject level, GameObject prefab, Vector3 at)
    {
        GameObject go = UnityEngine.Object.Instantiate(prefab, level.transform);
        go.name = prefab.name;
        go.transform.localPosition = at;
    }

    /// <summary>A roach slot, tagged as the roach deposit module's tag.</summary>
    static ENV_VendingMachine_Slot Slot(GameObject parent, Vector3 at)
    {
        GameObject go = Box(parent, "Slot", at, new Vector3(0.3f, 0.3f, 0.3f));
        go.AddComponent<ObjectTagger>().tags.Add(RoachDepositTag);
        return go.AddComponent<ENV_VendingMachine_Slot>();
    }

    /// <summary>A vending machine: a food bar for 5 roaches, paid in at its slot.</summary>
    static void Vending(GameObject level, Vector3 at)
    {
        GameObject go = Child(level, "Prop_VendingMachine");
        go.transform.localPosition = at;
        go.AddComponent<MeshRenderer>().sharedMaterial = Mat("Prop_VendingMachine");
        ENV_VendingMachine vm = go.AddComponent<ENV_VendingMachine>();
        vm.slots.Add(new ENV_VendingMachine.Slot { item = Base.itemPrefabs.Find(p => p.name == "Item_Food_Bar"), price = 5 });
        Slot(go, new Vector3(0.5f, 0f, 0f)).vendingMachine = vm;
    }

    /// <summary>The roach deposit: its slot takes roaches.</summary>
    static void Deposit(GameObject level, Vector3 at)
    {
        GameObject go = Child(level, "Prop_RoachDeposit_01");
        go.transform.localPosition = at;
        go.AddComponent<MeshRenderer>().sharedMaterial = Mat("Prop_RoachDeposit_01");
        Slot(go, Vector3.zero);
    }

    /// <summary>The bazaar's entrance: a manhole hatch whose access button opens the way down into a chamber.</summary>
    static void Bazaar(GameObject level, Vector3 at)
    {
        GameObject entrance = Child(level, "ENV_Bazaar_Entrance");
        entrance.transform.localPosition = at;
        GameObject hatch = Child(entrance, "Prop_ManholeHatch_01");
        var mesh = new Mesh { name = "Hatch" };
        mesh.bounds = new Bounds(Vector3.zero, new Vector3(1.2f, 0.1f, 1.2f));
        hatch.AddComponent<MeshFilter>().sharedMesh = mesh;
        hatch.AddComponent<MeshRenderer>().sharedMaterial = Mat("Prop_ManholeHatch_01");
        UT_ChamberLoader lid = Child(hatch, "Lid").AddComponent<UT_ChamberLoader>();
        lid.hideWorldOnLoad = true;
        GameObject button = Box(hatch, "Access_Button", new Vector3(0f, 2.6f, 0f), new Vector3(0.2f, 0.2f, 0.2f));
        button.AddComponent<ObjectTagger>().tags.Add("Button");
        button.AddComponent<CL_Button>().activeEvent.AddPersistentListener(lid, nameof(UT_ChamberLoader.EnterChamber));

        GameObject room = Prefab("Chamber_Bazaar");
        M_Chamber chamber = room.AddComponent<M_Chamber>();
        chamber.playerSpawn = Child(room, "Player Spawn").transform;
        chamber.playerSpawn.localPosition = Vector3.up;
        lid.chambers.Add(chamber);
    }

    /// <summary>The roach trader, and one of its wares on show, unpaid until bought.</summary>
    static void Trader(GameObject level, Vector3 at)
    {
        Child(level, "ENV_RoachTrader").AddComponent<ENV_RoachTrader>().transform.localPosition = at;
        GameObject ware = UnityEngine.Object.Instantiate(Base.itemPrefabs.Find(p => p.name == "Item_Beans"), level.transform);
        ware.name = "Item_Beans";
        ware.transform.localPosition = new Vector3(0f, 2.6f, 1.2f);
        ware.GetComponent<Item_Object>().itemData.itemTags.Add("unpurchased");
    }

    /// <summary>A scripted blow: walking into the zone deals it.</summary>
    static void Blow(GameObject level, Vector3 at, float amount, string type)
    {
        GameObject go = Box(level, "Trigger_Blow", at, new Vector3(2f, 4f, 1f));
        go.GetComponent<BoxCollider>().isTrigger = true;
        UT_DamagePlayer blow = go.AddComponent<UT_DamagePlayer>();
        blow.type = type;
        go.AddComponent<UT_TriggerZone>().triggerEvent.AddPersistentListener(blow, nameof(UT_DamagePlayer.DamagePlayer), amount);
    }

    /// <summary>The Mother's prison: her, at the end of the room, with her trade spot, her voice, the sequence's
    /// suppressor and greetings, the field disabler's counter, the goo's trigger group and the room's trigger.</summary>
    static void Prison(GameObject level)
    {
        GameObject seq = Child(level, "I4_Sequence_Root");
        seq.AddComponent<Animator>();
        GameObject root = Child(seq, "Mother_Root");
        Child(root, "Psychic Supressor");
        Child(seq, "Sequence_Greetings");
        GameObject her = Child(root, "Denizen_Mother");
        her.transform.localPosition = new Vector3(0f, 0f, 12f);
        DEN_Mother mother = her.AddComponent<DEN_Mother>();
        mother.tradeSpot = Child(her, "TradeSpot").transform;
        mother.tradeSpot.localPosition = new Vector3(0f, 1f, -3f);
        mother.psychicCommunicator = Child(her, "Psychic-Final").AddComponent<UT_PsychicCommunicator>();
        Box(level, "Floor", new Vector3(0f, 0.5f, 6f), new Vector3(6f, 1f, 16f));
        GameObject scripting = Child(level, "Scripting");
        Child(Child(scripting, "Field Scripting"), "Utility_Field_Disabler").AddComponent<UT_Counter>().target = 3;
        Child(scripting, "Trigger Group - Goo Lower - Main Chamber - Mother Lines");
        GameObject intro = Box(level, "Trigger-Mother-IntroRoom", new Vector3(0f, 2f, 6f), new Vector3(6f, 4f, 1f));
        intro.GetComponent<BoxCollider>().isTrigger = true;
        intro.AddComponent<UT_TriggerZone>();
    }

    static GameObject Level(string id, bool safe)
    {
        GameObject go = Prefab(id);
        M_Level level = go.AddComponent<M_Level>();
        level.levelID = id;
        level.safeArea = safe;
        level.region = ScriptableObject.CreateInstance<M_Region>();
        level.region.regionName = id.StartsWith("M4") ? "Abyss" : "Silos";
        level.region.name = "Region_" + level.region.regionName;
        // the ground, its top at the standing places' height, as wide as the levels' spacing
        Box(go, "Floor", new Vector3(0f, 0.5f, 0f), new Vector3(50f, 1f, 50f));
        Base.levelAssets.Add(new M_Level.LevelAssetHolder { id = id, level = level });
        return go;
    }

    /// <summary>A computer in a level, facing -z to be used from in front: its world interface and lever, its OS with
    /// a filesystem (the desktop folder and the default file kinds), a message box manager and its sounds, and its
    /// screen on its front showing the OS's render texture. The OS is a canvas over the whole screen, shown while the
    /// computer is in use: the save page on the left half, the perk page on the right (made when the computer is
    /// used), the message boxes over them, and the exit button in the top right corner.</summary>
    static void Computer(GameObject level, string id, Vector3 at)
    {
        GameObject pc = Box(level, "Computer_" + id, at, new Vector3(1f, 0.8f, 0.2f));
        OS_Computer_Interface ci = pc.AddComponent<OS_Computer_Interface>();
        ci.computerID = id;
        ci.lever = Child(pc, "Lever").AddComponent<CL_ToggleButton>();
        // its floppy drive on its front: a disk used on the computer from the hand goes in
        Child(pc, "ENV_FloppyInserter").transform.localPosition = new Vector3(0.3f, -0.3f, -0.1f);
        pc.AddComponent<ObjectTagger>().tags.Add(FloppyTag);
        var screen = new GameObject("OS", typeof(RectTransform));
        screen.transform.SetParent(pc.transform, false);
        Canvas canvas = screen.AddComponent<Canvas>();
        canvas.enabled = false;
        screen.AddComponent<UnityEngine.UI.GraphicRaycaster>();
        screen.AddComponent<UT_AudioClipHandler>();
        OS_Filesystem fs = Child(screen, "Filesystem").AddComponent<OS_Filesystem>();
        foreach ((OS_Filesystem.FileInfo.fileType type, string name) in new[]
        {
            (OS_Filesystem.FileInfo.fileType.FOLDER, "Folder"), (OS_Filesystem.FileInfo.fileType.NOTEPAD_TXT, "Text File"), (OS_Filesystem.FileInfo.fileType.TEXT_FILE, "Document"),
            (OS_Filesystem.FileInfo.fileType.EXE, "Program"), (OS_Filesystem.FileInfo.fileType.IMAGE, "Image"),
        })
            fs.defaultFiletypes.Add(new OS_Filesystem.FileInfoDefault { name = name, info = new OS_Filesystem.FileInfo { type = type, name = name } });
        fs.icons.Add(new OS_Filesystem.IconEntry { name = "disk" });
        fs.icons.Add(new OS_Filesystem.IconEntry { name = "folder" });
        GameObject desktop = OS_Manager.Part(screen, "Desktop", 0f, 0f, 1f, 1f);
        fs.desktop = desktop.AddComponent<OS_File>();
        fs.desktop.fileInfo = new OS_Filesystem.FileInfo { type = OS_Filesystem.FileInfo.fileType.FOLDER, name = "Desktop", children = new List<OS_Filesystem.FileInfo>() };
        OS_Manager os = screen.AddComponent<OS_Manager>();
        os.canvas = canvas;
        // its screen in the world: the OS drawn into its render texture, which the screen's material shows
        os.renderTexture = new RenderTexture(640, 480, 24) { name = "RT_Computer_" + id };
        os.renderTexture.Create();
        GameObject face = Child(pc, "Screen");
        face.transform.localPosition = new Vector3(0f, 0.1f, -0.11f);
        face.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Computer_Screen", mainTexture = os.renderTexture };
        os.filesystem = fs;
        os.worldInterface = ci;
        fs.desktop.os = os;
        ci.computer = os;
        os.windows.Add(SavePage(screen, os));
        GameObject perks = OS_Manager.Part(screen, "Perks", 0.5f, 0f, 1f, 1f);
        perks.AddComponent<OS_Window>().Initialize(os, "perks", null);
        perks.AddComponent<App_PerkPage>().iconParent = OS_Manager.Part(perks, "Icons", 0f, 0f, 1f, 1f).transform;
        perks.SetActive(false);
        os.windows.Add(perks.GetComponent<OS_Window>());
        os.messageManager = OS_Manager.Part(screen, "Messages", 0f, 0f, 1f, 1f).AddComponent<Message_Manager>();
        // the document reader a file other than a folder opens in: a save window with its description as the text
        os.documentWindow = SaveWindow("App_DocumentReader");
        os.documentWindow.AddComponent<App_DocumentReader>().text = os.documentWindow.transform.Find("Contents/Description").GetComponent<TMPro.TMP_Text>();
        os.exitButton = CloseButton(screen, "Exit", 0.95f, 0.95f, ci, nameof(OS_Computer_Interface.DeactivateComputer));
        os.exitButton.gameObject.AddComponent<UI_CloseButtonOnBack>();
    }

    /// <summary>A button in the top right corner of a screen part, from (x, y) of its rect on, calling the target's method.</summary>
    static Button CloseButton(GameObject parent, string name, float x, float y, UnityEngine.Object target, string method)
    {
        GameObject go = OS_Manager.Part(parent, name, x, y, 1f, 1f);
        go.AddComponent<Image>();
        Button b = go.AddComponent<Button>();
        b.onClick.AddPersistentListener(target, method);
        return b;
    }

    /// <summary>The save terminal's page, open on the computer: the brain picture, the floppy label, the backup
    /// option (mid-page), and the windows its backup opens (a caution to read, the scan, the scan's end).</summary>
    static OS_Window SavePage(GameObject screen, OS_Manager os)
    {
        GameObject page = OS_Manager.Part(screen, "Save", 0f, 0f, 0.5f, 1f);
        OS_Window window = page.AddComponent<OS_Window>();
        window.Initialize(os, "save", null);
        App_SavePage save = page.AddComponent<App_SavePage>();
        GameObject contents = OS_Manager.Part(page, "Contents", 0f, 0f, 1f, 1f);
        OS_Manager.Part(OS_Manager.Part(contents, "Background", 0f, 0f, 1f, 1f), "Brain", 0.3f, 0.6f, 0.7f, 0.85f).AddComponent<Image>();
        GameObject options = OS_Manager.Part(OS_Manager.Part(contents, "Main Screen", 0f, 0f, 1f, 1f), "Options", 0f, 0f, 1f, 1f);
        GameObject backup = OS_Manager.Part(options, "Prepare Backup", 0.25f, 0.45f, 0.75f, 0.55f);
        backup.AddComponent<Image>();
        backup.AddComponent<Button>();
        OS_Manager.Part(backup, "Text", 0f, 0f, 1f, 1f).AddComponent<TMPro.TextMeshProUGUI>();
        save.floppyText = OS_Manager.Part(contents, "Floppy", 0.05f, 0.9f, 0.95f, 0.97f).AddComponent<TMPro.TextMeshProUGUI>();
        save.fulfillmentWindow = SaveWindow("Save_Caution");
        save.scanWindow = SaveWindow("Save_Scan");
        save.scanFinishWindow = SaveWindow("Save_ScanFinish");
        return window;
    }

    /// <summary>A window the save page opens, 768x432 mid-screen: its title, its text, and its close button.</summary>
    static GameObject SaveWindow(string name)
    {
        var w = new GameObject(name, typeof(RectTransform));
        EngineHost.MakePrefab(w);
        ((RectTransform)w.transform).sizeDelta = new Vector2(768f, 432f);
        w.AddComponent<Image>();
        OS_Window window = w.AddComponent<OS_Window>();
        GameObject contents = OS_Manager.Part(w, "Contents", 0f, 0f, 1f, 1f);
        OS_Manager.Part(contents, "Title", 0.05f, 0.8f, 0.85f, 0.95f).AddComponent<TMPro.TextMeshProUGUI>();
        OS_Manager.Part(contents, "Description", 0.05f, 0.1f, 0.95f, 0.75f).AddComponent<TMPro.TextMeshProUGUI>();
        CloseButton(w, "Close", 0.9f, 0.85f, window, nameof(OS_Window.Close));
        return w;
    }

    static M_Gamemode Gamemode(string assetName, string name, TrinketList trinkets, params string[] levels)
    {
        var g = ScriptableObject.CreateInstance<M_Gamemode>();
        g.name = assetName;
        g.gamemodeName = name;
        g.gamemodeScene = GameHost.GameScene;
        g.availableTrinkets = trinkets;
        g.levels = new List<string>(levels);
        Base.gamemodeAssets.Add(g);
        return g;
    }
}
