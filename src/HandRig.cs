using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// A held hand of the mod's own, built from nothing rather than copied from a game item: the
    /// climber's palm and fingers drawn from the game's hand sprites (HND_B and HND_F with a pose
    /// code such as "2B2"), with the held-item slot between them. The torch, the staff and the discs
    /// hold their items in it and pose it themselves.
    /// </summary>
    internal static class HandRig
    {
        internal const string PalmName = "HNR_Palm", FingersName = "HNR_Fingers";
        // The pose a built hand rests in, as it holds an item.
        internal const string RestPose = "2B2";

        private static Material climber;

        /// <summary>
        /// The material the climber's own hands are drawn with, taken from the player's hand
        /// sprite once there is a player; null until then.
        /// </summary>
        internal static Material ClimberMaterial
        {
            get
            {
                if (climber != null) return climber;
                var hands = ENT_Player.playerObject != null ? ENT_Player.playerObject.hands : null;
                if (hands != null)
                    foreach (var h in hands)
                        if (h?.handSprite != null && h.handSprite.sharedMaterial != null)
                            return climber = h.handSprite.sharedMaterial;
                return null;
            }
        }

        /// <summary>
        /// The palm (back) and fingers (front) sprites of a pose code; either is null when the
        /// game has no such sprite.
        /// </summary>
        internal static (Sprite palm, Sprite fingers) Pose(string code)
        {
            var all = MCShield.HandSprites;
            // The hand sprites are gathered once, by whichever of the shield and this comes first.
            if (all.Count == 0)
                foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
                    if (s != null && s.name.StartsWith("HND_") && !all.ContainsKey(s.name)) all[s.name] = s;
            all.TryGetValue("HND_B" + code, out Sprite palm);
            all.TryGetValue("HND_F" + code, out Sprite fingers);
            return (palm, fingers);
        }

        /// <summary>
        /// A new hand object under the container: "Sprite", which the poses move, holds the palm
        /// with the fingers over it and the held-item slot (Torch.SlotName) between the two. The
        /// caller adds its HandItem.
        /// </summary>
        internal static GameObject Build(Transform container, string name)
        {
            int layer = container != null ? container.gameObject.layer : 0;
            var root = new GameObject(name) { layer = layer };
            root.transform.SetParent(container, false);
            var placing = new GameObject("Sprite") { layer = layer };
            placing.transform.SetParent(root.transform, false);
            var (palmSprite, fingersSprite) = Pose(RestPose);
            SpriteRenderer palm = Part(PalmName, placing.transform, palmSprite, 0);
            Part(Torch.SlotName, placing.transform, null, 1);
            Part(FingersName, palm.transform, fingersSprite, 2);
            root.AddComponent<HandRigSkin>();
            return root;
        }

        private static SpriteRenderer Part(string name, Transform parent, Sprite sprite, int order)
        {
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<SpriteRenderer>();
            r.sprite = sprite;
            r.sortingOrder = order;
            return r;
        }
    }

    /// <summary>
    /// Gives a built hand's palm and fingers the climber's own material whenever the hand comes
    /// out, so it looks (and tires) like the climber's hands; the default sprite material stays
    /// while there is no player to take it from.
    /// </summary>
    public class HandRigSkin : MonoBehaviour
    {
        private void OnEnable()
        {
            Material m = HandRig.ClimberMaterial;
            if (m == null) return;
            // Found by name, since a copy of the hand made by the game keeps no references.
            foreach (SpriteRenderer r in GetComponentsInChildren<SpriteRenderer>(true))
                if (r.gameObject.name == HandRig.PalmName || r.gameObject.name == HandRig.FingersName)
                    r.sharedMaterial = m;
        }
    }
}
