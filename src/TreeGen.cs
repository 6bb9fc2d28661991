/*
 * Simulates the growth of one tree from a named configuration into an in-memory overlay of block
 * ids and state strings, reading every position not yet written through the supplied Look
 * delegate. Grow works in a fixed order. It samples a height, checks the vertical bounds and the
 * free space, and places mangrove roots. It then builds the trunk shape, which yields attachment
 * points, grows foliage at each of them, adds decorations and finally recomputes leaf distances.
 * Every write goes through Set, which keeps first-write order in `order` and sorts positions into
 * the roots, trunks, foliage and decoration sets that the later steps read. All randomness comes
 * from one System.Random in call order, so reordering any step changes the tree produced for a
 * given seed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace HerobrineNotRemoved
{
    /// <summary>
    /// One instance holds the overlay and classification sets for a single tree; none of the
    /// collections is ever cleared, so a second Grow on the same instance adds to the first result.
    /// </summary>
    internal sealed class TreeGen
    {
        #region placer arrays and constant parameters of trees
        /// <summary>
        /// Each 'two' array is read by SizeAt as {first layer using the upper size, half-width
        /// below it, half-width from it upward}; Two101 checks a single column on layer 0 and a 3x3
        /// square above it, and Two202 checks a column on layers 0 and 1 and a 5x5 square from
        /// layer 2.
        /// </summary>
        static readonly int[] Two101 = new int[]{1, 0, 1};
        static readonly int[] Two202 = new int[]{2, 0, 2};
        static readonly int[] Two102 = new int[]{1, 0, 2};
        #endregion

        #region tree parameters
        /// <summary>
        /// Inclusive integer range; the one-argument constructor makes a fixed value.
        /// </summary>
        internal struct IntP
        {
            internal int min, max;
            internal IntP(int a, int b)
            {
                this.min = a;
                this.max = b;
            }

            internal IntP(int a)
            {
                this.min = this.max = a;
            }

            /// <summary>
            /// Returns a value in min..max inclusive, for example IntP(2, 3) yields 2 or 3; when
            /// min equals max no random value is drawn, so fixed ranges leave the rng sequence
            /// untouched, and max - min + 1 must not be negative or Random.Next throws.
            /// </summary>
            internal int Sample(System.Random r)
            {
                if (this.min != this.max) return min + r.Next(max - min + 1);
                return min;
            }
        }

        /// <summary>
        /// Per-species parameters. Grow's height is baseH + 0..ra + 0..rb. The trunk and foliage
        /// strings pick the switch branches in PlaceTrunk, FoliageHeight and Foliage. When three is
        /// set, SizeAt uses it instead of two as {lower layer count, upper layer count from the
        /// top, bottom, middle and top half-widths}.
        /// </summary>
        internal sealed class Cfg
        {
            internal string log, leaves, trunk;
            internal int baseH, ra, rb;
            internal IntP branchCount, branchLen, branchStart, branchEnd, extraSteps, extraLen;
            internal float branchP;
            internal string foliage;
            internal IntP radius, offset, heightP, trunkHeight;
            internal int height, attempts;
            internal float wideHole, cornerHole, hang, hangExt;
            internal int[] two, three;
            internal int minClipped = -1;                   // fancy oak opt-out (-1 = disabled)
            internal bool ignoreVines = true;
            internal bool mangrove;
            internal IntP rootOffset;
            internal float leaveVine, cocoa;
            internal bool trunkVine, propagules;
        }

        /// <summary>
        /// Builds a straight-trunk, blob-foliage configuration whose log and leaves ids are derived
        /// from the wood prefix, with b, a and c as baseH, ra and rb and r as the fixed foliage
        /// radius.
        /// </summary>
        static Cfg Blob(string wood, int b, int a, int c, int r)
        {
            return new Cfg{log = wood + "_log", leaves = wood + "_leaves", trunk = "straight", baseH = b, ra = a, rb = c,
                    foliage = "blob", radius = new IntP(r), offset = new IntP(0), height = 3, two = Two101};
        }

        /// <summary>
        /// Applies an in-place tweak to an already built Cfg and returns the same instance, so a
        /// dictionary entry can extend a Blob result.
        /// </summary>
        static Cfg With(Cfg c, Action<Cfg> f)
        {
            f(c);
            return c;
        }

        /// <summary>
        /// Builds the shared mangrove settings: upwards trunk, random_spread foliage tried 70
        /// times, and roots raised by a sampled rootOffset.
        /// </summary>
        static Cfg Mangrove(int b, int a, int c, IntP steps, int[] two, IntP rootOffset)
        {
            return new Cfg{log = "mangrove_log", leaves = "mangrove_leaves", trunk = "upwards", baseH = b, ra = a, rb = c,
                    extraSteps = steps, extraLen = new IntP(0, 1), branchP = 0.5f,
                    foliage = "random_spread", radius = new IntP(3), offset = new IntP(0), heightP = new IntP(2),
                    attempts = 70, two = two, mangrove = true, rootOffset = rootOffset, leaveVine = 0.125f, propagules = true};
        }

        /// <summary>
        /// Feature name to configuration; the constructor indexes this directly, so an unknown
        /// feature name throws KeyNotFoundException.
        /// </summary>
        internal static readonly Dictionary<string, Cfg> Trees = new Dictionary<string, Cfg>
        {
            {"oak", Blob("oak", 4, 2, 0, 2)},
            {"fancy_oak", new Cfg{log = "oak_log", leaves = "oak_leaves", trunk = "fancy", baseH = 3, ra = 11, rb = 0,
                foliage = "fancy", radius = new IntP(2), offset = new IntP(4), height = 4, two = new int[3], minClipped = 4}},
            {"birch", Blob("birch", 5, 2, 0, 2)},
            {"super_birch", Blob("birch", 5, 2, 6, 2)},
            {"spruce", new Cfg{log = "spruce_log", leaves = "spruce_leaves", trunk = "straight", baseH = 5, ra = 2, rb = 1,
                foliage = "spruce", radius = new IntP(2, 3), offset = new IntP(0, 2), trunkHeight = new IntP(1, 2), two = Two202}},
            {"pine", new Cfg{log = "spruce_log", leaves = "spruce_leaves", trunk = "straight", baseH = 6, ra = 4, rb = 0,
                foliage = "pine", radius = new IntP(1), offset = new IntP(1), heightP = new IntP(3, 4), two = Two202}},
            {"jungle_tree_no_vine", Blob("jungle", 4, 8, 0, 2)},
            {"jungle_tree", With(Blob("jungle", 4, 8, 0, 2), c => { c.cocoa = 0.2f; c.trunkVine = true; c.leaveVine = 0.25f; })},
            {"jungle_bush", new Cfg{log = "jungle_log", leaves = "oak_leaves", trunk = "straight", baseH = 1, ra = 0, rb = 0,
                foliage = "bush", radius = new IntP(2), offset = new IntP(1), height = 2, two = new int[3], ignoreVines = false}},
            {"acacia", new Cfg{log = "acacia_log", leaves = "acacia_leaves", trunk = "forking", baseH = 5, ra = 2, rb = 2,
                foliage = "acacia", radius = new IntP(2), offset = new IntP(0), two = Two102}},
            {"cherry", new Cfg{log = "cherry_log", leaves = "cherry_leaves", trunk = "cherry", baseH = 7, ra = 1, rb = 0,
                branchCount = new IntP(1, 3), branchLen = new IntP(2, 4), branchStart = new IntP(-4, -3), branchEnd = new IntP(-1, 0),
                foliage = "cherry", radius = new IntP(4), offset = new IntP(0), heightP = new IntP(5),
                wideHole = 0.25f, cornerHole = 0.25f, hang = 1f/6f, hangExt = 1f/3f, two = Two102}},
            {"swamp_oak", new Cfg{log = "oak_log", leaves = "oak_leaves", trunk = "straight", baseH = 5, ra = 3, rb = 0,
                foliage = "blob", radius = new IntP(3), offset = new IntP(0), height = 3, two = Two101, ignoreVines = false, leaveVine = 0.25f}},
            {"mangrove", Mangrove(2, 1, 4, new IntP(1, 4), new int[]{2, 0, 2}, new IntP(1, 3))},
            {"tall_mangrove", Mangrove(4, 1, 9, new IntP(1, 6), new int[]{3, 0, 2}, new IntP(3, 7))},
            {"pale_oak", new Cfg{log = "pale_oak_log", leaves = "pale_oak_leaves", trunk = "dark_oak", baseH = 6, ra = 2, rb = 1,
                foliage = "dark_oak", radius = new IntP(0), offset = new IntP(0), three = new int[]{1, 1, 0, 1, 2}}},
        };

        /// <summary>
        /// Returns baseH, the smallest height Grow can sample for the feature, or 0 for a null or
        /// unknown name and for configurations using the dark_oak trunk.
        /// </summary>
        internal static int MinimumHeight(string feature)
        {
            Cfg c;

            return feature != null && Trees.TryGetValue(feature, out c) && c.trunk != "dark_oak" ? c.baseH : 0;
        }
        #endregion

        #region tree classification and block-state building blocks
        /// <summary>
        /// Compass vectors with north as negative z and east as positive x; Clockwise and the vine
        /// face names depend on this mapping.
        /// </summary>
        static readonly Vector3Int N = new Vector3Int(0, 0, -1), S = new Vector3Int(0, 0, 1),
            E = new Vector3Int(1, 0, 0), W = new Vector3Int(-1, 0, 0), Up = Vector3Int.up, Down = Vector3Int.down;
        static readonly Vector3Int[] Horizontal = {N, E, S, W};
        static readonly Vector3Int[] All = {Down, Up, N, S, W, E};

        /// <summary>
        /// Ids a trunk, root or leaf may overwrite; "~water" is matched as a literal id returned by
        /// the Look delegate.
        /// </summary>
        static readonly HashSet<string> ReplaceableByTrees = new HashSet<string>
        {
            "~water", "pale_moss_carpet", "short_grass", "fern", "dead_bush", "vine", "glow_lichen", "sunflower",
            "lilac", "rose_bush", "peony", "tall_grass", "large_fern", "hanging_roots", "pitcher_plant",
            "seagrass", "tall_seagrass", "bush", "firefly_bush", "warped_roots", "nether_sprouts", "crimson_roots",
            "leaf_litter", "short_dry_grass", "tall_dry_grass", "dandelion", "open_eyeblossom", "poppy",
            "blue_orchid", "allium", "azure_bluet", "red_tulip", "orange_tulip", "white_tulip", "pink_tulip",
            "oxeye_daisy", "cornflower", "lily_of_the_valley", "wither_rose", "torchflower",
            "closed_eyeblossom", "golden_dandelion"
        };
        /// <summary>
        /// Extra ids that logs may replace, consulted only when the trunk type is "upwards".
        /// </summary>
        static readonly HashSet<string> LogsGrowThrough = new HashSet<string>
        {
            "mud", "muddy_mangrove_roots", "mangrove_roots", "mangrove_leaves", "mangrove_log",
            "mangrove_propagule", "moss_carpet", "vine"
        };
        /// <summary>
        /// Extra ids that mangrove roots may replace or grow through.
        /// </summary>
        static readonly HashSet<string> RootsGrowThrough = new HashSet<string>
        {
            "mud", "muddy_mangrove_roots", "mangrove_roots", "moss_carpet", "vine", "mangrove_propagule", "snow"
        };
        /// <summary>
        /// Ground ids left as they are under the trunk; anything else there is turned into dirt by
        /// BelowTrunk.
        /// </summary>
        static readonly HashSet<string> KeepsBelowTrunk = new HashSet<string>
        {
            "dirt", "coarse_dirt", "rooted_dirt", "mud", "muddy_mangrove_roots", "moss_block", "pale_moss_block", "podzol"
        };

        /// <summary>
        /// MaxRootLength caps both the recursion depth and the number of collected blocks per root
        /// direction; MaxRootWidth is the Manhattan distance from the trunk base beyond which roots
        /// only grow straight down.
        /// </summary>
        const int MaxRootWidth = 8, MaxRootLength = 15;
        const float RandomSkew = 0.2f;

        /// <summary>
        /// Maps a unit direction to a log axis name: (1,0,0) gives "x", (0,0,-1) gives "z" and a
        /// purely vertical or zero vector gives "y".
        /// </summary>
        static string Axis(Vector3Int d)
        {
            return d.x == 0 ? d.z == 0 ? "y" : "z" : "x";
        }

        /// <summary>
        /// Reads the existing world; a null id means air.
        /// </summary>
        internal delegate (string id, string state) Look(Vector3Int p);

        /// <summary>
        /// Overlay of everything this tree writes, keyed by position; `order` lists each position
        /// once, in the order it was first written.
        /// </summary>
        internal readonly Dictionary<Vector3Int, (string id, string state)> placed =
            new Dictionary<Vector3Int, (string id, string state)>();
        internal readonly List<Vector3Int> order = new List<Vector3Int>();
        /// <summary>
        /// Classification of written positions: trunks seed distance 0 in UpdateLeaves, foliage
        /// drives leaf vines and propagules, and roots and decorations are excluded from distance
        /// propagation.
        /// </summary>
        readonly HashSet<Vector3Int> roots = new HashSet<Vector3Int>();
        readonly HashSet<Vector3Int> trunks = new HashSet<Vector3Int>();
        readonly HashSet<Vector3Int> foliage = new HashSet<Vector3Int>();
        readonly HashSet<Vector3Int> decorations = new HashSet<Vector3Int>();
        readonly Look look;
        readonly int minY, maxY;
        readonly System.Random rng;
        readonly Cfg cfg;

        /// <summary>
        /// minY and maxY bound the vertical span Grow accepts; the rng supplies every random choice
        /// in a fixed order.
        /// </summary>
        internal TreeGen(string feature, Look look, int minY, int maxY, System.Random rng)
        {
            this.cfg = Trees[feature];
            this.look = look;
            this.minY = minY;
            this.maxY = maxY;
            this.rng = rng;
        }

        float NextFloat()
        {
            return (float)this.rng.NextDouble();
        }

        Vector3Int RandomDir()
        {
            return Horizontal[this.rng.Next(4)];
        }

        (string id, string state) At(Vector3Int p)
        {
            // The overlay takes precedence, so later checks see blocks this tree has already
            // written.
            return placed.TryGetValue(p, out var b) ? b : look(p);
        }

        string IdAt(Vector3Int p)
        {
            return At(p).id;
        }

        bool Air(Vector3Int p)
        {
            return IdAt(p) == null;
        }

        /// <summary>
        /// Ids are classified by suffix only, with ordinal comparison, so any "_leaves" or "_log"
        /// id counts.
        /// </summary>
        static bool IsLeaves(string id) { return id != null && id.EndsWith("_leaves", StringComparison.Ordinal); }
        static bool IsLog(string id) { return id != null && id.EndsWith("_log", StringComparison.Ordinal); }

        /// <summary>
        /// A tree block may go into air, any leaves, or a replaceable plant or liquid id.
        /// </summary>
        bool TreeValid(Vector3Int p)
        {
            var id = IdAt(p);
            return id == null || IsLeaves(id) || ReplaceableByTrees.Contains(id);
        }

        /// <summary>
        /// The &amp;&amp; binds tighter than ||, so LogsGrowThrough is only consulted for "upwards"
        /// trunks.
        /// </summary>
        bool TrunkValid(Vector3Int p)
        {
            return TreeValid(p) || cfg.trunk == "upwards" && LogsGrowThrough.Contains(IdAt(p));
        }

        /// <summary>
        /// Used for clearance checks, where existing logs do not block even though PlaceLog will
        /// not overwrite them.
        /// </summary>
        bool TrunkFree(Vector3Int p)
        {
            return TrunkValid(p) || IsLog(IdAt(p));
        }

        /// <summary>
        /// Overwriting keeps the position's original slot in `order`; a null set writes the block
        /// without reclassifying it, which UpdateLeaves uses.
        /// </summary>
        void Set(Vector3Int p, string id, string state, HashSet<Vector3Int> into)
        {
            if (!this.placed.ContainsKey(p)) this.order.Add(p);
            this.placed[p] = (id, state);
            into?.Add(p);
        }
        #endregion

        #region growth
        /// <summary>
        /// Returns false without placing trunk or foliage when the height does not fit the bounds,
        /// the free space is too small, or the mangrove roots cannot be simulated.
        /// </summary>
        internal bool Grow(Vector3Int origin)
        {
            // For oak (baseH 4, ra 2, rb 0) this gives 4 + 0..2 + 0 = 4..6.
            var h = this.cfg.baseH + this.rng.Next(this.cfg.ra + 1) + this.rng.Next(this.cfg.rb + 1);
            // Foliage height and radius are sampled from the full height h, even when the trunk
            // later grows to a clipped height.
            var height = this.FoliageHeight(h);
            var radius = this.FoliageRadius(h - height);
            // Mangroves start the trunk rootOffset blocks above origin; the blocks in between are
            // filled by PlaceRoots.
            var o = this.cfg.mangrove ? origin + Up * this.cfg.rootOffset.Sample(this.rng) : origin;
            int low = Math.Min(origin.y, o.y), high = Math.Max(origin.y, o.y) + h + 1;

            // With minY 0 the lower of origin and trunk base must be at y 1 or above, and the
            // sampled top plus one must not exceed maxY + 1.
            if (low < this.minY + 1 || high > this.maxY + 1) return false;
            var free = this.MaxFreeHeight(h, o);
            // A clipped height is accepted only when minClipped is set and the free height reaches
            // it: fancy_oak with h 10 blocked on layer 8 gets free 6, which is at least 4, so it
            // grows with a 6-block trunk.
            if (free < h && (this.cfg.minClipped < 0 || free < this.cfg.minClipped)) return false;
            // Roots go in before the trunk, so a moss carpet placed on the trunk base can be
            // replaced by a log, because moss_carpet is in LogsGrowThrough.
            if (this.cfg.mangrove && !this.PlaceRoots(origin, o)) return false;

            // Each attachment gets its own offset sample, so the foliage rows shift independently
            // for each branch.
            foreach (var att in this.PlaceTrunk(free, o))
                this.Foliage(free, att, height, radius, this.cfg.offset.Sample(this.rng));

            if (this.trunks.Count == 0 && this.foliage.Count == 0) return false;
            this.Decorate();
            this.UpdateLeaves();
            return true;
        }

        /// <summary>
        /// Returns the clearance half-width for layer y. For pale_oak {1,1,0,1,2} with h 8: layer 0
        /// gives 0, layers 1..6 give 1, and layer 7 and above give 2.
        /// </summary>
        int SizeAt(int h, int y)
        {
            if (this.cfg.three != null)
            {
                var t = this.cfg.three;

                return y < t[0] ? t[2] : y < h - t[1] ? t[3] : t[4];
            }

            return y < this.cfg.two[0] ? this.cfg.two[1] : this.cfg.two[2];
        }

        /// <summary>
        /// Scans layers 0..h+1 and returns two less than the first blocked layer, which can be
        /// negative when layer 0 or 1 is blocked; with h 5 and a block on layer 4 the result is 2.
        /// It returns h only when every scanned layer is free.
        /// </summary>
        int MaxFreeHeight(int h, Vector3Int o)
        {
            for (int y = 0; y <= h + 1; y++)
            {
                var s = this.SizeAt(h, y);

                for (int x = -s; x <= s; x++)
                    for (int z = -s; z <= s; z++)
                    {
                        var p = o + new Vector3Int(x, y, z);

                        // Vines block only for configurations with ignoreVines false.
                        if (!this.TrunkFree(p) || (!this.cfg.ignoreVines && this.IdAt(p) == "vine")) return y - 2;
                    }
            }

            return h;
        }

        /// <summary>
        /// Refuses and returns false when the target is not TrunkValid, so existing logs and solid
        /// blocks stay in place.
        /// </summary>
        bool PlaceLog(Vector3Int p, string axis = "y")
        {
            if (!TrunkValid(p)) return false;
            Set(p, this.cfg.log, "axis=" + axis, this.trunks);
            return true;
        }

        /// <summary>
        /// The dirt is recorded in the trunks set, so it seeds distance 0 in UpdateLeaves and takes
        /// part in trunk vines and cocoa ordering.
        /// </summary>
        void BelowTrunk(Vector3Int p)
        {
            var id = IdAt(p);

            if (id == "~wall" || (id != null && KeepsBelowTrunk.Contains(id))) return;
            Set(p, "dirt", "", this.trunks);
        }

        /// <summary>
        /// Foliage anchor: ro is added to the foliage radius and large selects the 2x2-centred leaf
        /// rows.
        /// </summary>
        readonly struct Att
        {
            internal readonly Vector3Int pos;
            internal readonly int ro;
            internal readonly bool large;
            internal Att(Vector3Int p, int r, bool l)
            {
                pos = p;
                ro = r;
                large = l;
            }
        }

        /// <summary>
        /// A fancy-oak leaf cluster position and the trunk y its limb starts from.
        /// </summary>
        struct FoliageCoords
        {
            internal Vector3Int pos;
            internal int branchBase;
            internal FoliageCoords(Vector3Int p, int b)
            {
                pos = p;
                branchBase = b;
            }
        }

        /// <summary>
        /// Dispatches on the trunk shape and returns the foliage anchors it produced; an
        /// unrecognised trunk string places nothing and returns an empty list.
        /// </summary>
        List<Att> PlaceTrunk(int h, Vector3Int o)
        {
            var attach = new List<Att>();

            switch (this.cfg.trunk)
            {
                case "straight":
                    this.BelowTrunk(o + Down);
                    for (int i = 0; i < h; i++) this.PlaceLog(o + Up * i);
                    // The straight trunk anchors foliage directly above its top log, at o + h.
                    attach.Add(new Att(o + Up * h, 0, false));
                    break;
                case "forking":
                    this.Forking(h, o, attach);
                    break;
                case "fancy":
                    this.Fancy(h, o, attach);
                    break;
                case "cherry":
                    this.Cherry(h, o, attach);
                    break;
                case "upwards":
                    this.Upwards(h, o, attach);
                    break;
                case "dark_oak":
                    this.DarkOak(h, o, attach);
                    break;
            }

            return attach;
        }

        /// <summary>
        /// Acacia-style trunk: the main stem drifts sideways near its top and an optional second
        /// branch leans in another direction.
        /// </summary>
        void Forking(int h, Vector3Int o, List<Att> outList)
        {
            this.BelowTrunk(o + Down);
            var shift = this.RandomDir();
            // logCount is h-4..h-1 and off is 1..3; for h 7 with logCount 5 and off 2 the stem
            // shifts one step on layers 5 and 6.
            int logCount = h - this.rng.Next(4) - 1, off = 3 - this.rng.Next(3);
            int x = o.x, z = o.z, top = int.MinValue;
            Vector3Int pos;

            for (int i = 0; i < h; i++)
            {
                var y = o.y + i;

                if (i >= logCount && off > 0)
                {
                    x += shift.x;
                    z += shift.z;
                    off--;
                }

                // top tracks one above the last log actually placed; if none was placed no anchor
                // is added for this stem.
                if (this.PlaceLog(new Vector3Int(x, y, z))) top = y + 1;
            }

            // The main stem anchor uses ro 1, widening its canopy by one relative to the side
            // branch.
            if (top != int.MinValue) outList.Add(new Att(new Vector3Int(x, top, z), 1, false));

            x = o.x;
            z = o.z;
            pos = this.RandomDir();

            // The side branch is only grown when the second random direction differs from the
            // stem's shift direction.
            if (pos != shift)
            {
                int lc = logCount - this.rng.Next(2) - 1, i0 = 1 + this.rng.Next(3);

                top = int.MinValue;
                // Indices below 1 are skipped, but the for-increment still uses up one of the i0
                // steps, so the branch can end up shorter than drawn.
                for (int i = lc; i < h && i0 > 0; i++, i0--)
                {
                    if (i < 1) continue;

                    var y = o.y + i;

                    x += pos.x;
                    z += pos.z;
                    if (this.PlaceLog(new Vector3Int(x, y, z))) top = y + 1;
                }

                if (top != int.MinValue) outList.Add(new Att(new Vector3Int(x, top, z), 0, false));
            }
        }

        /// <summary>
        /// Rounds toward negative infinity, unlike the (int) cast: Floor(-1.5) is -2 and Floor(2.7)
        /// is 2.
        /// </summary>
        static int Floor(double v)
        {
            int i = (int)v;

            return v < i ? i - 1 : i;
        }

        /// <summary>
        /// Fancy-oak trunk: tests random leaf-cluster points around a golden-ratio trunk for
        /// clearance, then places the trunk, the limbs and the cluster anchors.
        /// </summary>
        void Fancy(int h, Vector3Int o, List<Att> outList)
        {
            // For h 10, length is 12 and hh is Floor(7.416) = 7, the height of the main trunk
            // above o.
            int length = h + 2, hh = Floor(length * 0.618);

            this.BelowTrunk(o + Down);

            double spread = Math.Pow(1.0 * length / 13, 2);
            int steps = Math.Min(1, Floor(1.382 + spread));
            int trunk = o.y + hh;
            int height = length - 5;
            // The first cluster sits on the axis at length - 5, joined at the trunk top; for
            // length 12 both are 7, so its limb is skipped later.
            var branches = new List<FoliageCoords>{new FoliageCoords(o + Up * height, trunk)};

            // Walks layers downward from length - 5; TreeShape returns a negative value on the
            // lowest 30% of the length, so no clusters are tried there.
            while (height >= 0)
            {
                var shape = TreeShape(length, height);

                if (!(shape < 0.0f))
                {
                    for (int i = 0; i < steps; i++)
                    {
                        // The cluster's horizontal distance scales with the shape value; adding
                        // 0.5 before Floor rounds the sine and cosine offsets to the nearest
                        // block.
                        var radius = 1.0 * shape * (this.NextFloat() + 0.328);
                        var angle = this.NextFloat() * 2.0f * Math.PI;
                        var dx = radius * Math.Sin(angle) + 0.5D;
                        var dz = radius * Math.Cos(angle) + 0.5D;
                        var o2 = o + new Vector3Int(Floor(dx), height - 1, Floor(dz));
                        var o3 = o2 + Up * 5;

                        // The five blocks above the cluster point must be free, or the attempt is
                        // dropped without placing anything.
                        if (!this.MakeLimb(o2, o3, false)) continue;

                        var dx1 = o.x - o2.x;
                        // The limb joins the trunk 0.381 blocks lower per block of horizontal
                        // distance and is capped at the trunk top; for a cluster at y 80 four
                        // blocks out the base is 80 - 1.524, truncated to 78.
                        var dy1 = o2.y - Math.Sqrt(dx1 * dx1 + (o.z - o2.z) * (o.z - o2.z)) * 0.381;
                        var i1 = dy1 > trunk ? trunk : (int)dy1;
                        var o1 = new Vector3Int(o.x, i1, o.z);

                        if (this.MakeLimb(o1, o2, false)) branches.Add(new FoliageCoords(o2, o1.y));
                    }
                }

                height--;
            }

            // The trunk is placed only after all clearance checks, so those checks saw only
            // pre-existing logs.
            this.MakeLimb(o, o + Up * hh, true);

            foreach (var b in branches)
            {
                var o1 = new Vector3Int(o.x, b.branchBase, o.z);

                if (o1 == b.pos) continue;
                // Clusters whose limb base is less than 20% of the length above o get neither a
                // limb nor foliage, here or in the anchor loop below.
                if (b.branchBase - o.y < length * 0.2) continue;

                this.MakeLimb(o1, b.pos, true);
            }

            foreach (var b in branches)
            {
                if (b.branchBase - o.y < length * 0.2) continue;
                outList.Add(new Att(b.pos, 0, false));
            }
        }

        /// <summary>
        /// Canopy profile: a semicircle of radius height/2 halved. For height 12 and y 8, r 6, dx
        /// -2 and f = sqrt(32) ≈ 5.66, the result is about 2.83; at or beyond the rim it returns 0.
        /// </summary>
        static float TreeShape(int height, int y)
        {
            if (y < height * 0.3f) return -1.0f;

            var r = height / 2.0f;
            var dx = r - y;
            var f = Mathf.Sqrt(r * r - dx * dx);

            if (dx == 0) f = r;
            else if (Math.Abs(dx) >= r) return 0.0f;
            return f * 0.5f;
        }

        /// <summary>
        /// Walks the straight voxel line from start to end in m steps, m being the largest axis
        /// difference. With place it writes logs and always returns true; without it, it returns
        /// false at the first block that is not TrunkFree.
        /// </summary>
        bool MakeLimb(Vector3Int start, Vector3Int end, bool place)
        {
            if (!place && start == end) return true;

            var d = end - start;
            int m = Math.Max(Math.Abs(d.x), Math.Max(Math.Abs(d.y), Math.Abs(d.z)));
            float dx = 1.0f * d.x / m, dy = 1.0f * d.y / m, dz = 1.0f * d.z / m;

            for (int i = 0; i <= m; i++)
            {
                // Adding 0.5 before Floor rounds each coordinate to the nearest block along the
                // line.
                var pos = start + new Vector3Int(Floor(0.5f + i * dx), Floor(0.5f + i * dy), Floor(0.5f + i * dz));

                if (place)
                {
                    int adx = Math.Abs(pos.x - start.x), adz = Math.Abs(pos.z - start.z);
                    int horiz = Math.Max(adx, adz);

                    // The axis follows the larger horizontal offset from the start: an offset of
                    // (3,2,1) gives "x", and a purely vertical offset gives "y".
                    this.PlaceLog(pos, horiz > 0 ? adx == horiz ? "x" : "z" : "y");
                }
                else if (!this.TrunkFree(pos))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Cherry trunk with one to three branches; with three, the trunk also continues to full
        /// height and carries its own canopy.
        /// </summary>
        void Cherry(int h, Vector3Int o, List<Att> outList)
        {
            // The second start is drawn from one fewer value and then bumped past the first, so
            // the two starts differ. For h 8: i1 is 3 or 4 and i2 is drawn as 3; if i1 is 3, i2
            // becomes 4, otherwise it stays 3.
            var bso = new IntP(this.cfg.branchStart.min, this.cfg.branchStart.max - 1);
            int i1 = Math.Max(0, h - 1 + this.cfg.branchStart.Sample(this.rng));
            int i2 = Math.Max(0, h - 1 + bso.Sample(this.rng));

            if (i2 >= i1) i2++;

            var y5 = this.cfg.branchCount.Sample(this.rng);
            bool flag = y5 == 3, flag2 = y5 >= 2;
            // The trunk stops just above the highest branch start unless three branches were
            // drawn.
            var y = flag ? h : flag2 ? Math.Max(i1, i2) + 1 : i1 + 1;

            this.BelowTrunk(o + Down);
            for (int i = 0; i < y; i++) this.PlaceLog(o + Up * i);

            if (flag) outList.Add(new Att(o + Up * y, 0, false));

            var direction = this.RandomDir();
            // middleContinues tells the branch that trunk logs stand above its start, so it must
            // first step further out.
            outList.Add(this.CherryBranch(h, o, direction, i1, i1 < y - 1));
            if (flag2) outList.Add(this.CherryBranch(h, o, -direction, i2, i2 < y - 1));
        }

        /// <summary>
        /// Grows a branch out from the trunk and then random-walks toward an end point, returning
        /// an anchor one block above that end.
        /// </summary>
        Att CherryBranch(int h, Vector3Int o, Vector3Int bd, int startOffset, bool middleContinues)
        {
            var pos = o + Up * startOffset;
            int y = h - 1 + this.cfg.branchEnd.Sample(this.rng);
            // When the trunk continues above the start, or the end lies lower than the start, the
            // branch takes two horizontal steps instead of one and reaches one block further.
            bool b = middleContinues || y < startOffset;
            int xforward = this.cfg.branchLen.Sample(this.rng) + (b ? 1 : 0);
            var end = o + bd * xforward + Up * y;
            int m = b ? 2 : 1;
            var axis = Axis(bd);

            for (int i = 0; i < m; i++)
            {
                pos += bd;
                this.PlaceLog(pos, axis);
            }

            var vy = end.y > pos.y ? Up : Down;

            // Each step moves vertically with probability equal to the vertical share of the
            // remaining Manhattan distance. With no vertical distance left it always steps
            // sideways, and with no horizontal distance left it always steps vertically, so with
            // the shown cherry ranges the walk reaches the end.
            for (;;)
            {
                int k = Math.Abs(end.x - pos.x) + Math.Abs(end.y - pos.y) + Math.Abs(end.z - pos.z);

                if (k == 0) return new Att(end + Up, 0, false);

                float vertical = 1.0f * Math.Abs(end.y - pos.y) / k;
                bool flag = this.NextFloat() < vertical;

                pos += flag ? vy : bd;
                this.PlaceLog(pos, flag ? "y" : axis);
            }
        }

        /// <summary>
        /// Mangrove trunk: a straight column with a chance per placed log, except the top one, to
        /// start a diagonal branch.
        /// </summary>
        void Upwards(int h, Vector3Int o, List<Att> outList)
        {
            for (int i = 0; i < h; i++)
            {
                var y = o.y + i;
                var pos = new Vector3Int(o.x, y, o.z);

                if (this.PlaceLog(pos) && i < h - 1 && this.NextFloat() < this.cfg.branchP)
                {
                    var d = this.RandomDir();
                    var length = this.cfg.extraLen.Sample(this.rng);
                    // With the shown extraLen range of 0..1 this expression is at most 0, so bpos
                    // is 0.
                    var bpos = Math.Max(0, length - this.cfg.extraLen.Sample(this.rng) - 1);
                    var steps = this.cfg.extraSteps.Sample(this.rng);

                    this.UpwardsBranch(h, outList, pos, y, d, bpos, steps);
                }

                // The top anchor is added even when the last log could not be placed.
                if (i == h - 1) outList.Add(new Att(new Vector3Int(o.x, y + 1, o.z), 0, false));
            }
        }

        /// <summary>
        /// Grows a branch one block out and one block up per step, adding an anchor at each step.
        /// For currentY 70 and steps 3, index 0 is skipped (using up one step), then logs go at 71
        /// and 72 and y ends at 73.
        /// </summary>
        void UpwardsBranch(int h, List<Att> outList, Vector3Int m, int currentY, Vector3Int d, int bpos, int steps)
        {
            int y = currentY + bpos;
            int branchX = m.x, branchZ = m.z;

            for (int i = bpos; i < h && steps > 0; i++, steps--)
            {
                if (i < 1) continue;

                var py = currentY + i;

                branchX += d.x;
                branchZ += d.z;
                y = py;
                var pos = new Vector3Int(branchX, py, branchZ);

                if (this.PlaceLog(pos, "y")) y = py + 1;
                outList.Add(new Att(pos, 0, false));
            }

            // A branch that rose more than one block gets extra anchors at its top and two blocks
            // below it.
            if (y - currentY > 1)
            {
                var pos = new Vector3Int(branchX, y, branchZ);

                outList.Add(new Att(pos, 0, false));
                outList.Add(new Att(pos + Down * 2, 0, false));
            }
        }

        /// <summary>
        /// Two-by-two trunk that may drift up to two blocks sideways near the top, plus short
        /// hanging logs around the canopy.
        /// </summary>
        void DarkOak(int h, Vector3Int o, List<Att> outList)
        {
            var dirt = o + Down;

            this.BelowTrunk(dirt);
            this.BelowTrunk(dirt + E);
            this.BelowTrunk(dirt + S);
            this.BelowTrunk(dirt + S + E);

            var dir = this.RandomDir();
            // logCount is h-3..h and offsetCounter is 0..2, so the shift covers at most two of the
            // top layers.
            int logCount = h - this.rng.Next(4), offsetCounter = 2 - this.rng.Next(3);
            int x = o.x, z = o.z, top = o.y + h - 1;

            for (int i = 0; i < h; i++)
            {
                if (i >= logCount && offsetCounter > 0)
                {
                    x += dir.x;
                    z += dir.z;
                    offsetCounter--;
                }

                var pos = new Vector3Int(x, o.y + i, z);
                var id = IdAt(pos);

                // Only the north-west column is checked; the other three logs in the layer rely on
                // PlaceLog's own validity check.
                if (id == null || IsLeaves(id))
                {
                    this.PlaceLog(pos);
                    this.PlaceLog(pos + E);
                    this.PlaceLog(pos + S);
                    this.PlaceLog(pos + E + S);
                }
            }

            // The large anchor uses the drifted position, while the hanging logs below stay around
            // the undrifted base.
            outList.Add(new Att(new Vector3Int(x, top, z), 0, true));

            // Visits the 12 cells of the 4x4 ring around the 2x2 trunk; each gets, with 1/3
            // chance, 2..4 logs downward from top - 1 and a small anchor at top.
            for (int x2 = -1; x2 <= 2; x2++)
                for (int z2 = -1; z2 <= 2; z2++)
                {
                    if (x2 >= 0 && x2 <= 1 && z2 >= 0 && z2 <= 1) continue;
                    if (this.rng.Next(3) > 0) continue;

                    var hh = this.rng.Next(3) + 2;

                    for (int j = 0; j < hh; j++)
                        this.PlaceLog(new Vector3Int(o.x + x2, top - j - 1, o.z + z2));

                    outList.Add(new Att(new Vector3Int(o.x + x2, top, o.z + z2), 0, false));
                }
        }

        /// <summary>
        /// Roots accept everything a tree block accepts, plus mud, roots, moss carpet, vine,
        /// propagule and snow.
        /// </summary>
        bool RootValid(Vector3Int p)
        {
            return TreeValid(p) || RootsGrowThrough.Contains(IdAt(p));
        }

        /// <summary>
        /// Checks and collects the whole root system first and writes nothing unless every
        /// direction succeeds, so a failure leaves the overlay untouched.
        /// </summary>
        bool PlaceRoots(Vector3Int origin, Vector3Int trunkOrigin)
        {
            var rootList = new List<Vector3Int>();
            var p = origin;

            // The column from origin up to the raised trunk base must be root-valid; it is not
            // filled with roots here.
            while (p.y < trunkOrigin.y)
            {
                if (!this.RootValid(p)) return false;
                p += Up;
            }

            rootList.Add(trunkOrigin + Down);

            foreach (var d in Horizontal)
            {
                var start = trunkOrigin + d;
                var branch = new List<Vector3Int>();

                // Each horizontal direction grows its own branch from the block beside the trunk
                // base; that side block is added after the branch.
                if (!this.SimulateRoots(start, d, trunkOrigin, branch, 0)) return false;
                rootList.AddRange(branch);
                rootList.Add(trunkOrigin + d);
            }

            foreach (var r in rootList) this.PlaceRoot(r);
            return true;
        }

        /// <summary>
        /// Depth-first growth that collects root positions into outList. It fails, failing the
        /// whole tree, once 15 levels are reached or more than 15 blocks are collected; a root
        /// whose candidates are all invalid just stops.
        /// </summary>
        bool SimulateRoots(Vector3Int pos, Vector3Int d, Vector3Int rootOrigin, List<Vector3Int> outList, int layer)
        {
            if (layer == MaxRootLength || outList.Count > MaxRootLength) return false;

            foreach (var next in this.PotentialRoots(pos, d, rootOrigin))
            {
                if (!this.RootValid(next)) continue;

                outList.Add(next);
                if (!this.SimulateRoots(next, d, rootOrigin, outList, layer + 1)) return false;
            }

            return true;
        }

        /// <summary>
        /// Candidate next blocks by Manhattan distance from the trunk base. Up to 5 away: a 20%
        /// chance of straight down, otherwise a coin flip between down and one step outward. From 6
        /// to 8: down, with a 20% chance of also going diagonally down and out. Beyond 8: down
        /// only.
        /// </summary>
        Vector3Int[] PotentialRoots(Vector3Int pos, Vector3Int d, Vector3Int rootOrigin)
        {
            var below = pos + Down;
            var side = pos + d;
            int dist = Math.Abs(pos.x - rootOrigin.x) + Math.Abs(pos.y - rootOrigin.y) + Math.Abs(pos.z - rootOrigin.z);

            if (dist > 5 && dist <= MaxRootWidth)
                return this.NextFloat() < RandomSkew ? new[]{below, side + Down} : new[]{below};
            if (dist > MaxRootWidth) return new[]{below};
            if (this.NextFloat() < RandomSkew) return new[]{below};
            return this.rng.Next(2) != 0 ? new[]{below} : new[]{side};
        }

        /// <summary>
        /// Mud becomes muddy roots without a validity check; other blocks become plain roots only
        /// when root-valid.
        /// </summary>
        void PlaceRoot(Vector3Int p)
        {
            var id = IdAt(p);

            if (id == "mud" || id == "muddy_mangrove_roots")
            {
                Set(p, "muddy_mangrove_roots", "axis=y", this.roots);
                return;
            }

            if (!this.RootValid(p)) return;
            Set(p, "mangrove_roots", "", this.roots);

            var above = p + Up;

            // A later root in the list can overwrite this carpet, because moss_carpet is itself
            // root-valid.
            if (this.NextFloat() < 0.5f && this.Air(above)) Set(above, "moss_carpet", "", this.roots);
        }
        #endregion

        #region foliage
        /// <summary>
        /// Number of foliage layers: spruce is h minus 1..2 but at least 4, acacia is 0, dark_oak
        /// is 4, and blob-like shapes use the fixed height.
        /// </summary>
        int FoliageHeight(int h)
        {
            switch (this.cfg.foliage)
            {
                case "spruce":
                    return Math.Max(4, h - this.cfg.trunkHeight.Sample(this.rng));
                case "pine":
                case "cherry":
                case "random_spread":
                    return this.cfg.heightP.Sample(this.rng);
                case "acacia":
                    return 0;
                case "dark_oak":
                    return 4;
                default:
                    return this.cfg.height;
            }
        }

        /// <summary>
        /// Pine widens by 0 up to the trunk length below the foliage: with h 8 and foliage height 3
        /// the radius 1 grows by 0..5.
        /// </summary>
        int FoliageRadius(int trunkMinusFoliage)
        {
            int r = this.cfg.radius.Sample(this.rng);

            return this.cfg.foliage == "pine" ? r + this.rng.Next(Math.Max(trunkMinusFoliage + 1, 1)) : r;
        }

        static string B(bool b)
        {
            return b ? "true" : "false";
        }

        /// <summary>
        /// Never replaces persistent leaves. New leaves start at distance 7 and get their real
        /// distance in UpdateLeaves.
        /// </summary>
        bool TryLeaf(Vector3Int p)
        {
            var (id, state) = At(p);

            if (IsLeaves(id) && state != null && state.Contains("persistent=true")) return false;
            if (!TreeValid(p)) return false;

            Set(p, cfg.leaves, "distance=7,persistent=false", foliage);
            return true;
        }

        /// <summary>
        /// Tries a square of leaves at layer y; a large row extends one block further in +x and +z
        /// so that it centres on a 2x2 trunk.
        /// </summary>
        void LeavesRow(Vector3Int c, int range, int y, bool large)
        {
            int les = large ? 1 : 0;

            for (int x = -range; x <= range + les; x++)
                for (int z = -range; z <= range + les; z++)
                    if (!this.SkipSigned(x, y, z, range, large)) this.TryLeaf(c + new Vector3Int(x, y, z));
        }

        /// <summary>
        /// For large rows the distance is measured to the nearer of the two centre columns: with
        /// range 2, dx 3 counts as 2. On the dark_oak y 0 layer the four corners of a large row are
        /// always dropped.
        /// </summary>
        bool SkipSigned(int dx, int y, int dz, int range, bool large)
        {
            if (this.cfg.foliage == "dark_oak" && y == 0 && large && (dx == -range || dx >= range) && (dz == -range || dz >= range))
                return true;

            int ax, az;

            if (large)
            {
                ax = Math.Min(Math.Abs(dx), Math.Abs(dx - 1));
                az = Math.Min(Math.Abs(dz), Math.Abs(dz - 1));
            }
            else
            {
                ax = Math.Abs(dx);
                az = Math.Abs(dz);
            }

            return this.Skip(ax, y, az, range, large);
        }

        /// <summary>
        /// Decides, per foliage shape, whether a cell of a row stays empty, using folded distances
        /// ax and az from the centre.
        /// </summary>
        bool Skip(int ax, int y, int az, int range, bool large)
        {
            switch (this.cfg.foliage)
            {
                case "blob":
                    // Corners of every row are dropped half the time and always on layer 0; the
                    // random value is drawn before y is tested, so each corner consumes one draw.
                    return ax == range && az == range && (this.rng.Next(2) == 0 || y == 0);
                case "bush":
                    return ax == range && az == range && this.rng.Next(2) == 0;
                case "fancy":
                    // Circular cut with half-block centres: for range 2, the cell (1,1) gives 4.5
                    // > 4 and is skipped.
                    return (ax + 0.5f) * (ax + 0.5f) + (az + 0.5f) * (az + 0.5f) > range * range;
                case "spruce":
                case "pine":
                    return ax == range && az == range && range > 0;
                case "acacia":
                    // On layer 0 only a plus shape and the central 3x3 square remain; other layers
                    // lose their corners when range is above 0.
                    return y == 0 ? (ax > 1 || az > 1) && ax != 0 && az != 0 : ax == range && az == range && range > 0;
                case "cherry":
                {
                    if (y == -1 && (ax == range || az == range) && this.NextFloat() < this.cfg.wideHole) return true;

                    var flag4 = ax == range && az == range;
                    // The && binds tighter than ||, so for range above 2 corners are always cut
                    // and near-corner cells only by chance; for smaller ranges even corners are
                    // cut only by chance.
                    return range > 2 ? flag4 || ax + az > range * 2 - 2 && this.NextFloat() < this.cfg.cornerHole
                        : flag4 && this.NextFloat() < this.cfg.cornerHole;
                }
                case "dark_oak":
                    // Small rows lose their corners on layer -1; on layer 1 every row loses its
                    // corners and the cells beside them.
                    return y == -1 && !large ? ax == range && az == range : y == 1 && ax + az > range * 2 - 2;
            }

            return false;
        }

        /// <summary>
        /// Builds one canopy around an anchor. fh is the foliage height, R the sampled radius
        /// widened by the anchor's ro, and offset the sampled vertical shift of the rows.
        /// </summary>
        void Foliage(int treeHeight, Att a, int fh, int R, int offset)
        {
            var o = a.pos;

            switch (this.cfg.foliage)
            {
                case "blob":
                    // fh + 1 rows from offset downward; y / 2 truncates toward zero, so with R 2,
                    // ro 0 and fh 3 the radii are 1, 1, 2, 2.
                    for (int y = offset; y >= offset - fh; y--)
                        this.LeavesRow(o, Math.Max(R + a.ro - 1 - y / 2, 0), y, a.large);
                    break;
                case "bush":
                    // Radius grows by one per layer down: with offset 1, fh 2 and R 2 the rows
                    // have radii 0, 1, 2.
                    for (int y = offset; y >= offset - fh; y--)
                        this.LeavesRow(o, R + a.ro - 1 - y, y, a.large);
                    break;
                case "fancy":
                    // Top and bottom rows use R and middle rows R + 1; for R 2 and fh 4 that is 2,
                    // 3, 3, 3, 2.
                    for (int y = offset; y >= offset - fh; y--)
                        this.LeavesRow(o, R + (y == offset || y == offset - fh ? 0 : 1), y, a.large);
                    break;
                case "spruce":
                {
                    // Rows run down to -fh rather than offset - fh. The radius climbs to k3, drops
                    // back to l3 and k3 grows, capped at R + ro; starting at 0 with R 2 the radii
                    // are 0, 1, 0, 1, 2, 1, 2, ….
                    int j3 = this.rng.Next(2), k3 = 1, l3 = 0;

                    for (int y = offset; y >= -fh; y--)
                    {
                        this.LeavesRow(o, j3, y, a.large);
                        if (j3 >= k3) { j3 = l3; l3 = 1; k3 = Math.Min(k3 + 1, R + a.ro); }
                        else j3++;
                    }

                    break;
                }
                case "pine":
                {
                    // Radius grows by one per row up to R + ro, and the last row is one smaller:
                    // with offset 1, fh 3 and R 2 the radii are 0, 1, 2, 1.
                    int k5 = 0;

                    for (int y = offset; y >= offset - fh; y--)
                    {
                        this.LeavesRow(o, k5, y, a.large);
                        if (k5 >= 1 && y == offset - fh + 1) k5--;
                        else if (k5 < R + a.ro) k5++;
                    }

                    break;
                }
                case "acacia":
                {
                    // Three rows around the anchor: the widest at -1 - fh and two overlapping rows
                    // at 0 when fh is 0.
                    var m3 = o + Up * offset;

                    this.LeavesRow(m3, R + a.ro, -1 - fh, a.large);
                    this.LeavesRow(m3, R - 1, -fh, a.large);
                    this.LeavesRow(m3, R + a.ro - 1, 0, a.large);
                    break;
                }
                case "cherry":
                {
                    // With R 4 and fh 5, r1 is 3: radius 1 at layer 2, 2 at layer 1, 3 at layer 0,
                    // then hanging rows at -1 and -2.
                    var m = o + Up * offset;
                    var r1 = R + a.ro - 1;

                    this.LeavesRow(m, r1 - 2, fh - 3, a.large);
                    this.LeavesRow(m, r1 - 1, fh - 4, a.large);
                    for (int n = fh - 5; n >= 0; n--)
                        this.LeavesRow(m, r1, n, a.large);
                    this.LeavesRowHanging(m, r1, -1, a.large);
                    this.LeavesRowHanging(m, r1 - 1, -2, a.large);
                    break;
                }
                case "random_spread":
                    // Each offset is the difference of two uniform draws, so cells near the centre
                    // are most likely: with R 3, x ranges over -2..2.
                    for (int i = 0; i < this.cfg.attempts; i++)
                    {
                        int x = this.rng.Next(R) - this.rng.Next(R);
                        int y = this.rng.Next(fh) - this.rng.Next(fh);
                        int z = this.rng.Next(R) - this.rng.Next(R);

                        this.TryLeaf(o + new Vector3Int(x, y, z));
                    }

                    break;
                case "dark_oak":
                {
                    // Large anchors get a four-layer canopy whose top layer appears half the time;
                    // small anchors get two layers.
                    var m2 = o + Up * offset;

                    if (a.large)
                    {
                        this.LeavesRow(m2, R + 2, -1, true);
                        this.LeavesRow(m2, R + 3, 0, true);
                        this.LeavesRow(m2, R + 2, 1, true);
                        if (this.rng.Next(2) == 0) this.LeavesRow(m2, R, 2, true);
                    }
                    else
                    {
                        this.LeavesRow(m2, R + 2, -1, false);
                        this.LeavesRow(m2, R + 1, 0, false);
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Turns N→E→S→W→N; any vector other than N, E or S maps to N.
        /// </summary>
        static Vector3Int Clockwise(Vector3Int d)
        {
            return d == N ? E : d == E ? S : d == S ? W : N;
        }

        /// <summary>
        /// After the row, walks the ring one layer below it. Under each cell whose upper neighbour
        /// is foliage it tries one hanging leaf and, if that succeeds, a second one further down.
        /// </summary>
        void LeavesRowHanging(Vector3Int center, int range, int y, bool large)
        {
            this.LeavesRow(center, range, y, large);

            int les = large ? 1 : 0;
            var log = center + Down;

            foreach (var d in Horizontal)
            {
                var cw = Clockwise(d);
                int r2 = cw.x + cw.z > 0 ? range + les : range;
                // Each walk starts at a corner of the ring and steps 2*range cells (plus one when
                // large) along d, so the four walks cover the whole edge.
                var pos = center + new Vector3Int(0, y - 1, 0) + cw * r2 - d * range;

                for (int k = -range; k < range + les; k++)
                {
                    if (this.foliage.Contains(pos + Up) && this.TryExtension(this.cfg.hang, log, pos))
                        this.TryExtension(this.cfg.hangExt, log, pos + Down);

                    pos += d;
                }
            }
        }

        /// <summary>
        /// Extensions must stay within Manhattan distance 6 of the block below the canopy centre; a
        /// passing draw still fails where TryLeaf refuses the spot.
        /// </summary>
        bool TryExtension(float chance, Vector3Int logPos, Vector3Int m)
        {
            if (Math.Abs(m.x - logPos.x) + Math.Abs(m.y - logPos.y) + Math.Abs(m.z - logPos.z) >= 7) return false;
            if (this.NextFloat() > chance) return false;
            return this.TryLeaf(m);
        }
        #endregion

        #region decorations and leaf updates
        /// <summary>
        /// Sorts by y, then x, then z so that decoration passes visit blocks in a fixed order and
        /// draw random values in that order, whatever the HashSet enumeration order.
        /// </summary>
        static List<Vector3Int> ByY(HashSet<Vector3Int> s)
        {
            var l = new List<Vector3Int>(s);

            l.Sort((a, b) => a.y == b.y
                ? a.x == b.x ? a.z.CompareTo(b.z) : a.x.CompareTo(b.x)
                : a.y.CompareTo(b.y));
            return l;
        }

        /// <summary>
        /// Fisher–Yates shuffle driven by the tree's rng.
        /// </summary>
        void Shuffle<T>(List<T> l)
        {
            for (int i = l.Count; i > 1; i--)
            {
                int j = this.rng.Next(i);
                var t = l[i - 1];

                l[i - 1] = l[j];
                l[j] = t;
            }
        }

        /// <summary>
        /// Runs cocoa, trunk vines, leaf vines and propagules in this order; each stage draws from
        /// the rng, so reordering them changes all later results.
        /// </summary>
        void Decorate()
        {
            var L = ByY(this.trunks);
            var F = ByY(this.foliage);

            if (this.cfg.cocoa > 0) this.Cocoa(L);
            if (this.cfg.trunkVine)
                foreach (var l in L)
                {
                    // Each side gets a vine with 2/3 chance when that side is air; the state names
                    // the face the vine clings to, which points back at the log.
                    if (this.rng.Next(3) > 0 && this.Air(l + W)) this.Vine(l + W, "east");
                    if (this.rng.Next(3) > 0 && this.Air(l + E)) this.Vine(l + E, "west");
                    if (this.rng.Next(3) > 0 && this.Air(l + N)) this.Vine(l + N, "south");
                    if (this.rng.Next(3) > 0 && this.Air(l + S)) this.Vine(l + S, "north");
                }

            if (this.cfg.leaveVine > 0)
                foreach (var l in F)
                {
                    if (this.NextFloat() < this.cfg.leaveVine && this.Air(l + W)) this.HangingVine(l + W, "east");
                    if (this.NextFloat() < this.cfg.leaveVine && this.Air(l + E)) this.HangingVine(l + E, "west");
                    if (this.NextFloat() < this.cfg.leaveVine && this.Air(l + N)) this.HangingVine(l + N, "south");
                    if (this.NextFloat() < this.cfg.leaveVine && this.Air(l + S)) this.HangingVine(l + S, "north");
                }

            if (this.cfg.propagules) this.Propagules(F);
        }

        /// <summary>
        /// Only the named face is true and up is always false; any other string produces all faces
        /// false.
        /// </summary>
        internal static string VineState(string face)
        {
            return "east=" + B(face == "east") + ",north=" + B(face == "north") + ",south=" + B(face == "south") +
                ",up=false,west=" + B(face == "west");
        }

        void Vine(Vector3Int p, string face)
        {
            Set(p, "vine", VineState(face), decorations);
        }

        /// <summary>
        /// Places the top vine without checking for air and then up to four more below while the
        /// space is air, at most five in all.
        /// </summary>
        void HangingVine(Vector3Int p, string face)
        {
            this.Vine(p, face);
            int k = 4;
            p += Down;

            for (; this.Air(p) && k > 0; k--)
            {
                this.Vine(p, face);
                p += Down;
            }
        }

        /// <summary>
        /// Runs only with chance cocoa, over logs within two layers of the lowest trunks entry,
        /// which can be the dirt BelowTrunk added. It only draws from the rng and sets no block,
        /// but those draws shift every later random value of this tree.
        /// </summary>
        void Cocoa(List<Vector3Int> logs)
        {
            if (this.NextFloat() >= this.cfg.cocoa || logs.Count == 0) return;

            var first = logs[0].y;

            foreach (var p in logs)
            {
                if (p.y - first > 2) continue;

                foreach (var _ in Horizontal)
                {
                    if (this.NextFloat() > 0.25f) continue;
                    this.rng.Next(3);
                }
            }
        }

        /// <summary>
        /// Hangs propagules under leaves in shuffled order, with 14% chance each; two air blocks
        /// are required below the leaf, and each propagule reserves its 3x3 layer so that no other
        /// can hang directly beside it.
        /// </summary>
        void Propagules(List<Vector3Int> leaves)
        {
            var blocked = new HashSet<Vector3Int>();
            var shuffled = new List<Vector3Int>(leaves);

            this.Shuffle(shuffled);

            foreach (var L in shuffled)
            {
                // Next(1) always returns 0 but still advances the rng.
                this.rng.Next(1);

                var pos = L + Down;

                if (blocked.Contains(pos) || this.NextFloat() >= 0.14f) continue;
                if (!this.Air(L + Down) || !this.Air(L + Down * 2)) continue;

                for (int x = -1; x <= 1; x++)
                    for (int z = -1; z <= 1; z++)
                        blocked.Add(pos + new Vector3Int(x, 0, z));

                this.Set(pos, "mangrove_propagule", "age=" + this.rng.Next(5) + ",hanging=true,stage=0", this.decorations);
            }
        }

        /// <summary>
        /// Rebuilds a leaves state from scratch, keeping only the persistent flag; any other
        /// properties in the old state are dropped.
        /// </summary>
        internal static string WithDistance(string state, int d)
        {
            var p = state != null && state.Contains("persistent=true");

            return "distance=" + d + ",persistent=" + (p ? "true" : "false");
        }

        /// <summary>
        /// Logs count as distance 0, non-leaves as -1 (ignored), and leaves as their parsed
        /// distance, or 7 when it is missing or not a number.
        /// </summary>
        int DistanceOf(Vector3Int p)
        {
            var (id, state) = At(p);

            if (IsLog(id)) return 0;
            if (!IsLeaves(id)) return -1;

            string d = null;

            foreach (var kv in (state ?? "").Split(','))
                if (kv.StartsWith("distance=", StringComparison.Ordinal)) d = kv.Substring(9);

            return int.TryParse(d, out var i) ? i : 7;
        }

        /// <summary>
        /// Bucket-queue breadth-first search from every trunks position that gives leaves inside
        /// the tree's bounding box a distance of 1..6 from the nearest log, stopping at 7. Leaves
        /// it does not reach keep the distance 7 set by TryLeaf.
        /// </summary>
        void UpdateLeaves()
        {
            var all = new List<Vector3Int>();

            all.AddRange(this.roots);
            all.AddRange(this.trunks);
            all.AddRange(this.foliage);
            all.AddRange(this.decorations);
            if (all.Count == 0) return;

            // The box spans everything this tree wrote; neighbours outside it are never visited,
            // even if they are leaves already in the world.
            var lo = all[0];
            var hi = all[0];

            foreach (var p in all)
            {
                lo = Vector3Int.Min(lo, p);
                hi = Vector3Int.Max(hi, p);
            }

            bool Inside(Vector3Int p) { return p.x >= lo.x && p.y >= lo.y && p.z >= lo.z && p.x <= hi.x && p.y <= hi.y && p.z <= hi.z; }

            // Roots and decorations are marked as visited from the start, so they are never
            // enqueued or relabelled.
            var preset = new HashSet<Vector3Int>();

            foreach (var p in this.decorations) preset.Add(p);
            foreach (var p in this.roots) preset.Add(p);

            // One set per distance 0..6; d always points at the lowest non-empty bucket, so nearer
            // blocks are handled first.
            var queues = new HashSet<Vector3Int>[7];

            for (int i = 0; i < 7; i++) queues[i] = new HashSet<Vector3Int>();
            foreach (var p in this.trunks) queues[0].Add(p);

            int d = 0;

            for (;;)
            {
                while (d < 7 && queues[d].Count == 0) d++;
                if (d >= 7) return;

                Vector3Int p = default;

                foreach (var x in queues[d])
                {
                    p = x;

                    break;
                }

                queues[d].Remove(p);
                if (!Inside(p)) continue;

                // Distance-0 entries are logs and keep their state; anything else dequeued is a
                // leaf and gets the distance of its bucket, which can also rewrite leaves already
                // in the world and add them to the overlay.
                if (d != 0)
                {
                    var (id, state) = At(p);

                    this.Set(p, id, WithDistance(state, d), null);
                }

                preset.Add(p);

                foreach (var di in All)
                {
                    var n = p + di;

                    if (!Inside(n) || preset.Contains(n)) continue;

                    int nd = this.DistanceOf(n);

                    if (nd < 0) continue;

                    // A neighbour that already holds a smaller distance, such as a log at 0, keeps
                    // it instead of d + 1.
                    int next = Math.Min(nd, d + 1);

                    if (next >= 7) continue;

                    queues[next].Add(n);
                    // A neighbouring log found at distance 0 moves the cursor back down, so
                    // propagation restarts from it.
                    d = Math.Min(d, next);
                }
            }
        }
        #endregion
    }
}
