// Stand-in for the host game's items: Item (the data an item carries: its prefab name, tags, "type:value" data
// strings, its world and hand prefabs), Item_Object (an item lying in the world, picked up by a hand), the item's
// data and interaction modules, and SaveableInfo (an item as a save keeps it). Plain: an item keeps its tags and
// data strings, clones itself, saves and comes back from its save, goes into the world and into a hand.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

/// <summary>An item as a save keeps it: the prefab it comes from and its data strings.</summary>
[Serializable]
public class SaveableInfo
{
    public string id;
    public List<string> data = new List<string>();
    public bool used;
}

/// <summary>A part of an item's data beyond its strings.</summary>
[Serializable]
public class Item_Data
{
}

/// <summary>Text written on an item (a note).</summary>
[Serializable]
public class Item_Data_Text : Item_Data
{
    public string text = "";
}

/// <summary>What an item lets a hand do with something it is pointed at (deposit it, use it from a menu...).</summary>
[Serializable]
public class Item_InteractionModule
{
    public enum InteractionType
    {
        Deposit,
        OnMenuAction
    }

    public string interactorName = "";
    public string interactionTag = "";
    public Sprite interactionSprite;
    public bool canFocusFastInteract;
    public string interactData = "";
    public InteractionType interactionType;
}

/// <summary>The data of one item, kept while it moves between the world, the bag and the hands.</summary>
[Serializable]
public class Item
{
    public enum InteractType
    {
        Pickup,
        Use,
        None
    }

    public string prefabName = "";
    public string itemName = "";
    public List<string> itemTags = new List<string>();
    public List<string> data = new List<string>();
    public List<Item_Data> dataModules = new List<Item_Data>();
    /// <summary>The world prefab (with its Item_Object) this item is dropped as.</summary>
    public Item_Object itemAsset;
    /// <summary>The hand prefab (with its HandItem) shown while the item is held.</summary>
    public HandItem handItemAsset;
    public Sprite normalSprite;
    public Vector3 upDirection = Vector3.up;
    public Vector3 bagPosition;
    public Quaternion bagRotation = Quaternion.identity;
    public bool allowCosmetics = true;
    public int worth;
    public float weight = 1f;
    public List<AudioClip> pickupSounds = new List<AudioClip>();
    public InteractType interactType = InteractType.Pickup;
    public bool used;
    [NonSerialized] public bool inBag;
    [NonSerialized] public bool hasBeenDestroyed;
    [NonSerialized] public Inventory inventory;
    [NonSerialized] HandItem handItem;
    [NonSerialized] Item_Object dropObject;
    bool isCosmetic;

    public bool HasTag(string tag)
    {
        return itemTags != null && itemTags.Contains(tag);
    }

    /// <summary>The value of the first data string of that type ("type:value"), or "" when there is none.</summary>
    public string GetFirstDataStringByType(string type, bool trim = true)
    {
        if (data == null) return "";
        string head = type + ":";
        foreach (string d in data)
            if (d != null && d.StartsWith(head, StringComparison.Ordinal))
                return trim ? d.Substring(head.Length).Trim() : d.Substring(head.Length);
        return "";
    }

    /// <summary>Sets the first data string of that type to the value, adding one when there is none.</summary>
    public void SetFirstDataStringsofType(string type, string value)
    {
        if (data == null) data = new List<string>();
        string head = type + ":";
        for (int i = 0; i < data.Count; i++)
        {
            if (data[i] != null && data[i].StartsWith(head, StringComparison.Ordinal))
            {
                data[i] = head + value;
                return;
            }
        }
        data.Add(head + value);
    }

    /// <summary>A copy with its own lists; the copy belongs to no inventory, hand or world object.</summary>
    public Item GetClone(Item_Object newObject = null, bool keepUsed = false)
    {
        Item c = (Item)MemberwiseClone();
        c.itemTags = new List<string>(itemTags ?? new List<string>());
        c.data = new List<string>(data ?? new List<string>());
        c.dataModules = new List<Item_Data>(dataModules ?? new List<Item_Data>());
        c.pickupSounds = new List<AudioClip>(pickupSounds ?? new List<AudioClip>());
        c.inventory = null;
        c.handItem = null;
        c.dropObject = newObject;
        c.hasBeenDestroyed = false;
        if (!keepUsed) c.used = used;
        return c;
    }

    public SaveableInfo GetSaveInfo()
    {
        return new SaveableInfo { id = prefabName, data = new List<string>(data ?? new List<string>()), used = used };
    }

    /// <summary>The item a save names: a clone of its prefab's item with the saved data strings.</summary>
    public static Item CreateFromSaveInfo(SaveableInfo info)
    {
        if (info == null || string.IsNullOrEmpty(info.id)) return null;
        GameObject prefab = CL_AssetManager.GetAssetGameObject(info.id, "");
        Item_Object io = prefab != null ? prefab.GetComponent<Item_Object>() : null;
        if (io == null || io.itemData == null) return null;
        Item it = io.itemData.GetClone();
        it.prefabName = info.id;
        it.itemAsset = io;
        it.data = new List<string>(info.data ?? new List<string>());
        it.used = info.used;
        return it;
    }

    public void SetItemAsset(Item_Object asset)
    {
        itemAsset = asset;
        if (asset != null && asset.itemData != null)
        {
            prefabName = asset.itemData.prefabName;
            itemName = asset.itemData.itemName;
            handItemAsset = asset.itemData.handItemAsset;
            normalSprite = asset.itemData.normalSprite;
            itemTags = new List<string>(asset.itemData.itemTags ?? new List<string>());
        }
    }

