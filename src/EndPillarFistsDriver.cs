using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    /// Drives the pillar fists once per frame, after all updates.
    public class EndPillarFistsDriver : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate runs after every Update of the frame, so the fists see the positions those
        /// updates set.
        /// </summary>
        void LateUpdate()
        {
            // An exception is logged and dropped, so one failed tick never stops the next frame's
            // tick.
            try { EndPillarFists.Tick(); }
            catch (Exception e) { Plugin.Log.LogWarning("[endpillar] fists: " + e); }
        }
    }
}
