/*
 * How a car type describes its footprint's motion. Attribute envelopers carry scripts: useVerb
 * says whether the enveloper applies to a segment, prompt draws through absoluteTo, relativeTo,
 * stay and reshape, and blockVerb says whether lower-priority envelopers are skipped. Definition
 * classes nested in the car type do the same in code through Use, Prompt and Block.
 */
using System;
using SimpleCore.PropType;

namespace SimpleCore.Envelope
{
    public class EnvelopeAttribute : Attribute
    {
        public string useVerb = "true";
        public string prompt = "";
        public string blockVerb = "false";
        public int priority;
        public Type siteFields = null;
        public Type trackFields = null;
        public Type planFields = null;
        public Type carFields = null;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class SiteEnvelopeAttribute : EnvelopeAttribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TrackEnvelopeAttribute : EnvelopeAttribute { }
}

namespace SimpleCore.Extras
{
    public abstract class Enveloper : SimpleCore.Compiler.CoderBase
    {
        public EnvelopEngine.CarPose pose;
        public EnvelopEngine.CarShape shape;
        public Action<double, double, double> absoluteTo;
        public Action<double, double, double> relativeTo;
        public Action stay;
        public Action<float, float, float, float> reshape;
        /// <summary>Moves the pose without adding footprints to the envelope.</summary>
        public virtual bool SkipDraw => false;
    }

    public abstract class SiteEnvelopeDefinition<T> : Enveloper where T : AbstractCar
    {
        public T usingCar;
        public Site site;
    }

    public abstract class TrackEnvelopeDefinition<T> : Enveloper where T : AbstractCar
    {
        public T usingCar;
        public Site src;
        public Site dst;
        public Track track;
    }
}
