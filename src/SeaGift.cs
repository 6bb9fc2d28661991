/*
 * Gives the trident object a pulsing violet emission, a stream of rising sparks and a lamp held at
 * EndDimension.GiftLight. Start bakes 24 tinted copies of Trident.Model once, shared by every
 * instance, and gives this object's SpearVoxels renderer its own material. It also loads the spark
 * sprite. Update steps through the baked frames by game time and spawns sparks at random
 * intervals. OnDestroy hands the lamp to its GiftLightFade.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using TMPro;
using HarmonyLib;
using Rewired;

namespace HerobrineNotRemoved {
/// <summary>The trident: a pulsing violet glow on its voxels, and sparks drifting up out of it.</summary>
public class SeaGift : MonoBehaviour
{
    const int Frames = 24;
    const float Pulse = 2.6f;
    internal static readonly Color Violet = new Color(0.62f, 0.3f, 1f);

    internal CL_Lamp lamp;

    // Baked once: every frame is the same picture tinted violet and scaled by a pulse.
    static Texture2D[] glow;
    static Sprite[] omen;
    Material mat;
    float nextOmen;

    void Start()
    {
        var ring = transform.Find("SpearVoxels");
        var r = ring != null ? ring.GetComponent<Renderer>() : null;

        // Without the renderer, model or base material, mat stays null and Update skips the glow;
        // the sparks still run.
        if (r != null && Trident.Model != null && MCItems.WorldMat != null)
        {
            if (glow == null)
            {
                glow = new Texture2D[Frames];
                var src = Trident.Model.GetPixels32();
                for (int s = 0; s < Frames; s++)
                {
                    // k swings between 0.35 and 0.80 over the 24 frames. Frame 0 gives 0.575,
                    // frame 6 gives 0.80 and frame 18 gives 0.35.
                    float k = 0.35f + 0.45f * (0.5f + 0.5f * Mathf.Sin(s / (float)Frames * Mathf.PI * 2));
                    var pix = new Color32[src.Length];
                    for (int p = 0; p < src.Length; p++)
                    {
                        var c = (Color)src[p];
                        float lum = (c.r + c.g + c.b) / 3f;
                        // Mostly violet, brighter where the source pixel is lighter, mixed with a
                        // dim copy of its own colour. Alpha is kept, so clear voxels stay clear.
                        var tint = Color.Lerp(c * 0.4f, Violet * (0.4f + 0.8f * lum), 0.75f) * k;
                        pix[p] = (Color32)new Color(tint.r, tint.g, tint.b, c.a);
                    }
                    glow[s] = new Texture2D(Trident.Model.width, Trident.Model.height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                    glow[s].SetPixels32(pix);
                    glow[s].Apply(false);
                }
            }
            // Its own copy of the voxel material, so only this one glows.
            mat = new Material(MCItems.WorldMat) { name = "sea_gift", mainTexture = Trident.Model };
            r.sharedMaterial = mat;
        }

        if (omen == null)
        {
            var tex = MinerPickaxe.Load(System.IO.Path.Combine(Plugin.AssetDir, "miner", "trident", "omen.png"));
            // Pixels per unit equal the width, so the sprite is one unit wide. A failed load gives
            // an empty array, which turns the sparks off in Update.
            omen = tex != null ? new[] { Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                                                       new Vector2(0.5f, 0.5f), tex.width) } : new Sprite[0];
        }
    }

    void Update()
    {
        // Loops every 2.6 s. For example, at Time.time = 1.3, 1.3 / 2.6 · 24 = 12.
        int s = (int)(Time.time / Pulse * Frames) % Frames;
        if (mat != null && glow != null && mat.HasProperty("_Emission")) mat.SetTexture("_Emission", glow[s]);
        if (lamp != null) lamp.intensity = EndDimension.GiftLight;

        // Drifting up out of it, now and then, along the shaft.
        if (omen.Length > 0 && Time.time >= nextOmen)
        {
            // Next spark comes 0.25–0.6 s later. Each spawns 0.3–2.2 units back along -forward,
            // with up to 0.3 units of random offset.
            nextOmen = Time.time + UnityEngine.Random.Range(0.25f, 0.6f);
            var at = transform.position - transform.forward * UnityEngine.Random.Range(0.3f, 2.2f)
                   + UnityEngine.Random.insideUnitSphere * 0.3f;
            MCParticles.Sprite(omen, at,
                (UnityEngine.Random.insideUnitSphere * 0.01f - Vector3.up * 0.01f) * 1.25f,
                -0.01f, 0.96f, UnityEngine.Random.Range(20, 40), 0.08f,
                Color.Lerp(Violet, Color.white, UnityEngine.Random.value * 0.3f));
        }
    }

    // Faded out, not snapped off.
    void OnDestroy()
    {
        // Without a lamp there is nothing to fade.
        if (lamp == null) return;
        var f = lamp.GetComponent<GiftLightFade>();
        if (f != null) f.Begin();
    }
}}
