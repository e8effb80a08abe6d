/*
 * Grants or refuses site locks for vehicles moving through a shared map, one route point at a
 * time. For every pair of vehicles holding locks it keeps a 1024×1024 byte matrix whose rows and
 * columns are the two vehicles' route steps. ForecastTraffic fills the matrix when a route is
 * planned, TryLock and LockAvailable read it before each grant, and Consume and Leave move the
 * pair's position pointers. Global and local sync counters advance on every grant and release, so
 * checks already in progress can tell that their data is stale and retry. A daemon thread started
 * by the static constructor looks for wait-for cycles and livelocks, retries waiting cars and
 * launches escape programs. Site and track rules come from cached field dictionaries that
 * refreshCache rebuilds.
 */
using MoreLinq;
using SimpleCore.Compiler;
using SimpleCore.Extras;
using static SimpleCore.Extras.EnvelopEngine;
using SimpleCore.Library;
using SimpleCore.PropType;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LibExtensions = SimpleCore.Library.Extensions;
using Rectangle = System.Drawing.Rectangle;

namespace SimpleCore.Traffic
{
    /// <summary>
    /// All state is static and shared by every caller. Where both monitors are needed, TryLock and
    /// Leave take the car's own sync_traffic first and syncTrafficSequence inside it.
    /// </summary>
    public class TrafficControl
    {
        /// <summary>
        /// Ring members found by DetectLivelockRing on the last daemon pass; the set is replaced on
        /// every pass.
        /// </summary>
        private static HashSet<int> liveLocks = new HashSet<int>();
        /// <summary>
        /// Set by Leave just before it pulses leaveEvent.
        /// </summary>
        private static AbstractCar leavingCar = null;
        /// <summary>
        /// Car ids to retry on the next daemon pass when FastLockNotify is on. Leave adds every car
        /// whose blockedBy names the leaving car; the stored value is never read.
        /// </summary>
        private static ConcurrentDictionary<int, int> notifyBag = new ConcurrentDictionary<int, int>();
        /// <summary>
        /// Monitor the daemon waits on for up to one second; Leave pulses it so that a release
        /// wakes the daemon early.
        /// </summary>
        private static object leaveEvent = new object();
        /// <summary>
        /// Number of stale ("obsoleted") results a car may get in a row before it becomes
        /// StarvingCar. The post-increment test means the fourth stale result is the one that
        /// triggers it.
        /// </summary>
        private const int StarveThres = 3;
        /// <summary>
        /// Global lock for grant decisions, pointer changes and sync counters. Leave and TryLock
        /// take it only while they already hold the car's sync_traffic.
        /// </summary>
        public static object syncTrafficSequence = new object();
        /// <summary>
        /// Guards startPlan, lockers and lockerStat so that lock attempts and plan starts see one
        /// consistent count.
        /// </summary>
        public static object syncTrafficPlans = new object();
        /// <summary>
        /// gsync is raised by addGSync on every grant and when a forecast marks orders forbidden.
        /// lsync counts releases since the last gsync change and is reset whenever gsync changes.
        /// </summary>
        private static int gsync = 0;
        private static int lsync = 0;
        /// <summary>
        /// Records cars refused at the current sync. A car refused less than 300 ms ago returns
        /// false at once. addLSync and addGSync replace the whole map, so any sync change lets
        /// every car be checked again.
        /// </summary>
        private static ConcurrentDictionary<int, SyncRejecting> rejectedCarsCurrentSyncNumber = new ConcurrentDictionary<int, SyncRejecting>();
        /// <summary>
        /// Tick count of the last granted lock, -1 until the first grant; it is used to compute
        /// lockInterval.
        /// </summary>
        private static long tic_last_permit = -1L;
        /// <summary>
        /// Grants made since the daemon last computed LPS; the daemon resets it each time it does.
        /// </summary>
        private static int tmpLPS = 0;
        /// <summary>
        /// Car that has reached StarveThres stale results. Other cars refuse with "comity" or
        /// "yieldto" until Reply clears it on the starving car's next non-stale outcome.
        /// </summary>
        private static AbstractCar StarvingCar = null;
        /// <summary>
        /// Every registered callback must return true before a grant. The first callback that
        /// returns false refuses the lock, and the reason names that callback's method.
        /// </summary>
        public static TrafficControlBeforeLockCallback BeforeLock;
        public static TrafficControlEvent OnLockAcquired;
        public static TrafficControlEvent AfterLeave;
        public static TrafficProblemEvent OnDeadLock;
        /// <summary>
        /// Consulted by LockAvailable only when useCarBodyEnvelope is set. A true result blocks the
        /// car against the other car, and exceptions from the callback are ignored.
        /// </summary>
        public static CarBodyEnvelopeBlockCallback CarBodyEnvelopeBlocks;
        public static CarBodyEnvelopeResetBlockCallback CarBodyEnvelopeResetBlocks;
        /// <summary>
        /// Time of the last OnBadLogicVehicleBlockingScene call; ConflictionDetection raises that
        /// event at most once per second.
        /// </summary>
        private static DateTime on_bad_logic;
        public static TrafficProblemWithReasonEvent OnBadLogicVehicleBlockingScene;
        /// <summary>
        /// While true, TryLock refuses new attempts with "forecast block". lockers counts attempts
        /// currently inside the check, and lockerStat lists them as "{car}L{site}".
        /// </summary>
        public static bool startPlan = false;
        public static int lockers = 0;
        public static List<string> lockerStat = new List<string>();
        /// <summary>
        /// All row and column arithmetic wraps with &amp; AoMsk, so positions form a ring of 1024
        /// entries. In C# '+' and '-' bind tighter than '&amp;', so 'p + 1 &amp; AoMsk' means (p +
        /// 1) mod 1024; for p = 1023 it gives 0.
        /// </summary>
        internal const int AoSZ = 1024;
        internal const int AoMsk = 1023;
        /// <summary>
        /// Keyed by (lower id, higher id); si is the lower-id car's position and sj the higher-id
        /// car's. Cell bits as the code uses them: 1 means the row car may step into the cell and 2
        /// means the column car may. 4 means the committed plan allows the cell, and 8 means the
        /// two cars' tracks into the cell conflict. 16 is a scratch mark, used during
        /// ForecastTraffic, for cells from which both routes can still finish.
        /// </summary>
        internal static ConcurrentDictionary<Tuple<int, int>, AccessOrder> accessOrders = new ConcurrentDictionary<Tuple<int, int>, AccessOrder>();
        /// <summary>
        /// Car whose forecast is in progress; PrintDeadLock skips it.
        /// </summary>
        internal static AbstractCar forecastingCar = null;
        /// <summary>
        /// Parsed site fields keyed by site id. refreshCache rebuilds and swaps it in, and
        /// getSiteInfo triggers a refresh on a miss.
        /// </summary>
        private static Dictionary<int, SiteTrafficControlInfo> cache = new Dictionary<int, SiteTrafficControlInfo>();
        private static Dictionary<int, CarTrafficControlFields> cacheCar = new Dictionary<int, CarTrafficControlFields>();
        /// <summary>
        /// Conflict tables filled from track fields by refreshCache under the owner tag "TC";
        /// ForecastTraffic tests against them.
        /// </summary>
        public static CTrackTrack tracktrackConflictions = new CTrackTrack();
        public static CTrackSite tracksiteConflictions = new CTrackSite();
        public static CSiteSite sitesiteConflictions = new CSiteSite();
        /// <summary>
        /// Maps a mutex group id to the ids of the sites in that group; rebuilt by refreshCache.
        /// </summary>
        public static Dictionary<int, HashSet<int>> mutexes = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Memo for IsPairAtomic keyed by the ordered (min, max) site pair; it is replaced on every
        /// cache refresh.
        /// </summary>
        public static ConcurrentDictionary<Tuple<int, int>, bool> conflictCache = new ConcurrentDictionary<Tuple<int, int>, bool>();

        /// <summary>
        /// Strides for the visiting order used in ConflictionDetection's Push; one is chosen per
        /// call through G.rnd.
        /// </summary>
        private static readonly long[] PushStrides =
        {
            98470591L, 73336733L, 16964383L, 64598867L, 12063011L, 51017521L, 43986797L, 26173033L, 91514443L,
            53880727L, 31985147L, 37961179L, 96682153L, 29593477L, 87057097L, 64066019L, 14817991L, 43976489L
        };

        /// <summary>
        /// Folds a (gsync, lsync) pair into one long so pairs can be compared: (3, 17) becomes
        /// 30017. The order matches tuple order as long as the local part stays below 10000.
        /// </summary>
        private static long toComparableSync((int, int) wt)
        {
            return wt.Item1 * 10000L + wt.Item2;
        }

        /// <summary>
        /// Maps a pair of positions to a flat mat index, always putting the lower-id car's position
        /// in the row. For car 2 at position 5 and car 9 at position 7, car 2 passes (5, 7, true)
        /// and car 9 passes (7, 5, false); both give 5 * 1024 + 7 = 5127.
        /// </summary>
        internal static int MatIndex(int my, int other, bool mineFirst)
        {
            return mineFirst ? my * AoSZ + other : other * AoSZ + my;
        }

