/*
 * Sweeps a vehicle's rectangular footprint along each segment of a plan (stop sites and the tracks
 * between them). The result is one set of oriented rectangles per segment, and each set is indexed
 * by the 1000-unit grid cells it touches. Movement comes from envelopers, which are either scripts
 * named in attributes on the car type and run through Topaz, or nested definition classes. For
 * each segment they are tried from highest priority down until one reports that it blocks further
 * envelopers. One working pose and shape is carried from segment to segment and changed by every
 * motion call, so segments must be swept in order, each starting where the last ended.
 * ProcessPlanEnvelope drives the whole run: it draws the envelopes, compares them with other cars'
 * stored envelopes to record conflicts, and writes the end pose, shape and envelopes back into the
 * program's tags.
 */
using Lessokaji;
using LessokajiWeaver.Utilities;
using MoreLinq;
using Newtonsoft.Json;
using SimpleCore.Compiler;
using SimpleCore.CoreLocal;
using SimpleCore.Diag;
using SimpleCore.Library;
using SimpleCore.PropType;
using SimpleCore.Traffic;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Tenray.Topaz;
using Tenray.Topaz.API;
using Tenray.Topaz.Parse;
using static SimpleCore.SimpleLib;
using T = SimpleCore.Compiler.SegmentPlan.Traits;
using G = SimpleCore.G;
using System.Drawing.Imaging;
using Image = System.Drawing.Image;
using Rectangle = System.Drawing.Rectangle;
using Lessokaji.Diagnosing;
using SimpleCore.Envelope;
using System.Reflection;
using System.Drawing.Drawing2D;
using System.Numerics;

using Eng = System.Func<Tenray.Topaz.TopazEngine, bool>;


namespace SimpleCore.Extras
{
	/// <summary>
	/// Holds one plan's sweep state: the plan and program it serves, the car taken from
	/// plan.usingCar, and the working pose and shape that every drawing call advances.
	/// ProcessPlanEnvelope creates one instance per plan; the nested types carry the geometry and
	/// grid-cell data used to compare envelopes.
	/// </summary>
	public class EnvelopEngine
	{

        /// <summary>
        /// Oriented quadrilateral in world coordinates. Corners must be listed in order around the
        /// outline, because each edge runs from one corner to the next and the edge normals become
        /// the separating axes used by Intersects.
        /// </summary>
        public class Rectangle
        {
            public Vector2[] Corners;
            public Vector2[] Axes;
            public System.Drawing.Color Color;

            public Rectangle(Vector2[] corners, System.Drawing.Color color)
            {
                // Exactly four corners are required, because the axis loop below uses indices 0 to
                // 3.
                if (corners.Length != 4)
                    throw new ArgumentException("A rectangle must have 4 corners");

                Corners = corners;
                Color = color;
                // Calculate the axes for the rectangle (normals of the edges)
                Axes = new Vector2[4];
                for (int i = 0; i < 4; i++)
                {
                    // The modulo wraps the last edge from corner 3 back to corner 0.
                    var edge = Corners[(i + 1) % 4] - Corners[i];
                    // Rotating the edge by 90 degrees gives its normal without normalizing; edge
                    // (3,0) gives axis (0,3). Length does not matter to Intersects because both
                    // rectangles are projected on the same axis.
                    Axes[i] = new Vector2(-edge.Y, edge.X);
                }
            }
        }


        // ----- quad-based optimization ----

        public class EnvelopeQuads
        {

            /// <summary>
            /// Rectangles swept for one plan segment, in the order the drawer emitted them.
            /// </summary>
            public Rectangle[] Rectangles;

            /// <summary>
            /// Sorted keys of the grid cells the rectangles touch. Each key packs the cell column
            /// in the high 32 bits and the row in the low part, so CouldIntersect can merge two
            /// arrays in a single pass.
            /// </summary>
            public long[] occupancy;

            /// <summary>
            /// Cell edge length in world units, used both to bucket corners and to build candidate
            /// cell squares.
            /// </summary>
            const int pixel_sz = 1000;


            /// <summary>
            /// Copies of the pose and shape at the end of the segment, taken in the constructor so
            /// that later drawing, which changes the engine's working objects, cannot alter them.
            /// </summary>
            internal CarPose Pose;
            internal CarShape Shape;

            /// <summary>
            /// Parameterless constructor leaves every field null.
            /// </summary>
            public EnvelopeQuads()
            {}

          
            /// <summary>
            /// Builds the occupancy index. For each rectangle it takes the bounding box of its
            /// corner cells, widens it by one cell on every side, and keeps each candidate cell
            /// whose square overlaps the rectangle by the separating-axis test. Empty input gives
            /// an empty occupancy array.
            /// </summary>
            public EnvelopeQuads(Rectangle[] quads, CarPose cp, CarShape cs)
            {
                this.Rectangles = quads;

                this.Pose = new CarPose() { x = cp.x, y = cp.y, th = cp.th };
                this.Shape = new CarShape() { cx = cs.cx, cy = cs.cy, lx = cs.lx, ly = cs.ly };

                var set = new HashSet<long>();

                foreach (var rect in this.Rectangles)
                {
                    var pts = new Vector2[rect.Corners.Length];
                    for (int i = 0; i < rect.Corners.Length; i++)
                    {
                        var xf = rect.Corners[i].X;
                        var yf = rect.Corners[i].Y;
                        // The int cast truncates toward zero, so a corner at x = -300 lands in
                        // cell 0 rather than -1; the one-cell margin below keeps such neighbouring
                        // cells among the candidates.
                        var x = (int)(xf / pixel_sz);
                        var y = (int)(yf / pixel_sz);
                        pts[i] = new Vector2(x, y);
                    }

                    int minX = int.MaxValue, maxX = int.MinValue, minY = int.MaxValue, maxY = int.MinValue;
                    foreach (var pt in pts)
                    {
                        int x = (int)pt.X;
                        int y = (int)pt.Y;
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }

                    // Example: corners spanning cells 2..3 in x and 0..0 in y give candidates 1..4
                    // by -1..1, twelve cells, each tested exactly.
                    for (int i = minX - 1; i <= maxX + 1; i++)
                        for (int j = minY - 1; j <= maxY + 1; j++)
                        {
                            // Key = i * 2^32 + j. Because j covers a range exactly 2^32 wide,
                            // distinct (i, j) pairs give distinct keys even when j is negative.
                            // Cells already confirmed by an earlier rectangle are skipped.
                            long key = ((long)i << 32) + j;
                            if (set.Contains(key))
                                continue;

                            // Cell square corners in world units, listed in order around the
                            // square so that GetEdges forms its four sides.
                            var x0 = i * pixel_sz;
                            var x1 = x0 + pixel_sz;

                            var y0 = j * pixel_sz;
                            var y1 = y0 + pixel_sz;

                            var pt = new Vector2[4];
                            pt[0] = new Vector2(x0, y0);
                            pt[1] = new Vector2(x1, y0);
                            pt[2] = new Vector2(x1, y1);
                            pt[3] = new Vector2(x0, y1);

                            if (PolygonOverlap(rect.Corners, pt))
                            {
                                set.Add(key);
                            }
                        }
                }

                // CouldIntersect walks both arrays in ascending order, so they must be sorted.
                occupancy = set.ToArray();
                Array.Sort(occupancy);
            }

