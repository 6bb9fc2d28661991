/*
 * Defines the commands a held item can run from the radial wheel, and carries each one out against
 * the player. For picks which commands the wheel offers for an item. Run calls the chosen
 * command's delegate while With holds the item, then reports the outcome in chat and the log, and
 * on success starts a per-prefab cooldown. Fill, Heal and Op read With, so they must only run
 * through Run. Teleport, Fill and Heal act on the world through physics queries and effects.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // The commands a Command Block can run, and what each one does.
    internal static class AdminCommands
    {
        /// <summary>
        /// One wheel entry. It holds the command text written to the log, a usage string, the wheel
        /// label and icon path, a cooldown, and the delegate that does the work.
        /// </summary>
        internal sealed class Command
        {
            internal string name, full, usage;
            internal string label, icon;
            internal float cooldown;       // seconds, per item; 0 is none
            /// <summary>
            /// Returning ok false makes Run play the fail click and print the text in red. The
            /// delegate always runs with With already set.
            /// </summary>
            internal System.Func<ENT_Player, (bool ok, string text)> run;
        }

        // the item a command is currently run from
        internal static Item With;
        /// <summary>
        /// Teleport casts 1.25 times this, so the reach is 12.5 units.
        /// </summary>
        internal const float TpRange = 10f;

        /// <summary>
        /// Named returns the first entry whose name matches, so names must stay unique.
        /// </summary>
        internal static readonly List<Command> All = new()
        {
            new Command
            {
                name = "effect", full = "/effect give @s minecraft:instant_health 1 1",
                usage = "give <targets> <effect> [<seconds>] [<amplifier>]", cooldown = 45,
                run = Heal, label = "Heal", icon = Path.Combine(CommandBlock.Dir, "wheel_heal.png"),
            },
            new Command
            {
                name = "fill", full = "/fill ~-1 ~-1 ~-1 ~1 ~-1 ~1 minecraft:stone",
                usage = "<from> <to> <block>", cooldown = 15,
                run = Fill, label = "Fill", icon = Path.Combine(CommandBlock.Dir, "wheel_fill.png"),
            },
            new Command
            {
                name = "op", full = "/op Lorlador", usage = "<targets>", cooldown = 0,
                run = Op, label = "Op Lorlador", icon = Path.Combine(CommandBlock.Dir, "wheel_op.png"),
            },
            new Command
            {
                name = "tp", full = "/tp @s ^ ^ ^10", usage = "<location>", cooldown = 19,
                run = Teleport, label = "Teleport", icon = Path.Combine(CommandBlock.Dir, "wheel_teleport.png"),
            },
        };

        /// <summary>
        /// Returns null when no entry has that name. Run then does nothing with it.
        /// </summary>
        static Command Named(string n) => All.Find(c => c.name == n);

        // What the radial wheel offers for this item.
        internal static List<Command> For(Item it)
        {
            // Only the op command is offered while the op item check passes and op is ready.
            // Otherwise the wheel offers fill, heal and teleport, in that order.
            if (LorladorOp.Is(it) && LorladorOp.OpReady) return new List<Command> { Named("op") };
            return new List<Command> { Named("fill"), Named("effect"), Named("tp") };
        }

        internal static void Run(Command c, Item item, ENT_Player pl)
        {
            if (c == null || !pl) return;
            // With must be set before the delegate runs, because Fill, Heal and Op read the item
            // from here rather than from a parameter.
            With = item;
            bool ok = false;
            string text = "";
            try
            {
                (ok, text) = c.run(pl);
            }
            finally
            {
                // Cleared in finally so a throwing command never leaves a stale item. The
                // exception still propagates and skips all reporting below.
                With = null;
            }

            if (!ok) CommandBlock.Fail();
            // Grey text for success, red for failure.
            MCChat.Add("[@: " + text + "]", ok ? new(0.67f, 0.67f, 0.67f) : new(1, 0.33f, 0.33f));
            Plugin.Log.LogInfo($"[cmd] {c.full} -> {(ok ? "ok" : "failed")}: {text}");
            // The cooldown starts only on success and only when it is positive. Items passing the
            // op item check always get 5 seconds, so tp sets 19 s normally but 5 s for them. The
            // key is the prefab name, so every copy of the item shares it.
            if (ok && c.cooldown > 0)
                ItemCooldowns.Set(item.prefabName, LorladorOp.Is(item) ? 5f : c.cooldown);
        }

        /// <summary>
        /// Layer mask used by every physics query in this class.
        /// </summary>
        static int Solid => HerobrineManager.SolidForClimber();

        // Moves the player up to 12.5 units along the view, standing at a free spot.
        static (bool ok, string text) Teleport(ENT_Player pl)
        {
            Camera cam = pl.cam;
            if (!cam || !pl.cCon) return (false, "Invalid position for teleport");
            Vector3 f = cam.transform.position, fwd = cam.transform.forward;
            RaycastHit hit = default;
            bool has = false;
            // RaycastAll returns hits in no order, so the loop keeps the nearest hit that is not
            // part of a player. This stops the caster's own collider from blocking the ray.
            foreach (RaycastHit h in Physics.RaycastAll(f, fwd, TpRange * 1.25f, Solid, QueryTriggerInteraction.Ignore))
                if (!h.collider.GetComponentInParent<ENT_Player>() && (!has || h.distance < hit.distance))
                {
                    hit = h;
                    has = true;
                }

            Bounds b = pl.cCon.bounds;
            // Destinations are worked out for the capsule centre, and subtracting this offset
            // turns one back into a transform position.
            Vector3 off = b.center - pl.transform.position;             // capsule mid from feet
            // Subtracting aim from a point on the gaze line gives the capsule centre that would
            // put the eyes at that point.
            float aim = f.y - b.center.y;                               // gaze from capsule mid
            float radius = pl.cCon.radius, hh = b.extents.y;
            // Distance from the capsule centre to each end sphere's centre. It is zero when the
            // capsule is a sphere.
            float half = Mathf.Max(0, hh - radius);

            // Uses 95% of the radius so that merely touching a surface does not count as blocked.
            bool Fits(Vector3 at) => !Physics.CheckCapsule(at - Vector3.up * half,
                                                           at + Vector3.up * half,
                                                           radius * 0.95f, Solid, QueryTriggerInteraction.Ignore);

            Vector3 hitN = hit.normal;
            Vector3 at0;
            // With no hit, the eyes go to the end of the 12.5-unit ray. A floor hit stands the
            // capsule on it with 0.05 of clearance, a ceiling hit hangs it below, and a wall hit
            // steps back radius plus 0.1 along the flattened normal.
            if (!has) at0 = f + fwd * (TpRange * 1.25f) - Vector3.up * aim;
            else if (hitN.y > 0.5f) at0 = hit.point + Vector3.up * (hh + 0.05f);   // floor
            else if (hitN.y < -0.5f) at0 = hit.point - Vector3.up * (hh + 0.05f);  // ceiling
            else
            {
                Vector3 away = new Vector3(hitN.x, 0, hitN.z).normalized;
                at0 = hit.point + away * (radius + 0.1f) - Vector3.up * aim;       // wall
            }

            Vector3 back = -fwd;
            bool fits = false;
            // Tries up to 12 spots. Each lift of 0, 0.25, 0.5 and 0.8 is tried with steps back
            // toward the camera of 0, 0.3 and 0.6, and the first free spot replaces at0. For
            // example, a blocked spot with free room 0.3 back at the same height lands there.
            foreach (float up in new[] { 0f, 0.25f, 0.5f, 0.8f })
            {
                foreach (float dist in new[] { 0f, 0.3f, 0.6f })
                {
                    Vector3 at = at0 + Vector3.up * up + back * dist;
                    if (Fits(at)) { at0 = at; fits = true; break; }
                }
                if (fits) break;
            }

            // Also fails when no solid collider lies within 25 units of the target, so empty space
            // far from geometry is refused.
            if (!fits || Physics.OverlapSphere(at0, 25f, Solid, QueryTriggerInteraction.Ignore).Length == 0)
                return (false, "Invalid position for teleport");

            Vector3 dest = at0 - off;

            // Feet points of the old and new capsule, used to place the portal sound and effect at
            // both ends.
            Vector3 fromFoot = new(b.center.x, b.min.y, b.center.z);
            Vector3 toFoot = at0 - Vector3.up * hh;
            const float PortalTall = 4f;
            // Sound plays at the old spot before the move and at the new spot after it.
            HerobrineFX.PlayNear(HerobrineFX.EndermanPortal, fromFoot, 1f, PortalTall, 1f);
            pl.Teleport(dest, pl.transform.rotation);
            HerobrineFX.PlayNear(HerobrineFX.EndermanPortal, toFoot + Vector3.up * hh, 1f, PortalTall, 1f);
            HerobrineFX.Portal(fromFoot, toFoot, radius * 2, hh * 2);

            // Coordinates are divided by the 1.25 cell size that Fill also uses, so they read in
            // block units.
            return (true, $"Teleported Lorlador to {dest.x / 1.25f:0.0}, {dest.y / 1.25f:0.0}, {dest.z / 1.25f:0.0}");
        }

        static (bool ok, string text) Fill(ENT_Player pl)
        {
            if (!pl.cCon) return (false, "No blocks were filled");
            Bounds b = pl.cCon.bounds;
            float cell = 1.25f;
            // The centre of a one-cell-thick layer just under the capsule's bottom, lowered a
            // further 0.03.
            Vector3 c = new(b.center.x, b.min.y - cell * 0.5f - 0.03f, b.center.z);   // the 3x3 ring under his feet
            // One generation shared by all cubes of this run lets BreakBefore tell them apart from
            // earlier runs.
            int filled = 0, generation = FillBlock.NextGeneration();  // every cube of one run shares this
            for (int ix = -1; ix <= 1; ix++)
            for (int iz = -1; iz <= 1; iz++)
            {
                Vector3 at = c + new Vector3(ix * cell, 0, iz * cell);
                // Half extents of 0.47 cell, slightly under half, so solid neighbours that only
                // touch the cell are ignored.
                if (Physics.CheckBox(at, Vector3.one * (cell * 0.47f), Quaternion.identity,
                                     Solid, QueryTriggerInteraction.Ignore)) continue;   // already solid here
                if (FillBlock.At(at, cell)) continue;                  // a cube already there
                // The centre waits 0, edges 0.06 and corners 0.12, plus 0.012 per cube already
                // made. For example, a corner placed after three others waits 0.12 + 0.036 =
                // 0.156.
                FillBlock.Make(at, cell, (Mathf.Abs(ix) + Mathf.Abs(iz)) * 0.06f + filled * 0.012f,
                               generation);                            // corners slightly late
                filled++;
            }

            // Called only when something was filled and the item passes the op item check.
            if (filled > 0 && LorladorOp.Is(With))
                FillBlock.BreakBefore(generation);

            // Runs even when nothing was filled.
            FillBlock.RefreshAround(c, cell * 3f);
            return filled > 0 ? (true, $"Successfully filled {filled} block(s)")
                              : (false, "No blocks were filled");
        }

        static (bool ok, string text) Heal(ENT_Player pl)
        {
            try
            {
                // The op item gets LorladorOp.Restore. Any other item heals 8/20 of max health, so
                // a max of 20 heals 8.
                if (LorladorOp.Is(With)) LorladorOp.Restore(pl, true);
                else pl.Heal(8 * pl.maxHealth / 20f);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[cmd] heal: {e.Message}"); }

            CommandBlock.Play2D(CommandBlock.Orb, 0.7f, 0.75f);
            CommandBlock.Hearts(pl);
            return (true, "Applied effect Instant Health to Lorlador");
        }

        /// <summary>
        /// All of the work and the result come from LorladorOp.Op, given the current item.
        /// </summary>
        static (bool ok, string text) Op(ENT_Player pl) => LorladorOp.Op(pl, With);
    }
}
