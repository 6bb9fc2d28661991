// Stand-in for the host game's asset database contents (no counterpart in the game's API): the "base" database that
// CL_AssetManager holds, filled at start with the prefabs, trinkets, perks, gamemodes and levels the game ships, in
// their plainest form: an item is a GameObject with its Item_Object (its Item data: name, tags, worth) and, when it is
// held, a hand prefab with its HandItem kind; shooters carry their projectile and what it leaves behind.
using System;
using System.Collections.Generic;
using UnityEngine;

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
        palm.AddComponent<SpriteRenderer>();
        Child(palm, "Fingers").AddComponent<SpriteRenderer>();
        Item("Item_Hammer", "Hammer", 0, new[] { "hammer", "tool", "melee" }, hammer);
        GameObject rebarHold = Prefab("Item_Rebar_Handhold");
        rebarHold.AddComponent<CL_Handhold>();
        // the rod's box, through the point it struck: half in, half standing out back along the throw (-z)
        BoxCollider rod = rebarHold.AddComponent<BoxCollider>();
        rod.size = new Vector3(0.15f, 0.15f, 1.6f);
        Item("Item_Rebar", "Rebar", 5, new[] { "rebar", "tool", "projectile" },
            Shooter("Item_Hands_Rebar", Projectile<Projectile_ReturnRebar>("Projectile_Rebar", rebarHold)));
        Item("Item_RebarRope", "Rope Rebar", 10, new[] { "rebar", "rope", "tool", "projectile" },
            Shooter("Item_Hands_RebarRope", Projectile<Projectile>("Projectile_RebarRope", RopeHit())));
        GameObject blast = Prefab("FX_Rebar_Explosion");
        blast.AddComponent<UT_Explosion>();
        Item("Item_Rebar_Explosive", "Explosive Rebar", 15, new[] { "rebar", "tool", "projectile", "explosive" },
            Shooter("Item_Hands_Rebar_Explosive", Projectile<Projectile>("Projectile_Rebar_Explosive", blast)));
        GameObject pitonHold = Prefab("Item_Piton_Handhold_GEO");
        pitonHold.AddComponent<CL_Handhold>();
        HandItem_Piton piton = Hand<HandItem_Piton>("Item_Hands_Piton");
        piton.pitonWorldObject = pitonHold;
        Item("Item_Piton", "Piton", 3, new[] { "piton", "tool" }, piton);
        Item("Item_BlinkEye", "Blink Eye", 20, new[] { "artifact", "blinkeye" }, Hand<HandItem_BlinkEye>("Item_Hands_BlinkEye"));
        HandItem flashlight = Hand<HandItem>("Item_Hands_Flashlight");
        Child(flashlight.gameObject, "FX_Flare").AddComponent<Light>();
        Item("Item_Flashlight", "Flashlight", 5, new[] { "flashlight", "tool", "light" }, flashlight);
        HandItem_Note note = Hand<HandItem_Note>("Item_Hands_Note");
        note.noteObject = Child(note.gameObject, "Note").AddComponent<SpriteRenderer>();
        Item("Item_Note_01", "Note", 0, new[] { "note", "paper" }, note);
        Item("Item_Floppy_T1", "Floppy Disk", 5, new[] { "floppy", "disk" }, Hand<HandItem>("Item_Hands_Floppy"));
        Item("Item_Rubble", "Rubble", 0, new[] { "rubble", "junk" }, null);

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
        Entity<DEN_Barnacle>("Denizen_Barnacle_Small");
        Entity<DEN_Gasbag>("Denizen_Gasbag");
        Entity<DEN_SlugGrub>("Denizen_SlugGrub");

        // ---- levels ----
        Level("M1_Silos_SafeArea_01", true);
        GameObject storage = Level("M1_Silos_Storage_01", false);
        Computer(storage, "STORAGE-01");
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

        // ---- gamemodes ----
        Gamemode("GM_Campaign", "Campaign", trinkets, "M1_Silos_SafeArea_01", "M1_Silos_Storage_01", "M4_Abyss_Transit_03");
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

    static void Entity<T>(string name) where T : GameEntity
    {
        GameObject go = Prefab(name);
        go.AddComponent<T>().entityPrefabID = name;
        // its body, what strikes it hits
        go.AddComponent<BoxCollider>();
        Base.entityPrefabs.Add(go);
    }

    static GameObject Level(string id, bool safe)
    {
        GameObject go = Prefab(id);
        M_Level level = go.AddComponent<M_Level>();
        level.levelID = id;
        level.safeArea = safe;
        level.region = ScriptableObject.CreateInstance<M_Region>();
        level.region.regionName = id.StartsWith("M4") ? "Abyss" : "Silos";
        Base.levelAssets.Add(new M_Level.LevelAssetHolder { id = id, level = level });
        return go;
    }

    /// <summary>A computer in a level: its world interface and lever, its OS with a filesystem (the desktop folder
    /// and the default file kinds), a message box manager and its sounds.</summary>
    static void Computer(GameObject level, string id)
    {
        GameObject pc = Child(level, "Computer_" + id);
        OS_Computer_Interface ci = pc.AddComponent<OS_Computer_Interface>();
        ci.computerID = id;
        ci.lever = Child(pc, "Lever").AddComponent<CL_ToggleButton>();
        GameObject screen = Child(pc, "OS");
        screen.AddComponent<UT_AudioClipHandler>();
        Child(screen, "Messages").AddComponent<Message_Manager>();
        OS_Filesystem fs = Child(screen, "Filesystem").AddComponent<OS_Filesystem>();
        foreach ((OS_Filesystem.FileInfo.fileType type, string name) in new[]
        {
            (OS_Filesystem.FileInfo.fileType.FOLDER, "Folder"), (OS_Filesystem.FileInfo.fileType.NOTEPAD_TXT, "Text File"), (OS_Filesystem.FileInfo.fileType.TEXT_FILE, "Document"),
            (OS_Filesystem.FileInfo.fileType.EXE, "Program"), (OS_Filesystem.FileInfo.fileType.IMAGE, "Image"),
        })
            fs.defaultFiletypes.Add(new OS_Filesystem.FileInfoDefault { name = name, info = new OS_Filesystem.FileInfo { type = type, name = name } });
        fs.icons.Add(new OS_Filesystem.IconEntry { name = "disk" });
        fs.icons.Add(new OS_Filesystem.IconEntry { name = "folder" });
        GameObject desktop = Child(screen, "Desktop");
        fs.desktop = desktop.AddComponent<OS_File>();
        fs.desktop.fileInfo = new OS_Filesystem.FileInfo { type = OS_Filesystem.FileInfo.fileType.FOLDER, name = "Desktop", children = new List<OS_Filesystem.FileInfo>() };
        OS_Manager os = screen.AddComponent<OS_Manager>();
        os.filesystem = fs;
        os.worldInterface = ci;
        fs.desktop.os = os;
        ci.computer = os;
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
