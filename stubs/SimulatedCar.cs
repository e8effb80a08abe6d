// Stand-in for a real vehicle and its driver, which are a device and not rebuilt here: a simulated
// car that runs its programs' scripts at once. Its moves lock and release sites through the real
// traffic control, and it supplies the envelope and reachability hooks a car type gives.
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using SimpleCore.BasicProps;
using SimpleCore.Compiler;
using SimpleCore.Extras;
using SimpleCore.PropType;
using SimpleCore.Traffic;
using static SimpleCore.Extras.EnvelopEngine;

namespace SimpleCore.Simulation
{
    [PropType.PropType("SimulatedCar")]
    [TemplateTrackCoderSettings(priority = 0, trackFields = typeof(StandardTrackFields))]
    public class SimulatedCar : AbstractCar
    {
        /// <summary>Footprint size and centre offset, in scene units.</summary>
        public float length = 1000, width = 600;
        public int keepAlives;
        public SimulatedAGV agv;

        public SimulatedCar()
        {
            agv = new SimulatedAGV { usingCar = this };
        }

        public override void keepAlive()
        {
            Interlocked.Increment(ref keepAlives);
        }

        /// <summary>Stops the car where it is: a move still waiting for its lock gives up.</summary>
        public override void ForceStop()
        {
            agv.stopped = true;
        }

        public override Task actualSendScript(string script)
        {
            agv.stopped = false;
            return Task.Run(() => SelfEvaluating(agv, script));
        }

        public override void InitEnvelope(Site site, Action<CarPose> applyPose, Action<CarShape> applyShape, Action<EnvelopEngine.Rectangle> applyRectangles)
        {
            var pose = new CarPose { x = site.x, y = site.y, th = latestPose.th };
            var shape = new CarShape { lx = length, ly = width };
            applyPose(pose);
            applyShape(shape);
            applyRectangles(new EnvelopEngine.Rectangle(GetRectangleCorners(pose.x, pose.y, pose.th, shape), Color.Blue));
        }

        /// <summary>Stands still on each stop site.</summary>
        public class StayOnSite : SiteEnvelopeDefinition<SimulatedCar>
        {
            public override bool Use() => true;
            public override void Prompt() => stay();
            public override bool Block() => true;
        }

        /// <summary>Turns towards the destination, then drives straight to it.</summary>
        public class DriveStraight : TrackEnvelopeDefinition<SimulatedCar>
        {
            public override bool Use() => true;
            public override void Prompt()
            {
                var th = Math.Atan2(dst.y - src.y, dst.x - src.x) / Math.PI * 180;
                absoluteTo(pose.x, pose.y, th);
                absoluteTo(dst.x, dst.y, th);
            }
            public override bool Block() => true;
        }

        /// <summary>A site's "requires" field names a state the scene must have declared before a car enters it.</summary>
        public class SiteStateRules : SiteReachability<SimulatedCar>
        {
            public override bool Use() => true;
            public override void Prompt()
            {
                if (site.fields.TryGetValue("requires", out var state)) Require(state);
                if (site.fields.TryGetValue("declares", out var declared)) Declare(declared);
            }
            public override bool Block() => true;
        }
    }

    /// <summary>The simulated driver: the verbs that generated scripts call on agv.</summary>
    public class SimulatedAGV : AGVInterface
    {
        public int retryIntervalMs = 20;
        /// <summary>Time a move takes, during which the car holds both ends of the track.</summary>
        public int travelMs = 300;
        public volatile bool stopped;

        public override bool TryLock(int siteID) => TrafficControl.TryLock(usingCar, siteID);

        public override void Leave(int siteID) => TrafficControl.Leave(usingCar, siteID);

        /// <summary>Drives along a track: waits for the destination's lock, moves there, then leaves the source.</summary>
        public void Go(double srcX, double srcY, int srcId, double dstX, double dstY, int dstId, int trackId, int speed)
        {
            while (!TryLock(dstId))
            {
                if (stopped)
                    throw new OperationCanceledException($"car {usingCar.id} stopped before {dstId}");
                Thread.Sleep(retryIntervalMs);
            }
            Thread.Sleep(travelMs);
            var th = (float)(Math.Atan2(dstY - srcY, dstX - srcX) / Math.PI * 180);
            usingCar._latestPose = new CarPose { x = (float)dstX, y = (float)dstY, th = th };
            Leave(srcId);
        }

        /// <summary>A track that needs no motion: passes from source to destination like Go.</summary>
        public void Nop(int srcId, int dstId, int trackId)
        {
            var dst = SimpleLib.GetSite(dstId);
            Go(usingCar.latestPose.x, usingCar.latestPose.y, srcId, dst.x, dst.y, dstId, trackId, 0);
        }
    }
}
