/*
 * Builds, forecasts and runs one car's movement program. Plans are appended into script parts
 * while the program is Programming. Forecast or TryHijack then checks traffic and moves it to
 * Forecasted, and Queue chains it behind the car's previous program task and sends each part in
 * turn. Every constructed program is also kept in a static queue of the newest 300, which
 * SetIgnored and the BadForecast count in Forecast scan. TryHijack splices a new route into the
 * car's pending locks after a stoppable anchor site and records the following site in a shared
 * hijacking list, which TestHijack consults and SetIgnored clears when the hijacking program
 * starts. While running, notifyTraffic shifts sequence actions and fires site-reaching actions as
 * the car's held locks change.
 */
using MoreLinq;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using FundamentalLib;
using SimpleCore;
using SimpleCore.Control;
using SimpleCore.Extras;
using SimpleCore.API;
using SimpleCore.PropType;
using SimpleCore.Traffic;
using SimpleCore.Library;
using TID = System.Int32;

namespace SimpleCore.Compiler
{
    /// <summary>
    /// One movement program for the car of plans[0]. Append fills the plans, script parts and
    /// action lists while in Programming state, and Queue reads them once the program runs.
    /// </summary>
    public class CarProgram : ForecastingInfo
    {
        /// <summary>
        /// Last id handed out; it is incremented under the programs lock in the constructor, so ids
        /// start at 1.
        /// </summary>
        public static int nPid = 0;
        public int id;

        /// <summary>
        /// Snapshot of the retained programs, oldest first, because the queue keeps creation order.
        /// </summary>
        public static CarProgram[] GetPrograms()
        {
            return programs.ToArray();
        }

        /// <summary>
        /// Queues with strict ending and end-waiting on and drops the returned task; a program
        /// already Queued, Running, Finished or RunningIgnored is returned as is by Queue.
        /// </summary>
        [MethodMember(Description = "In case plugin forgets to queue", Name = "Manual Queue")]
        public void ManualQueue()
        {
            Queue( true, true );
        }
        public ProgramStatus status { get; set; } = new ProgramStatus();

        /// <summary>
        /// Tags gathered by TryHijack (envelope, pose, reachability state) and read back by type
        /// through Get; set to null in Queue's finally, so they are gone once a run ends.
        /// </summary>
        [NonSerialized]
        public TypeSet cpTags = new TypeSet();

        /// <summary>
        /// exception and notifies start as "/" and hold the latest error text and the pending
        /// reaching-action list; issueTime, finishTime and endTime stay DateTime.MinValue until
        /// Queue reaches the matching step.
        /// </summary>
        public class ProgramStatus
        {
            public StatusEnum state;
            public bool hijacking;

            public string exception = "/";

            public DateTime createTime = DateTime.Now;
            public DateTime issueTime = DateTime.MinValue;
            public DateTime finishTime = DateTime.MinValue;
            public DateTime endTime = DateTime.MinValue;

            public string notifies = "/";
        }

        [FieldMember]
        public string name = "";

        public int[] RunAfter;
        /// <summary>
        /// script accumulates every plan's text, while scripts holds the same text split into
        /// parts, with a new part per beforeCall given to Append; only scripts is sent by Queue.
        /// </summary>
        public string script = "";
        [NonSerialized]
        [JsonIgnore]
        internal List<string> scripts = new List<string>();
        public SegmentPlan[] plans;
        /// <summary>
        /// Queue sends part j (for j of 1 or more) only after splitActions[j - 1] calls the LetGo
        /// it is given.
        /// </summary>
        private List<Action<LetGo>> splitActions = new List<Action<LetGo>>();

        public delegate void LetGo();

        /// <summary>
        /// Entries of (position, threshold, action). notifyTraffic lowers the position by one per
        /// lock notification, and invokeSequences fires an entry once its position is negative and
        /// holdingLocks.Length plus position is at most the threshold.
        /// </summary>
        public List<(TID, int, Action)> seqActions = new List<(TID, int, Action)>();
        /// <summary>
        /// Positions of the beforeMove triggers added by Append.
        /// </summary>
        public List<int> barriers = new List<int>();

        /// <summary>
        /// Entries of (site, step, action). invokeActions fires one when its site sits at
        /// holding-lock index step or lower, then removes it, so each fires at most once.
        /// </summary>
        public List<(TID, int, Action)> reachingActions = new List<(TID, int, Action)>();
        /// <summary>
        /// Sites given to AwaitOnSite; Queue turns their pendingLocks indices into car barriers.
        /// </summary>
        private List<int> awaitSites = new List<int>();


        /// <summary>
        /// Task returned by Queue; a later Queue call on an already queued program returns it
        /// again.
        /// </summary>
        public Task instance = null;
        /// <summary>
        /// Route ids after the anchor, passed through RemoveNonstopSites; set by TryHijack and
        /// printed in the launch log.
        /// </summary>
        public int[] segs;

