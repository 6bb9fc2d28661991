using BepInEx.Logging;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Drives the Unit's arm once per frame, late in the execution order.
    [DefaultExecutionOrder(10000)]
    public class UnitArmDriver : MonoBehaviour
    {
        private void LateUpdate()
        {
            try
            {
                // Any exception is logged and swallowed, so one bad frame never stops the driver
                // from ticking on later frames.
                UnitArm.Tick();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[unit] arm: " + ex);
            }
        }
    }
}
