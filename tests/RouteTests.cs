using System;
using System.Linq;
using SimpleCore.Compiler;
using Xunit;

namespace SimpleCore.Tests
{
    public class RouteTests
    {
        [Fact]
        public void FindRoute_TakesTheCheapestRoute()
        {
            // S1 - S2 - S3 direct (8000) against a detour S1 - S6 - S3 (far off the line).
            SceneFixture.Build(
                new[] { (1, 0f, 0f), (2, 4000f, 0f), (3, 8000f, 0f), (6, 4000f, 9000f) },
                new[] { (11, 1, 2), (12, 2, 3), (15, 1, 6), (16, 6, 3) });
            var car = SceneFixture.Car(101, 1);
            var plan = new SegmentPlan { usingCar = car };
            var price = plan.FindRoute(SimpleLib.GetSite(1), SimpleLib.GetSite(3));
            Assert.Equal(new[] { 1, 11, 2, 12, 3 }, plan.segments.Select(s => s.id));
            Assert.Equal(8000, price, 1);
        }
    }
}
