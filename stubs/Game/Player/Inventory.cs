// Stand-in for the host game's inventory (Inventory, with its ItemHands, Pockets and Pouches): the bag of items,
// what each hand holds, weight and encumbrance. Plain: items go in and out of the bag and the hands, drop into the
// world, and are counted.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory : MonoBehaviour
{
    public static Inventory instance;

    /// <summary>What one of the player's hands holds.</summary>
    public class ItemHand
    {
        public int id;
        public Item currentItem;
        public ENT_Player.Hand hand;
        /// <summary>The sway of the held item's model.</summary>
        public ViewSway handModel;
    }

    /// <summary>A pouch: extra room for a few items.</summary>
    [Serializable]
    public class Pouch
    {
        public int size = 3;
        public List<Item> pouchItems = new List<Item>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool AddItemToPouch(Item item)
        {
            if (item == null || pouchItems.Count >= size) return false;
            pouchItems.Add(item);
            return true;
        }

        public void RemoveItemFromPouch(Item item)
        {
            pouchItems.Remove(item);
        }
    }

    /// <summary>A pocket on a key, holding a pouch.</summary>
    [Serializable]
    public class Pocket
    {
        public string key = "";
        public Pouch pouch;
    }

    public List<Item> bagItems = new List<Item>();
    public ItemHand[] itemHands = new ItemHand[0];
    public List<Pocket> pockets = new List<Pocket>();
    public float maxWeight = 20f;
    float encumberance = 1f;
    static bool showingInventory;

    public virtual void Awake()
    {
        instance = this;
    }

    /// <summary>Gives each of the player's hands an item hand.</summary>
    public void LinkHands(ENT_Player player)
    {
        if (player == null || player.hands == null) return;
        if (itemHands.Length != player.hands.Length)
        {
            ItemHand[] made = new ItemHand[player.hands.Length];
            for (int i = 0; i < made.Length; i++) made[i] = i < itemHands.Length && itemHands[i] != null ? itemHands[i] : new ItemHand { id = i };
            itemHands = made;
        }
        for (int i = 0; i < itemHands.Length; i++)
        {
            ItemHand ih = itemHands[i];
            ih.hand = player.hands[i];
            player.hands[i].inventoryHand = ih;
            if (ih.handModel == null && player.hands[i].handModel != null)
            {
                ih.handModel = player.hands[i].handModel.GetComponent<ViewSway>();
                if (ih.handModel == null) ih.handModel = player.hands[i].handModel.gameObject.AddComponent<ViewSway>();
            }
        }
    }

    public static bool IsShowingInventory()
    {
        return showingInventory;
    }

    public void ShowInventory(bool on)
    {
        showingInventory = on;
    }

    // ---- putting items in -----------------------------------------------------------------------------------------

    /// <summary>Into the bag, placed at that spot of the bag.</summary>
    public void AddItemToInventoryScreen(Vector3 position, Item item, bool playSound = true, bool fromWorld = false, bool calculate = true)
    {
        if (item == null) return;
        // An item still standing in the world goes into the bag from there, as a pickup does.
        Item_Object placed = item.GetDropObject(true);
        if (placed != null)
        {
            item.OnPickup();
            placed.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(placed.gameObject);
        }
        item.bagPosition = position;
        item.inventory = this;
        if (!bagItems.Contains(item)) bagItems.Add(item);
        item.inBag = true;
        if (calculate) CalculateEncumberance(true);
    }

    public void AddItemToInventoryCenter(Item item)
    {
        AddItemToInventoryScreen(new Vector3(0f, 0f, 1f), item, true, false, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void AddItemToHand(Item i, ENT_Player.Hand playerHand)
    {
        if (i == null || playerHand == null) return;
        if (playerHand.inventoryHand == null && ENT_Player.playerObject != null) LinkHands(ENT_Player.playerObject);
        ItemHand ih = playerHand.inventoryHand;
        if (ih == null) { AddItemToInventoryCenter(i); return; }
        if (ih.currentItem != null && ih.currentItem != i) AddItemToInventoryCenter(ih.currentItem);
        TakeFromBag(i);
        i.InitializeInHand(this, playerHand);
        ih.currentItem = i;
        i.inventory = this;
        i.OnPickup();
        i.ActivateItem(ih);
        CalculateEncumberance(true);
    }

    public void AddItemToHand(Item i, int hand)
    {
        ENT_Player p = ENT_Player.playerObject;
        if (p == null || p.hands == null || hand < 0 || hand >= p.hands.Length) { AddItemToInventoryCenter(i); return; }
        AddItemToHand(i, p.hands[hand]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LoadItemsIntoBag(List<Item> itemList)
    {
        if (itemList == null) return;
        foreach (Item it in itemList)
            AddItemToInventoryScreen(it.bagPosition == Vector3.zero ? new Vector3(0f, 0f, 1f) : it.bagPosition, it, false, false, false);
        CalculateEncumberance(true);
    }

    // ---- taking items out -----------------------------------------------------------------------------------------

    public void DropItemFromHand(Vector3 position, int hand, bool throwItem = false, bool playSound = true, bool force = false)
    {
        if (hand < 0 || hand >= itemHands.Length || itemHands[hand].currentItem == null) return;
        Item it = itemHands[hand].currentItem;
        ClearItemFromHand(hand);
        it.PlaceInWorld(position, true);
    }

    public void DropItemIntoWorld(Item item, Vector3 position, bool playSound = true)
    {
        if (item == null) return;
        TakeFromBag(item);
        item.PlaceInWorld(position, true);
        CalculateEncumberance(true);
    }

    public void ClearItemFromHand(int hand)
    {
        if (hand < 0 || hand >= itemHands.Length) return;
        Item it = itemHands[hand].currentItem;
        itemHands[hand].currentItem = null;
        if (it != null)
        {
            it.RemoveHandItem();
            it.inventory = null;
        }
        CalculateEncumberance(true);
    }

    public void DestroyItemInHand(int hand)
    {
        if (hand < 0 || hand >= itemHands.Length) return;
        Item it = itemHands[hand].currentItem;
        ClearItemFromHand(hand);
        if (it != null) it.Destroy(true);
    }

    public void ClearItemFromInventory(Item item)
    {
        TakeFromBag(item);
        CalculateEncumberance(true);
    }

    void TakeFromBag(Item item)
    {
        if (item == null) return;
        bagItems.Remove(item);
        item.inBag = false;
    }

    /// <summary>Forgets an item wherever it is kept here (destroyed items call this).</summary>
    public void ForgetItem(Item item)
    {
        TakeFromBag(item);
        foreach (ItemHand ih in itemHands)
            if (ih.currentItem == item) ih.currentItem = null;
        foreach (Pocket p in pockets)
            if (p.pouch != null) p.pouch.pouchItems.Remove(item);
    }

    public void ClearInventory()
    {
        foreach (Item it in GetItems(true, true, true)) it.Destroy(true);
        bagItems.Clear();
        foreach (ItemHand ih in itemHands) ih.currentItem = null;
        foreach (Pocket p in pockets) if (p.pouch != null) p.pouch.pouchItems.Clear();
        CalculateEncumberance(true);
    }

    // ---- questions ------------------------------------------------------------------------------------------------

    /// <summary>The items kept here: in the bag, in the hands, in the pouches.</summary>
    public List<Item> GetItems(bool bag = true, bool hands = true, bool pouches = true)
    {
        List<Item> all = new List<Item>();
        if (bag) all.AddRange(bagItems);
        if (hands)
            foreach (ItemHand ih in itemHands)
                if (ih.currentItem != null) all.Add(ih.currentItem);
        if (pouches)
            foreach (Pouch p in GetAllPouches()) all.AddRange(p.pouchItems);
        return all;
    }

    public List<Item> GetAllItems()
    {
        return GetItems(true, true, true);
    }

    public List<Pouch> GetAllPouches()
    {
        List<Pouch> all = new List<Pouch>();
        foreach (Pocket p in pockets)
            if (p.pouch != null) all.Add(p.pouch);
        return all;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual List<Item> GetItemsByTag(string itemTag)
    {
        return GetItems(true, true, true).FindAll(i => i.HasTag(itemTag));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetInventoryWeight()
    {
        float w = 0f;
        foreach (Item it in bagItems) w += it.weight;
        return w;
    }

    public void CalculateEncumberance(bool updateUI)
    {
        encumberance = maxWeight > 0f ? 1f - 0.5f * Mathf.Clamp01(GetInventoryWeight() / maxWeight) : 1f;
    }

    /// <summary>The bag's factor on the player's speed: 1 unloaded, down to 0.5 at full weight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetEncumberance()
    {
        return encumberance;
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
