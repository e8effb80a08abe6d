/*
 * Tests traffic control by queuing compiled programs on simulated cars and inspecting their locks.
 * The tests check that crossing cars never share a site and that reset and forecast refuse
 * occupied or reserved sites. They also check that deadlocks reach OnDeadLock, that mutex,
 * disabled, sink and terminal sites gate locking, and that Teardown releases a waiting car.
 * Programs get a forecast through SceneFixture.Compile and run through Queue, whose tasks are
 * awaited with timeouts. WaitFor polls for states reached mid-run. Callbacks set on the static
 * TrafficControl are removed in finally blocks so later tests start without them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SimpleCore.Compiler;
using SimpleCore.PropType;
using SimpleCore.Simulation;
using SimpleCore.Traffic;
using Xunit;

namespace SimpleCore.Tests
{
    public class TrafficTests
    {
        /// <summary>
        /// Spins until the condition holds or ms milliseconds pass (10 seconds by default), and
        /// fails the test on timeout.
        /// </summary>
        static void WaitFor(Func<bool> condition, int ms = 10000)
        {
            Assert.True(SpinWait.SpinUntil(condition, ms), "condition not reached in time");
        }

        [Fact]
        public void CrossingCars_NeverHoldOneSite_AndBothArrive()
        {
            SceneFixture.Cross();
            var a = SceneFixture.Car(101, 1);
            var b = SceneFixture.Car(102, 4);
            var shared = new List<int>();
            // On each acquired lock, records the site if some other car holds it at that moment;
            // any entry means two cars shared a site.
            TrafficControl.TrafficControlEvent check = (car, site) =>
            {
                if (SimpleLib.GetAllCars().Any(c => c != car && c.status.holdingLocks.Contains(site)))
                    lock (shared) shared.Add(site);
            };
            TrafficControl.OnLockAcquired += check;
            try
            {
                // Car 101 runs S1-S2-S3 and car 102 runs S4-S2-S5, so both need S2. Both runs must
                // finish within 20 seconds, each car ending with only its destination.
                Assert.True(Task.WaitAll(new[] { SceneFixture.Compile(a, 3).Queue(), SceneFixture.Compile(b, 5).Queue() }, 20000));
            }
            finally
            {
                TrafficControl.OnLockAcquired -= check;
            }
            Assert.Empty(shared);
            Assert.Equal(new[] { 3 }, a.status.holdingLocks);
            Assert.Equal(new[] { 5 }, b.status.holdingLocks);
            Assert.Empty(SimpleLib.SanityCheckAll());
        }

        [Fact]
        public void TrafficReset_IsRefusedWhereAnotherCarIsOrWillBe()
        {
            SceneFixture.Cross();
            var a = SceneFixture.Car(101, 1);
            // S1 is held by car 101, so a second car cannot be reset onto it.
            Assert.Contains("already locks", Assert.ThrowsAny<Exception>(() => SceneFixture.Car(102, 1)).Message);
            // Site 3 lies on car A's forecast route.
            SceneFixture.Compile(a, 3);
            // Car 101's forecast covers S3, so resetting a car there fails with a will locks
            // message.
            Assert.Contains("will locks", Assert.ThrowsAny<Exception>(() => SceneFixture.Car(103, 3)).Message);
            SimpleLib.GetSite(5).fields["disabled"] = "";
            // A disabled field makes a site unavailable for reset.
            Assert.Contains("unavailable site", Assert.ThrowsAny<Exception>(() => SceneFixture.Car(104, 5)).Message);
            // S4 is neither held, forecast nor disabled, so this reset succeeds.
            SceneFixture.Car(105, 4);
        }

        [Fact]
        public void Forecast_RefusesARouteThatMeetsAnotherCarHeadOn_AndRollsBack()
        {
            SceneFixture.Build(new[] { (1, 0f, 0f), (2, 4000f, 0f), (3, 8000f, 0f) }, new[] { (11, 1, 2), (12, 2, 3) });
            var a = SceneFixture.Car(101, 1);
            SceneFixture.Car(102, 3);
            // Segments are set directly, bypassing FindRoute, to force a route into S3 where car
            // 102 stands.
            var plan = new SegmentPlan { usingCar = a, segments = new() { SimpleLib.GetSite(1), SimpleLib.GetTrack(11), SimpleLib.GetSite(2), SimpleLib.GetTrack(12), SimpleLib.GetSite(3) } };
            var ex = Assert.ThrowsAny<Exception>(() => plan.Compile("head-on"));
            // The conflict can arrive wrapped, so the inner message is checked when there is one.
            Assert.Contains("conflict with 102", ex.InnerException?.Message ?? ex.Message);
            // The refused forecast must leave no pending locks on car 101.
            Assert.Empty(a.status.pendingLocks);
        }

        [Fact]
        public void Deadlock_IsReported_AndTearingDownOneCarLetsTheOtherGo()
        {
            // Two separate lines; the host's car-body check blocks any lock while another car holds a site.
            SceneFixture.Build(new[] { (1, 0f, 0f), (2, 4000f, 0f), (4, 0f, 9000f), (5, 4000f, 9000f) }, new[] { (11, 1, 2), (13, 4, 5) });
            // Turning on the envelope check makes traffic control consult CarBodyEnvelopeBlocks.
            Scene.conf.useCarBodyEnvelope = true;
            var a = SceneFixture.Car(101, 1);
            var b = SceneFixture.Car(102, 4);
            AbstractCar[] reported = null;
            // Blocks whenever the other car holds any site; both cars hold their start sites, so
            // neither can lock further.
            TrafficControl.CarBodyEnvelopeBlockCallback blocks = (car, site, other) => other.status.holdingLocks.Length > 0;
            // Records the reported cars and tears down car 101, which frees S1 and lets car 102
            // continue to S5.
            TrafficControl.TrafficProblemEvent onDeadLock = cars => { reported = cars; cars.First(c => c == a).Teardown(); };
            TrafficControl.CarBodyEnvelopeBlocks = blocks;
            TrafficControl.OnDeadLock += onDeadLock;
            try
            {
                var runA = SceneFixture.Compile(a, 2).Queue();
                var runB = SceneFixture.Compile(b, 5).Queue();
                Assert.True(runB.Wait(20000));
                Assert.Equal(new[] { 101, 102 }, reported.Select(c => c.id).OrderBy(id => id));
                Assert.Empty(a.status.holdingLocks);
                // An owner of -1 marks a site with no holder.
                Assert.Equal(-1, SimpleLib.GetSite(1).status.owner);
                Assert.Equal(new[] { 5 }, b.status.holdingLocks);
            }
            finally
            {
                TrafficControl.CarBodyEnvelopeBlocks = null;
                TrafficControl.OnDeadLock -= onDeadLock;
            }
        }

        [Fact]
        public void AutoEscape_MovesAnIdleCarOffTheRoute_OfACarLetGo()
        {
            SceneFixture.Cross();
            Scene.conf.Auto_Escape = true;
            var idle = new SimulatedCar { id = 102, name = "car102" };
            SimpleLib.SetCar(idle);
            // Car 102 stands on S2, which car 101's route crosses, with an escape plan to S4.
            idle.TrafficReset(SimpleLib.GetSite(2), escape: SceneFixture.Plan(idle, 2, 4));
            var a = SceneFixture.Car(101, 1);
            a.letgo = true;
            Assert.True(SceneFixture.Compile(a, 3).Queue().Wait(20000));
            Assert.Equal(new[] { 3 }, a.status.holdingLocks);
            // Car 102 ended on S4, so it was moved along its escape plan.
            Assert.Equal(new[] { 4 }, idle.status.holdingLocks);
        }

        [Fact]
        public void MutexSites_AreLockableOnlyWhileEveryMemberIsAvailable()
        {
            SceneFixture.Cross();
            // S3 and S5 share mutex 7 while S5 is disabled; Invalidate makes traffic control pick
            // up the changed fields.
            SimpleLib.GetSite(3).fields["mutexes"] = "[7]";
            SimpleLib.GetSite(5).fields["mutexes"] = "[7]";
            SimpleLib.GetSite(5).fields["disabled"] = "";
            TrafficControl.Invalidate();
            var a = SceneFixture.Car(101, 1);
            var run = SceneFixture.Compile(a, 3).Queue();
            // Car 101 stops at S2, with its status text reporting that S3 is not lockable.
            WaitFor(() => a.status.holdingLocks.SequenceEqual(new[] { 2 }) && a.status.TCStat.Contains("not lockable"));
            // Enabling S5 makes the mutex group lockable again, and the run must then finish.
            SimpleLib.GetSite(5).fields.Remove("disabled");
            Assert.True(run.Wait(10000));
        }

        [Fact]
        public void Teardown_DropsTheLocksOfACarThatIsWaiting()
        {
            SceneFixture.Cross();
            var a = SceneFixture.Car(101, 1);
            var run = SceneFixture.Compile(a, 3).Queue();
            // S3 is disabled after queuing, so the car reaches S2 and then waits.
            SimpleLib.GetSite(3).fields["disabled"] = "";
            WaitFor(() => a.status.holdingLocks.SequenceEqual(new[] { 2 }) && a.status.TCStat.Contains("not lockable"));
            // Teardown clears held and pending locks and frees S2, so car 102 can be reset there.
            a.Teardown();
            Assert.Empty(a.status.holdingLocks);
            Assert.Empty(a.status.pendingLocks);
            Assert.Equal(-1, SimpleLib.GetSite(2).status.owner);
            SceneFixture.Car(102, 2);
        }

#pragma warning disable CS0612 // AwaitOnSite and TriggerOnSite are marked for deprecation but still run
        [Fact]
        public void Program_AwaitsOnASiteUntilLetGo_AndTriggersOnReachingOne()
        {
            SceneFixture.Cross();
            var a = SceneFixture.Car(101, 1);
            CarProgram.LetGo letGo = null;
            var reached3 = new TaskCompletionSource();
            // AwaitOnSite hands over a LetGo delegate at S2 and holds the program until it is
            // called; TriggerOnSite calls back when S3 is reached.
            var program = SceneFixture.Compile(a, 3).AwaitOnSite(2, go => letGo = go).TriggerOnSite(3, () => reached3.SetResult());
            var run = program.Queue();
            WaitFor(() => letGo != null);
            // The pause checks that the program stays Awaiting and does not lock S3 meanwhile.
            Thread.Sleep(500);
            Assert.Equal(CarProgram.StatusEnum.Awaiting, program.status.state);
            Assert.DoesNotContain(3, a.status.holdingLocks);
            letGo();
            Assert.True(run.Wait(10000));
            Assert.True(reached3.Task.Wait(1000));
            Assert.Equal(new[] { 3 }, a.status.holdingLocks);
        }
#pragma warning restore CS0612

        [Fact]
        public void TerminalSink_IsGranted_WhileAnotherCarHoldsASiteThatDoesNotConflict()
        {
            SceneFixture.Cross();
            // S3 is both sink and terminal. Car 102 on S5 holds a non-conflicting site, and the
            // lock on S3 must still be granted; TCStat is shown if the wait times out.
            SimpleLib.GetSite(3).fields["sink"] = "true";
            SimpleLib.GetSite(3).fields["terminal"] = "true";
            TrafficControl.Invalidate();
            var a = SceneFixture.Car(101, 1);
            SceneFixture.Car(102, 5);
            Assert.True(SceneFixture.Compile(a, 3).Queue().Wait(10000), a.status.TCStat);
            Assert.Equal(new[] { 3 }, a.status.holdingLocks);
        }

        [Fact]
        public void Forecast_MeetingACarThatEndsOnATerminalSite_FindsAGoalBehindIt()
        {
            SceneFixture.Build(new[] { (0, -4000f, 0f), (1, 0f, 0f), (2, 4000f, 0f), (3, 8000f, 0f), (4, 4000f, 4000f), (5, 8000f, 4000f) },
                new[] { (10, 0, 1), (11, 1, 2), (12, 2, 3), (13, 2, 4), (14, 2, 5) });
            // Car 101 stays on the terminal S3, and S5, where car 102 ends, shares a mutex with it.
            SimpleLib.GetSite(3).fields["terminal"] = "true";
            SimpleLib.GetSite(3).fields["mutexes"] = "[7]";
            SimpleLib.GetSite(5).fields["mutexes"] = "[7]";
            TrafficControl.Invalidate();
            var a = SceneFixture.Car(101, 0);
            var b = SceneFixture.Car(102, 4);
            // One move of car 101 first, so the two cars' access order positions differ.
            Assert.True(SceneFixture.Compile(a, 1).Queue().Wait(10000));
            SceneFixture.Compile(a, 3);
            SceneFixture.Compile(b, 5);
        }

        [Fact]
        public void AGVInterface_StoresAFailingPlainAction_AndSkipsLaterColumns()
        {
            // A bare SimulatedCar's agv can queue and run actions outside any scene.
            var agv = new SimulatedCar().agv;
            var ran = false;
            // The first action throws; Wait rethrows that exception, and the second queued action
            // never runs.
            agv.Queue(() => throw new InvalidOperationException("device fault"));
            agv.Queue(() => ran = true);
            Assert.Equal("device fault", Assert.Throws<InvalidOperationException>(() => agv.Wait()).Message);
            Assert.False(ran);
        }

        [Fact]
        public void Programs_MustBeForecastBeforeQueued_AndOneAtATimeBeforeQueued()
        {
            SceneFixture.Cross();
            var a = SceneFixture.Car(101, 1);
            var unforecast = SceneFixture.Plan(a, 1, 2).Compile("unforecast", forecast: false);
            Action queue = () => unforecast.Queue();
            // A program compiled without a forecast cannot be queued.
            Assert.ThrowsAny<Exception>(queue);
            SceneFixture.Compile(a, 3);
            var next = SceneFixture.Plan(a, 3, 4);
            // Car 101 already has a forecast program to S3 that was not queued, so compiling a
            // second forecast program is refused.
            Assert.ThrowsAny<Exception>(() => next.Compile("second"));
        }
    }
}
