/*
 * Heuristics for searching one segment plan: filters and price terms that the search calls per
 * step through a SearchStat, plus a pass that checks the other cars before the search starts.
 * initHeuristics runs ForbidDestinationCrossPreprocess. That pass throws if another car's last
 * site, or its upcoming locks, collide with this plan's destination; otherwise it stores each
 * other car's last site in dests. ForbidRouteOnDestination then reads dests, caching per site
 * which cars collide, and carries a RouteBlocked tag from step to step so that arriving at the
 * destination can be rejected. Routing applies each site's routing string, and BasicPrice adds
 * travel distance.
 */
using Newtonsoft.Json;
using SimpleCore.Library;
using SimpleCore.PropType;
using SimpleCore.Traffic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SimpleCore.Compiler
{
    public class BasicHeuristics : HeuristicsContainer
    {
        [HeuristicDef]
        public bool Routing(SegmentPlan.SearchStat stat)
        {
            // The first step has no predecessor, so no rule can apply yet.
            if (stat.previous == null) return true;
            var si = TrafficControl.getSiteInfo(stat.CurrentSite.id);
            var rtg= si.si.routing;
            if(rtg==null) return true;
            // The routing string holds rules separated by '|', each shaped "from-op:list". For
            // example, "3-passAll:1,2" rejects entering this site from site 3 unless sites 1 and 2
            // are already in the search sequence.
            var constraints = rtg.Split('|');
            foreach(var c in constraints)
            {
                var (from, to, extra) = c.Split('-');
                if(int.TryParse(from,out var id))
                {
                    // A numeric prefix limits the rule to steps that come straight from that site.
                    if (id != stat.previous.CurrentSite.id) continue;
                }
                else
                {
                    // "origin:n" limits the rule to searches whose sequence contains site n. Any
                    // other non-numeric prefix skips nothing, so the rule applies on every step.
                    var (origin,n,_) = from.Split(':');
                    if (origin == "origin" && !stat.sequence.Contains(int.Parse(n))) continue;
                }
                var (op, lst, _e) = to.Split(':');
                var req = lst.Split(',').Select(p => int.Parse(p)).ToArray();
                if (op == "passAll")
                {
                    // passAll requires every listed site, passAny at least one, and passNone none
                    // of them, in the sequence.
                    if (!req.All(p => stat.sequence.Contains(p))) return false;
                }
                if (op == "passAny")
                {
                    if (!req.Intersect(stat.sequence).Any()) return false;
                }
                if (op == "passNone")
                {
                    if (req.Intersect(stat.sequence).Any()) return false;
                }
            }

            return true;
        }

        [HeuristicDef(role = HeuristicDef.HType.Price)]
        public void BasicPrice(SegmentPlan.SearchStat stat)
        {
            // stat.previous is used without a null check, so this relies on being run only for
            // steps that have a predecessor.
            var from = stat.previous.CurrentSite;
            stat.price += (float)LessMath.dist(from.x, from.y, stat.CurrentSite.x, stat.CurrentSite.y);
        }

        public void TrafficPrepare()
        {
        }
        private Dictionary<(int, int), int> trafficload = new Dictionary<(int, int), int>();
        /// <summary>
        /// Maps each other car to its last site; ForbidDestinationCrossPreprocess fills it and
        /// ForbidRouteOnDestination reads it.
        /// </summary>
        private Dictionary<AbstractCar, int> dests = new Dictionary<AbstractCar, int>();
        public void TrafficBalance(SegmentPlan.SearchStat stat)
        {
        }

        public void DistinctState()
        {
        }

        public bool ControlLoopCircles()
        {
            return true;
        }

        [HeuristicDef(role = HeuristicDef.HType.Price)]

        public void UnavailableDetour(SegmentPlan.SearchStat stat)
        {
            // A site that the plan's car cannot lock costs 10 priority, so routes around it rank
            // higher.
            if (!TrafficControl.IsLockable(stat.CurrentSite, plan.usingCar))
            {
                stat.priority -= 10;
            }
        }


        public class PlanningConflictException:Exception
        {
            public AbstractCar[] conflictedCars;
            /// <summary>
            /// The constructor is protected, so only the three subclasses below create these;
            /// callers read conflictedCars to learn which cars caused the rejection.
            /// </summary>
            protected PlanningConflictException(string s):base(s)
            {
            }
        }

        public class DestinationSameException : PlanningConflictException
        {
            public DestinationSameException(AbstractCar[] conflictedCars):base($"Same destination with [{string.Join(",",conflictedCars.Select(p=>p.id))}]")
            {
                this.conflictedCars = conflictedCars;
            }
        }
        public class DestinationBlockedException : PlanningConflictException
        {
            public DestinationBlockedException(AbstractCar[] conflictedCars) : base($"Destination blocked by [{string.Join(",", conflictedCars.Select(p => p.id))}]")
            {
                this.conflictedCars = conflictedCars;
            }
        }
        public class DestinationOnRouteException : PlanningConflictException
        {
            public DestinationOnRouteException(AbstractCar[] conflictedCars):base($"Destination on route of [{string.Join(",",conflictedCars.Select(p=>p.id))}]")
            {
                this.conflictedCars=conflictedCars;
            }
        }

        public override void initHeuristics()
        {
            ForbidDestinationCrossPreprocess();
        }
        public void ForbidDestinationCrossPreprocess()
        {
            // Setting ignore_traffic skips every check and leaves dests as it was.
            if (plan.fields.ContainsKey("ignore_traffic")) return;

            bool forbidSameDest = true;
            if (plan.fields.ContainsKey("forbid_cross"))
            {
                // Only the exact string "true" keeps the same-destination and on-route checks
                // enabled.
                forbidSameDest = plan.fields["forbid_cross"] == "true";
            }

            bool allowDestOnRoute = Scene.conf.Search_AllowDestOnRoute;
            if (plan.fields.ContainsKey("allow_destination_on_route"))
            {
                allowDestOnRoute = plan.fields["allow_destination_on_route"] == "true";
            }
            var destInfo = TrafficControl.getSiteInfo(plan.Destination.id);
            // Sink and terminal destinations are exempt; dests is then left unchanged.
            if (destInfo.si.sink || destInfo.si.terminal) return;


            var attrIgnoreTargets = plan.attributes.Exist<(int carId, int holdId)[]>() ? plan.attributes.Get<(int carId, int holdId)[]>() : null;


            bool sameDestConflict = false;
            bool routeDestConflict = false;
            List<AbstractCar> sameDestCars = new List<AbstractCar>();
            List<AbstractCar> routeDestCars = new List<AbstractCar>();

            Dictionary<AbstractCar, int> dests = new Dictionary<AbstractCar, int>();

            foreach (var ccar in Scene.currentScene.Cars.Values)
            {
                if (ccar.id == plan.usingCar.id) continue;
                // Cars that hold no locks, that end at a sink or terminal, or that have a pending
                // escape list are not treated as occupying their last site.
                if (!ccar.status.holdingLocks.Any()) continue;

                var lastSite = ccar.GetLastSite();
                var info = TrafficControl.getSiteInfo(lastSite).si;
                if (info.terminal || info.sink) continue;
                if (ccar.status.escape != null && ccar.status.escape.Any()) continue;

                dests[ccar] = lastSite;
                
                // Two sites conflict when they form an atomic pair or when the envelope test
                // reports that the two cars would overlap there.
                if (TrafficControl.IsPairAtomic(lastSite, plan.Destination.id) || Extras.EnvelopEngine.Test(SimpleLib.GetSite(lastSite),plan.usingCar,plan.Destination,ccar))
                {
                    sameDestConflict = true;
                    sameDestCars.Add(ccar);
                }



                (int carId, int holdId)? ignoreTarget = attrIgnoreTargets == null ? default((int carId, int holdId)?) : attrIgnoreTargets.Cast<(int carId, int holdId)?>().FirstOrDefault(target => target.Value.carId == ccar.id);

                lock (ccar)
                {
                    // The car's held and pending locks, minus the first
                    // Search_RouteOnDestClearance entries, form the stretch of its route that must
                    // not touch the destination. The car's monitor is held while these lists are
                    // read.
                    var cHolds = ccar.status.holdingLocks.Concat(ccar.status.pendingLocks).Skip(Scene.conf.Search_RouteOnDestClearance);
                    if (ignoreTarget != null)
                    {
                        // When ignore targets are given, only the pending locks after the listed
                        // holdId are checked instead.
                        cHolds = ccar.status.pendingLocks.Skip(ccar.status.pendingLocks.IndexOf(ignoreTarget.Value.holdId) + 1);
                    }

                    if (cHolds.Any(p => TrafficControl.IsPairAtomic(p, plan.Destination.id)))
                    {
                        routeDestConflict = true;
                        routeDestCars.Add(ccar);
                    }
                }
            }

            // dests is stored before any throw, so it is set even when the plan is rejected.
            this.dests = dests;

            if (forbidSameDest)
            {
                // A same-destination conflict is reported before an on-route conflict, and neither
                // throws when forbid_cross is not "true".
                if (sameDestConflict)
                {
                    Console.WriteLine(" * Same destination confliction with:" + string.Join(",", sameDestCars.Select(p => p.id)));
                    throw new DestinationSameException(sameDestCars.ToArray());
                }
                if (routeDestConflict && !allowDestOnRoute)
                {
                    Console.WriteLine(" * Destination on other car's route confliction with:" + string.Join(",", routeDestCars.Select(p => p.id)));
                    throw new DestinationOnRouteException(routeDestCars.ToArray());
                }
            }
        }
        
        /// <summary>
        /// Maps a site id to the cars whose recorded last site conflicts with it. Each site is
        /// computed once per heuristics instance, because dests does not change after
        /// preprocessing.
        /// </summary>
        public Dictionary<int, AbstractCar[]> ccarCache = new Dictionary<int, AbstractCar[]>();
        [HeuristicDef]
        public bool ForbidRouteOnDestination(SegmentPlan.SearchStat stat)
        {
            if (!ccarCache . TryGetValue(stat.CurrentSite.id, out var conflicting))
            {
                ccarCache[stat.CurrentSite.id] = conflicting = dests.Where(p => TrafficControl.IsPairAtomic(stat.CurrentSite.id, p.Value) || Extras.EnvelopEngine.Test(SimpleLib.GetSite(stat.CurrentSite.id), plan.usingCar,SimpleLib.GetSite(p.Value),p.Key)).Select(p => p.Key).ToArray();
            }
            // The block record is inherited from the previous step, so earlier conflicts stay with
            // every later state of this path.
            RouteBlocked blocked = stat.previous.tags.OfType<RouteBlocked>().FirstOrDefault();

            if (conflicting.Any() || blocked!=null)
            {
                if (conflicting.Any())
                {
                    // cars and steps are parallel arrays, and the newest entries go first.
                    // Example: with sequence length 4, two new cars A and B, and an inherited
                    // cars=[C] with steps=[2], the result is cars=[A,B,C] and steps=[4,4,2].
                    stat.priority -= 100;
                    blocked = new RouteBlocked
                    {
                        cars = blocked!=null?conflicting.Concat(blocked.cars).ToArray():conflicting,
                        steps = blocked != null ? Enumerable.Repeat(stat.sequence.Length, conflicting.Length).Concat(blocked.steps).ToArray() : Enumerable.Repeat(stat.sequence.Length, conflicting.Length).ToArray()
                    };
                }
                // Only the current step's entries, the first conflicting.Length, are checked. A car
                // blocks when the step index minus its pending lock count exceeds the clearance,
                // e.g. 4 - 1 > 2.
                if(stat.CurrentSite == plan.Destination && Enumerable.Range(0, conflicting.Length).Any(p => blocked.steps[p] - blocked.cars[p].status.pendingLocks.Length > Scene.conf.Search_RouteOnDestClearance))
                {
                    // Once a plan already has results, this path is only pruned; otherwise the
                    // search fails with the blocking cars.
                    if (plan.ResultNumber > 0) return false;

                    Console.WriteLine($" * {plan.usingCar.id} stucked to {plan.Destination.id}, confliction with:{string.Join(",",blocked.cars.Select(p=>$"{p.id}@{p.GetLastSite()}"))}");
                    throw new DestinationBlockedException(blocked.cars.ToArray());
                }
                stat.tags.Add(blocked);
            }

            

            return true;
        }
        
        class RouteBlocked
        {
            public AbstractCar[] cars;
            public int[] steps;
        }

        public bool PreferDetouringIfBlocked = true;
    }
}