            /// <summary>
            /// Two convex polygons overlap when neither has an edge normal that separates them;
            /// touching boundaries count as overlap.
            /// </summary>
            bool PolygonOverlap(Vector2[] poly1, Vector2[] poly2)
            {
                // Check for overlap on all edges of both polygons
                return !HasSeparatingAxis(poly1, poly2) && !HasSeparatingAxis(poly2, poly1);
            }

            /// <summary>
            /// Returns true as soon as one edge normal of poly1 splits the two projections into
            /// disjoint intervals. Only poly1's edges are tried, which is why PolygonOverlap calls
            /// it in both directions.
            /// </summary>
            bool HasSeparatingAxis(Vector2[] poly1, Vector2[] poly2)
            {
                var edges = GetEdges(poly1);
                foreach (var edge in edges)
                {
                    // Get the normal (perpendicular) of the edge as the axis
                    var axis = new Vector2(-edge.Y, edge.X);

                    // Project both polygons onto the axis
                    var proj1 = ProjectPolygon(poly1, axis);
                    var proj2 = ProjectPolygon(poly2, axis);

                    // If projections do not overlap, we found a separating axis
                    if (!Overlap(proj1, proj2))
                        return true; // No collision
                }
                return false; // Possible collision
            }

            /// <summary>
            /// Edge i is the vector from vertex i to vertex i+1, wrapping the last vertex back to
            /// the first.
            /// </summary>
            List<Vector2> GetEdges(Vector2[] polygon)
            {
                var edges = new List<Vector2>();
                for (int i = 0; i < polygon.Length; i++)
                {
                    var p1 = polygon[i];
                    var p2 = polygon[(i + 1) % polygon.Length];
                    edges.Add(new Vector2(p2.X - p1.X, p2.Y - p1.Y));
                }
                return edges;
            }

            /// <summary>
            /// Returns [min, max] of the scalar projections; dividing by the axis length makes the
            /// values true distances along the axis direction.
            /// </summary>
            float[] ProjectPolygon(Vector2[] polygon, Vector2 axis)
            {
                float min = float.MaxValue;
                float max = float.MinValue;
                foreach (var point in polygon)
                {
                    // Project each point of the polygon onto the axis
                    float projection = (point.X * axis.X + point.Y * axis.Y) / axis.Length();
                    if (projection < min)
                        min = projection;
                    if (projection > max)
                        max = projection;
                }
                return new float[] { min, max };
            }

            /// <summary>
            /// Intervals [a0,a1] and [b0,b1] overlap unless one ends strictly before the other
            /// starts, so [0,2] and [2,5] overlap.
            /// </summary>
            bool Overlap(float[] proj1, float[] proj2)
            {
                return !(proj1[1] < proj2[0] || proj2[1] < proj1[0]);
            }

