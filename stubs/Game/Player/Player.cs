// Stand-in for the host game's player (ENT_Player, with its Hand, SaveData and Footsteps): health, a simple walk
// with gravity and jumping, two hands that grab handholds and hold items, perks and buffs, locks and saving. Plain:
// Awake/Start/Update run as a MonoBehaviour's do, and Update calls the game's per-frame parts (InteractCheck,
// HandStamina, Hang, FootstepAudio, Jump on the jump button) so that patches on them run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class ENT_Player : GameEntity
{
    /// <summary>The one player of the scene.</summary>
    public static ENT_Player playerObject;

    /// <summary>What a hand is doing.</summary>
    public enum InteractType
    {
        None = 0,
        NONE = None,
        /// <summary>Holding a handhold (climbing).</summary>
        HOLD = 1,
        grip = HOLD,
        climbing = HOLD,
        /// <summary>Holding a bare wall, a poor grip.</summary>
        GrabedPoor = 2,
        OPENABLE = 3,
        Grapple = 4
    }

    /// <summary>One kind of footstep: its sounds and loudness.</summary>
    [Serializable]
    public class Footsteps
    {
        public string name = "default";
        public List<AudioClip> audio = new List<AudioClip>();
        public float volume = 1f;
    }

    /// <summary>The buffs on the player, by container.</summary>
    public class BuffHolder
    {
        readonly List<BuffContainer> containers = new List<BuffContainer>();
        int version;

        public void AddBuff(BuffContainer c)
        {
            if (c == null) return;
            if (!containers.Contains(c)) containers.Add(c);
            version++;
        }

        /// <summary>The sum of one buff over every container, each at its multiplier.</summary>
        public float GetBuff(string id)
        {
            float sum = 0f;
            foreach (BuffContainer c in containers)
                sum += c.GetBuff(id);
            return sum;
        }

        public BuffContainer GetBuffContainer(string id)
        {
            return containers.Find(c => c.id == id);
        }

        public bool HasBuffContainer(string id)
        {
            return GetBuffContainer(id) != null;
        }

        public void RemoveBuffContainer(string id)
        {
            if (containers.RemoveAll(c => c.id == id) > 0) version++;
        }

        public int GetBuffVersion()
        {
            return version;
        }

        /// <summary>Buffs that wear off lose their time; spent ones go.</summary>
        public void Tick(float dt)
        {
            if (containers.RemoveAll(c => c.Tick(dt)) > 0) version++;
        }
    }

    /// <summary>One of the player's hands: what it holds, grips, and how tired it is.</summary>
    public class Hand
    {
        public int id;
        public string fireButton = "";
        public string throwButton = "";
        public ENT_Player player;
        public InteractType interactState = InteractType.None;
        public Clickable currentInteract;
        public CL_Handhold handhold;
        public CL_Handhold holdMemory;
        public float memoryTime;
        public Transform holdTarget;
        public Vector3 holdPosition;
        public float gripStrength;
        public float grabWait;
        public float cooldown;
        public bool lockHand;
        public Transform handModel;
        public SpriteRenderer handSprite;
        public SpriteRenderer handForegroundSprite;
        public Hand_Base accessoryBase;
        public Image uiInteract;
        public Image uiInteractOverlay;
        public Inventory.ItemHand inventoryHand;
        public List<Cosmetic_HandItem> currentCosmetics = new List<Cosmetic_HandItem>();
        public Dictionary<string, Sprite> poseSprites = new Dictionary<string, Sprite>();
        float shake;
        float customSpriteTime;

        public ENT_Player GetPlayer()
        {
            return player;
        }

        public Hand GetOtherHand()
        {
            if (player == null || player.hands == null) return null;
            foreach (Hand h in player.hands)
                if (h != null && h != this) return h;
            return null;
        }

        public HandItem GetHandItem()
        {
            Item it = inventoryHand != null ? inventoryHand.currentItem : null;
            return it != null ? it.GetHandItem() : null;
        }

        /// <summary>Holds nothing and grips nothing.</summary>
        public bool IsFree()
        {
            return interactState == InteractType.None && GetHandItem() == null && !lockHand;
        }

        /// <summary>The held item is spent and gone.</summary>
        public void DestroyItem()
        {
            if (Inventory.instance != null) Inventory.instance.DestroyItemInHand(id);
        }

        public bool IsLocked()
        {
            return lockHand || (player != null && player.IsLocked());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrabHold(Transform target, Vector3 worldspacePos, CL_Handhold hold)
        {
            if (target == null) return;
            // No hold given is a grab anywhere (GrabedPoor) on the target, even a fake handhold's.
            if (handhold != null && handhold != hold) DropHand(false);
            holdTarget = target;
            holdPosition = target.InverseTransformPoint(worldspacePos);
            handhold = hold;
            currentInteract = hold;
            interactState = hold != null ? InteractType.HOLD : InteractType.GrabedPoor;
            if (hold != null) hold.Interact(new Clickable.InteractionInfo { player = player, hand = this });
        }

        public void DropHand(bool playSound)
        {
            CL_Handhold was = handhold;
            if (was != null) holdMemory = was;
            memoryTime = 0f;
            handhold = null;
            holdTarget = null;
            currentInteract = null;
            interactState = InteractType.None;
            if (was != null) was.StopInteract(player, this, "");
        }

        public void DamageGripStrength(float amount)
        {
            // gripStrength is the grip left: holding spends it, and an empty grip lets go.
            gripStrength -= amount;
            // a spent hand lets go and waits a second before it grabs again
            if (gripStrength <= 0f && interactState != InteractType.None) { DropHand(true); grabWait = 1f; }
        }

        public void ShakeHand(float amount)
        {
            shake = Mathf.Max(shake, amount);
        }

        public float GetShake()
        {
            return shake;
        }

        public Sprite GetPoseSprite(string pose)
        {
            return poseSprites.TryGetValue(pose, out Sprite s) ? s : (handSprite != null ? handSprite.sprite : null);
        }

        public void ShowCustomInteractionSprite(Sprite sprite, float time)
        {
            customSpriteTime = time;
            if (uiInteract == null) return;
            uiInteract.sprite = sprite;
            uiInteract.gameObject.SetActive(sprite != null);
        }

        public void HideInteractionSprite()
        {
            customSpriteTime = 0f;
            if (uiInteract != null) uiInteract.gameObject.SetActive(false);
        }

        /// <summary>Called each frame by the player.</summary>
        public void Tick(float dt)
        {
            shake = Mathf.MoveTowards(shake, 0f, dt);
            if (grabWait > 0f) grabWait -= dt;
            if (holdMemory != null)
            {
                memoryTime += dt;
                if (memoryTime > 0.25f) { holdMemory = null; memoryTime = 0f; }
            }
            if (customSpriteTime > 0f)
            {
                customSpriteTime -= dt;
                if (customSpriteTime <= 0f) HideInteractionSprite();
            }
        }

        Color GetStaminaDrainColor()
        {
            return Color.Lerp(Color.white, Color.red, player != null && player.gripStrengthTimer > 0f ? 1f - gripStrength / player.gripStrengthTimer : 0f);
        }

        Color GetStaminaDrainOutlineColor()
        {
            return Color.Lerp(Color.black, new Color(0.5f, 0f, 0f, 1f), player != null && player.gripStrengthTimer > 0f ? 1f - gripStrength / player.gripStrengthTimer : 0f);
        }

        Color GetHandOutlineMaskColor()
        {
            return interactState == InteractType.None ? Color.clear : Color.white;
        }
    }

    /// <summary>What a session save keeps of the player.</summary>
    [Serializable]
    public class SaveData
    {
        public float health;
        public float maxHealth;
        public Vector3 position;
        public List<string> perks = new List<string>();
        public List<string> inventory = new List<string>();

        public static SaveData GetSave(ENT_Player player)
        {
            SaveData d = new SaveData();
            if (player == null) return d;
            d.health = player.health;
            d.maxHealth = player.maxHealth;
            d.position = player.transform.position;
            foreach (Perk p in player.perks)
                if (p != null) d.perks.Add(p.id);
            if (Inventory.instance != null)
                foreach (Item it in Inventory.instance.GetAllItems())
                    d.inventory.Add(JsonUtility.ToJson(it.GetSaveInfo()));
            return d;
        }

        public bool HasPerk(string id)
        {
            return perks != null && perks.Contains(id);
        }

        /// <summary>Puts the saved state back on the player; the bag is wiped and refilled from the save.</summary>
        public void LoadIntoPlayer(ENT_Player player, bool wipeInventory)
        {
            if (player == null) return;
            player.maxHealth = maxHealth > 0f ? maxHealth : player.maxHealth;
            player.health = health > 0f ? health : player.maxHealth;
            // The saved perks come back by id from the asset databases.
            foreach (string id in perks) player.AddPerk(CL_AssetManager.GetPerkAsset(id));
            if (wipeInventory) ProcessWipeInventory(player, true);
            if (Inventory.instance == null) return;
            List<Item> items = new List<Item>();
            foreach (string s in inventory)
            {
                Item it = Item.CreateFromSaveInfo(JsonUtility.FromJson<SaveableInfo>(s));
                if (it != null) items.Add(it);
            }
            Inventory.instance.LoadItemsIntoBag(items);
        }

        /// <summary>Empties the player's bag and hands; gives a hammer back when asked and none is left.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessWipeInventory(ENT_Player player, bool spawnHammerIfMissing)
        {
            Inventory inv = Inventory.instance;
            if (inv == null) return;
            inv.ClearInventory();
            if (!spawnHammerIfMissing || inv.GetItemsByTag("hammer").Count > 0) return;
            GameObject prefab = CL_AssetManager.GetAssetGameObject("Item_Hammer", "");
            Item_Object io = prefab != null ? prefab.GetComponent<Item_Object>() : null;
            if (io != null && io.itemData != null) inv.AddItemToInventoryCenter(io.itemData.GetClone());
        }
    }

    // ---- settings -------------------------------------------------------------------------------------------------

    public Hand[] hands;
    public CharacterController cCon;
    public Camera cam;
    public Camera inventoryCam;
    public GameObject camRoot;
    public Transform mainCamTarget;
    public Transform camTransform;
    public Dictionary<string, Image> uiSpriteDict = new Dictionary<string, Image>();
    public UT_AudioClipHandler clipHandler;
    public BuffHolder curBuffs = new BuffHolder();
    public List<Perk> perks = new List<Perk>();
    public CL_Handhold[] grabAnywhereFakeHandholds = new CL_Handhold[0];
    public LayerMask interactMask = Physics.DefaultRaycastLayers;
    public List<Footsteps> footsteps = new List<Footsteps>();
    public float jumpHeight = 1.2f;
    public float moveSpeed = 4f;
    public float climbSpeed = 2.5f;
    public float sprintMult = 1.6f;
    public float gravity = 20f;
    public float healDelay = 5f;
    public float healingRate = 1f;
    public float gripStrengthTimer = 5f;
    public float breathMax = 10f;
    public float heavyLandCutoff = 10f / VelScale;
    public float interactDistance = 2.5f;
    public bool godMode;

    // ---- state the game keeps private (the plug-in reaches some of it by name) --------------------------------------

    /// <summary>vel is kept in the game's velocity units: metres a second divided by this.</summary>
    const float VelScale = 175f;
    Vector3 vel;
    Vector3 lastVel;
    bool camLocked;
    bool paused;
    bool isGrounded = true;
    /// <summary>The view's pitch (down positive), held on camTransform.</summary>
    float camY;
    float curBreathAmount;
    float footstepTime;
    float stepTravel;
    int lastFootstep;
    Footsteps curFootstep;
    float healTimer;
    bool hideHands;
    float hideHandsValue;
    float timeSinceGrounded;

    Transform[] grabAnywhereHit = new Transform[2];
    Vector3[] grabAnywherePosition = new Vector3[2];
    List<AudioSource> audioChannels = new List<AudioSource>();
    Vector3 rotationVelocity;
    float tempGravityMult = 1f;
    float ignoreFallDamageTime;
    int locks;
    bool moveInputLocked;
    bool crouching;
    bool sprinting;
    float fovShock;
    AIGameEntity.Grappler grappler;
    Vector3 tonguePull;
    /// <summary>What AddForce gives, apart from vel: it dies away.</summary>
    Vector3 push;
    readonly Collider[] roomCheck = new Collider[16];
    bool climbing;
    Vector3 climbGrip;
    Vector3 climbTo;

    // ---- life cycle -----------------------------------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        playerObject = this;
        if (cCon == null) cCon = GetComponent<CharacterController>();
        if (cCon == null)
        {
            cCon = gameObject.AddComponent<CharacterController>();
            cCon.center = new Vector3(0f, cCon.height * 0.5f, 0f);
        }
        if (clipHandler == null) clipHandler = GetComponentInChildren<UT_AudioClipHandler>();
        if (cam == null) cam = GetComponentInChildren<Camera>();
        if (cam == null)
        {
            GameObject root = new GameObject("Camera Root");
            root.transform.SetParent(transform, false);
            root.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            camRoot = root;
            GameObject c = new GameObject("Main Camera");
            c.transform.SetParent(root.transform, false);
            c.tag = "MainCamera";
            cam = c.AddComponent<Camera>();
        }
        if (camRoot == null) camRoot = cam.transform.parent != null ? cam.transform.parent.gameObject : cam.gameObject;
        if (mainCamTarget == null) mainCamTarget = camRoot.transform;
        camTransform = camRoot != gameObject ? camRoot.transform : cam.transform;
        if (hands == null || hands.Length == 0)
            hands = new[] { MakeHand(0, "Hand-Left", "Throw-L"), MakeHand(1, "Hand-Right", "Throw-R") };
        foreach (Hand h in hands) h.player = this;
        // the chosen hands go on as the player is made, before a perk can put others over them
        for (int i = 0; i < hands.Length; i++)
        {
            Cosmetic_HandItem c = CL_CosmeticManager.GetCosmeticInHand(i);
            if (c != null && !hands[i].currentCosmetics.Contains(c)) hands[i].currentCosmetics.Add(c);
        }
        // The grab-anywhere holds, one per hand, kept off until a hand grabs a wall.
        if (grabAnywhereFakeHandholds.Length == 0)
        {
            grabAnywhereFakeHandholds = new CL_Handhold[2];
            for (int i = 0; i < 2; i++)
            {
                GameObject fake = new GameObject("Fake Handhold " + i);
                fake.SetActive(false);
                grabAnywhereFakeHandholds[i] = fake.AddComponent<CL_Handhold>();
            }
        }
        // the plain footsteps: one short silent step
        if (footsteps.Count == 0) footsteps.Add(new Footsteps { audio = { AudioClip.Create("Footstep_Default", 4410, 1, 44100, false) } });
        curFootstep = footsteps[0];
        curBreathAmount = breathMax;
        health = maxHealth;
        dead = false;
    }

    Hand MakeHand(int id, string fire, string throwButton)
    {
        GameObject model = new GameObject(id == 0 ? "Hand_Left" : "Hand_Right");
        model.transform.SetParent(cam.transform, false);
        model.transform.localPosition = new Vector3(id == 0 ? -0.35f : 0.35f, -0.3f, 0.6f);
        GameObject fg = new GameObject("Foreground");
        fg.transform.SetParent(model.transform, false);
        // The hand sprites are drawn with the sprite material, as every sprite renderer is.
        var sprite = model.AddComponent<SpriteRenderer>();
        sprite.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
        // the hand's blank palm, the picture a hand cosmetic covers, as the held items' palms are
        sprite.sprite = GameAssets.PlainSprite("Hand");
        return new Hand
        {
            id = id,
            fireButton = fire,
            throwButton = throwButton,
            gripStrength = gripStrengthTimer,
            handModel = model.transform,
            handSprite = sprite,
            handForegroundSprite = fg.AddComponent<SpriteRenderer>()
        };
    }

    public virtual void Start()
    {
        if (Inventory.instance != null) Inventory.instance.LinkHands(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        if (dead || paused || (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused)) return;
        float dt = Time.deltaTime;
        curBuffs.Tick(dt);
        for (int i = 0; i < hands.Length; i++)
        {
            hands[i].Tick(dt);
            UseHeldItem(hands[i]);
            InteractCheck(i);
            HandStamina(hands[i]);
        }
        Look();
        // crouched while the crouch button is held
        InputManager.ButtonInput crouch = InputManager.GetButton("Crouch");
        if (crouch.Down) SetCrouched(true);
        else if (crouch.Up) SetCrouched(false);
        Movement(dt);
        // a jump from the ground, or off the holds the hands hang from
        if ((isGrounded || IsHanging()) && InputManager.GetButton("Jump").Down && !IsMoveLocked()) Jump();
        FootstepAudio();
        Healing(dt);
        if (ignoreFallDamageTime > 0f) ignoreFallDamageTime -= dt;
        if (fovShock > 0f) fovShock = Mathf.MoveTowards(fovShock, 0f, dt * 20f);
        hideHandsValue = Mathf.MoveTowards(hideHandsValue, hideHands ? 1f : 0f, dt * 4f);
    }

    /// <summary>A held item is used while the hand's button is down, and stopped when it comes up.</summary>
    void UseHeldItem(Hand h)
    {
        Item it = h.inventoryHand != null ? h.inventoryHand.currentItem : null;
        HandItem held = it != null ? it.GetHandItem() : null;
        if (held == null || IsLocked() || (IsHanging() && !held.canUseWhileHanging && h.interactState != InteractType.None)) return;
        InputManager.ButtonInput b = InputManager.GetButton(h.fireButton);
        if (b.Down && Deposit(h, it, held)) return;
        if (b.Down) it.Use();
        else if (b.Up) held.StopUse();
    }

    /// <summary>A held item with a deposit module, aimed at what bears the module's tag, is paid into it (with the
    /// module's data) and used up.</summary>
    bool Deposit(Hand h, Item it, HandItem held)
    {
        Item_InteractionModule m = held.interactionModules.Find(x => x != null && x.interactionType == Item_InteractionModule.InteractionType.Deposit);
        if (m == null || cam == null || !CastPastPlayer(cam.transform.position, 0f, cam.transform.forward, GetInteractDistance(h.id), interactMask, out RaycastHit hit)) return false;
        Clickable target = hit.collider.GetComponentInParent<Clickable>();
        ObjectTagger tags = target != null ? target.GetTagger() : null;
        if (tags == null || !tags.HasTag(m.interactionTag) || !target.CanInteract(new Interaction { curhand = h, item = it, target = target })) return false;
        target.Interact(new Clickable.InteractionInfo { player = this, hand = h, interactionString = m.interactData });
        it.Destroy(true);
        return true;
    }

    void Look()
    {
        if (camLocked || cam == null) return;
        Vector2 look = InputManager.GetLookVector();
        if (look == Vector2.zero) return;
        transform.Rotate(0f, look.x, 0f);
        Pitch(-look.y);
    }

    /// <summary>Turns the view's pitch (down positive) by the given degrees, short of straight up or down.</summary>
    void Pitch(float by)
    {
        if (camTransform == null) return;
        Vector3 e = camTransform.localEulerAngles;
        camY = Mathf.Clamp((e.x > 180f ? e.x - 360f : e.x) + by, -89f, 89f);
        camTransform.localEulerAngles = new Vector3(camY, 0f, 0f);
    }

    void Movement(float dt)
    {
        lastVel = vel + push;
        Vector2 move = IsMoveLocked() || moveInputLocked ? Vector2.zero : InputManager.GetVector("Move").vector;
        sprinting = move.y > 0.1f && InputManager.GetButton("Sprint").Pressed;
        float load = Inventory.instance != null ? Inventory.instance.GetEncumberance() : 1f;
        float speed = moveSpeed * (sprinting ? sprintMult : 1f) * (crouching ? 0.5f : 1f) * Mathf.Max(0f, load);
        Vector3 wish = (transform.forward * move.y + transform.right * move.x) * speed;
        if (IsHanging())
        {
            vel = Hang();
        }
        else
        {
            // on the ground the walk takes over the sideways velocity quickly; in the air what was given carries
            Vector3 side = Vector3.Lerp(new Vector3(vel.x, 0f, vel.z), wish / VelScale, isGrounded ? 1f - Mathf.Exp(-dt * 15f) : 0f);
            vel.x = side.x;
            vel.z = side.z;
            if (!isGrounded && !IsFlying()) vel.y -= gravity / VelScale * tempGravityMult * dt;
            else if (vel.y < 0f) vel.y = 0f;
        }
        // the gravity's multiplier lasts a frame: what lightens the player sets it each frame
        tempGravityMult = 1f;
        // a push (AddForce) dies away within a few blocks, as the game's own physics bleeds it off; what is written into
        // vel carries on. A tongue's pull draws the body by what it gives, in metres, at a barnacle's pace
        push *= Mathf.Exp(-dt * 15f);
        Vector3 step = (vel + push) * VelScale * dt + tonguePull;
        tonguePull = Vector3.zero;
        if (cCon != null && cCon.enabled) cCon.Move(step);
        else transform.position += step;
        bool was = isGrounded;
        isGrounded = GroundCheck();
        if (isGrounded)
        {
            timeSinceGrounded = 0f;
            tempGravityMult = 1f;
            // the ground ends the fall's speed as it lands (a push that ungrounds him each frame would else build it up)
            if (vel.y < 0f) vel.y = 0f;
            if (!was)
            {
                bool heavy = -lastVel.y > heavyLandCutoff;
                PlaySet("movement", heavy ? "land-heavy" : "land");
                if (-lastVel.y > heavyLandCutoff * 2f && ignoreFallDamageTime <= 0f)
                    Damage(Damageable.DamageInfo.CreateDamageInfo((-lastVel.y - heavyLandCutoff * 2f) * VelScale * 2f, "fall"));
            }
        }
        else timeSinceGrounded += dt;
        if (rotationVelocity != Vector3.zero)
        {
            transform.Rotate(0f, rotationVelocity.y * dt, 0f);
            Pitch(rotationVelocity.x * dt);
            // the turn's speed dies away in proportion to itself, under a tenth of it left after a quarter second
            rotationVelocity = rotationVelocity.sqrMagnitude < 0.0001f ? Vector3.zero : rotationVelocity * Mathf.Exp(-10f * dt);
        }
    }

    void PlaySet(string group, string set)
    {
        UT_AudioClipHandler.AudioGroup g = clipHandler != null ? clipHandler.GetGroup(group.AsSpan()) : null;
        UT_AudioClipHandler.AudioSet s = g != null ? g.GetSet(set.AsSpan()) : null;
        if (s != null) s.Play(1f);
    }

    /// <summary>Ground is what the controller stands on (or, without one, any collider just under the feet); with nothing
    /// below, the player falls. Feet that sank into the ground (it came under them mid-fall) stand back on it.</summary>
    bool GroundCheck()
    {
        if (vel.y > 0.01f / VelScale) return false;
        Vector3 feet = cCon != null ? cCon.bounds.min + new Vector3(cCon.bounds.extents.x, 0.1f, cCon.bounds.extents.z) : transform.position + Vector3.up * 0.1f;
        bool under = CastPastPlayer(feet, 0f, Vector3.down, 0.25f, ~0, out RaycastHit ground) && !ground.collider.isTrigger;
        if (under && ground.distance < 0.1f) transform.position += Vector3.up * (0.1f - ground.distance);
        return (cCon != null && cCon.enabled && cCon.isGrounded) || under;
    }

    void Healing(float dt)
    {
        if (health >= maxHealth) return;
        if (healTimer > 0f) { healTimer -= dt; return; }
        Heal(healingRate * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Jump()
    {
        float up = Mathf.Sqrt(2f * gravity * Mathf.Max(0f, jumpHeight + curBuffs.GetBuff("addJump"))) / VelScale;
        if (IsHanging())
            foreach (Hand h in hands)
            {
                if (h.interactState == InteractType.None) continue;
                if (h.handhold != null) up *= h.handhold.GetJumpMult();
                h.DropHand(false);
            }
        vel.y = up;
        isGrounded = false;
    }

    /// <summary>The velocity while hanging from the hands: pulled towards the holds, beneath them (the holds over the head, so
    /// a hold under a ceiling keeps the body under it). With the forward move held and room for the body over the holds, the
    /// climb: lifted up past them, then on over them onto what is there, where the hands let go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual Vector3 Hang()
    {
        Vector3 sum = Vector3.zero;
        int n = 0;
        foreach (Hand h in hands)
        {
            if (h.interactState == InteractType.None || h.holdTarget == null) continue;
            sum += h.holdTarget.TransformPoint(h.holdPosition);
            n++;
        }
        if (n == 0) return vel;
        Vector3 grip = sum / n;
        // the climb, begun off the ground, goes to the spot found over these holds while the forward move is held
        if (IsMoveLocked() || InputManager.GetVector("Move").vector.y <= 0.1f) climbing = false;
        else if ((!climbing && !isGrounded) || (climbing && climbGrip != grip)) { climbing = ClimbSpot(grip, out climbTo); climbGrip = grip; }
        if (climbing)
        {
            // up until the feet are over what is there, then on over it; set on it, the hands let go
            Vector3 on = climbTo - transform.position;
            on.y = 0f;
            if (transform.position.y < climbTo.y + 0.1f) return Vector3.up * climbSpeed / VelScale;
            if (on.magnitude > 0.05f) return on.normalized * Mathf.Min(climbSpeed, on.magnitude * 10f) / VelScale;
            climbing = false;
            DropHang(0.5f, 0f, false, "climb");
            return Vector3.zero;
        }
        Vector3 target = grip - Vector3.up * 2.1f;
        // with no room for the body right under the holds (their wall, the lintel of an alcove hung out of), it hangs out
        // from what is in the way, sideways
        if (cCon != null)
            for (int i = 0, k = BodyAt(target); i < k; i++)
                if (Stops(roomCheck[i]) && Physics.ComputePenetration(cCon, target, Quaternion.identity, roomCheck[i], roomCheck[i].transform.position, roomCheck[i].transform.rotation, out Vector3 outOf, out float depth) && Mathf.Abs(outOf.y) < 0.5f)
                    target += new Vector3(outOf.x, 0f, outOf.z).normalized * (depth + 0.02f);
        return (target - transform.position) * 10f / VelScale;
    }

    /// <summary>Where the feet are set over a hold: on what is there just past the grip (on its far side from the body, or
    /// the way the player faces when right under it), no higher than a block and a half over it, with room there for the
    /// body (none under stone, nor against a wall going on up).</summary>
    bool ClimbSpot(Vector3 grip, out Vector3 spot)
    {
        spot = default;
        float r = cCon.radius;
        Vector3 ahead = grip - transform.position;
        ahead.y = 0f;
        if (ahead.magnitude < 0.05f) ahead = new Vector3(transform.forward.x, 0f, transform.forward.z);
        Vector3 over = grip + ahead.normalized * (r + 0.2f) + Vector3.up * 1.5f;
        bool found = false;
        foreach (RaycastHit h in Physics.RaycastAll(over, Vector3.down, 1.8f, ~0, QueryTriggerInteraction.Ignore))
            if (Stops(h.collider) && (!found || h.point.y > spot.y)) { spot = h.point; found = true; }
        if (!found) return false;
        for (int i = 0, k = BodyAt(spot + Vector3.up * 0.05f); i < k; i++)
            if (Stops(roomCheck[i])) return false;
        return true;
    }

    /// <summary>What the body (the controller's capsule) would overlap, set at a point (into roomCheck); the count.</summary>
    int BodyAt(Vector3 at)
    {
        Shape body = cCon.ShapeAt(at, Quaternion.identity);
        return Physics.OverlapCapsuleNonAlloc(body.A, body.B, body.Radius, roomCheck, ~0, QueryTriggerInteraction.Ignore);
    }

    /// <summary>A collider the player's body doesn't pass.</summary>
    bool Stops(Collider c)
    {
        return c != null && !c.isTrigger && !c.transform.IsChildOf(transform) && !Physics.GetIgnoreLayerCollision(gameObject.layer, c.gameObject.layer);
    }

    /// <summary>A gripping hand tires; a resting one recovers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void HandStamina(Hand curhand)
    {
        float dt = Time.deltaTime;
        if (curhand.interactState == InteractType.HOLD || curhand.interactState == InteractType.GrabedPoor)
            curhand.DamageGripStrength(dt * (curhand.interactState == InteractType.GrabedPoor ? 2f : 1f));
        else
            curhand.gripStrength = Mathf.Min(gripStrengthTimer, curhand.gripStrength + dt * 2f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void FootstepAudio()
    {
        if (!isGrounded || new Vector2(vel.x, vel.z).magnitude * VelScale < 0.5f) return;
        stepTravel += Time.deltaTime * new Vector2(vel.x, vel.z).magnitude * VelScale;
        if (stepTravel < 2f) return;
        stepTravel = 0f;
        // footstepTime advances once per step: the time of the last one
        footstepTime = Time.time;
        if (curFootstep == null || curFootstep.audio.Count == 0) return;
        lastFootstep = (lastFootstep + 1) % curFootstep.audio.Count;
        AudioClip clip = curFootstep.audio[lastFootstep];
        AudioSource src = audioChannels.Count > 0 ? audioChannels[0] : null;
        if (src != null && clip != null) src.PlayOneShot(clip, curFootstep.volume);
    }

    /// <summary>What a hand could use right now: the hand's fire button uses it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void InteractCheck(int hand)
    {
        Hand h = hands[hand];
        if (h.lockHand || IsLocked() || cam == null) return;
        InputManager.ButtonInput button = InputManager.GetButton(h.fireButton);
        if (h.interactState != InteractType.None)
        {
            // A grip is let go when its button comes up (a locked hand lets that moment pass).
            if (button.Up && h.interactState != InteractType.OPENABLE) h.DropHand(false);
            return;
        }
        if (!CastPastPlayer(cam.transform.position, 0f, cam.transform.forward, GetInteractDistance(hand), interactMask, out RaycastHit hit)) return;
        Clickable target = hit.collider.GetComponentInParent<Clickable>();
        // a hand that holds an item grabs no handhold; what it uses decides with the item
        if (target == null || (h.GetHandItem() != null && target is CL_Handhold)) return;
        Interaction interaction = new Interaction { curhand = h, item = h.inventoryHand != null ? h.inventoryHand.currentItem : null, target = target };
        bool interacting = false;
        Sprite interactSprite = null;
        Interact(interaction, ref interacting, ref interactSprite);
        // a handhold in reach is grabbed while the button is held, once the hand's grab wait is over; the rest on the press
        if (interacting && (target is CL_Handhold ? button.Pressed && h.grabWait <= 0f : button.Down))
        {
            if (target is CL_Handhold hold) h.GrabHold(hit.collider.transform, hit.point, hold);
            else target.Interact(new Clickable.InteractionInfo { player = this, hand = h });
        }
    }

    /// <summary>Whether the hand's interaction can happen, and the sign shown for it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Interact(Interaction interaction, ref bool interacting, ref Sprite interactSprite)
    {
        interacting = interaction != null && interaction.target != null && interaction.target.CanInteract(interaction);
        if (interacting && interaction.curhand != null && interaction.curhand.uiInteract != null) interactSprite = interaction.curhand.uiInteract.sprite;
    }

    public void StopInteraction(int hand, string reason, bool playSound)
    {
        if (hands == null || hand < 0 || hand >= hands.Length) return;
        hands[hand].DropHand(playSound);
    }

    // ---- health -----------------------------------------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Damage(Damageable.DamageInfo info)
    {
        if (dead || info == null || godMode) return false;
        healTimer = healDelay;
        health -= info.amount;
        PlaySet("player", "hurt");
        // A blow tagged "dontkill" leaves the last of the health.
        if (health <= 0f && info.HasTag("dontkill")) health = Mathf.Min(1f, health + info.amount);
        if (health <= 0f)
        {
            health = 0f;
            Kill(info.type, info);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Heal(float amount)
    {
        if (dead) return;
        health = Mathf.Min(maxHealth, health + amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Kill(string type = "", Damageable.DamageInfo damageInfo = null)
    {
        if (dead || godMode) return;
        dead = true;
        health = 0f;
        foreach (Hand h in hands) if (h.interactState != InteractType.None) h.DropHand(false);
        if (CL_GameManager.gMan != null) CL_GameManager.gMan.Die(type ?? "");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Revive()
    {
        dead = false;
        health = maxHealth;
        healTimer = 0f;
    }

    public bool GetGodMode()
    {
        return godMode;
    }

    public void OnEat(string type)
    {
        healTimer = 0f;
    }

    public void AddGripStrength(float amount, bool overMax, bool playSound)
    {
        foreach (Hand h in hands)
            h.gripStrength = overMax ? h.gripStrength + amount : Mathf.Min(gripStrengthTimer, h.gripStrength + amount);
    }

    public void SplatterScreenBlood(int amount, List<string> tags)
    {
        fovShock += amount * 0.01f;
    }

    // ---- movement -----------------------------------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void AddForce(Vector3 v, string source = "")
    {
        push += v;
        if (v.y > gravity / VelScale * Time.deltaTime) isGrounded = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void AddForce(Vector3 v, float maxSpeed, string source, float maxSpeedMult)
    {
        push += v;
        float max = maxSpeed * (maxSpeedMult > 0f ? maxSpeedMult : 1f);
        if (max > 0f && push.magnitude > max) push = push.normalized * max;
        if (v.y > gravity / VelScale * Time.deltaTime) isGrounded = false;
    }

    public void AddRotationVelocity(Vector3 v)
    {
        rotationVelocity += v;
    }

    public void AddIgnoreFallDamageTime(float time)
    {
        ignoreFallDamageTime = Mathf.Max(ignoreFallDamageTime, time);
    }

    public void SetTempGravityMult(float mult)
    {
        tempGravityMult = mult;
    }

    public void TonguePull(Vector3 v)
    {
        tonguePull += v;
    }

    public void SetGrappled(bool on, AIGameEntity.Grappler by)
    {
        grappler = on ? by : (grappler == by ? null : grappler);
    }

    public void ClearGrapple()
    {
        grappler = null;
    }

    public void DropHang(float regrabTime, float velocityMult = 1f, bool playSound = true, string reason = "", bool force = false)
    {
        foreach (Hand h in hands)
        {
            if (h.interactState == InteractType.None) continue;
            h.DropHand(playSound);
            h.grabWait = regrabTime;
        }
        vel *= velocityMult;
    }

    public void Teleport(Vector3 position, Quaternion rotation = default, bool resetVelocity = true)
    {
        if (rotation == default) rotation = transform.rotation;
        bool was = cCon != null && cCon.enabled;
        if (was) cCon.enabled = false;
        transform.position = position;
        transform.rotation = rotation;
        if (was) cCon.enabled = true;
        if (resetVelocity) vel = Vector3.zero;
    }

    public void MovePlayerToPosition(Vector3 position)
    {
        Teleport(position, transform.rotation, true);
    }

    public void ResetCameraInterpolation()
    {
        if (camRoot != null && mainCamTarget != null) camRoot.transform.position = mainCamTarget.position;
    }

    public void FOVShock(float amount, bool additive)
    {
        fovShock = additive ? fovShock + amount : Mathf.Max(fovShock, amount);
    }

    void SetCrouched(bool on)
    {
        crouching = on;
    }

    // ---- questions -----------------------------------------------------------------------------------------------

    /// <summary>The first thing along a ray (or a sphere swept along it when radius is above 0) that is not part of the player.</summary>
    internal static bool CastPastPlayer(Vector3 origin, float radius, Vector3 direction, float distance, int mask, out RaycastHit hit)
    {
        RaycastHit[] hits = radius > 0f
            ? Physics.SphereCastAll(origin, radius, direction, distance, mask)
            : Physics.RaycastAll(origin, direction, distance, mask);
        Transform self = playerObject != null ? playerObject.transform : null;
        foreach (RaycastHit h in hits)
        {
            if (h.collider == null || (self != null && h.collider.transform.IsChildOf(self))) continue;
            hit = h;
            return true;
        }
        hit = default;
        return false;
    }

    public static ENT_Player GetPlayer()
    {
        return playerObject;
    }

    /// <summary>Whether the player may hold items in its hands now.</summary>
    public static bool CanHoldItems()
    {
        return playerObject != null && !playerObject.dead && !playerObject.IsInventoryLocked();
    }

    public bool IsGrounded(bool strict)
    {
        return strict ? isGrounded && timeSinceGrounded <= 0f : isGrounded || timeSinceGrounded < 0.15f;
    }

    public bool IsHanging()
    {
        foreach (Hand h in hands)
            if (h.interactState == InteractType.HOLD || h.interactState == InteractType.GrabedPoor) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsFlying()
    {
        return false;
    }

    public bool IsCrouching()
    {
        return crouching;
    }

    public bool IsSprinting()
    {
        return sprinting;
    }

    public float GetInteractDistance(int hand)
    {
        return interactDistance;
    }

    // ---- locks -----------------------------------------------------------------------------------------------------

    public void Lock()
    {
        locks++;
    }

    public void UnLock()
    {
        locks = 0;
        camLocked = false;
        moveInputLocked = false;
    }

    public void LockCamera()
    {
        camLocked = true;
    }

    public void LockMovementInput()
    {
        moveInputLocked = true;
    }

    public bool IsLocked()
    {
        return locks > 0;
    }

    public bool IsMoveLocked()
    {
        return locks > 0 || moveInputLocked || grappler != null;
    }

    public bool IsInventoryLocked()
    {
        return locks > 0;
    }

    // ---- perks and buffs ---------------------------------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void AddPerk(Perk perk)
    {
        if (perk == null) return;
        Perk had = perks.Find(p => p != null && p.id == perk.id);
        if (had != null && had.canStack) { had.stackAmount++; return; }
        if (had != null) return;
        Perk copy = UnityEngine.Object.Instantiate(perk);
        copy.name = perk.name;
        perks.Add(copy);
        copy.Initialize(this);
        if (copy.useBuff && copy.buff != null) curBuffs.AddBuff(copy.buff);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void RemovePerk(Perk perk, bool removeAll)
    {
        if (perk != null) RemovePerk(perk.id, removeAll);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void RemovePerk(string id, bool removeAll)
    {
        Perk had = perks.Find(p => p != null && p.id == id);
        if (had == null) return;
        if (!removeAll && had.stackAmount > 1) { had.stackAmount--; return; }
        perks.Remove(had);
        if (had.buff != null) curBuffs.RemoveBuffContainer(had.buff.id);
        had.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void RemoveAllPerks()
    {
        foreach (Perk p in perks.ToArray()) RemovePerk(p, true);
    }

    public bool HasPerk(string id)
    {
        return perks.Exists(p => p != null && p.id == id);
    }

    public override void Buff(BuffContainer buff)
    {
        curBuffs.AddBuff(buff);
    }

    public void AddNewBuff(BuffContainer buff)
    {
        if (buff == null) return;
        buff.Initialize();
        curBuffs.AddBuff(buff);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (playerObject == this) playerObject = null;
    }
}
