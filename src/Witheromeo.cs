using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Witheromeo: a one-armed character. While his perk is active and the
    /// mod is on, his right hand is gone: its sprites are hidden, it neither
    /// grabs nor interacts, and items handed to it go to the other hand.
    /// </summary>
    internal static class Witheromeo
    {
        internal const string Id = "witheromeo";
        /// <summary>
        /// Index 1 of the player's hands is the one treated as gone.
        /// </summary>
        internal const int NoHand = 1; // the hand with nothing in it

        internal const float Scale = 0.05f;

        /// <summary>Whether the player has his perk.</summary>
        internal static bool Is(ENT_Player pl) => pl != null && pl.HasPerk("Perk_Character_Witheromeo");

        /// <summary>The mod is on and the local player is him.</summary>
        internal static bool OneArmed => ModToggle.On && Is(ENT_Player.playerObject);

        /// <summary>The right hand of the local player, while he is one-armed.</summary>
        static bool Gone(ENT_Player.Hand h)
            => h != null && h.id == NoHand && OneArmed && h.GetPlayer() == ENT_Player.playerObject;

        static readonly List<SpriteRenderer> extra = new List<SpriteRenderer>();
        static WitheromeoDriver driver;
        /// <summary>
        /// The accessory reference stands as the cache key. A change, including to null, re-gathers
        /// the renderers.
        /// </summary>
        static Hand_Base extraOf; // which attachment the cached sprites belong to

        /// <summary>
        /// Hides the right hand's sprites and its attachment's sprites,
        /// re-asserted every frame.
        /// </summary>
        internal static void Tick()
        {
            if (!OneArmed) return;
            var pl = ENT_Player.playerObject;
            if (pl?.hands == null || pl.hands.Length <= NoHand) return;
            var h = pl.hands[NoHand];
            if (h == null) return;
            // Renderers are only ever disabled, never re-enabled, so leaving the perk does not
            // restore them here.
            Off(h.handSprite);
            Off(h.handForegroundSprite);
            // The attachment's renderers are re-gathered only when it changes.
            if (h.accessoryBase != extraOf)
            {
                extraOf = h.accessoryBase;
                extra.Clear();
                if (extraOf != null) extra.AddRange(extraOf.GetComponentsInChildren<SpriteRenderer>(true));
            }
            foreach (var r in extra) Off(r);
        }

        static void Off(SpriteRenderer sr)
        {
            // Writing only when enabled avoids a renderer state write every frame.
            if (sr != null && sr.enabled) sr.enabled = false;
        }

        /// <summary>
        /// The right hand never grabs: its current interaction and hold memory
        /// are cleared instead.
        /// </summary>
        [HarmonyPatch(typeof(ENT_Player.Hand), "GrabHold")]
        static class NoGrip
        {
            static bool Prefix(ENT_Player.Hand __instance)
            {
                try
                {
                    if (!Gone(__instance)) return true;
                    // A pending interaction is dropped only while nothing is being grabbed.
                    if (__instance.interactState == ENT_Player.InteractType.NONE) __instance.currentInteract = null;
                    __instance.holdMemory = null;
                    __instance.memoryTime = 0f;
                    return false;
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("[witheromeo] grip: " + e.Message);
                    // On error the stock grab runs, so a failure restores the hand rather than
                    // freezing it.
                    return true;
                }
            }
        }

        /// <summary>
        /// The right hand starts no interaction.
        /// </summary>
        [HarmonyPatch(typeof(ENT_Player), nameof(ENT_Player.Interact))]
        static class NoTouch
        {
            static bool Prefix(Interaction interaction, ref bool interacting, ref Sprite interactSprite)
            {
                // Returning false skips the stock Interact, with its out values set to "not
                // interacting".
                if (interaction?.curhand == null || !Gone(interaction.curhand)) return true;
                interacting = false;
                interactSprite = null;
                return false;
            }
        }

        /// <summary>
        /// After the interaction check, hides whatever interaction sprite and
        /// overlay it left up for the right hand.
        /// </summary>
        [HarmonyPatch(typeof(ENT_Player), "InteractCheck")]
        static class NoSign
        {
            static void Postfix(ENT_Player __instance, int hand)
            {
                // Only the local player's second hand is checked, and the bounds check guards the
                // array.
                if (hand != NoHand || __instance != ENT_Player.playerObject
                    || __instance.hands == null || hand >= __instance.hands.Length) return;
                var h = __instance.hands[hand];
                if (!Gone(h)) return;
                h.HideInteractionSprite();
                if (h.uiInteract != null) h.uiInteract.gameObject.SetActive(false);
                if (h.uiInteractOverlay != null) h.uiInteractOverlay.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// An item placed into the right hand goes to the other hand instead.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItemToHand),
            new System.Type[] { typeof(Item), typeof(ENT_Player.Hand) })]
        static class NotHanded
        {
            static bool Prefix(Inventory __instance, Item i, ENT_Player.Hand playerHand)
            {
                try
                {
                    // The redirect is skipped for MinerInv, which handles placement itself.
                    if (i == null || MinerInv.Active || !Gone(playerHand)) return true;
                    var other = playerHand.GetOtherHand();
                    if (other == null) return true;
                    // This re-enters the patched method with the other hand, which Gone rejects,
                    // so it does not loop.
                    __instance.AddItemToHand(i, other);
                    return false;
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("[witheromeo] hand over: " + e.Message);
                    return true;
                }
            }
        }

        /// <summary>
        /// Creates his driver once, from the local player's Update, the first
        /// time he is one-armed.
        /// </summary>
        [HarmonyPatch(typeof(ENT_Player), "Update")]
        static class Start
        {
            static void Postfix(ENT_Player __instance)
            {
                // The driver outlives scene loads and is made only once. It is not torn down when
                // the perk ends.
                if (driver == null && __instance == ENT_Player.playerObject && OneArmed)
                {
                    var go = new GameObject("HNR_Witheromeo");
                    Object.DontDestroyOnLoad(go);
                    driver = go.AddComponent<WitheromeoDriver>();
                    Plugin.Log.LogInfo("[witheromeo] played: no right hand");
                }
            }
        }
    }

    /// <summary>Witheromeo's own driver, after every stock Update.</summary>
    [DefaultExecutionOrder(10000)]
    public class WitheromeoDriver : MonoBehaviour
    {
        void LateUpdate()
        {
            try
            {
                Witheromeo.Tick();
                // Lever runs only while one-armed, while the other ticks get the flag themselves
                // so they can undo their own effects.
                if (Witheromeo.OneArmed) WitheromeoBite.Lever(ENT_Player.playerObject);
                WitheromeoBeam.Tick(ENT_Player.playerObject, Witheromeo.OneArmed);
                WitheromeoFlight.Tick(ENT_Player.playerObject, Witheromeo.OneArmed);
                WitheromeoShoulder.Tick(ENT_Player.playerObject, Witheromeo.OneArmed);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[witheromeo] hand: " + e);
            }
        }
    }
}
