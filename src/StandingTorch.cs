/*
 * Turns a soul torch item into an upright standing torch. Make spawns the item under root, and
 * Stand freezes it, hides its flat body, adds a stand mesh and refits its collider, keeping the
 * old box. When the item is picked up, Taken restores the plain item, reports its index to Maze
 * and to RitualLantern.Live, and removes this component, which also ends the flames from Update.
 */
using UnityEngine;

namespace HerobrineNotRemoved
{
    // A soul torch stood upright on its stand, with a flame flickering at its
    // top. It answers when it's handled: taken up, it is a plain item again.
    public class StandingTorch : MonoBehaviour
    {
        /// <summary>
        /// Must be the torch's position in the lantern's spots list, since TorchTaken uses it for
        /// both gone and spots.
        /// </summary>
        private int index;
        private Item_Object obj;
        private GameObject stand;
        private Renderer flat;
        private BoxCollider box;
        private Vector3 boxSize, boxCentre;
        private float nextFlame;
        private const float Px = 0.078125f;

        internal static void Make(Transform root, Vector3 at, int index)
        {
            Item_Object it = UnityEngine.Object.Instantiate<Item_Object>(MazeSoul.TorchObj, at, root.rotation, root);
            it.itemData.itemAsset = MazeSoul.TorchObj;
            it.gameObject.SetActive(true);
            var t = it.gameObject.AddComponent<StandingTorch>();
            t.index = index;
            t.obj = it;
            t.Stand();
        }

        private void Stand()
        {
            var rb = GetComponent<Rigidbody>();
            if (rb != null) { rb.isKinematic = true; rb.velocity = Vector3.zero; }

            var e = transform.Find("SoulTorchBody");
            flat = e != null ? e.GetComponent<Renderer>() : null;
            if (flat != null) flat.enabled = false;
            // Undoes the item's world scale so the stand and box come out at true size; the 1e-4
            // floor avoids dividing by zero.
            float inv = 1f / Mathf.Max(1e-4f, transform.lossyScale.x);

            // the stand mesh, at true size whatever the item's scale
            stand = new GameObject("Standing");
            stand.layer = gameObject.layer;
            stand.transform.SetParent(transform, false);
            stand.transform.localScale = Vector3.one * inv;
            stand.transform.localPosition = new Vector3(-0.5f, 0f, -0.5f) * 1.25f * inv;
            stand.AddComponent<MeshFilter>().sharedMesh = MazeSoul.StandMesh();
            var mr = stand.AddComponent<MeshRenderer>();
            mr.sharedMaterial = MazeSoul.TorchMat();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (Maze.LightmapIndex >= 0) { mr.lightmapIndex = Maze.LightmapIndex; mr.lightmapScaleOffset = new Vector4(1f, 1f, 0f, 0f); }

            // the item's box is fitted to the standing torch until it is taken up
            box = GetComponent<BoxCollider>();
            if (box != null)
            {
                boxSize = box.size; boxCentre = box.center;
                // Px is one sixteenth of a 1.25-unit block. The box becomes 6 by 12 by 6 pixels,
                // which is 0.46875 by 0.9375 by 0.46875 units, centred 6 pixels up so its bottom
                // sits at the item's origin.
                box.size = new Vector3(6f, 12f, 6f) * Px * inv;
                box.center = new Vector3(0f, 6f, 0f) * Px * inv;
            }
            obj.onPickup += Taken;
        }

        private void Taken(Item_Object o)
        {
            // Unhooks first so a second pickup event does nothing; destroying the component at the
            // end also stops Update.
            obj.onPickup -= Taken;
            if (stand != null) Destroy(stand);
            if (flat != null) flat.enabled = true;
            if (box != null) { box.size = boxSize; box.center = boxCentre; }
            var rb = GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = false;
            Maze.SoulTorchOut(index);
            RitualLantern.Live?.TorchTaken(index);
            Destroy(this);
        }

        private void Update()
        {
            // No flames once the stand is gone, and each check waits 0.25 to 0.7 seconds.
            if (stand == null || Time.time < nextFlame) return;
            nextFlame = Time.time + Random.Range(0.25f, 0.7f);
            Camera cam = Camera.main;
            Vector3 flame = transform.position + Vector3.up * 0.825f;
            // Skipped beyond 30 units (900 is 30 squared), or when there is no camera or flame
            // asset.
            if (cam == null || (cam.transform.position - flame).sqrMagnitude > 900f || MazeSoul.Flame == null) return;
            MCParticles.Sprite(MazeSoul.Flame, flame + Random.insideUnitSphere * 0.02f,
                Vector3.up * 0.0025f, 0f, 0.96f, Random.Range(10, 18),
                0.055f, Color.white);
            // About 40 percent of the flames also get a dim grey sprite a little higher.
            if (Random.value < 0.4f && HerobrineFX.GenericFrames != null)
                MCParticles.Sprite(HerobrineFX.GenericFrames, flame + Vector3.up * 0.06f,
                    Vector3.up * 0.01f, 0f, 0.96f, 18,
                    0.07f, new Color(0.25f, 0.25f, 0.27f, 0.8f));
        }
    }
}