        /// <summary>
        /// Every constructed program in creation order, trimmed to the newest 300; guarded by
        /// locking the queue object itself.
        /// </summary>
        internal static Queue<CarProgram> programs = new Queue<CarProgram>();
        public CarProgram()
        {
            // Registration, id assignment and trimming share one lock, so two constructors cannot
            // get the same id or leave more than 300 entries.
            lock( programs ) {
                programs.Enqueue( this );
                ++nPid;
                this.id = nPid;
                while( programs.Count > 300 ) {
                    programs.Dequeue();
                }
                status.createTime = DateTime.Now;
            }
        }

        internal static object hlsLock = new object();
        /// <summary>
        /// Pairs of (hijacking program, trap site). The array is replaced, not changed in place,
        /// and only under hlsLock, so readers take a copy under the same lock.
        /// </summary>
        internal static (CarProgram, int)[] hijackingList = [];

        /// <summary>
        /// Drops every hijack entry for car c and retires c's unfinished programs. Running becomes
        /// RunningIgnored, Awaiting becomes AwaitingIgnored, and any state other than Finished,
        /// Obsolete or Dummy becomes Obsolete. Queue calls this when a hijacking program starts, so
        /// that program is briefly marked Obsolete too, until Queue sets it to Running.
        /// </summary>
        internal static void SetIgnored( AbstractCar c )
        {
            lock( hlsLock ) {
                hijackingList = hijackingList.Where( p => p.Item1.plans[ 0 ].usingCar != c ).ToArray();
            }
            lock( programs ) {
                var changed = new List<CarProgram>();
                foreach( var p in programs.Where( p => p.plans[ 0 ].usingCar == c ) ) {
                    if( p.status.state is StatusEnum.Finished or StatusEnum.Obsolete or StatusEnum.Dummy ) {
                        continue;
                    }
                    if( p.status.state == StatusEnum.Running ) {
                        p.status.state = StatusEnum.RunningIgnored;
                    } else if( p.status.state == StatusEnum.Awaiting ) {
                        p.status.state = StatusEnum.AwaitingIgnored;
                    } else {
                        p.status.state = StatusEnum.Obsolete;
                    }
                    changed.Add( p );
                }
                c.AppendDebug( "set program obsolete:[" + string.Join( ",", changed.Select( p => $"{p.name}({p.id})" ) ) + "]", "S" );
            }
        }

        /// <summary>
        /// Looks only at the car's forecasted programs. Any program in Error blocks the new one,
        /// returning (false, those programs). More than two Queued programs are passed to D.Throw,
        /// and otherwise the result is (true, null). A run that fails in Queue leaves Error, which
        /// this check then reports.
        /// </summary>
        internal static (bool, CarProgram[]) CheckProgrammable( AbstractCar c, string name )
        {
            var err = c.status.programs.forecasted.Where( p => p.status.state == StatusEnum.Error ).ToArray();

            if( err.Length != 0 ) {
                c.AppendDebug( $"program {name} not allowed, car {c.name}({c.id}) has error script:[{string.Join( ",", err.Select( p => p.name ) )}]", "S" );

                return (false, err);
            }

            var queued = c.status.programs.forecasted.Where( p => p.status.state == StatusEnum.Queued ).ToArray();
            if( queued.Length > 2 ) {
                D.Throw( $"program {name} not allowed, car {c.name}({c.id}) has too many Queued script:[{string.Join( ",", queued.Select( p => p.name ) )}]" );
            }

            return (true, null);
        }

        /// <summary>
        /// Adds a plan to a program still in Programming state and returns this for chaining.
        /// beforeMove becomes a seqAction that sets Awaiting and hands beforeMove a LetGo; calling
        /// it clears -1 barrier entries and sets Running unless the program is Finished. beforeCall
        /// opens a new script part, which Queue gates through splitActions.
        /// </summary>
        public CarProgram Append( SegmentPlan plan, Action<LetGo> beforeCall = null, Action<LetGo> beforeMove = null )
        {
            if( status.state != StatusEnum.Programming ) {
                status.exception = "append error";
                throw new Exception( $"Program {name} must be programming, actually={status.state}" );
            }

            if( plan.segments.Count == 0 ) {
                throw new Exception( "Program '" + name + "' Plan '" + plan.name + "' has no route." );
            }

            if( beforeMove != null ) {
                var car = plan.usingCar;
                // Each earlier plan of n segments adds (n - 1) / 2, and one is subtracted overall.
                // Example: earlier plans of 5 and 3 segments give 2 + 1 - 1 = 2. With no earlier
                // plans bn is -1, which invokeSequences fires at launch if the car holds at most
                // one lock.
                int bn = plans.Sum( p => ( p.segments.Count - 1 ) / 2 ) - 1;
                car.AppendDebug( $"append trigger for {name}.{plans.Length} @ {bn}, site={plan.segments.First().id}", "S" );
                seqActions.Add( (bn, 0,
                    () => {
                        car.AppendDebug( $"{name}: site {car.status.holdingLocks[0]} reached(barrier={bn}), stop.", "S" );
                        status.state = StatusEnum.Awaiting;
                        beforeMove( new LetGo(
                            () => {
                                car.status.barrier = car.status.barrier.Where( p => p != -1 ).ToArray();
                                if( status.state != StatusEnum.Finished ) {
                                    status.state = StatusEnum.Running;
                                }
                            }
                        ) );
                    }
                ) );
                barriers.Add( bn );
            }

            if( beforeCall != null ) {
                // A new part begins here, so this plan's text goes into it rather than into the
                // previous part.
                scripts.Add( "" );
                splitActions.Add( beforeCall );
            }
            string sp = plan.GetScript();

            script += sp;
            // The plan text is appended to the last part, so a part must already exist when Append
            // reaches this line.
            scripts[ scripts.Count - 1 ] += sp;
            var list = this.plans.ToList();
            list.Add( plan );
            this.plans = list.ToArray();

            return this;
        }

