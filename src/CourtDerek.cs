using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// D3rLord3, fallen before the King's gates: his figure lies face down where it stands, one
    /// arm stretched out toward the gates, and now and then the hand still twitches.
    /// </summary>
    public class CourtDerek : MonoBehaviour
    {
        /// <summary>One skin pixel in world units: 32 pixels make the player's 1.8 blocks.</summary>
        const float Px = 0.0703125f;

        static Texture2D skin;
        static bool tried;

        Transform reach;
        float nextTwitch, twitchUntil;

        void Start()
        {
            if (!tried)
            {
                tried = true;
                skin = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "characters", "derek", "skin.png"));
                if (skin != null) { skin.filterMode = FilterMode.Point; skin.wrapMode = TextureWrapMode.Clamp; }
            }
            if (skin == null)
            {
                Plugin.Log.LogWarning("[king] D3rLord3's skin is missing: no one lies at the gates");
                return;
            }
            Material mat = MCItems.WorldMat != null ? MCItems.TexturedMat(skin) : new Material(Shader.Find("Standard")) { mainTexture = skin };
            mat.name = "hnr_court_derek";

            // Built standing (facing +z, feet at the origin, in skin pixels), then laid face down
            // with his head toward the gates, resting on his head and chest.
            var model = new GameObject("Model").transform;
            model.SetParent(transform, false);
            model.localPosition = Vector3.up * (3f * Px);
            model.localRotation = Quaternion.Euler(90f, 0f, 0f);
            model.localScale = Vector3.one * Px;

            Part(model, "Body", Vector3.zero, Quaternion.identity, new Vector3(-4, 12, -2), new Vector3(8, 12, 4), 16, 16, mat);
            Part(model, "Head", new Vector3(0, 24, 0), Quaternion.Euler(0f, 0f, 12f), new Vector3(-4, 0, -4), new Vector3(8, 8, 8), 0, 0, mat);
            // His right arm out over his head, toward the gates; the left by his side.
            reach = Part(model, "Arm Right", new Vector3(6, 22, 0), Quaternion.Euler(175f, 0f, -6f), new Vector3(-2, -10, -2), new Vector3(4, 12, 4), 40, 16, mat);
            Part(model, "Arm Left", new Vector3(-6, 22, 0), Quaternion.Euler(0f, 0f, -5f), new Vector3(-2, -10, -2), new Vector3(4, 12, 4), 32, 48, mat);
            Part(model, "Leg Right", new Vector3(2, 12, 0), Quaternion.Euler(0f, 0f, 7f), new Vector3(-2, -12, -2), new Vector3(4, 12, 4), 0, 16, mat);
            Part(model, "Leg Left", new Vector3(-2, 12, 0), Quaternion.Euler(0f, 0f, -9f), new Vector3(-2, -12, -2), new Vector3(4, 12, 4), 16, 48, mat);
            nextTwitch = SceneClock.Now + Random.Range(3f, 7f);
            Plugin.Log.LogInfo($"[king] D3rLord3 lies at the gates, at {transform.position}");
        }

        // One box of his, on a joint at the given place (in pixels).
        static Transform Part(Transform model, string name, Vector3 joint, Quaternion turn, Vector3 min, Vector3 size,
            int u, int v, Material mat)
        {
            var j = new GameObject(name).transform;
            j.SetParent(model, false);
            j.localPosition = joint;
            j.localRotation = turn;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            Herobrine.Box(verts, uvs, tris, min, size, u, v, 64f, 64f);
            var m = new Mesh { name = "hnr_court_derek_" + name };
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            j.gameObject.AddComponent<MeshFilter>().sharedMesh = m;
            j.gameObject.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return j;
        }

        void Update()
        {
            if (reach == null) return;
            float now = SceneClock.Now;
            if (now >= nextTwitch)
            {
                twitchUntil = now + 0.25f;
                nextTwitch = now + Random.Range(3f, 8f);
            }
            // The reaching hand lifts a few degrees and falls back.
            float k = now < twitchUntil ? Mathf.Sin((twitchUntil - now) / 0.25f * Mathf.PI) : 0f;
            reach.localRotation = Quaternion.Euler(175f - 9f * k, 0f, -6f);
        }
    }
}