            /// <summary>
            /// Coarse pre-check: a merge walk over the two sorted occupancy arrays that returns
            /// true on the first shared cell key. For [1,4,9] and [2,4] it steps past 1 and 2 and
            /// stops at 4. If no cell is shared, no rectangle pair can overlap; an empty array on
            /// either side gives false.
            /// </summary>
            static bool CouldIntersect(EnvelopeQuads q1, EnvelopeQuads q2)
            {
                long[] arrayA = q1.occupancy;
                long[] arrayB = q2.occupancy;
                int i = 0, j = 0;

                while (i < arrayA.Length && j < arrayB.Length)
                {
                    if (arrayA[i] == arrayB[j])
                    {
                        return true;
                    }
                    else if (arrayA[i] < arrayB[j])
                    {
                        i++;
                    }
                    else
                    {
                        j++;
                    }
                }
                return false;
            }
            /// <summary>
            /// Draws each rectangle by connecting every corner to the next in array order, and the
            /// last back to the first, with the given colour.
            /// </summary>
            public void Visualize(VirtualPainter p, System.Drawing.Color color)
            {
                foreach (var rect in Rectangles)
                {
                    for (int i = 1; i <= rect.Corners.Length; i++)
                    {
                        p.DrawLine(color, rect.Corners[i - 1], rect.Corners[i % rect.Corners.Length], false,false, 1);
                    }
                }
            }
            /// <summary>
            /// Exact test between two segment envelopes. The grid pre-check rejects pairs with no
            /// shared cell; otherwise every rectangle of A is compared with every rectangle of B
            /// until one pair overlaps.
            /// </summary>
            public static bool IsIntersected(EnvelopeQuads quadsA, EnvelopeQuads quadsB)
            {
                if (!CouldIntersect(quadsA, quadsB))
                    return false;


                foreach (var rectA in quadsA.Rectangles)
                {
                    foreach (var rectB in quadsB.Rectangles)
                    {
                        if (Intersects(rectA, rectB))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }


        // --- old bitmap optimization-----

        [Obsolete]
        public class EnvBmp : IDisposable
        {
            /// <summary>
            /// Bitmap whose non-transparent pixels mark the footprint; occupancy holds one flag per
            /// pixel in row-major order, at index y * Width + x.
            /// </summary>
            public Bitmap bmp;
            public bool[] occupancy;
            /// <summary>
            /// Pose and shape are copied in the constructor, as in EnvelopeQuads.
            /// </summary>
            internal CarPose pose;
            internal CarShape shape;
            private int w;
            private int h;

            public EnvBmp(Bitmap bmp, CarPose cp, CarShape cs)
            {
                this.bmp = bmp;
                this.w = bmp.Width;
                this.h = bmp.Height;

                occupancy = ConvertToOccupancy(bmp);
                this.pose = new CarPose() { x = cp.x, y = cp.y, th = cp.th };
                this.shape = new CarShape() { cx = cs.cx, cy = cs.cy, lx = cs.lx, ly = cs.ly };
            }

            public int Width
            {
                get { return w; }
            }

            public int Height
            {
                get { return h; }
            }

            /// <summary>
            /// Reads the raw bitmap buffer row by row using the stride. It treats each pixel as
            /// four bytes and takes the byte at offset 3 as alpha, so it expects a 32-bit-per-pixel
            /// format. Any nonzero alpha marks the pixel as occupied.
            /// </summary>
            static unsafe bool[] ConvertToOccupancy(Bitmap bitmap)
            {
                BitmapData bit = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
                IntPtr ptr = bit.Scan0;
                int stride = bit.Stride;
                bool[] result = new bool[bitmap.Width * bitmap.Height];

                    byte* ptrP = (byte*)(void*)ptr;
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        for (int x = 0; x < bitmap.Width; x++)
                        {
                            int i = y * stride + x * 4;
                            result[y * bitmap.Width + x] = ptrP[i + 3] != 0; // Check the alpha channel
                        }
                    }

                // Unlocking releases the buffer obtained by LockBits; the pointer is not used
                // after this.
                bitmap.UnlockBits(bit);

                return result;
            }

            /// <summary>
            /// Lets an EnvBmp be passed where a Bitmap is expected by returning its bmp field.
            /// </summary>
            public static implicit operator Bitmap(EnvBmp envBmp)
            {
                return envBmp.bmp;
            }

            /// <summary>
            /// Only clears the bmp reference; Dispose is not called on the bitmap here.
            /// </summary>
            public void Dispose()
            {
                this.bmp = null;
            }
        }

   
        delegate void BasicDrawer(System.Drawing.PointF[] points);
        /// <summary>
        /// Receives the four world-space corners of one sampled footprint; DrawEnvelopes wraps them
        /// in a Rectangle with the segment colour.
        /// </summary>
        delegate void EnvelopeDrawer(System.Numerics.Vector2[] points);


        /// <summary>
        /// Vehicle pose in world units, with heading in degrees.
        /// </summary>
        public class CarPose
        {
            // Car's position and orientation
            public float x; // Position X
            public float y; // Position Y
            public float th; // Orientation in degrees

            /// <summary>
            /// Heading in radians; th = 90 gives about 1.5708.
            /// </summary>
            public float rad
            {
                get
                {
                    return (float)(th / 180f * Math.PI);
                }
            }
        }

        /// <summary>
        /// Footprint size and the offset between the pose point and the footprint centre;
        /// GetRectangleCorners places the centre at (-cx, -cy) in the car frame.
        /// </summary>
        public class CarShape
        {
            // Car's dimensions
            public float lx; // Length along the X-axis
            public float ly; // Length along the Y-axis

            // Car's center relative to its P2 position
            public float cx; // Center X offset
            public float cy; // Center Y offset


        }


		/// <summary>
		/// Plan being swept and the car program it belongs to; ProcessPlanEnvelope sets both before
		/// DrawEnvelopes runs.
		/// </summary>
		public SegmentPlan plan;
        public CarProgram cp;
        /// <summary>
        /// Car whose type supplies the envelopers; DrawEnvelopes sets it from plan.usingCar before
        /// InitEnvelopers reads it.
        /// </summary>
        private AbstractCar car;

        /// <summary>
        /// Per-thread count of rectangle pair tests made by Intersects; ProcessPlanEnvelope resets
        /// it and reports it in its timing message.
        /// </summary>
        [ThreadStatic]
        static int isec = 0;

        /// <summary>
        /// Working pose and shape for the sweep. DrawEnvelope moves the pose to each target and
        /// reshape calls change the shape, so each segment starts from the state the previous one
        /// left.
        /// </summary>
        private CarPose pose;
        private CarShape shape;


        /// <summary>
        /// Separating-axis test on two four-cornered rectangles. They overlap only if their
        /// projections overlap on all eight edge normals; the first axis with disjoint projections
        /// ends the test with false.
        /// </summary>
        public static bool Intersects(Rectangle r1, Rectangle r2)
        {
            isec++;

            foreach (var axis in r1.Axes)
            {
                if (!IsOverlapOnAxis(r1, r2, axis))
                    return false;
            }

            foreach (var axis in r2.Axes)
            {
                if (!IsOverlapOnAxis(r1, r2, axis))
                    return false;
            }

            return true;
        }

        static bool IsOverlapOnAxis(Rectangle r1, Rectangle r2, Vector2 axis)
        {
            GetProjection(r1.Corners, axis, out var min1, out var max1);
            GetProjection(r2.Corners, axis, out var min2, out var max2);

            // The comparison is inclusive, so rectangles that only touch along an edge are
            // reported as intersecting.
            return max1 >= min2 && max2 >= min1;
        }

        /// <summary>
        /// Projects every corner onto the axis with a dot product and keeps the extremes. The axis
        /// is not normalized, which does not matter because both rectangles share it.
        /// </summary>
        static void GetProjection(Vector2[] corners, Vector2 axis, out float min, out float max)
        {
            float dot = Vector2.Dot(corners[0], axis);
            min = max = dot;

            for (int i = 1; i < corners.Length; i++)
            {
                dot = Vector2.Dot(corners[i], axis);
                // A value cannot be both below min and above max, so else-if loses nothing.
                if (dot < min)
                    min = dot;
                else if (dot > max)
                    max = dot;
            }
        }


        /// <summary>
        /// Entry point for one plan. It sweeps the plan's envelopes starting from the pose and
        /// shape stored in the program's tags, checks them against every other car, and adds the
        /// end pose, end shape and envelopes back to the tags. Does nothing when envelopes are
        /// disabled in the configuration.
        /// </summary>
        public static void ProcessPlanEnvelope(CarProgram cp, SegmentPlan plan)
        {
            if (!Scene.conf.useEnvelope)
                return;

            var t0 = G.watch.ElapsedMilliseconds;
            var engine = new EnvelopEngine()
            {
                cp = cp,
                plan = plan
            };
            // DrawEnvelopes copies the tagged pose and shape, so the tag objects themselves are
            // not moved by the sweep.
            var (latestPose, latestShape, eqs) = engine.DrawEnvelopes(cp.cpTags.Get<CarPose>(), cp.cpTags.Get<CarShape>());

            // Reset after drawing, so the logged isec counts only the rectangle tests made during
            // the conflict check on this thread.
            isec = 0;
            TestEnvelopeConfliction(eqs, plan, cp.auxConflicts);

            Diagnosis.Post($"cp {cp.name}({cp.id}) process envelop for {G.watch.ElapsedMilliseconds - t0}ms, isec={isec}", "envelope-time", true);
            cp.cpTags.Add(latestPose);
            cp.cpTags.Add(latestShape);
            // The first segment's envelope is left out of the stored array; the rest are added in
            // segment order.
            cp.cpTags.AddArray(eqs.Skip(1).ToArray());
        }

        /// <summary>
        /// Records conflicts between this plan's segment envelopes and the reserved route of every
        /// other car. Each other car's envelope array is read as interleaved entries: site 0,
        /// transit 0→1, site 1, transit 1→2, and so on, so n reserved sites need 2n - 1 entries.
        /// Transit hits are recorded against the track linking the two sites, and site hits against
        /// the site itself.
        /// </summary>
        internal static void TestEnvelopeConfliction(EnvelopeQuads[] envelopes, SegmentPlan plan, TrafficControl.ForecastAuxConflicts auxConflicts)
        {
            // One envelope per plan segment is expected, so that envelopes[i] lines up with
            // plan.segments[i]; a mismatch is reported through D.Throw.
            if (envelopes.Length != plan.segments.Count)
                D.Throw($"Plan {plan.name} is testing invalid envelop arr, req len={plan.segments.Count}, get={envelopes.Length}", plan.usingCar);

            foreach (var car in SimpleLib.GetAllCars())
            {
                if (car == plan.usingCar)
                    continue;

                int[] allSites;
                EnvelopeQuads[] carEnvelopes;
                // The lock covers only the snapshot of the other car's sites and envelopes; the
                // intersection tests below run on these copies without holding it.
                lock (TrafficControl.syncTrafficSequence)
                {
                    // Reserved sites in order: held locks, then pending locks, then escape sites
                    // if any.
                    allSites = car.status.holdingLocks.Concat(car.status.pendingLocks).Concat(car.status.escape ?? Array.Empty<int>()).ToArray();
                    carEnvelopes = car.envelops.ToArray();

                    if (allSites.Length == 0)
                        continue;

                    // Consistency check for the interleaved layout; 3 sites call for at least 5
                    // envelopes. Arrays of zero or one entry are not checked here.
                    if (carEnvelopes.Length < allSites.Length * 2 - 1 && carEnvelopes.Length > 1)
                    {
                        D.Throw($"{car.name}({car.id}) envelope state wrong, " +
                            $"envelop has {carEnvelopes.Length} segments but holding+pending+escape has {allSites.Length} sites, ",
                            car);
                    }
                }
                for (int i = 0; i < plan.segments.Count; ++i)
                {
                    var seg = plan.segments[i];
                    // bi is the position in the other car's interleaved array. Trace: ai = 0 tests
                    // the site at 0 and leaves bi = 1; ai = 1 tests the transit at 1 and then the
                    // site at 2, leaving bi = 3. So site ai sits at 2ai and the transit before it
                    // at 2ai - 1.
                    for (int ai = 0, bi = 0; ai < allSites.Length; ++ai)
                    { // index a -> item index (i + ai*2)
                        if (ai > 0)
                        {
                            if (EnvelopEngine.EnvelopeQuads.IsIntersected(carEnvelopes[bi], envelopes[i]))
                            {
                                // Looks up the track id that connects the previous and current
                                // reserved sites; when GetTrack gives null for it, the id-based
                                // Add methods are used instead.
                                var tid = auxConflicts.GetVTrack(allSites[ai - 1], allSites[ai]);
                                var tp = SimpleLib.GetTrack(tid);
                                if (seg is Site s)
                                {
                                    if (tp != null)
                                    {
                                        // A plan site against another car's transit is recorded in
                                        // one direction only.
                                        auxConflicts.Add(tp, car, s);
                                    }
                                    else
                                    {
                                        auxConflicts.AddTrackSite(tid, car, s.id);
                                    }
                                }
                                else if (seg is Track t)
                                {
                                    if (tp != null) // both on static track
                                    {
                                        // Track-against-track hits are recorded in both
                                        // directions.
                                        auxConflicts.Add(tp, car, t);
                                        auxConflicts.Add(t, car, tp);
                                    }
                                    else
                                    {
                                        auxConflicts.AddTrackTrack(tid, car, t.id);
                                        auxConflicts.AddTrackTrack(t.id, car, tid);
                                    }
                                }
                            }
                            bi++;
                        }
                        // Site envelope of the other car, at index 2ai.
                        if (EnvelopEngine.EnvelopeQuads.IsIntersected(carEnvelopes[bi], envelopes[i]))
                        {
                            var site = SimpleLib.GetSite(allSites[ai]);
                            if (seg is Site s)
                            {
                                // Site-against-site hits are recorded both ways; a plan track
                                // against a reserved site is recorded one way only.
                                auxConflicts.Add(site, car, s);
                                auxConflicts.Add(s, car, site);
                            }
                            else if (seg is Track t)
                            {
                                auxConflicts.Add(t, car, site);
                            }
                        }
                        bi += 1;
                    }
                }
            }
        }

        /// <summary>
        /// Sweeps every plan segment in order from the given starting pose and shape, returning the
        /// final pose, the final shape and one EnvelopeQuads per segment. For each segment the
        /// envelopers are tried from highest priority down; each one that runs may add rectangles,
        /// and the loop stops at the first that returns true. After each segment it checks that the
        /// working pose ended within the configured range of that segment's stop site.
        /// </summary>
        public (CarPose, CarShape, EnvelopeQuads[]) DrawEnvelopes(CarPose latestPose, CarShape latestShape)
        {
            const string start = nameof(start);
            var t0 = Tic.ElapsedTicks();
            Tic.At(start);
            // These copies mean drawing moves only this engine's pose and shape, never the
            // caller's objects.
            pose = new CarPose { x = latestPose.x, y = latestPose.y, th = latestPose.th };
            shape = new CarShape() { cx = latestShape.cx, cy = latestShape.cy, lx = latestShape.lx, ly = latestShape.ly };

            this.car = plan.usingCar;
            var env = new EnvelopeQuads[plan.segments.Count];
            // Makes sure the scene carries a DeterministicEnvelopes tag.
            if (!Scene.currentScene.tags.Exist<DeterministicEnvelopes>())
            {
                Scene.currentScene.tags.Add(new DeterministicEnvelopes());
            }


            var siteEnveloper = new List<(SiteEnveloper, int)>();
            var trackEnveloper = new List<(TrackEnveloper, int)>();

            InitEnvelopers(siteEnveloper, trackEnveloper);
            // OrderByDescending is stable, so envelopers with equal priority keep their
            // registration order: attribute-based ones first, then nested definition classes.
            var siteEnvelopers = siteEnveloper.OrderByDescending(p => p.Item2).ToArray();
            var trackEnvelopers = trackEnveloper.OrderByDescending(p => p.Item2).ToArray();


            for (int i = 0; i < plan.segments.Count; i++)
            {
                var seg = plan.segments[i];

                // Each segment gets its own hue so its rectangles can be told apart when drawn.
                System.Drawing.Color color = GetColor(i);
                List<Rectangle> rects = new List<Rectangle>();

                if (seg is Site site)
                {
                    foreach (var enveloper in siteEnvelopers)
                    {
                        // The drawer wraps each sampled footprint in a Rectangle. Returning true
                        // means this segment is finished and lower-priority envelopers are
                        // skipped.
                        if (enveloper.Item1(site, i, (fs) =>
                        {
                            rects.Add(new Rectangle(fs, color));
                        }))
                            break;
                    }

                    // After a site is drawn the pose should be near that site unless the site has
                    // a "nop" field; a larger gap is reported through D.Throw.
                    if (LessMath.dist(pose.x, pose.y, site.x, site.y) > Scene.conf.envelopDrawRange && !site.fields.ContainsKey("nop"))
                    {
                        D.Throw($"Suspicious envelope draw on site {site.id}({i}-th seg) , current pose at {pose.x}, {pose.y}, " +
                            $"distance={LessMath.dist(pose.x, pose.y, site.x, site.y):.0}>{Scene.conf.envelopDrawRange:.0}", null);
                    }
                }
                else if (seg is Track track)
                {
                    // A track segment must sit between two site segments: the cast fails if a
                    // neighbour is not a Site, and indexing fails if the track is first or last in
                    // the plan.
                    var src = (Site)plan.segments[i - 1];
                    var dst = (Site)plan.segments[i + 1];

                    foreach (var enveloper in trackEnvelopers)
                    {
                        if (enveloper.Item1(track, src, dst, i, (fs) =>
                        {
                            rects.Add(new Rectangle(fs, color));
                        }))
                            break;
                    }
                    // For a track, the pose is checked against the destination site that follows
                    // it.
                    if (LessMath.dist(pose.x, pose.y, dst.x,dst.y) > Scene.conf.envelopDrawRange && !dst.fields.ContainsKey("nop"))
                    {
                        D.Throw($"Suspicious envelope draw for track {track.id}({i}-th seg) stopping on {dst.id}, " +
                            $"current pose at {pose.x}, {pose.y}, " +
                            $"distance={LessMath.dist(pose.x, pose.y, dst.x, dst.y):.0}>{Scene.conf.envelopDrawRange:.0}", null);
                    }
                }
                else
                {
                    throw new Exception("unsupported segment type " + seg.GetType().FullName);
                }

                // The quads copy the pose and shape as they stand at the end of this segment.
                env[i] = new EnvelopeQuads(rects.ToArray(), pose,shape);
            }

            Diagnosis.Post(string.Format("Envelop draw for {0} segments takes:{1}ms", plan.segments.Count, Tic.MillisSpan(Tic.ElapsedTicks() - t0)), "envelope-draw", false);
            return (pose, shape, env);
        }

        /// <summary>
        /// Collects both kinds of enveloper for the car's type. Attribute-based ones run a script
        /// through SiteEnvelope or TrackEnvelope. Nested classes deriving from
        /// SiteEnvelopeDefinition&lt;&gt; or TrackEnvelopeDefinition&lt;&gt; are created once here
        /// and reused for every segment, with their public fields set by reflection before each
        /// call. Each entry carries its priority for sorting.
        /// </summary>
        private void InitEnvelopers(List<(SiteEnveloper, int)> siteEnvelopers, List<(TrackEnveloper, int)> trackEnvelopers)
        {

            foreach (var att in car.GetType().GetCustomAttributes<SiteEnvelopeAttribute>().OrderByDescending(p => p.priority))
            {
                // The lambda reads the pose and shape fields at call time, so it passes the live
                // working objects.
                siteEnvelopers.Add((new SiteEnveloper((site, i, d) => { return SiteEnvelope(site, i, att, d, pose, shape); }), att.priority));
            }
            foreach (var att in car.GetType().GetCustomAttributes<TrackEnvelopeAttribute>().OrderByDescending(p => p.priority))
            {
                trackEnvelopers.Add((new TrackEnveloper((track, src, dst, i, d) => { return TrackEnvelope(track, src, dst, i, att, d, pose, shape); }), att.priority));
            }


            foreach (var cla in car.GetType().GetNestedTypesIncludingBase().Where(p => p.InheritsFromSomeGeneric(typeof(SiteEnvelopeDefinition<>))))
            {
                // Requires a public parameterless constructor; one instance per DrawEnvelopes call
                // is shared across all site segments.
                var ins = (Enveloper)Activator.CreateInstance(cla);
                // The definition class must expose public fields named site and usingCar; both are
                // set before each call to RunEnveloper.
                var fSite = ins.GetType().GetField("site");
                var fUCar = ins.GetType().GetField("usingCar");
                siteEnvelopers.Add((new SiteEnveloper((site, i, drawer) =>
                {
                    fUCar.SetValue(ins, car);
                    fSite.SetValue(ins, site);
                    return RunEnveloper(ins, drawer, i);
                })
                    , ins.priority
                 ));
            }


            foreach (var cla in car.GetType().GetNestedTypesIncludingBase().Where(p => p.InheritsFromSomeGeneric(typeof(TrackEnvelopeDefinition<>))))
            {
                var ins = (Enveloper)Activator.CreateInstance(cla);

                // Same pattern for tracks, using the src, dst, track and usingCar fields.
                var fSrc = ins.GetType().GetField("src");
                var fDst = ins.GetType().GetField("dst");
                var fTrack = ins.GetType().GetField("track");
                var fUCar = ins.GetType().GetField("usingCar");
                trackEnvelopers.Add((new TrackEnveloper((track, src, dst, i, drawer) =>
                {
                    fUCar.SetValue(ins, car);
                    fSrc.SetValue(ins, src);
                    fDst.SetValue(ins, dst);
                    fTrack.SetValue(ins, track);
                    return RunEnveloper(ins, drawer, i);
                })
                    , ins.priority
                 ));
            }
        }

        public static bool Test(Site siteA, AbstractCar carA, Site siteB, AbstractCar carB)
        {

            return false;
        }

        // Transform car's local coordinates to global coordinates
        public static Vector2[] GetRectangleCorners(
    float carX, float carY, float carTh, CarShape shape)
        {
            // Define car's center-relative offsets using lx and ly
            var tCorners = new[]
            {
        // Front-right corner
        Tuple.Create(
            -shape.cx + shape.lx / 2, // x
            -shape.cy + shape.ly / 2, // y
            0f                        // No specific orientation for each corner
        ),
        // Front-left corner
        Tuple.Create(
            -shape.cx - shape.lx / 2, // x
            -shape.cy + shape.ly / 2, // y
            0f                        // No specific orientation for each corner
        ),
        // Rear-right corner
        Tuple.Create(
            -shape.cx + shape.lx / 2, // x
            -shape.cy - shape.ly / 2, // y
            0f                        // No specific orientation for each corner
        ),
        // Rear-left corner
        Tuple.Create(
            -shape.cx - shape.lx / 2, // x
            -shape.cy - shape.ly / 2, // y
            0f                        // No specific orientation for each corner
        )
    };
            
            // Transform each corner to global coordinates
            var tran = tCorners.Select(tCorner => LessMath.Transform2D(Tuple.Create(carX, carY, carTh), tCorner)).ToArray();
            // Reorders the corners to front-right, front-left, rear-left, rear-right so they run
            // around the outline, which the Rectangle edge and axis computation relies on.
            return new[] { new Vector2(tran[0].Item1, tran[0].Item2), new Vector2(tran[1].Item1, tran[1].Item2), new Vector2(tran[3].Item1, tran[3].Item2),  new Vector2(tran[2].Item1, tran[2].Item2) };
        }

        /// <summary>
        /// Gift-wrapping hull. It starts at the leftmost point and repeatedly picks the next point,
        /// judged by Orientation, until it comes back to the start. Lists of three or fewer points
        /// are returned unchanged.
        /// </summary>
        static PointF[] CalculateConvexHull(List<PointF> points)
        {
            // Ensure at least three points to form a polygon
            if (points.Count <= 3)
                return points.ToArray();

            // The hull cannot have more vertices than there are input points; Array.Resize trims
            // the unused slots.
            PointF[] hull = new PointF[points.Count + 1];
            int k = 0;

            // Find the leftmost point
            int l = 0;
            for (int i = 1; i < points.Count; i++)
                if (points[i].X < points[l].X)
                    l = i;

            int p = l, q;
            do
            {
                hull[k] = points[p];
                k++;

                // Starts with the next point by index, then replaces it with any point i for which
                // Orientation(p, i, q) is negative; collinear candidates, which give 0, do not
                // replace it.
                q = (p + 1) % points.Count;
                for (int i = 0; i < points.Count; i++)
                {
                    if (Orientation(points[p], points[i], points[q]) < 0)
                        q = i;
                }
                p = q;
            } while (p != l); // While we don't come to the first point

            Array.Resize(ref hull, k);
            return hull;
        }

        // To find orientation of ordered triplet (p, q, r).
        // The function returns following values
        // 0 --> p, q and r are collinear
        // 1 --> Clockwise
        // -1 --> Counterclockwise
        static int Orientation(PointF p, PointF q, PointF r)
        {
            // Cross product of (q - p) and (r - q), with the sign flipped; p=(0,0), q=(1,0),
            // r=(1,1) gives val = -1, a counterclockwise turn.
            float val = (q.Y - p.Y) * (r.X - q.X) - (q.X - p.X) * (r.Y - q.Y);
            if (val == 0) return 0; // collinear
            return (val > 0) ? 1 : -1;
        }

        // Interpolate between two points
        static PointF Interpolate(PointF a, PointF b, float t)
        {
            return new PointF(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        }

        /// <summary>
        /// Adds the fraction t of LessMath.thDiff(b, a) to a, so t = 0 gives a and t = 1 gives a
        /// plus that whole difference.
        /// </summary>
        static float InterpolateTh(float a, float b, float t)
        {
            return a + LessMath.thDiff(b, a) * t;
        }

        // Draw the envelope along with the intermediate states
        private void DrawEnvelope(PointF dst, float th, EnvelopeDrawer draw, bool stay = false, bool skipDraw = false)
        {
            // Samples the move from the working pose to (dst, th), emits one footprint per sample,
            // and then sets the working pose to the target. skipDraw only moves the pose; stay
            // emits a single footprint at the current pose.
            if (!skipDraw)
            {
                PointF pA = new PointF(pose.x, pose.y);
                float distance = (float)LessMath.dist(pA.X, pA.Y, dst.X, dst.Y);
                float thetaDiff = Math.Abs(LessMath.thDiff(th, pose.th));

                // The step count is the larger of the distance and angle step counts. Example:
                // distance 2500 with interval 1000 gives 3 and a 90-degree turn with interval 10
                // gives 9, so 10 samples (j = 0..9) are drawn.
                int nDist = (int)Math.Ceiling(distance / Scene.conf.EnvelopeDistanceInterval);
                int nTheta = (int)Math.Ceiling(thetaDiff / Scene.conf.EnvelopeAngleInterval);
                for (int i = Math.Max(nDist, nTheta), j = 0; j <= i; ++j)
                {
                    // Position and heading fractions are clamped separately, so in that example
                    // the position reaches its target at j = 3 while the heading keeps turning
                    // until j = 9. A zero distance or zero turn uses fraction 1.
                    float fd = distance > 0 ? Math.Min(distance, j * Scene.conf.EnvelopeDistanceInterval) / distance : 1;
                    float fth = thetaDiff > 0 ? Math.Min(thetaDiff, j * Scene.conf.EnvelopeAngleInterval) / thetaDiff : 1;


                    PointF interpolated = Interpolate(pA, dst, fd);
                    var thT = InterpolateTh(pose.th, th, fth);

                    Vector2[] rectangleCorners = GetRectangleCorners(interpolated.X, interpolated.Y, thT, shape);

                    draw(rectangleCorners);
                    // With stay, only the j = 0 sample is emitted; since dst is the current pose
                    // in that case, it is the footprint where the car stands.
                    if (stay)
                        break;
                }
            }
            // The pose is updated even when drawing is skipped, so later moves and relativeTo
            // calls start from here.
            pose.x = dst.X;
            pose.y = dst.Y;
            pose.th = th;
        }

        /// <summary>
        /// Hue advances 5.3 degrees per segment modulo 360 (segment 10 gets hue 53), at full
        /// saturation and half lightness.
        /// </summary>
        public System.Drawing.Color GetColor(int i)
        {
            var h = (5.3 * i) % 360;
            return ColorFromHSL((int)h, 1.0, 0.5);
        }

        /// <summary>
        /// Standard HSL-to-RGB conversion using chroma c and the 60-degree band the hue falls in.
        /// With lightness 0.5 and saturation 1, c = 1 and m = 0, so one channel is 255, one is 0,
        /// and the third follows the hue within its band.
        /// </summary>
        private System.Drawing.Color ColorFromHSL(double hue, double saturation, double lightness)
        {
            double c = (1 - Math.Abs(2 * lightness - 1)) * saturation;
            double x = hue / 60.0;
            double xSubModFactorAbs = c * (1 - Math.Abs(x % 2.0 - 1.0));
            double r, g, b;

            if (hue < 60.0)
            {
                r = c;
                g = xSubModFactorAbs;
                b = 0.0;
            }
            else if (hue < 120.0)
            {
                r = xSubModFactorAbs;
                g = c;
                b = 0.0;
            }
            else if (hue < 180.0)
            {
                r = 0.0;
                g = c;
                b = xSubModFactorAbs;
            }
            else if (hue < 240.0)
            {
                r = 0.0;
                g = xSubModFactorAbs;
                b = c;
            }
            else if (hue < 300.0)
            {
                r = xSubModFactorAbs;
                g = 0.0;
                b = c;
            }
            else
            {
                r = c;
                g = 0.0;
                b = xSubModFactorAbs;
            }

            double m = lightness - 0.5 * c;
            int red = (int)((r + m) * 255);
            int green = (int)((g + m) * 255);
            int blue = (int)((b + m) * 255);

            return System.Drawing.Color.FromArgb(red, green, blue);
        }

        /// <summary>
        /// Builds the dictionary a script sees for a site: the site's fields converted by fType,
        /// plus x, y and id. When the using car has a useAlternate field, the coordinates may come
        /// from another site while id and fields stay the site's own.
        /// </summary>
        private Dictionary<string, object> genSiteBag(Site site, Type fType)
        {
            Site rsite = site;
            if (plan.usingCar.fields.ContainsKey("useAlternate"))
            {
                // Example: useAlternate = "2" selects the key alternate_2; a non-numeric value
                // keeps the plain key alternate.
                string al = "alternate";
                if (int.TryParse(plan.usingCar.fields["useAlternate"], out var alId))
                    al = $"alternate_{alId}";
                if (site.fields.ContainsKey(al))
                    rsite = SimpleLib.GetSite(int.Parse(site.fields[al]));

                // This is checked after the plain key, so an "_site" entry wins when both exist.
                // int.Parse throws if either value is not an integer.
                if (site.fields.ContainsKey(al + "_site"))
                    rsite = SimpleLib.GetSite(int.Parse(site.fields[al + "_site"]));
            }

            var r = fType == null ? new Dictionary<string, object>() :
                         StringDictConvert.ConvertToDict(site.fields, fType);
            r["x"] = rsite.x;
            r["y"] = rsite.y;
            r["id"] = site.id;
            return r;
        }

        /// <summary>
        /// Plan data for scripts: the converted plan fields plus the segment count, the current
        /// index, and the ids of the first and last segments.
        /// </summary>
        private Dictionary<string, object> genPlanBag(Type fType, int i)
        {
            var r = fType == null ? new Dictionary<string, object>() : StringDictConvert.ConvertToDict(plan.fields, fType);
            r["segN"] = plan.segments.Count;
            r["curSeg"] = i;
            r["src"] = plan.segments.First().id;
            r["dst"] = plan.segments.Last().id;

            return r;
        }
        /// <summary>
        /// Car data for scripts: the converted car fields and id, then every public field of the
        /// car object read by reflection. Those are written last, so a public field with the same
        /// name as a converted field or id replaces it.
        /// </summary>
        private Dictionary<string, object> genCarBag(Type fType, int id)
        {
            var car = SimpleLib.GetCar(id);
            var r = fType == null ? new Dictionary<string, object>() : StringDictConvert.ConvertToDict(car.fields, fType);
            r["id"] = id;
		    foreach (var c in car.GetType().GetFields())
            {
                r[c.Name] = c.GetValue(car);
            }
            return r;
        }

        private Dictionary<string, object> genTrackBag(Track track, Type fType)
        {
            var r = fType == null ? new Dictionary<string, object>() : StringDictConvert.ConvertToDict(track.fields, fType);
            r["id"] = track.id;
            return r;
        }

        /// <summary>
        /// Binds the script API for one segment into the engine. Motion calls go through
        /// DrawEnvelope with the given drawer. initPose and initShape are the engine's live pose
        /// and shape objects, so relativeTo and stay act from wherever the last call left the car,
        /// and reshape changes the footprint for the rest of the sweep.
        /// </summary>
        private void SetDrawingEngine(TopazEngine engine, EnvelopeDrawer fill, CarPose initPose, CarShape initShape, EnvelopeAttribute settings, int i)
        {

            engine.SetValue("absoluteTo", (Action<float, float, float>)((x, y, th) =>
            {
                DrawEnvelope(new PointF(x, y), th, fill, false, false);
            }
            ));
            engine.SetValue("relativeTo", (Action<float, float, float>)((x, y, th) =>
            {
                // Composes the offset (x, y, th) with the current pose through
                // LessMath.Transform2D, treating the offset as relative to that pose.
                var sum = LessMath.Transform2D(Tuple.Create(initPose.x, initPose.y, initPose.th), Tuple.Create(x, y, th));
                DrawEnvelope(new PointF(sum.Item1, sum.Item2), sum.Item3, fill, false, false);
            }
            ));

            engine.SetValue("stay", (Action)(() =>
            {
                DrawEnvelope(new PointF(initPose.x, initPose.y), initPose.th, fill, true, false);
            }
            ));
            engine.SetValue("reshape", (Action<float, float, float, float>)((lx, ly, cx, cy) =>
            {
                initShape.lx = lx;
                initShape.ly = ly;
                initShape.cx = cx;
                initShape.cy = cy;
            }));
            // Heading in degrees from one bag's x, y to another's; from (0,0) to (0,10) gives 90.
            // The casts require x and y to be stored as float.
            float dir(Dictionary<string, object> src, Dictionary<string, object> dst)
            {
                return (float)(Math.Atan2((float)dst["y"] - (float)src["y"], (float)dst["x"] - (float)src["x"]) / Math.PI * 180);
            }

            engine.SetValue("dir", (Func<Dictionary<string, object>, Dictionary<string, object>, float>)dir
            );


            engine.SetValue("interpolateAngle",(Func<float,float,float,float>)InterpolateTh);
			
            engine.SetValue("clamp", (Func<double, double, double, double>)LessMath.clamp);
            engine.SetValue("dist", (Func<double, double, double, double, double>)LessMath.dist);
           

            engine.SetValue("usingCar", genCarBag(settings.carFields, plan.usingCar.id));
            engine.SetValue("pose", initPose);
            engine.SetValue("shape", initShape);
            engine.SetValue("plan", genPlanBag(settings.planFields, i));
            engine.SetValue("getSite", (Func<int, Dictionary<string, object>>)((p) => genSiteBag(SimpleLib.GetSite(p), settings.siteFields)));
            engine.SetValue("getTrack", (Func<int, Dictionary<string, object>>)((p) => genTrackBag(SimpleLib.GetTrack(p), settings.trackFields)));

            // Returns the bag for segment p, or null when p is outside the plan.
            engine.SetValue("getSegment", (Func<int, Dictionary<string, object>>)((p) =>
            {
                if (p >= 0 && p < plan.segments.Count)
                {
                    var pt = plan.segments[p];
                    if (pt is Site s)
                        return genSiteBag(s, settings.siteFields);
                    else if (pt is Track t2)
                        return genTrackBag(t2, settings.trackFields);
                    else throw new Exception("segment id is " + plan.segments[p].GetType().Name + "?");
                }
                else
                    return null;
            }));

            // prev and next are null at the first and last segment; a neighbour that is not a Site
            // is cast to Track.
            engine.SetValue("prev", i == 0 ? null :
                                    plan.segments[i - 1] is Site s0 ? genSiteBag(s0, settings.siteFields) :
                                    genTrackBag((Track)plan.segments[i - 1], settings.trackFields)
                                    );
            engine.SetValue("next", i == plan.segments.Count - 1 ? null :
                        plan.segments[i + 1] is Site s1 ? genSiteBag(s1, settings.siteFields) :
                        genTrackBag((Track)plan.segments[i + 1], settings.trackFields)
                        );
            engine.SetValue("log", (Action<object>)Console.WriteLine);

        }


        /// <summary>
        /// Runs an attribute-based site script in a fresh engine, so no script state carries over
        /// between segments.
        /// </summary>
        private bool SiteEnvelope(Site site, int i, EnvelopeAttribute settings, EnvelopeDrawer drawer, CarPose initPose, CarShape initShape)
        {
            var engine = new TopazEngine();
            SetDrawingEngine(engine, drawer, initPose, initShape, settings, i);
            engine.SetValue("site", genSiteBag(site, settings.siteFields));

            return RunPrompt(engine, settings);
        }

        /// <summary>
        /// Track variant that also exposes the source site, the destination site and the track.
        /// </summary>
        private bool TrackEnvelope(Track track, Site src, Site dst, int i, EnvelopeAttribute settings, EnvelopeDrawer drawer, CarPose initPose, CarShape initShape)
        {
            var engine = new TopazEngine();
            SetDrawingEngine(engine, drawer, initPose, initShape, settings, i);
            engine.SetValue("src", genSiteBag(src, settings.siteFields));
            engine.SetValue("dst", genSiteBag(dst, settings.siteFields));
            engine.SetValue("track", genTrackBag(track, settings.trackFields));

            return RunPrompt(engine, settings);
        }

        /// <summary>
        /// Evaluates useVerb first, which must yield a bool or an exception is raised. If it is
        /// false, nothing is drawn and the caller moves on to the next enveloper. Otherwise the
        /// prompt script runs and draws through the bound functions, and blockVerb, which must also
        /// be a bool, decides whether lower-priority envelopers are skipped.
        /// </summary>
        private bool RunPrompt(TopazEngine engine, EnvelopeAttribute settings)
        {
            object r;
            try
            {
                r = engine.ExecuteExpression(settings.useVerb);
                if (!(r is bool))
                    throw new Exception($"Verb:{settings.useVerb} = {r}, is not a bool");
            }
            catch (Exception ex)
            {
                Console.WriteLine("verb " + settings.useVerb + " evaluate error, ex=" + ExceptionFormatter.FormatEx(ex));
                throw;
            }
            if (!(bool)r)
                return false;

            try
            {
                Console.WriteLine("Executing drawing prompt:" + settings.prompt);
                engine.ExecuteScript(settings.prompt);
            }
            catch (Exception ex)
            {
                Console.WriteLine("envelop prompt: \r\n " + settings.prompt + " \r\n ... evaluate error, ex=" + ExceptionFormatter.FormatEx(ex));
                throw ex;
            }
            return (bool)engine.ExecuteExpression(settings.blockVerb);

        }


        /// <summary>
        /// Runs a coded enveloper for segment si. It receives the plan and the index, and only when
        /// Use() returns true does it get the pose, shape and motion callbacks, run Prompt and let
        /// Block decide whether to stop. When Use() is false nothing is drawn and false is
        /// returned.
        /// </summary>
        private bool RunEnveloper(Enveloper env, EnvelopeDrawer drawer, int si)
        {
            env.plan = plan;
            env.curSeg = si;
            if (env.Use())
            {
                // These are references to the working objects, so the enveloper sees the pose
                // changes made by its own motion calls.
                env.pose = this.pose;
                env.shape = this.shape;
                env.absoluteTo = (x, y, th) =>
                {
                    DrawEnvelope(new PointF((float)x, (float)y), (float)th, drawer, false, env.SkipDraw);
                };
                // relativeTo reads the working pose at call time, so each move chains from the
                // previous one.
                env.relativeTo = (x, y, th) =>
                {
                    var sum = LessMath.Transform2D(Tuple.Create(pose.x, pose.y, pose.th), Tuple.Create((float)x, (float)y, (float)th));
                    DrawEnvelope(new PointF(sum.Item1, sum.Item2), sum.Item3, drawer, false, env.SkipDraw);
                };
                env.stay = () =>
                {
                    DrawEnvelope(new PointF(pose.x, pose.y), pose.th, drawer, true, env.SkipDraw);
                };
                env.reshape = (lx, ly, cx, cy) =>
                {
                    shape.lx = lx;
                    shape.ly = ly;
                    shape.cx = cx;
                    shape.cy = cy;
                };

                env.Prompt();
                return env.Block();
            }
            return false;
        }

		/// <summary>
		/// Returns true to end the search for this segment; the drawer receives each footprint
		/// produced.
		/// </summary>
		delegate bool SiteEnveloper(Site site, int i, EnvelopeDrawer d);
        delegate bool TrackEnveloper(Track track, Site src, Site dst, int i, EnvelopeDrawer d);
        /// <summary>
        /// Empty marker class; DrawEnvelopes adds one to the scene tags when none is present.
        /// </summary>
        internal class DeterministicEnvelopes
        {
        }
    }
}
