/*
 * Builds and registers a binding perk and trinket at asset load, then sixteen character variants
 * cloned from them, each with its own hand cosmetics, optional buffs and a starting kit. Register
 * must run first. It loads the icon sprite, builds the base perk, then builds the base trinket,
 * copying its cost and score values from the first binding found in the game's gamemodes. Only
 * then does it clone both for each character and hand off to Maze.Register. Three Harmony patches
 * tie the results into the game: one resolves these perk ids when the asset manager cannot, one
 * grants a kit when a character trinket activates, and one adds missing sprite names before a hand
 * item swaps sprites. GrantKit and TrinketOf map trinket names and picker ids to what each
 * character starts with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using HarmonyLib;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Miner: the binding that swaps the player's bare hands for Steve's hands,
    /// plus the character perks and trinkets cloned from it.
    /// </summary>
    static class MinerBuilder
    {
        /// <summary>Perk added to gamemodes so modded clients know to resolve it.</summary>
        internal const string PerkId = "Perk_Binding_Miner";

        /// <summary>
        /// Used here only by the base perk's hand override; every character perk replaces that
        /// module list with its own.
        /// </summary>
        internal const string CosmeticId = "miner_steve";

        /// <summary>
        /// Name of the base trinket; TrinketOf returns it for any picker id it does not list, and
        /// trinket matching throughout is by exact name.
        /// </summary>
        internal const string TrinketName = "Trinket_Miner";

        /// <summary>
        /// The admin hand cosmetic names are written as literals inside BuildAdmin rather than as
        /// constants here.
        /// </summary>
        internal const string AdminPerkId = "Perk_Character_Admin";
        internal const string AdminTrinketName = "Trinket_Admin";
        /// <summary>
        /// Template that every character perk is cloned from; it stays null until Register has run
        /// BuildPerk, so no character Build method can run before that.
        /// </summary>
        internal static Perk MinerPerk;
        /// <summary>
        /// Like each perk field below, set once by its Build method and read by OwnPerks to answer
        /// GetPerkAsset lookups for its id.
        /// </summary>
        internal static Perk AdminPerk;

        internal const string AlexPerkId = "Perk_Character_Alex";
        internal const string AlexTrinketName = "Trinket_Alex";
        internal const string AlexHandsId = "alex_hands";
        internal static Perk AlexPerk;

        internal const string KnightPerkId = "Perk_Character_Knight";
        internal const string KnightTrinketName = "Trinket_CopperKnight";
        internal const string KnightHandsId = "oxide_hands";
        internal static Perk KnightPerk;

        internal const string JessePerkId = "Perk_Character_Jesse";
        internal const string JesseTrinketName = "Trinket_Jesse";
        internal const string JesseHandsId = "jesse_hands";
        internal static Perk JessePerk;

        internal const string DrownedPerkId = "Perk_Character_Drowned";
        internal const string DrownedTrinketName = "Trinket_Drowned";
        internal const string DrownedHandsId = "drowned_hands";
        internal static Perk DrownedPerk;

        internal const string DerekPerkId = "Perk_Character_Derek";
        internal const string DerekTrinketName = "Trinket_Derek";
        internal const string DerekHandsId = "derek_hands";
        internal static Perk DerekPerk;

        internal const string PopbobPerkId = "Perk_Character_Popbob";
        internal const string PopbobTrinketName = "Trinket_Popbob";
        /// <summary>
        /// This cosmetic id is used by both the Popbob perk and the Trolord perk.
        /// </summary>
        internal const string PopbobHandsId = "popbob_hands";
        internal static Perk PopbobPerk;

        internal const string ArchiePerkId = "Perk_Character_Archie";
        internal const string ArchieTrinketName = "Trinket_Archie";
        internal const string ArchieHandsId = "archie_hands";
        internal static Perk ArchiePerk;

        internal const string CuprumPerkId = "Perk_Character_Cuprum";
        internal const string CuprumTrinketName = "Trinket_Cuprum";
        internal const string CuprumHandsId = "cuprum_hands";
        internal static Perk CuprumPerk;

        internal const string WBonesPerkId = "Perk_Character_WBones";
        internal const string WBonesTrinketName = "Trinket_WBones";
        internal const string WBonesHandsId = "wbones_hands";
        internal static Perk WBonesPerk;

        internal const string UnitPerkId = "Perk_Character_Unit";
        internal const string UnitTrinketName = "Trinket_Unit";
        internal const string UnitHandsId = "unit_hands";
        internal static Perk UnitPerk;

        internal const string EndPillarPerkId = "Perk_Character_EndPillar";
        internal const string EndPillarTrinketName = "Trinket_EndPillar";
        internal const string EndPillarHandsId = "endpillar_hands";
        internal static Perk EndPillarPerk;

        internal const string EleanorPerkId = "Perk_Character_Eleanor";
        internal const string EleanorTrinketName = "Trinket_Eleanor";
        internal const string EleanorHandsId = "eleanor_hands";
        internal const string EleanorId = "eleanor";
        internal static Perk EleanorPerk;

        internal const string WitheromeoPerkId = "Perk_Character_Witheromeo";
        internal const string WitheromeoTrinketName = "Trinket_Witheromeo";
        /// <summary>
        /// Despite the "_left" suffix, BuildWitheromeo puts this one cosmetic name on both hand
        /// indices.
        /// </summary>
        internal const string WitheromeoHandsId = "witheromeo_hands_left";
        internal static Perk WitheromeoPerk;

        internal const string ThingPerkId = "Perk_Character_Thing";
        internal const string ThingTrinketName = "Trinket_Thing";
        internal const string ThingHandsId = "thing_hands";
        internal static Perk ThingPerk;

        /// <summary>
        /// Trolord has no hands id of its own; BuildTrolord reuses PopbobHandsId.
        /// </summary>
        internal const string TrolordPerkId = "Perk_Character_Trolord";
        internal const string TrolordTrinketName = "Trinket_Trolord";
        internal static Perk TrolordPerk;

        /// <summary>
        /// Depends only on the HNRCharacters.IdOf lookup for the player, not on which trinket is
        /// active.
        /// </summary>
        internal static bool IsCharacter(ENT_Player pl)
        {
            return HNRCharacters.IdOf(pl) != "";
        }

        internal static bool IsCharacterTrinket(string name)
        {
            // Ordinal, case-sensitive match against all seventeen trinket names, the base Miner
            // one included; GrantPickaxe uses it to decide whether an activated trinket gets a
            // kit, so a trinket left out here gets nothing from GrantKit.
            return name == TrinketName || name == AdminTrinketName
                || name == AlexTrinketName || name == KnightTrinketName
                || name == JesseTrinketName || name == DrownedTrinketName
                || name == DerekTrinketName || name == PopbobTrinketName
                || name == ArchieTrinketName || name == CuprumTrinketName
                || name == WBonesTrinketName || name == UnitTrinketName
                || name == EndPillarTrinketName || name == EleanorTrinketName
                || name == WitheromeoTrinketName || name == ThingTrinketName
                || name == TrolordTrinketName;
        }

        /// <summary>
        /// Loaded by Register; the base perk uses it as icon and card and the base trinket as icon
        /// and lock icon, and every character perk and trinket inherits it through cloning. Null
        /// when the PNG is absent or fails to decode.
        /// </summary>
        static Sprite face;

        // Cuprum and Archie share this scale.
        internal const float ArchieScale = -0.35f;

        /// <summary>
        /// Assigned inside BuildBinding; every character trinket is an Instantiate clone of it, so
        /// BuildBinding must run before any character Build method.
        /// </summary>
        static Trinket minerTrinket;

        /// <summary>
        /// Reads steve_face.png from the miner folder under Plugin.AssetDir and returns null on a
        /// missing file or undecodable data, leaving the perk and trinket without icons.
        /// </summary>
        static Sprite LoadFace()
        {
            string p = Path.Combine(Plugin.AssetDir, "miner", "steve_face.png");
            if (!File.Exists(p)) return null;

            // FilterMode.Point keeps the pixels hard: this is an inventory icon.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage replaces the placeholder 2x2 size with the PNG's own dimensions and
            // returns false when it cannot decode the bytes.
            if (!tex.LoadImage(File.ReadAllBytes(p))) return null;
            tex.filterMode = FilterMode.Point;
            // Clamp keeps border pixels from wrapping to the opposite edge when sampled at the
            // rim.
            tex.wrapMode = TextureWrapMode.Clamp;

            // The rect spans the whole texture, the pivot is the centre, and at 100 pixels per
            // unit a 16x16 image is 0.16 units wide.
            var s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f), 100f);
            s.name = "miner_steve_face";
            return s;
        }

        /// <summary>
        /// Call order is load-bearing: the face before BuildPerk (icon), BuildPerk before
        /// BuildBinding (the trinket grants MinerPerk), and both before the character builds, which
        /// clone MinerPerk and minerTrinket; moved earlier, Instantiate would be handed null.
        /// </summary>
        internal static void Register(
            List<CL_AssetManager.WKDatabaseHolder> holders,
            CL_AssetManager.WKDatabaseHolder target,
            Transform container)
        {
            face = LoadFace();
            BuildPerk();
            // Besides registering the base trinket this sets minerTrinket, and the cost it copies
            // from a game binding then passes to every character trinket cloned below.
            BuildBinding(holders, target);
            BuildAdmin(target);
            BuildAlex(target);
            BuildKnight(target);
            BuildJesse(target);
            BuildDrowned(target);
            BuildDerek(target);
            BuildPopbob(target);
            BuildTrolord(target);
            BuildArchie(target);
            BuildCuprum(target);
            BuildWBones(target);
            BuildUnit(target);
            BuildEndPillar(target);
            BuildEleanor(target);
            BuildWitheromeo(target);
            BuildThing(target);

            // Runs last, after every character perk and trinket exists.
            Maze.Register(holders, target);
        }

        /// <summary>
        /// Clones the base perk and trinket, gives both the same title and description, puts one
        /// cosmetic on both hand indices and adds a scale and a gravity buff.
        /// </summary>
        static void BuildWitheromeo(CL_AssetManager.WKDatabaseHolder target)
        {
            // Instantiate copies MinerPerk's fields (binding type, tags, spawn pool, icons,
            // flavour text), so only the fields set below differ from the base perk.
            WitheromeoPerk = UnityEngine.Object.Instantiate(MinerPerk);
            // The name is reset because Instantiate appends "(Clone)" to the copy's name, and name
            // matching elsewhere needs the exact constant.
            WitheromeoPerk.name = WitheromeoPerkId;
            WitheromeoPerk.id = WitheromeoPerkId;
            WitheromeoPerk.title = "Storm";
            WitheromeoPerk.description = "The Wither Storm, answering to Lorlador.";
            WitheromeoPerk.modules = new List<PerkModule>
            {
                new PerkModule_PlayerHandCosmeticOverride
                {
                    // Index 0 keeps removeCosmetics false and index 1 sets it true; both indices
                    // get the same cosmetic name here, while every other two-module character
                    // gives index 0 a separate "_left" name.
                    hands = 0,
                    cosmeticName = WitheromeoHandsId,
                    removeCosmetics = false,
                },
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 1,
                    cosmeticName = WitheromeoHandsId,
                    removeCosmetics = true,
                },
            };
            // The same list object goes into the buff container and is read again by the log line,
            // so the log shows exactly the amounts in use.
            var witheromeoBuffs = new List<BuffContainer.Buff>
            {
                new BuffContainer.Buff { id = "addPlayerScale", maxAmount = 0.05f },
                new BuffContainer.Buff { id = "addGravity", maxAmount = 0.1f },
            };
            // The clone inherits useBuff = false from MinerPerk, so it is switched on here
            // together with the buff container.
            WitheromeoPerk.useBuff = true;
            WitheromeoPerk.buff = new BuffContainer
            {
                id = WitheromeoPerkId,
                desc = "",
                buffs = witheromeoBuffs,
                loseOverTime = false,
            };

            // Cloned only after BuildBinding, so it inherits isBinding, the icons, and the cost
            // and score values already copied from the game's template binding.
            Trinket trinket = UnityEngine.Object.Instantiate(minerTrinket);
            trinket.name = WitheromeoTrinketName;
            trinket.title = "Storm";
            trinket.description = "The Wither Storm, answering to Lorlador.";
            // A new one-element list, so the clone does not keep the base trinket's list that
            // grants MinerPerk.
            trinket.perksToGrant = new List<Perk> { WitheromeoPerk };

            // When trinketAssets is null the trinket is not registered though its perk still
            // exists; Contains checks this instance, which was just created.
            if (target.database.trinketAssets != null && !target.database.trinketAssets.Contains(trinket))
                target.database.trinketAssets.Add(trinket);
            // With a point as decimal separator this logs "[witheromeo] character registered
            // (addPlayerScale 0.05, addGravity 0.1)"; string.Format uses the current culture, so
            // the separator can differ.
            Plugin.Log.LogInfo("[witheromeo] character registered ("
                + string.Join(", ", witheromeoBuffs.ConvertAll(b => string.Format("{0} {1}", b.id, b.maxAmount))) + ")");
        }

        /// <summary>
        /// Two-hand override with "thing_hands_left" on index 0 and no buff; GrantKit has no branch
        /// for this trinket name, so it reaches the default pickaxe grant.
        /// </summary>
        static void BuildThing(CL_AssetManager.WKDatabaseHolder target)
        {
            ThingPerk = UnityEngine.Object.Instantiate(MinerPerk);
            ThingPerk.name = ThingPerkId;
            ThingPerk.id = ThingPerkId;
            ThingPerk.title = "Thing";
            ThingPerk.description = "Steve, or what the maze made of him.";
            ThingPerk.modules = new List<PerkModule>
            {
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 0,
                    cosmeticName = "thing_hands_left",
                    removeCosmetics = false,
                },
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 1,
                    cosmeticName = ThingHandsId,
                    removeCosmetics = true,
                },
            };

            Trinket trinket = UnityEngine.Object.Instantiate(minerTrinket);
            trinket.name = ThingTrinketName;
            trinket.title = "Thing";
            trinket.description = "Steve, or what the maze made of him.";
            trinket.perksToGrant = new List<Perk> { ThingPerk };

            if (target.database.trinketAssets != null && !target.database.trinketAssets.Contains(trinket))
                target.database.trinketAssets.Add(trinket);
            Plugin.Log.LogInfo("[thing] character registered");
        }

        /// <summary>
        /// Two-hand override and no buff; its kit in GrantKit is the umbrella tier.
        /// </summary>
        static void BuildEleanor(CL_AssetManager.WKDatabaseHolder target)
        {
            EleanorPerk = UnityEngine.Object.Instantiate(MinerPerk);
            EleanorPerk.name = EleanorPerkId;
            EleanorPerk.id = EleanorPerkId;
            EleanorPerk.title = "Eleanor";
            EleanorPerk.description = "Never without her umbrella.";
            EleanorPerk.modules = new List<PerkModule>
            {
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 0,
                    cosmeticName = "eleanor_hands_left",
                    removeCosmetics = false,
                },
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 1,
                    cosmeticName = EleanorHandsId,
                    removeCosmetics = true,
                },
            };

            Trinket trinket = UnityEngine.Object.Instantiate(minerTrinket);
            trinket.name = EleanorTrinketName;
            trinket.title = "Eleanor";
            trinket.description = "Never without her umbrella.";
            trinket.perksToGrant = new List<Perk> { EleanorPerk };

            if (target.database.trinketAssets != null && !target.database.trinketAssets.Contains(trinket))
                target.database.trinketAssets.Add(trinket);
            Plugin.Log.LogInfo("[eleanor] character registered");
        }

        /// <summary>
        /// The only character here with a single buff, a gravity increase; outside maze mode
        /// GrantKit gives it nothing beyond the relics and curses.
        /// </summary>
        static void BuildEndPillar(CL_AssetManager.WKDatabaseHolder target)
        {
            EndPillarPerk = UnityEngine.Object.Instantiate(MinerPerk);
            EndPillarPerk.name = EndPillarPerkId;
            EndPillarPerk.id = EndPillarPerkId;
            EndPillarPerk.title = "End Pillar";
            EndPillarPerk.description = "Something of the outer End that stood up.";
            EndPillarPerk.modules = new List<PerkModule>
            {
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 0,
                    cosmeticName = "endpillar_hands_left",
                    removeCosmetics = false,
                },
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 1,
                    cosmeticName = EndPillarHandsId,
                    removeCosmetics = true,
                },
            };
            var endPillarBuffs = new List<BuffContainer.Buff>
            {
                // Heavier.
                new BuffContainer.Buff { id = "addGravity", maxAmount = 0.3f },
            };
            EndPillarPerk.useBuff = true;
            EndPillarPerk.buff = new BuffContainer
            {
                id = EndPillarPerkId,
                desc = "",
                buffs = endPillarBuffs,
                loseOverTime = false,
            };

            Trinket trinket = UnityEngine.Object.Instantiate(minerTrinket);
            trinket.name = EndPillarTrinketName;
            trinket.title = "End Pillar";
            trinket.description = "Something of the outer End that stood up.";
            trinket.perksToGrant = new List<Perk> { EndPillarPerk };

            if (target.database.trinketAssets != null && !target.database.trinketAssets.Contains(trinket))
                target.database.trinketAssets.Add(trinket);

            // Logs "[endpillar] character registered (addGravity 0.3)" when the current culture
            // uses a point as decimal separator.
            Plugin.Log.LogInfo("[endpillar] character registered ("
                + string.Join(", ", endPillarBuffs.ConvertAll(b => string.Format("{0} {1}", b.id, b.maxAmount))) + ")");
        }

        /// <summary>
        /// One override with hands -1 puts WBonesHandsId on both hands; no buff, and GrantKit gives
        /// a stone sword tier.
        /// </summary>
        static void BuildWBones(CL_AssetManager.WKDatabaseHolder target)
        {
            WBonesPerk = UnityEngine.Object.Instantiate(MinerPerk);
            WBonesPerk.name = WBonesPerkId;
            WBonesPerk.id = WBonesPerkId;
            WBonesPerk.title = "W. Bones";
            WBonesPerk.description = "Pinned, not finished.";
            // Both hands (-1).
            WBonesPerk.modules = new List<PerkModule>
            {
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = -1,
                    cosmeticName = WBonesHandsId,
                    removeCosmetics = true,
                },
            };

            Trinket trinket = UnityEngine.Object.Instantiate(minerTrinket);
            trinket.name = WBonesTrinketName;
            trinket.title = "W. Bones";
            trinket.description = "Pinned, not finished.";
            trinket.perksToGrant = new List<Perk> { WBonesPerk };

            if (target.database.trinketAssets != null && !target.database.trinketAssets.Contains(trinket))
                target.database.trinketAssets.Add(trinket);
            Plugin.Log.LogInfo("[wbones] character registered");
        }

        /// <summary>
        /// Two-hand override, no buff; outside maze mode GrantKit gives it only the relics and
        /// curses.
        /// </summary>
        static void BuildUnit(CL_AssetManager.WKDatabaseHolder target)
        {
            UnitPerk = UnityEngine.Object.Instantiate(MinerPerk);
            UnitPerk.name = UnitPerkId;
            UnitPerk.id = UnitPerkId;
            UnitPerk.title = "Unit";
            UnitPerk.description = "Part of something far bigger.";
            UnitPerk.modules = new List<PerkModule>
            {
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 0,
                    cosmeticName = "unit_hands_left",
                    removeCosmetics = false,
                },
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 1,
                    cosmeticName = UnitHandsId,
                    removeCosmetics = true,
                },
            };

            Trinket trinket = UnityEngine.Object.Instantiate(minerTrinket);
            trinket.name = UnitTrinketName;
            trinket.title = "Unit";
            trinket.description = "Part of something far bigger.";
            trinket.perksToGrant = new List<Perk> { UnitPerk };

            if (target.database.trinketAssets != null && !target.database.trinketAssets.Contains(trinket))
                target.database.trinketAssets.Add(trinket);
            Plugin.Log.LogInfo("[unit] character registered");
        }

        /// <summary>
        /// Uses the same four buffs as Archie, ArchieScale included, plus grip strength; GrantKit
        /// gives two copper hoes and four copper nuggets.
        /// </summary>
        static void BuildCuprum(CL_AssetManager.WKDatabaseHolder target)
        {
            CuprumPerk = UnityEngine.Object.Instantiate(MinerPerk);
            CuprumPerk.name = CuprumPerkId;
            CuprumPerk.id = CuprumPerkId;
            CuprumPerk.title = "Cuprum";
            CuprumPerk.description = "The copper golem.";
            CuprumPerk.modules = new List<PerkModule>
            {
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 0,
                    cosmeticName = "cuprum_hands_left",
                    removeCosmetics = false,
                },
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 1,
                    cosmeticName = CuprumHandsId,
                    removeCosmetics = true,
                },
            };
            // The first four entries equal archieBuffs entry for entry; only the grip-strength
            // buff sets Cuprum apart.
            var cuprumBuffs = new List<BuffContainer.Buff>
            {
                new BuffContainer.Buff { id = "addPlayerScale", maxAmount = ArchieScale },
                new BuffContainer.Buff { id = "addPlayerWidth", maxAmount = 0.15f },
                new BuffContainer.Buff { id = "addJump", maxAmount = -0.15f },
                new BuffContainer.Buff { id = "addReach", maxAmount = 0.2f },
                // 3/17.
                new BuffContainer.Buff { id = "addGripStrength", maxAmount = 0.17647052f },
            };
            CuprumPerk.useBuff = true;
            CuprumPerk.buff = new BuffContainer
            {
                id = CuprumPerkId,
                desc = "",
                buffs = cuprumBuffs,
                loseOverTime = false,
            };

            Trinket trinket = UnityEngine.Object.Instantiate(minerTrinket);
            trinket.name = CuprumTrinketName;
            trinket.title = "Cuprum";
            trinket.description = "The copper golem.";
            trinket.perksToGrant = new List<Perk> { CuprumPerk };

            if (target.database.trinketAssets != null && !target.database.trinketAssets.Contains(trinket))
                target.database.trinketAssets.Add(trinket);
            Plugin.Log.LogInfo("[cuprum] character registered ("
                + string.Join(", ", cuprumBuffs.ConvertAll(b => string.Format("{0} {1}", b.id, b.maxAmount))) + ")");
        }

        /// <summary>
        /// Both hands come from one override, plus four buffs; GrantKit gives a cursed enchanted
        /// book and then a golden pickaxe tier.
        /// </summary>
        static void BuildArchie(CL_AssetManager.WKDatabaseHolder target)
        {
            ArchiePerk = UnityEngine.Object.Instantiate(MinerPerk);
            ArchiePerk.name = ArchiePerkId;
            ArchiePerk.id = ArchiePerkId;
            ArchiePerk.title = "Archie";
            ArchiePerk.description = "The Arch-Illager.";
            // Both hands (-1).
            ArchiePerk.modules = new List<PerkModule>
            {
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = -1,
                    cosmeticName = ArchieHandsId,
                    removeCosmetics = true,
                },
            };
            var archieBuffs = new List<BuffContainer.Buff>
            {
                new BuffContainer.Buff { id = "addPlayerScale", maxAmount = ArchieScale },
                new BuffContainer.Buff { id = "addPlayerWidth", maxAmount = 0.15f },
                new BuffContainer.Buff { id = "addJump", maxAmount = -0.15f },
                new BuffContainer.Buff { id = "addReach", maxAmount = 0.2f },
            };
            ArchiePerk.useBuff = true;
            ArchiePerk.buff = new BuffContainer
            {
                id = ArchiePerkId,
                desc = "",
                buffs = archieBuffs,
                loseOverTime = false,
            };

            Trinket trinket = UnityEngine.Object.Instantiate(minerTrinket);
            trinket.name = ArchieTrinketName;
            trinket.title = "Archie";
            trinket.description = "The Arch-Illager.";
            trinket.perksToGrant = new List<Perk> { ArchiePerk };

            if (target.database.trinketAssets != null && !target.database.trinketAssets.Contains(trinket))
                target.database.trinketAssets.Add(trinket);
            Plugin.Log.LogInfo("[archie] character registered ("
                + string.Join(", ", archieBuffs.ConvertAll(b => string.Format("{0} {1}", b.id, b.maxAmount))) + ")");
        }

        /// <summary>
        /// One hands -1 override with PopbobHandsId and no buff; its kit is LehBag.Grant.
        /// </summary>
        static void BuildPopbob(CL_AssetManager.WKDatabaseHolder target)
        {
            PopbobPerk = UnityEngine.Object.Instantiate(MinerPerk);
            PopbobPerk.name = PopbobPerkId;
            PopbobPerk.id = PopbobPerkId;
            PopbobPerk.title = "Bob";
            PopbobPerk.description = "Step 1: Chase after a god.";
            // Both hands (-1).
            PopbobPerk.modules = new List<PerkModule>
            {
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = -1,
                    cosmeticName = PopbobHandsId,
                    removeCosmetics = true,
                },
            };

            Trinket trinket = UnityEngine.Object.Instantiate(minerTrinket);
            trinket.name = PopbobTrinketName;
            trinket.title = "Bob";
            trinket.description = "Step 1: Chase after a god.";
            trinket.perksToGrant = new List<Perk> { PopbobPerk };

            if (target.database.trinketAssets != null && !target.database.trinketAssets.Contains(trinket))
                target.database.trinketAssets.Add(trinket);
            Plugin.Log.LogInfo("[popbob] character registered");
        }

        /// <summary>
        /// Same hand setup as Popbob, one hands -1 override with PopbobHandsId. The picker reaches
        /// it through HNRCharacters.TwistedBobId in TrinketOf, and its kit is TrolordChaos.Grant.
        /// </summary>
        static void BuildTrolord(CL_AssetManager.WKDatabaseHolder target)
        {
            TrolordPerk = UnityEngine.Object.Instantiate(MinerPerk);
            TrolordPerk.name = TrolordPerkId;
            TrolordPerk.id = TrolordPerkId;
            TrolordPerk.title = "Trolord";
            TrolordPerk.description = "There's no good or bad, only winning.";
            // Both hands (-1).
            TrolordPerk.modules = new List<PerkModule>
            {
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = -1,
                    cosmeticName = PopbobHandsId,
                    removeCosmetics = true,
                },
            };

            Trinket trinket = UnityEngine.Object.Instantiate(minerTrinket);
            trinket.name = TrolordTrinketName;
            trinket.title = "Trolord";
            trinket.description = "There's no good or bad, only winning.";
            trinket.perksToGrant = new List<Perk> { TrolordPerk };

            if (target.database.trinketAssets != null && !target.database.trinketAssets.Contains(trinket))
                target.database.trinketAssets.Add(trinket);
            Plugin.Log.LogInfo("[trolord] character registered");
        }

        /// <summary>
        /// Two-hand override, no buff; GrantKit gives an iron pickaxe tier.
        /// </summary>
        static void BuildDerek(CL_AssetManager.WKDatabaseHolder target)
        {
            DerekPerk = UnityEngine.Object.Instantiate(MinerPerk);
            DerekPerk.name = DerekPerkId;
            DerekPerk.id = DerekPerkId;
            DerekPerk.title = "D3rLord3";
            DerekPerk.description = "He saw what was coming.";
            DerekPerk.modules = new List<PerkModule>
            {
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 0,
                    cosmeticName = "derek_hands_left",
                    removeCosmetics = false,
                },
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 1,
                    cosmeticName = DerekHandsId,
                    removeCosmetics = true,
                },
            };

            Trinket trinket = UnityEngine.Object.Instantiate(minerTrinket);
            trinket.name = DerekTrinketName;
            trinket.title = "D3rLord3";
            trinket.description = "He saw what was coming.";
            trinket.perksToGrant = new List<Perk> { DerekPerk };

            if (target.database.trinketAssets != null && !target.database.trinketAssets.Contains(trinket))
                target.database.trinketAssets.Add(trinket);
            Plugin.Log.LogInfo("[derek] character registered");
        }

        /// <summary>
        /// Two-hand override, no buff; GrantKit gives a trident tier.
        /// </summary>
        static void BuildDrowned(CL_AssetManager.WKDatabaseHolder target)
        {
            DrownedPerk = UnityEngine.Object.Instantiate(MinerPerk);
            DrownedPerk.name = DrownedPerkId;
            DrownedPerk.id = DrownedPerkId;
            DrownedPerk.title = "Drowned";
            DrownedPerk.description = "Made to watch. Caught watching.";
            DrownedPerk.modules = new List<PerkModule>
            {
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 0,
                    cosmeticName = "drowned_hands_left",
                    removeCosmetics = false,
                },
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 1,
                    cosmeticName = DrownedHandsId,
                    removeCosmetics = true,
                },
            };

            Trinket trinket = UnityEngine.Object.Instantiate(minerTrinket);
            trinket.name = DrownedTrinketName;
            trinket.title = "Drowned";
            trinket.description = "Made to watch. Caught watching.";
            trinket.perksToGrant = new List<Perk> { DrownedPerk };

            if (target.database.trinketAssets != null && !target.database.trinketAssets.Contains(trinket))
                target.database.trinketAssets.Add(trinket);
            Plugin.Log.LogInfo("[drowned] character registered");
        }

        /// <summary>
        /// Two-hand override, no buff; its kit is FlintSteel.Grant.
        /// </summary>
        static void BuildJesse(CL_AssetManager.WKDatabaseHolder target)
        {
            JessePerk = UnityEngine.Object.Instantiate(MinerPerk);
            JessePerk.name = JessePerkId;
            JessePerk.id = JessePerkId;
            JessePerk.title = "Jesse";
            JessePerk.description = "He went through first.";
            JessePerk.modules = new List<PerkModule>
            {
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 0,
                    cosmeticName = "jesse_hands_left",
                    removeCosmetics = false,
                },
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 1,
                    cosmeticName = JesseHandsId,
                    removeCosmetics = true,
                },
            };

            Trinket trinket = UnityEngine.Object.Instantiate(minerTrinket);
            trinket.name = JesseTrinketName;
            trinket.title = "Jesse";
            trinket.description = "He went through first.";
            trinket.perksToGrant = new List<Perk> { JessePerk };

            if (target.database.trinketAssets != null && !target.database.trinketAssets.Contains(trinket))
                target.database.trinketAssets.Add(trinket);
            Plugin.Log.LogInfo("[jesse] character registered");
        }

        /// <summary>
        /// Picker id "knight" leads here, though the title and hand cosmetic say Oxide; its kit is
        /// KnightKit.Grant followed by CuprumUnlock.Grant.
        /// </summary>
        static void BuildKnight(CL_AssetManager.WKDatabaseHolder target)
        {
            KnightPerk = UnityEngine.Object.Instantiate(MinerPerk);
            KnightPerk.name = KnightPerkId;
            KnightPerk.id = KnightPerkId;
            KnightPerk.title = "Oxide";
            KnightPerk.description = "A guard without a village.";
            KnightPerk.modules = new List<PerkModule>
            {
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 0,
                    cosmeticName = "oxide_hands_left",
                    removeCosmetics = false,
                },
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 1,
                    cosmeticName = KnightHandsId,
                    removeCosmetics = true,
                },
            };

            Trinket trinket = UnityEngine.Object.Instantiate(minerTrinket);
            trinket.name = KnightTrinketName;
            trinket.title = "Oxide";
            trinket.description = "A guard without a village.";
            trinket.perksToGrant = new List<Perk> { KnightPerk };

            if (target.database.trinketAssets != null && !target.database.trinketAssets.Contains(trinket))
                target.database.trinketAssets.Add(trinket);
            Plugin.Log.LogInfo("[knight] character registered");
        }

        /// <summary>
        /// One hands -1 override, no buff; GrantKit gives an iron sword tier.
        /// </summary>
        static void BuildAlex(CL_AssetManager.WKDatabaseHolder target)
        {
            AlexPerk = UnityEngine.Object.Instantiate(MinerPerk);
            AlexPerk.name = AlexPerkId;
            AlexPerk.id = AlexPerkId;
            AlexPerk.title = "Alex";
            AlexPerk.description = "The warrior.";
            // Both hands (-1).
            AlexPerk.modules = new List<PerkModule>
            {
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = -1,
                    cosmeticName = AlexHandsId,
                    removeCosmetics = true,
                },
            };

            Trinket trinket = UnityEngine.Object.Instantiate(minerTrinket);
            trinket.name = AlexTrinketName;
            trinket.title = "Alex";
            trinket.description = "The warrior.";
            trinket.perksToGrant = new List<Perk> { AlexPerk };

            if (target.database.trinketAssets != null && !target.database.trinketAssets.Contains(trinket))
                target.database.trinketAssets.Add(trinket);
            Plugin.Log.LogInfo("[alex] character registered");
        }

        /// <summary>
        /// Two-hand override using literal cosmetic names; the kit is a command block granted to
        /// the player from ENT_Player.GetPlayer.
        /// </summary>
        static void BuildAdmin(CL_AssetManager.WKDatabaseHolder target)
        {
            AdminPerk = UnityEngine.Object.Instantiate(MinerPerk);
            AdminPerk.name = AdminPerkId;
            AdminPerk.id = AdminPerkId;
            AdminPerk.title = "Admin";
            AdminPerk.description = "Has the keys to the world.";
            AdminPerk.modules = new List<PerkModule>
            {
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 0,
                    cosmeticName = "admin_hands_left",
                    removeCosmetics = false,
                },
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = 1,
                    cosmeticName = "admin_hands",
                    removeCosmetics = true,
                },
            };

            Trinket trinket = UnityEngine.Object.Instantiate(minerTrinket);
            trinket.name = AdminTrinketName;
            trinket.title = "Admin";
            trinket.description = "Has the keys to the world.";
            trinket.perksToGrant = new List<Perk> { AdminPerk };

            if (target.database.trinketAssets != null && !target.database.trinketAssets.Contains(trinket))
                target.database.trinketAssets.Add(trinket);
            Plugin.Log.LogInfo("[admin] character registered");
        }

        /// <summary>
        /// Everything that comes with a character trinket besides the binding perk.
        /// </summary>
        internal static void GrantKit(string trinket)
        {
            // One try wraps every step, so if any grant throws, the rest, Relics.Grant and
            // Curses.Begin included, is skipped and the exception is only logged.
            try
            {
                // Maze mode (active here, or between rounds via ActiveMode):
                // only the torch is granted.
                if (Maze.IsMode(HNRStart.ActiveMode) || Maze.IsMode(CL_GameManager.gamemode))
                {
                    // Returning here also skips Relics.Grant and Curses.Begin, not just the
                    // per-character item.
                    Torch.Grant();
                    return;
                }

                // Branches compare the exact trinket name; a name with no branch, such as the base
                // Miner or Thing, reaches the default pickaxe grant at the end.
                if (trinket == AdminTrinketName)
                {
                    CommandBlock.Grant(ENT_Player.GetPlayer());
                }
                else if (trinket == AlexTrinketName)
                {
                    MinerPickaxe.GrantTier("iron_sword");
                }
                else if (trinket == WBonesTrinketName)
                {
                    MinerPickaxe.GrantTier("stone_sword");
                }
                else if (trinket == UnitTrinketName)
                {
                    // Nothing beyond the relics.
                }
                else if (trinket == EleanorTrinketName)
                {
                    MinerPickaxe.GrantTier("umbrella");
                }
                else if (trinket == WitheromeoTrinketName || trinket == EndPillarTrinketName)
                {
                    // Nothing beyond the relics.
                }
                else if (trinket == CuprumTrinketName)
                {
                    // Two copper hoes and four copper nuggets.
                    MinerPickaxe.GrantTier("copper_hoe");
                    MinerPickaxe.GrantTier("copper_hoe");
                    // The nuggets are added only when MCItems.Create returns an item and
                    // Inventory.instance exists; otherwise they are skipped without a log line
                    // while the two hoes stay granted.
                    var nuggets = MCItems.Create("copper_nugget", 4);
                    if (nuggets != null && Inventory.instance != null)
                        Inventory.instance.AddItemToInventoryScreen(new Vector3(0f, 0f, 1f), EnderChest.Bind(nuggets), true, false, true);
                }
                else if (trinket == KnightTrinketName)
                {
                    KnightKit.Grant();
                    CuprumUnlock.Grant();
                }
                else if (trinket == JesseTrinketName)
                {
                    FlintSteel.Grant();
                }
                else if (trinket == DrownedTrinketName)
                {
                    MinerPickaxe.GrantTier("trident");
                }
                else if (trinket == DerekTrinketName)
                {
                    MinerPickaxe.GrantTier("iron_pickaxe");
                }
                else if (trinket == PopbobTrinketName)
                {
                    LehBag.Grant();
                }
                else if (trinket == TrolordTrinketName)
                {
                    TrolordChaos.Grant();
                }
                else if (trinket == ArchieTrinketName)
                {
                    // The book is granted before the pickaxe; its string pairs unbreaking with 2
                    // and lists binding_curse with no number.
                    MinerPickaxe.GrantInstead(Enchants.CreateBook("unbreaking=2,binding_curse"), "cursed book");
                    MinerPickaxe.GrantTier("golden_pickaxe", "strong_hold");
                }
                else
                {
                    // Default branch: MinerPickaxe.GrantFor chooses by the current player rather
                    // than by trinket name.
                    MinerPickaxe.GrantFor(ENT_Player.GetPlayer());
                }
                // Every branch that did not return in maze mode reaches this, so each character
                // also gets the relics.
                Relics.Grant();
                // The curses chosen for the run are switched on with it.
                Curses.Begin();
            }
            catch (Exception e) { Plugin.Log.LogError("[pickaxe] grant: " + e); }
        }

        /// <summary>Picker id -> trinket to grant.</summary>
        internal static string TrinketOf(string id)
        {
            // Any id without a case, null included, returns the base Miner trinket name; for
            // example "thing" gives "Trinket_Thing" and an unlisted id such as "x" gives
            // "Trinket_Miner".
            switch (id)
            {
                case "admin": return AdminTrinketName;
                case "alex": return AlexTrinketName;
                case "knight": return KnightTrinketName;
                case "jesse": return JesseTrinketName;
                case "drowned": return DrownedTrinketName;
                case "derek": return DerekTrinketName;
                case "popbob": return PopbobTrinketName;
                case "archie": return ArchieTrinketName;
                case "cuprum": return CuprumTrinketName;
                case "wbones": return WBonesTrinketName;
                case "unit": return UnitTrinketName;
                case "endpillar": return EndPillarTrinketName;
                case "eleanor": return EleanorTrinketName;
                case "witheromeo": return WitheromeoTrinketName;
                case "thing": return ThingTrinketName;
                // A case label must be a compile-time constant, so HNRCharacters.TwistedBobId has
                // to stay const for this to build.
                case HNRCharacters.TwistedBobId: return TrolordTrinketName;
                default: return TrinketName;
            }
        }

        /// <summary>
        /// Creates the template perk from scratch; every field set here passes to all sixteen
        /// character clones unless their Build method overrides it, so changing cost, tags or spawn
        /// pool here changes them all.
        /// </summary>
        static void BuildPerk()
        {
            MinerPerk = ScriptableObject.CreateInstance<Perk>();
            MinerPerk.name = PerkId;
            MinerPerk.id = PerkId;
            MinerPerk.title = "Miner";
            MinerPerk.description = "Your hands are not your own. They are square.";
            MinerPerk.flavorText = "Punch the tree. There is no tree.";
            MinerPerk.perkType = Perk.PerkType.BINDING;

            MinerPerk.tags = new List<string> { "allowinrhochallenge" };
            MinerPerk.flags = new List<string>();
            MinerPerk.playerTag = new List<string>();
            MinerPerk.useBuff = false;
            MinerPerk.useBaseBuff = false;
            MinerPerk.canStack = false;
            MinerPerk.cost = 0;

            MinerPerk.spawnPool = Perk.PerkPool.RANDOM_BINDING;
            MinerPerk.spawnInEndless = false;
            MinerPerk.removeOnCleanse = false;

            // face is null here if LoadFace failed, and the perk is then left with no icon or card
            // sprite.
            MinerPerk.icon = face;
            MinerPerk.perkCard = face;

            MinerPerk.modules = new List<PerkModule>
            {
                // hands -1 covers both.
                new PerkModule_PlayerHandCosmeticOverride
                {
                    hands = -1,
                    cosmeticName = CosmeticId,
                    removeCosmetics = true,
                },
            };
        }

        /// <summary>
        /// Builds the base trinket that grants MinerPerk, records it in minerTrinket for cloning,
        /// copies cost and score values from the first binding trinket in the loaded gamemodes,
        /// then registers it.
        /// </summary>
        static void BuildBinding(
            List<CL_AssetManager.WKDatabaseHolder> holders,
            CL_AssetManager.WKDatabaseHolder target)
        {
            Trinket trinket = ScriptableObject.CreateInstance<Trinket>();
            trinket.name = TrinketName;
            // Stored before its fields are set; clones are made only after this method returns, so
            // they see the finished values.
            minerTrinket = trinket;
            trinket.title = "Miner";
            trinket.description = "Your hands become Steve's, and a stone pickaxe takes the hammer's place. Charge a swing fully to bite into any surface. Every bite wears it down, and so does every blow that lands.";
            trinket.flavorText = "Punch the tree. There is no tree.";

            trinket.isBinding = true;
            trinket.icon = face;
            trinket.lockIcon = face;
            // These defaults stand only when the search below finds no game binding.
            trinket.cost = 1;
            trinket.itemsToGrant = new List<Item_Object>();
            trinket.perksToGrant = new List<Perk> { MinerPerk };
            trinket.pouchesToGrant = 0;
            trinket.progressionUnlock = null;
            trinket.scoreMultiplierBonus = 1f;
            trinket.scoreBonus = 0f;
            trinket.comingSoon = false;
            trinket.settingBlacklist = new List<string>();
            trinket.activateOrder = 0;

            // Cost and multipliers copied from an existing binding, so we can
            // never drift out of sync with the game.
            Trinket templateBinding = null;
            // The search goes by holder order, then gamemode order, then trinket order, and the
            // first isBinding trinket wins; if that one has cost 2, this trinket and every
            // character clone get cost 2.
            foreach (var h in holders)
            {
                if (h?.database?.gamemodeAssets == null) continue;
                foreach (var g in h.database.gamemodeAssets)
                {
                    // Leaves the gamemode loop once a template is found; the outer loop still
                    // visits later holders, but this check exits each of them at once.
                    if (templateBinding != null) break;
                    if (g?.availableTrinkets?.trinkets == null) continue;
                    foreach (Trinket t in g.availableTrinkets.trinkets)
                        if (t != null && t.isBinding) { templateBinding = t; break; }
                }
            }
            // When nothing is found the defaults above stay: cost 1, score multiplier 1, score
            // bonus 0.
            if (templateBinding != null)
            {
                trinket.cost = templateBinding.cost;
                trinket.scoreMultiplierBonus = templateBinding.scoreMultiplierBonus;
                trinket.scoreBonus = templateBinding.scoreBonus;
            }

            // Same guard as in the character builds: nothing is registered when trinketAssets is
            // null.
            if (target.database.trinketAssets != null && !target.database.trinketAssets.Contains(trinket))
                target.database.trinketAssets.Add(trinket);

            Plugin.Log.LogInfo("[miner] Steve registered (hands -> cosmetic 'miner_steve')");
        }

        [HarmonyPatch(typeof(CL_AssetManager), "GetPerkAsset")]
        static class OwnPerks
        {
            /// <summary>
            /// Is returns its perk only when it is non-null with a matching id, so perks not yet
            /// built are skipped; for example "Perk_Character_Alex" with a null game result passes
            /// MinerPerk and AdminPerk and takes AlexPerk. When nothing matches,
            /// HnrMachines.OwnPerk sets the result.
            /// </summary>
            static void Postfix(string id, ref Perk __result)
            {
                // Only fills in ids the game could not resolve itself.
                Perk Is(Perk p) => p != null && p.id == id ? p : null;
                if (__result != null || string.IsNullOrEmpty(id)) return;
                __result = Is(MinerPerk) ?? Is(AdminPerk) ?? Is(AlexPerk) ?? Is(KnightPerk) ?? Is(JessePerk)
                    ?? Is(DrownedPerk) ?? Is(DerekPerk) ?? Is(PopbobPerk) ?? Is(ArchiePerk) ?? Is(CuprumPerk) ?? Is(WBonesPerk)
                    ?? Is(UnitPerk) ?? Is(EndPillarPerk) ?? Is(EleanorPerk) ?? Is(WitheromeoPerk) ?? Is(ThingPerk) ?? Is(TrolordPerk)
                    ?? HnrMachines.OwnPerk(id);
            }
        }

        [HarmonyPatch(typeof(Trinket), "Activate")]
        static class GrantPickaxe
        {
            /// <summary>
            /// Runs after the game's own Trinket.Activate, so the kit comes on top of whatever
            /// activation already granted.
            /// </summary>
            static void Postfix(Trinket __instance)
            {
                // Returns for a null instance, a name that is not a character trinket, or
                // ModToggle off; the name test works because each Build method overwrites the
                // "(Clone)" name that Instantiate gave.
                if (__instance == null || !IsCharacterTrinket(__instance.name) || !ModToggle.On) return;
                Plugin.Log.LogInfo("[hnr] character trinket on: " + __instance.name);

                // Set before GrantKit so it is already true while the grants run.
                MinerPickaxe.KitStart = true;
                GrantKit(__instance.name);
            }
        }

        /// <summary>
        /// Registers the names of any sprites under the swapped root that the
        /// hand item's spriteNames dictionary does not know yet.
        /// </summary>
        [HarmonyPatch(typeof(Cosmetic_HandItem), "SpriteSwap")]
        static class FirstSwapFix
        {
            /// <summary>
            /// FieldRefAccess gives read and write access to each hand item's private spriteNames
            /// dictionary; it is built once and reused on every call.
            /// </summary>
            static readonly AccessTools.FieldRef<Cosmetic_HandItem, Dictionary<Sprite, string>> Names =
                AccessTools.FieldRefAccess<Cosmetic_HandItem, Dictionary<Sprite, string>>("spriteNames");

            // Reusable buffer; GetComponentsInChildren clears it before filling.
            static readonly List<SpriteRenderer> found = new List<SpriteRenderer>();

            /// <summary>
            /// Runs before SpriteSwap and collects only active renderers under root, because
            /// includeInactive is false. Each sprite not yet in the dictionary is added under its
            /// own name, and ContainsKey also stops a sprite shared by two renderers from being
            /// added twice, which Dictionary.Add would reject.
            /// </summary>
            static void Prefix(Cosmetic_HandItem __instance, GameObject root)
            {
                if (!ModToggle.On || root == null) return;
                // Any exception is swallowed so the game's SpriteSwap still runs afterwards.
                try
                {
                    var names = Names(__instance);
                    // A hand item without the dictionary is left untouched.
                    if (names == null) return;
                    var srs = found;
                    root.GetComponentsInChildren(false, srs);
                    foreach (var sr in srs)
                        if (sr != null && sr.sprite != null && !names.ContainsKey(sr.sprite))
                            names.Add(sr.sprite, sr.sprite.name);
                }
                catch { }
            }
        }
    }
}
