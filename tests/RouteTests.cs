/*
 * Tests route search and compilation on small scenes built through SceneFixture. FindRoute picks
 * the cheapest site-track-site sequence and stores it in segments. Compile then turns each segment
 * into one script line, where site coders taken from fields, coder attributes and coder sets
 * decide by priority what code a site gets. Other tests reach the non-public Cut heuristic through
 * reflection to check how it bounds the routes kept per site. The last test removes and re-adds
 * heuristics to see routes go unpriced. Each test first rebuilds the shared static scene, so the
 * tests depend on running one at a time.
 */
using System;
using System.Linq;
using LessokajiWeaverUtilities.Utilities.MaxValueKeeper;
using SimpleCore.Compiler;
using SimpleCore.Simulation;
using Xunit;

namespace SimpleCore.Tests
{
    /// <summary>A car type whose own site coder outranks the ones it inherits.</summary>
    [TemplateSiteCoderSettings(priority = 200, useVerb = "dst.id==2", templateString = "/*first ${dst.id}*/")]
    public class MarkingCar : SimulatedCar { }

    public class RouteTests
    {
        [Fact]
        public void FindRoute_TakesTheCheapestRoute_AndFailsWhereNoTrackLeads()
        {
            // S1 - S2 - S3 direct (8000) against a detour S1 - S6 - S3; S7 has no track.
            SceneFixture.Build(
                new[] { (1, 0f, 0f), (2, 4000f, 0f), (3, 8000f, 0f), (6, 4000f, 9000f), (7, 0f, 20000f) },
                new[] { (11, 1, 2), (12, 2, 3), (15, 1, 6), (16, 6, 3) });
            var car = SceneFixture.Car(101, 1);
            var plan = new SegmentPlan { usingCar = car };
            // The asserted price of 8000 equals the two straight legs, 4000 + 4000. Each leg of
            // the detour through S6 at (4000,9000) is about 9849 long, so the search must return
            // the direct sequence of alternating sites and tracks.
            var price = plan.FindRoute(SimpleLib.GetSite(1), SimpleLib.GetSite(3));
            Assert.Equal(new[] { 1, 11, 2, 12, 3 }, plan.segments.Select(s => s.id));
            Assert.Equal(8000, price, 1);

            // S7 has no track at all, so Plan, which calls FindRoute, has nothing to expand and
            // throws RouteNotFoundException.
            Assert.Throws<SegmentPlan.RouteNotFoundException>(() => SceneFixture.Plan(car, 1, 7));
        }

        [Fact]
        public void Compile_CodesTracksWithTheTemplateAndSitesWithProgramCoders()
        {
            SceneFixture.Cross();
            SimpleLib.GetSite(2).fields["codePass_11_to_12"] = "pass()";
            var car = SceneFixture.Car(101, 1);
            // With forecast: false the program is left in the Programming state. The last traffic
            // test shows such a program cannot be queued.
            var program = SceneFixture.Plan(car, 1, 3).Compile("p", forecast: false);
            // The script has one line per segment, joined by \r\n. The end sites S1 and S3 give
            // empty lines. Each track gives a Go with the start x, y and site, the end x, y and
            // site, and the track id. At S2 the line is Wait plus pass(), taken from the
            // codePass_11_to_12 field.
            Assert.Equal(new[] { "", "agv.Go(0,0,1,4000,0,2,11,-1);", "agv.Wait();pass();", "agv.Go(4000,0,2,8000,0,3,12,-1);", "" },
                program.script.Split("\r\n"));
            Assert.Equal(CarProgram.StatusEnum.Programming, program.status.state);
        }

