/*
 * Base class for cars: it runs a car's script in a Topaz JavaScript engine, stops and tears a car
 * down, drops its scheduling state, and places it back onto a site. NoSchedule and TrafficReset
 * both rewrite the car's status fields together while holding the shared lock syncTrafficSequence.
 * These fields are held and pending locks, sequence scope, blocked-by list, escape route and
 * envelopes. TrafficReset first builds envelope and reachability data for the target site outside
 * the locks. It then checks every other car for lock, track and envelope conflicts, and only then
 * claims the site and initializes traffic. If initialization fails, it falls back to NoSchedule.
 * Teardown calls the overridable ForceStop, waits briefly for the running program and then drops
 * the schedule.
 */
using FundamentalLib;
using FundamentalLib.Utilities;
using MoreLinq;
using Newtonsoft.Json;
using SimpleCore.BasicProps;
using SimpleCore.Compiler;
using SimpleCore.Extras;
using SimpleCore.Library;
using SimpleCore.Traffic;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Tenray.Topaz;
using Utilities;
using static SimpleCore.Extras.EnvelopEngine;
using static SimpleCore.Traffic.TrafficControl;

namespace SimpleCore.PropType
{
    /// <summary>
    /// Code templates the script compiler uses for cars, each with a priority. They cover queued
    /// site code, arrival code (skipped when plan.curSeg is 0), leave code (skipped on the last
    /// segment, segN-1), nop tracks, switcher tracks, and a program-based site passing coder.
    /// </summary>
    [Compiler.TemplateSiteCoderSettings(priority = 100, useVerb = "dst.codeQueue!=null", templateString = "agv.Queue(()=>{},()=>{${dst.codeQueue}});", blockVerb = "true", siteFields = typeof(StandardSiteFields))]
    [Compiler.TemplateSiteCoderSettings(priority = 100, useVerb = "dst.codeArrive!=null && plan.curSeg!=0", templateString = "agv.Wait(); ${dst.codeArrive};", siteFields = typeof(StandardSiteFields))]
    [Compiler.TemplateSiteCoderSettings(priority = 100, useVerb = "dst.codeLeave!=null && plan.curSeg!=plan.segN-1", templateString = "agv.Wait(); ${dst.codeLeave};", siteFields = typeof(StandardSiteFields))]
    [SimpleCore.Compiler.TemplateTrackCoderSettings(priority = 100, siteFields = typeof(StandardSiteFields), useVerb = "track.nop && (track.nopDst==-1 || track.nopDst==dst.id)", blockVerb = "true",
         templateString = "agv.Nop(${src.id},${dst.id},${track.id});", trackFields = typeof(StandardTrackFields))]
    [SimpleCore.Compiler.TemplateTrackCoderSettings(priority = 20, useVerb = "track.switcher", templateString = "agv.Queue(()=>{}, ()=>{${dst.switchString};});",
         siteFields = typeof(StandardSiteFields), trackFields = typeof(StandardTrackFields))]
    [ProgramSiteCoderSettings(priority = 10, program = typeof(SitePassingCoder))]
    public abstract class AbstractCar : Prop
    {
        /// <summary>
        /// Envelope rule for tracks carrying a nop field, or a nopDst field equal to the
        /// destination site id; such tracks always block.
        /// </summary>
        public class NopEnvelop : TrackEnvelopeDefinition<AbstractCar>
        {
            public override bool Use()
            {
                // Any nop field matches whatever its value. nopDst is parsed as an integer, so "7"
                // matches only when dst.id is 7, and a non-numeric value throws FormatException.
                return track.fields.ContainsKey("nop") || (track.fields.TryGetValue("nopDst", out var nopDst) && int.Parse(nopDst) == dst.id);
            }

            /// <summary>
            /// Nop tracks need no prompt, so this is empty.
            /// </summary>
            public override void Prompt()
            {
            }

            public override bool Block()
            {
                return true;
            }

