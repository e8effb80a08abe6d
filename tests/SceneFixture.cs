using System.Linq;
using System.Threading;
using SimpleCore;
using SimpleCore.Compiler;
using SimpleCore.PropType;
using SimpleCore.Simulation;
using SimpleCore.Traffic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleCore.Tests
{
    /// <summary>Builds scenes for the tests: the library keeps one static scene, so tests run one at a time.</summary>
    public static class SceneFixture
    {
        /// <summary>Clears the scene, adds sites (id, x, y) and tracks (id, siteA, siteB), and refreshes traffic control.</summary>
        public static void Build((int id, float x, float y)[] sites, (int id, int a, int b)[] tracks)
        {
            // ProgramQueue's watcher is async void, and xunit's context would hold each test until it ends.
            SynchronizationContext.SetSynchronizationContext(null);
            foreach (var car in SimpleLib.GetAllCars())
                car.NoSchedule();
            SimpleLib.Clear();
            Scene.conf = new Config();
            foreach (var (id, x, y) in sites)
                SimpleLib.SetSite(new Site { id = id, name = $"S{id}", x = x, y = y });
            foreach (var (id, a, b) in tracks)
                SimpleLib.SetTrack(new Track { id = id, name = $"T{id}", siteA = a, siteB = b });
            TrafficControl.Invalidate();
        }

        public static SimulatedCar Car(int id, int site)
        {
            var car = new SimulatedCar { id = id, name = $"car{id}" };
            SimpleLib.SetCar(car);
            car.TrafficReset(SimpleLib.GetSite(site));
            return car;
        }

        public static SegmentPlan Plan(AbstractCar car, int from, int to)
        {
            var plan = new SegmentPlan { usingCar = car };
            plan.FindRoute(SimpleLib.GetSite(from), SimpleLib.GetSite(to));
            return plan;
        }

        /// <summary>Compiles, with its forecast, a route from the site the car last locked to the given one.</summary>
        public static CarProgram Compile(AbstractCar car, int to) =>
            Plan(car, car.status.holdingLocks.Last(), to).Compile($"{car.name}-to-{to}");

        /// <summary>S1(0,0) - S2(4000,0) - S3(8000,0), S2 - S4(4000,4000), S2 - S5(4000,-4000).</summary>
        public static void Cross() => Build(
            new[] { (1, 0f, 0f), (2, 4000f, 0f), (3, 8000f, 0f), (4, 4000f, 4000f), (5, 4000f, -4000f) },
            new[] { (11, 1, 2), (12, 2, 3), (13, 2, 4), (14, 2, 5) });
    }
}