        [Fact]
        public void Compile_CodesASiteAtItsAlternate_WhenTheCarUsesAlternates()
        {
            SceneFixture.Cross();
            // S3 is coded at S4's coordinates; its id stays.
            SimpleLib.GetSite(3).fields["alternate_1_site"] = "4";
            var car = SceneFixture.Car(101, 1);
            // useAlternate on the car turns on the alternate lookup. The Go for track 12 then ends
            // at S4's (4000,4000) while still naming site 3.
            car.fields["useAlternate"] = "1";
            var lines = SceneFixture.Plan(car, 1, 3).Compile("p", forecast: false).script.Split("\r\n");
            Assert.Equal("agv.Go(4000,0,2,4000,4000,3,12,-1);", lines[3]);
        }

        [Fact]
        public void Coders_RunByPriority_AndABlockingCoderStopsTheRest()
        {
            SceneFixture.Cross();
            var s2 = SimpleLib.GetSite(2);
            // codeQueue (priority 100) blocks, so the pass coder (priority 10) is not reached.
            s2.fields["codeQueue"] = "q()";
            s2.fields["codePass_11_to_12"] = "pass()";
            // A nop track blocks the default Go template below it.
            SimpleLib.GetTrack(12).fields["nop"] = "true";
            // The attribute on MarkingCar adds a priority-200 template coder that applies only
            // when dst.id is 2. It runs before codeQueue and prepends its text without blocking
            // it.
            var car = new MarkingCar { id = 102, name = "marking" };
            SimpleLib.SetCar(car);
            car.TrafficReset(SimpleLib.GetSite(1));
            var lines = SceneFixture.Plan(car, 1, 3).Compile("p", forecast: false).script.Split("\r\n");
            // lines[2] is S2: the marker comes first, then the queue coder's wrapper around q().
            // pass() is missing because codeQueue blocked the lower-priority coder.
            Assert.Equal("/*first 2*/agv.Queue(()=>{},()=>{q()});", lines[2]);
            // Track 12 is coded as Nop with its two site ids and its own id instead of a Go.
            Assert.Equal("agv.Nop(2,3,12);", lines[3]);
        }

        [Fact]
        public void CoderSet_AddsItsMethodsAsCoders()
        {
            SceneFixture.Cross();
            var car = SceneFixture.Car(101, 1);
            var plan = SceneFixture.Plan(car, 1, 3);
            // SetCoderSet registers EndMarker's CoderMethod as an extra coder for this plan before
            // Compile runs.
            plan.SetCoderSet(typeof(EndMarker));
            var lines = plan.Compile("p", forecast: false).script.Split("\r\n");
            // lines[4] is the final site S3, which would otherwise be an empty line.
            Assert.Equal("end(3);", lines[4]);
        }

        /// <summary>
        /// A coder set with one coder that writes end(id) for the last segment. plan is the field
        /// it uses to reach the plan being compiled.
        /// </summary>
        public class EndMarker : CoderSet
        {
            [CoderMethod(priority = 1)]
            public bool Mark(PropType.Site site, int i)
            {
                // Only the last index is handled here; returning false everywhere else leaves
                // those sites to the other coders.
                if (i != plan.segments.Count - 1) return false;
                plan.codeArr[i] = $"end({site.id});";
                return true;
            }
        }

        [Fact]
        public void DestinationOnAnotherCarsRoute_IsRefused_WhenIgnoreTargetsNameOnlyOtherCars()
        {
            SceneFixture.Cross();
            // Car 102 holds S4 and will leave it for S5.
            var b = SceneFixture.Car(102, 4);
            // Compiling with a forecast reserves car 102's route S4-S2-S5 before car 101's plan is
            // searched.
            SceneFixture.Compile(b, 5);
            var plan = new SegmentPlan { usingCar = SceneFixture.Car(101, 1) };
            // The attribute names only car 999, so car 102 is not ignored, and its route over S4
            // makes S4 refused as a destination.
            plan.attributes.Add(new[] { (carId: 999, holdId: 0) });
            Assert.Throws<BasicHeuristics.DestinationOnRouteException>(() => plan.FindRoute(SimpleLib.GetSite(1), SimpleLib.GetSite(4)));
        }