        /// <summary>
        /// Starts the TC_Daemon thread when the class is first used. Each pass waits up to one
        /// second, or until Leave pulses, and then runs the periodic jobs below. A failing pass is
        /// logged and the loop carries on.
        /// </summary>
        static TrafficControl()
        {
            Diagnosis.Post("Start Traffic Control ver=" + G.CompileInfo, "TrafficControl", true);
            new Thread(() =>
            {
                string lastLoop = "";
                DateTime loopSince = DateTime.MinValue;
                DateTime lastCheck = DateTime.MinValue;
                DateTime lastReported = DateTime.MinValue;
                DateTime lastRefresh = DateTime.Now;
                DateTime lastLps = DateTime.Now;
                while (true)
                {
                    try
                    {
                        lock (leaveEvent)
                            Monitor.Wait(leaveEvent, 1000);

                        // Every 10 seconds the site, track and car caches are rebuilt from the
                        // scene fields.
                        if (lastRefresh.AddSeconds(10d) < DateTime.Now)
                        {
                            refreshCache();
                            GC.Collect();
                            lastRefresh = DateTime.Now;
                        }

                        // Grants per second over the measured interval: 12 grants in 1.5 s give an
                        // LPS of 8.
                        double elapsed = (DateTime.Now - lastLps).TotalSeconds;
                        if (elapsed > 1d)
                        {
                            Scene.conf.status.LPS = (int)(tmpLPS / elapsed);
                            lastLps = DateTime.Now;
                            tmpLPS = 0;
                        }

                        // The deadlock check runs at most once per second.
                        if (lastCheck.AddSeconds(1d) < DateTime.Now)
                        {
                            var deadlock = PrintDeadLock();
                            if (deadlock.Item1 != null)
                            {
                                // A cycle counts only if no car in it has gained or released a
                                // lock since the earliest stop among them. That is, the newest
                                // latestTrafficGSync must not exceed the oldest stoppedGSync.
                                long latest = deadlock.Item2.Max(p => toComparableSync(p.status.latestTrafficGSync));
                                long stopped = deadlock.Item2.Min(p => toComparableSync(p.status.stoppedGSync));
                                if (latest <= stopped)
                                {
                                    Console.WriteLine("Suspected loop: " + deadlock.Item1);
                                    // loopSince records when this exact cycle description first
                                    // appeared; a different cycle restarts the timer.
                                    if (lastLoop != deadlock.Item1)
                                    {
                                        lastLoop = deadlock.Item1;
                                        loopSince = DateTime.Now;
                                    }
                                    // Each occurrence is reported once, after the same cycle has
                                    // lasted more than one second.
                                    if (loopSince.AddSeconds(1d) < DateTime.Now && lastReported != loopSince)
                                    {
                                        Diagnosis.Post("traffic dead lock:" + deadlock.ToString(), "TrafficControl", true);
                                        OnDeadLock?.Invoke(deadlock.Item2);
                                        lastReported = loopSince;
                                        Scene.conf.status.WTFDiagnosis = "Deadlock(" + string.Join(",", deadlock.Item2.Select(p => p.id)) + ")";
                                    }
                                }
                            }
                            lastCheck = DateTime.Now;
                        }

                        // The livelock ring is recomputed on every pass, not only once per second.
                        liveLocks = DetectLivelockRing();
                        Scene.conf.status.WTFDiagnosis2 = "LL(" + string.Join(",", liveLocks) + ")";

                        // Retries cars that a release may have unblocked. The bag is copied and
                        // cleared before the retries, so entries added meanwhile wait for the next
                        // pass; errors from each retry are swallowed.
                        if (Scene.conf.FastLockNotify)
                        {
                            int[] toNotify = notifyBag.Keys.ToArray();
                            notifyBag.Clear();
                            foreach (int cid in toNotify)
                            {
                                try
                                {
                                    var waiting = SimpleLib.GetCar(cid);
                                    if (waiting == null)
                                        continue;
                                    // Only cars still waiting on a site are retried, and each is
                                    // retried with the site it was waiting for.
                                    if (waiting.status.aquiringLock != -1)
                                        TryLock(waiting, waiting.status.aquiringLock);
                                }
                                catch
                                {
                                }
                            }
                        }

                        // Runs escape programs for cars flagged auto_escape by TryLock or
                        // ConflictionDetection.
                        if (Scene.conf.Auto_Escape)
                        {
                            foreach (var escaping in SimpleLib.GetAllCars())
                            {
                                if (!escaping.status.auto_escape)
                                    continue;
                                if (escaping.escapePlan == null)
                                {
                                    escaping.status.TCStat = "NoEsc";
                                    continue;
                                }
                                try
                                {
                                    var program = escaping.escapePlan.Compile("autoesc:" + escaping.escapePlan.name, false);
                                    // The compiled program is forecast and queued only when the
                                    // car is placed, holding locks. The flag is cleared once
                                    // compiling and queuing did not throw.
                                    if (escaping.status.holdingLocks.Length > 0)
                                        program.Forecast().Queue(true, true);
                                    escaping.status.auto_escape = false;
                                }
                                catch (AggregateException ex)
                                {
                                    // On failure auto_escape stays set, so the car is tried again
                                    // on the next pass; the failure also counts as a traffic stop.
                                    escaping.status.TCStat = "EscEx=" + ex.InnerExceptions[0].Message;
                                    CountTrafficStop(escaping);
                                }
                                catch (Exception ex)
                                {
                                    escaping.status.TCStat = "EscEx=" + ex.Message;
                                    CountTrafficStop(escaping);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Diagnosis.Post("TC_Daemon loop iteration failed: " + ExceptionFormatter.FormatEx(ex), "TrafficControl", true);
                    }
                }
            }) { Name = "TC_Daemon", IsBackground = true }.Start();
        }

        /// <summary>
        /// trafficStopped holds (stops counted across distinct gsync values, stops within the
        /// current gsync). A stop at a new gsync raises the first part and resets the second;
        /// another stop at the same gsync raises the second. stoppedGSync records where the latest
        /// stop happened.
        /// </summary>
        private static void CountTrafficStop(AbstractCar car)
        {
            if (car.status.trafficStopped.Item1 == 0)
                car.status.trafficStopped = (1, 0);
            if (car.status.stoppedGSync.Item1 != gsync)
                car.status.trafficStopped = (car.status.trafficStopped.Item1 + 1, 0);
            else
                car.status.trafficStopped = (car.status.trafficStopped.Item1, car.status.trafficStopped.Item2 + 1);
            car.status.stoppedGSync = (gsync, lsync);
        }

        /// <summary>
        /// Searches the wait-for graph for a cycle; edges run from a car to the kind-2 blockers in
        /// its blockedBy. Only cars that hold at most one lock, and whose first pending lock is the
        /// one they are acquiring, can be on a cycle. Returns one text line per edge of the cycle
        /// found plus the cars left on the search stack. The text is null when nothing was found or
        /// gsync moved during the scan.
        /// </summary>
        public static (string, AbstractCar[]) PrintDeadLock()
        {
            try
            {
                var cars = SimpleLib.GetAllCars();
                var traversed = new HashSet<AbstractCar>();
                string waitBad = "";
                var stack = new HashSet<AbstractCar>();

                // Depth-first search. A car already on the stack closes a cycle, and cars fully
                // explored without finding one are kept in traversed and skipped later. When a
                // cycle is found the stack is not unwound, so it still holds the path's cars for
                // the caller.
                bool looping(AbstractCar car)
                {
                    if (forecastingCar == car)
                        return false;
                    if (car.status.holdingLocks.Length > 1)
                        return false;
                    int[] pending = car.status.pendingLocks;
                    if (pending.Length == 0 || pending[0] != car.status.aquiringLock)
                        return false;
                    if (traversed.Contains(car))
                        return false;
                    if (stack.Contains(car))
                        return true;
                    stack.Add(car);
                    foreach (var blocker in car.status.blockedBy.Where(tup => tup.Item2 == 2))
                    {
                        var other = SimpleLib.GetCar(blocker.Item1);
                        if (other != null && looping(other))
                        {
                            int otherHolding = other.status.holdingLocks.Length != 0 ? other.status.holdingLocks[0] : -1;
                            int myHolding = car.status.holdingLocks.Length != 0 ? car.status.holdingLocks[0] : -1;
                            // Each returning level appends one edge, so the text lists the cycle
                            // from the innermost edge outward, in the form
                            // "name(id)@firstHeldSite<=name(id)@firstHeldSite".
                            waitBad = waitBad + string.Format("{0}({1})@{2}<={3}({4})@{5}\r\n", other.name, other.id, otherHolding, car.name, car.id, myHolding);
                            return true;
                        }
                    }
                    stack.Remove(car);
                    traversed.Add(car);
                    return false;
                }

                // Snapshot of gsync. A grant during the scan may have changed the graph, so in
                // that case the result is discarded.
                int sync = gsync;
                foreach (var c in cars)
                    looping(c);
                return (sync != gsync || waitBad == "" ? null : waitBad, stack.ToArray());
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as "no deadlock".
                Diagnosis.Post(string.Format("PrintDeadLock failed (deadlock detection swallowed): {0}", ex), "traffic", false);
                return (null, Array.Empty<AbstractCar>());
            }
        }

        /// <summary>
        /// Releases the car's oldest held lock after a pass over siteID. The site must exist, the
        /// car must hold at least two locks, and siteID must be in its sequence window. The state
        /// change happens under the car lock and then the global lock. Afterwards the method runs
        /// AfterLeave, logs, queues blocked cars for retry, wakes the daemon and notifies the car's
        /// current program.
        /// </summary>
        public static void Leave(AbstractCar car, int siteID)
        {
            if (siteID == -1 || SimpleLib.GetSite(siteID) == null)
                D.Throw(string.Format("Leave site {0} which non-exist?", siteID), car);
            // Filled inside the lock so the log line below shows the sync pair this release
            // produced.
            var sync = (-1, -1);
            lock (car.sync_traffic)
            lock (syncTrafficSequence)
            {
                // A repeated Leave for the same site does nothing, so callers may safely call it
                // twice.
                if (car.status.previousUnlocks == siteID)
                {
                    G.pushStatus(string.Format("车辆{0}({1})已经解锁{2}，返回", car.name, car.id, siteID));
                    return;
                }
                if (car.status.holdingLocks.Length == 0)
                    D.Throw(string.Format("车辆{0}解锁{1}，但该车并未持有任何锁", car.id, siteID), car);
                if (car.status.holdingLocks.Length == 1)
                    D.Throw(string.Format("车辆{0}解锁{1}，但该车只有当前锁={2}", car.id, siteID, string.Join(",", car.status.holdingLocks)), car);

                // Looks for the site first in the part of the window already passed (indices below
                // seqPtr), then anywhere in the window.
                int index = -1;
                for (int k = 0; k < car.status.seqPtr; k++)
                {
                    if (car.status.seqScope[k] == siteID)
                    {
                        index = k;
                        break;
                    }
                }
                if (index == -1)
                    index = Array.IndexOf(car.status.seqScope, siteID);
                if (index == -1)
                    D.Throw(string.Format("车辆{0}解锁{1}，但该点不在seqScope={2}", car.id, siteID, string.Join(",", car.status.seqScope)), car);

                car.status.previousUnlocks = siteID;
                // Ownership of the site is cleared even in the nonstop case below.
                Scene.currentScene.Sites[siteID].status.owner = -1;
                // When the following site is nonstop, the holding list, window and counters are
                // left as they are and the method returns inside the lock. AfterLeave, logging and
                // waiter notification then do not run for this call.
                if (index + 1 < car.status.seqScope.Length && IsNonstopSite(car.status.seqScope[index + 1]))
                    return;

                // Drops everything before the released site and shifts seqPtr by the same amount.
                // Window [4,7,9,12] with seqPtr 3, releasing 7 (index 1), gives [7,9,12] with
                // seqPtr 2.
                car.status.seqPtr -= index;
                car.status.seqScope = car.status.seqScope.Skip(index).ToArray();
                int first = car.status.holdingLocks[0];
                if (LibExtensions.IndexOf(car.status.holdingLocks, first) != 0)
                    D.Throw(string.Format("* {0} leaving {1} in wrong order, should be:{2}", car.id, siteID, string.Join(",", car.status.holdingLocks)), car);
                // Always drops holdingLocks[0], the oldest held lock.
                car.status.holdingLocks = car.status.holdingLocks.Skip(1).ToArray();
                // Every release raises lsync, which also clears the refusal throttle so waiting
                // cars are checked again.
                addLSync(car);
                sync = (gsync, lsync);
                // The envelope and reachability lists hold two entries per held lock, matching the
                // holding * 2 indexing in TryLock, so each release drops two.
                if (Scene.conf.useEnvelope)
                    car._envelops = car.envelops.Skip(2).ToArray();
                if (Scene.conf.useReachability)
                    car.reachabilities = car.reachabilities.Skip(2).ToArray();
            }

            // A failing handler is logged and does not undo the release.
            try
            {
                AfterLeave?.Invoke(car, siteID);
            }
            catch (Exception ex)
            {
                Diagnosis.Post(string.Format("Car leave {0} post action failed. ex={1}", siteID, ExceptionFormatter.FormatEx(ex)), null, false);
                car.AppendDebug(string.Format("leave {0} post action bad, ex={1}", siteID, ExceptionFormatter.FormatEx(ex)), "S");
            }
            Diagnosis.Log(string.Format("{0} release site:{1}, G({2}.{3}), holding={4}", car.id, siteID, sync.Item1, sync.Item2, string.Join(",", car.status.holdingLocks)), "TrafficControl", true);
            car.AppendDebug(string.Format("release: {0}", siteID), "S");
            // Every car that lists this car among its blockers is queued for a retry by the
            // daemon.
            foreach (var waiting in SimpleLib.GetAllCars())
            {
                if (waiting.status.blockedBy.Any(p => p.Item1 == car.id))
                    notifyBag[waiting.id] = 0;
            }
            lock (leaveEvent)
            {
                leavingCar = car;
                Monitor.PulseAll(leaveEvent);
            }
            car.status.programs.now.notifyTraffic(false);
        }

        public static int globSyncNumber
        {
            get { return gsync; }
        }

        /// <summary>
        /// Counts one release: raises lsync, stamps the car and the scene with the new pair, and
        /// resets the refusal throttle.
        /// </summary>
        public static void addLSync(AbstractCar car)
        {
            lsync++;
            car.status.latestTrafficGSync = (gsync, lsync);
            Scene.conf.status.latestTrafficSync = (gsync, lsync);
            rejectedCarsCurrentSyncNumber = new ConcurrentDictionary<int, SyncRejecting>();
        }

        /// <summary>
        /// Counts one grant, or one forecast invalidation: raises gsync and restarts lsync at 0, so
        /// pairs read as (grants, releases since the last grant). Any TryLock or search that took a
        /// snapshot of the old gsync will treat its result as stale.
        /// </summary>
        public static void addGSync(AbstractCar car)
        {
            gsync++;
            lsync = 0;
            car.status.latestTrafficGSync = (gsync, lsync);
            rejectedCarsCurrentSyncNumber = new ConcurrentDictionary<int, SyncRejecting>();
        }

        /// <summary>
        /// True when the site, every site sharing a mutex group with it, and every site in its
        /// mustFree list are available to the car. A site is unavailable when it has a "disabled"
        /// field, or an "unavailable" tag that is null or whose comma list contains the car's id
        /// (-1 when no car is given). A tag of "3,5" blocks cars 3 and 5 but not car 7. A site id
        /// that does not resolve counts as available.
        /// </summary>
        public static bool IsLockable(Site lockingSite, AbstractCar car = null)
        {
            int cid = car != null ? car.id : -1;

            bool available(Site s)
            {
                return s == null
                       || (!s.tags.TryGetValue("unavailable", out var unavailable) || unavailable != null && !unavailable.Split(',').Contains(cid.ToString()))
                       && !s.fields.ContainsKey("disabled");
            }

            var info = getSiteInfo(lockingSite.id);
            foreach (int mutex in info.si.mutexes)
            {
                if (mutexes[mutex].Any(p => !available(SimpleLib.GetSite(p))))
                    return false;
            }
            if (info.si.mustFree.Any(p => !available(SimpleLib.GetSite(p))))
                return false;
            return available(lockingSite);
        }

        /// <summary>
        /// Reads the nonstop flag from the cached site fields. TryLock locks the next non-nonstop
        /// site in place of such a site, and Leave keeps its locks while the next site has the
        /// flag.
        /// </summary>
        private static bool IsNonstopSite(int siteId)
        {
            return getSiteInfo(siteId).si.nonstop;
        }

        /// <summary>
        /// Decides whether the car may lock segDst, the next entry of its sequence window, and
        /// commits the grant if it may. Checks run from cheap to costly: sequence position,
        /// availability, barrier, lock limit, nonstop handling, the 300 ms throttle, then
        /// LockAvailable, reachability states and BeforeLock callbacks. The matrix test is then
        /// repeated under syncTrafficSequence, and the grant commits only if gsync is unchanged
        /// since the snapshot. Returns true on a grant and false on a refusal.
        /// </summary>
        public static bool TryLock(AbstractCar car, int segDst)
        {
            long tic_this = G.watch.ElapsedTicks;

            // Common exit. On success it records timing and rate figures; on refusal it stores the
            // reason for a throttled car. It sets TCStat to "reason=result" and rethrows ex when
            // one is given. Unless the result is marked obsoleted, it resets the car's stale count
            // and clears its starving state, so only stale results in a row count toward
            // StarveThres.
            bool Reply(bool ret, string reason, bool updateReason = true, Exception ex = null, bool obsoleted = false)
            {
                if (!obsoleted)
                {
                    car.status.obsoleted_cnt = 0;
                    lock (syncTrafficSequence)
                    {
                        if (StarvingCar == car)
                            StarvingCar = null;
                    }
                }
                if (ret)
                {
                    tmpLPS++;
                    double searchMs = (G.watch.ElapsedTicks - tic_this) * 1000d / Stopwatch.Frequency;
                    // Moving average with weight 0.05 on the new sample: an old value of 10 ms and
                    // a new sample of 30 ms give 11 ms.
                    Scene.conf.status.liveTrafficSearchTime = Scene.conf.status.liveTrafficSearchTime * 0.95f + (float)searchMs * 0.05f;
                    if (Scene.conf.status.maxTrafficSearchTime < (float)searchMs)
                        Scene.conf.status.maxTrafficSearchTime = (float)searchMs;
                    if (tic_last_permit == -1L)
                        tic_last_permit = G.watch.ElapsedTicks;
                    double interval = (G.watch.ElapsedTicks - tic_last_permit) * 1000d / Stopwatch.Frequency;
                    Scene.conf.status.lockInterval = interval;
                    tic_last_permit = G.watch.ElapsedTicks;
                    Scene.conf.status.trafficStatus = string.Format("car {0} locked {1}", car.id, segDst);
                }
                if (!ret && updateReason && rejectedCarsCurrentSyncNumber.TryGetValue(car.id, out var rejecting))
                    rejecting.reason = reason;
                if (ex != null)
                {
                    car.AppendDebug(car.status.TCStat = "err(" + reason + "):" + FundamentalLib.Utilities.ExceptionExtension.FormatEx(ex), "S");
                    throw ex;
                }
                car.status.TCStat = string.Format("{0}={1}", reason, ret);
                return ret;
            }

            Site lockingSite;
            lock (car.sync_traffic)
            {
                // Asking again for the last granted site returns true without any checks.
                if (car.status.latestLock == segDst)
                    return true;

                if (car.status.seqPtr >= car.status.seqScope.Length)
                {
                    string msg = string.Format("{0} not allowed to lock {1}, ptr({2}) >= len({3})", car.id, segDst, car.status.seqPtr, car.status.seqScope.Length);
                    car.status.TCStat = "no pending";
                    car.status.blockedBy = Array.Empty<(int, int)>();
                    lock (syncTrafficSequence)
                    {
                        if (StarvingCar == car)
                            StarvingCar = null;
                    }
                    D.Throw(msg, car);
                }
                // Locks must follow the window exactly: with window [4,7,9] and seqPtr 1, only
                // site 7 is accepted.
                if (segDst != car.status.seqScope[car.status.seqPtr])
                    D.Throw(string.Format("{0} not locking accord to seqScope, request={1}, should be=[{2}]{3}", car.id, segDst, car.status.seqPtr, car.status.seqScope[car.status.seqPtr]), car);

                lockingSite = Scene.currentScene.Sites[segDst];
                if (!IsLockable(lockingSite, car))
                    return Reply(false, string.Format("site {0} not lockable", lockingSite.id));
                // A barrier entry of -1 stops further grants. Each grant lowers every entry by
                // one, so an entry of b lets b + 1 more grants through; b = 0 allows one grant,
                // which turns it into -1.
                if (car.status.barrier.Contains(-1))
                    return Reply(false, "on barrier");

                var carInfo = getCarInfo(car.id);
                bool nonstop = IsNonstopSite(segDst);
                // Leaving a run of nonstop sites. The stop site after the run was already locked
                // when the first site of the run was requested (see below), so only the pointer
                // moves.
                if (!nonstop && car.status.seqPtr > 0 && IsNonstopSite(car.status.seqScope[car.status.seqPtr - 1]))
                {
                    car.status.latestLock = segDst;
                    car.status.seqPtr++;
                    return true;
                }
                // Unless the site is nonstop, pendingLocks[0] must be the requested site. On a
                // mismatch the car's waiting and starving state is reset first.
                if (!nonstop && car.status.pendingLocks.Length != 0 && car.status.pendingLocks[0] != segDst)
                {
                    CarProgram.TestHijack(car, segDst);
                    car.status.TCStat = string.Format("{0}?expect={1}", segDst, car.status.pendingLocks[0]);
                    car.status.blockedBy = Array.Empty<(int, int)>();
                    car.status.obsoleted_cnt = 0;
                    lock (syncTrafficSequence)
                    {
                        if (StarvingCar == car)
                            StarvingCar = null;
                    }
                    D.Throw(string.Format("{0} not locking accord to sequence, should lock {1}, not {2}(requested={3})!", car.id, car.status.pendingLocks[0], segDst, segDst), car);
                }

                // The per-car maxHoldingLocks (default -1) can only raise the scene limit: a limit
                // of 3 with a car value of 5 gives 5, and with a car value of 2 it stays 3.
                int maxLocks = Scene.conf.Traffic_MaxHoldingLocks;
                if (carInfo.maxHoldingLocks >= maxLocks)
                    maxLocks = carInfo.maxHoldingLocks;
                if (car.status.holdingLocks.Length >= maxLocks)
                    return Reply(false, "too many locks");

                // A nonstop request checks and locks the first non-nonstop site at or after the
                // pointer instead. If the car already holds that site, the step is accepted by
                // moving the pointer alone. With window [5, 6, 8], where 5 and 6 are nonstop, and
                // pointer 0, a request for 5 locks 8.
                if (nonstop)
                {
                    int ptr = car.status.seqPtr;
                    int stopSite = -1;
                    for (; ptr < car.status.seqScope.Length; ptr++)
                    {
                        if (!IsNonstopSite(stopSite = car.status.seqScope[ptr]))
                            break;
                    }
                    if (car.status.holdingLocks.Contains(stopSite))
                    {
                        car.status.latestLock = segDst;
                        car.status.seqPtr++;
                        return true;
                    }
                    lockingSite = Scene.currentScene.Sites[stopSite];
                    if (!IsLockable(lockingSite, car))
                        return Reply(false, string.Format("stoppable site {0} not lockable", lockingSite.id));
                }

                // The loop repeats only through continue, when this car has just become
                // StarvingCar and retries at once; every other path returns.
                string lockerName = string.Format("{0}L{1}", car.id, segDst);
                while (true)
                {
                    int syncNumber, syncLocal;
                    lock (syncTrafficSequence)
                    {
                        // While another car is starving, this car defers without touching its own
                        // stale count.
                        if (StarvingCar != null && StarvingCar != car)
                            return Reply(false, string.Format("comity:{0}", StarvingCar.id), true, null, true);
                        syncNumber = gsync;
                        syncLocal = lsync;
                        // A car refused at this sync less than 300 ms ago returns false at once;
                        // its TCStat and blockedBy stay as the last real check left them.
                        if (rejectedCarsCurrentSyncNumber.TryGetValue(car.id, out var rejected) && rejected.dt.AddMilliseconds(300d) > DateTime.Now)
                            return false;
                    }

                    // Marks the site being waited for, which PrintDeadLock and the daemon retry
                    // read; it is reset to -1 only on a grant.
                    car.status.aquiringLock = segDst;
                    lock (syncTrafficPlans)
                    {
                        // lockers is lowered again in the finally below, so it counts attempts
                        // that are between this point and the end of the try.
                        if (startPlan)
                        {
                            car.status.TCStat = string.Format("forecast block, locker={0}", lockers);
                            return false;
                        }
                        lockers++;
                        lockerStat.Add(lockerName);
                    }

                    try
                    {
                        Action onLocked = null;
                        var siteFields = getSiteInfo(lockingSite.id).si;
                        // Sink sites skip the matrix search. A terminal sink needs TerminalFree to
                        // hold for every other car in the scene, unless
                        // Traffic_SinkTerminalSiteIgnoreConflicts is set.
                        if (siteFields.sink)
                        {
                            if (siteFields.terminal && !Scene.conf.Traffic_SinkTerminalSiteIgnoreConflicts && !Scene.currentScene.Cars.Values.All(p => p == car || TerminalFree(p)))
                                return Reply(false, string.Format("{0}ST, occupied", lockingSite.id));
                        }
                        else
                        {
                            car.status.trafficTest = lockingSite.id;
                            var (ok, blockers, err, why, action) = LockAvailable(car, lockingSite, syncNumber, syncLocal);
                            onLocked = action;
                            if (err != null)
                            {
                                // Stale-sync results: stale counts 0, 1 and 2 refuse with the
                                // obsoleted flag, so the count survives. At count 3 the car
                                // becomes StarvingCar and loops to retry at once, which makes the
                                // other cars yield.
                                if (err.Contains("obsoleted"))
                                {
                                    if (car.status.obsoleted_cnt++ >= StarveThres)
                                    {
                                        StarvingCar = car;
                                        continue;
                                    }
                                    return Reply(false, err, true, null, true);
                                }
                                return Reply(false, err);
                            }
                            if (ok)
                            {
                                car.status.blockedBy = Array.Empty<(int, int)>();
                                car.status.trafficStopped = (0, 0);
                            }
                            else
                            {
                                // On refusal the car is throttled for 300 ms at this sync, its
                                // blockers are published and the stop is counted. The first
                                // refusal is logged and sets (1,0); later ones count only while
                                // the car holds a single lock, using the same scheme as
                                // CountTrafficStop.
                                rejectedCarsCurrentSyncNumber[car.id] = new SyncRejecting { dt = DateTime.Now, gs = syncNumber };
                                car.status.blockedBy = blockers;
                                if (car.status.trafficStopped.Item1 == 0)
                                {
                                    var bb = car.status.blockedBy.Select(p => string.Format("({0},{1})", p.Item1, p.Item2));
                                    Diagnosis.Log(string.Format(" * {0} lock {1} reject, G({2},{3}), bb={4}", car.id, lockingSite.id, gsync, lsync, string.Join(",", bb)), "TrafficControl", true);
                                    car.status.trafficStopped = (1, 0);
                                }
                                else if (car.status.holdingLocks.Length == 1)
                                {
                                    if (car.status.stoppedGSync.Item1 != gsync)
                                        car.status.trafficStopped = (car.status.trafficStopped.Item1 + 1, 0);
                                    else
                                        car.status.trafficStopped = (car.status.trafficStopped.Item1, car.status.trafficStopped.Item2 + 1);
                                    car.status.stoppedGSync = (gsync, lsync);
                                }

                                // Blockers that hold no pending locks but have an escape route,
                                // leaving out kind-3 entries. If the refused car has letgo and
                                // Auto_Escape is on, they are flagged for the daemon's auto
                                // escape.
                                var escapable = car.status.blockedBy
                                    .Where(p => p.Item1 != -1 && p.Item2 != 3)
                                    .Select(p => p.Item1)
                                    .Select(p => SimpleLib.GetCar(p))
                                    .Where(p => p.status.escape != null && p.status.escape.Length != 0 && p.status.pendingLocks.Length == 0)
                                    .ToArray();
                                if (escapable.Length != 0)
                                {
                                    if (car.letgo && Scene.conf.Auto_Escape)
                                    {
                                        foreach (var other in escapable)
                                            other.status.auto_escape = true;
                                    }
                                    return Reply(false, "Escape[" + string.Join(",", escapable.Select(p => p.id).Distinct()) + "]");
                                }
                                return Reply(false, "TC(na:" + why + ")");
                            }
                        }

                        // The reachability entry at holdingLocks * 2 lists the state tags that
                        // must be present (require) or absent (reject) in the scene before this
                        // step.
                        if (Scene.conf.useReachability)
                        {
                            var states = MoreEnumerable.ToHashSet(Scene.conf.status.reachabilityState);
                            var reach = car.reachabilities[car.status.holdingLocks.Length * 2];
                            foreach (string state in reach.require)
                            {
                                if (!states.Contains(state))
                                    return Reply(false, "Require:" + state);
                            }
                            foreach (string state in reach.reject)
                            {
                                if (states.Contains(state))
                                    return Reply(false, "Reject:" + state);
                            }
                        }

                        // Callbacks run one by one. If one throws, Reply rethrows the exception
                        // and the outer catch turns it into a core_ex refusal.
                        try
                        {
                            if (BeforeLock != null)
                            {
                                foreach (var callback in BeforeLock.GetInvocationList().OfType<TrafficControlBeforeLockCallback>())
                                {
                                    if (!callback(car, lockingSite.id))
                                        return Reply(false, string.Format("BeforeLock:{0}", EnhancedStackTrace.GetMethodDisplayString(callback.Method)));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            return Reply(false, "Ex:BeforeLock", true, ex);
                        }

                        // Commit phase: everything from here to the grant runs under the global
                        // lock, so no other car can be granted in between.
                        lock (syncTrafficSequence)
                        {
                            // A car that is itself at StarveThres may go ahead of the starving
                            // car.
                            if (StarvingCar != null && StarvingCar != car && car.status.obsoleted_cnt < StarveThres)
                                return Reply(false, string.Format("yieldto{0}", StarvingCar.id));

                            // Repeats LockAvailable's matrix test under the lock, since another
                            // car may have moved in between. For each held lock of the other car,
                            // newest first (k = 0), the current cell must be in the plan. If the
                            // cell one step ahead for this car is in the plan, it must allow this
                            // car. For every held lock except the oldest, that cell must also
                            // allow the other car and must not have bit 8 set.
                            foreach (var other in Scene.currentScene.Cars.Values)
                            {
                                if (other == car)
                                    continue;
                                bool mine = car.id < other.id;
                                var key = mine ? Tuple.Create(car.id, other.id) : Tuple.Create(other.id, car.id);
                                if (!accessOrders.TryGetValue(key, out var ao) || !ao.mature)
                                    continue;
                                if (ao.forbidden)
                                    return Reply(false, "AO-forbidden");
                                int myPos = mine ? ao.si : ao.sj;
                                int otherPos = mine ? ao.sj : ao.si;
                                int myNext = myPos + 1 & AoMsk;
                                int otherHolding = other.status.holdingLocks.Length;
                                for (int k = 0; k < otherHolding; k++)
                                {
                                    int idx = MatIndex(myPos, otherPos, mine);
                                    if ((ao.mat[idx] & 4) == 0)
                                        throw new Exception(string.Format("Traffic controller wrong inner state on b2, {0}-{1}({2},{3}) = {4}", car.id, other.id, myPos, otherPos, Convert.ToString(ao.mat[idx], 2).PadLeft(3, '0')));
                                    byte next = ao.mat[MatIndex(myNext, otherPos, mine)];
                                    if ((next & 4) != 0)
                                    {
                                        bool blocks = (next & (mine ? 1 : 2)) == 0
                                                      || k < otherHolding - 1 && ((next & (mine ? 2 : 1)) == 0 || (next & 8) != 0);
                                        if (blocks)
                                            return Reply(false, "AO-postcheck");
                                    }
                                    otherPos = otherPos - 1 & AoMsk;
                                }
                            }

                            Scene.conf.status.trafficStatus = string.Format("{0} lock {1} OK, prepare", car.id, lockingSite.id);
                            // If anyone was granted a lock since the snapshot, the checks are
                            // stale; this is handled like a stale LockAvailable result.
                            if (syncNumber != globSyncNumber)
                            {
                                if (car.status.obsoleted_cnt++ >= StarveThres)
                                {
                                    StarvingCar = car;
                                    continue;
                                }
                                return Reply(false, string.Format("sync-out:{0}!={1}", syncNumber, globSyncNumber), true, null, true);
                            }
                            if (car.status.programs.now == null)
                                D.Throw("Program obsoleted", null);
                            CarProgram.TestHijack(car, segDst);
                            // The grant itself: raise gsync, apply this step's reachability
                            // effects and record ownership. It also appends the site to
                            // holdingLocks, lowers every barrier entry, uses up one pending lock,
                            // advances the window pointer and moves this car's position in every
                            // access order.
                            addGSync(car);
                            if (Scene.conf.useReachability)
                            {
                                // The indices are computed before holdingLocks grows, so with 2
                                // held locks entries 3 and 4 are applied.
                                ReachabilityEngine.PerformReachability(car.reachabilities[car.status.holdingLocks.Length * 2 - 1]);
                                ReachabilityEngine.PerformReachability(car.reachabilities[car.status.holdingLocks.Length * 2]);
                            }
                            lockingSite.status.owner = car.id;
                            car.status.aquiringLock = -1;
                            car.status.latestLock = segDst;
                            car.status.holdingLocks = MoreEnumerable.Append(car.status.holdingLocks, lockingSite.id).ToArray();
                            car.status.barrier = car.status.barrier.Select(p => p - 1).ToArray();
                            car.status.pendingLocks = car.status.pendingLocks.Skip(1).ToArray();
                            car.status.seqPtr++;
                            car.status.bb3iters = 0;
                            Consume(car);
                            // The action returned by ConflictionDetection, such as a push_history
                            // entry, runs only after a committed grant.
                            onLocked?.Invoke();
                            car.letgo = false;
                            if (car.status.pendingLocks.Length == 0)
                                car.status.push_history("||");
                        }

                        // The grant is recorded from here on. If an OnLockAcquired handler throws,
                        // Reply rethrows it and the outer catch reports core_ex, but the recorded
                        // lock stays in place.
                        car.status.ComputeNegCord();
                        Scene.conf.status.trafficStatus = string.Format("grant {0} lock {1}", car.id, lockingSite.id);
                        string log = string.Format("{0} lock site:{1}, G({2}.0), holding={3}", car.id, lockingSite.id, syncNumber, string.Join(",", car.status.holdingLocks));
                        Diagnosis.Log(log, "TrafficControl", true);
                        try
                        {
                            Scene.conf.status.trafficStatus = string.Format("invoke TrafficControl.onLockAquired({0}, {1})", car.id, lockingSite.id);
                            OnLockAcquired?.Invoke(car, lockingSite.id);
                        }
                        catch (Exception ex)
                        {
                            Reply(false, "post action bad", true, ex);
                        }
                        car.status.programs.now?.notifyTraffic(true);
                        car.AppendDebug(log, "S");
                        return Reply(true, "permit locking");
                    }
                    catch (Exception ex)
                    {
                        // The reason carries the exception and the first line of its stack trace.
                        string stackTrace = ex.StackTrace;
                        int lineEnd = stackTrace.IndexOfAny(new[] { '\r', '\n' });
                        string firstLine = lineEnd >= 0 ? stackTrace.Substring(0, lineEnd) : stackTrace;
                        return Reply(false, string.Format("core_ex({0})@{1}", ex, firstLine.Trim()));
                    }
                    finally
                    {
                        // Undoes the lockers count taken above on every exit from the try,
                        // including continue.
                        lock (syncTrafficPlans)
                        {
                            lockers--;
                            lockerStat.Remove(lockerName);
                        }
                    }
                }
            }

            // Used for terminal sinks. A car p passes when no site it holds tests pair-atomic with
            // the target site. With envelopes on, none of p's held envelope entries may also
            // intersect this car's two entries for its next step. The envelope test is skipped
            // when this car's envelope list is shorter than holding * 2 + 1.
            bool TerminalFree(AbstractCar p)
            {
                bool atomic = p.status.holdingLocks.All(z => !IsPairAtomic(z, lockingSite.id));
                int hl = car.status.holdingLocks.Length;
                bool envelopeFree = !Scene.conf.useEnvelope
                                    || car.envelops.Length < hl * 2 + 1
                                    || p.envelops.Take(p.status.holdingLocks.Length * 2 - 1).All(z =>
                                        !EnvelopeQuads.IsIntersected(z, car.envelops[hl * 2 - 1]) &&
                                        !EnvelopeQuads.IsIntersected(z, car.envelops[hl * 2]));
                return atomic & envelopeFree;
            }

            // Advances the locker's position in every access order it shares: si if it has the
            // lower id, sj otherwise, wrapping at 1024.
            void Consume(AbstractCar locker)
            {
                foreach (var other in Scene.currentScene.Cars.Values)
                {
                    if (other == locker)
                        continue;
                    bool mine = locker.id < other.id;
                    var key = mine ? Tuple.Create(locker.id, other.id) : Tuple.Create(other.id, locker.id);
                    if (accessOrders.TryGetValue(key, out var ao))
                    {
                        if (mine)
                            ao.si = ao.si + 1 & AoMsk;
                        else
                            ao.sj = ao.sj + 1 & AoMsk;
                    }
                }
            }
        }

        /// <summary>
        /// Full availability test for one lock request. It runs ConflictionDetection, then looks
        /// for three kinds of blocker. These are another car holding a site that is pair-atomic
        /// with the target (kind 1), a matrix veto from another car's held positions (kind 2) and a
        /// car-body envelope hit (kind 2). Returns (ok, blockers, error, reason, action); the
        /// blocker list puts kind-3 stuck cars first, then kind 2, then kind 1, and is null when
        /// ok.
        /// </summary>
        public static (bool, (int, int)[], string, string, Action) LockAvailable(AbstractCar car, Site lockingSite, int syncNumber, int synclocal)
        {
            var (ok, blocked, stuck, err, action) = ConflictionDetection(car, syncNumber, synclocal);
            if (err != null)
                return (false, null, err, "err", null);

            var atomicBlockers = new HashSet<int>();
            string reason = "";
            foreach (var other in Scene.currentScene.Cars.Values)
            {
                if (other == car)
                    continue;
                // Once a car blocks atomically, its matrix test is skipped. The first reason found
                // is kept for the whole result.
                string why = "";
                for (int v = 0; v < other.status.holdingLocks.Length; v++)
                {
                    int held = other.status.holdingLocks[v];
                    if (IsPairAtomic(held, lockingSite.id))
                    {
                        ok = false;
                        atomicBlockers.Add(other.id);
                        why = string.Format("a({0},{1})", lockingSite.id, held);
                        break;
                    }
                }
                if (why != "")
                {
                    if (reason == "")
                        reason = why;
                    continue;
                }

                bool mine = car.id < other.id;
                var key = mine ? Tuple.Create(car.id, other.id) : Tuple.Create(other.id, car.id);
                if (!accessOrders.TryGetValue(key, out var ao) || !ao.mature)
                    continue;
                int myPos = mine ? ao.si : ao.sj;
                int otherPos = mine ? ao.sj : ao.si;
                int myNext = myPos + 1 & AoMsk;
                int otherHolding = other.status.holdingLocks.Length;
                for (int k = 0; k < otherHolding; k++)
                {
                    int idx = MatIndex(myPos, otherPos, mine);
                    // A current cell outside the plan means stale data if gsync has moved, and
                    // inconsistent state if it has not.
                    if ((ao.mat[idx] & 4) == 0)
                    {
                        if (syncNumber != globSyncNumber)
                            return (false, null, "obsoleted@b1", "ob", null);
                        throw new Exception(string.Format("Traffic controller wrong inner state on b2, {0}-{1}({2},{3}) = {4}", car.id, other.id, myPos, otherPos, Convert.ToString(ao.mat[idx], 2).PadLeft(3, '0')));
                    }
                    // Reason codes: "ts,me" means this car may not enter the next cell, and "ts,o"
                    // means the other car may not advance there from an older held lock. "tt"
                    // means the two cars' tracks conflict at that cell.
                    byte next = ao.mat[MatIndex(myNext, otherPos, mine)];
                    if ((next & 4) != 0)
                    {
                        string block = null;
                        if ((next & (mine ? 1 : 2)) == 0)
                            block = "ts,me";
                        else if (k < otherHolding - 1 && (next & (mine ? 2 : 1)) == 0)
                            block = "ts,o";
                        else if (k < otherHolding - 1 && (next & 8) != 0)
                            block = "tt";
                        if (block != null)
                        {
                            ok = false;
                            atomicBlockers.Add(other.id);
                            if (reason == "")
                                reason = block;
                        }
                    }
                    otherPos = otherPos - 1 & AoMsk;
                }
            }

            var envelopeBlockers = new HashSet<int>();
            var envelopeCheck = CarBodyEnvelopeBlocks;
            if (envelopeCheck != null && Scene.conf.useCarBodyEnvelope)
            {
                foreach (var other in Scene.currentScene.Cars.Values)
                {
                    if (other == car)
                        continue;
                    // Exceptions from the envelope callback are ignored for that car.
                    try
                    {
                        if (envelopeCheck(car, lockingSite.id, other))
                        {
                            ok = false;
                            envelopeBlockers.Add(other.id);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            if (!ok)
            {
                // When ConflictionDetection alone refused (blocked or stuck cars but no veto
                // here), its lists still feed this result, and the reason falls back to "direct".
                var blockedBy = stuck.Select(id => (id, 3))
                    .Concat(blocked.Select(id => (id, 2)))
                    .Concat(envelopeBlockers.Select(id => (id, 2)))
                    .Concat(atomicBlockers.Select(id => (id, 1)))
                    .ToArray();
                return (false, blockedBy, null, reason == "" ? "direct" : reason, null);
            }
            return (true, null, null, null, action);
        }

        /// <summary>
        /// Drops every access order this car shares with another car; InitializeTraffic throws if
        /// one is still present for a pair.
        /// </summary>
        public static void ClearTraffic(AbstractCar car)
        {
            foreach (var other in Scene.currentScene.Cars.Values)
            {
                if (other == car)
                    continue;
                var key = car.id < other.id ? Tuple.Create(car.id, other.id) : Tuple.Create(other.id, car.id);
                accessOrders.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Decides whether the car can take its next step without leaving the scene unable to
        /// finish. It first checks the step against each other car's held positions (giving
        /// blocked). It also notes cars that could not advance afterwards: those with pending locks
        /// (cting) and idle ones with escape routes (esc). It then simulates the car's pending
        /// route step by step, recursively pushing any car in the way. On a failed push it gathers
        /// the related cars and chooses between refusing, flagging idle cars for escape, or letting
        /// the car go. Returns (ok, blocked, stuck, error, post action).
        /// </summary>
        private static (bool, int[], int[], string, Action) ConflictionDetection(AbstractCar car, int syncNumber, int synclocal)
        {
            var blocked = new HashSet<int>();
            var stuckCars = new HashSet<int>();
            var cting = new HashSet<int>();
            var esc = new HashSet<int>();

            foreach (var other in Scene.currentScene.Cars.Values)
            {
                if (other == car)
                    continue;
                bool mine = car.id < other.id;
                var key = mine ? Tuple.Create(car.id, other.id) : Tuple.Create(other.id, car.id);
                if (!accessOrders.TryGetValue(key, out var ao) || !ao.mature)
                    continue;
                if (ao.forbidden)
                    return (false, null, null, "AO-forbidden", null);
                int myPos = mine ? ao.si : ao.sj;
                int otherPos = mine ? ao.sj : ao.si;
                int myNext = myPos + 1 & AoMsk;
                int otherStart = otherPos;
                bool blocking = false;
                for (int k = 0; k < other.status.holdingLocks.Length; otherPos = otherPos - 1 & AoMsk, k++)
                {
                    byte cur = ao.mat[MatIndex(myPos, otherPos, mine)];
                    if ((cur & 4) == 0)
                    {
                        if (syncNumber != globSyncNumber)
                            return (false, null, null, "obsoleted@b2", null);
                        throw new Exception(string.Format("Direct traffic controller wrong inner state, {0}-{1}({2},{3}:{4}) = {5}", car.id, other.id, myPos, k, otherPos, Convert.ToString(cur, 2).PadLeft(3, '0')));
                    }
                    byte next = ao.mat[MatIndex(myNext, otherPos, mine)];
                    if ((next & 4) != 0 && (next & (mine ? 1 : 2)) != 0)
                        continue;
                    blocking = true;
                    blocked.Add(other.id);
                }

                // Cell the other car would enter next after this car's step. If that cell does not
                // allow the other car, this move would hold it up.
                byte ahead = ao.mat[MatIndex(myNext, otherStart + 1 & AoMsk, mine)];
                bool otherMayGo = (ahead & 4) != 0 && (ahead & (mine ? 2 : 1)) != 0;
                if (!blocking && other.status.pendingLocks.Length != 0 && !otherMayGo)
                    cting.Add(other.id);
                if (!blocking && other.status.pendingLocks.Length == 0 && other.status.escape.Length != 0 && !otherMayGo)
                    esc.Add(other.id);
            }

            // Actions collected here run in TryLock only after a grant.
            Action post = () => { };
            bool checkedFailed = blocked.Any();
            bool exhaustedStop = false;
            // cord holds each car's simulated steps from its current position, all starting at 0.
            var cord = Scene.currentScene.Cars.Keys.ToDictionary(p => p, p => 0);
            int badC = -1;
            int badK = -1;
            int pushed = 0;
            // pl is a car's pending length; el adds its escape route and is the farthest a pushed
            // car may be moved.
            var pathLengths = Scene.currentScene.Cars.ToDictionary(p => p.Key, p => new
            {
                pl = p.Value.status.pendingLocks.Length,
                el = p.Value.status.pendingLocks.Length + p.Value.status.escape.Length
            });
            if (globSyncNumber != syncNumber)
                return (false, null, null, string.Format("obsoleted@b3({0}vs{1})", globSyncNumber, syncNumber), null);

            // ci is the 1-based simulated step of the car. fpush records the step at which pushing
            // was first needed. badC and badK name the pushing car and the car that could not be
            // pushed at the failed step.
            int ci = 1;
            bool needPush = false;
            var pushedH = new HashSet<AbstractCar>();
            var checkingCars = MoreEnumerable.Shuffle(Scene.currentScene.Cars.Values).ToArray();
            int fpush = 999999;
            var stuck = new Dictionary<int, bool>();
            var pushci = new Dictionary<int, int>();
            string dbg2 = "";

            // Runs the multi-car search once per call, using bit 4 (the current plan), for up to
            // maxSearchTime ms. A timed-out search still passes when little is left. For example,
            // 2 of 20 steps left with ratio 0.2 and minimal steps 10 passes, since 0.1 < 0.2 and
            // 10 < 18. An exhausted search (9999 remaining) sets exhaustedStop, and any failure
            // sets checkedFailed so later calls fail without searching.
            bool SearchPasses(int maxSearchTime = 1000)
            {
                if (checkedFailed)
                    return false;
                var (found, remaining, _) = TestSearch(car.id, 4, 1, maxSearchTime, 0);
                if (found)
                    return true;
                checkedFailed = true;
                if (remaining == 9999)
                {
                    exhaustedStop = true;
                    return false;
                }
                return (float)remaining / car.status.pendingLocks.Length < Scene.conf.Traffic_GoSearchUnfinishedRatio
                       && Scene.conf.Traffic_RouteDoneMinimalSteps < car.status.pendingLocks.Length - remaining;
            }

            // A car is finished once its simulated steps reach its status.negCord.
            bool Finished(AbstractCar zcar)
            {
                return cord[zcar.id] >= zcar.status.negCord;
            }

            // Tries to advance ccar one simulated step. For each unfinished other car with a
            // mature order, if ccar's next cell is not open to it, that car is pushed forward
            // until ccar may pass or the car is finished. ccar is marked stuck while it waits, so
            // a push chain that loops back to it fails. A car past the end of its escape route (or
            // of its pending route when Traffic_BB3NoEscape is set) becomes stuck.
            bool Push(AbstractCar ccar)
            {
                pushedH.Add(ccar);
                if (stuck.ContainsKey(ccar.id))
                    return false;
                if (cord[ccar.id] >= pathLengths[ccar.id].el || Scene.conf.Traffic_BB3NoEscape && cord[ccar.id] >= pathLengths[ccar.id].pl)
                {
                    stuck[ccar.id] = true;
                    return false;
                }
                // stride * c + offset, taken modulo the car count, gives this call's visiting
                // order over checkingCars.
                long stride = PushStrides[G.rnd.Next() % PushStrides.Length];
                int offset = G.rnd.Next();
                for (int c = 0; c < checkingCars.Length; c++)
                {
                    var other = checkingCars[(stride * c + offset) % checkingCars.Length];
                    if (ccar.id == other.id || Finished(other))
                        continue;
                    bool mine = ccar.id < other.id;
                    var key = mine ? Tuple.Create(ccar.id, other.id) : Tuple.Create(other.id, ccar.id);
                    if (!accessOrders.TryGetValue(key, out var ao) || !ao.mature)
                        continue;
                    int myPos = mine ? ao.si : ao.sj;
                    int otherPos = mine ? ao.sj : ao.si;
                    byte cur = ao.mat[MatIndex(myPos & AoMsk, otherPos & AoMsk, mine)];
                    if ((cur & 4) == 0)
                    {
                        if (globSyncNumber != syncNumber)
                            throw new Exception("obsoleted");
                        string msg = string.Format("WTF??, push {0} meet strange situation of confliction, between {1}/{2} at ({3}/{4}) = {5}, mature", ci, ccar.id, other.id, myPos, otherPos, cur);
                        Diagnosis.Post(msg, null, false);
                        throw new Exception(msg);
                    }
                    do
                    {
                        int myStep = cord[ccar.id] + 1;
                        int otherStep = cord[other.id];
                        byte next = ao.mat[MatIndex(myPos + myStep & AoMsk, otherPos + otherStep & AoMsk, mine)];
                        if ((next & 4) != 0 && (next & (mine ? 1 : 2)) != 0)
                            break;
                        needPush = true;
                        stuck[ccar.id] = true;
                        // pushci keeps, for each pushed car, the smallest step of its pusher at
                        // which it had to move; ReportedStuck compares that step with
                        // Traffic_BB3EscapeStopCI.
                        if (!pushci.TryGetValue(other.id, out int known) || known > myStep)
                            pushci[other.id] = myStep;
                        badC = ccar.id;
                        if (!Push(other))
                        {
                            if (badK == -1)
                                badK = other.id;
                            return false;
                        }
                        stuck.Remove(ccar.id);
                        pushed++;
                    } while (!Finished(other));
                }
                // The first step at which any pushing was needed is stored on the car for
                // diagnostics.
                if (needPush && pushed == 0)
                {
                    car.status.firstC = ccar.id;
                    fpush = ci;
                    car.status.firstPushN = ci;
                }
                cord[ccar.id]++;
                return true;
            }

            // A stuck car is reported when it has pending locks or was pushed at a step below
            // Traffic_BB3EscapeStopCI.
            bool ReportedStuck(int p)
            {
                return SimpleLib.GetCar(p).status.pendingLocks.Length != 0
                       || pushci.TryGetValue(p, out int at) && at < Scene.conf.Traffic_BB3EscapeStopCI;
            }

            // True when every idle escaper noted above has since been given pending locks. Each
            // one still idle is logged into dbg2 as "[E id]".
            bool EscapersBusy()
            {
                return esc.All(p =>
                {
                    if (SimpleLib.GetCar(p).status.pendingLocks.Length != 0)
                        return true;
                    dbg2 += string.Format("[E{0}]", p);
                    return false;
                });
            }

            // Adds a dbg2 marker for each cting car that seems not to be waiting. "a" marks a car
            // acquiring nothing whose last tested site is not -1. "z" marks a kind-3-blocked car
            // whose exhausted search failed at or before its current simulated step.
            bool CtingAllWaiting()
            {
                return cting.All(p =>
                {
                    var status = SimpleLib.GetCar(p).status;
                    if (status.aquiringLock == -1 && status.trafficTest != status.aquiringLock)
                    {
                        dbg2 += string.Format("a{0}", p);
                        return false;
                    }
                    if (status.blockedBy.Any(z => z.Item2 == 3) && cord[p] >= status.badPushN && status.bb3dbg2.Contains("eh"))
                    {
                        dbg2 += string.Format("z{0}:{1}", p, cord[p]);
                        return false;
                    }
                    return true;
                });
            }

            (bool, int[], int[], string, Action) Outcome()
            {
                // ok only when no direct blockers and no stuck cars were recorded.
                return (blocked.Count == 0 && stuckCars.Count == 0, blocked.ToArray(), stuckCars.ToArray(), null, post);
            }

            // One iteration per simulated step of the car. The loop ends early in three cases,
            // each ending it only if the full search also passes when Traffic_BB3CheckIfBreakEarly
            // is set. These are going past Traffic_DeadLockSearchDepth, passing
            // Traffic_BB3InitialDepth with no pushes yet, and running more than
            // Traffic_PushedSearchSpan steps past the first push. It also ends as soon as the car
            // is finished.
            while (ci <= car.status.pendingLocks.Length)
            {
                if ((ci > Scene.conf.Traffic_DeadLockSearchDepth
                     || pushed == 0 && ci > Scene.conf.Traffic_BB3InitialDepth
                     || fpush + Scene.conf.Traffic_PushedSearchSpan < ci)
                    && (!Scene.conf.Traffic_BB3CheckIfBreakEarly || SearchPasses(1000))
                    || Finished(car))
                    break;

                // stuck and pushci are reset for each step.
                stuck = new Dictionary<int, bool>();
                pushci = new Dictionary<int, int>();
                if (Push(car))
                {
                    ci++;
                    continue;
                }

                if (globSyncNumber != syncNumber)
                    return (false, null, null, "obsoleted@b3", null);
                // Diagnostics for the failure, stored on the car: the failing step, the cars
                // involved and the size of the stuck group.
                car.status.badPushN = ci;
                car.status.badK = badK;
                car.status.badC = badC;
                car.status.badGroupSz = stuck.Count;
                car.status.allpushN = pushed;
                // Becomes the "stuck:a,b;" prefix of bb3stat, which other cars parse below.
                string stuckText = "stuck:" + string.Join(",", stuck.Keys.Where(ReportedStuck)) + ";";
                // With letgo and Traffic_BB3AllowLetGo set, the analysis is skipped; Outcome still
                // reports any direct blockers.
                if (car.letgo && Scene.conf.Traffic_BB3AllowLetGo)
                {
                    Diagnosis.Post(string.Format("car {0} lock bb3 case letgo", car.id), "TrafficControl", true);
                    post += () => car.status.push_history("LG");
                    return Outcome();
                }

                // No direct blockers: a breadth-first walk from every car touched by the pushes.
                // It follows kind-1 and kind-2 blockers and the stuck lists other cars published
                // in bb3stat; cars that hold no locks are not expanded.
                if (!blocked.Any())
                {
                    var related = new HashSet<AbstractCar>(pushedH);
                    var queue = new Queue<AbstractCar>(pushedH);
                    var visited = new HashSet<AbstractCar>();
                    while (queue.Count > 0)
                    {
                        var current = queue.Dequeue();
                        if (visited.Contains(current) || current.status.holdingLocks.Length == 0)
                            continue;
                        visited.Add(current);
                        if (current != car)
                            related.Add(current);
                        foreach (var blocker in current.status.blockedBy.Where(p => p.Item2 <= 2).Select(p => SimpleLib.GetCar(p.Item1)))
                        {
                            if (!visited.Contains(blocker))
                                queue.Enqueue(blocker);
                        }
                        if (current.status.blockedBy.Any(p => p.Item2 == 3))
                        {
                            // "stuck:4,7;rcar:2;" becomes "stuck:4,7" and then ["stuck", "4,7"],
                            // which gives cars 4 and 7.
                            string[] parts = current.status.bb3stat.Split(';')[0].Split(':');
                            if (parts.Length != 0)
                            {
                                foreach (var stuckCar in parts[1].Split(',').Where(p => p != "").Select(p => SimpleLib.GetCar(int.Parse(p))))
                                {
                                    if (!visited.Contains(stuckCar))
                                        queue.Enqueue(stuckCar);
                                }
                            }
                        }
                    }
                    related.Remove(car);

                    string bb3dbg = "ct=" + string.Join(",", cting);
                    car.status.bb3stat = stuckText + "rcar:" + string.Join(",", related.Select(p => p.id)) + ";";
                    // rc3 holds the related cars whose blockers are all of kind 3.
                    var rc3 = related.Where(p => p.status.blockedBy.All(z => z.Item2 == 3) && p.status.blockedBy.Any()).ToArray();
                    bb3dbg = bb3dbg + "rc3=" + string.Join(",", rc3.Select(o => o.id)) + ",";
                    dbg2 = "";
                    int iters = 0;

                    bool escapersBusy = EscapersBusy();
                    dbg2 = dbg2 + "I" + (escapersBusy ? "1" : "0");
                    // The analysis goes further only when every idle escaper is busy; otherwise
                    // the step is refused with iters set to 0.
                    if (escapersBusy)
                    {
                        // If the full search finds a way, the car is let go and "c" is recorded.
                        if (SearchPasses(1000))
                        {
                            Diagnosis.Post(string.Format("car {0} lock {1} bb3 case checked", car.id, car.status.pendingLocks[0]), "TrafficControl", true);
                            post += () => car.status.push_history("c");
                            return Outcome();
                        }
                        // An exhausted search is marked "eh", which DetectLivelockRing and
                        // CtingAllWaiting look for.
                        if (exhaustedStop)
                        {
                            dbg2 += "eh";
                            iters = 0;
                        }
                        else
                        {
                            // Related cars that appear stuck for non-traffic reasons: refused by a
                            // BeforeLock callback ("BUSINESS"), idle with auto escape pending
                            // ("ESC"), or simply idle ("IDLE"). Cars whose escape failed are left
                            // out.
                            var logicBad = related.Select<AbstractCar, (AbstractCar car, string reason)>(p =>
                                {
                                    if (p.status.pendingLocks.Length != 0)
                                        return p.status.TCStat.Contains("BeforeLock") ? (p, "BUSINESS") : (null, "/");
                                    if (p.status.TCStat.Contains("EscEx"))
                                        return (null, "/");
                                    return p.status.auto_escape ? (p, "ESC") : (p, "IDLE");
                                })
                                .Where(p => p.car != null)
                                .ToArray();
                            // These cars are reported: the event fires at most once per second,
                            // and the log only when bb3dbg2 has no "logic:" yet. Idle ones are
                            // flagged for auto escape, and all are added to stuckCars so the
                            // refusal names them.
                            if (logicBad.Length != 0 && ci < Scene.conf.Traffic_BB3EscapeStopCI)
                            {
                                if (OnBadLogicVehicleBlockingScene != null && on_bad_logic.AddSeconds(1d) < DateTime.Now)
                                {
                                    OnBadLogicVehicleBlockingScene(logicBad.ToArray());
                                    on_bad_logic = DateTime.Now;
                                }
                                string logicText = string.Join(",", logicBad.Select(p => string.Format("{0}:{1}", p.car.id, p.reason)));
                                if (!car.status.bb3dbg2.Contains("logic:"))
                                    Diagnosis.Post(string.Format("car {0} found logic bad:{1}", car.id, logicText), "TrafficControl", true);
                                dbg2 = dbg2 + ";logic:" + logicText;
                                foreach (var bad in logicBad)
                                {
                                    if (Scene.conf.Auto_Escape && bad.reason == "IDLE")
                                        bad.car.status.auto_escape = true;
                                    stuckCars.Add(bad.car.id);
                                }
                            }
                            else
                            {
                                // Called only for the dbg2 markers it adds; its result is not
                                // used.
                                CtingAllWaiting();
                                dbg2 += ",cd=11";
                                // iters resumes from the count stored on the car at its previous
                                // refusal. thisr, a snapshot of each related car's stop counters,
                                // is compared with the one that refusal stored in rr.
                                iters = car.status.bb3iters;
                                var thisr = related.Select<AbstractCar, (int, int, int)>(rc => (rc.id, rc.status.trafficStopped.Item1, rc.status.trafficStopped.Item2)).ToArray();
                                if (related.Any(rc => car.status.rr.All(zc => zc.Item1 != rc.id)))
                                {
                                    car.status.rr = thisr;
                                    iters = 0;
                                }
                                else if (iters == 0 || related.All(rc => car.status.rr.Any(zc => zc.Item1 == rc.id && (zc.Item2 < rc.status.trafficStopped.Item1 || zc.Item3 < rc.status.trafficStopped.Item2 || zc.Item2 < rc.status.latestTrafficGSync.Item1))))
                                {
                                    car.status.rr = thisr;
                                    iters++;
                                }
                                // Past Traffic_BB3AllowGoIterations rounds, or once counting has
                                // started and the car's own same-sync stops exceed that limit, the
                                // car may still be let go, recording "m" plus the step. That needs
                                // every rc3 car to have counted or have debug text, and the
                                // failing step to be beyond Traffic_BB3AllowGoCI.
                                if (iters > Scene.conf.Traffic_BB3AllowGoIterations || iters > 0 && car.status.trafficStopped.Item2 > Scene.conf.Traffic_BB3AllowGoIterations)
                                {
                                    if (rc3.All(p => p.status.bb3iters > 0 || p.status.bb3dbg2 != ""))
                                    {
                                        if (ci > Scene.conf.Traffic_BB3AllowGoCI)
                                        {
                                            Diagnosis.Post(string.Format("car {0} lock {1} bb3 case max iterations, allow go ci={2}, iters={3}, rrc3.len={4}", car.id, car.status.pendingLocks[0], ci, iters, rc3.Length), "TrafficControl", true);
                                            post += () => car.status.push_history(string.Format("m{0}", ci));
                                            return Outcome();
                                        }
                                        dbg2 += "ci";
                                    }
                                    else
                                    {
                                        dbg2 += "c2,";
                                    }
                                }
                            }
                        }
                    }
                    // Stored for the car's next refusal and for other cars' analysis.
                    car.status.bb3dbg = bb3dbg;
                    car.status.bb3iters = iters;
                    car.status.bb3dbg2 = dbg2;
                }
                else
                {
                    car.status.bb3stat = stuckText;
                    car.status.bb3iters = 0;
                }
                // Refusal: the car that could not push is recorded as stuck, which makes ok false.
                stuckCars.Add(badC);
                return Outcome();
            }

            // The simulation completed without a failed push.
            post += () => car.status.push_history("_");
            car.status.firstC = -1;
            car.status.firstPushN = 999999;
            car.status.badK = -1;
            return Outcome();
        }

        /// <summary>
        /// Removes nonstop sites and keeps the order of the rest.
        /// </summary>
        internal static int[] RemoveNonstopSites(IEnumerable<int> seq)
        {
            return seq.Where(id => !getSiteInfo(id).si.nonstop).ToArray();
        }

        /// <summary>
        /// Adds forecast-only conflicts for the car's planned route myRawPending, which may contain
        /// nonstop sites. The route is split into segments between consecutive stop sites, each
        /// tagged with a virtual track. A segment's nonstop site conflicting with another car's
        /// stop site adds a track-site conflict. A nonstop site conflicting with a site in one of
        /// the other car's segments adds a track-track conflict in both directions.
        /// </summary>
        internal static void ApplyNonstopAuxConflicts(AbstractCar car, CarProgram cp, int[] myRawPending)
        {
            bool Conflicts(int a, int b) => IsPairAtomic(a, b);

            bool Nonstop(int id) => getSiteInfo(id).si.nonstop;

            (int track, int[] nonstops, int[] sites)[] Segments(int[] rawSeq)
            {
                // Example: [10, 11, 12, 13, 14] with 11 and 12 nonstop gives (track 10–13, [11,
                // 12], [10, 11, 12, 13]) and (track 13–14, [], [13, 14]). A route with fewer than
                // two stop sites gives no segments.
                int[] stops = rawSeq.Where(id => !Nonstop(id)).ToArray();
                if (stops.Length < 2)
                    return Array.Empty<(int, int[], int[])>();
                var list = new List<(int, int[], int[])>();
                int from = 0;
                for (int e = 0; e < stops.Length - 1; e++)
                {
                    int start = stops[e];
                    int end = stops[e + 1];
                    // from keeps the search moving forward, so a site that appears twice is
                    // matched in route order.
                    int startIdx = Array.IndexOf(rawSeq, start, from);
                    int endIdx = Array.IndexOf(rawSeq, end, startIdx + 1);
                    if (startIdx != -1 && endIdx != -1 && endIdx > startIdx)
                    {
                        from = endIdx;
                        int[] span = rawSeq.Skip(startIdx).Take(endIdx - startIdx + 1).ToArray();
                        int[] nonstops = span.Skip(1).Take(span.Length - 2).Where(Nonstop).ToArray();
                        int track = cp.auxConflicts.GetVTrack(start, end);
                        list.Add((track, nonstops, span));
                    }
                }
                return list.ToArray();
            }

            if (myRawPending.Length == 0)
                return;
            var mySegments = Segments(myRawPending);
            if (mySegments.Length == 0)
                return;

            foreach (var other in Scene.currentScene.Cars.Values)
            {
                if (other == car || other.status.holdingLocks.Length == 0)
                    continue;
                int[] scope, holding, pending, escape;
                // The copies are taken under the global lock so the four arrays agree with each
                // other.
                lock (syncTrafficSequence)
                {
                    scope = other.status.seqScope.ToArray();
                    holding = other.status.holdingLocks.ToArray();
                    pending = other.status.pendingLocks.ToArray();
                    escape = other.status.escape.ToArray();
                }

                int[] route;
                // The other car's route starts at its first held site within its window, or at the
                // window's start if that site is not there. Without a window the route is holding
                // + pending + escape.
                if (scope.Length != 0)
                {
                    int first = holding.Length != 0 ? holding[0] : scope[0];
                    int idx = Array.IndexOf(scope, first);
                    if (idx < 0)
                        idx = 0;
                    route = scope.Skip(idx).ToArray();
                }
                else
                {
                    route = holding.Concat(pending).Concat(escape).ToArray();
                }
                if (route.Length == 0)
                    continue;

                int[] stopSites = route.Where(id => !Nonstop(id)).ToArray();
                var otherSegments = Segments(route);
                foreach (var seg in mySegments)
                {
                    if (seg.nonstops.Length == 0)
                        continue;
                    foreach (int csite in stopSites)
                    {
                        if (seg.nonstops.Any(ns => Conflicts(ns, csite)))
                            cp.auxConflicts.AddTrackSite(seg.track, other, csite);
                    }
                }
                foreach (var me in mySegments)
                {
                    foreach (var ce in otherSegments)
                    {
                        if (me.nonstops.Length == 0 && ce.nonstops.Length == 0)
                            continue;
                        if (me.nonstops.Any(ns => ce.sites.Any(cs => Conflicts(ns, cs)))
                            || ce.nonstops.Any(ns => me.sites.Any(ms => Conflicts(ns, ms))))
                        {
                            cp.auxConflicts.AddTrackTrack(me.track, other, ce.track);
                            cp.auxConflicts.AddTrackTrack(ce.track, other, me.track);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the access order between the car and every other car holding locks, and throws
        /// if one already exists for a pair. Only row 0, the car at its first held lock, is filled.
        /// Each column, one per site of the other car's route, says whether the other car may be at
        /// that site then.
        /// </summary>
        internal static void InitializeTraffic(AbstractCar car, ForecastingInfo cp, bool escaping)
        {
            foreach (var other in Scene.currentScene.Cars.Values)
            {
                if (other == car || other.status.holdingLocks.Length == 0)
                    continue;
                bool mine = car.id < other.id;
                var key = mine ? Tuple.Create(car.id, other.id) : Tuple.Create(other.id, car.id);
                if (accessOrders.TryGetValue(key, out var ao))
                    throw new Exception(string.Format("AO already initialized? for {0} - {1}", car.id, other.id));
                ao = new AccessOrder();
                int[] route = other.status.holdingLocks.Concat(other.status.pendingLocks).Concat(other.status.escape).ToArray();
                int myPos = mine ? ao.si : ao.sj;
                // Columns are placed so the other car's newest held lock lands on column 0, its
                // pointer. Holding 3 locks gives columns 1022, 1023 and 0 for the held sites, then
                // 1, 2 and so on for the rest.
                int otherPos = (mine ? ao.sj : ao.si) - other.status.holdingLocks.Length + 1 & AoMsk;
                // The other car's move bit, plus the plan bit unless the car is escaping.
                byte val = (byte)(mine ? 2 : 1);
                if (!escaping)
                    val |= 4;
                // val carries over from column to column: once a conflict sets it to 0, every
                // later column stays 0 until a sink site sets it to 7.
                for (int k = 0; k < route.Length; k++)
                {
                    int myHead = car.status.holdingLocks[0];
                    if (IsPairAtomic(myHead, route[k]) || cp.auxConflicts.TestSiteSite(other, myHead, route[k]))
                    {
                        val = 0;
                    }
                    else if (k > 0)
                    {
                        int track = cp.auxConflicts.GetVTrack(route[k - 1], route[k]);
                        if (cp.auxConflicts.TestSiteSite(other, myHead, route[k]) || cp.auxConflicts.TestTrackSite(other, track, myHead))
                            val = 0;
                    }
                    var myInfo = getSiteInfo(myHead);
                    var otherInfo = getSiteInfo(route[k]);
                    // A non-terminal sink on either side opens the cell to both cars and the plan
                    // (7 = 1 | 2 | 4).
                    if (myInfo.si.sink && !myInfo.si.terminal || otherInfo.si.sink && !otherInfo.si.terminal)
                        val = 7;
                    // Conflicting with a site the other car already holds rules the pair out,
                    // unless the car is escaping.
                    if (k < other.status.holdingLocks.Length && val == 0 && !escaping)
                        throw new Exception(string.Format("car {0} is conflict with {1} at the first place!", car, other));
                    ao.mat[MatIndex(myPos, otherPos, mine)] = val;
                    otherPos = otherPos + 1 & AoMsk;
                }
                // Stored before mature is set; readers skip orders that are not yet mature.
                accessOrders[key] = ao;
                ao.mature = true;
            }
        }

        /// <summary>
        /// Computes, on a task, the access orders between the car's new pending route and every
        /// other car with locks, starting at pending step st. For each pair it fills the step
        /// cells, marks every cell from which both cars can still reach an end, and finally makes
        /// that mark the plan. Before that, cells the old plan allows but the new one cannot finish
        /// from make the pair forbidden and raise gsync. A multi-car search over the new marks must
        /// also not fail outright. initializer supplies the pending route and the index of its real
        /// tail, and aoGetter can supply a substitute order for each other car.
        /// </summary>
        internal static Task ForecastTraffic(AbstractCar car, int st, string name, CarProgram cp, Func<(int[], int)> initializer, Func<int, AccessOrder> aoGetter = null, bool isHijack = false)
        {
            long tic = G.watch.ElapsedTicks;
            var (pending, actualPendingTailID) = initializer();
            // Number of steps the major car must go beyond its current pending list in the search:
            // tail index 9 with 7 pending gives 3.
            int extrapl = actualPendingTailID + 1 - car.status.pendingLocks.Length;
            // Registers virtual tracks for the route's consecutive site pairs before the parallel
            // phase starts.
            for (int c = 1; c < pending.Length; c++)
                cp.auxConflicts.GetVTrack(pending[c - 1], pending[c]);
            // Two reachability entries per step: from the car's current step, st steps (plus one
            // for a hijack) taken from the old list, then the program's own entries. Together they
            // must come to pending * 2.
            var my_reach = car.reachabilities
                .Skip(car.status.holdingLocks.Length * 2 - 1)
                .Take(st * 2 + (isHijack ? 2 : 0))
                .Concat(cp.reachability)
                .ToArray();
            if (Scene.conf.useReachability && pending.Length * 2 != my_reach.Length)
                throw new Exception(string.Format("Program {0} has wrong reachability length={1}, pendingL={2}", name, my_reach.Length, pending.Length));
            int lastHeld = car.status.holdingLocks.Last();
            cp.auxConflicts.GetVTrack(lastHeld, pending[0]);
            if (st < 0)
                throw new Exception(string.Format("forecast starting from {0}?", st));

            var records = new List<ForecastRecord>();
            foreach (var other in Scene.currentScene.Cars.Values)
            {
                if (other == car || other.status.holdingLocks.Length == 0)
                    continue;
                bool mineFirst = car.id < other.id;
                var key = mineFirst ? Tuple.Create(car.id, other.id) : Tuple.Create(other.id, car.id);
                if (!accessOrders.TryGetValue(key, out var order))
                    continue;
                if (aoGetter != null)
                    order = aoGetter(other.id);
                int[] route = other.status.holdingLocks.Concat(other.status.pendingLocks).Concat(other.status.escape).ToArray();
                var otherReach = other.reachabilities.ToArray();
                if (Scene.conf.useReachability && otherReach.Length != route.Length * 2 - 1)
                    throw new Exception(string.Format("Program {0} detects wrong reachability length for car {1}({2}), len(hpe)={3}, len(cr)={4}", name, other.name, other.id, route.Length, otherReach.Length));
                int si = mineFirst ? order.si : order.sj;
                int sj = mineFirst ? order.sj : order.si;
                // vsj is the column of the other car's oldest held lock, and cl is its route
                // length counted from its newest held lock, which sits at sj.
                int vsj = sj - other.status.holdingLocks.Length + 1 & AoMsk;
                records.Add(new ForecastRecord
                {
                    ao = order,
                    ccar = other,
                    cl = route.Length - other.status.holdingLocks.Length + 1,
                    vcpending = route,
                    escapeLen = other.status.escape.Length,
                    si = si,
                    sj = sj,
                    vsj = vsj,
                    hds = other.status.holdingLocks.Length,
                    creach = otherReach,
                    hl = car.status.holdingLocks.Length,
                    chl = other.status.holdingLocks.Length
                });
            }

            return Task.Run(() =>
            {
                // Program state tags at start; each pair's istate follows them as this car moves.
                string[] o_istate = cp.cpTags.Get<string[]>() ?? Array.Empty<string>();
                var my_smanip = MoreEnumerable.ToHashSet(my_reach.SelectMany(p => p.declare.Concat(p.clear)));

                // Tags that no other car declares or clears, and that the oracle does not hold,
                // must meet every step's require and reject lists, simulated along the route;
                // otherwise the plan is refused.
                if (Scene.conf.useReachability)
                {
                    var astates = MoreEnumerable.ToHashSet(records.SelectMany(p => p.creach).SelectMany(p => p.declare.Concat(p.clear)));
                    bool Unattended(string p) => !astates.Contains(p) && !Scene.conf.status.oracleStates.Contains(p);
                    var initialState = MoreEnumerable.ToHashSet(o_istate.Where(Unattended));
                    if (initialState.Any())
                    {
                        for (int step = 0; step < pending.Length; step++)
                        {
                            var reach = my_reach[step * 2 + 1];
                            var missing = reach.require.Where(p => Unattended(p) && !initialState.Contains(p)).ToArray();
                            var present = reach.reject.Where(p => Unattended(p) && initialState.Contains(p)).ToArray();
                            if (missing.Any() || present.Any())
                            {
                                throw new Exception("Program " + name + " detects unattended reachability unsatisfied. Required but missing states: `" + string.Join(",", missing) + "`, Rejected but present states: `" + string.Join(",", present) + "`. Either add to oracle or have a vehicle take care of these states!");
                            }
                            if (reach.declare.Count + reach.clear.Count > 0)
                            {
                                reach.declare.ForEach(p => initialState.Add(p));
                                reach.clear.ForEach(p => initialState.Remove(p));
                            }
                        }
                    }
                }

                var propagateActions = new ConcurrentQueue<Action>();
                var applyActions = new ConcurrentQueue<Action>();
                var badpair = new ConcurrentQueue<(ForecastRecord, int, int)>();

                Parallel.ForEach(records, r =>
                {
                    bool mine = car.id < r.ccar.id;
                    int Index(int x, int y) => MatIndex(x, y, mine);

                    var c_smanip = MoreEnumerable.ToHashSet(r.creach.SelectMany(p => p.declare.Concat(p.clear)));
                    var istate = MoreEnumerable.ToHashSet(o_istate);

                    // Clears the reachable mark over the pair's region; 239 keeps every bit except
                    // 16.
                    for (int step = 0, row = r.si; step <= pending.Length; step++, row = row + 1 & AoMsk)
                        for (int cs = 0, column = r.vsj; cs < r.vcpending.Length; cs++, column = column + 1 & AoMsk)
                            r.ao.mat[Index(row, column)] &= 239;

                    // A mature order keeps its rows before step st; a new order is filled from the
                    // first step.
                    int pos = r.ao.mature ? st : 0;
                    int myRow = r.si + pos & AoMsk;
                    int reachStep = 0;
                    while (pos < pending.Length)
                    {
                        int prevRow = myRow;
                        myRow = myRow + 1 & AoMsk;
                        int prevCol = 0;
                        // jstate starts as this car's states before this step and collects the
                        // other car's declares and clears along its route; istate then takes this
                        // step's own effects.
                        var jstate = MoreEnumerable.ToHashSet(istate);
                        var ours = my_reach[reachStep * 2 + 1];
                        if (Scene.conf.useReachability && ours.declare.Count + ours.clear.Count > 0)
                        {
                            ours.declare.ForEach(p => istate.Add(p));
                            ours.clear.ForEach(p => istate.Remove(p));
                        }

                        int col = r.vsj;
                        for (int t = 0; t < r.vcpending.Length; t++)
                        {
                            // Builds v for the cell (this car after step pos, other car at route
                            // index t). This car may enter from the cell above if that cell is
                            // non-zero and its track does not meet the other's site; the other car
                            // may enter from the left under the mirrored rule. Pair-atomic sites
                            // close the cell, as does any unmet requirement of either car on
                            // states the other manipulates. Bit 8 marks conflicting tracks, and a
                            // non-terminal sink opens the cell to both cars (3). Bit 4 is set
                            // later.
                            int v = 0;
                            if (r.ao.mat[Index(prevRow, col)] > 0)
                            {
                                int myTrack = cp.auxConflicts.GetVTrack(pos == 0 ? lastHeld : pending[pos - 1], pending[pos]);
                                if (!tracksiteConflictions.Test(myTrack, r.vcpending[t]) && !cp.auxConflicts.TestTrackSite(r.ccar, myTrack, r.vcpending[t]))
                                    v |= mine ? 1 : 2;
                            }
                            if (t > 0 && r.ao.mat[Index(myRow, prevCol)] > 0)
                            {
                                int theirTrack = cp.auxConflicts.GetVTrack(r.vcpending[t - 1], r.vcpending[t]);
                                if (!tracksiteConflictions.Test(theirTrack, pending[pos]) && !cp.auxConflicts.TestTrackSite(r.ccar, theirTrack, pending[pos]))
                                    v |= mine ? 2 : 1;
                            }
                            if (IsPairAtomic(pending[pos], r.vcpending[t]) || cp.auxConflicts.TestSiteSite(r.ccar, pending[pos], r.vcpending[t]))
                                v = 0;

                            if (Scene.conf.useReachability)
                            {
                                var theirs = r.creach[t * 2];
                                if (theirs.declare.Count + theirs.clear.Count > 0)
                                {
                                    theirs.declare.ForEach(p => jstate.Add(p));
                                    theirs.clear.ForEach(p => jstate.Remove(p));
                                }
                                if (theirs.require.Any(p => my_smanip.Contains(p) && !istate.Contains(p))
                                    || theirs.reject.Any(p => my_smanip.Contains(p) && istate.Contains(p)))
                                    v = 0;
                                if (ours.require.Any(p => c_smanip.Contains(p) && !jstate.Contains(p))
                                    || ours.reject.Any(p => c_smanip.Contains(p) && jstate.Contains(p)))
                                    v = 0;
                            }

                            if (v != 0 && t > 0)
                            {
                                int myEdge = cp.auxConflicts.GetVTrack(pos == 0 ? lastHeld : pending[pos - 1], pending[pos]);
                                int theirEdge = cp.auxConflicts.GetVTrack(r.vcpending[t], r.vcpending[t - 1]);
                                if (tracktrackConflictions.Test(myEdge, theirEdge) || cp.auxConflicts.TestTrackTrack(r.ccar, myEdge, theirEdge))
                                    v |= 8;
                            }

                            var myInfo = getSiteInfo(pending[pos]);
                            var otherInfo = getSiteInfo(r.vcpending[t]);
                            if (myInfo.si.sink && !myInfo.si.terminal || otherInfo.si.sink && !otherInfo.si.terminal)
                                v = 3;
                            r.ao.mat[Index(myRow, col)] = (byte)v;
                            prevCol = col;
                            col = col + 1 & AoMsk;
                        }
                        pos++;
                        reachStep++;
                    }

                    var frontier = new List<Tuple<int, int>>();
                    // Goal cells. sim is the row of this car's real tail and sjm the column of the
                    // other car's end before its escape; myEnd and otherEnd are the ends of the
                    // full routes.
                    int sim = r.si + actualPendingTailID + 1 & AoMsk;
                    int sjm = r.sj + r.cl - 1 - r.escapeLen & AoMsk;
                    int myEnd = r.si + pending.Length & AoMsk;
                    int otherEnd = r.sj + r.cl - 1 & AoMsk;

                    // A goal cell counts only if it is non-zero; it gets mark 16 and seeds the
                    // backward search.
                    bool Seed(int x, int y)
                    {
                        if (r.ao.mat[Index(x, y)] == 0)
                            return false;
                        r.ao.mat[Index(x, y)] |= 16;
                        frontier.Add(Tuple.Create(x, y));
                        return true;
                    }

                    Seed(myEnd, sjm);
                    Seed(sim, otherEnd);
                    Seed(myEnd, otherEnd);
                    // When the other car's last non-escape site is terminal, the code scans back
                    // up the rows from sim at column sjm for the first non-zero cell. The next
                    // block does the same along the columns when this car's tail site is terminal.
                    if (getSiteInfo(r.vcpending[r.vcpending.Length - 1 - r.escapeLen]).si.terminal)
                    {
                        int scan = sim;
                        int stop = r.si;
                        do
                        {
                            if (Seed(scan, sjm))
                                break;
                            scan = scan - 1 & AoMsk;
                        } while (scan != stop);
                    }
                    if (actualPendingTailID >= 0 && getSiteInfo(pending[actualPendingTailID]).si.terminal)
                    {
                        int scan = sjm;
                        int stop = r.sj;
                        do
                        {
                            if (Seed(sim, scan))
                                break;
                            scan = scan - 1 & AoMsk;
                        } while (scan != stop);
                    }

                    // No usable goal cell means the two routes cannot both finish, so the forecast
                    // fails and names the other car.
                    if (frontier.Count == 0)
                    {
                        Console.WriteLine(string.Format("* Forecast script {0} failed, {1}({2}) conflict with {3}({4}), pending locks rolled back.", name, car.name, car.id, r.ccar.name, r.ccar.id));
                        car.AppendDebug(string.Format("Forecasting {0} found route for {1} conflict with {2}. ", name, car.id, r.ccar.id)
                                        + "route:[" + string.Join(",", new[] { st > 0 ? car.status.pendingLocks[st - 1] : car.status.holdingLocks.Last() }.Concat(car.status.pendingLocks.Skip(st)))
                                        + "] vs [" + string.Join(",", new[] { r.ccar.status.holdingLocks.Last() }.Concat(r.ccar.status.pendingLocks)) + "]", "S");
                        throw new ForecastConflictionException(string.Format("Forecasting {0} found route for {1} conflict with {2}", name, car.id, r.ccar.id))
                        {
                            conflictingCars = new[] { r.ccar }
                        };
                    }

                    // Deferred so that every pair is filled before any pair is propagated; runs in
                    // the first parallel batch.
                    propagateActions.Enqueue(() =>
                    {
                        // Backward breadth-first search. A cell's upper neighbour is marked when
                        // this car may step into the cell, and its left neighbour when the other
                        // car may. The search stops at the start row and at the oldest-lock
                        // column.
                        while (frontier.Any())
                        {
                            var nextFrontier = new List<Tuple<int, int>>();
                            foreach (var cell in frontier)
                            {
                                int prevMy = cell.Item1 - 1 & AoMsk;
                                int prevOther = cell.Item2 - 1 & AoMsk;
                                byte cur = r.ao.mat[Index(cell.Item1, cell.Item2)];
                                byte neighbor = r.ao.mat[Index(prevMy, cell.Item2)];
                                if ((cur & (mine ? 1 : 2)) != 0 && cell.Item1 != r.si && CanPropagate(neighbor))
                                {
                                    r.ao.mat[Index(prevMy, cell.Item2)] |= 16;
                                    nextFrontier.Add(Tuple.Create(prevMy, cell.Item2));
                                }
                                neighbor = r.ao.mat[Index(cell.Item1, prevOther)];
                                if ((cur & (mine ? 2 : 1)) != 0 && cell.Item2 != r.vsj && CanPropagate(neighbor))
                                {
                                    r.ao.mat[Index(cell.Item1, prevOther)] |= 16;
                                    nextFrontier.Add(Tuple.Create(cell.Item1, prevOther));
                                }
                            }
                            frontier = nextFrontier;
                        }

                        // Every combination of the two cars' currently held positions must be
                        // reachable; otherwise they already conflict where they stand.
                        for (int mh = 0; mh < r.hl; mh++)
                        {
                            for (int oh = 0; oh < r.chl; oh++)
                            {
                                if ((r.ao.mat[Index(r.si - mh & AoMsk, r.sj - oh & AoMsk)] & 16) == 0)
                                {
                                    throw new ForecastConflictionException(string.Format("Forecasting {0} found route for {1} conflict with {2} at first place (p{3}-p{4})!", name, car.id, r.ccar.id, mh, oh))
                                    {
                                        conflictingCars = new[] { r.ccar }
                                    };
                                }
                            }
                        }

                        // Within the real-route region, a cell the old plan allows (bit 4) but the
                        // new marks do not reach is a bad pair. One per record is enough, so the
                        // scan returns at the first.
                        for (int ms = 0, mRow = r.si; ms <= actualPendingTailID; ms++)
                        {
                            for (int os = 0, oCol = r.vsj; os < r.cl - r.escapeLen; os++)
                            {
                                byte cell = r.ao.mat[Index(mRow, oCol)];
                                if ((cell & 4) != 0 && (cell & 16) == 0)
                                {
                                    badpair.Enqueue((r, ms, os));
                                    return;
                                }
                                if (oCol == sjm)
                                    break;
                                oCol = oCol + 1 & AoMsk;
                            }
                            if (mRow == sim)
                                break;
                            mRow = mRow + 1 & AoMsk;
                        }
                    });

                    // Deferred apply step: reached cells join the plan and all others leave it;
                    // 251 keeps every bit except 4. The cell at both cars' current positions must
                    // stay in the plan, and clearing it throws.
                    applyActions.Enqueue(() =>
                    {
                        for (int ms = 0, wRow = r.si; ms <= pending.Length; ms++, wRow = wRow + 1 & AoMsk)
                        {
                            for (int os = 0, wCol = r.vsj; os < r.vcpending.Length; os++, wCol = wCol + 1 & AoMsk)
                            {
                                int idx = Index(wRow, wCol);
                                if ((r.ao.mat[idx] & 16) != 0)
                                {
                                    r.ao.mat[idx] |= 4;
                                }
                                else
                                {
                                    if (r.ao.si == (mine ? wRow : wCol) && r.ao.sj == (mine ? wCol : wRow))
                                    {
                                        Scene.conf.status.trafficDiagnosis = string.Format("{0}:{1}-{2}:{3}", car.id, r.ao.si, r.ccar.id, r.ao.sj);
                                        throw new Exception(string.Format("Barrier failed, tries to forbid {0}:{1}-{2}:{3}", car.id, r.ao.si, r.ccar.id, r.ao.sj));
                                    }
                                    r.ao.mat[idx] &= 251;
                                }
                            }
                        }
                        r.ao.mature = true;
                        r.ao.forbidden = false;
                    });
                });

                // Exceptions from these actions reach whoever awaits the task, wrapped in an
                // AggregateException.
                Parallel.ForEach(propagateActions, act => act());

                // For bad pairs, gsync is raised so that TryLock attempts in progress see stale
                // data. The held-position corner must still be reachable, or an
                // EscapeConflictionException proposes an escape plan. The orders are then
                // forbidden, and TryLock refuses with "AO-forbidden" until applyActions clears the
                // flag.
                if (badpair.Any())
                {
                    lock (syncTrafficSequence)
                    {
                        addGSync(car);
                        foreach (var (record, myStep, otherStep) in badpair)
                        {
                            bool mine = car.id < record.ccar.id;
                            int row = mine ? record.ao.si : record.ao.sj;
                            for (int t = 0; t < car.status.holdingLocks.Length; t++)
                            {
                                int column = mine ? record.ao.sj : record.ao.si;
                                for (int v = 0; v < record.ccar.status.holdingLocks.Length; v++)
                                {
                                    if ((record.ao.mat[MatIndex(row, column, mine)] & 16) == 0)
                                    {
                                        throw new EscapeConflictionException(
                                            string.Format("Forecasting {0} found ({1}:{2}@site{3},", name, car.id, myStep, car.status.holdingLocks.Last())
                                            + string.Format("{0}:{1}@site{2}) is not consistent with current AccessOrder state! Consider perform escaping.", record.ccar.id, otherStep - record.hds + 1, record.ccar.status.holdingLocks.Last()))
                                        {
                                            escapePlan = car.escapePlan ?? record.ccar.escapePlan
                                        };
                                    }
                                    column = column - 1 & AoMsk;
                                }
                                row = row - 1 & AoMsk;
                            }
                        }
                        foreach (var pair in badpair)
                            pair.Item1.ao.forbidden = true;
                    }
                }

                // Multi-car search over the new marks (bit 16): this car moves alone for its first
                // Forecast_MajorCarGoStep steps and aims extrapl steps past its pending list.
                // Failure by exhaustion, or by timeout in strict mode, lifts the forbidden flags
                // and fails the forecast. Otherwise a timeout only adds "multicar not sure" to the
                // log.
                string multicar = "";
                if (!Scene.conf.Forecast_IgnoreMultiCarSearch)
                {
                    var (found, remaining, _) = TestSearch(car.id, 16, Scene.conf.Forecast_MajorCarGoStep, 5000, extrapl);
                    if (!found)
                    {
                        if (Scene.conf.Forecast_MultiCarSearchStrict || remaining == 9999)
                        {
                            foreach (var pair in badpair)
                                pair.Item1.ao.forbidden = false;
                            throw new Exception("Multi-car traffic search no result, " + (remaining == 9999 ? "Exhausted" : "Timeout") + "]");
                        }
                        multicar = ", multicar not sure";
                    }
                }
                car.status.st_site = pending[st];
                // The new plans take effect only here, after every check has passed.
                Parallel.ForEach(applyActions, act => act());
                Console.WriteLine(string.Format("> Forecast precompute traffic{0}, time={1}ms", multicar, (double)(G.watch.ElapsedTicks - tic) / Stopwatch.Frequency * 1000d));
            });
        }

        /// <summary>
        /// A neighbour may be marked when it is not marked yet and at least one car may enter it.
        /// </summary>
        private static bool CanPropagate(byte val)
        {
            return (val & 16) == 0 && ((val & 1) != 0 || (val & 2) != 0);
        }

        /// <summary>
        /// Takes a snapshot, under the global lock, of each car's step limit and escaping flag and
        /// of every access order's current positions. The limit is the pending length for majorCar
        /// and pending + escape for the others; escaping is true for majorCar when it has an escape
        /// route. Without ComputeTerminalTraffic the limit stops one step before the first terminal
        /// site: pending [5, 8, 9] with 8 terminal gives limit 0 and escaping true. The escape scan
        /// runs afterwards and, if it finds a terminal, sets the limit from that position.
        /// </summary>
        private static (Dictionary<Tuple<int, int>, (int, int)>, Dictionary<int, (int, bool)>) GenerateTestDicts(int majorCar)
        {
            Dictionary<int, (int, bool)> carLimits;
            bool cct = Scene.conf.ComputeTerminalTraffic;
            Dictionary<Tuple<int, int>, (int, int)> positions;
            lock (syncTrafficSequence)
            {
                carLimits = SimpleLib.GetAllCars().ToDictionary(p => p.id, p =>
                {
                    int limit = majorCar == p.id ? p.status.pendingLocks.Length : p.status.pendingLocks.Length + p.status.escape.Length;
                    bool escaping = majorCar == p.id && p.status.escape.Length != 0;
                    if (!cct)
                    {
                        for (int d = 0; d < p.status.pendingLocks.Length; d++)
                        {
                            if (getSiteInfo(p.status.pendingLocks[d]).si.terminal)
                            {
                                limit = d - 1;
                                escaping = true;
                                break;
                            }
                        }
                        for (int e = 0; e < p.status.escape.Length; e++)
                        {
                            if (getSiteInfo(p.status.escape[e]).si.terminal)
                            {
                                limit = e - 1 + p.status.pendingLocks.Length;
                                escaping = true;
                                break;
                            }
                        }
                    }
                    return (limit, escaping);
                });
                positions = accessOrders
                    .Where(p => carLimits.ContainsKey(p.Key.Item1) && carLimits.ContainsKey(p.Key.Item2))
                    .ToDictionary(p => p.Key, p => (p.Value.si, p.Value.sj));
            }
            return (positions, carLimits);
        }

        /// <summary>
        /// Depth-first search for a sequence of single steps that brings majorCar to its limit plus
        /// major_aim. Only cars found blocking a car already in the search join it, and a cell is
        /// open when it has testBit and the mover's bit. Returns (found, steps left, sequence).
        /// 9999 steps left means no sequence exists under these rules, or that there were no cars;
        /// a timeout returns the major car's distance from its limit.
        /// </summary>
        private static (bool, int, int[]) TestSearch(int majorCar, int testBit = 16, int majorCarGoStep = 0, int maxSearchTime = 5000, int major_aim = 0)
        {
            var (aoPositions, carLimits) = GenerateTestDicts(majorCar);
            var cars = aoPositions.Keys.SelectMany(k => new[] { k.Item1, k.Item2 }).Distinct().ToList();
            // With no access orders the search reports found, with 9999 steps left.
            if (cars.Count == 0)
                return (true, 9999, Array.Empty<int>());

            var carIndex = new Dictionary<int, int>();
            for (int p = 0; p < cars.Count; p++)
                carIndex[cars[p]] = p;
            var carPositions = new int[cars.Count];
            var pendingLocks = new int[cars.Count];
            var isEscaping = new bool[cars.Count];
            for (int q = 0; q < cars.Count; q++)
            {
                int cid = cars[q];
                pendingLocks[q] = carLimits[cid].Item1;
                isEscaping[q] = carLimits[cid].Item2;
            }
            var carRelationships = new List<(int, int, AccessOrder, (int, int))>();
            foreach (var t in aoPositions)
                carRelationships.Add((carIndex[t.Key.Item1], carIndex[t.Key.Item2], accessOrders[t.Key], t.Value));

            int major = carIndex[majorCar];
            pendingLocks[major] += major_aim;
            var testingCarIndices = new List<int> { major };
            var isCarBeingTested = new bool[cars.Count];
            isCarBeingTested[major] = true;

            // A car below its limit may step when, against every related car still in the scene,
            // its next cell is open to it; each car in the way joins the search. At its limit, an
            // escaping car may take one more step and so leave the scene for the others.
            bool CanAdvance(int carIdx)
            {
                if (carPositions[carIdx] < pendingLocks[carIdx])
                {
                    bool ok = true;
                    foreach (var (c1idx, c2idx, ao, start) in carRelationships.Where(r => r.Item1 == carIdx || r.Item2 == carIdx))
                    {
                        int other = c1idx == carIdx ? c2idx : c1idx;
                        // Cars beyond their limit, and escaping cars at their limit, no longer
                        // constrain anyone.
                        if (carPositions[other] > pendingLocks[other])
                            continue;
                        if (carPositions[other] == pendingLocks[other] && isEscaping[other])
                            continue;
                        int myStart = start.Item1;
                        int otherStart = start.Item2;
                        if (c2idx == carIdx)
                        {
                            int tmp = otherStart;
                            otherStart = myStart;
                            myStart = tmp;
                        }
                        int myCell = myStart + carPositions[carIdx] + 1 & AoMsk;
                        int otherCell = otherStart + carPositions[other] & AoMsk;
                        byte val = ao.mat[MatIndex(myCell, otherCell, c1idx == carIdx)];
                        if ((val & testBit) != 0 && (val & (c1idx == carIdx ? 1 : 2)) != 0)
                            continue;
                        if (!isCarBeingTested[other])
                        {
                            testingCarIndices.Add(other);
                            isCarBeingTested[other] = true;
                        }
                        ok = false;
                    }
                    return ok;
                }
                return isEscaping[carIdx] && carPositions[carIdx] == pendingLocks[carIdx];
            }

            var steps = new Stack<int>();
            int resume = 0;
            int iterations = 0;
            long startTime = G.watch.ElapsedMilliseconds;
            long lastReport = startTime;
            while (carPositions[major] < pendingLocks[major])
            {
                bool advanced = false;
                // Until majorCarGoStep steps are on the stack, only index 0 (the major car) may
                // move.
                for (int y = resume; y < (steps.Count < majorCarGoStep ? 1 : testingCarIndices.Count); y++)
                {
                    int z = testingCarIndices[y];
                    if ((carPositions[z] <= pendingLocks[z] || !isEscaping[z]) && CanAdvance(z))
                    {
                        carPositions[z]++;
                        steps.Push(y);
                        resume = 0;
                        advanced = true;
                        break;
                    }
                }
                // No car could step, so the last step is undone and the cars after it are tried.
                // Backtracking below majorCarGoStep ends the search, because the major car's
                // opening moves are then ruled out.
                if (!advanced)
                {
                    if (steps.Count == 0)
                        return (false, 9999, Array.Empty<int>());
                    resume = steps.Pop();
                    if (steps.Count < majorCarGoStep)
                    {
                        Scene.conf.status.trafficSearchIters = iterations;
                        Scene.conf.status.trafficSearchIPS = (float)iterations / (float)(G.watch.ElapsedMilliseconds - startTime) * 1000f;
                        return (false, 9999, Array.Empty<int>());
                    }
                    carPositions[testingCarIndices[resume]]--;
                    resume++;
                }
                iterations++;
                long now = G.watch.ElapsedMilliseconds;
                if (now - lastReport >= 1000L)
                {
                    Scene.conf.status.trafficSearchIPS = (float)iterations / (float)(now - lastReport) * 1000f;
                    lastReport = now;
                }
                // Positions of the major car still left when the time runs out.
                if (now - startTime >= maxSearchTime)
                {
                    Scene.conf.status.trafficSearchIters = iterations;
                    return (false, pendingLocks[major] - carPositions[major], Array.Empty<int>());
                }
            }
            Scene.conf.status.trafficSearchIters = iterations;
            Scene.conf.status.trafficSearchIPS = (float)iterations / (float)(G.watch.ElapsedMilliseconds - startTime) * 1000f;
            return (true, 0, steps.Select(p => cars[p]).ToArray());
        }

        /// <summary>
        /// Looks for rings among cars whose last refusal saw an exhausted search ("eh" in bb3dbg2).
        /// From each such car it follows the first kind-2 blocker that is also such a car. A walk
        /// that returns to its start after at least two cars adds every car on it to the result.
        /// </summary>
        public static HashSet<int> DetectLivelockRing()
        {
            var ring = new HashSet<int>();
            var cars = SimpleLib.GetAllCars();
            if (cars == null || cars.Length == 0)
                return ring;

            var waitsFor = new Dictionary<int, List<int>>();
            var bb3Cars = new HashSet<int>();
            foreach (var car in cars)
            {
                if (!car.status.bb3dbg2.Contains("eh"))
                    continue;
                bb3Cars.Add(car.id);
                var blockers = new List<int>();
                if (car.status.blockedBy != null)
                {
                    foreach (var blocker in car.status.blockedBy)
                    {
                        if (blocker.Item2 == 2)
                            blockers.Add(blocker.Item1);
                    }
                }
                waitsFor[car.id] = blockers;
            }

            foreach (int start in bb3Cars)
            {
                var path = new List<int>();
                var seen = new HashSet<int>();
                int current = start;
                bool closed = false;
                while (true)
                {
                    if (seen.Contains(current))
                    {
                        if (current == start && path.Count >= 2)
                            closed = true;
                        break;
                    }
                    seen.Add(current);
                    path.Add(current);
                    if (!waitsFor.TryGetValue(current, out var next) || next.Count == 0)
                        break;
                    // FirstOrDefault yields 0 when no blocker qualifies, and that ends the walk.
                    int nextCar = next.FirstOrDefault(id => bb3Cars.Contains(id));
                    if (nextCar == 0)
                        break;
                    current = nextCar;
                }
                if (closed)
                {
                    foreach (int id in path)
                        ring.Add(id);
                }
            }
            return ring;
        }

        /// <summary>
        /// Drops the conflict memo and rebuilds all caches.
        /// </summary>
        public static void Invalidate()
        {
            clearConflictCache();
            refreshCache();
        }

        /// <summary>
        /// Rebuilds the site, mutex, track-conflict and car caches from scene fields and replaces
        /// the shared dictionaries by reference at the end. mustFree lists get reverse links in
        /// mustFreeSource. Entries naming unknown sites are removed and written back to the site's
        /// "mustFree" field as "[a,b]".
        /// </summary>
        public static void refreshCache()
        {
            var siteCache = new Dictionary<int, SiteTrafficControlInfo>();
            var mutexSites = new Dictionary<int, HashSet<int>>();
            lock (Scene.currentScene)
            {
                foreach (var pair in Scene.currentScene.Sites)
                {
                    var info = new SiteTrafficControlInfo { si = StringDictConvert<SiteTrafficControlFields>.Convert(pair.Value.fields) };
                    siteCache[pair.Key] = info;
                    foreach (int mutex in info.si.mutexes)
                    {
                        if (mutexSites.TryGetValue(mutex, out var set))
                            set.Add(pair.Value.id);
                        else
                            mutexSites[mutex] = new HashSet<int> { pair.Value.id };
                    }
                }
                // Only entries registered under the owner "TC" are removed, so conflicts added
                // under other owners stay.
                tracktrackConflictions.Purge("TC");
                tracksiteConflictions.Purge("TC");
                foreach (var track in SimpleLib.GetAllTracks())
                {
                    var fields = StringDictConvert<TrackTrafficControlFields>.Convert(track.fields);
                    foreach (int id in fields.conflicts)
                    {
                        var other = SimpleLib.GetTrack(id);
                        if (other != null)
                            tracktrackConflictions.Add(track, other, "TC");
                    }
                    foreach (int id in fields.sconflicts)
                    {
                        var site = SimpleLib.GetSite(id);
                        if (site != null)
                            tracksiteConflictions.Add(track, site, "TC");
                    }
                }
            }

            foreach (var pair in siteCache)
            {
                var missing = new List<int>();
                foreach (int target in pair.Value.si.mustFree)
                {
                    if (siteCache.ContainsKey(target))
                    {
                        siteCache[target].mustFreeSource.Add(pair.Key);
                    }
                    else
                    {
                        Diagnosis.Post(string.Format("{0} mustFree site {1} doesn't exist", pair.Key, target), "Cache", false);
                        missing.Add(target);
                    }
                }
                if (missing.Count != 0)
                {
                    var kept = pair.Value.si.mustFree.ToList();
                    kept.RemoveAll(p => missing.Contains(p));
                    pair.Value.si.mustFree = kept.ToArray();
                    Scene.currentScene.Sites[pair.Key].fields["mustFree"] = "[" + string.Join(",", kept) + "]";
                }
            }

            var carCache = new Dictionary<int, CarTrafficControlFields>();
            lock (Scene.currentScene)
            {
                foreach (var car in Scene.currentScene.Cars.Values)
                    carCache[car.id] = StringDictConvert<CarTrafficControlFields>.Convert(car.fields);
            }
            cache = siteCache;
            cacheCar = carCache;
            mutexes = mutexSites;
            clearConflictCache();
        }

        /// <summary>
        /// On a miss it refreshes once, and returns null if the site is still unknown.
        /// </summary>
        public static SiteTrafficControlInfo getSiteInfo(int id)
        {
            if (cache.TryGetValue(id, out var info))
                return info;
            refreshCache();
            if (!cache.TryGetValue(id, out info))
                return null;
            return info;
        }

        public static CarTrafficControlFields getCarInfo(int id)
        {
            if (cacheCar.TryGetValue(id, out var info))
                return info;
            refreshCache();
            if (!cacheCar.TryGetValue(id, out info))
                return null;
            return info;
        }

        public static void clearConflictCache()
        {
            conflictCache = new ConcurrentDictionary<Tuple<int, int>, bool>();
        }

        /// <summary>
        /// True when the two ids are the same site, share a mutex group, or one lists the other as
        /// mustFree. False when either site is unknown or is a sink. Results are memoized by
        /// unordered pair, except the final negative result, which is recomputed on every call.
        /// </summary>
        public static bool IsPairAtomic(int siteA, int siteB)
        {
            var key = Tuple.Create(Math.Min(siteA, siteB), Math.Max(siteA, siteB));
            if (conflictCache.ContainsKey(key))
                return conflictCache[key];
            var a = getSiteInfo(siteA);
            var b = getSiteInfo(siteB);
            if (a == null || b == null)
                return conflictCache[key] = false;
            if (a.si.sink || b.si.sink)
                return conflictCache[key] = false;
            if (siteA == siteB)
                return conflictCache[key] = true;
            foreach (int ma in a.si.mutexes)
            {
                foreach (int mb in b.si.mutexes)
                {
                    if (ma == mb)
                        return conflictCache[key] = true;
                }
            }
            if (a.si.mustFree.Contains(siteB) || b.si.mustFree.Contains(siteA))
                return conflictCache[key] = true;
            return false;
        }

        /// <summary>
        /// Applies the same rules as IsPairAtomic without the memo and returns which rule decided.
        /// </summary>
        public static string TestPairAtomic(int siteA, int siteB)
        {
            var a = getSiteInfo(siteA);
            var b = getSiteInfo(siteB);
            if (a == null || b == null)
                return "OK:site-unknown";
            if (a.si.sink || b.si.sink)
                return "OK:sink";
            if (siteA == siteB)
                return "NO:same site";
            foreach (int ma in a.si.mutexes)
            {
                foreach (int mb in b.si.mutexes)
                {
                    if (ma == mb)
                        return "NO, mutex";
                }
            }
            if (a.si.mustFree.Contains(siteB) || b.si.mustFree.Contains(siteA))
                return "NO, must free";
            return "OK";
        }

        /// <summary>
        /// Refusal record: time, gsync and the last reason.
        /// </summary>
        private class SyncRejecting
        {
            public int gs;
            public DateTime dt;
            public string reason;
        }

        /// <summary>
        /// si and sj are the positions of the lower-id and higher-id car in mat, which takes 1 MiB
        /// per pair. forbidden is set while a forecast has found inconsistent cells; mature is set
        /// once the order has been filled.
        /// </summary>
        internal class AccessOrder
        {
            public int si;
            public int sj;
            public bool forbidden;
            public bool mature;
            public byte[] mat = new byte[AoSZ * AoSZ];

            /// <summary>
            /// Debug image. Bit 16 shows green, bit 4 red, other non-zero cells olive and 0 black;
            /// row si and column sj also get full blue. Format24bppRgb stores blue, green, red, and
            /// a 1024-pixel row is 3072 bytes, a multiple of 4, so pixel d starts at byte d * 3
            /// with no padding.
            /// </summary>
            public unsafe Bitmap vis
            {
                get
                {
                    var bmp = new Bitmap(AoSZ, AoSZ, PixelFormat.Format24bppRgb);
                    var data = bmp.LockBits(new Rectangle(0, 0, AoSZ, AoSZ), ImageLockMode.ReadWrite, bmp.PixelFormat);
                    byte* pixels = (byte*)data.Scan0;
                    for (int d = 0; d < AoSZ * AoSZ; d++)
                    {
                        byte e = mat[d];
                        byte* px = pixels + d * 3;
                        if ((e & 16) != 0)
                        {
                            px[0] = 0;
                            px[1] = 255;
                            px[2] = 0;
                        }
                        else if ((e & 4) != 0)
                        {
                            px[0] = 0;
                            px[1] = 0;
                            px[2] = 255;
                        }
                        else if (e != 0)
                        {
                            px[0] = 0;
                            px[2] = 128;
                            px[1] = 128;
                        }
                        else
                        {
                            px[0] = 0;
                            px[1] = 0;
                            px[2] = 0;
                        }
                        // d % 1024 is the column and d / 1024 the row.
                        if (d % AoSZ == sj || d / AoSZ == si)
                            px[0] = 255;
                    }
                    bmp.UnlockBits(data);
                    return bmp;
                }
            }

            /// <summary>
            /// A 20×20 window of cells in 5-bit binary, starting two rows and two columns before
            /// the current positions and wrapping at 1024.
            /// </summary>
            public override string ToString()
            {
                string s = "";
                int row = si - 2 & AoMsk;
                for (int b = 0; b < 20; b++)
                {
                    int col = sj - 2 & AoMsk;
                    for (int d = 0; d < 20; d++)
                    {
                        s = s + Convert.ToString(mat[row * AoSZ + col], 2).PadLeft(5, '0') + " ";
                        col++;
                        if (col == AoSZ)
                            col = 0;
                    }
                    s += "\r\n";
                    row++;
                    if (row == AoSZ)
                        row = 0;
                }
                return s;
            }

            /// <summary>
            /// Copies the positions, matrix and mature flag; forbidden starts false in the copy.
            /// </summary>
            public AccessOrder Copy()
            {
                return new AccessOrder { si = si, sj = sj, mat = mat.ToArray(), mature = mature };
            }
        }

        /// <summary>
        /// Per-pair inputs for ForecastTraffic's parallel phase: the other car (ccar) with its
        /// route (vcpending) and escape length, and the order and positions. It also holds both
        /// cars' held counts (hl, chl; hds equals chl) and the other car's reachability entries.
        /// </summary>
        private class ForecastRecord
        {
            public AbstractCar ccar;
            public int si;
            public int sj;
            public int cl;
            public AccessOrder ao;
            public int escapeLen;
            public int hds;
            public int vsj;
            public int[] vcpending;
            public int hl;
            public int chl;
            public ReachabilityItem[] creach;
        }

        /// <summary>
        /// Conflicts known only to one forecast, kept per other car, plus virtual tracks for site
        /// pairs that have no real track.
        /// </summary>
        public class ForecastAuxConflicts
        {
            private Dictionary<(int, int), int> virtualTracks = new Dictionary<(int, int), int>();
            private int nextVirtualTrackId = -1;
            public Dictionary<AbstractCar, PerCar> conflicts = new Dictionary<AbstractCar, PerCar>();

            public bool Any()
            {
                return conflicts.Any();
            }

            /// <summary>
            /// Orders a pair as (smaller, larger).
            /// </summary>
            public static (int, int) NormalizePair(int a, int b)
            {
                if (a >= b)
                    return (b, a);
                return (a, b);
            }

            /// <summary>
            /// Uses the real track between the two sites when one exists. Otherwise each unordered
            /// site pair gets its own negative id (-1, -2, and so on), stable for this object.
            /// </summary>
            public int GetVTrack(int siteA, int siteB)
            {
                var track = SimpleLib.TryGetTrack(siteA, siteB);
                if (track != null)
                    return track.id;
                var key = NormalizePair(siteA, siteB);
                if (virtualTracks.TryGetValue(key, out int id))
                    return id;
                id = nextVirtualTrackId--;
                virtualTracks[key] = id;
                return id;
            }

            private PerCar GetPerCar(AbstractCar c)
            {
                if (!conflicts.TryGetValue(c, out var perCar))
                    perCar = conflicts[c] = new PerCar();
                return perCar;
            }

            /// <summary>
            /// Dispatches on the kinds of the two props; track-site pairs are stored track first,
            /// whichever side the track is on. The Test methods look pairs up in the stored order,
            /// without normalizing them.
            /// </summary>
            public void Add(Prop which, AbstractCar c, Prop cwhich)
            {
                var perCar = GetPerCar(c);
                if (which is Site && cwhich is Site)
                {
                    perCar.siteSiteConflicts.Add((which.id, cwhich.id));
                    return;
                }
                if (which is Site && cwhich is Track)
                {
                    perCar.trackSiteConflicts.Add((cwhich.id, which.id));
                    return;
                }
                if (which is Track && cwhich is Site)
                {
                    perCar.trackSiteConflicts.Add((which.id, cwhich.id));
                    return;
                }
                if (which is Track && cwhich is Track)
                    perCar.trackTrackConflicts.Add((which.id, cwhich.id));
            }

            public void AddTrackSite(int trackId, AbstractCar c, int siteId)
            {
                GetPerCar(c).trackSiteConflicts.Add((trackId, siteId));
            }

            public void AddTrackTrack(int trackA, AbstractCar c, int trackB)
            {
                GetPerCar(c).trackTrackConflicts.Add((trackA, trackB));
            }

            public bool TestTrackSite(AbstractCar c, int which, int cwhich)
            {
                return conflicts.TryGetValue(c, out var perCar) && perCar.trackSiteConflicts.Contains((which, cwhich));
            }

            public bool TestSiteSite(AbstractCar c, int which, int cwhich)
            {
                return conflicts.TryGetValue(c, out var perCar) && perCar.siteSiteConflicts.Contains((which, cwhich));
            }

            public bool TestTrackTrack(AbstractCar c, int which, int cwhich)
            {
                return conflicts.TryGetValue(c, out var perCar) && perCar.trackTrackConflicts.Contains((which, cwhich));
            }

            public class PerCar
            {
                public HashSet<(int, int)> siteSiteConflicts = new HashSet<(int, int)>();
                public HashSet<(int, int)> trackSiteConflicts = new HashSet<(int, int)>();
                public HashSet<(int, int)> trackTrackConflicts = new HashSet<(int, int)>();
            }
        }

        public class ForecastConflictionException : Exception
        {
            public AbstractCar[] conflictingCars;

            public ForecastConflictionException(string s) : base(s)
            {
            }
        }

        public class EscapeConflictionException : Exception
        {
            public SegmentPlan escapePlan;

            public EscapeConflictionException(string s) : base(s)
            {
            }
        }

        public class SiteTrafficControlInfo
        {
            public SiteTrafficControlFields si;
            public List<int> mustFreeSource = new List<int>();
        }

        /// <summary>
        /// Set of pair keys, each with a comma-separated list of owner tags, so several sources can
        /// add the same pair and each can withdraw only its own.
        /// </summary>
        public class C
        {
            protected ConcurrentDictionary<int, string> pair = new ConcurrentDictionary<int, string>();

            /// <summary>
            /// Removes who from every entry and drops entries left with no owner, building a new
            /// dictionary: "TC,x" becomes "x" and "TC" is removed.
            /// </summary>
            public void Purge(string who)
            {
                var kept = new ConcurrentDictionary<int, string>();
                foreach (var entry in pair)
                {
                    string[] owners = entry.Value.Split(',').Where(p => p != who).ToArray();
                    if (owners.Length != 0)
                        kept.TryAdd(entry.Key, string.Join(",", owners));
                }
                pair = kept;
            }

            protected bool InnerTest(int id)
            {
                return pair.ContainsKey(id);
            }

            /// <summary>
            /// Adding the same owner twice lists it twice.
            /// </summary>
            protected void InnerAdd(int id, string who)
            {
                if (pair.ContainsKey(id))
                {
                    pair[id] = pair[id] + "," + who;
                    return;
                }
                pair[id] = who;
            }
        }

        public class CSiteSite : C
        {
            /// <summary>
            /// Symmetric key from the Cantor-style formula on (max, min): sites 3 and 5 give (5 +
            /// 3) * 9 / 2 + 5 = 41 in either order.
            /// </summary>
            private int getPair(int a, int b)
            {
                int hi = Math.Max(a, b);
                int lo = Math.Min(a, b);
                return (hi + lo) * (hi + lo + 1) / 2 + hi;
            }

            public bool Test(Site t1, Site t2)
            {
                return InnerTest(getPair(t1.id, t2.id));
            }

            public void Add(Site t1, Site t2, string who)
            {
                InnerAdd(getPair(t1.id, t2.id), who);
            }
        }

        public class CTrackTrack : C
        {
            private int getPair(int a, int b)
            {
                int hi = Math.Max(a, b);
                int lo = Math.Min(a, b);
                return (hi + lo) * (hi + lo + 1) / 2 + hi;
            }

            public bool Test(int t1, int t2)
            {
                return InnerTest(getPair(t1, t2));
            }

            public void Add(Track t1, Track t2, string who)
            {
                InnerAdd(getPair(t1.id, t2.id), who);
            }
        }

        public class CTrackSite : C
        {
            /// <summary>
            /// The key depends on which id is the track: track 2 with site 4 gives 6 * 7 / 2 + 4 =
            /// 25.
            /// </summary>
            private int getTSPair(int tid, int sid)
            {
                return (sid + tid) * (sid + tid + 1) / 2 + sid;
            }

            public bool Test(int t, int s)
            {
                return InnerTest(getTSPair(t, s));
            }

            public void Add(Track t1, Site t2, string who)
            {
                InnerAdd(getTSPair(t1.id, t2.id), who);
            }
        }

        /// <summary>
        /// Parsed from site fields by StringDictConvert in refreshCache.
        /// </summary>
        public class SiteTrafficControlFields
        {
            public bool sink;
            public bool terminal;
            public bool nonstop;
            public string routing;
            /// <summary>
            /// Sites that count as conflicting with this one in IsPairAtomic, and that must also be
            /// available for IsLockable to pass.
            /// </summary>
            public int[] mustFree = Array.Empty<int>();
            /// <summary>
            /// Mutex group ids; any two sites sharing a group conflict.
            /// </summary>
            public int[] mutexes = Array.Empty<int>();
        }

        public class TrackTrafficControlFields
        {
            public int[] conflicts = Array.Empty<int>();
            public int[] sconflicts = Array.Empty<int>();
        }

        public class CarTrafficControlFields
        {
            /// <summary>
            /// -1 keeps the scene-wide Traffic_MaxHoldingLocks.
            /// </summary>
            public int maxHoldingLocks = -1;
        }

        /// <summary>
        /// A true result makes LockAvailable block the car against the other car.
        /// </summary>
        public delegate bool CarBodyEnvelopeBlockCallback(AbstractCar car, int lockingSiteId, AbstractCar other);

        public delegate int CarBodyEnvelopeResetBlockCallback(AbstractCar car, int resetSiteId, AbstractCar other);

        public delegate bool TrafficControlBeforeLockCallback(AbstractCar car, int siteId);

        public delegate void TrafficControlEvent(AbstractCar car, int siteId);

        public delegate void TrafficProblemEvent(AbstractCar[] loopingCar);

        public delegate void TrafficProblemWithReasonEvent((AbstractCar, string)[] loopingCar);
    }
}
