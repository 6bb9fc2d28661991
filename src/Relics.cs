using System.Collections.Generic;
using System.IO;
using Rewired;
using UnityEngine;

namespace HerobrineNotRemoved;

/// <summary>The relics a run can begin with.</summary>
internal static class Relics
{
    internal static readonly List<Relic> All = new List<Relic>
    {
        new Relic
        {
            // Ids are what Chosen and ForRun store and Of matches; Find returns the first match,
            // so each id must be unique.
            id = "bundle",
            name = "Bundle",
            lockedHint = "",
            about = new[] { "Whatever is inside it is never lost", "to a death at a Respawn Anchor." },
            icon = () => RelicBundle.Icon,
            make = RelicBundle.Make,
            prefab = "Item_HNR_Bundle",
        },
        new Relic
        {
            id = "totem",
            name = "Totem of Undying",
            lockedHint = "Audience...",
            unlockedBy = "audience",
            about = new[] { "Held in a hand, it keeps death away", "once. Not a sudden one." },
            icon = () => Totem.Icon,
            make = Totem.Make,
            prefab = "Item_HNR_Totem",
        },
        new Relic
        {
            id = "ender_eye",
            name = "Eye of Ender",
            lockedHint = "Ring...",
            unlockedBy = "end_ring",
            about = new[]
            {
                "Squeezed, it takes you where you look.",
                "It never breaks, but it must rest a while.",
            },
            icon = () => EnderEye.Icon,
            make = EnderEye.Make,
            prefab = "Item_HNR_EnderEye",
        },
        new Relic
        {
            id = "cheaters_blessing",
            name = "Cheater's Blessing",
            lockedHint = "Laugh...",
            unlockedBy = "funny_way_back",
            about = new[] { "You've been trolled!" },
            icon = () => CheatersBlessing.Icon,
            grant = CheatersBlessing.Grant,
        },
    };

    /// <summary>The id of the chosen relic, and the id of the relic the current run starts with.</summary>
    internal static string Chosen;
    internal static string ForRun;

    /// <summary>
    /// Returns null for an unknown or null id.
    /// </summary>
    internal static Relic Of(string id) => All.Find(r => r.id == id);

    /// <summary>
    /// An item counts as a relic when its prefab name equals some relic's prefab.
    /// </summary>
    internal static bool Is(Item it) =>
        it != null && All.Exists(r => r.prefab == it.prefabName);

    /// <summary>A relic with no 'unlockedBy' is always available; any other is available
    /// only once the Achievement that leads to it has been earned.</summary>
    internal static bool Unlocked(Relic r) =>
        r != null && (r.unlockedBy == null || Achievements.Has(r.unlockedBy));

    /// <summary>The relic that a given Achievement is the way to.</summary>
    internal static Relic WonBy(string achievement) =>
        All.Find(r => r.unlockedBy == achievement);

    /// <summary>Gives the relic chosen for this run at its start: either its effect is
    /// applied, or the item it makes is put into the inventory.</summary>
    internal static void Grant()
    {
        var it = Of(ForRun);
        var inv = Inventory.instance;
        // Nothing is given when no relic is set for the run, no inventory exists yet, or the relic
        // is still locked, so a stored id is checked again at every run start.
        if (it == null || inv == null || !Unlocked(it)) return;
        // A relic with a grant only applies its effect and gives no item, so make and prefab are
        // left unset for it.
        if (it.grant != null)
        {
            it.grant();
            Plugin.Log.LogInfo($"[relics] the run starts with {it.name}");
            return;
        }

        // A relic with neither grant nor make ends up here with null and only logs a warning.
        var thing = it.make?.Invoke();
        if (thing == null)
        {
            Plugin.Log.LogWarning($"[relics] no {it.name} to give");
            return;
        }

        // The item is bound before it enters the inventory.
        EnderChest.Bind(thing);
        inv.AddItemToInventoryScreen(new Vector3(0, 0, 1), thing, true, false, true);
        Plugin.Log.LogInfo($"[relics] the run starts with {it.name}");
    }

    /// <summary>Loads a relic's icon from the mod's asset folder.</summary>
    internal static Texture2D LoadIcon(string prefab) => MinerPickaxe.Load(
        Path.Combine(Plugin.AssetDir, "miner", "icons", prefab + ".png"));

    internal static string Dir =>
        Path.Combine(Plugin.AssetDir, "miner", "relics");
}