        /// <summary>
        /// Forecasts all plans together (escape may be null), registers the program with the car
        /// and marks it Forecasted. On failure it sets BadForecast with the message and counts the
        /// car's trailing run of BadForecast programs in the static queue, this one included. More
        /// than ten consecutive failures write the traffic diagnosis, and the exception is
        /// rethrown. Example: if the eleven newest programs for the car all failed, se is 11.
        /// </summary>
        public CarProgram Forecast( SegmentPlan escape )
        {
            try {
                SegmentPlan.ForecastMultiplePlans( this, name, plans, escape );
                plans[ 0 ].usingCar.status.programs.ForecastProgram( this );
                status.state = StatusEnum.Forecasted;
                return this;
            } catch( Exception ex ) {
                status.state = StatusEnum.BadForecast;
                status.exception = ex.Message;
                CarProgram[] pg;
                lock( programs ) {
                    pg = programs.Where( p => p.plans[ 0 ].usingCar == plans[ 0 ].usingCar ).ToArray();
                }
                int se = pg.Reverse().TakeWhile( p => p.status.state == StatusEnum.BadForecast ).Count();
                if( se > 10 ) {
                    Scene.conf.status.trafficDiagnosis = $"Conseq {se} badforecast for {plans[ 0 ].usingCar.name}({plans[ 0 ].usingCar.id})...";
                }
                throw;
            }
        }

        public CarProgram Forecast()
        {
            return Forecast( null );
        }

