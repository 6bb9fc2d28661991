/*
 * Draws a grass-block logo through its own camera, layered over whatever is already on screen, and
 * makes it a clickable button. On the first visible Tick, Build creates the rig, camera, collider
 * and face renderers and stores them in static fields that later Ticks reuse. Hiding the logo only
 * deactivates the rig. Each Tick positions the viewport, eases a hover factor from a collider
 * raycast, drives spin, scale and opacity from that factor, and calls menu.OpenFromCube on a left
 * click.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace HerobrineNotRemoved;

/// <summary>
/// The menu logo in the bottom-right: a hand-built six-face grass cube
/// rendered through its own orthographic camera. It clicks, it spins and
/// it glows.
/// </summary>
internal static class GrassCube
{
    /// <summary>
    /// Parks the rig far from the scene so the camera's short clip range holds only the cube.
    /// </summary>
    private static readonly Vector3 Away = new Vector3(0f, -20000f, 0f);
    private static Transform rig, cube;
    private static Camera cam;
    private static BoxCollider box;
    private static Material[] mats;
    private static readonly MeshRenderer[] faces = new MeshRenderer[6];
    private static readonly Vector3[] normals =
        { Vector3.up, Vector3.down, Vector3.forward, Vector3.back, Vector3.right, Vector3.left };
    /// <summary>
    /// Per-face brightness in the same order as normals: top full, bottom half, front and back 0.8,
    /// sides 0.6.
    /// </summary>
    private static readonly float[] light = { 1f, 0.5f, 0.8f, 0.8f, 0.6f, 0.6f };
    private static float hoverK;
    private static float spin = 45f;

    /// <summary>
    /// True only for the camera Build made, and false before any Build because c must be non-null.
    /// </summary>
    internal static bool Owns(Camera c) => c != null && c == cam;

    private static Mesh quad;

    /// <summary>One flat quad, one face of the cube.</summary>
    private static Mesh Quad()
    {
        // Built once and shared by every face's MeshFilter, even across rebuilds of the rig.
        if (quad != null) return quad;
        quad = new Mesh { name = "hnr_face" };
        quad.SetVertices(new List<Vector3>
        {
            new Vector3(-0.5f, -0.5f, 0f), new Vector3( 0.5f, -0.5f, 0f),
            new Vector3( 0.5f,  0.5f, 0f), new Vector3(-0.5f,  0.5f, 0f),
        });
        quad.SetUVs(0, new List<Vector2>
        {
            new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1),
        });
        // This winding puts the quad's front on local -Z, which LookRotation(-normal) in Build
        // turns outward.
        quad.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
        quad.RecalculateNormals();
        quad.RecalculateBounds();
        return quad;
    }

    private static void Build()
    {
        // Materials outlive a rebuilt rig, so textures and the shader load only on the first
        // Build.
        if (mats == null)
        {
            var top = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "grass_top.png"));
            var side = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "grass_side.png"));
            var dirt = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "dirt.png"));
            var shader = Shader.Find("Sprites/Default");
            mats = new Material[6];
            for (var i = 0; i < 6; i++)
                mats[i] = new Material(shader)
                {
                    mainTexture = i == 0 ? top : i == 1 ? dirt : side,
                    name = "hnr_grass_" + i,
                };
        }

        // A rig holding its own camera and the cube with its BoxCollider.
        // Each face is a child quad turned with LookRotation(-normal, ...).
        rig = new GameObject("HNRGrassBlock").transform;
        rig.position = Away;

        var camGo = new GameObject("Camera");
        camGo.transform.SetParent(rig, false);
        camGo.transform.localPosition = new Vector3(0f, 0f, -6f);
        cam = camGo.AddComponent<Camera>();
        cam.orthographic = true;
        cam.orthographicSize = 0.98f;
        cam.nearClipPlane = 0.1f;
        cam.farClipPlane = 12f;
        cam.clearFlags = CameraClearFlags.Depth;   // stamp the logo on top
        cam.depth = 100f;
        cam.allowHDR = false;
        cam.allowMSAA = false;

        var cubeGo = new GameObject("Cube");
        cube = cubeGo.transform;
        cube.SetParent(rig, false);
        box = cubeGo.AddComponent<BoxCollider>();
        box.size = Vector3.one;

        for (var f = 0; f < 6; f++)
        {
            var face = new GameObject("Face");
            face.transform.SetParent(cube, false);
            face.transform.localPosition = normals[f] * 0.5f;
            // Top and bottom faces look along Vector3.up, so using it as the up hint would be
            // degenerate; forward and back stand in for them.
            face.transform.localRotation = f < 2
                ? Quaternion.LookRotation(-normals[f], f == 0 ? Vector3.forward : Vector3.back)
                : Quaternion.LookRotation(-normals[f], Vector3.up);
            // One flat quad per face.
            face.AddComponent<MeshFilter>().sharedMesh = Quad();
            var mr = face.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mats[f];
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            faces[f] = mr;
        }
    }

    internal static void Tick(HNRMenu menu, bool show)
    {
        if (!show)
        {
            if (rig != null) rig.gameObject.SetActive(false);
            return;
        }
        if (rig == null) Build();
        rig.gameObject.SetActive(true);

        // At a screen height of 1080, px is 130 and margin is 49, so the 130-pixel square sits
        // about 78 pixels from the right edge and 69 from the top, since pixelRect counts from the
        // bottom-left.
        var px = Mathf.Round(Screen.height * 0.12f);
        var margin = Mathf.Round(Screen.height * 0.045f);
        cam.pixelRect = new Rect(Screen.width - px - margin * 1.6f,
            Screen.height - px - margin * 1.4f, px, px);

        var mp = Input.mousePosition;
        // The rectangle test skips the raycast for points outside the viewport; the raycast then
        // needs the cursor over the cube itself.
        var hover = cam.pixelRect.Contains(mp) && box.Raycast(cam.ScreenPointToRay(mp), out _, 50f);
        // At a rate of 6 per second, hoverK goes from 0 to 1 in about 0.17 s, raising spin from 35
        // to 110 degrees per second.
        hoverK = Mathf.MoveTowards(hoverK, hover ? 1f : 0f, Time.unscaledDeltaTime * 6f);
        spin += Time.unscaledDeltaTime * Mathf.Lerp(35f, 110f, hoverK);
        var bob = Mathf.Sin(Time.unscaledTime * 1.6f) * 0.05f;
        cube.localPosition = new Vector3(0f, bob, 0f);
        cube.localScale = Vector3.one * (1f + 0.08f * hoverK);
        // Spin turns the cube about its own vertical axis, then the -28 degree tilt tips its top
        // toward the camera.
        cube.localRotation = Quaternion.Euler(-28f, 0f, 0f) * Quaternion.Euler(0f, spin, 0f);

        var opacity = Mathf.Lerp(0.72f, 0.96f, hoverK);
        var viewDir = cam.transform.forward;
        for (var f = 0; f < 6; f++)
        {
            // Never draw a face pointing away from the camera.
            faces[f].enabled = Vector3.Dot(cube.rotation * normals[f], viewDir) < 0f;
            var l = light[f];
            // Sprites/Default tints by material color, so light darkens each face and opacity
            // rises from 0.72 to 0.96 with hover.
            mats[f].color = new Color(l, l, l, opacity);
        }

        if (hover && Input.GetMouseButtonDown(0)) menu.OpenFromCube();
    }
}