            public override int priority => 100;
        }
        /// <summary>
        /// Thrown by TrafficReset when the reset site's envelope overlaps a site or track held by
        /// another car; conflictingCarID names that car.
        /// </summary>
        public class EnvelopeConflictException : Exception
        {
            public int conflictingCarID;
            public EnvelopeConflictException(string str) : base(str)
            {
            }
        }
        [JsonIgnore]
        public virtual CarStatus status { get; set; } = new CarStatus();

        internal object sync_plan = new object();
        internal object sync_traffic = new object();

        public abstract void keepAlive();
        public abstract Task actualSendScript(string script);
        /// <summary>
        /// Pose and shape are written by the InitEnvelope callbacks during TrafficReset and exposed
        /// through latestPose and latestShape.
        /// </summary>
        internal CarPose _latestPose = new();
        internal CarShape _latestShape = new();
        /// <summary>
        /// After a reset, the first entry is the reset site's quads, and quads of any escape route
        /// follow; NoSchedule empties it.
        /// </summary>
        internal EnvelopeQuads[] _envelops = Array.Empty<EnvelopeQuads>();
        internal ReachabilityItem[] _reachabilities = Array.Empty<ReachabilityItem>();
        /// <summary>
        /// Set by TrafficReset to the reset site's item, followed by two items per escape site when
        /// an escape route is given.
        /// </summary>
        internal ReachabilityItem[] reachabilities = Array.Empty<ReachabilityItem>();
        /// <summary>
        /// Escape route stored by TrafficReset, cleared by NoSchedule and by a reset without
        /// escape.
        /// </summary>
        [JsonIgnore] public SegmentPlan escapePlan;
        [FieldMember]
        public bool envelopeDisabled;

        /// <summary>
        /// Runs the script synchronously in a new engine, with the given interface exposed as the
        /// global agv. The engine and script are stored on the interface before execution starts.
        /// Any error is logged with the full script text and rethrown.
        /// </summary>
        public void SelfEvaluating(AGVInterface agv, string script)
        {
            Console.WriteLine($"{name}({id}) script started");
            try
            {
                var engine = new TopazEngine();
                engine.SetValue("agv", agv);
                agv.engine = engine;
                agv.script = script;

                engine.ExecuteScript(script);
            }
            catch (Exception e)
            {
                Console.WriteLine($"* ERROR Script for car {id}\r\n:{script}");
                throw e;
            }
        }
        private bool _letgo;
        /// <summary>
        /// Base stop, reset and abort hooks are empty; subclasses supply behaviour.
        /// </summary>
        public virtual void GraceStop()
        {

        }
        public virtual void ForceStop()
        {

        }
        public virtual void Reset()
        {

        }
        public virtual void ForceAbortInternalScript()
        {

        }
        /// <summary>
        /// The running program task is read before ForceStop so that the later wait targets the
        /// program that was running when teardown began. A ForceStop failure is swallowed so the
        /// schedule is still dropped.
        /// </summary>
        public virtual void Teardown()
        {
            var runningTask = status?.programs?.task;
            try
            {
                ForceStop();
            }
            catch
            {
            }

            FinishTeardownWithoutForceStop(runningTask);
        }

        /// <summary>
        /// Waits at most five seconds for the task, then calls NoSchedule. Errors from both steps
        /// are swallowed, so a slow or faulted task does not keep the car's sites owned.
        /// </summary>
        protected void FinishTeardownWithoutForceStop(Task runningTask)
        {
            try
            {
                runningTask?.Wait(TimeSpan.FromSeconds(5));
            }
            catch
            {
            }

            try
            {
                NoSchedule();
            }
            catch
            {
            }
        }


        /// <summary>
        /// Setting true writes a debug entry and posts an error diagnosis; setting false only
        /// clears the flag.
        /// </summary>
        public bool letgo
        {
            get { return _letgo; }
            set
            {
                _letgo = value;
                if (_letgo)
                {
                    AppendDebug($"set letgo", "S");
                    Diagnosis.Post($"car {id} let go", tag: "TrafficControl");
                }
            }
        }

        protected void SetEnvelopes(EnvelopeQuads[] envelopeQuads)
        {
            _envelops = envelopeQuads;
        }