        /// <summary>
        /// Throws when a hijack entry for this car has segDst as its trap site, after writing the
        /// hijacking program into TCStat; only the first matching entry is reported.
        /// </summary>
        internal static void TestHijack( AbstractCar car, int segDst )
        {
            (CarProgram, int)[] hijackSites;
            lock( hlsLock ) {
                hijackSites = hijackingList.Where( pair => car == pair.Item1.plans[ 0 ].usingCar && segDst == pair.Item2 ).ToArray();
            }

            if( hijackSites.Length != 0 ) {
                car.status.TCStat = $"hijacked-{hijackSites[ 0 ].Item1.name}({hijackSites[ 0 ].Item1.id})";
                throw new Exception( $"hijacked by program:{hijackSites[ 0 ].Item1.name}({hijackSites[ 0 ].Item1.id}) before site {hijackSites[ 0 ].Item2}" );
            }
        }
        /// <summary>
        /// Replaces the car's current route from the anchor, the site where plans[0] starts,
        /// onward. The new route is forecast against copies of the access orders. Only if that
        /// succeeds and the car has not passed the site after the anchor are pending locks, scope,
        /// envelopes and reachabilities rewritten and that site registered as the trap. Requires
        /// Programming state, and escapePlan, when given, must start where the last plan ends.
        /// </summary>
        public CarProgram TryHijack( SegmentPlan escapePlan = null )
        {
            if( status.state != StatusEnum.Programming ) {
                status.exception = "try hijack error";
                throw new Exception( $"Hijacker program {name} must be programming, actually={status.state}" );
            }

            (CarProgram, int)[] hs;
            lock( hlsLock ) {
                hs = hijackingList.Where( p => p.Item1.plans[ 0 ].usingCar == plans[ 0 ].usingCar ).ToArray();
            }
            // At most one hijack entry per car may exist, so a second attempt fails until
            // SetIgnored clears the first.
            if( hs.Length != 0 ) {
                throw new Exception( $"Only one hijacker allowed at the same time! current hijacker={hs[ 0 ].Item1.name} for car {plans[ 0 ].usingCar.name}({plans[ 0 ].usingCar.id})" );
            }

            var car = plans[ 0 ].usingCar;
            if( escapePlan != null && escapePlan.segments[ 0 ].id != plans.Last().segments.Last().id ) {
                throw new Exception( $"Invalid escape plan: must start from {plans.Last().segments.Last().id}, input escape plan start from {escapePlan.id}" );
            }
            // Keeps the ids at indices 2, 4, 6 and so on. Example: [A, t1, B, t2, C] becomes [B,
            // C].
            var escapeRoute = escapePlan?.segments.Select( p => p.id ).Skip( 2 ).TakeEvery( 2 ).ToArray()
                ?? Array.Empty<int>();
            var escaping = TrafficControl.RemoveNonstopSites( escapeRoute );

            var aomap = new Dictionary<int, TrafficControl.AccessOrder>();

            var hijackingSite = plans[ 0 ].segments[ 0 ].id;
            if( TrafficControl.getSiteInfo( hijackingSite ).si.nonstop ) {
                throw new Exception( $"TryHijack stop site {hijackingSite} is nonstop, hijack anchor must be a stoppable normal site." );
            }

            var started = false;
            var joined = new List<Prop>();
            // Joins all plans into one segment list, skipping null or empty plans and dropping the
            // first segment of every plan after the first non-empty one.
            for( int i = 0; i < plans.Length; i++ ) {
                if( plans[ i ] == null || plans[ i ].segments.Count == 0 ) {
                    continue;
                }
                for( int k = started ? 1 : 0; k < plans[ i ].segments.Count; k++ ) {
                    joined.Add( plans[ i ].segments[ k ] );
                }
                started = true;
            }

            // Same index pattern as the escape route, applied to the joined segments.
            var route = joined.Select( p => p.id ).Skip( 2 ).TakeEvery( 2 ).ToArray();
            segs = TrafficControl.RemoveNonstopSites( route );

            // syncForecastSequence is held from the access-order snapshot through the commit, and
            // syncTrafficSequence is taken only for the short reads and writes of car state.
            lock( SegmentPlan.syncForecastSequence ) {
                int si;
                int trapSite;
                int[] pendings;
                lock( TrafficControl.syncTrafficSequence ) {
                    // The anchor must be among the car's pending locks and not the last one,
                    // because the site after it becomes the trap.
                    si = car.status.pendingLocks.IndexOf( hijackingSite );
                    if( si == -1 ) {
                        throw new Exception( $"Try Hijack from {hijackingSite}, but site won't visit." );
                    }
                    if( si == car.status.pendingLocks.Length - 1 ) {
                        throw new Exception( $"Try Hijack from {hijackingSite}, which is the end of previous route. Just queue!" );
                    }

                    trapSite = car.status.pendingLocks[ si + 1 ];
                    
                    // The new pending list keeps the car's locks up to and including the anchor,
                    // then adds the new route and the escape sites.
                    pendings = escapePlan == null ?
                        car.status.pendingLocks.Take( si + 1 ).Concat( segs ).ToArray()
                        : car.status.pendingLocks.Take( si + 1 ).Concat( segs ).Concat( escaping ).ToArray();
                    if( Scene.conf.useEnvelope ) {
                        // Example: with 2 held locks and si = 3, this reads envelope index (2 + 3)
                        // * 2 - 1 = 9.
                        var ev = car.envelops[ ( car.status.holdingLocks.Length + si ) * 2 - 1 ];
                        cpTags.Add( ev );
                        cpTags.Add( ev.Pose );
                    }
                    if( Scene.conf.useReachability ) {
                        cpTags.Add( Scene.conf.status.reachabilityState );
                    }

                    // Copies the access order between this car and each other car holding locks,
                    // keyed by the other car's id; the pair key puts the lower id first. A
                    // forbidden order aborts the attempt.
                    foreach( var c in Scene.currentScene.Cars.Values ) {
                        if( c == car || c.status.holdingLocks.Length == 0 ) {
                            continue;
                        }
                        var key = car.id < c.id ? Tuple.Create( car.id, c.id ) : Tuple.Create( c.id, car.id );
                        if( TrafficControl.accessOrders.TryGetValue( key, out var a ) ) {
                            if( a.forbidden ) {
                                throw new Exception( $"Internal state locked, try again later." );
                            }
                            aomap[ c.id ] = a.Copy();
                        }
                    }
                }

                foreach( var pln in plans ) {
                    EnvelopEngine.ProcessPlanEnvelope( this, pln );
                    ReachabilityEngine.ProcessPlanReachability( this, pln );
                }
                // Pose and shape are read before the escape plan is processed.
                var curPose = cpTags.Get<EnvelopEngine.CarPose>();
                var curShape = cpTags.Get<EnvelopEngine.CarShape>();

                if( escapePlan != null ) {
                    EnvelopEngine.ProcessPlanEnvelope( this, escapePlan );
                    ReachabilityEngine.ProcessPlanReachability( this, escapePlan );
                }

                try {
                    TrafficControl.forecastingCar = car;
                    Task forecasting;
                    // The forecast starts at anchor index si with (pendings, si + segs.Length) and
                    // reads access orders only from the aomap copies, so live orders stay
                    // untouched until the commit below.
                    lock( TrafficControl.syncTrafficSequence ) {
                        forecasting = TrafficControl.ForecastTraffic( car, si, name, this,
                            () => (pendings, si + segs.Length),
                            (cid) => aomap[ cid ], isHijack: true );
                    }
                    forecasting.Wait();
                } catch( AggregateException tex ) {
                    Library.Diagnosis.Post( $"Precompute {name}({id}) for {car.name}({car.id}) found bad hijack forecast:{string.Join( ",", segs )}, exception={FundamentalLib.Utilities.ExceptionExtension.FormatEx( tex.InnerExceptions[ 0 ] )}" );
                    Scene.conf.status.forecasterStatus = "hijack failed on stage2";
                    // Only the first inner exception is rethrown, after a diagnosis post.
                    throw tex.InnerExceptions[ 0 ];
                } finally {
                    // Cleared on success and failure alike.
                    TrafficControl.forecastingCar = null;
                }

                lock( TrafficControl.syncTrafficSequence ) {
                    // The car may have moved on during the forecast, so the trap site is
                    // looked up again; -1 means it was already passed, and the program becomes
                    // Obsolete.
                    var nsi = car.status.pendingLocks.IndexOf( trapSite );
                    if( nsi == -1 ) {
                        status.state = StatusEnum.Obsolete;
                        throw new Exception( $"Hijacking from {hijackingSite} is too late" );
                    }

                    // Every pair of the two cars' held locks must have bit 4 set in the new matrix
                    // before any matrix is replaced. Replacements are collected and applied only
                    // after all cars pass, so a failure leaves every live order unchanged.
                    var fixAccessOrders = new List<Action>();
                    foreach( var c in Scene.currentScene.Cars.Values ) {
                        if( c == car || c.status.holdingLocks.Length == 0 ) {
                            continue;
                        }
                        var mine = car.id < c.id;
                        var key = mine ? Tuple.Create( car.id, c.id ) : Tuple.Create( c.id, car.id );
                        if( TrafficControl.accessOrders.TryGetValue( key, out var ao ) ) {
                            var nmat = aomap[ c.id ].mat;
                            // The matrix is 1024 by 1024, with the row taken from the lower-id
                            // car, as TrafficControl.MatIndex lays it out.
                            // si belongs to the lower-id car. Indices walk backwards through the
                            // held locks and wrap through & 1023, so 0 steps to 1023.
                            for( int i = 0, ix = mine ? ao.si : ao.sj ; i < car.status.holdingLocks.Length; i++ ) {
                                for( int j = 0, jx = mine ? ao.sj : ao.si ; j < c.status.holdingLocks.Length; j++ ) {
                                    if( ( nmat[ TrafficControl.MatIndex( ix, jx, mine ) ] & 4 ) == 0 ) {
                                        throw new Exception( $"Internal state inconsistent after forecast, try again later." );
                                    }
                                    jx = ( jx - 1 ) & TrafficControl.AoMsk;
                                }
                                ix = ( ix - 1 ) & TrafficControl.AoMsk;
                            }
                            fixAccessOrders.Add( () => ao.mat = nmat );
                        }
                    }

                    fixAccessOrders.ForEach( p => p() );

                    car.AppendDebug( $"Hijacker {name}({id}) set trap for {car.name}({car.id}) @ {trapSite}", "S" );

                    lock( hlsLock ) {
                        hijackingList = hijackingList.Append( (this, trapSite) ).ToArray();
                    }

                    car.escapePlan = escapePlan;

                    if( Scene.conf.useEnvelope ) {
                        car._latestPose = curPose;
                        car._latestShape = curShape;
                    }
                    {
                        // pendingCut counts pending locks from the trap site on, and envCut adds
                        // the old escape; two envelope and reachability entries are dropped per
                        // counted site. Example: 6 pending, nsi = 2 and an escape of 1 give
                        // pendingCut 4 and envCut 5, so the last 10 entries go.
                        int pendingCut = car.status.pendingLocks.Length - nsi;
                        int envCut = car.status.escape.Length + pendingCut;
                        // Take(nsi) rather than Take(si + 1), because locks the car acquired
                        // during the forecast have already left the pending list.
                        car.status.pendingLocks = car.status.pendingLocks.Take( nsi ).Concat( segs ).ToArray();
                        {
                            var scopeAt = car.status.seqScope.IndexOf( trapSite );
                            // The scope is cut at the trap site and continued with the unfiltered
                            // route.
                            car.status.seqScope = car.status.seqScope.Take( scopeAt ).Concat( route ).ToArray();
                            if( Scene.conf.useEnvelope ) {
                                var newEnv = cpTags.Get<EnvelopEngine.EnvelopeQuads[]>();
                                car._envelops = car.envelops.SkipLast( envCut * 2 ).Concat( newEnv ).ToArray();
                            }
                            if( Scene.conf.useReachability ) {
                                car.reachabilities = car.reachabilities.SkipLast( envCut * 2 )
                                    .Concat( reachability ).ToArray();
                            }
                            car.status.escape = escaping ?? Array.Empty<int>();
                            if( Scene.conf.useReachability ) {
                                // Example: 1 held, 4 pending and no escape need 1 + (0 + 4 + 0) *
                                // 2 = 9 entries.
                                int need = ( 1 + ( car.status.holdingLocks.Length - 1 + car.status.pendingLocks.Length + car.status.escape.Length ) * 2 );
                                if( car.reachabilities.Length != need ) {
                                    D.Throw( $"Bad reachability after hijack, produces {car.reachabilities.Length} items, need {need}", car );
                                }
                            }

                            TrafficControl.addLSync( car );
                        }
                    }
                }
                Scene.conf.status.forecasterStatus = "hijacked";
                car.AfterForecastProgram( this );
                Scene.conf.status.forecastNum++;
            }
            // Registration happens after the forecast lock is released; hijacking = true is what
            // Queue later checks to retire the car's other programs.
            plans[ 0 ].usingCar.status.programs.ForecastProgram( this );
            status.state = StatusEnum.Forecasted;
            status.hijacking = true;

            return this;
        }

