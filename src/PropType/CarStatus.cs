/*
 * Holds one vehicle's runtime state: its usage by parties, its program queue (left out of JSON),
 * the locks it holds and waits for, and traffic-control counters and debug text. Locks are site
 * ids in order. ComputeNegCord reads them to find how far the vehicle is from a site that counts
 * for traffic, and push_history keeps a short rolling record.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using static SimpleCore.Traffic.TrafficControl;
namespace SimpleCore.PropType
{
    using static D;
    using static G;
    public class CarStatus
    {
        public int seqPtr = 0;
        public int badPushN = 0;
        public int badGroupSz = 0;
        public int bb3iters = 0;
        public Dictionary<string, string> enums = new Dictionary<string, string>();
        public CarUsage usage = new CarUsage();
        [JsonIgnore]
        public ProgramQueue programs = new ProgramQueue();
        public int[] holdingLocks = Array.Empty<int>();
        public int[] pendingLocks = Array.Empty<int>();
        public int[] seqScope = Array.Empty<int>();
        public int[] barrier = Array.Empty<int>();
        public int[] escape = Array.Empty<int>();

        public int aquiringLock = -2;//[state`-2:overlap,-1:failed,pass:0]
        public int latestLock = -1;
        public int previousUnlocks = -1;
        public (int syncs, int sameSync) trafficStopped = (0, 0);
        public (int traffic, int global) stoppedGSync = (- 1, - 1);
        public (int traffic, int global) latestTrafficGSync = (-1, -1);
        public (int car, int kind)[] blockedBy = Array.Empty<(int, int)>();
        public int obsoleted_cnt = 0;
        public int st_site = 0;//[state`0:standing by,1:standing by via error,2:working]
        public string TCStat = "/";
        public bool auto_escape = false;
        public int firstPushN = -1;
        public int allpushN = -1;
        public int badK = -1;
        public int badC = -1;
        public int firstC = -1;
        public string bb3stat = "/";
        public string bb3dbg = "/";
        public string bb3dbg2 = "/";
        public (int, int, int)[] rr = Array.Empty<(int, int, int)>();
        public string bb3history = "";
        public void push_history(string item)
        {
            // The new item goes first, followed by at most the ten newest older tokens, so at most
            // eleven remain: "b a" plus "c" gives "c b a". On the empty start, splitting "" gives
            // one empty token, so the first push leaves a trailing space.
            bb3history = string.Join(" ", new[] { item }.Concat(bb3history.Split(' ').Take(10)));
        }
        public int negCord = 9999999;
        internal void ComputeNegCord()
        {
            bool counts(int siteid)
            {
                var c = getSiteInfo(siteid).si;
                // With ComputeTerminalTraffic on, a site counts only if it is a sink and not a
                // terminal. With it off, any terminal or sink counts.
                return Scene.conf.ComputeTerminalTraffic ? !c.terminal && c.sink : (c.terminal || c.sink);
            }
            // The result is 0 when no lock is held or the last held site counts. Otherwise it is
            // the 1-based position of the first counting pending site: pending [8,9,4] with only 9
            // counting gives 2. It is 999999 when no site counts.
            if (holdingLocks.Length == 0 || counts(holdingLocks.Last())) { negCord = 0; return; }
            foreach (var (p, i) in pendingLocks.Select((p, i) => (p, i)))
                if (counts(p)) { negCord = i + 1; return; }
            negCord = 999999;
        }
        public int trafficTest = -1;
        //[status`-1:un-tested,0:untestable,1:pass,2:fail,3:buggy]
    }
}
