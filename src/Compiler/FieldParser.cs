/*
 * Base for hooks that add entries to a key-value bag: the caller sets pb, then calls a Parse
 * method whose override writes through Emit, replacing any existing key.
 */
using System.Collections.Generic;
using SimpleCore.PropType;

namespace SimpleCore.Compiler {
    public class FieldParser {
        internal Dictionary<string, object> pb;
        //================ general field =================
        public SegmentPlan plan;
        public int curSeg;
        protected void Emit(string key, object value) {
            pb[key] = value;
        }
        public virtual void ParseSite(Site site) { }
        public virtual void ParseTrack(Track track) { }
        public virtual void ParseCar(AbstractCar car) { }
        public virtual void ParsePlan() { }
    }
}