        private void refreshNotifiesStat()
        {
            // Lists pending reaching actions as site(step), for example 12(1),15(0).
            status.notifies = $"{string.Join( ",", reachingActions.Select( p => $"{p.Item1}({p.Item2})" ) )}";

        }

        /// <summary>
        /// Starts every reaching action for site whose step is at least the given index on the
        /// thread pool and removes it. The loop walks a copy, so removal is allowed. An exception
        /// inside an action is written to status.exception and the debug log and rethrown inside
        /// that task, not to the caller.
        /// </summary>
        private void invokeActions( int site, int step )
        {
            lock( reachingActions ) {
                foreach( var tup in reachingActions.ToArray() ) {
                    if( step <= tup.Item2 && tup.Item1 == site ) {
                        Task.Run( () => {
                            try {
                                plans[ 0 ].usingCar.AppendDebug( $"invoke action on {site}, step={step}, currently holding {string.Join( ",", plans[ 0 ].usingCar.status.holdingLocks )}", "S" );
                                tup.Item3();
                            } catch( Exception ex ) {
                                status.exception = $"notify-{site}, ex={ex.Message}";
                                Console.WriteLine( $"Program {this.name} for {plans[ 0 ].usingCar.id}({plans[ 0 ].usingCar.name}) notify traffic handler failed, ex={ex.FormatEx()}" );

                                plans[ 0 ].usingCar.AppendDebug( $"program {this.name} notify failed, ex={ex.FormatEx()}", "S" );
                                throw;
                            }
                        } );
                        reachingActions.Remove( tup );
                    }
                }
                refreshNotifiesStat();
            }
        }