    public void SetUsed(bool on)
    {
        used = on;
    }

    /// <summary>Made ready by the world object it lies in.</summary>
    public void InitializeItemData(Item_Object owner)
    {
        dropObject = owner;
        hasBeenDestroyed = false;
        if (string.IsNullOrEmpty(prefabName) && owner != null) prefabName = owner.gameObject.name.Replace("(Clone)", "").Trim();
    }

    /// <summary>The item's hand object is made under the hand's model.</summary>
    public void InitializeInHand(Inventory inv, ENT_Player.Hand hand)
    {
        inventory = inv;
        RemoveHandItem();
        if (handItemAsset == null) return;
        Transform parent = hand != null && hand.handModel != null ? hand.handModel : null;
        handItem = UnityEngine.Object.Instantiate(handItemAsset, parent);
        handItem.item = this;
        handItem.hand = hand;
        if (allowCosmetics && hand != null)
            foreach (Cosmetic_HandItem c in hand.currentCosmetics)
                if (c != null) c.SpriteSwap(handItem.gameObject, hand);
    }

    public void ActivateItem(Inventory.ItemHand hand)
    {
        if (handItem != null) handItem.gameObject.SetActive(true);
    }

    public void OnPickup()
    {
        dropObject = null;
    }

    public HandItem GetHandItem()
    {
        return handItem;
    }

    /// <summary>The world object the item lies in, if it lies in one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual Item_Object GetDropObject(bool includeInactive = false)
    {
        if (dropObject == null) return null;
        return includeInactive || dropObject.gameObject.activeInHierarchy ? dropObject : null;
    }

    /// <summary>Puts the item into the world as a copy of its prefab at that place (the database's prefab of its name
    /// when the world copy it came from is gone).</summary>
    public Item_Object PlaceInWorld(Vector3 position, bool activate)
    {
        RemoveHandItem();
        if (itemAsset == null) itemAsset = CL_AssetManager.GetAssetGameObject(prefabName, "")?.GetComponent<Item_Object>();
        if (itemAsset == null) return null;
        Item_Object io = UnityEngine.Object.Instantiate(itemAsset, position, Quaternion.identity);
        io.gameObject.name = prefabName;
        io.itemData = this;
        inventory = null;
        dropObject = io;
        io.gameObject.SetActive(activate);
        return io;
    }

    /// <summary>Using the held item: its hand object does the work.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Use()
    {
        if (handItem != null) handItem.Use();
    }

    public void RemoveHandItem()
    {
        if (handItem != null && handItem.hand != null)
            foreach (Cosmetic_HandItem c in handItem.hand.currentCosmetics)
                if (c != null) c.ReturnSprites();
        if (handItem != null) UnityEngine.Object.Destroy(handItem.gameObject);
        handItem = null;
    }

    public void Destroy(bool destroyObject)
    {
        hasBeenDestroyed = true;
        RemoveHandItem();
        if (inventory != null) inventory.ForgetItem(this);
        inventory = null;
        if (destroyObject && dropObject != null) UnityEngine.Object.Destroy(dropObject.gameObject);
        dropObject = null;
    }
}

/// <summary>An item lying in the world: a hand picks it up.</summary>
public class Item_Object : GameEntity, Clickable
{
    public Item itemData = new Item();
    public bool canPickup = true;
    public event Action<Item_Object> onPickup;
    public UnityEvent onPlaceInInventory = new UnityEvent();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        if (itemData == null) itemData = new Item();
        itemData.InitializeItemData(this);
        if (string.IsNullOrEmpty(entityPrefabID)) entityPrefabID = itemData.prefabName;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool CanPickup()
    {
        return canPickup && itemData != null && !itemData.hasBeenDestroyed;
    }

    public bool CanInteract(Interaction info)
    {
        return CanPickup();
    }

    /// <summary>Picked up: into the hand that took it if it is free, else into the bag.</summary>
    public void Interact(Clickable.InteractionInfo info)
    {
        if (!CanPickup() || Inventory.instance == null) return;
        Item it = itemData;
        onPickup?.Invoke(this);
        it.OnPickup();
        if (info != null && info.hand != null && info.hand.inventoryHand != null && info.hand.inventoryHand.currentItem == null)
            Inventory.instance.AddItemToHand(it, info.hand);
        else
        {
            Inventory.instance.AddItemToInventoryCenter(it);
            onPlaceInInventory?.Invoke();
        }
        itemData = null;
        gameObject.SetActive(false);
        UnityEngine.Object.Destroy(gameObject);
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override BaseEntitySaveData GetEntitySaveData()
    {
        BaseEntitySaveData d = base.GetEntitySaveData();
        if (itemData != null)
        {
            // A set prefab id was already chosen by the base (and seen by its patches); only a missing one is filled.
            if (string.IsNullOrEmpty(entityPrefabID)) d.entityID = itemData.prefabName;
            d.entityData = JsonUtility.ToJson(itemData.GetSaveInfo());
        }
        return d;
    }

    public override void LoadEntitySaveData(BaseEntitySaveData data)
    {
        base.LoadEntitySaveData(data);
        if (data == null || string.IsNullOrEmpty(data.entityData) || itemData == null) return;
        SaveableInfo info = JsonUtility.FromJson<SaveableInfo>(data.entityData);
        if (info == null) return;
        itemData.data = new List<string>(info.data ?? new List<string>());
        itemData.used = info.used;
    }
}
