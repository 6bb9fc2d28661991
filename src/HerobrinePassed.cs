using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>Records which Herobrine this object belongs to.</summary>
    public class HerobrinePassed : MonoBehaviour
    {
        /// <summary>
        /// The Herobrine this object is tied to; it may be null.
        /// </summary>
        internal Herobrine who;
    }
}
