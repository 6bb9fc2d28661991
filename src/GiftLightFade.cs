using BepInEx;
using HarmonyLib;
using Rewired;
using Rewired.Integration.UnityUI;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Fades the lamp out over three seconds, once, then drops it from the end dimension's lamps and removes it.
    /// </summary>
    public class GiftLightFade : MonoBehaviour
    {
        const float Time3 = 3f;
        CL_Lamp lamp;
        /// <summary>
        /// A negative t marks a fade that has not started; Begin sets it to zero, so a second call
        /// is ignored.
        /// </summary>
        float from, t = -1f;
        /// <summary>Starts the fade; a second call while it runs does nothing.</summary>
        internal void Begin()
        {
            lamp = GetComponent<CL_Lamp>();
            if (lamp == null || t >= 0f) return;
            // The fade starts from whatever intensity the lamp has at that moment, not a fixed
            // value.
            from = lamp.intensity;
            t = 0f;
        }

        void Update()
        {
            if (t < 0f || lamp == null) return;
            t += Time.deltaTime;
            float p = Mathf.Clamp01(t / Time3);
            // three seconds, eased out
            lamp.intensity = from * (1f - Mathf.SmoothStep(0f, 1f, p));
            // At the end the lamp leaves the shared list and stops being the gift lamp before its
            // object is destroyed, so nothing keeps a destroyed lamp.
            if (p >= 1f) { EndDimension.Lamps.Remove(lamp); if (EndDimension.GiftLamp == lamp) EndDimension.GiftLamp = null; Destroy(gameObject); }
        }
    }
}
