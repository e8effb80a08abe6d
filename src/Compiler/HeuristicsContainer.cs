/*
 * Declares an abstract base holding a SegmentPlan and an overridable init hook. It also declares
 * attributes: one tags a container class with car types, and one tags a method with a heuristic
 * role and car types.
 */
using System;

namespace SimpleCore.Compiler {
    public abstract class HeuristicsContainer {
        public SegmentPlan plan;
        public virtual void initHeuristics(){ }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class HeuristicsContainerSettings : System.Attribute {
        public Type[] appliedCarTypes;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HeuristicDef : System.Attribute {
        public HType role;
        public enum HType {
            //输入：起点，终点
            PreSelect,
            //输入：前一站点，候选站点
            //输出：前一站点与候选站点的花费
            Price,
            //输入：前一站点，候选站点等多站点，价格，优先级
            PerRoute,
            //输入：前一站点，候选站点，当前路线，优先级
            PostSelect,
        }
        public Type[] carTypes;
    }
}
