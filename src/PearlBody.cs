using UnityEngine;

namespace HerobrineNotRemoved
{
    // gives a pearl in the world the model for its remaining uses
    public class PearlBody : MonoBehaviour
    {
        private void Start()
        {
            // Start runs after Register has added the body child, so Dress finds it and picks the
            // model for the uses saved in this pearl's data.
            EnderPearl.Dress(GetComponent<Item_Object>());
        }
    }
}