        /// <summary>
        /// Fires and removes seqActions whose position is negative and whose holdingLocks.Length
        /// plus position is at most the threshold. Example: position -1 with threshold 0 fires once
        /// the car holds at most one lock.
        /// </summary>
        private void invokeSequences()
        {
            foreach( var al in seqActions.ToArray() ) {
                if( al.Item1 < 0 && plans[ 0 ].usingCar.status.holdingLocks.Length + al.Item1 <= al.Item2 ) {
                    al.Item3();
                    seqActions.Remove( al );
                }
            }
        }

        /// <summary>
        /// Sequences are checked before positions shift down when onlock is set, so a shift takes
        /// effect on the next call. Each held lock then triggers reaching actions for its index, so
        /// a step 1 action fires while its site is holdingLocks[0] or holdingLocks[1].
        /// </summary>
        internal void notifyTraffic( bool onlock )
        {
            invokeSequences();

            if( onlock ) {
                seqActions = seqActions.Select( p => (p.Item1 - 1, p.Item2, p.Item3) ).ToList();
            }
            var held = plans[ 0 ].usingCar.status.holdingLocks;
            for( int i = 0; i < held.Length; i++ ) {
                invokeActions( held[ i ], i );
            }
        }

        /// <summary>
        /// Calls D.Throw outside Forecasted state, and throws if site is not a Site segment of any
        /// plan; the action then runs once through invokeActions.
        /// </summary>
        [Obsolete]
        public CarProgram TriggerOnSite( int site, Action action, int step = 1 )
        {
            if( status.state != StatusEnum.Forecasted ) {
                D.Throw( $"{name} illigal state to trigger on site" );
            }

            if( !this.plans.Any( p => p.segments.OfType<Site>().Any( s => s.id == site ) ) ) {
                status.exception = $"trigger on {site} but not exist in program's segment:[{string.Join( ",", this.plans.SelectMany( p => p.segments.OfType<Site>() ).Select( p => p.id ) )}]";

                throw new Exception( $"Program {this.name} doesn't require {site} to run" );
            }

            reachingActions.Add( (site, step, action) );
            refreshNotifiesStat();
            return this;
        }

