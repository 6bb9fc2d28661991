using System;
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The gate for the mod's own runs: whether the world being played is one a character of the
    /// mod started, which of the game's machines are taken out of it (its floppies), and the
    /// character perks a saved run may ask for that the game can't resolve.
    /// </summary>
    internal static class HnrMachines
    {
        /// <summary>
        /// True while the world being played is one of the mod's runs: the mod is on, a game is
        /// running, and either the player wears a character's perk (the character's trinket gave
        /// it), or the session carries the "hnr-who" flag that HNRStart writes, or the mode
        /// running is the one HNRStart started under a character.
        /// </summary>
        internal static bool Run
        {
            get
            {
                if (!ModToggle.On || CL_GameManager.gMan == null) return false;
                ENT_Player pl = ENT_Player.playerObject;
                if (pl != null && MinerBuilder.IsCharacter(pl)) return true;
                // The flag outlives the perks in a save that is read back before the trinket has
                // done its work.
                if (!string.IsNullOrEmpty(Who())) return true;
                M_Gamemode now = CL_GameManager.gamemode, ours = HNRStart.ActiveMode;
                return HNRStart.ActiveWho != null && ours != null && now != null
                    && (now == ours || now.gamemodeName == ours.gamemodeName);
            }
        }

        /// <summary>The character id the session flag names, or null.</summary>
        private static string Who()
        {
            // A game manager that can't answer counts as no flag.
            try { return CL_GameManager.GetGameFlag(HNRStart.WhoFlag)?.data; }
            catch { return null; }
        }

        /// <summary>
        /// One of the game's floppy disks, which a run of the mod takes out of its levels. The
        /// mod's own disks (the maze's and the command disk), cloned from the game's floppy, are
        /// not.
        /// </summary>
        internal static bool IsFloppy(Item_Object o)
        {
            if (o == null) return false;
            Item it = o.itemData;
            if (FloppyMaze.Is(it) || TrollyDisk.Is(it)) return false;
            // Spawned copies carry "(Clone)" in the object name, so the prefab name comes first.
            string name = it?.prefabName;
            if (string.IsNullOrEmpty(name)) name = (o.name ?? "").Replace("(Clone)", "").Trim();
            if (name.StartsWith("Item_Floppy", StringComparison.OrdinalIgnoreCase)) return true;
            // A disk by its tag: what a computer reads its files from.
            return it?.itemTags != null && it.itemTags.Contains("disk");
        }

        /// <summary>Perks made here, by id, so each is built once.</summary>
        private static readonly Dictionary<string, Perk> own = new Dictionary<string, Perk>();

        /// <summary>
        /// A character perk the game asks for by id and none of the built ones answers (a
        /// character whose perk isn't built by MinerBuilder, such as a twisted one, in a saved
        /// run): a copy of the Miner's binding under that id and the character's name. Any id
        /// that is not a character's perk gives null.
        /// </summary>
        internal static Perk OwnPerk(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (own.TryGetValue(id, out Perk p) && p != null) return p;
            // IdOf answers "" for a perk id that no character owns.
            string who = HNRCharacters.IdOf((string k) => k == id);
            if (string.IsNullOrEmpty(who) || MinerBuilder.MinerPerk == null) return null;
            HNRCharacters.Character c = HNRCharacters.All.Find((HNRCharacters.Character x) => x.id == who);
            p = UnityEngine.Object.Instantiate(MinerBuilder.MinerPerk);
            p.name = id;
            p.id = id;
            p.title = c?.name ?? who;
            own[id] = p;
            Plugin.Log.LogInfo($"[hnr] perk {id} made for {p.title}");
            return p;
        }
    }
}
