/*
 * Builds small scenes through SceneFixture and switches on envelope or reachability checking in
 * Scene.conf. It then places cars, compiles and queues their programs, and asserts on errors, on
 * finishing within a timeout and on the locks each car ends on. The reachability cases hinge on a
 * site's requires and declares fields.
 */
using System;
using Xunit;

namespace SimpleCore.Tests
{
    public class EnvelopeTests
    {
        [Fact]
        public void Envelopes_KeepOverlappingFootprintsApart_AndLetDistantOnesPass()
        {
            // S2 lies within a car length of S1; S3 and S4 are far away.
            SceneFixture.Build(new[] { (1, 0f, 0f), (2, 700f, 0f), (3, 5000f, 0f), (4, 10000f, 0f) }, new[] { (11, 1, 2), (12, 2, 3), (13, 3, 4) });
            Scene.conf.useEnvelope = true;
            var a = SceneFixture.Car(101, 1);
            // A second car on S2, 700 units from car a, is refused at placement with an envelope
            // conflict.
            Assert.Contains("envelope confliction", Assert.ThrowsAny<Exception>(() => SceneFixture.Car(102, 2)).Message);
            var b = SceneFixture.Car(103, 4);
            // Car b may not plan to end on S2, beside car a, but may end on far-off S3, and
            // afterwards it holds only that lock.
            Assert.ThrowsAny<Exception>(() => SceneFixture.Compile(b, 2));
            var run = SceneFixture.Compile(b, 3).Queue();
            Assert.NotEmpty(b.envelops);
            Assert.True(run.Wait(10000));
            Assert.Equal(new[] { 3 }, b.status.holdingLocks);
        }

        [Fact]
        public void Envelopes_OfAProgramOfTwoPlans_CoverBoth_SoOtherCarsCanForecast()
        {
            SceneFixture.Build(new[] { (1, 0f, 0f), (2, 4000f, 0f), (3, 8000f, 0f), (4, 0f, 9000f), (5, 4000f, 9000f) },
                new[] { (11, 1, 2), (12, 2, 3), (13, 4, 5) });
            Scene.conf.useEnvelope = true;
            var a = SceneFixture.Car(101, 1);
            var b = SceneFixture.Car(102, 4);
            // Car a's two plans are joined into one program and forecast as a whole; b's run along
            // the distant track 13 still has to finish.
            SceneFixture.Plan(a, 1, 2).Compile("first", forecast: false).Append(SceneFixture.Plan(a, 2, 3), go => go()).Forecast();
            Assert.True(SceneFixture.Compile(b, 5).Queue().Wait(10000));
        }

        [Fact]
        public void Reachability_ACarWaitsForARequiredState_UntilItIsAdded()
        {
            SceneFixture.Build(new[] { (1, 0f, 0f), (2, 4000f, 0f), (3, 8000f, 0f) }, new[] { (11, 1, 2), (12, 2, 3) });
            Scene.conf.useReachability = true;
            SimpleLib.GetSite(3).fields["requires"] = "door";
            var a = SceneFixture.Car(101, 1);
            var run = SceneFixture.Compile(a, 3).Queue();
            // No site declares door, so the run stalls: after two seconds the car waits on S2, and
            // its traffic status shows the missing requirement.
            Assert.False(run.Wait(2000));
            Assert.Equal(new[] { 2 }, a.status.holdingLocks);
            Assert.Contains("Require:door", a.status.TCStat);
            Scene.AddReachabilityState("door");
            Assert.True(run.Wait(5000));
            Assert.Equal(new[] { 3 }, a.status.holdingLocks);
        }

        [Fact]
        public void Reachability_AStateDeclaredOnTheRouteLetsTheCarThrough()
        {
            SceneFixture.Build(new[] { (1, 0f, 0f), (2, 4000f, 0f), (3, 8000f, 0f) }, new[] { (11, 1, 2), (12, 2, 3) });
            Scene.conf.useReachability = true;
            // S2 comes before S3 on the route, so the state is declared before it is required, and
            // it stays set afterwards.
            SimpleLib.GetSite(2).fields["declares"] = "door";
            SimpleLib.GetSite(3).fields["requires"] = "door";
            var a = SceneFixture.Car(101, 1);
            Assert.True(SceneFixture.Compile(a, 3).Queue().Wait(5000));
            Assert.True(Scene.TestReachabilityState("door"));
        }

        [Fact]
        public void Reachability_AStateAnotherCarDeclares_IsNotRefusedForAnUnrelatedOne()
        {
            SceneFixture.Build(new[] { (1, 0f, 0f), (2, 4000f, 0f), (3, 8000f, 0f), (4, 0f, 9000f), (5, 4000f, 9000f) },
                new[] { (11, 1, 2), (12, 2, 3), (13, 4, 5) });
            Scene.conf.useReachability = true;
            // Car b's route declares gate at S5, which car a needs at S3; lamp is an unrelated
            // state that is already present.
            SimpleLib.GetSite(5).fields["declares"] = "gate";
            SimpleLib.GetSite(3).fields["requires"] = "gate";
            Scene.AddReachabilityState("lamp");
            var a = SceneFixture.Car(101, 1);
            var b = SceneFixture.Car(102, 4);
            var second = SceneFixture.Compile(b, 5);
            // b's program is compiled before a's is queued but queued after it, and both must
            // finish.
            var first = SceneFixture.Compile(a, 3).Queue();
            Assert.True(second.Queue().Wait(5000));
            Assert.True(first.Wait(5000));
        }
    }
}
