using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace HerobrineNotRemoved
{
    // Stepping in (the way back is Out, in UpdateAndMove.cs), what the pointer aims at and what the buttons do
    // with it each frame, and the sound loader every piece uses.
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>The dungeon's own flat ambient light while inside; the run's is put back on Out.</summary>
        private static readonly Color DungeonAmbient = new Color(0.42f, 0.4f, 0.47f, 1f);

        /// <summary>
        /// Steps the climber inside, through the fracture keyed so (its mine; null means here): the
        /// climber's body is built anew, the island and the mine furnished for this run, the ring
        /// set up, and the climber put at the spawn. Outside, the run stands still: its cameras
        /// and lights leave this layer alone, its HUD is hidden, its audio and the player's input
        /// paused, the clock frozen and time at 0 (Dungeon's timescale patch), until Out.
        /// </summary>
        internal void In(string fracture)
        {
            if (inside) return;
            var pl = ENT_Player.playerObject;
            if (pl == null || CL_GameManager.gMan == null) return;
            BuildBody(pl);
            Furnish(pl, fracture);
            RingIn();
            ResetHurt();
            leaving = false;
            dying = false;
            fade = 1f;
            pos = Spawn;
            vel = Vector3.zero;
            camAt = pos + Vector3.up * stature;
            aimBlock = aimCrack = aimOk = aimTome = farHit = false;
            aimMob = farMob = null;

            int mine = 1 << layer;
            camMasks.Clear();
            foreach (Camera c in Camera.allCameras)
            {
                if (c == null || c == cam) continue;
                camMasks[c] = c.cullingMask;
                c.cullingMask &= ~mine;
            }
            lightMasks.Clear();
            foreach (Light l in FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (l == null || l.transform.IsChildOf(transform)) continue;
                lightMasks[l] = l.cullingMask;
                l.cullingMask &= ~mine;
            }
            wasFog = RenderSettings.fog;
            wasAmbientMode = RenderSettings.ambientMode;
            wasAmbient = RenderSettings.ambientLight;
            RenderSettings.fog = false;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = DungeonAmbient;
            wasPixelLights = QualitySettings.pixelLightCount;
            // The mine's glows and torches are point lights; a few more of them may light per pixel.
            QualitySettings.pixelLightCount = Mathf.Max(wasPixelLights, 8);
            hud = CL_UIManager.instance != null ? CL_UIManager.instance.gameObject : null;
            hudWasOn = hud != null && hud.activeSelf;
            if (hud != null) hud.SetActive(false);
            wasShowCursor = CL_GameManager.showCursor;
            CL_GameManager.showCursor = true;
            Cursor.lockState = CursorLockMode.None;
            wasListenerPause = AudioListener.pause;
            AudioListener.pause = true;
            PausedField?.SetValue(pl, true);

            inside = true;
            SceneClock.Freeze();
            // With inside set, the timescale patch holds the run's time at 0.
            CL_GameManager.RefreshTimescale();
            stage.gameObject.SetActive(true);
            cam.enabled = true;
            ResetCut();
            try { CL_UIManager.instance?.FlashVignette("fade"); } catch { }
            Play(through, 0.3f, 1f);
            Plugin.Log.LogInfo("[dungeon] in, by " + (fracture ?? "here") + ": " + cells.Count + " cells, " + mobs.Count + " mobs");
        }

        /// <summary>
        /// What the pointer aims at and what the buttons do with it, each frame: the aim (a block
        /// face in reach, a mob, the rite's book, the crack home), its outline, the held item's
        /// raise, charge and throw, a left click's hit or put-out fire, digging while the left
        /// button is held, and the right button's use.
        /// </summary>
        private void Interact(float dt, bool input)
        {
            clickTaken = false;
            AimAt(input);
            ShowAim();
            ShieldTick(dt, input);
            ChargeTick(dt, input);
            TridentTick(dt, input);
            bool busy = dying || eating != null || Charging || Using || mainSpear != null || casting != default(StaffCast);
            if (input && !busy && Input.GetMouseButtonDown(0))
            {
                if (aimTome) { clickTaken = true; TomeStruck(); }
                else if (aimMob != null) { clickTaken = true; AttackMob(aimMob); }
                else if (aimBlock && aimOk && PunchFire(aimCell + aimFace)) clickTaken = true;
            }
            Dig(dt, input && !busy && !clickTaken && Input.GetMouseButton(0) && aimBlock && aimOk);
            Use(dt, input);
        }

        // Follows the pointer's ray from the camera into the stage: the nearest block (far), then
        // the crack, the book and the mobs in front of it; what of it is in reach.
        private void AimAt(bool input)
        {
            aimBlock = aimCrack = aimOk = aimTome = farHit = false;
            aimMob = farMob = null;
            if (!input || cam == null) return;
            Ray ray = cam.ScreenPointToRay(Input.mousePosition);
            Vector3 o = transform.InverseTransformPoint(ray.origin);
            Vector3 d = transform.InverseTransformDirection(ray.direction).normalized;
            Vector3 eye = Eye;
            float best = 90f;
            Vector3Int cell = default, face = default;
            float t = 0f;
            // Looking up takes the ceiling over the climber's head first.
            bool hit = lookingUp && PickUp(o, d, out cell, out face, out t);
            if (!hit) hit = Pick(o, d, out cell, out face, out t);
            if (hit)
            {
                farHit = true;
                farCell = cell;
                // Inside the first cell no face was crossed: the top stands in for it.
                farFace = face == Vector3Int.zero ? Vector3Int.up : face;
                best = t;
                aimPoint = o + d * t;
            }
            // The crack lies flat on the island, a hair over the floor, as wide as it was built.
            if (crack != null && crack.gameObject.activeInHierarchy && Mathf.Abs(d.y) > 1e-5f)
            {
                float tc = (CrackY - o.y) / d.y;
                Vector3 p = o + d * tc;
                if (tc > 0f && tc < best && Mathf.Abs(p.x - 0.5f) <= 0.8f && Mathf.Abs(p.z - 0.5f) <= 0.6f)
                {
                    aimCrack = true;
                    aimPoint = p;
                    aimOk = (p - eye).magnitude <= Reach && Clear(eye, p + Vector3.up * 0.01f, new Vector3Int(int.MinValue, 0, 0));
                    return;
                }
            }
            if (TomeAimed(o, d, eye, best)) { aimTome = true; return; }
            Mob m = PickMob(o, d, best);
            if (m != null)
            {
                farMob = m;
                if (InPlayerReach(m, Reach)) aimMob = m;
                return;
            }
            if (!hit) return;
            aimBlock = true;
            aimCell = cell;
            aimFace = farFace;
            if (Within(eye, cell, aimFace, aimPoint)) aimOk = true;
            else if (SeenFace(eye, cell, aimPoint, out Vector3Int seen)) { aimFace = seen; aimOk = true; }
        }

        // The outline on the aimed block, shaped as the block is, with its square on the aimed face.
        private void ShowAim()
        {
            if (outline == null) return;
            bool on = aimBlock && aimOk && cells.TryGetValue(aimCell, out _);
            if (outline.gameObject.activeSelf != on) outline.gameObject.SetActive(on);
            if (!on) return;
            outline.localPosition = aimCell;
            var mf = outline.GetComponent<MeshFilter>();
            Mesh shape = OutlineMesh(cells[aimCell]);
            if (mf != null && shape != null && mf.sharedMesh != shape) mf.sharedMesh = shape;
            if (outlineFace != null)
            {
                // The square is built ringing the top; it turns about the block's middle onto the face.
                outlineFace.localPosition = Vector3.one * 0.5f;
                outlineFace.localRotation = Quaternion.FromToRotation(Vector3.up, aimFace);
            }
        }

        /// <summary>
        /// Loads one sound file of the assets (.ogg) and hands it to done; a file that is missing
        /// or fails to load hands nothing, and the caller keeps what it had. stream: the long
        /// tracks (the ring's music) play while they load.
        /// </summary>
        private static IEnumerator ClipAt(string path, Action<AudioClip> done, bool stream = false)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) yield break;
            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
            {
                // Streaming has to be set before the request is sent.
                if (stream) ((DownloadHandlerAudioClip)www.downloadHandler).streamAudio = true;
                yield return www.SendWebRequest();
                if (www.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning("[dungeon] sound " + Path.GetFileName(path) + ": " + www.error);
                    yield break;
                }
                AudioClip clip = HnrClip.Named(www);
                if (clip != null) done?.Invoke(clip);
            }
        }
    }
}
