// Stand-in for the host game's perks, trinkets and buffs: Perk (a lasting change to the player, with its modules
// and buff), PerkModule and its kinds, Trinket (chosen before a run: grants perks, items, pouches), TrinketList,
// and BuffContainer (a set of named stat changes that may wear off). Plain: a perk initializes its modules on the
// player, a trinket's Activate hands out what it grants, a buff sums its amounts at its multiplier.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Named stat changes ("addJump", "addReach"...) held together; they may wear off over time.</summary>
[Serializable]
public class BuffContainer
{
    [Serializable]
    public class Buff
    {
        public string id = "";
        public float maxAmount;
    }

    public string id = "";
    public string desc = "";
    public List<Buff> buffs = new List<Buff>();
    public float multiplier = 1f;
    public float buffTime = 1f;
    public bool loseOverTime;
    public float loseRate;
    public bool loseRateEffectedByPerks;

    /// <summary>Starts the buff at full strength.</summary>
    public void Initialize()
    {
        buffTime = 1f;
    }

    public void SetMultiplier(float m)
    {
        multiplier = m;
    }

    public BuffContainer CopyBuffContainer()
    {
        BuffContainer c = (BuffContainer)MemberwiseClone();
        c.buffs = new List<Buff>();
        foreach (Buff b in buffs)
            if (b != null) c.buffs.Add(new Buff { id = b.id, maxAmount = b.maxAmount });
        return c;
    }

    /// <summary>The amount of one buff now: its most, at the multiplier and the time left.</summary>
    public float GetBuff(string buffId)
    {
        float sum = 0f;
        foreach (Buff b in buffs)
            if (b != null && b.id == buffId) sum += b.maxAmount;
        return sum * multiplier * (loseOverTime ? Mathf.Clamp01(buffTime) : 1f);
    }

    /// <summary>Wears the buff down; true once it is spent.</summary>
    public bool Tick(float dt)
    {
        if (!loseOverTime) return false;
        buffTime -= loseRate * dt;
        return buffTime <= 0f;
    }
}

/// <summary>A part of a perk that does one thing to the player.</summary>
[Serializable]
public class PerkModule
{
    public virtual void Initialize(Perk perk, ENT_Player player)
    {
    }

    public virtual void Remove(Perk perk, ENT_Player player)
    {
    }
}

/// <summary>Puts a hand cosmetic on the player's hands (hands: 0 left, 1 right, -1 both).</summary>
[Serializable]
public class PerkModule_PlayerHandCosmeticOverride : PerkModule
{
    public string cosmeticName = "";
    public int hands = -1;
    public bool removeCosmetics;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Initialize(Perk perk, ENT_Player player)
    {
        if (player == null || player.hands == null) return;
        Cosmetic_HandItem cosmetic = CL_CosmeticManager.GetHandCosmetic(cosmeticName);
        for (int i = 0; i < player.hands.Length; i++)
        {
            if (hands >= 0 && hands != i) continue;
            ENT_Player.Hand h = player.hands[i];
            if (removeCosmetics) h.currentCosmetics.Clear();
            if (cosmetic != null && !h.currentCosmetics.Contains(cosmetic)) h.currentCosmetics.Add(cosmetic);
        }
    }
}

/// <summary>A lasting change to the player.</summary>
public class Perk : ScriptableObject
{
    public enum PerkType
    {
        STANDARD,
        BINDING,
        CURSE,
        SPECIAL
    }

    public enum PerkPool
    {
        NONE,
        RANDOM,
        RANDOM_BINDING,
        SHOP
    }

    public string id = "";
    public string title = "";
    public string description = "";
    public string flavorText = "";
    public Sprite icon;
    public Sprite perkCard;
    public PerkType perkType;
    public PerkPool spawnPool = PerkPool.RANDOM;
    public bool spawnInEndless = true;
    public bool removeOnCleanse = true;
    public bool canStack;
    public int stackAmount = 1;
    public int cost;
    public List<string> tags = new List<string>();
    public List<string> flags = new List<string>();
    public List<string> playerTag = new List<string>();
    public bool useBuff;
    public bool useBaseBuff;
    public BuffContainer buff;
    public List<PerkModule> modules = new List<PerkModule>();

    /// <summary>Put on the player: each module does its part.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Initialize(ENT_Player p)
    {
        if (buff != null) buff = buff.CopyBuffContainer();
        foreach (PerkModule m in modules)
            if (m != null) m.Initialize(this, p);
    }

    public virtual void Remove(ENT_Player p)
    {
        foreach (PerkModule m in modules)
            if (m != null) m.Remove(this, p);
    }
}

/// <summary>Chosen before a run; gives the player its perks, items and pouches when the run starts.</summary>
public class Trinket : ScriptableObject
{
    public string title = "";
    public string description = "";
    public string flavorText = "";
    public Sprite icon;
    public Sprite lockIcon;
    public bool isBinding;
    public bool comingSoon;
    public int cost;
    public float scoreBonus;
    public float scoreMultiplierBonus = 1f;
    public int activateOrder;
    public int pouchesToGrant;
    public string progressionUnlock;
    public List<Perk> perksToGrant = new List<Perk>();
    public List<Item_Object> itemsToGrant = new List<Item_Object>();
    public List<string> settingBlacklist = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Activate()
    {
        ENT_Player p = ENT_Player.playerObject;
        if (p != null)
            foreach (Perk perk in perksToGrant)
                if (perk != null) p.AddPerk(perk);
        Inventory inv = Inventory.instance;
        if (inv == null) return;
        foreach (Item_Object io in itemsToGrant)
        {
            if (io == null || io.itemData == null) continue;
            Item it = io.itemData.GetClone();
            it.itemAsset = io;
            inv.AddItemToInventoryCenter(it);
        }
        for (int i = 0; i < pouchesToGrant; i++)
            inv.pockets.Add(new Inventory.Pocket { key = "Pocket" + (inv.pockets.Count + 1), pouch = new Inventory.Pouch() });
    }
}

/// <summary>The trinkets a gamemode offers.</summary>
public class TrinketList : ScriptableObject
{
    public List<Trinket> trinkets = new List<Trinket>();
}