        public enum ResumeMethod
        {
            NoResume,
            TryFromCurrentSite
        }

        public enum StatusEnum
        {
            Invalid,
            Programming,
            Forecasted,
            Queued,
            Running,
            Error,
            Finished,
            BadForecast,
            Awaiting,
            Obsolete,
            Dummy,
            RunningIgnored,
            AwaitingIgnored
        }

        public delegate Task<ResumeMethod> TryResumeScriptDelegate( CarProgram cp, Exception ex );

        /// <summary>
        /// Adds the site to awaitSites, which Queue turns into a car barrier, plus a step 0
        /// reaching action that sets Awaiting and gives action a LetGo; calling it drops -1 barrier
        /// entries and sets Running unless Finished.
        /// </summary>
        [Obsolete]
        public CarProgram AwaitOnSite(
            TID siteid,
            Action<LetGo> action )
        {
            if( status.state != StatusEnum.Forecasted ) {
                D.Throw( $"{name} illigal state to await on site" );
            }

            if( !this.plans.Any( p => p.segments.OfType<Site>().Any( s => s.id == siteid ) ) ) {
                throw new Exception( $"Program {this.name} doesn't require {siteid} to run" );
            }
            awaitSites.Add( siteid );

            var car = plans[ 0 ].usingCar;
            reachingActions.Add( (siteid, 0,
                () => {
                    car.AppendDebug( $"{name}: await site {siteid} reached, stop.", "S" );
                    status.state = StatusEnum.Awaiting;
                    action( new LetGo(
                        () => {
                            car.status.barrier = car.status.barrier.Where( p => p != -1 ).ToArray();
                            if( status.state != StatusEnum.Finished ) {
                                status.state = StatusEnum.Running;
                            }
                        }
                    ) );
                }
            ) );
            refreshNotifiesStat();
            return this;
        }

