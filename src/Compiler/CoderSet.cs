/*
 * Declares an abstract base holding a SegmentPlan, and a repeatable class attribute carrying an
 * integer priority.
 */
using System;
using System.Linq.Expressions;
using SimpleCore.PropType;

namespace SimpleCore.Compiler {
    public abstract class CoderSet {
        //================ general field =================
        public SegmentPlan plan;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CoderMethod : System.Attribute {
        public int priority;
    }
}
