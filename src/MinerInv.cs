// ============================================================
// MinerInv.cs - the bag, holding up to 99 of anything.
// Every item is an item; only how many there are changes.
// ============================================================
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Key what it holds. One bag: 36 slots, up to 99 of whatever is in one, every kind
    /// stacking with its own kind. Selecting a slot puts that thing in your hand, empty
    /// reaches bare, and tones ring when your hands get and give.
    /// </summary>
    internal static class MinerInv
    {
        /// <summary>
        /// Key under which an item's slot number is kept as a data string. GetTag reads it back,
        /// SetTag writes it, and Rebuild uses it to put each item back in its place.
        /// </summary>
        internal const string TagKey = "mcslot";
        /// <summary>
        /// Slot map as the code uses it: 0 to 35 are the main bag, and 36 to 39 are armour, where
        /// Accepts matches def.armorSlot to the index. 40 is the offhand, 41 to 49 are crafting, 50
        /// is the second offhand and 51 is the outer main slot, giving 52 lists in all.
        /// </summary>
        internal const int Hotbar = 9, MainEnd = 36, ArmorStart = 36, Offhand = 40, CraftStart = 41, CraftEnd = 50, SlotCount = 52, OffhandB = 50;
        /// <summary>
        /// The main-bag slot that trades places with Selected on each PairsSwapping. SlotOfHand
        /// gives it to the paired hand whose id matches the main hand.
        /// </summary>
        internal static int OtherSelected = 1;
        /// <summary>
        /// OuterOff has the same value as OffhandB. An outer arm's offhand and the second pair's
        /// offhand therefore read and write the one list at index 50.
        /// </summary>
        internal const int OuterOff = 50, OuterMain = 51;
        /// <summary>
        /// Tag for an item held on the cursor. Rebuild honours it only while MinerInvUI.Open; when
        /// the window is closed, such an item falls through to loose and is inserted like any
        /// other.
        /// </summary>
        internal const int TagCarried = -1;

        /// <summary>
        /// One list per slot. The code here only adds to an empty list, so each list holds at most
        /// one item, and that item's MCItems count is the stack size.
        /// </summary>
        internal static readonly List<Item>[] Slots = new List<Item>[SlotCount];
        /// <summary>
        /// Items on the cursor while the window is open, tagged TagCarried. ReturnLoose empties
        /// this list back into the bag.
        /// </summary>
        internal static readonly List<Item> Carried = new List<Item>();
        /// <summary>
        /// Index of the main-bag slot whose item SlotOfHand maps to the main hand.
        /// </summary>
        internal static int Selected;
        /// <summary>
        /// Hand ids. RefreshBlocked resets them from the hands whose fire buttons are "Hand-Right"
        /// and "Hand-Left".
        /// </summary>
        internal static int RightId = 1, LeftId;
        /// <summary>
        /// LeftHanded swaps the two ids, so with RightId 1 and LeftId 0 the main hand is 1, or 0
        /// when left-handed.
        /// </summary>
        internal static int MainId => HNRSettings.LeftHanded ? LeftId : RightId;
        internal static int OffId => HNRSettings.LeftHanded ? RightId : LeftId;

        /// <summary>
        /// Swaps the selected slot with the offhand. Rebuild runs first so both lists match the
        /// game. When one-armed, nothing is swapped. After the swap, RetagAll writes the new
        /// indexes into the items, Sync puts the hands right and MCSave is marked.
        /// </summary>
        internal static void MainHandChanged()
        {
            if (!Active) return;
            Rebuild();
            if (Witheromeo.OneArmed) return;
            var later = Slots[Selected];
            var earlier = Slots[Offhand];
            // Copied before clearing, because the next line empties the list this copy comes from.
            var swap = new List<Item>(later);
            later.Clear(); later.AddRange(earlier);
            earlier.Clear(); earlier.AddRange(swap);
            RetagAll();
            Sync();
            MCSave.MarkDirty();
        }

        /// <summary>
        /// Asks for the next SyncIfMoved to run a full Sync.
        /// </summary>
        internal static void MarkDirty()
        {
            dirty = true;
        }

        /// <summary>
        /// Set only inside RunInternal. AddToHandPatch returns straight to the game's method while
        /// it is set, so this class's own calls into the inventory are not taken over again.
        /// </summary>
        private static bool internalOp;
        /// <summary>
        /// Frame number of the last Active evaluation; activeCache holds that frame's answer.
        /// </summary>
        private static int activeFrame = -1;
        private static bool activeCache;
        /// <summary>
        /// Frame of the last Rebuild. CanPickupPatch skips its own Rebuild when this equals the
        /// current frame.
        /// </summary>
        private static int rebuiltFrame = -1;
        /// <summary>
        /// Starts true so the first Rebuild empties the pouches. PouchPatch sets it again whenever
        /// the game adds to a pouch.
        /// </summary>
        private static bool pouchFilled = true;
        /// <summary>
        /// Items Take has already handled in this Rebuild, so an item found both in a hand and in
        /// the bag is placed once.
        /// </summary>
        private static readonly HashSet<Item> seen = new HashSet<Item>();
        /// <summary>
        /// Items with no free tagged place, placed at the end of Rebuild after every tagged item
        /// has claimed its slot.
        /// </summary>
        private static readonly List<Item> loose = new List<Item>();
        /// <summary>
        /// Snapshot of bagItems for Rebuild to walk, since Take can Discard and so change the
        /// game's list mid-loop.
        /// </summary>
        private static readonly List<Item> bagCopy = new List<Item>();

        /// <summary>
        /// Fills every slot with its list before any other member runs. It also hooks scene changes
        /// so entries kept aside from the old scene are forgotten and the next SyncIfMoved syncs.
        /// </summary>
        static MinerInv()
        {
            for (int i = 0; i < SlotCount; i++)
                Slots[i] = new List<Item>();
            SceneManager.activeSceneChanged += (a, b) => { aside.Clear(); dirty = true; };
        }

        /// <summary>On while the Miner is switched on and has a body.</summary>
        internal static bool Active
        {
            get
            {
                // The answer is computed once per frame. Every later read in the same frame
                // returns activeCache, even if the player or toggle changed in between.
                if (activeFrame == Time.frameCount) return activeCache;
                activeFrame = Time.frameCount;
                ENT_Player pl = ENT_Player.playerObject;
                activeCache = ModToggle.On && pl != null && Inventory.instance != null && MinerBuilder.IsCharacter(pl);
                return activeCache;
            }
        }

        // -- tags ------------------------------------------------
        internal static int GetTag(Item i)
        {
            // A missing or unparsable tag reads as -100. Every range check in the class treats
            // -100 as having no place.
            return int.TryParse(MCItems.Data(i, TagKey), out int t) ? t : -100;
        }

        /// <summary>Was anything moved at all. Then the hands are put right once, late, once things have settled.</summary>
        private static bool dirty = true;

        /// <summary>
        /// Remembers an item's old place, per subject held.
        /// </summary>
        private static readonly Dictionary<Item, (Item subject, int tag)> aside = new Dictionary<Item, (Item, int)>();

        /// <summary>
        /// Which hands have decided to let go.
        /// </summary>
        private static readonly bool[] chosen = new bool[2];
        /// <summary>
        /// Buffer of wanted items reused by the outermost SyncHands. It grows to HandCount when
        /// needed and is never shrunk.
        /// </summary>
        private static Item[] wantBuf = new Item[4];
        /// <summary>
        /// Nesting depth of Sync. It rises above 1 when a game method called during SyncHands comes
        /// back into Sync.
        /// </summary>
        private static int syncDepth;
        /// <summary>
        /// Returns early when the tag is unchanged, so rewriting the same slot does not raise dirty
        /// and cause another Sync.
        /// </summary>
        internal static void SetTag(Item i, int slot)
        {
            if (GetTag(i) == slot) return;
            i.SetFirstDataStringsofType(TagKey, slot.ToString());
            dirty = true;
        }

        // -- what goes where -------------------------------------
        /// <summary>Armour slots take only their own piece; the offhand takes nothing one-armed.</summary>
        internal static bool Accepts(int slot, Item item)
        {
            // Checks run in order: the offhand when one-armed, then slots 50 and 51 by the
            // ThingArms flags, then armour, then a plain range test. For example, a piece whose
            // def.armorSlot is 38 is taken only by slot 38.
            if (slot == Offhand && Witheromeo.OneArmed) return false;
            // Slot 50 is open with item pairs or outer slots; slot 51 only with outer slots.
            if (slot == OffhandB || slot == OuterMain)
                return (ThingArms.ItemPairs && slot == OffhandB) || ThingArms.OuterSlots;
            if (slot >= MainEnd && slot < Offhand)
            {
                if (Witheromeo.OneArmed) return false;
                MCItemDef def = MCItems.DefOf(item);
                return def != null && def.armorSlot == slot;
            }
            // Main and crafting slots take anything; negative indexes and indexes from 52 up take
            // nothing.
            return slot >= 0 && slot < SlotCount;
        }

        /// <summary>
        /// The slot is not consulted. MaxStack is capped at 99, so 64 gives 64 and 200 gives 99.
        /// </summary>
        internal static int MaxIn(int slot, Item item)
        {
            return Mathf.Min(99, MinerItems.MaxStack(item));
        }

        /// <summary>What is there, the whole pile or one stack.</summary>
        internal static int Count(Item i)
        {
            return MCItems.Count(i);
        }

        /// <summary>
        /// Sums the counts of every item in the list; null or empty gives 0.
        /// </summary>
        internal static int Count(List<Item> s)
        {
            int n = 0;
            if (s != null)
                foreach (Item i in s) n += MCItems.Count(i);
            return n;
        }

        /// <summary>Whether these can stack in this place.</summary>
        private static bool Fits(int slot, Item item)
        {
            // && binds tighter than ||, so the slot must accept the item and then be either empty
            // or hold the same kind with room. For example, with 60 already there and a cap of 99,
            // adding 39 fits but adding 40 does not.
            List<Item> s = Slots[slot];
            return Accepts(slot, item) && (s.Count == 0 || MinerItems.SameStack(s[0], item)
                && Count(s) + Count(item) <= MaxIn(slot, item));
        }

        /// <summary>Let it go, from the world if it has been put down.</summary>
        internal static void Discard(Item it)
        {
            // Already destroyed or null items are ignored. The holding hand is found before the
            // work runs inside RunInternal.
            if (it == null || it.hasBeenDestroyed) return;
            dirty = true;
            Inventory inv = Inventory.instance;
            int hand = HandHolding(it);
            RunInternal(() =>
            {
                // An item in a hand is destroyed through the hand; any other is taken out of
                // bagItems and destroyed directly.
                if (hand >= 0 && inv != null) inv.DestroyItemInHand(hand);
                else
                {
                    inv?.bagItems.Remove(it);
                    it.Destroy(true);
                }
            });
        }

        /// <summary>
        /// Splits n off a stack; the whole stack when n covers it.
        /// </summary>
        internal static Item Split(Item src, int n)
        {
            // Example: src holds 10 and n is 3, so the clone gets 3 and src keeps 7. When n is 10
            // or more, src itself comes back with its count unchanged, so the caller gets the same
            // object.
            int full = Count(src);
            if (n >= full) return src;
            Item clone = src.GetClone();
            MCItems.SetCount(clone, n);
            MCItems.SetCount(src, full - n);
            return clone;
        }

        /// <summary>All of a stack moved whole if it will all fit, otherwise a count moves.</summary>
        internal static void MoveUnits(List<Item> from, List<Item> to, int n)
        {
            // n is clamped to the total in from, and nothing happens for zero or for a move within
            // the same list.
            n = Mathf.Min(n, Count(from));
            if (n <= 0 || from == to) return;
            dirty = true;
            // Only the last entry of from is moved or split.
            Item head = from[from.Count - 1];
            if (to.Count > 0)
            {
                // Onto a non-empty target, the count is added to its first item. Example: head 5,
                // n 3, target 10 gives target 13 and head 2; with n 5 the head is removed and
                // discarded.
                Item onto = to[0];
                MCItems.SetCount(onto, Count(onto) + n);
                int left = Count(head) - n;
                if (left <= 0) { from.Remove(head); Discard(head); }
                else MCItems.SetCount(head, left);
            }
            else if (n >= Count(head))
            {
                from.Remove(head);
                to.Add(head);
            }
            else to.Add(Split(head, n));        // one of a stack lands here
        }

        /// <summary>Take it off everywhere, back to loose.</summary>
        internal static void Detach(Item it)
        {
            // A held item is first put back in the bag by Stash, then taken out of bagItems, and
            // its world object is hidden.
            Inventory inv = Inventory.instance;
            if (it == null || inv == null) return;
            dirty = true;
            int h = HandHolding(it);
            if (h >= 0) Stash(h);
            inv.bagItems.Remove(it);
            Item_Object obj = it.GetDropObject();
            if (obj != null) obj.gameObject.SetActive(false);
        }

        /// <summary>Letting go refuses while the thing refuses: an eye mid-blink stays.</summary>
        internal static bool CanLetGo(int h)
        {
            // An empty hand can always let go. A thrown exception also counts as yes, so one
            // broken hand item cannot hold a hand forever.
            Item it = HandItem(h);
            if (it == null) return true;
            try
            {
                HandItem hi = it.GetHandItem();
                return hi == null || hi.CanDrop();
            }
            catch { return true; }
        }

        /// <summary>
        /// Out-of-range indexes, a missing inventory and destroyed items all read as an empty hand.
        /// </summary>
        internal static Item HandItem(int h)
        {
            Inventory inv = Inventory.instance;
            Item it = inv != null && inv.itemHands != null && h >= 0 && h < inv.itemHands.Length
                ? inv.itemHands[h].currentItem : null;
            return it == null || it.hasBeenDestroyed ? null : it;
        }

        /// <summary>
        /// First hand index holding this exact item, or -1.
        /// </summary>
        internal static int HandHolding(Item item)
        {
            for (int i = 0; i < HandCount(); i++)
                if (HandItem(i) == item) return i;
            return -1;
        }

        /// <summary>How many hands there are, and never below two.</summary>
        internal static int HandCount()
        {
            // Takes the smaller of the inventory's item hands and the player's hands, then raises
            // it to at least 2. Four item hands with two player hands give 2; no inventory gives
            // 2.
            Inventory inv = Inventory.instance;
            ENT_Player pl = ENT_Player.playerObject;
            int n = inv != null && inv.itemHands != null ? inv.itemHands.Length : 2;
            if (pl != null && pl.hands != null) n = Mathf.Min(n, pl.hands.Length);
            return Mathf.Max(2, n);
        }

        /// <summary>
        /// With outer slots, the player's hand object decides: outer arms, where ThingArms.Slot is
        /// 2 or more, map to 51 for the main id and 50 otherwise. Inner hands map to Selected or
        /// 40, or to -1 when unmatched.
        /// </summary>
        internal static int SlotOfHand(int h)
        {
            if (ThingArms.OuterSlots)
            {
                ENT_Player pl = ENT_Player.playerObject;
                ENT_Player.Hand hand = pl != null && pl.hands != null && h >= 0 && h < pl.hands.Length ? pl.hands[h] : null;
                if (hand == null) return -1;
                if (ThingArms.Slot(hand) >= 2) return hand.id != MainId ? OuterOff : OuterMain;
                if (hand.id != MainId) return hand.id == OffId ? Offhand : -1;
                return Selected;
            }
            // Without outer slots, the index itself is compared with the ids. With pairs, hand 3
            // when MainId is 1 gives 3 - 2 = 1, so OtherSelected; hand 2 gives slot 50.
            if (h == MainId) return Selected;
            if (h == OffId) return Offhand;
            if (h >= 2 && ThingArms.ItemPairs) return (h - 2) != MainId ? OffhandB : OtherSelected;
            return -1;
        }

        /// <summary>
        /// Like SlotOfHand but from a hand object. A null hand counts as the offhand, and an inner
        /// hand that is not the main one also gets slot 40.
        /// </summary>
        internal static int SlotOf(ENT_Player.Hand hand)
        {
            if (hand != null && ThingArms.OuterSlots && ThingArms.Slot(hand) >= 2)
                return hand.id != MainId ? OuterOff : OuterMain;
            return hand == null || hand.id != MainId ? Offhand : Selected;
        }

        /// <summary>
        /// Q with item pairs: two things to carry in one hand. The stashes swap whole.
        /// </summary>
        internal static void PairsSwapping()
        {
            // Swaps the two selected main-bag slots and the contents of slots 40 and 50. There is
            // no Sync here: Look sees the change to Selected and OtherSelected, and changed tags
            // raise dirty, so the next SyncIfMoved re-equips.
            if (!Active || !ThingArms.ArmsHoldItems) return;
            Rebuild();
            (Selected, OtherSelected) = (OtherSelected, Selected);
            var offhand = Slots[Offhand];
            var second = Slots[OffhandB];
            var swap = new List<Item>(offhand);
            offhand.Clear(); offhand.AddRange(second);
            second.Clear(); second.AddRange(swap);
            RetagAll();
            MCSave.MarkDirty();
        }

        /// <summary>
        /// A stack of 1 or none is left alone. Otherwise the held item keeps 1 and the rest is
        /// split off. For example, 5 tagged 4 becomes 1 held plus 4 tagged -3, remembered with the
        /// held item and tag 4.
        /// </summary>
        internal static void SetAside(Item item)
        {
            int n = Count(item);
            if (n <= 1) return;
            int back = GetTag(item);
            Item rest = Split(item, n - 1);
            // -3 lies outside every slot range, so the split part has no place while set aside.
            SetTag(rest, -3);
            aside[rest] = (item, back);
            dirty = true;
            EnsureStored(rest);     // a loose duplicate is a loose item; next taken puts it with its kind
        }

        // -- state <- game ---------------------------------------
        /// <summary>
        /// Reads where things actually are. The game owns hands and its own bag, so ours
        /// is rebuilt from them rather than trusted.
        /// </summary>
        internal static void Rebuild()
        {
            // Does nothing without an inventory. All slots, Carried, seen and loose are emptied
            // before being filled again from the game.
            Inventory inv = Inventory.instance;
            if (inv == null) return;
            rebuiltFrame = Time.frameCount;
            foreach (List<Item> s in Slots) s.Clear();
            Carried.Clear();
            seen.Clear();
            loose.Clear();
            // Read once, so every Take in this pass agrees on whether crafting slots and Carried
            // count.
            bool open = MinerInvUI.Open;

            void Take(Item it)
            {
                if (it == null || !seen.Add(it)) return;
                // A destroyed item is also dropped from aside so that dictionary does not keep it.
                if (it.hasBeenDestroyed) { aside.Remove(it); return; }
                // The staff is no bag item: the held clone stays in the hand, any other is discarded.
                if (ArchieStaff.Is(it)) { ArchieStaff.Found(it); return; }
                // While it is in use, forget the state: otherwise every frame between
                // starting to use it and finishing would queue a put-away.
                if (it.HasTag("inuse") && HandHolding(it) < 0) return;

                // Away if something has filled what it came from, home if not.
                if (aside.TryGetValue(it, out var w))
                {
                    // While the item it was split from is still in a hand, the set-aside part
                    // stays out of every slot. Once that item is gone, the part gets its old tag
                    // back and is placed normally.
                    if (w.subject != null && !w.subject.hasBeenDestroyed && HandHolding(w.subject) >= 0)
                        return;
                    aside.Remove(it);
                    SetTag(it, w.tag);
                }
                int tag = GetTag(it);
                if (tag == TagCarried && open) { Carried.Add(it); return; }

                // Crafting tags 41 to 49 count only while the window is open. Otherwise such an
                // item goes on to the merge check and then to loose.
                if (tag >= 0 && tag < SlotCount
                    && (tag < CraftStart || tag >= CraftEnd || open) && Accepts(tag, it)
                    && Slots[tag].Count == 0)
                { Slots[tag].Add(it); return; }

                // A tag holding a kind that has room left gets this one there, instead
                // of letting the game start another stack.
                if (tag >= 0 && tag < SlotCount
                    && (tag < CraftStart || tag >= CraftEnd || open) && Fits(tag, it))
                { MCItems.SetCount(Slots[tag][0], Count(Slots[tag][0]) + Count(it)); Discard(it); return; }

                loose.Add(it);
            }

            // Every pouch is emptied into the game's bag, skipping items already there or held, so
            // pouches never keep anything from this bag.
            if (pouchFilled)
            {
                pouchFilled = false;
                foreach (Inventory.Pouch p in inv.GetAllPouches())
                    if (p?.pouchItems != null && p.pouchItems.Count > 0)
                        foreach (Item it in p.pouchItems.ToArray())
                        {
                            // Iterates over a copy, since removing from the pouch changes
                            // pouchItems.
                            p.RemoveItemFromPouch(it);
                            if (!inv.bagItems.Contains(it) && HandHolding(it) < 0) inv.bagItems.Add(it);
                        }
            }

            // Hands are read before the bag, so held items claim their tagged slots before bag
            // items that carry the same tag.
            Take(HandItem(MainId));
            Take(HandItem(OffId));
            for (int h = 2; h < HandCount(); h++) Take(HandItem(h));    // the cart arms hold goods too

            bagCopy.Clear();
            bagCopy.AddRange(inv.bagItems);
            foreach (Item it in bagCopy) Take(it);

            if (loose.Count > 0)
                foreach (Item it in loose.ToArray())
                {
                    int flung = HandHolding(it);
                    // Hand slot for a held item, -1 for a bag item.
                    int at = flung >= 0 ? SlotOfHand(flung) : -1;
                    // A held item takes its hand's place when that place is free.
                    if (at >= 0 && Slots[at].Count == 0 && Accepts(at, it))
                    {
                        Slots[at].Add(it);
                        SetTag(it, at);
                    }
                    else if (Insert(it, at, false) > 0) DropToWorld(it);
                }
        }

        /// <summary>
        /// Puts the rest of a stack in somewhere with room. Returns what is left over.
        /// </summary>
        internal static int Insert(Item item, int preferred, bool sync = true)
        {
            // Stackable items first top up slots of the same kind, in this order: a preferred slot
            // of 50 or more, then Selected, then the offhand, then every other main slot. Example
            // with a cap of 64: Selected 60 and slot 5 at 50, inserting 20, gives 4 and 14 with 2
            // left over.
            int rest = Count(item);
            if (MinerItems.MaxStack(item) > 1)
            {
                // A slot already holding this kind comes first, so the stack joins it
                // instead of starting another.
                var order = new List<int> { Selected, Offhand };
                if (preferred >= OffhandB) order.Insert(0, preferred);
                for (int s = 0; s < MainEnd; s++) if (s != Selected) order.Add(s);
                foreach (int s in order)
                {
                    List<Item> at = Slots[s];
                    if (at.Count == 0 || !MinerItems.SameStack(at[0], item) || !Accepts(s, item)) continue;
                    int room = MaxIn(s, item) - Count(at);
                    if (room <= 0) continue;
                    int put = Mathf.Min(room, rest);
                    MCItems.SetCount(at[0], Count(at[0]) + put);
                    rest -= put;
                    // Fully absorbed: the incoming item is destroyed and 0 is returned.
                    if (rest <= 0) { Discard(item); if (sync) Sync(); return 0; }
                }
                // The item now carries only the part that found no stack.
                MCItems.SetCount(item, rest);
            }
            int free = -1;
            // The preferred slot is used only if it is empty and accepts the item; otherwise the
            // first empty main slot from 0 up is taken. -1 or -100 never counts as a preferred
            // slot.
            if (preferred >= 0 && Slots[preferred].Count == 0 && Accepts(preferred, item)) free = preferred;
            else
                for (int i = 0; i < MainEnd; i++)
                    if (Slots[i].Count == 0) { free = i; break; }
            // No empty slot: the leftover count is returned, and the item stays wherever it was.
            if (free < 0) return rest;
            Slots[free].Add(item);
            SetTag(item, free);
            // Makes sure the game's bag has the item when no hand holds it, so the next Rebuild
            // finds it.
            EnsureStored(item);
            if (sync) Sync();
            return 0;
        }

        /// <summary>Whether a stack can be taken whole in this pass.</summary>
        internal static bool CanFit(Item item, int preferred = -1)
        {
            // A preferred slot counts only when it is the offhand or 50 and up. It passes when
            // empty or when it holds the same kind below its cap.
            if ((preferred == Offhand || preferred >= OffhandB) && preferred < SlotCount
                && Accepts(preferred, item)
                && (Slots[preferred].Count == 0
                    || (MinerItems.SameStack(Slots[preferred][0], item)
                        && Count(Slots[preferred]) < MaxIn(preferred, item))))
                return true;
            // Main slots pass when empty or when they have room for at least one more of the same
            // kind.
            for (int s = 0; s < MainEnd; s++)
                if (Slots[s].Count == 0
                    || (MinerItems.SameStack(Slots[s][0], item)
                        && Count(Slots[s]) < MaxIn(s, item))) return true;
            // An empty offhand is not counted here; only one already holding this kind with room
            // is.
            return Slots[Offhand].Count > 0 && Accepts(Offhand, item)
                && MinerItems.SameStack(Slots[Offhand][0], item)
                && Count(Slots[Offhand]) < MaxIn(Offhand, item);
        }

        /// <summary>
        /// Makes sure the game's bag holds the item when no hand does.
        /// </summary>
        internal static void EnsureStored(Item item)
        {
            Inventory inv = Inventory.instance;
            // Returns early when a hand holds the item or the bag already lists it, so the item is
            // never added twice.
            if (HandHolding(item) >= 0 || inv.bagItems.Contains(item)) return;
            // The call is made through RunInternal so AddToHandPatch lets it through.
            RunInternal(() => inv.AddItemToInventoryScreen(Vector3.forward + UnityEngine.Random.insideUnitSphere * 0.01f, item, true, false, true));
        }

        /// <summary>Every entry says where it is, so an item that has been moved, or that this world did not have, finds the way back.</summary>
        internal static void RetagAll()
        {
            // Writes each slot's index into its items and Carried's items as TagCarried, adding
            // each to the game's bag when no hand holds it.
            for (int s = 0; s < SlotCount; s++)
                foreach (Item i in Slots[s])
                {
                    SetTag(i, s);
                    EnsureStored(i);
                }
            foreach (Item i in Carried)
            {
                SetTag(i, TagCarried);
                EnsureStored(i);
            }
        }

        /// <summary>An empty-handed press of a hand button is that hand being dropped.</summary>
        internal static void Chose(int h)
        {
            // The uint cast rejects negative values and values of 2 or more in one comparison, so
            // only the first two hands can be chosen.
            if ((uint)h < 2) chosen[h] = true;
            dirty = true;       // more than one pickup can be chosen between syncs
        }

        internal static void Unchoose()
        {
            // Clears both choices and asks for a Sync.
            chosen[0] = false; chosen[1] = false;
            dirty = true;
        }

        /// <summary>
        /// Put the hands right after something that may have moved them.
        /// </summary>
        internal static void SyncIfMoved()
        {
            // While inactive, dirty stays set so the first active frame syncs. Look(false)
            // compares without storing what it saw.
            if (!Active) { dirty = true; return; }
            if (dirty || Look(false)) Sync();
        }

        /// <summary>
        /// Does nothing while inactive. dirty is cleared before SyncHands so that SyncHands can set
        /// it again when a hand did not take.
        /// </summary>
        internal static void Sync()
        {
            if (!Active) return;
            dirty = false;
            syncDepth++;
            try { SyncHands(); }
            finally { syncDepth--; }
            // Records what the hands look like now, so the next SyncIfMoved syncs only on a
            // change.
            Look(true);
        }

        private static void SyncHands()
        {
            // Steps in order: rebuild, work out the wanted item per hand, stash unwanted items,
            // release chosen grips, equip empty hands, and leave dirty set if any hand still
            // differs.
            Rebuild();
            ENT_Player pl = ENT_Player.playerObject;
            int n = HandCount();
            Item[] want;
            if (syncDepth > 1) want = new Item[n]; // a patched handler calls back in here; don't share the buffer
            else
            {
                if (wantBuf.Length < n) wantBuf = new Item[n];
                want = wantBuf;
                // Clears the buffer past n, so entries from a run with more hands do not remain.
                for (int i = n; i < want.Length; i++) want[i] = null;
            }
            for (int h = 0; h < n; h++)
            {
                // A hand with no slot, or whose slot is empty, wants nothing.
                int s = SlotOfHand(h);
                want[h] = s >= 0 && Slots[s].Count > 0 ? Slots[s][0] : null;
            }
            if (ArchieStaff.Want(pl) is Item staff) want[MainId] = staff;   // the staff out takes the main hand
            if (Witheromeo.OneArmed) want[1] = null;    // never even pass holding the carried thing through hand two
            for (int h = 0; h < n; h++)
            {
                // Hands holding nothing, or what they should hold, are left alone.
                Item it = HandItem(h);
                if (it == null || it == want[h]) continue;
                if (!CanLetGo(h))
                {
                    // The eye mid-blink: ask it to skip the blink itself, then wait a frame.
                    if (it.GetHandItem() is HandItem_BlinkEye eye && eye.used) eye.CancelBlink();
                }
                // Checked again, because cancelling the blink may let the hand go now. If it still
                // cannot, the item stays and dirty brings another try.
                if (CanLetGo(h)) Stash(h);
            }
            for (int h = 0; h < 2; h++)
            {
                // Only the first two hands: something is wanted there that the hand is not
                // holding.
                bool onButton = want[h] != null && HandItem(h) != want[h];
                if (!onButton) { chosen[h] = false; continue; }
                // A choice is acted on only for a living player outside Dungeon with a hand that
                // is gripping something. DropHand releases that grip so the next pass can equip
                // the wanted item.
                if (!chosen[h] || pl.dead || Dungeon.Active || pl.hands[h].interactState == ENT_Player.InteractType.None) continue;
                try { pl.hands[h].DropHand(true); }
                catch (Exception e) { Plugin.Log.LogWarning("[mcinv] let go: " + e.Message); }
            }
            // No equipping while the player cannot hold items or is dead.
            bool may = ENT_Player.CanHoldItems() && !pl.dead;
            if (may)
                for (int h = 0; h < n; h++)
                    if (want[h] != null && HandItem(h) == null && HandHolding(want[h]) < 0
                        && pl.hands[h].interactState == ENT_Player.InteractType.None)
                        Equip(want[h], h);
            // Did not take means still waiting to. Remember that and look again, or the
            // hand sits empty while the bag says it is being held.
            for (int h = 0; h < n; h++)
            {
                Item now = HandItem(h);
                // A wrong item still held, or an empty idle hand that could have taken, keeps
                // dirty set. An empty hand that is busy interacting does not force a resync every
                // frame.
                if (now != want[h] && (now != null || (may && pl.hands[h].interactState == ENT_Player.InteractType.None)))
                {
                    dirty = true;
                    break;
                }
            }
            // The shared buffer is cleared so it keeps no item references between syncs.
            if (syncDepth <= 1)
                for (int h = 0; h < n; h++) want[h] = null;
        }

        /// <summary>
        /// Everything a Sync's outcome can turn on, cheap to compare.
        /// </summary>
        private static int Flags(ENT_Player pl)
        {
            // ThingArms.Set fills the bits from 8 up, leaving the low eight bits for the flags.
            // For example, an open window while left-handed gives 1 | 16 = 17 added to Set << 8.
            int f = ThingArms.Set << 8;
            if (MinerInvUI.Open) f |= 1;
            if (ENT_Player.CanHoldItems()) f |= 2;
            if (pl.dead) f |= 4;
            if (Dungeon.Active) f |= 8;
            if (HNRSettings.LeftHanded) f |= 16;
            if (Witheromeo.OneArmed) f |= 32;
            if (ThingArms.ItemPairs) f |= 64;
            if (ThingArms.OuterSlots) f |= 128;
            return f;
        }

        /// <summary>
        /// Did anything a Sync reads change since the last look. Keeping remembers what was seen.
        /// </summary>
        private static bool Look(bool keep)
        {
            // A missing inventory or player always counts as changed.
            Inventory inv = Inventory.instance;
            ENT_Player pl = ENT_Player.playerObject;
            if (inv == null || pl == null) return true;
            // At most LookHands hands are compared, matching the size of the arrays kept.
            int n = Mathf.Min(HandCount(), LookHands);
            int bags = inv.bagItems != null ? inv.bagItems.Count : 0;
            int flags = Flags(pl);
            // Compares object identity, bag size, hand count, both selections and the flag word
            // with the last kept snapshot.
            bool moved = !ReferenceEquals(inv, lookInv)
                || !ReferenceEquals(pl, lookPl)
                || bags != lookBag
                || n != lookN
                || Selected != lookSel || OtherSelected != lookOther
                || flags != lookFlags;
            for (int h = 0; h < n; h++)
            {
                Item it = HandItem(h);
                ENT_Player.Hand hand = pl.hands != null && h < pl.hands.Length ? pl.hands[h] : null;
                ENT_Player.InteractType grip = hand != null ? hand.interactState : ENT_Player.InteractType.None;
                // Per hand, a different item, hand object or interaction state counts as moved.
                if (!ReferenceEquals(it, lookItem[h]) || !ReferenceEquals(hand, lookHand[h]) || grip != lookGrip[h]) moved = true;
                if (keep) { lookItem[h] = it; lookHand[h] = hand; lookGrip[h] = grip; }
            }
            if (keep)
            {
                // Entries past the current hand count are cleared, so a later rise in the count
                // compares against nothing.
                for (int h = n; h < lookItem.Length; h++) { lookItem[h] = null; lookHand[h] = null; }
                lookInv = inv; lookPl = pl; lookBag = bags; lookN = n; lookSel = Selected; lookOther = OtherSelected; lookFlags = flags;
            }
            return moved;
        }

        /// <summary>
        /// Puts an item in hand h as the game's inventory expects: initialise, assign, pick up,
        /// leave the bag, activate, then recompute encumbrance. Any exception is logged and stops
        /// the remaining steps.
        /// </summary>
        private static void Equip(Item item, int h)
        {
            Inventory inv = Inventory.instance;
            ENT_Player.Hand hand = ENT_Player.playerObject.hands[h];
            try
            {
                item.InitializeInHand(inv, hand);
                inv.itemHands[h].currentItem = item;
                item.inventory = inv;
                item.OnPickup();
                inv.bagItems.Remove(item);
                inv.itemHands[h].currentItem.ActivateItem(inv.itemHands[h]);
                // Stash sets this back to zero when the hand is emptied.
                inv.itemHands[h].handModel.targetOffset = Vector3.down * 0.6f;
                inv.CalculateEncumberance(true);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[mcinv] equip {item.prefabName}: {e.Message}"); }
        }

        /// <summary>
        /// Returns hand h's item to the game's bag. A lodged pick is released, OnDrop runs, the
        /// item is placed 1.9 units in front of the camera and then added to the inventory screen
        /// from that spot.
        /// </summary>
        internal static void Stash(int h)
        {
            Inventory inv = Inventory.instance;
            Inventory.ItemHand hand = inv.itemHands[h];
            Item cur = hand.currentItem;
            if (cur == null) return;
            try
            {
                // A lodged pick is freed first.
                if (MinerPickaxe.IsLodged(ENT_Player.playerObject.hands[h]))
                    MinerPickaxe.Release(ENT_Player.playerObject.hands[h], false, false);
                cur.GetHandItem()?.OnDrop();
                Transform t = ENT_Player.playerObject.cam.transform;
                Vector3 pos = t.position + t.forward * 1.9f;
                cur.PlaceInWorld(pos, true);
                RunInternal(() => inv.AddItemToInventoryScreen(pos, cur, false, false, true));
                cur.inventory = inv;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[mcinv] stash {cur.prefabName}: {e.Message}"); }
            // Done after the try, so the hand ends up empty and idle even when a step threw.
            hand.currentItem = null;
            hand.handModel.targetOffset = Vector3.zero;
            ENT_Player.playerObject.hands[h].interactState = ENT_Player.InteractType.None;
        }

        /// <summary>Let a thing out where you are looking, as the game does it.</summary>
        internal static void DropToWorld(Item item)
        {
            // Nothing happens without an inventory, player or item. In Dungeon the item goes to
            // Dungeon.Drop instead.
            Inventory inv = Inventory.instance;
            ENT_Player pl = ENT_Player.playerObject;
            if (inv == null || pl == null || item == null) return;
            if (Dungeon.Active) { Dungeon.Drop(item); return; }
            // Items that split in the world drop one unit at a time: a stack of 3 sends two single
            // clones, each stored first, then drops the original holding 1.
            if (MinerSalvage.SplitsInWorld(item))
                for (int n = Count(item); n > 1; n--)
                {
                    Item one = Split(item, 1);
                    EnsureStored(one);
                    DropToWorld(one);
                }
            Transform t = pl.cam.transform;
            Vector3 pos = t.position + t.forward;
            int h = HandHolding(item);
            // A hand that cannot let go keeps it; a lodged pick is freed first.
            if (h >= 0 && !CanLetGo(h)) return;
            if (h >= 0 && MinerPickaxe.IsLodged(pl.hands[h])) MinerPickaxe.Release(pl.hands[h], false, true);
            // Clearing the tag keeps the next Rebuild from giving the item a slot again.
            SetTag(item, -100);
            RunInternal(() => { if (h >= 0) inv.DropItemFromHand(pos, h, false, true, false); else inv.DropItemIntoWorld(item, pos, true); });
            // The item leaves every slot and Carried, so this class's own lists agree with the
            // drop at once.
            foreach (List<Item> s in Slots) s.Remove(item);
            Carried.Remove(item);
        }

        /// <summary>Runs a change our own patches let through, without recursing.</summary>
        internal static void RunInternal(Action a)
        {
            // The previous flag is restored rather than cleared, so a nested RunInternal does not
            // end the outer one early.
            bool was = internalOp;
            internalOp = true;
            try { a(); } finally { internalOp = was; }
        }

        // -- cleanup ---------------------------------------------
        /// <summary>Off with the Miner, with no hold on the game left; what is loose stays.</summary>
        internal static void Forget()
        {
            // Only this class's lists and aside are emptied. dirty makes the next active
            // SyncIfMoved rebuild from the game.
            foreach (List<Item> s in Slots) s.Clear();
            Carried.Clear();
            aside.Clear();
            dirty = true;
        }

        /// <summary>The window closing: crafting has no window until it is back.</summary>
        internal static void ReturnLoose()
        {
            // Carried and crafting items are collected before their lists are cleared. Each is
            // untagged, inserted with TagCarried, which gives no preferred slot, and dropped if no
            // room is left. Then every slot is retagged and the hands synced.
            var back = new List<Item>(Carried);
            for (int s = CraftStart; s < CraftEnd; s++) back.AddRange(Slots[s]);
            Carried.Clear();
            for (int s = CraftStart; s < CraftEnd; s++) Slots[s].Clear();
            foreach (Item i in back)
            {
                SetTag(i, -100);
                if (Insert(i, TagCarried, false) > 0) DropToWorld(i);
            }
            RetagAll();
            Sync();
        }

        // -- keys ------------------------------------------------
        internal static void ForgetButtons()
        {
            // A null player makes RefreshBlocked rebuild its sets on the next GetButton.
            blockedFor = null;
        }

        /// <summary>
        /// Runs once per player object. It fills blocked with inventory, hand-swap, throw and
        /// pocket keys, records every fire button, and sets RightId and LeftId, from which MainId
        /// and OffId follow.
        /// </summary>
        private static void RefreshBlocked()
        {
            ENT_Player pl = ENT_Player.playerObject;
            if (pl == blockedFor) return;
            blockedFor = pl;
            blocked.Clear();
            fireButtons.Clear();
            blocked.Add("Inventory");
            blocked.Add("Hand-Swap");
            if (pl?.hands != null)
                foreach (ENT_Player.Hand h in pl.hands)
                {
                    if (!string.IsNullOrEmpty(h.throwButton)) blocked.Add(h.throwButton);
                    if (!string.IsNullOrEmpty(h.fireButton)) fireButtons.Add(h.fireButton);
                    if (h.fireButton == "Hand-Right") RightId = h.id;
                    else if (h.fireButton == "Hand-Left") LeftId = h.id;
                }
            Inventory inv = Inventory.instance;
            if (inv?.pockets != null)
                foreach (Inventory.Pocket p in inv.pockets)
                    if (!string.IsNullOrEmpty(p.key)) blocked.Add(p.key);
            Plugin.Log.LogInfo("[mcinv] blocking for the Miner: " + string.Join(", ", blocked)
                + " | right hand " + RightId);
        }

        /// <summary>
        /// Buttons ButtonPatch always answers with a blank.
        /// </summary>
        private static readonly HashSet<string> blocked = new HashSet<string>();
        private static readonly HashSet<string> fireButtons = new HashSet<string>();
        /// <summary>
        /// Player the button sets were built for.
        /// </summary>
        private static ENT_Player blockedFor;

        /// <summary>
        /// One blank per name, cached. Its flags are cleared on every call, so a blank never
        /// reports a press.
        /// </summary>
        private static InputManager.ButtonInput Blank(string name)
        {
            if (!blanks.TryGetValue(name, out InputManager.ButtonInput b)) blanks[name] = b = new InputManager.ButtonInput { name = name };
            b.Down = b.Pressed = b.Up = false;
            return b;
        }

        private static readonly Dictionary<string, InputManager.ButtonInput> blanks = new Dictionary<string, InputManager.ButtonInput>();
        /// <summary>
        /// Per-button copies for fire buttons, kept apart from blanks because these carry Pressed
        /// and Up through.
        /// </summary>
        private static readonly Dictionary<string, InputManager.ButtonInput> noDown = new Dictionary<string, InputManager.ButtonInput>();

        /// <summary>
        /// Number of hands Look tracks. The arrays below are sized by it.
        /// </summary>
        private const int LookHands = 4;
        private static readonly Item[] lookItem = new Item[LookHands];
        private static readonly ENT_Player.Hand[] lookHand = new ENT_Player.Hand[LookHands];
        private static readonly ENT_Player.InteractType[] lookGrip = new ENT_Player.InteractType[LookHands];
        private static Inventory lookInv;
        private static ENT_Player lookPl;
        private static int lookBag = -1, lookN = -1, lookSel = -1, lookOther = -1, lookFlags = -1;

        /// <summary>
        /// Zero vector returned for Move while a window is open.
        /// </summary>
        private static readonly InputManager.VectorInput still = new InputManager.VectorInput();
        /// <summary>
        /// Blanked while any window is open, so the player stands still during it.
        /// </summary>
        private static readonly HashSet<string> movementButtons = new HashSet<string> { "Jump", "Sprint", "Crouch", "Focus", "Rotate", "Pause" };

        /// <summary>Buttons whose end of a hold is approved before the hold can be sent.</summary>
        private static readonly HashSet<string> heldOver = new HashSet<string>();

        /// <summary>Keeps a button quiet, until its state is a clean release.</summary>
        internal static void IgnoreUntilReleased(string button)
        {
            // An empty name is ignored; the same button added twice is kept once.
            if (!string.IsNullOrEmpty(button)) heldOver.Add(button);
        }

        /// <summary>Puts a pickup away from the hand it came to; false when it does not all fit.</summary>
        internal static bool TakeIntoHand(Item it, ENT_Player.Hand hand)
        {
            // Returns false when inactive, when the hand's slot and the bag cannot take the item,
            // or when Insert leaves a remainder. The tag is cleared first so Insert picks the
            // place.
            if (it == null || hand == null || !Active) return false;
            Rebuild();
            int slot = SlotOf(hand);
            if (!CanFit(it, slot)) return false;
            SetTag(it, -100);
            if (Insert(it, slot) > 0) return false;
            MinerInvUI.PlayPickup();
            return true;
        }

        /// <summary>
        /// Whether the offhand's button is held down.
        /// </summary>
        private static bool OffhandReaching()
        {
            // The first hand with the offhand id decides. Its button counts when down this frame
            // or held.
            ENT_Player pl = ENT_Player.playerObject;
            if (pl?.hands == null) return false;
            foreach (ENT_Player.Hand h in pl.hands)
            {
                if (h == null || h.id != OffId || string.IsNullOrEmpty(h.fireButton)) continue;
                InputManager.ButtonInput b = InputManager.GetButton(h.fireButton);
                return b != null && (b.Down || b.Pressed);
            }
            return false;
        }

        /// <summary>
        /// True when some outer arm's button is down and that arm's slot could take the whole
        /// stack: empty, or the same kind with the sum within the cap.
        /// </summary>
        private static bool OuterReachingFree(Item it)
        {
            ENT_Player pl = ENT_Player.playerObject;
            if (!ThingArms.OuterSlots || pl?.hands == null) return false;
            foreach (ENT_Player.Hand h in pl.hands)
            {
                if (h == null || ThingArms.Slot(h) < 2 || string.IsNullOrEmpty(h.fireButton)) continue;
                InputManager.ButtonInput b = InputManager.GetButton(h.fireButton);
                if (b == null || !(b.Down || b.Pressed)) continue;
                int at = SlotOf(h);
                List<Item> s = Slots[at];
                if (Accepts(at, it) && (s.Count == 0
                    || (MinerItems.SameStack(s[0], it) && Count(s) + Count(it) <= MaxIn(at, it)))) return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps the game from refilling a missing hammer for the Miner's characters.
        /// </summary>
        [HarmonyPatch(typeof(ENT_Player.SaveData), nameof(ENT_Player.SaveData.ProcessWipeInventory))]
        private static class NoHammerRefillPatch
        {
            /// <summary>
            /// Turns off the hammer refill for saves holding any of these perks or for a Miner
            /// character. Errors are swallowed, so the game's method always runs.
            /// </summary>
            static void Prefix(ENT_Player.SaveData __instance, ENT_Player player, ref bool spawnHammerIfMissing)
            {
                try
                {
                    if (!spawnHammerIfMissing || !ModToggle.On) return;
                    if (__instance != null && (__instance.HasPerk("Perk_Binding_Miner")
                        || __instance.HasPerk("Perk_Character_Admin")
                        || __instance.HasPerk("Perk_Character_Alex")
                        || __instance.HasPerk("Perk_Character_Knight")
                        || __instance.HasPerk("Perk_Character_Jesse")
                        || __instance.HasPerk("Perk_Character_Drowned")
                        || __instance.HasPerk("Perk_Character_Derek")) || MinerBuilder.IsCharacter(player))
                        spawnHammerIfMissing = false;
                }
                catch { }
            }
        }

        // -- the patches -----------------------------------------
        [HarmonyPatch(typeof(Inventory.Pouch), nameof(Inventory.Pouch.AddItemToPouch))]
        private static class PouchPatch
        {
            /// <summary>
            /// Pouch contents are moved into the bag on the next Rebuild.
            /// </summary>
            static void Postfix() { pouchFilled = true; dirty = true; }
        }

        [HarmonyPatch(typeof(InputManager), nameof(InputManager.GetButton))]
        private static class ButtonPatch
        {
            /// <summary>
            /// Order matters: held-over buttons stay blank until released, blocked buttons are
            /// always blank, and Pause is blank while a window is open or SwallowPause holds. With
            /// a window open, movement is blanked and fire buttons lose only their Down edge.
            /// </summary>
            static void Postfix(string name, ref InputManager.ButtonInput __result)
            {
                try
                {
                    if (__result == null || !Active) return;
                    RefreshBlocked();
                    if (heldOver.Count > 0 && heldOver.Contains(name))
                    {
                        if (__result.Pressed || __result.Down) { __result = Blank(name); return; }
                        // The first call with neither Pressed nor Down removes the hold-over, and
                        // the same call goes on through the checks below.
                        heldOver.Remove(name);      // the clean release that ends the safety
                    }
                    if (blocked.Contains(name)) { __result = Blank(name); return; }
                    if ((MinerInvUI.AnyOpen || MinerInvUI.SwallowPause) && name == "Pause")
                    { __result = Blank(name); return; }

                    if (!MinerInvUI.AnyOpen) return;
                    if (movementButtons.Contains(name)) { __result = Blank(name); return; }
                    if (fireButtons.Contains(name))
                    {
                        // For example, a click with the window open reports no Down but keeps
                        // Pressed and Up, so holding and releasing still reach the game.
                        if (!noDown.TryGetValue(name, out InputManager.ButtonInput n))
                            noDown[name] = n = new InputManager.ButtonInput { name = name };
                        n.Pressed = __result.Pressed;
                        n.Up = __result.Up;
                        n.Down = false;
                        __result = n;
                    }
                }
                catch { /* a broken answer straight to the game is worse than the original one */ }
            }
        }

        [HarmonyPatch(typeof(InputManager), nameof(InputManager.GetVector))]
        private static class VectorPatch
        {
            /// <summary>
            /// Only Move is replaced, and only while active with a window open.
            /// </summary>
            static void Postfix(string name, ref InputManager.VectorInput __result)
            {
                if (name == "Move" && MinerInvUI.AnyOpen && Active)
                {
                    still.vector = Vector2.zero;
                    __result = still;
                }
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItemToHand), typeof(Item), typeof(ENT_Player.Hand))]
        private static class AddToHandPatch
        {
            /// <summary>
            /// Takes over the game's add-to-hand. The item is removed from every slot, then goes to
            /// the hand's slot or is inserted elsewhere. The pickup sound plays if any of it went
            /// in, the rest is dropped, and false skips the game's method. Calls inside RunInternal
            /// pass through.
            /// </summary>
            static bool Prefix(Item i, ENT_Player.Hand playerHand)
            {
                if (internalOp || i == null || playerHand == null || !Active) return true;
                try
                {
                    int was = GetTag(i);
                    Rebuild();
                    foreach (List<Item> s in Slots) s.Remove(i);
                    Carried.Remove(i);

                    int slot = SlotOf(playerHand);
                    // An item coming back with a tag below 41, meaning main, armour or offhand,
                    // returns to that slot if it still fits there. Something tagged 7 goes back to
                    // 7.
                    if (was >= 0 && was < CraftStart && Fits(was, i)) slot = was;
                    SetTag(i, -100);
                    int want = Count(i);
                    int left = Insert(i, slot);
                    if (left < want) MinerInvUI.PlayPickup();
                    if (left > 0) DropToWorld(i);
                }
                catch (Exception e) { Plugin.Log.LogError("[mcinv] add to hand: " + e); return true; }
                return false;
            }
        }

        /// <summary>Refuses a pickup the bag has no room for.</summary>
        [HarmonyPatch(typeof(Item_Object), nameof(Item_Object.CanPickup))]
        private static class CanPickupPatch
        {
            /// <summary>
            /// Only narrows a true result to false. Rebuild runs at most once per frame here.
            /// </summary>
            static void Postfix(Item_Object __instance, ref bool __result)
            {
                try
                {
                    if (!__result || !Active || __instance.itemData == null) return;
                    if (rebuiltFrame != Time.frameCount) Rebuild();
                    // The offhand is preferred while its button is held, and outer arms with room
                    // also allow the pickup.
                    if (!CanFit(__instance.itemData, OffhandReaching() ? Offhand : -1)
                        && !OuterReachingFree(__instance.itemData)) __result = false;
                }
                catch { }
            }
        }

        /// <summary>
        /// Every targeted method only raises dirty. Methods not found by name are skipped, so
        /// nothing is patched for them.
        /// </summary>
        [HarmonyPatch]
        private static class MovedPatch
        {
            static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                foreach (string n in new[] { "AddItemToInventoryScreen", "DropItemFromHand", "DropItemIntoWorld",
                             "ClearItemFromHand", "ClearItemFromInventory", "RescanInventory", "ClearInventory",
                             "ClearInventoryExceptTag", "ClearItemTagFromInventory", "TryPocketItemInHand",
                             "LoadItemsIntoBag" })
                {
                    System.Reflection.MethodInfo m = AccessTools.Method(typeof(Inventory), n);
                    if (m != null) yield return m;
                }
                System.Reflection.MethodInfo h = AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItemToHand), new[] { typeof(Item), typeof(ENT_Player.Hand) });
                if (h != null) yield return h;
                System.Reflection.MethodInfo us = AccessTools.Method(typeof(HandItem_Shoot), nameof(HandItem_Shoot.StartShoot));
                if (us != null) yield return us;
                System.Reflection.MethodInfo sd = AccessTools.Method(typeof(HandItem_Shoot), "OnDisable");
                if (sd != null) yield return sd;
            }
            static void Postfix() { dirty = true; }
        }

        /// <summary>
        /// The Miner's bag weighs nothing.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetInventoryWeight))]
        private static class WeightPatch
        {
            /// <summary>
            /// While active the weight is 0 and the game's method is skipped; otherwise the game
            /// computes it.
            /// </summary>
            static bool Prefix(ref float __result)
            {
                if (!Active) return true;
                __result = 0f;
                return false;
            }
        }
    }
}
