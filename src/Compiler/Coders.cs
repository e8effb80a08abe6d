/*
 * The coder contracts: a program site or track coder named by ProgramSiteCoderSettings or
 * ProgramTrackCoderSettings writes a segment's code into plan.codeArr and says whether lower
 * coders still run, and CoderBase is the shape shared by the handler classes nested in a car type
 * (envelopers and reachability processors), which are tried per segment by priority.
 */
using SimpleCore.PropType;

namespace SimpleCore.Compiler {
    public interface ISiteCoder {
        /// <summary>Codes the site at segment i; false leaves it to the next coder.</summary>
        bool Code(SegmentPlan plan, Site site, int i);
        /// <summary>Read after a successful Code: true stops lower-priority coders.</summary>
        bool toBlock();
    }

    public interface ITrackCoder {
        bool Code(SegmentPlan plan, Track track, Site src, Site dst, int i);
        bool toBlock();
    }

    public abstract class CoderBase {
        public SegmentPlan plan;
        public int curSeg;
        public virtual int priority => 0;
        /// <summary>Whether this handler applies to the current segment.</summary>
        public abstract bool Use();
        public abstract void Prompt();
        /// <summary>True skips the lower-priority handlers for this segment.</summary>
        public abstract bool Block();
    }
}