        [Fact]
        public void CutHeuristic_KeepsTheFiveLargest_AndDropsARepeatedCutEdgeWithoutCountingIt()
        {
            // Cut is not public, so the type, its nested Min5 keeper and its CutOp method are
            // reached through reflection.
            var cutType = typeof(BasicHeuristics).Assembly.GetType("SimpleCore.Compiler.CoreHeuristics.Cut");
            var keeper = (IMaxKeeper<float>)Activator.CreateInstance(cutType.GetNestedType("Min5"));
            // Feeding 9,1,2,3,4,10,5,6 must leave the five largest values, 4,5,6,9,10, so 1, 2 and
            // 3 get pushed out.
            foreach (var v in new float[] { 9, 1, 2, 3, 4, 10, 5, 6 })
                keeper.Add(v);
            Assert.Equal(new float[] { 4, 5, 6, 9, 10 }, keeper.GetArray().OrderBy(v => v));

            // A cap of two kept routes per site is what the final assertion counts against.
            Scene.conf = new Config { Search_MaxKeepResult = 2 };
            var cut = Activator.CreateInstance(cutType);
            bool Keep(SegmentPlan.SearchStat stat) => (bool)cutType.GetMethod("CutOp").Invoke(cut, new object[] { stat });
            SegmentPlan.SearchStat Step(SegmentPlan.SearchStat previous, PropType.Site site, double price, params int[] sequence) =>
                new SegmentPlan.SearchStat { previous = previous, CurrentSite = site, price = price, sequence = sequence };
            var s1 = new PropType.Site { id = 1 };
            var s2 = new PropType.Site { id = 2 };
            s1.fields["cut"] = "";
            // Each search step lists the site ids from the root site 10 in sequence; only S1
            // carries the cut field.
            var root = Step(null, new PropType.Site { id = 10 }, 0, 10);
            var atCut = Step(root, s1, 0, 10, 1);
            Assert.True(Keep(atCut));
            // The first route over the edge S1 -> S2 takes it, and a second one is dropped.
            Assert.True(Keep(Step(atCut, s2, 10, 10, 4, 1, 2)));
            // This second route over the 1,2 edge into S2, at price 20, is refused.
            Assert.False(Keep(Step(atCut, s2, 20, 10, 1, 2)));
            // The dropped route was not counted, so S2 is still below its cap of two routes.
            Assert.True(Keep(Step(Step(root, new PropType.Site { id = 4 }, 0, 10, 4), s2, 15, 10, 1, 4, 2)));
        }

        [Fact]
        public void Heuristics_RemovedByAssembly_LeaveRoutesUnpriced()
        {
            SceneFixture.Cross();
            var car = SceneFixture.Car(101, 1);
            var asm = typeof(BasicHeuristics).Assembly;
            // Strips the heuristics defined in the core assembly and returns how many were
            // removed; BasicHeuristics and Cut account for the expected two.
            var removed = SimpleLib.RemoveHeuristicsByAssembly(asm);
            try
            {
                Assert.True(removed >= 2);
                var plan = new SegmentPlan { usingCar = car };
                // With no heuristics left, the route is still found but priced 0.
                Assert.Equal(0, plan.FindRoute(SimpleLib.GetSite(1), SimpleLib.GetSite(3)));
            }
            finally
            {
                // The library is static, so both heuristics are re-added even if an assertion
                // fails; otherwise later tests would get unpriced routes.
                SimpleLib.AddHeuristics(typeof(BasicHeuristics));
                SimpleLib.AddHeuristics(asm.GetType("SimpleCore.Compiler.CoreHeuristics.Cut"));
            }
            // The price is back to 8000, which shows the re-added heuristics are in use.
            Assert.Equal(8000, new SegmentPlan { usingCar = car }.FindRoute(SimpleLib.GetSite(1), SimpleLib.GetSite(3)), 1);
        }
    }
}