        /// <summary>
        /// Returns the stored task for a program already Queued, Running, Finished or
        /// RunningIgnored; otherwise it requires Forecasted. The new task replaces
        /// car.status.programs.task under the car's programs lock, so the next program queued for
        /// this car waits on this one. With ensureEnded, the returned task also waits until the car
        /// holds the final site as its first lock.
        /// </summary>
        public Task Queue( bool strictEndingState = true, bool ensureEnded = true )
        {
            if( status.state is StatusEnum.Queued or StatusEnum.Running or
                StatusEnum.Finished or StatusEnum.RunningIgnored ) {
                return instance;
            }

            if( status.state != StatusEnum.Forecasted ) {
                throw new Exception( $"Program {name} must forecast, actually={status.state}" );
            }
            status.state = StatusEnum.Queued;

            var car = plans[ 0 ].usingCar;
            lock( car.status.programs ) {
                // The previous task and program are captured before the car's task is replaced.
                var previousTask = car.status.programs.task;
                var prev = car.status.programs.now;
                status.issueTime = DateTime.Now;
                Task fire;
                car.status.programs.task = fire = Task.Run( () => _Preq() );
                if( ensureEnded ) {
                    return instance = _Ensure();
                }
                return instance = fire;

                async Task _Preq()
                {
                    // Waits for the previous task, logging every 30 seconds, and stops early when
                    // there is no previous program or it is Obsolete, RunningIgnored or
                    // AwaitingIgnored.
                    while( true ) {
                        await Task.WhenAny( previousTask, Task.Delay( 30000 ) );
                        if( previousTask.IsCompleted || prev == null ) {
                            break;
                        }
                        if( prev.status.state is StatusEnum.Obsolete or StatusEnum.RunningIgnored or StatusEnum.AwaitingIgnored ) {
                            car.AppendDebug( $"{prev.name} is obsolete/ignored, skip waiting.", "S" );
                            break;
                        }
                        car.AppendDebug( $"{name} still waiting for car.status.program.task({prev.name})", "S" );
                    }
                    // A hijacking program retires the car's other programs and hijack entries
                    // here, and the Running set below overrides the Obsolete that SetIgnored gives
                    // this still-Queued program. A non-hijacking program rethrows the previous
                    // task's first exception instead and stays Queued.
                    if( status.hijacking ) {
                        SetIgnored( car );
                        car.AppendDebug( $"hijacked with {name}.", "S" );
                    } else if( previousTask.Exception != null ) {
                        throw previousTask.Exception.InnerExceptions[ 0 ];
                    }
                    car.AppendDebug( $"begin to launch program {name}, sites={plans[ 0 ].segments[ 0 ].id}->[{string.Join( ",", segs )}]", "S" );
                    car.status.programs.now = this;
                    status.state = StatusEnum.Running;

                    try {
                        // scn counts Track segments in all plans, and await sites whose
                        // pendingLocks index is below it become barriers. A site absent from
                        // pendingLocks gives -1, which is also below scn and is added; the LetGo
                        // callbacks remove -1 entries.
                        int scn = plans.Sum( p => p.segments.OfType<Track>().Count() );
                        lock( TrafficControl.syncTrafficSequence ) {
                            List<int> bbs = new();
                            foreach( var bs in awaitSites ) {
                                var bse = car.status.pendingLocks.IndexOf( bs );
                                if( bse < scn ) {
                                    bbs.Add( bse );
                                }
                            }
                            car.status.barrier = car.status.barrier.Concat( bbs ).ToArray();
                        }

                        car.AppendDebug( $"(todo:deprecate)reaching site actions:site(step)-method={string.Join( ",", reachingActions.Select( p => $"{p.Item1}({p.Item2}):{EnhancedStackTrace.GetMethodDisplayString( p.Item3.Method ).Name}" ) )}.", "S" );
                        car.AppendDebug( $"barriers:site(barrier)={string.Join( ",", car.status.barrier.Select( p => p >= 0 && p < car.status.pendingLocks.Length ? $"{car.status.pendingLocks[ p ]}({p})" : $"({p})" ) )}", "S" );

                        car.AppendDebug( $"plan sequence:site(pos)-method={string.Join( ",", seqActions.Select( p => $"{(p.Item1 >= 0 ? car.status.pendingLocks[p.Item1] : car.status.holdingLocks.Last())}({p.Item1})-{EnhancedStackTrace.GetMethodDisplayString( p.Item3.Method ).Name}" ) )}", "S" );
                        // Fires sequence actions and step 0 reaching actions already due at the
                        // current first held lock before the first part is sent.
                        this.invokeSequences();
                        this.invokeActions( car.status.holdingLocks[ 0 ], 0 );

                        if( ensureEnded ) {
                            scripts[ scripts.Count - 1 ] += "agv.Wait();";
                        }

                        // Parts run strictly in order; each later part waits for its split gate,
                        // and each send is awaited before the next.
                        for( int j = 0; j < scripts.Count; j++ ) {
                            if( j >= 1 ) {
                                var startToken = new TaskCompletionSource<int>();
                                car.AppendDebug( $"await for start token for {j}/{scripts.Count}.", "S" );
                                splitActions[ j - 1 ]( () => {
                                    startToken.SetResult( 1 );
                                } );
                                await startToken.Task;
                            }
                            car.AppendDebug( $"will invoke actualSendScript {name} part {j}/{scripts.Count}...", "S" );
                            await car.actualSendScript( scripts[ j ] );
                            if( scripts.Count != 1 ) {
                                car.AppendDebug( $"part {j}/{scripts.Count} completed.", "S" );
                            }
                        }
                        // Runs the same checks after the last part; reaching actions still left
                        // are then passed to D.Throw with their sites.
                        this.invokeSequences();
                        this.invokeActions( car.status.holdingLocks[ 0 ], 0 );

                        if( reachingActions.Count > 0 ) {
                            D.Throw( $"Script {name} for {car.name}({car.id}) leaves {reachingActions.Count} events, on {string.Join( ",", reachingActions.Select( p => p.Item1 ) )} " );
                        }
                        car.AppendDebug( $"finished {name}({id}).", "S" );

                        status.finishTime = DateTime.Now;
                        status.state = StatusEnum.Finished;
                    } catch( Exception ex ) {
                        // An Obsolete program keeps that state and only records the error; any
                        // other failure becomes Error, which CheckProgrammable reports for the
                        // car. Both paths rethrow.
                        if( status.state == StatusEnum.Obsolete ) {
                            status.exception = ex.FormatEx();
                            car.AppendDebug( $"Car {car.id} script execution failed and also obsolete.", "S" );
                            throw;
                        }
                        status.state = StatusEnum.Error;
                        car.AppendDebug( $"program {name} error={FundamentalLib.Utilities.ExceptionExtension.FormatEx( ex )}", "S" );
                        status.exception = ex.FormatEx();
                        throw;
                    } finally {
                        status.endTime = DateTime.Now;
                        cpTags = null;
                    }
                }

                // After the launch task ends, polls every 300 ms until the last plan's final site
                // is among the held locks, then until it is at index 0.
                async Task _Ensure()
                {
                    await fire;
                    int fin = plans.Last().segments.Last().id;
                    car.AppendDebug( $"wait until car {car.name}({car.id}) has reached script {name}'s end", "S" );
                    while( !car.status.holdingLocks.Contains( fin ) ) {
                        await Task.Delay( 300 );
                    }
                    while( car.status.holdingLocks.IndexOf( fin ) > 0 ) {
                        await Task.Delay( 300 );
                    }
                    car.AppendDebug( $"car {car.name}({car.id}) has visited all sites for {name}", "S" );
                }
            }
        }
    }
}