        /// <summary>
        /// Sites marked unavailable by the most recent NoSchedule because of envelope blocking;
        /// TrafficReset with makeAvailable makes them available again, except the reset site.
        /// </summary>
        private HashSet<Site> envelopeBlockedSites = new HashSet<Site>();
        /// <summary>
        /// Releases ownership of held sites, optionally marks sites unavailable, then empties all
        /// traffic state and the car's programs. It returns the ids of sites it marked unavailable.
        /// The result is empty when makeUnavailable is false, when no locks are held, or when car
        /// body envelopes are on.
        /// </summary>
        public int[] NoSchedule(bool makeUnavailable = false, bool makeUnavailableIncludingEnvelope = false)
        {
            Diagnosis.Post($"Car {name}({id}) no schedule");
            // Turns scheduling off in the base usage entry; TrafficReset turns it back on only
            // after a successful reset.
            status.usage.AddUsage("base", new CarUsage.CarUsageInfo(true, true) { scheduling = false, refreshing = true });
            string str = "no schedule. ";
            List<int> markedUnavailable = new();
            // Replaced on every call, so only this call's envelope-blocked sites are remembered.
            envelopeBlockedSites = new HashSet<Site>();
            lock (syncTrafficSequence)
            {
                addGSync(this);
                foreach (int id in status.holdingLocks)
                {
                    if (Scene.currentScene.Sites.TryGetValue(id, out var s))
                    {
                        // Only ownership is dropped here; the sites' other status is left alone.
                        s.status.owner = -1;
                    }
                }
                if (makeUnavailable && status.holdingLocks.Length > 0 && !Scene.conf.useCarBodyEnvelope)
                {
                    foreach (int id in status.holdingLocks)//holdingLocks不包括正在locking的id,确保不impact正在请求limit的车子
                    {
                        Site s = SimpleLib.GetSite(id);
                        if (s != null)
                        {
                            s.MakeAllCarsUnavailable();
                            markedUnavailable.Add(id);
                        }
                    }
                    str += $"[{string.Join(",", markedUnavailable)}] marks unavailable";
                    if (makeUnavailableIncludingEnvelope)
                    {
                        foreach (var ccar in SimpleLib.GetAllCars())
                        {
                            // Another car counts when its blockedBy list has an entry for this car
                            // whose second value is at most 2. The site marked is the first one
                            // that car is waiting to lock.
                            if (ccar != this && ccar.status.blockedBy.Any(p => p.Item1 == id && p.Item2 <= 2))
                            {
                                Site s = SimpleLib.GetSite(ccar.status.pendingLocks.FirstOrDefault());
                                if (s != null)
                                {
                                    envelopeBlockedSites.Add(s);
                                }
                            }
                        }
                        // The set holds each waited-on site once, even when several cars wait on
                        // it.
                        foreach (var s in envelopeBlockedSites)
                        {
                            if (s != null)
                            {
                                s.MakeAllCarsUnavailable();
                                markedUnavailable.Add(s.id);
                                str += $" {s.id} marks unavailable due to envelope";
                            }
                        }
                    }
                }
                // Every traffic field goes back to empty; seqPtr 0 matches the empty seqScope.
                status.holdingLocks = Array.Empty<int>();
                status.pendingLocks = Array.Empty<int>();
                status.seqScope = Array.Empty<int>();
                status.seqPtr = 0;
                status.blockedBy = Array.Empty<(int, int)>();
                status.ComputeNegCord();
                status.escape = Array.Empty<int>();
                escapePlan = null;
                status.previousUnlocks = -1;
                status.barrier = Array.Empty<int>();
                _envelops = Array.Empty<EnvelopeQuads>();
                status.auto_escape = false;
                ClearTraffic(this);
                status.programs.Clear(this);
            }
            AppendDebug(str);
            return markedUnavailable.ToArray();
        }

