using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>Marks an object as harmful to Herobrine; the flags choose how.</summary>
    public class HerobrineBane : MonoBehaviour
    {
        /// <summary>
        /// Each flag is read by Herobrine's code and chooses how this object harms him.
        /// </summary>
        internal bool pierce;
        internal bool instantKill;
        internal bool stormKill;
        internal bool phaseEnd;
        internal bool explosive;
    }
}
