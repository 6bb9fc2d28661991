using HarmonyLib;
using System;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // records which hand was last marked and hands back its id.
    public static class ThingArmsIL
    {
        public static int MarkId(ENT_Player.Hand h)
        {
            // Records the hand before handing its id back, so whoever reads the id can also find
            // which hand it came from.
            ThingArms.Marked = h;
            return h.id;
        }
    }

    // advances the arms every LateUpdate; the high execution order runs it
    // after most other scripts.
    [DefaultExecutionOrder(10000)]
    internal class ThingArmsDriver : MonoBehaviour
    {
        private void LateUpdate()
        {
            // An exception here is logged and dropped, so one failing frame does not stop later
            // LateUpdates.
            try { ThingArms.LateTick(); }
            catch (Exception e) { Plugin.Log.LogWarning("[thing] flash: " + e.Message); }
        }
    }
}