        /// <summary>
        /// All conflict checks run before any status field is written, so a failed check leaves the
        /// car as it was. After the site is claimed, a failure in traffic initialization calls
        /// NoSchedule and rethrows.
        /// </summary>
        public void TrafficReset(Site resetSite, bool makeAvailable = false, bool strict = true, SegmentPlan escape = null, bool ignoreOfflineAnchors = false)
        {
            /*
             * Compute and reset traffic control on reset.
             * Fail or do not take effect if:
             * 1. any of the surrounding(including mutex/mustFree/pair atomic) car is already locking the reset site (that's the state when placing the car at that position)
             * 2. [strict mode] any of the surrounding car will lock it in the future
             * 3. any of the surrounding car has a track confliction with the reset site
             */
            if (resetSite == null) D.Throw($"Must assign a reset site!");
            // With makeAvailable the lockability check is skipped, since the site and its mutex
            // and mustFree neighbours are made available for this car at the end.
            if (!makeAvailable && !IsLockable(resetSite, this))
            {
                AppendDebug($"try reset to {resetSite.id}, but site unavailable");
                D.Throw($"* Reset car{name}({id}) to unavailable site {resetSite.id}");
            }
            // Collects envelope conflicts and reachability for the reset site, later handed to
            // InitializeTraffic.
            ForecastingInfo fi = new ForecastingInfo();
            EnvelopeQuads nQuads = null;
            if (Scene.conf.useEnvelope)
            {
                bool initedPose = false, initedShape = false;
                // The subclass must call all three callbacks. The rectangle callback reads
                // latestPose and latestShape when it runs, so pose and shape must be applied first
                // or the quads get the previous values. A null rectangle gives quads with no
                // rectangles.
                InitEnvelope(resetSite, pose => { initedPose = true; _latestPose = pose; }, shape => { initedShape = true; _latestShape = shape; }, r =>
                {
                    nQuads = new EnvelopeQuads(r == null ? Array.Empty<Rectangle>() : new[] { r }, latestPose, latestShape);
                });
                if (!initedPose) D.Throw($"Using envelop but envelop initializer doesn't produce pose");
                if (!initedShape) D.Throw($"Using envelop but envelop initializer doesn't produce shape");
                if (nQuads == null) D.Throw($"Using envelop but envelop initializer doesn't produce rectangles");
                // Tests the new quads against a one-site plan for this car; results land in
                // fi.auxConflicts and feed the envelope checks below.
                EnvelopEngine.TestEnvelopeConfliction(new[] { nQuads }, new SegmentPlan() { segments = new List<Prop>(1) { resetSite }, usingCar = this }, fi.auxConflicts);
            }
            if (Scene.conf.useReachability)
            {
                // The base InitReachability yields a single default item; an override must produce
                // exactly one.
                InitReachability(r => fi.reachability = new ReachabilityItem[] { r });
                if (fi.reachability.Length != 1) D.Throw($"Bad reachability initialization produces {fi.reachability.Length} items");
            }

            CarProgram escapeP = null;
            if (escape != null)
            {
                // An escape with one segment holds only the reset site, so it is dropped.
                if (escape.segments.Count == 1)
                {
                    Diagnosis.Post("reset escape plan is empty, ignore");
                    escape = null;
                }
                else
                {
                    // Dummy program tagged with the car's latest shape and pose, used only to
                    // compute envelopes and reachability along the escape route.
                    escapeP = new CarProgram { name = $"reset:{name}({id})", plans = new[] { new SegmentPlan() } };
                    escapeP.status.state = CarProgram.StatusEnum.Dummy;
                    escapeP.cpTags.Add(latestShape);
                    escapeP.cpTags.Add(latestPose);
                    EnvelopEngine.ProcessPlanEnvelope(escapeP, escape);
                    ReachabilityEngine.ProcessPlanReachability(escapeP, escape);
                }
            }
            // Offline cars (those holding no locks) are queried before the locks are taken. A
            // result of 0 or more is the site that blocks the reset, and it is cached by car id.
            var anchorDelegate = TrafficControl.CarBodyEnvelopeResetBlocks;
            bool anchorEnabled = Scene.conf.useCarBodyEnvelope && !ignoreOfflineAnchors && anchorDelegate != null;
            Dictionary<int, int> offlineAnchorBlocks = new();
            HashSet<int> anchorProcessedOfflineCars = new HashSet<int>();
            if (anchorEnabled)
            {
                foreach (var ccar in SimpleLib.GetAllCars())
                {
                    if (ccar == this || ccar.status.holdingLocks.Length > 0)
                    {
                        continue;
                    }

                    anchorProcessedOfflineCars.Add(ccar.id);
                    int block = anchorDelegate(this, resetSite.id, ccar);
                    if (block >= 0)
                    {
                        offlineAnchorBlocks[ccar.id] = block;
                    }
                }
            }
            /* find conflictions */
            lock (SegmentPlan.syncForecastSequence)
            {
                lock (syncTrafficSequence)
                {
                    foreach (var ccar in SimpleLib.GetAllCars())
                    {
                        if (ccar == this) continue;
                        /* conflict with car holding lock of reset site */
                        if (ccar.status.holdingLocks.Any(p => IsPairAtomic(p, resetSite.id)))
                        {
                            D.Throw($"* Reset car{name}({id}) to {resetSite.id}, but car{ccar.name}({ccar.id}) already locks it", this);
                        }
	                        // A car that held locks earlier but none now was not queried in
	                        // advance, so the delegate is called here under the locks.
	                        if (anchorEnabled && ccar.status.holdingLocks.Length == 0)
	                        {
	                            int block = anchorProcessedOfflineCars.Contains(ccar.id)
	                                ? (offlineAnchorBlocks.TryGetValue(ccar.id, out var storedBlock) ? storedBlock : -1)
	                                : anchorDelegate(this, resetSite.id, ccar);
	                            if (block >= 0)
	                            {
	                                D.Throw($"* Reset car{name}({id}) to {resetSite.id}, but offline car{ccar.name}({ccar.id}) reserves its nearest site {block}, which is same/mutex/mustFree with it", this);
	                            }
	                        }
                        /* conflict with track of reset site */
                        for (int j = 1; j < ccar.status.holdingLocks.Length; j++)
                        {
                            // Consecutive held sites form tracks; holdingLocks [4,9,12] yields 4
                            // to 9 and 9 to 12.
                            var t1 = fi.auxConflicts.GetVTrack(ccar.status.holdingLocks[j - 1], ccar.status.holdingLocks[j]);
                            if (tracksiteConflictions.Test(t1, resetSite.id))
                            {
                                D.Throw($"* Reset car{name}({id}) to {resetSite.id}, but car{ccar.name}({ccar.id}) have track confliction with it", this);
                            }
                        }
                        /* when strict mode, conflict with car locking/locked reset site or track of reset site in the future */
                        if (strict)
                        {
                            // Matches either the reset site itself or a site pair-atomic with it.
                            if (ccar.status.pendingLocks.Any(p => p == resetSite.id) || ccar.status.pendingLocks.Any(p => IsPairAtomic(p, resetSite.id)))
                            {
                                D.Throw($"* Strict Reset car{name}({id}) to {resetSite.id}, but car{ccar.name}({ccar.id}) will locks it", this);
                            }
                            for (int j = 0; j < ccar.status.pendingLocks.Length; j++)
                            {
                                // The first future track starts at the car's last held site, and
                                // later ones link consecutive pending sites.
                                var t1 = j == 0 ? fi.auxConflicts.GetVTrack(ccar.status.holdingLocks.Last(), ccar.status.pendingLocks[j]) : fi.auxConflicts.GetVTrack(ccar.status.pendingLocks[j - 1], ccar.status.pendingLocks[j]);
                                if (tracksiteConflictions.Test(t1, resetSite.id))
                                {
                                    D.Throw($"* Strict Reset car{name}({id}) to {resetSite.id}, but car{ccar.name}({ccar.id}) will have track confliction with it", this);
                                }
                            }
                        }

                    }
                    // Envelope checks run after the lock and track loop, so a plain lock or track
                    // conflict is reported first.
                    if (Scene.conf.useEnvelope)
                    {
                        foreach (var ccar in SimpleLib.GetAllCars())
                        {
                            if (ccar.id == id) continue;
                            // Checks the reset site's envelope against each site the other car
                            // holds.
                            if (ccar.status.holdingLocks.Any(p => fi.auxConflicts.TestSiteSite(ccar, resetSite.id, p)))
                            {
                                var str = $"* Reset car{name}({id}) to {resetSite.id}, but car{ccar.name}({ccar.id}) has site envelope confliction with {ccar.id}";
                                Diagnosis.Post(str);
                                throw new EnvelopeConflictException(str) { conflictingCarID = ccar.id };
                            }
                            for (int j = 1; j < ccar.status.holdingLocks.Length; j++)
                            {
                                var t1 = fi.auxConflicts.GetVTrack(ccar.status.holdingLocks[j - 1], ccar.status.holdingLocks[j]);
                                if (fi.auxConflicts.TestTrackSite(ccar, t1, resetSite.id))
                                {
                                    var str = $"* Reset car{name}({id}) to {resetSite.id}, but car{ccar.name}({ccar.id}) have track envelope confliction with {ccar.id}";
                                    Diagnosis.Post(str);
                                    throw new EnvelopeConflictException(str) { conflictingCarID = ccar.id };
                                }
                            }
                        }
                    }
                    // Ownership of the car's previous sites is dropped before the reset site is
                    // claimed.
                    foreach (int id in status.holdingLocks)
                    {
                        if (Scene.currentScene.Sites.TryGetValue(id, out var s))
                        {
                            s.status.owner = -1;
                        }
                    }
                    int rs = resetSite.id;
                    resetSite.status.owner = this.id;//rs所在grid应已经可以删除，这里只改owner不改occupant
                    ClearTraffic(this);
                    // New state holds only the reset site; seqPtr 1 points past the single scope
                    // entry.
                    status.holdingLocks = new int[] { rs };
                    status.pendingLocks = Array.Empty<int>();
                    status.seqScope = new int[] { rs };
                    status.seqPtr = 1;
                    status.previousUnlocks = -1;
                    status.ComputeNegCord();
                    status.barrier = Array.Empty<int>();
                    status.blockedBy = Array.Empty<(int, int)>();
                    status.latestLock = rs;
                    status.programs.Clear(this);
                    if (Scene.conf.useEnvelope)
                    {
                        _envelops = new[] { nQuads };
                    }
                    if (Scene.conf.useReachability)
                    {
                        // Repeated under the locks before reachabilities is replaced.
                        if (fi.reachability.Length != 1) D.Throw($"Bad reachability initialization produces {fi.reachability.Length} items");
                        reachabilities = fi.reachability;
                    }
                    try
                    {
                        if (escape != null)
                        {
                            // Both the route's source and its first segment must be the reset
                            // site.
                            if (escape.Source.id != rs || escape.segments[0].id != rs)
                            {
                                throw new Exception($"Bad escape route on initialization, must escape from {rs}");
                            }
                        }
                        // Tells traffic initialization whether an escape forecast follows.
                        TrafficControl.InitializeTraffic(this, fi, escape != null);
                        if (escape != null)
                        {
                            if (Scene.conf.useReachability) escapeP.cpTags.Add(Scene.conf.status.reachabilityState.ToHashSet());
                            // Skips the reset site's first two segments and keeps every second id
                            // after them; ids [5,20,8,21,11] give [8,11].
                            var usingEscape = escape.segments.Select(p => p.id).Skip(2).TakeEvery(2).ToArray();
                            // Forecasts the escape sites as this car's sequence, under the dummy
                            // program's name.
                            TrafficControl.ForecastTraffic(this, 0, escapeP.name, escapeP, () => (usingEscape, -1), null, false);
                            status.escape = usingEscape;
                            escapePlan = escape;
                            if (Scene.conf.useEnvelope)
                            {
                                _envelops = _envelops.Concat(escapeP.cpTags.Get<EnvelopEngine.EnvelopeQuads[]>()).ToArray();
                            }
                            if (Scene.conf.useReachability)
                            {
                                // Each escape site must contribute two reachability items; e.g.
                                // two escape sites need four items.
                                if (escapeP.reachability.Length != usingEscape.Length * 2) D.Throw($"Bad escape reachability initialization produces {escapeP.reachability.Length} items");
                                reachabilities = reachabilities.Concat(escapeP.reachability).ToArray();
                                // Applies the reset site's reachability item, which is first in
                                // the array.
                                ReachabilityEngine.PerformReachability(reachabilities[0]);
                            }
                        }
                        else
                        {
                            status.escape = Array.Empty<int>();
                            escapePlan = null;
                        }
                    }
                    catch (Exception e)
                    {
                        // NoSchedule releases the just-claimed reset site, and throw keeps the
                        // original stack trace.
                        AppendDebug("Not able to initialize traffic: " + e.FormatEx());
                        NoSchedule();
                        throw;
                    }
                    addGSync(this);
                }
            }
            AppendDebug($"reset to {resetSite.id}");
            // Makes available, for this car, the mustFree sites, every site sharing a mutex with
            // the reset site, and the reset site itself. Sites envelope-marked by the last
            // NoSchedule are made available for all cars.
            if (makeAvailable)
            {
                var cs = TrafficControl.getSiteInfo(resetSite.id);
                foreach (var ss in cs.si.mustFree)
                {
                    SimpleLib.GetSite(ss).MakeCarAvailable(this);
                }
                foreach (var ss in SimpleLib.GetAllSites())
                {
                    if (TrafficControl.getSiteInfo(ss.id).si.mutexes.Intersect(cs.si.mutexes).Any())
                    {
                        ss.MakeCarAvailable(this);
                    }
                }
                resetSite.MakeCarAvailable(this);
                foreach (var ss in envelopeBlockedSites.Where(p => p != resetSite))
                {
                    ss.MakeAllCarsAvailable();
                }
            }
            // Reached only when no exception was thrown above, so a failed reset leaves scheduling
            // off.
            status.usage.AddUsage("base", new CarUsage.CarUsageInfo(true, true) { scheduling = true, refreshing = true });
        }
        public virtual void AfterForecastProgram(CarProgram cp)
        {

        }
        public virtual void WarningReceived(CarWarning cp) { }
        /// <summary>
        /// Logs the warning type and message, then dispatches to the overridable WarningReceived.
        /// </summary>
        public void Warn<T>(T cp) where T : CarWarning
        {
            AppendDebug($"warning {typeof(T).Name} received, message={cp.Message}");
            WarningReceived(cp);
        }
        /// <summary>
        /// Empty in the base, so with envelopes enabled a car type must override it or the pose
        /// check in TrafficReset fails.
        /// </summary>
        public virtual void InitEnvelope(Site site, Action<CarPose> applyPose, Action<CarShape> applyShape, Action<Rectangle> applyRectangles)
        {

        }
        public virtual void InitReachability(Action<ReachabilityItem> applyReachability)
        {
            applyReachability(new ReachabilityItem());
        }
        public virtual string SanityCheck()
        {
            return null;
        }
        public CarPose latestPose => _latestPose;
        public CarShape latestShape => _latestShape;
        public EnvelopeQuads[] envelops => _envelops;
        /// <summary>
        /// Clamped to at least 1 ms, even when the configured interval is 0 or negative.
        /// </summary>
        public virtual int DesiredKeepAliveIntervalMs => Math.Max(1, Scene.conf.Car_UpdateInterval);
        /// <summary>
        /// Returns the last pending site, else the last held site, else -1; holding [3,4] with
        /// pending [7] gives 7. Read under syncTrafficSequence, the lock NoSchedule and
        /// TrafficReset replace the lists under.
        /// </summary>
        public int GetLastSite()
        {
            lock (syncTrafficSequence)
            {
                return status.pendingLocks.Length > 0 ? status.pendingLocks.Last() : status.holdingLocks.Length > 0 ? status.holdingLocks.Last() : -1;
            }
        }
    }
}
