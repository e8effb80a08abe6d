/*
 * Starts two background threads the first time Scene is used: a keepalive loop and a watchdog. The
 * keepalive loop calls keepAlive on every car, sleeps for the shortest interval any car asks for,
 * and writes progress and lock counts into conf.status. The watchdog notices when that loop stops
 * advancing aliveIter and checks car envelopes against the sites they lock. The threads share
 * aliveIter and the last car the loop touched, which is how the watchdog names the stuck car.
 * Static helpers edit the reachability and oracle state sets under
 * TrafficControl.syncTrafficSequence.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SimpleCore.Extras;
using SimpleCore.Library;
using SimpleCore.Traffic;
using LessokajiWeaverUtilities;

namespace SimpleCore
{
    public class Scene
    {
        /// <summary>
        /// Shared by every thread and caller; the keepalive loop reads Car_UpdateInterval and
        /// writes status strings here each round, and the watchdog reads useEnvelope.
        /// </summary>
        public static Config conf = new Config();
        // When set, the keepalive loop skips per-car keepalive work.
        public static volatile bool IsReplayViewer = false;
        /// <summary>
        /// Passed to OnKeepAliveStucked by the watchdog so a handler can inspect the stuck thread.
        /// </summary>
        static Thread keepAlive;
        /// <summary>
        /// Incremented once per completed round, after the sleep; the watchdog treats no change
        /// over a second as a stall. A round that throws before the increment leaves it unchanged,
        /// so repeated failures also look like a stall.
        /// </summary>
        static int aliveIter = 0;
        /// <summary>
        /// Stopwatch timestamp of the last slow-round log; starting at 0 lets the first slow round
        /// log at once.
        /// </summary>
        static long lastKeepAliveSlowLog=0;
        public delegate void OnEnvelopeSanityCheckFailedHandler(
            (PropType.AbstractCar car, string problems)[] problems);
        public static OnEnvelopeSanityCheckFailedHandler OnEnvelopeSanityCheckFailed = null;
        /// <summary>
        /// Runs once, before the first use of Scene, so both threads start as a side effect of
        /// touching any static member such as conf.
        /// </summary>
        static Scene()
        {
            // Last car the keepalive loop began on, captured by both lambdas; while still null the
            // watchdog reports only a generic failure.
            PropType.AbstractCar ac = null;
            keepAlive = new Thread(() =>
            {
                Console.WriteLine($"Start Keep alive thread at th-{Thread.CurrentThread.ManagedThreadId}.");
                try
                {
                    while (true)
                    {
                        try
                        {
                            var keepAlive_cars = SimpleLib.GetAllCars();
                            // Clamped to at least 1 ms so a zero or negative setting cannot make
                            // the loop spin; each car can only lower it. Example: interval 100
                            // with cars wanting 40 and 250 gives a 40 ms sleep.
                            var minWait = Math.Max(1,Scene.conf.Car_UpdateInterval);
                            var roundWatch = Stopwatch.StartNew();
                            long slowestKeepAliveMs = 0;
                            int slowestCarId = -1;
                            string slowestCarName = "";
                            foreach (var car in keepAlive_cars)
                            {
                                ac = car;//for ex track
                                try
                                {
                                    // Written before the car's work so that, if keepAlive hangs,
                                    // the status shows the iteration and car it is stuck on.
                                    Scene.conf.status.keepAliveStat = $"iter {aliveIter}-({car.name}){car.id}";
                                    if (IsReplayViewer)
                                    {
                                        // Skipping here also skips the interval check, so in
                                        // replay viewing the sleep stays at the configured
                                        // interval.
                                        continue;
                                    }
                                    var carSw = Stopwatch.StartNew();
                                    car.keepAlive();
                                    carSw.Stop();
                                    if (carSw.ElapsedMilliseconds>slowestKeepAliveMs) {
                                        slowestKeepAliveMs=carSw.ElapsedMilliseconds;
                                        slowestCarId=car.id;
                                        slowestCarName=car.name??"";
                                    }
                                    var desiredInterval=car.DesiredKeepAliveIntervalMs;
                                    if (desiredInterval<minWait)
                                    {
                                        minWait = Math.Max(1,desiredInterval);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failing car is logged and the loop goes on with the
                                    // remaining cars.
                                    Diagnosis.Post($"Keepalive for car {car.name}({car.id}) failed, ex {ExceptionFormatter.FormatEx(ex)}",null,false);
                                }
                            }
                            // Cars holding exactly one lock out of all cars; 3 such cars among 10
                            // gives "3/10".
                            Scene.conf.status.stopStat = $"{keepAlive_cars.Count(c=>c.status.holdingLocks.Length==1)}/{keepAlive_cars.Length}";
                            // Numerator: cars holding one lock that are also acquiring one
                            // (aquiringLock >= 0). Denominator: cars holding more than one lock or
                            // acquiring any. A car holding 1 and acquiring counts in both; one
                            // holding 2 and not acquiring counts only in the denominator.
                            Scene.conf.status.bbStat = $"{keepAlive_cars.Count(c=>c.status.holdingLocks.Length==1 && c.status.aquiringLock>=0)}/{keepAlive_cars.Count(c=>c.status.holdingLocks.Length>1 || c.status.aquiringLock>=0)}";

                            // Read before the sleep, so it covers only the keepalive work of this
                            // round.
                            var roundMs = roundWatch.ElapsedMilliseconds;
                            if (roundMs >= 100)
                            {
                                var now = Stopwatch.GetTimestamp();
                                // At most one probe line per second, since Stopwatch.Frequency is
                                // timestamp ticks per second.
                                if (now - lastKeepAliveSlowLog >= Stopwatch.Frequency)
                                {
                                    lastKeepAliveSlowLog = now;
                                    Diagnosis.Log($"[ui-stall] PROBE keepalive-round {roundMs}ms cars={keepAlive_cars.Length} sleep={minWait} slowest={slowestCarName}({slowestCarId}) {slowestKeepAliveMs}ms", "ui-stall", true);
                                }
                            }

                            Thread.Sleep(minWait);//wait for next iteration
                            aliveIter++;
                            Scene.conf.status.keepAliveStat = $"iter {aliveIter} done";
                        }
                        catch (Exception ex)
                        {
                            Diagnosis.Post("KeepAlive loop iteration failed: " + ExceptionFormatter.FormatEx(ex));
                            // Short pause so a round that keeps throwing does not spin the CPU;
                            // aliveIter is not advanced on this path.
                            Thread.Sleep(50);
                        }
                    }
                }
                finally
                {
                    // Reached only when an exception escapes the inner catch, as a thread abort
                    // does.
                    Diagnosis.Post($"* Keep alive thread {Thread.CurrentThread.ManagedThreadId} aborted");
                }
            })
            { Name = "KeepAlive", IsBackground = true };
            keepAlive.Start();
            new Thread(() =>
            {
                while (true) {
                    try {
                    // Sample, wait a second and compare; a single round longer than a second, from
                    // slow car work or a long sleep, is also reported.
                    var iter=aliveIter;
                    Thread.Sleep(1000);
                    if (aliveIter==iter) {
                        if (ac == null)
                            G.pushStatus($"* Keep alive failed?");
                        else
                        {
                            G.pushStatus($"* Keep alive stucked on {aliveIter}th iteration, for car {ac.name}({ac.id}).");
                            ac.AppendDebug("Keep alive stucked.", "S");
                        }
                        // Second stage: if there is still no progress after five more seconds, the
                        // keepalive thread is handed to OnKeepAliveStucked.
                        Thread.Sleep(5000);
                        if (aliveIter == iter)
                        {
                            G.pushStatus("Keep alive still stuck, try diagnosis...");
                            ac?.AppendDebug("Keep alive stuck severely", "S");
                            SimpleLib.OnKeepAliveStucked?.Invoke(keepAlive);
                        }
                    }
                    // Runs on every watchdog pass, about once per second, or after the stall waits
                    // when a stall was seen.
                    if (conf.useEnvelope)
                    {
                        var problems = CheckEnvelopeSanity();
                        if (problems.Length > 0)
                        {
                            Diagnosis.Post("Envelope bad: " + string.Join(",", problems.Select(p => $"{p.car.id}:{p.problems}")), "sanity", true);
                            OnEnvelopeSanityCheckFailed?.Invoke(problems);
                        }
                    }
                    } catch (Exception ex) {
                        Diagnosis.Post("SanityCheck loop iteration failed: " + ExceptionFormatter.FormatEx(ex));
                        Thread.Sleep(200);
                    }
                }
            }) { Name = "SanityCheck", IsBackground = true }.Start();
        }
        /// <summary>
        /// Its indexer hides the ConcurrentDictionary one, so reading a missing key through a
        /// MyDict reference throws an exception naming the key type and key instead of
        /// KeyNotFoundException; code that holds it as a plain ConcurrentDictionary gets the base
        /// behavior.
        /// </summary>
        internal class MyDict<T1, T2> : ConcurrentDictionary<T1, T2>
        {
            public new  T2 this[T1 key]
            {
                get
                {
                    if (ContainsKey(key))
                    {
                        return base[key];
                    }
                    throw new Exception($"Scene doesn't contain {typeof(T1).Name} {key}");
                }
                set
                {
                    base[key] = value;
                }
            }
        }
        internal MyDict<int, PropType.Site> Sites = new();
        internal MyDict<int, PropType.Track> Tracks = new();
        internal MyDict<int, PropType.AbstractCar> Cars = new();
        internal MyDict<(int SiteA, int SiteB), PropType.Track> trackIndex = new();
        internal TypeSet tags = new();

        /// <summary>
        /// Returns one entry per problem, so a car can appear several times; an empty array means
        /// every car with held locks passed. Cars holding no locks are skipped. Held, pending and
        /// escape locks are joined in that order and read together with the envelopes under
        /// syncTrafficSequence.
        /// </summary>
        internal static (PropType.AbstractCar car, string problems)[] CheckEnvelopeSanity() {
            var allProblems = new List<(PropType.AbstractCar car, string problem)>();
            foreach (var car in SimpleLib.GetAllCars())
            {
                if (car.status.holdingLocks.Length == 0) continue;
                var problems = new List<string>();
                //采用与 Conveyor.GetEnvelop 相同的时间快照取锁，系统处于稳定状态时
                //若 holdingLocks 与 envelops 不一致，将在此处体现。
                //注意：并非所有非稳态都会被发现，因为是现场抓拍。
                EnvelopEngine.EnvelopeQuads[] envelops=null;
                int[] locks=null;
                lock (SimpleCore.Traffic.TrafficControl.syncTrafficSequence)
                {
                    envelops = car.envelops;
                    locks = car.status.holdingLocks.Concat(car.status.pendingLocks).Concat(car.status.escape).ToArray();
                }
                //每把锁对应一个 repeated sites 中的停留段，共 2n-1 个 envelope
                if ((locks.Length * 2 - 1) != envelops.Length)
                {
                    // Example: 2 held plus 1 pending lock make 3 locks, so 5 envelopes are
                    // expected; on a mismatch this is the car's only reported problem and the
                    // per-lock checks are skipped.
                    allProblems.Add((car, $"env len {envelops.Length} != expected {locks.Length}*2-1={locks.Length * 2 - 1}"));
                    continue;
                }
                for (var i = 0; i < locks.Length; i++)
                {
                    // Lock i's stay segment is at even index 2*i; with 3 locks the stays are
                    // envelopes 0, 2 and 4.
                    var rects = envelops[i * 2].Rectangles;
                    if (rects.Length == 0)
                    {
                        problems.Add($"{i}-th envelope is empty? at least call `stay()`!");
                        continue;
                    }
                    // Tests the corners of the segment's final rectangle against the site's v2
                    // polygon with LessMath.IsPointInPolygon4; a lock whose site is not found is
                    // not checked.
                    var endPts = rects.Last().Corners;
                    var site = SimpleLib.GetSite(locks[i]);
                    if (site != null && !LessMath.IsPointInPolygon4(endPts, site.v2))
                        problems.Add($"{i}-th envelope not on expected site {locks[i]}");
                }
                if (problems.Count > 0)
                {
                    foreach (var problem in problems)
                    {
                        allProblems.Add((car, problem));
                    }
                }
            }
            return allProblems.ToArray();
        }
        internal static Scene currentScene = new Scene();
        /// <summary>
        /// Removes every occurrence. The array is replaced rather than changed in place, so a
        /// reader holding the previous array never sees it change. An undeclared name is still
        /// removed after the diagnostic post.
        /// </summary>
        public static void RemoveReachabilityState(string what) {
            lock (TrafficControl.syncTrafficSequence) {
                if (!conf.status.oracleStates.Contains(what)) {
                    Diagnosis.Post($"Add non-oracle state `{what}`, possibly break traffic.");
                }
                conf.status.reachabilityState=conf.status.reachabilityState.Where(p=>p!=what).ToArray();
            }
        }
        /// <summary>
        /// Appends only if absent, so each state appears once; an undeclared name is posted but
        /// still added.
        /// </summary>
        public static void AddReachabilityState(string what) {
            lock (TrafficControl.syncTrafficSequence) {
                if (!conf.status.oracleStates.Contains(what)) {
                    Diagnosis.Post($"Add non-oracle state `{what}`, possibly break traffic.");
                }
                if (!conf.status.reachabilityState.Contains(what))
                    conf.status.reachabilityState=conf.status.reachabilityState.Concat(new string[]{what}).ToArray();
            }
        }
        /// <summary>
        /// Takes the same lock as the editors, so it sees the array from either before or after an
        /// edit.
        /// </summary>
        public static bool TestReachabilityState(string what) {
            lock (TrafficControl.syncTrafficSequence) {
                return conf.status.reachabilityState.Contains(what);
            }
        }
        /// <summary>
        /// Declared names silence the warning in Add/RemoveReachabilityState; declaring twice has
        /// no effect since oracleStates is a HashSet.
        /// </summary>
        public static void DeclareOracleState(string what) {
            lock (TrafficControl.syncTrafficSequence) {
                conf.status.oracleStates.Add(what);
            }
        }
        public static void ClearOracleState(string what) {
            lock (TrafficControl.syncTrafficSequence) {
                conf.status.oracleStates.Remove(what);
            }
        }
    }
}
