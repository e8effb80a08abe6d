/*
 * Writes the script for a vehicle passing a site in the middle of a planned route, chosen by which
 * segments come before and after the site. Site fields named codePass_<from>_to_<to> produce
 * agv.Wait() followed by the field's code. Fields named codeQueue_<from>_to_<to> wrap the code as
 * the second action of agv.Queue. StandardSiteFields and StandardTrackFields are plain holders of
 * site and track script settings.
 */
using SimpleCore;
using SimpleCore.Compiler;
using SimpleCore.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
namespace SimpleCore.PropType
{
    internal class StandardSiteFields
    {
        public string codeQueue;
        public string codeArrive;
        public string codeLeave;
        public string codeQueueCond;
        public string codeArriveCond;
        public string codeLeaveCond;
        public int barrierType;
        public string switchString = "";
    }
    internal class StandardTrackFields
    {
        public bool reverse;
        public bool nop;
        public string codeQueue;
        public string codeArrive;
        public string codeLeave;
        public int speed = -1;
        public int nopDst = -1;
        public bool switcher;
    }

    public class SitePassingCoder : ISiteCoder
    {
        public bool toBlock() => true;
        public bool Code(SegmentPlan plan, Site site, int i)
        {
            // The first, last and only segment lack a neighbour on one side, so no pair can match
            // and codeArr is left untouched.
            if (i == 0 || plan.segments.Count == 1 || i == plan.segments.Count - 1) return false;
            // Example: key "codePass_12_to_7" becomes "12_to_7" and splits to 12 and 7. It matches
            // when segment i-1 has id 12 and segment i+1 has id 7. Keys that do not yield two
            // integers are skipped. The first matching pass field wins, and pass fields take
            // priority over queue fields.
            foreach (var front in site.fields.Where(p => p.Key.Contains("codePass_")).ToArray())
            {
                var ends = front.Key.Replace("codePass_", "").Split(new string[] { "_to_" }, StringSplitOptions.RemoveEmptyEntries);
                if (ends.Length != 2) continue;
                if (!int.TryParse(ends[0], out var from)) continue;
                if (!int.TryParse(ends[1], out var to)) continue;
                if (plan.segments[i - 1].id != from) continue;
                if (plan.segments[i + 1].id != to) continue;
                plan.codeArr[i] = "agv.Wait();" + front.Value + ";";
                return true;
            }
            foreach (var front in site.fields.Where(p => p.Key.Contains("codeQueue_")).ToArray())
            {
                var ends = front.Key.Replace("codeQueue_", "").Split(new string[] { "_to_" }, StringSplitOptions.RemoveEmptyEntries);
                if (ends.Length != 2) continue;
                if (!int.TryParse(ends[0], out var from)) continue;
                if (!int.TryParse(ends[1], out var to)) continue;
                if (plan.segments[i - 1].id != from) continue;
                if (plan.segments[i + 1].id != to) continue;
                // A field value of "x()" gives "agv.Queue(()=>{},()=>{ x() ;});".
                plan.codeArr[i] = @"agv.Queue(()=>{},()=>{ " + front.Value + @" ;});";
                return true;
            }
            return false;
        }
    }
}
