// The host's part, and no more: builds a small scene in code, places two simulated cars, and
// drives each to its destination through route finding, compiling and traffic control.
//
//   S1 ---- S2 ---- S3        car A: S1 -> S3
//           |                 car B: S4 -> S5
//           S4                both pass S2, so one waits for the other
//           |
//           S5                S6 stands alone: no track reaches it
using System;
using System.Linq;
using System.Threading.Tasks;
using SimpleCore;
using SimpleCore.Compiler;
using SimpleCore.PropType;
using SimpleCore.Simulation;
using SimpleCore.Traffic;

/// <summary>
/// Two cars are placed on a small scene and each is routed, compiled and run to its destination at
/// the same time, with lock and release events printed along the way. A route to an unreachable
/// site is then shown to fail.
/// </summary>
class Program
{
    static void Main()
    {
        SimpleLib.Clear();
        SimpleLib.AddHeuristics(typeof(BasicHeuristics));
        // The second heuristics type is found by its full name in the assembly that holds
        // BasicHeuristics; Assembly.GetType gives null when no type has that name.
        SimpleLib.AddHeuristics(typeof(BasicHeuristics).Assembly.GetType("SimpleCore.Compiler.CoreHeuristics.Cut"));

        (int id, float x, float y)[] sites = { (1, 0, 0), (2, 4000, 0), (3, 8000, 0), (4, 4000, 4000), (5, 4000, -4000), (6, 20000, 20000) };
        // S6 sits far from the rest, and no track below names it, which the failing route at the
        // end relies on.
        foreach (var (id, x, y) in sites)
            SimpleLib.SetSite(new Site { id = id, name = $"S{id}", x = x, y = y });
        (int id, int a, int b)[] tracks = { (11, 1, 2), (12, 2, 3), (13, 2, 4), (14, 2, 5) };
        // Tracks join sites by id; 13 and 14 both meet S2, so the two cars' routes share that
        // site.
        foreach (var (id, a, b) in tracks)
            SimpleLib.SetTrack(new Track { id = id, name = $"T{id}", siteA = a, siteB = b });
        Console.WriteLine($"Scene: {SimpleLib.GetAllSites().Length} sites, {SimpleLib.GetAllTracks().Length} tracks");

        TrafficControl.OnLockAcquired += (car, site) => Console.WriteLine($"  lock   {car.name} takes S{site}");
        TrafficControl.AfterLeave += (car, site) => Console.WriteLine($"  leave  {car.name} releases S{site}");

        var carA = new SimulatedCar { id = 101, name = "carA" };
        var carB = new SimulatedCar { id = 102, name = "carB" };
        SimpleLib.SetCar(carA);
        SimpleLib.SetCar(carB);
        // Each car starts on its own site; the route start below is read back from the car's first
        // held lock.
        carA.TrafficReset(SimpleLib.GetSite(1));
        carB.TrafficReset(SimpleLib.GetSite(4));

        // Select is lazy: ToArray makes both plans be found, compiled and queued before any wait,
        // so the two cars run together and contend for S2.
        var runs = new[] { (carA, 3), (carB, 5) }.Select(p =>
        {
            var (car, dest) = p;
            var plan = new SegmentPlan { usingCar = car, name = $"{car.name}-to-S{dest}" };
            var price = plan.FindRoute(SimpleLib.GetSite(car.status.holdingLocks[0]), SimpleLib.GetSite(dest));
            Console.WriteLine($"{car.name} route: {string.Join(" ", plan.segments.Select(s => s.name))} (price {price})");
            var program = plan.Compile($"{car.name}-program");
            Console.WriteLine($"{car.name} script:\n{program.script}");
            return program.Queue();
        }).ToArray();
        // Blocks until both queued programs finish; a failure in either surfaces here as an
        // AggregateException.
        Task.WaitAll(runs);

        foreach (var car in new[] { carA, carB })
            Console.WriteLine($"{car.name} ends on S{car.status.holdingLocks.Last()} at ({car.latestPose.x}, {car.latestPose.y})");
        var issues = SimpleLib.SanityCheckAll();
        Console.WriteLine($"SanityCheckAll: {(issues.Length == 0 ? "no issues" : string.Join("; ", issues))}");

        // No track reaches S6, so FindRoute is expected to throw; the line after it runs only if a
        // route came back.
        try
        {
            var plan = new SegmentPlan { usingCar = carA, name = "carA-to-S6" };
            plan.FindRoute(SimpleLib.GetSite(3), SimpleLib.GetSite(6));
            Console.WriteLine("unexpected: a route to S6 was found");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Route S3 -> S6 fails: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
