/*
 * Forwards clicks on this object to its UnitRoom, offering interaction only while a room is set
 * and reports CanTake.
 */
using UnityEngine;

namespace HerobrineNotRemoved {
    public class UnitTouch : MonoBehaviour, Clickable {
        internal UnitRoom room;

        public bool CanInteract(Interaction info) {
            return room != null && room.CanTake;
        }

        public void Interact(Clickable.InteractionInfo info) {
            if (room != null) room.Take(info);
        }

        public GameObject GetGameObject() { return gameObject; }
        public ObjectTagger GetTagger() { return GetComponent<ObjectTagger>(); }
    }
}
