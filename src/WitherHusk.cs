using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The T-shaped shrine: soul sand stem and arms, a command block in the
    /// middle, and two skull sockets on top. Each socket is filled by fitting
    /// a held skull; the filled state is kept in game flags.
    /// </summary>
    public class WitherHusk : MonoBehaviour
    {
        static Texture2D sandTex, cmdTex;
        static Material sandMat, cmdMat;
        static Material lorladorMat;
        static Mesh sandMesh, cmdMesh;
        static Sprite arrow;

        // World size of one block cell of the T.
        const float C = 1.25f;

        /// <summary>
        /// Indexed by socket: 0 is the middle head, 1 the left. A null or inactive entry counts as
        /// a bare socket.
        /// </summary>
        GameObject[] skulls = new GameObject[2];
        internal static WitherHusk Current;
        GameObject cmdBlock;
        /// <summary>
        /// 0.078125 is 1/16 scaled by the 1.25 cell, so a 16px cube fills exactly one cell. Once
        /// the swap shows the unit atlas cube, the scale becomes C instead.
        /// </summary>
        float cmdUnit = 0.078125f, cmdPop = 1f;

        // Skull 0 is the middle head, 1 the left.
        const string CentreFlag = "hnr_witherhusk_centre", SideFlag = "hnr_witherhusk_side";

        // Each socket scales from small to full as it seats, with an
        // under-damped spring.
        readonly float[] pop = { 1f, 1f }, popV = new float[2];

        /// <summary>
        /// Fills both sockets' flags at once. A failure is only logged, so the flags may be left
        /// half set.
        /// </summary>
        internal static void SetBoth()
        {
            try
            {
                CL_GameManager.SetGameFlag(CentreFlag, true, "", false, false);
                CL_GameManager.SetGameFlag(SideFlag, true, "", false, false);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[witherhusk] set both: " + e.Message);
            }
        }

        /// <summary>
        /// Reads the saved flag, not the scene. A missing flag or a throw reads as empty.
        /// </summary>
        internal static bool Has(int which)
        {
            try
            {
                return CL_GameManager.GetGameFlag(which == 0 ? CentreFlag : SideFlag)?.state == true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Goes by the live object, so a skull counts only once Skull has built it and made it
        /// active.
        /// </summary>
        bool Fitted(int which) => skulls[which] != null && skulls[which].activeSelf;

        // The next empty socket (centre first), or -1 when both are filled.
        int NextBare => Fitted(0) ? (Fitted(1) ? -1 : 1) : 0;

        /// <summary>
        /// Every material gets a fixed name, and each is built once and then shared through the
        /// static fields.
        /// </summary>
        static Material Own(Texture2D t, string name)
        {
            var m = MCItems.TexturedMat(t, false);
            m.name = name;
            return m;
        }

        static Mesh Cube(string name, float texW, float texH,
            Rect front, Rect back, Rect right, Rect left, Rect top, Rect bottom)
        {
            // The cube spans -8..8 on each axis, a 16px box centred on its pivot, which is why the
            // blocks are scaled by 1/16 of their span.
            var b = new McBoxes(texW, texH, null, 0, 0, false);
            b.Faces(-8, -8, -8, 16, 16, 16, Vector3.zero, front, back, right, left, top, bottom);
            return b.Mesh(name);
        }

        /// <summary>
        /// The command block body on its own, scaled so that its 16px cube
        /// spans <paramref name="size"/> units.
        /// </summary>
        internal static GameObject CommandBlockBody(float size)
        {
            Rect F(int i) => new Rect(16 * i, 0, 16, 16);
            // The texture, material and mesh are shared with Place through the same statics, so
            // whichever runs first builds them.
            cmdTex ??= MinerPickaxe.Load(System.IO.Path.Combine(WitherSkull.Dir, "command_block.png"));
            if (cmdTex == null) return null;
            cmdMat ??= Own(cmdTex, "hnr_wither_command_block");
            if (cmdMesh == null)
                cmdMesh = Cube("wither_command_block", 96, 16,
                    F(0), F(1), F(2), F(3), F(4), F(5));
            var go = new GameObject("WitherCommandBlockBody");
            go.AddComponent<MeshFilter>().sharedMesh = cmdMesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = cmdMat;
            // For example, a size of 1.25 gives a scale of 0.078125 on a 16px cube.
            go.transform.localScale = Vector3.one * (size / 16f);
            return go;
        }

        /// <summary>
        /// Shows the command block in its current form: the swapped atlas cube
        /// once the swap has happened, otherwise the shrine's own block.
        /// Optionally pops it in with a sound.
        /// </summary>
        internal void ShowCommandBlock(bool pop)
        {
            if (cmdBlock == null) return;
            var mf = cmdBlock.GetComponent<MeshFilter>();
            var mr = cmdBlock.GetComponent<MeshRenderer>();
            var col = cmdBlock.GetComponent<BoxCollider>();
            // The atlas cube is a unit cube, so its scale and collider are one unit, where the
            // shrine's own block is 16px at 1/16.
            if (LorladorOp.Swapped && CommandBlock.Atlas != null)
            {
                lorladorMat ??= Own(CommandBlock.Atlas, "hnr_lorlador_command_block");
                mf.sharedMesh = CommandBlock.UnitCube;
                mr.sharedMaterial = lorladorMat;
                cmdUnit = C;
                // The collider size stays in local units, so it has to follow the mesh's extent or
                // the click box would be 16 times off.
                if (col != null) col.size = Vector3.one;
            }
            else
            {
                mf.sharedMesh = cmdMesh;
                mr.sharedMaterial = cmdMat;
                cmdUnit = 0.078125f;
                if (col != null) col.size = Vector3.one * 16f;
            }
            if (pop)
            {
                // Starting at 0.55 with zero speed makes Update spring the scale back up to 1.
                cmdPop = 0.55f;
                cmdPopV = 0f;
                HerobrineFX.PlayNear(CommandBlock.Dig, cmdBlock.transform.position, 1f, 6f, 0.8f);
                CommandBlock.Play2D(CommandBlock.Orb, 0.5f, 0.6f);
            }
            // The pop factor is applied on top of the mesh's unit, so it has to run after cmdUnit
            // is chosen.
            cmdBlock.transform.localScale = Vector3.one * (cmdUnit * cmdPop);
        }
        float cmdPopV;

        /// <summary>
        /// Places the shrine at <paramref name="corner"/> under
        /// <paramref name="parent"/>, turned horizontally toward
        /// <paramref name="facing"/>.
        /// </summary>
        internal static WitherHusk Place(Transform parent, Vector3 corner, Vector3 facing)
        {
            Rect F(int f) => new Rect(16 * f, 0, 16, 16);
            try
            {
                var dir = WitherSkull.Dir;
                sandTex ??= MinerPickaxe.Load(System.IO.Path.Combine(dir, "soul_sand.png"));
                cmdTex ??= MinerPickaxe.Load(System.IO.Path.Combine(dir, "command_block.png"));
                if (sandTex == null || cmdTex == null)
                {
                    Plugin.Log.LogWarning("[witherhusk] its textures are missing");
                    return null;
                }
                sandMat ??= Own(sandTex, "hnr_wither_soul_sand");
                cmdMat ??= Own(cmdTex, "hnr_wither_command_block");
                // The soul sand texture covers every face whole.
                var one = new Rect(0, 0, 16, 16);
                sandMesh ??= Cube("wither_soul_sand", 16, 16, one, one, one, one, one, one);
                cmdMesh ??= Cube("wither_command_block", 96, 16,
                    F(0), F(1), F(2), F(3), F(4), F(5));

                // Flattening facing keeps the T upright. A near-zero facing, such as looking
                // straight down, falls back to world forward.
                facing.y = 0;
                var go = new GameObject("HNR_WitherT");
                // The shrine keeps its world pose when parented, and the next line then sets that
                // pose outright.
                go.transform.SetParent(parent, true);
                go.transform.SetPositionAndRotation(corner, Quaternion.LookRotation(
                    facing.sqrMagnitude > 1e-4f ? facing.normalized : Vector3.forward, Vector3.up));
                var husk = go.AddComponent<WitherHusk>();
                husk.Build();
                return husk;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("[witherhusk] place: " + e);
                return null;
            }
        }

        void Touchable(GameObject g, Vector3 size)
        {
            g.AddComponent<BoxCollider>().size = size;
            g.AddComponent<ObjectTagger>().tags = new List<string> { "ItemInteractor" };
            // Each piece is its own part with its own aim.
            g.AddComponent<WitherHuskPart>().husk = this;
        }

        /// <summary>One body cube on the block grid.</summary>
        GameObject Block(string name, int x, int y, Mesh mesh, Material m)
        {
            var go = new GameObject(name);
            // Parts share the shrine's layer, so the interaction raycast finds them the same way
            // it finds the shrine.
            go.layer = gameObject.layer;
            go.transform.SetParent(transform, false);
            // The grid origin sits at the corner, and the +0.5 centres each cube in its cell.
            // Negative x is the right arm in the shrine's facing.
            go.transform.localPosition = new Vector3(x + .5f, y + .5f, .5f) * C;
            go.transform.localScale = Vector3.one * 0.078125f;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
            Touchable(go, Vector3.one * 16f);
            return go;
        }

        void Build()
        {
            // Only the most recently built shrine is reachable through AimedBy.
            Current = this;
            Block("SoulSand_Stem", 0, 0, sandMesh, sandMat);
            Block("SoulSand_Right", -1, 1, sandMesh, sandMat);
            // The command block must exist before ShowCommandBlock, which returns early while
            // cmdBlock is null.
            cmdBlock = Block("CommandBlock", 0, 1, cmdMesh, cmdMat);
            ShowCommandBlock(false);
            Block("SoulSand_Left", 1, 1, sandMesh, sandMat);

            Skull(0, 0);
            Skull(1, 1);
            Plugin.Log.LogInfo("[witherhusk] the T stands: skulls "
                + (Has(0) ? "middle " : "") + (Has(1) ? "left" : ""));
        }

        void Skull(int which, int x)
        {
            var go = WitherSkull.FixedBody(which == 0 ? "Skull_Middle" : "Skull_Left");
            go.layer = gameObject.layer;
            go.transform.SetParent(transform, false);
            // The skull stands on top of the body row.
            go.transform.localPosition = new Vector3(x + .5f, 2.25f, .5f) * C;
            go.transform.localScale = Vector3.one * 0.078125f;
            // Skull colliders are half a block, 8px at 1/16 scale.
            Touchable(go, Vector3.one * 8f);
            // Each socket starts shown or hidden from its saved flag, so progress survives a
            // reload.
            go.SetActive(Has(which));
            skulls[which] = go;
        }

        /// <summary>
        /// The shrine under the player's aim, if the first thing hit is one of
        /// its parts and it wants the held item.
        /// </summary>
        internal static WitherHusk AimedBy(ENT_Player pl, Item it)
        {
            if (Current == null || pl?.cam == null) return null;
            var cam = pl.cam.transform;
            var hits = Physics.SphereCastAll(cam.position, 0.15f, cam.forward,
                pl.GetInteractDistance(-1), ~0, QueryTriggerInteraction.Ignore);
            // SphereCastAll returns hits in no set order, so they are sorted to find the nearest.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            // The nearest non-player hit claims the aim.
            foreach (var hit in hits)
            {
                if (hit.collider == null || hit.collider.GetComponentInParent<ENT_Player>() != null) continue;
                var part = hit.collider.GetComponent<WitherHuskPart>();
                // The first non-player hit decides the aim. Something in front of the shrine
                // blocks it even when the shrine is behind it.
                return part != null && part.husk != null && part.husk.Wants(it) ? part.husk : null;
            }
            return null;
        }

        /// <summary>A skull for a bare socket, or a broken command block before the swap.</summary>
        internal bool Wants(Item it) => WitherSkull.Is(it) && NextBare >= 0
            || (CommandBlock.IsBroken(it) && !LorladorOp.Swapped);

        /// <summary>Set the held skull on the next bare socket, or hand off the swap.</summary>
        internal void Fit(Clickable.InteractionInfo info)
        {
            var it = info?.hand?.GetHandItem()?.item;
            // The broken block is checked first, so a swap is handed off before any skull logic
            // runs.
            if (CommandBlock.IsBroken(it))
            {
                LorladorOp.Swap(it, this);
                return;
            }
            int next = NextBare;
            if (!WitherSkull.Is(it) || next < 0) return;
            // The item is marked and removed before the flag is set, so a failing flag write still
            // consumes the skull.
            WitherSkull.MarkUsed(it);
            if (MinerInv.Active) { MinerInv.Discard(it); MinerInv.Sync(); }
            else info.hand.DestroyItem();
            try { CL_GameManager.SetGameFlag(next == 0 ? CentreFlag : SideFlag, true, "", false, false); }
            catch { }
            MCSave.MarkDirty();
            skulls[next].SetActive(true);
            pop[next] = 0.55f;
            popV[next] = 0f;
            // The scale is set at once so the skull never shows a frame at full size before Update
            // takes over.
            skulls[next].transform.localScale = Vector3.one * (0.078125f * pop[next]);
            HerobrineFX.PlayNear(CommandBlock.Dig, skulls[next].transform.position, 1f, 6f, 0.8f);
            Plugin.Log.LogInfo("[witherhusk] a skull set on its " + (next == 0 ? "middle" : "left"));
        }

        internal static Sprite Arrow
        {
            get
            {
                if (arrow == null)
                {
                    // This searches every loaded sprite, which is slow, so it runs only while
                    // nothing is cached. A miss is retried on the next call.
                    foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
                        if (s != null && s.name == "interact-arrow") { arrow = s; break; }
                    if (arrow == null)
                    {
                        var pl = ENT_Player.playerObject;
                        if (pl?.uiSpriteDict != null && pl.uiSpriteDict.TryGetValue("hand-item", out var f))
                            arrow = f.sprite;
                    }
                }
                return arrow;
            }
        }

        void Update()
        {
            // The frame step is capped at 0.05 s so the spring stays stable on a long frame.
            float dt = Mathf.Min(Time.deltaTime, .05f); // never let a hitch fling it
            for (int i = 0; i < 2; i++)
            {
                if (skulls[i] == null) continue;
                // A socket at rest costs nothing. It wakes only when Fit or Show resets its pop.
                if (pop[i] == 1f && popV[i] == 0f) continue;
                // This is a spring with stiffness 260 and damping 13. Damping is below the
                // critical 2·√260 ≈ 32, so it overshoots.
                popV[i] += ((1f - pop[i]) * 260f - popV[i] * 13f) * dt; // under-damped: overshoots 1, settles
                pop[i] += popV[i] * dt;
                // Snapping to exactly 1 and 0 near rest lets the rest check above skip the socket.
                if (Mathf.Abs(pop[i] - 1f) < 0.002f && Mathf.Abs(popV[i]) < 0.01f)
                {
                    pop[i] = 1f;
                    popV[i] = 0f;
                }
                skulls[i].transform.localScale = Vector3.one * (0.078125f * pop[i]);
            }
            if (cmdBlock != null && (cmdPop != 1f || cmdPopV != 0f))
            {
                cmdPopV += ((1f - cmdPop) * 260f - cmdPopV * 13f) * dt;
                cmdPop += cmdPopV * dt;
                if (Mathf.Abs(cmdPop - 1f) < 0.002f && Mathf.Abs(cmdPopV) < 0.01f) { cmdPop = 1f; cmdPopV = 0f; }
                cmdBlock.transform.localScale = Vector3.one * (cmdUnit * cmdPop);
            }
        }

        /// <summary>
        /// Current is cleared only if it still points here, so a newer shrine stays registered.
        /// </summary>
        void OnDestroy() { if (Current == this) Current = null; }
    }

    /// <summary>
    /// One clickable piece of the shrine, forwarding to its shrine.
    /// </summary>
    public class WitherHuskPart : MonoBehaviour, Clickable
    {
        internal WitherHusk husk;

        public bool CanInteract(Interaction info) => husk != null
            && husk.Wants(info?.item ?? info?.curhand?.GetHandItem()?.item);

        public void Interact(Clickable.InteractionInfo info)
        {
            if (husk != null) husk.Fit(info);
        }

        public Sprite GetSprite() => WitherHusk.Arrow;
        public GameObject GetGameObject() => gameObject;
        public ObjectTagger GetTagger() => GetComponent<ObjectTagger>();
    }
}
