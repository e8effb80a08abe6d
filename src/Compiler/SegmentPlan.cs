/*
 * Finds a route for one vehicle with a best-first search over sites and tracks, turns the route
 * into a script and reserves the traffic locks it needs. FindRoute fills segments with alternating
 * sites and tracks, pruning and pricing candidate steps with heuristic methods found by
 * reflection. GetScript passes each segment through coder delegates in priority order to fill
 * codeArr, and Compile wraps that script in a CarProgram and can call Forecast. Forecast checks
 * that the route continues the car's held and pending locks. It then waits for other traffic
 * lockers to clear and appends the new locks, envelopes and reachability to the car's status.
 * Segments must be filled, by FindRoute or by hand, before Compile or Forecast.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using FundamentalLib;
using FundamentalLib.Utilities;

using MoreLinq;

using Newtonsoft.Json;

using SimpleCore.Extras;
using SimpleCore.Library;
using SimpleCore.PropType;
using SimpleCore.Scenes;
using SimpleCore.Traffic;

using static SimpleCore.Extras.EnvelopEngine;
using static SimpleCore.SimpleLib;
using static SimpleCore.Library.Diagnosis;

#endregion

namespace SimpleCore.Compiler;

public class SegmentPlan : Prop
{
    /// <summary>Traits a plan can carry; none is defined yet.</summary>
    public class Traits { }

    /// <summary>
    /// Track coders paired with their priority. GetScript sorts them highest priority first and
    /// stops at the first one that returns true for a track.
    /// </summary>
    [NonSerialized] private List<Tuple<TrackCoderDelegate, int>> TrackCoderList = [ ];

    /// <summary>
    /// Site coders with priorities, used the same way as the track coders but for each Site in
    /// segments.
    /// </summary>
    [NonSerialized] private List<Tuple<SiteCoderDelegate, int>> SiteCoderList = [ ];

    /// <summary>
    /// One script fragment per segment. GetScript resets every slot to an empty string and returns
    /// whatever the slots hold after the coders run, joined with CRLF.
    /// </summary>
    public string[] codeArr;

    public TypeSet attributes = new TypeSet();

    /// <summary>
    /// Route as alternating Site and Track entries that starts and ends on a Site, e.g. [site 1,
    /// track 7, site 4]. GetScript and Forecast depend on this layout.
    /// </summary>
    [NonSerialized]public List<Prop> segments = [ ];

    public AbstractCar usingCar;

    public Site Destination;

    public Site Source;

    /// <summary>
    /// When true (the default), FindRoute starts from Source. When false and the car has an escape
    /// plan, the search resumes from that plan's winning node.
    /// </summary>
    public bool ignoreEscape = true;

    /// <summary>
    /// Incremented for each route accepted at the destination. FindRoute only increments it, so it
    /// adds up across searches on the same plan.
    /// </summary>
    public int ResultNumber;

    /// <summary>
    /// Winning node of the last successful FindRoute. When this plan is a car's escape plan, a
    /// later search may start from it.
    /// </summary>
    private SearchStat result;

    /// <summary>
    /// Lets FindRoute search for a loop back to the source when Source equals Destination, instead
    /// of returning a one-site route.
    /// </summary>
    public bool findLoop = true;

    /// <summary>
    /// Registers the two built-in coder sets through SetCoderSet. They are added to any coders
    /// added earlier with AddTrackCoder or AddSiteCoder.
    /// </summary>
    private void SetCoders()
    {
        SetCoderSet(typeof(TemplateCoderSet));
        SetCoderSet(typeof(ProgramCoderSet));
    }

    /// <summary>
    /// Builds the script from segments: each segment gets a slot in codeArr, and coders are tried
    /// in priority order until one accepts it. A segment that no coder fills yields an empty line.
    /// </summary>
    internal string GetScript()
    {
        codeArr = new string[segments.Count];

        SetCoders();

        // OrderByDescending is stable, so coders with equal priority keep the order in which they
        // were added.
        var tcs = TrackCoderList.OrderByDescending(static p => p.Item2).Select(static p => p.Item1).ToArray();

        var scs = SiteCoderList.OrderByDescending(static p => p.Item2).Select(static p => p.Item1).ToArray();

        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];

            codeArr[i] = "";

            if (segment is Track track)
            {
                // A track sits between two sites, so its neighbours at i-1 and i+1 are the sites
                // it joins. These casts fail if the Site/Track alternation is broken.
                var from = (Site)segments[i - 1];

                var to = (Site)segments[i + 1];

                for (var k = 0; k < tcs.Length; k++)
                {
                    // A coder returns true once it has handled the segment, which stops
                    // lower-priority coders from running.
                    if (tcs[k](track, from, to, i))
                    {
                        break;
                    }
                }
            }

            // Tracks fall through to here and are skipped, so only sites reach the site coders.
            if (segment is not Site site)
            {
                continue;
            }

            for (var k = 0; k < scs.Length; k++)
            {
                if (scs[k](site, i))
                {
                    break;
                }
            }
        }

        return string.Join("\r\n", codeArr);
    }

    /// <summary>
    /// Thrown by Compile when the car cannot take a new program and auto reprogramming does not
    /// apply. faultPrograms holds the programs returned by CarProgram.CheckProgrammable.
    /// </summary>
    public class UnprogramableException : Exception
    {
        public CarProgram[] faultPrograms;
    }

    /// <summary>
    /// Thrown by FindRoute when no route is accepted. HeuristicsHitCount maps each heuristic method
    /// name to how many candidate steps it rejected.
    /// </summary>
    public class RouteNotFoundException : Exception
    {
        public Dictionary<string, int> HeuristicsHitCount;

        public RouteNotFoundException() : base("Route not found")
        {
        }
    }

    /// <summary>
    /// Turns the found route into a CarProgram called name. With forecast true it also reserves the
    /// route's traffic locks; otherwise the program stays in the Programming state.
    /// </summary>
    public CarProgram Compile(string name, bool forecast = true)
    {
        if (segments.Count == 0)
        {
            throw new(
                "Plan doesn't have route!"
            );
        }

        // CheckProgrammable returns whether usingCar can take a program called name, together with
        // the programs reported with that answer.
        var (isProgramable, cps) = CarProgram.CheckProgrammable(usingCar, name);

        if (!isProgramable)
        {
            // Auto reprogramming is enabled per car by the auto_reprogram field or globally by
            // configuration. It resets the car's traffic at the site of its first held lock and
            // carries on. It needs at least one held lock; without one the exception is thrown.
            if ((usingCar.fields.ContainsKey("auto_reprogram") || Scene.conf.Auto_Reprogram) && usingCar.status.holdingLocks.Length != 0)
            {
                usingCar.AppendDebug("auto reprogram.", "S");

                usingCar.TrafficReset(SimpleLib.GetSite(usingCar.status.holdingLocks.First()), false, true);
            }
            else
            {
                throw new UnprogramableException()
                {
                    faultPrograms = cps
                };
            }
        }

        // A latest program still in the Forecasted state, not yet queued, is treated as an error
        // before any new program is built.
        if (usingCar.status.programs.latest != null && usingCar.status.programs.latest.status.state == CarProgram.StatusEnum.Forecasted)
        {
            D.Throw($"segmentplan.compile: car {usingCar.name}({usingCar.id}) latest forecasted program {usingCar.status.programs.latest.name}({usingCar.status.programs.latest.id}) not queued, not allow to create new carprogram {name}");
        }

        var start = G.watch.ElapsedTicks;

        // The script is built before the program object, so a coder failure stops Compile before
        // any program exists.
        var script = GetScript();

        CarProgram result = new()
        {
            plans = new[]

            {
                this
            },
            script = script,
            scripts = new(1)

            {
                script
            },
            name = name,
            status =
            {
                state = CarProgram.StatusEnum.Programming
            }
        };

        // Forecast reads the car's pose and shape back from these tags and stores them on the car
        // only once the forecast succeeds.
        result.cpTags.Add(usingCar.latestShape);

        result.cpTags.Add(usingCar.latestPose);

        if (forecast)
        {
            try
            {
                // The program is registered with the car's program list and marked Forecasted only
                // if Forecast returns normally.
                Forecast(result, name);

                usingCar.status.programs.ForecastProgram(result);

                result.status.state = CarProgram.StatusEnum.Forecasted;
            }
            catch (Exception e)
            {
                // On failure the program keeps the BadForecast state and the message, and the
                // exception still propagates to the caller.
                result.status.state = CarProgram.StatusEnum.BadForecast;

                result.status.exception = e.Message;

                throw;
            }
        }

        usingCar.AppendDebug(

            $"compile {name}({result.id}), {(forecast ? "forecasted" : "still programming...")}"

            , "S");

        return result;
    }

    /// <summary>
    /// Adds a site coder; higher priority values run earlier in GetScript.
    /// </summary>
    public void AddSiteCoder(SiteCoderDelegate sc, int priority)
    {
        SiteCoderList.Add(Tuple.Create(sc, priority));
    }

    /// <summary>
    /// Creates each coder set through its parameterless constructor and binds it to this plan. A
    /// set with a public Init method takes that branch, and its other methods are not scanned here.
    /// Otherwise each public method is registered with the priority from its CoderMethod attribute.
    /// </summary>
    public void SetCoderSet(params Type[] sets)
    {
        foreach (var type in sets)
        {
            var obj = (CoderSet)type.GetConstructor(Type.EmptyTypes).Invoke(Array.Empty<object>());

            obj.plan = this;

            var init = type.GetMethod("Init");

            if (init != null)
            {
                init.I(obj);
            }
            else
            {
                var allmethod = type.GetMethods().Where(static m => m.GetCustomAttributes<CoderMethod>().Any());

                foreach (var m in allmethod)
                {
                    var priority = m.GetCustomAttributes().OfType<CoderMethod>().First().priority;

                    var param = m.GetParameters();

                    // Parameter count decides the role: four-parameter methods become track coders
                    // and two-parameter methods become site coders. Methods with any other count
                    // are skipped. The reflected call's result is cast to bool, so coder methods
                    // must return bool.
                    switch (param.Length)

                    {
                        case 4:

                            {
                                TrackCoderList.Add(
                                    new(
                                        (track, src, dst, i) =>
                                        {
                                            return (bool)m.I(obj, track, src, dst, i);
                                        },
                                        priority
                                    )
                                );        // trackCoder signature:bool  (Track track,Site src,Site dst,int i)

                                break;
                            }

                        case 2:

                            {
                                SiteCoderList.Add(
                                    new(
                                        (site, i) =>
                                        {
                                            return (bool)m.I(obj, site, i);
                                        },
                                        priority
                                    )
                                );  // siteCoder signature:bool  (Site site,int i)

                                break;
                            }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds a track coder; as with site coders, higher priority values are tried first.
    /// </summary>
    public void AddTrackCoder(TrackCoderDelegate tc, int priority)
    {
        TrackCoderList.Add(Tuple.Create(tc, priority));
    }

    /// <summary>
    /// One node of the route search. It holds the site reached, the track used to reach it, the
    /// accumulated price and priority, and a link to the parent node, so the path can be rebuilt by
    /// following previous.
    /// </summary>
    public class SearchStat : IComparable
    {
        /// <summary>
        /// Accumulated cost. Each new node starts from its parent's price, and the pricer
        /// heuristics adjust it.
        /// </summary>
        public double price;

        /// <summary>
        /// Compared before price; a higher value orders the node first. New nodes copy it from
        /// their parent.
        /// </summary>
        public int priority;

        public Site CurrentSite;

        public SearchStat previous;

        public Track previousTrack;

        /// <summary>
        /// Site ids from the search start to CurrentSite inclusive. A child copies it and appends
        /// its own site, and the visit limits count repeats in it.
        /// </summary>
        public int[] sequence;

        /// <summary>
        /// Number of steps on this path that entered a site already on it. Search_MaxDupVisit
        /// limits it.
        /// </summary>
        public int dupVisits;

        public List<object> tags = [ ];

        /// <summary>
        /// Rebuilds the site id path by walking previous back to the root and reversing. E.g. root
        /// 1, then 4, then 6 gives [1, 4, 6].
        /// </summary>
        public int[] traverse()
        {
            var cur = this;

            var seq = new List<int>();

            while (cur != null)

            {
                seq.Add(cur.CurrentSite.id);

                cur = cur.previous;
            }

            seq.Reverse();

            return seq.ToArray();
        }

        /// <summary>
        /// Orders nodes by priority descending, then by price ascending. Priorities 2 and 1 give
        /// -1, so the first node sorts ahead; at equal priority, prices 3.5 and 5 give
        /// Math.Sign(-1.5) = -1. The cast throws unless the argument is a SearchStat.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = (SearchStat)obj;

            return Math.Sign(
                other.priority == priority
                    ? price - other.price
                    : other.priority - priority);
        }
    }

    /// <summary>
    /// Stores useMustCanGo as the string "false" in fields and returns the plan so calls can be
    /// chained.
    /// </summary>
    public SegmentPlan HintNotStarting()
    {
        fields["useMustCanGo"] = "false";

        return this;
    }

    /// <summary>
    /// Stores allow_destination_on_route as the string "true" in fields and returns the plan for
    /// chaining.
    /// </summary>
    public SegmentPlan HintNotEnding()
    {
        fields["allow_destination_on_route"] = "true";

        return this;
    }

    /// <summary>
    /// Returns -1 without searching.
    /// </summary>
    public float ContinueFind() => -1;

    /// <summary>
    /// Stores findLoop on the plan, where it stays for later calls, then runs the two-argument
    /// search.
    /// </summary>
    [Obsolete]
    public float FindRoute(
        Site Src,

        Site Dest,

        bool findLoop)
    {
        this.findLoop = findLoop;

        return FindRoute(Src, Dest);
    }

    /// <summary>
    /// Best-first search from Src to Dest. Each step out of a site builds a child node and runs
    /// pre-selectors, pricers and post-selectors on it. At the destination, route validators run
    /// before the node is kept as a result. The first node dequeued from the results becomes
    /// segments, and its price is returned.
    /// </summary>
    public float FindRoute(
        Site Src,

        Site Dest)
    {
        try
        {
            if (Src == null)
            {
                throw new("Source for plan `" + name + "` is null?");
            }

            if (Dest == null)
            {
                throw new("Destination for plan `" + name + "` is null?");
            }

            Destination = Dest;

            Source = Src;

            var PreSelectors = new List<(MethodInfo method, Func<SearchStat, bool> test, string name)>();

            var Pricers = new List<(MethodInfo method, Action<SearchStat> set, string name)>();

            var RouteValidaters = new List<(MethodInfo method, Func<SearchStat, bool> test, string name)>();

            var PostSelectors = new List<(MethodInfo method, Func<SearchStat, bool> test, string name)>();

            // Builds fresh heuristic containers for each call, so state inside a container lasts
            // one FindRoute call. Each container is made through its first constructor with no
            // arguments, bound to this plan and initialised. Its HeuristicDef methods are then
            // bound to that instance as delegates in the list for their role.
            void InitHeuristics()
            {
                PreSelectors.Clear();

                Pricers.Clear();

                RouteValidaters.Clear();

                PostSelectors.Clear();

                // Heuristics is the static list of container types found in this assembly, shared
                // by all plans.
                foreach (var it in Heuristics)
                {
                    var obj = (HeuristicsContainer)it.GetConstructors()[0].Invoke(Array.Empty<object>());

                    obj.plan = this;

                    obj.initHeuristics();

                    foreach (var p in it.GetMethods().Where(static p => p.GetCustomAttribute(typeof(HeuristicDef)) != null))
                    {
                        var def = (HeuristicDef)p.GetCustomAttribute(typeof(HeuristicDef));

                        // The double negation keeps the method when carTypes is null or when any
                        // listed type is assignable from the car's type. A heuristic for a base
                        // car class therefore also applies to its subclasses, while an empty,
                        // non-null carTypes array matches no car.
                        if (def.carTypes == null || ! def.carTypes.All(cy => ! cy.IsAssignableFrom(usingCar.GetType())))
                        {
                            if (def.role == HeuristicDef.HType.PreSelect)
                            {
                                PreSelectors.Add(
                                    (
                                        p,

                                        (Func<SearchStat, bool>)p.CreateDelegate(typeof(Func<SearchStat, bool>), obj),

                                        p.Name
                                    ));
                            }

                            if (def.role == HeuristicDef.HType.Price)
                            {
                                Pricers.Add(
                                    (
                                        p,

                                        (Action<SearchStat>)p.CreateDelegate(typeof(Action<SearchStat>), obj),

                                        p.Name
                                    ));
                            }

                            if (def.role == HeuristicDef.HType.PerRoute)
                            {
                                RouteValidaters.Add(

                                    (
                                        p,

                                        (Func<SearchStat, bool>)p.CreateDelegate(typeof(Func<SearchStat, bool>), obj),

                                        p.Name
                                    ));
                            }

                            if (def.role == HeuristicDef.HType.PostSelect)
                            {
                                PostSelectors.Add(
                                    (
                                        p,

                                        (Func<SearchStat, bool>)p.CreateDelegate(typeof(Func<SearchStat, bool>), obj),

                                        p.Name
                                    ));
                            }
                        }
                    }
                }
            }

            Dictionary<string, int> hitCounts;

            // Counts a rejection under the heuristic's method name, so same-named methods in
            // different containers share one counter.
            void addHit(string hname)

            {
                if (hitCounts.ContainsKey(hname))

                {
                    hitCounts[hname]++;
                }
                else
                {
                    hitCounts[hname] = 1;
                }
            }

            InitHeuristics();

            // Cleared before searching, so a failed search leaves segments empty.
            segments.Clear();

            SearchStat init;

            // Normally the search starts at Src with price 0. Otherwise it resumes from the escape
            // plan's winning node, and that node's previous chain later ends up in segments too.
            if (ignoreEscape || usingCar.escapePlan == null)
            {
                init = new()
                {
                    CurrentSite = Src,

                    price = 0,

                    sequence = new[]
                    {
                        Src.id
                    }
                };
            }
            else
            {
                Post("Warning: using escape plan:" + usingCar.escapePlan.name);

                init = usingCar.escapePlan.result;
            }

            // When the source is already the destination, a one-site route is returned at price 0
            // unless findLoop is set. A loop search needs at least one step, because only a
            // neighbour of an expanded node can be accepted as a result.
            if (Src.id == Dest.id)
            {
                if (!findLoop)
                {
                    Post($"Warning: {usingCar.name}({usingCar.id}) Already on dest {Dest.id}, return singleton segments");

                    segments.Add(Dest);

                    return 0f;
                }

                Post("Warning: Already on dest, finding a loop");
            }

            var heap = new Heap<SearchStat>();

            heap.Enqueue(init);

            var resultnodes = new Heap<SearchStat>();

            var start = G.watch.ElapsedTicks;

            var examine = 0;

            var n = 0;

            var maxp = double.MaxValue;

            hitCounts = new();

            // Stops once Search_MaxKeepResult results are kept or no nodes remain. The node limit
            // below can also end the search early.
            while (resultnodes.Count < Scene.conf.Search_MaxKeepResult && heap.Count != 0)
            {
                var snode = heap.Dequeue();

                examine++;

                for (var i_tra = 0; i_tra < snode.CurrentSite.relatedTracks.Count; ++i_tra)
                {
                    var traid = snode.CurrentSite.relatedTracks[i_tra];

                    var nextTrack = Scene.currentScene.Tracks[traid];

                    // Direction 2 forbids leaving from siteA and direction 1 forbids leaving from
                    // siteB. So 1 allows only A to B, 2 allows only B to A, and other values allow
                    // both ways.
                    if (snode.CurrentSite.id == nextTrack.siteA && nextTrack.direction == 2 ||

                        snode.CurrentSite.id == nextTrack.siteB && nextTrack.direction == 1)
                    {
                        // this move is unidir and not allow

                        continue;
                    }

                    // Skips listed tracks that do not actually touch the current site.
                    if (snode.CurrentSite.id != nextTrack.siteA && snode.CurrentSite.id != nextTrack.siteB)
                    {
                        continue;
                    }

                    // The next site is whichever end of the track is not the current site.
                    var ns = nextTrack.siteA;

                    if (ns == snode.CurrentSite.id)
                    {
                        ns = nextTrack.siteB;
                    }

                    var ndupVisit = snode.dupVisits;

                    // This condition is false only when the neighbour is both Src and Dest. So a
                    // loop search may return to its start without the visit limits, and every
                    // other step is checked.
                    if (ns != Src.id || ns != Dest.id)
                    {
                        var existVisitCount = 0;

                        for (var id = 0; id < snode.sequence.Length; id++)
                        {
                            if (snode.sequence[id] == ns)
                            {
                                existVisitCount++;
                            }
                        }

                        // Example with Search_MaxVisitPerSite = 2: sequence [3, 5, 3] and next
                        // site 3 give a count of 2, so the step is dropped.
                        if (existVisitCount >= Scene.conf.Search_MaxVisitPerSite)
                        {
                            continue;
                        }

                        // Entering a site already on the path adds one duplicate visit, however
                        // often it was seen before. The path is dropped once the total passes
                        // Search_MaxDupVisit.
                        ndupVisit += existVisitCount >= 1 ? 1 : 0;

                        if (ndupVisit > Scene.conf.Search_MaxDupVisit)
                        {
                            continue;
                        }
                    }

                    var nextSite = Scene.currentScene.Sites[ns];

                    // The child inherits price and priority, so pricers adjust the cost so far
                    // rather than start from zero.
                    var t = new SearchStat
                    {
                        CurrentSite = nextSite, price = snode.price, priority = snode.priority, previous = snode, previousTrack = nextTrack,

                        dupVisits = ndupVisit,

                        sequence = new int[snode.sequence.Length + 1]
                    };

                    // The new site fills the last slot and the parent's path fills the rest,
                    // giving the parent's sequence plus this site.
                    t.sequence[snode.sequence.Length] = nextSite.id;

                    snode.sequence.CopyTo(t.sequence, 0);

                    // Pre-selectors run before pricing, so they see the inherited price. The first
                    // one that returns false drops the step and is counted.
                    foreach (var pre in PreSelectors)
                    {
                        if (! pre.test(t))
                        {
                            addHit(pre.name);

                            goto NextTrack;
                        }
                    }

                    // Every pricer runs on the child in list order, each seeing the changes made
                    // by those before it.
                    foreach (var pricer in Pricers)
                    {
                        pricer.set(t);
                    }

                    // Post-selectors see the final price, so they can reject steps by cost.
                    foreach (var pt in PostSelectors)
                    {
                        if (! pt.test(t))
                        {
                            addHit(pt.name);

                            goto NextTrack;
                        }
                    }

                    // A step that reaches the destination must pass the route validators. If
                    // accepted it is kept as a result and not expanded further.
                    if (ns == Dest.id)

                    {
                        foreach (var recheck in RouteValidaters)
                        {
                            if (! recheck.test(t))
                            {
                                addHit(recheck.name);

                                goto NextTrack;
                            }
                        }

                        resultnodes.Enqueue(t);

                        ResultNumber++;

                        // maxp is the cheapest accepted price so far and bounds which other nodes
                        // are kept below.
                        if (t.price < maxp)
                        {
                            maxp = t.price;
                        }

                        continue;
                    }

                    // Prunes nodes more than PRICE_RANGE above the cheapest result: with cheapest
                    // 10 and range 5, a node priced 15.5 is dropped. Before any result, maxp is
                    // double.MaxValue, so effectively nothing is pruned.
                    if (t.price > maxp + Scene.conf.PRICE_RANGE)
                    {
                        continue;
                    }

                    // n counts queued nodes. The step that would pass Search_NodeLimit ends the
                    // whole search, keeping only the results found so far.
                    if (++n > Scene.conf.Search_NodeLimit)
                    {
                        goto Finish;
                    }

                    heap.Enqueue(t);

                // Target of the heuristic rejections; moves on to the next track.
                NextTrack: ;
                }
            }

        // Elapsed stopwatch ticks are converted to milliseconds through Stopwatch.Frequency.
        Finish:

            var elapsedMs = (G.watch.ElapsedTicks - start) * 1000.0 / Stopwatch.Frequency;

            // worstMs and previousWorst are static, so they record the slowest search over every
            // plan in the process.
            if (worstMs < elapsedMs)

            {
                worstMs = (float)elapsedMs;

                previousWorst = $"{name}({Source.id}>{Destination.id}:{elapsedMs:0}ms)";
            }

            Scene.conf.status.searchingStat = $"{previousWorst},cur:{name}({Source.id}>{Destination.id}:{elapsedMs:0}ms)";

            // Exponential moving average with weight 0.05: an average of 10 ms and a 30 ms search
            // give 9.5 + 1.5 = 11 ms.
            Scene.conf.status.avgRouteFinding = (float)((Scene.conf.status.avgRouteFinding * 0.95f) + (elapsedMs * 0.05f));

            // With no result, the rejection counts and the active heuristic names are printed, and
            // the counts travel on in RouteNotFoundException.
            if (resultnodes.Count == 0)

            {
                Console.WriteLine(
                    $"* Route not found, using car {usingCar.name}({usingCar.id}) (@{usingCar.GetLastSite()}) from {Src.id} to {Dest.id}. hit count:\r\n{string.Join("\r\n", hitCounts.Select(p => $"    {p.Key}:{p.Value}"))}");

                Console.WriteLine($"PreSelectors:[{string.Join(", ", PreSelectors.Select(static h => h.name))}]");

                Console.WriteLine($"Pricers:[{string.Join(", ", Pricers.Select(static h => h.name))}]");

                Console.WriteLine($"RouteValidaters:[{string.Join(", ", RouteValidaters.Select(static h => h.name))}]");

                Console.WriteLine($"PostSelectors:[{string.Join(", ", PostSelectors.Select(static h => h.name))}]");

                throw new RouteNotFoundException()
                {
                    HeuristicsHitCount = hitCounts
                };
            }

            // The chosen node is kept in result, so this plan can later serve as the start of
            // another search as an escape plan.
            var rs = resultnodes.Dequeue();

            Console.WriteLine($"- Plan {this.name} final Price={rs.price:0.00}, time={elapsedMs:0.0}ms");

            result = rs;

            var price = rs.price;

            // Walking back adds a site and then a track for each step, and finally the root site.
            // Reversing gives source-first order: 1 -t7-> 4 -t9-> 6 collects [6, t9, 4, t7, 1] and
            // becomes [1, t7, 4, t9, 6].
            while (rs.previous != null)
            {
                segments.Add(rs.CurrentSite);

                segments.Add(rs.previousTrack);

                rs = rs.previous;
            }

            segments.Add(rs.CurrentSite);

            segments.Reverse();

            return (float)price;
        }

        catch (Exception ex)
        {
            // A missing route propagates without OnPlanFail. Every other failure raises OnPlanFail
            // first and then propagates.
            if (ex is RouteNotFoundException)
            {
                throw;
            }

            OnPlanFail?.Invoke(this, ex);

            throw;
        }
    }

    /// <summary>
    /// Every type in this assembly that derives from HeuristicsContainer, excluding the base type
    /// itself.
    /// </summary>
    [NonSerialized]
    internal static List<Type> Heuristics = GetLoadableTypes(Assembly.GetAssembly(typeof(SegmentPlan))).Where(static p => typeof(HeuristicsContainer).IsAssignableFrom(p) &&

                                                                                                                           p != typeof(HeuristicsContainer)).ToList();

    /// <summary>
    /// Label and time of the slowest search so far, shared by all plans.
    /// </summary>
    private static string previousWorst = "";

    private static float worstMs;

    public delegate bool HDelegate(SearchStat state);

    /// <summary>
    /// Coder delegates return true when they have handled the segment at index i, which ends the
    /// search for a coder for it.
    /// </summary>
    public delegate bool SiteCoderDelegate(Site site, int i);

    public delegate bool TrackCoderDelegate(Track track, Site src, Site dst, int i);

    /// <summary>
    /// Returns all types of the assembly. When some fail to load, it posts the loader messages and
    /// returns only the types that did load.
    /// </summary>
    private static IEnumerable<Type> GetLoadableTypes(Assembly asm)
    {
        try
        {
            return asm.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            var errors = ex.LoaderExceptions?.Where(static e => e != null).Select(static e => e.Message).ToArray() ?? Array.Empty<string>();

            if (errors.Length != 0)
            {
                Post("SegmentPlan load partial types: " + string.Join(" | ", errors), "SegmentPlan");
            }

            return ex.Types.Where(static t => t != null);
        }
    }

    /// <summary>
    /// Static lock held for the whole lock-forecasting stage, so only one forecast at a time,
    /// across all plans and cars, runs that stage.
    /// </summary>
    internal static object syncForecastSequence = new();

    /// <summary>
    /// Merges several plans into one route and forecasts it as a single program. Null or empty
    /// plans are skipped. Each plan after the first one kept drops its first segment, the start
    /// site expected to equal the previous plan's last site: [1, t, 2] and [2, t, 3] give [1, t, 2,
    /// t, 3]. The car comes from the last plan kept.
    /// </summary>
    internal static void ForecastMultiplePlans(CarProgram cp, string scriptInfo, SegmentPlan[] plans, SegmentPlan escape = null)
    {
        var mplan = new SegmentPlan();

        var started = false;

        for (var i = 0; i < plans.Length; i++)
        {
            if (plans[i] != null && plans[i].segments.Count != 0)
            {
                for (var k = started ? 1 : 0; k < plans[i].segments.Count; k++)
                {
                    mplan.segments.Add(plans[i].segments[k]);
                }

                started = true;

                mplan.usingCar = plans[i].usingCar;
            }
        }

        mplan.Forecast(cp, scriptInfo, escape);
    }

    /// <summary>
    /// Reserves the traffic locks for the route. It checks that the route continues the car's
    /// current locks, derives the sites to lock, and builds envelopes and reachability. Under the
    /// static sequence lock it waits for traffic lockers to clear, starts ForecastTraffic and then
    /// appends the new locks and escape data to the car's status. The car's sync_plan lock limits
    /// each car to one forecast at a time.
    /// </summary>
    internal void Forecast(CarProgram cp, string scriptInfo, SegmentPlan escapePlan = null)
    {
        if (usingCar == null)
        {
            throw new("Using car is not assigned!");
        }
        lock (usingCar.sync_plan)
        {

        // While auto escaping, only a program of the car's escape plan may be forecast; this plan
        // is the merge of the program's plans.
        if (usingCar.status.auto_escape && cp.plans.Any(p => p != usingCar.escapePlan))
        {
            throw new("Auto escaping, no other plan can execute");
        }

        if (segments.Count == 0)
        {
            throw new("Plan doesn't have segment info, must FindRote or manually add segments");
        }

        // A faulted program task with locks still pending is treated as an error, blocking new
        // forecasts.
        if (usingCar.status.programs.task.IsFaulted && usingCar.status.pendingLocks.Length != 0)
        {
            D.Throw($"car {usingCar.name}({usingCar.id}) has unsolved program failure (pending=[{string.Join(",", usingCar.status.pendingLocks)}]), prevent forecast.");
        }

        // A one-site route adds no locks, so only segs is set and no traffic forecast runs.
        if (segments.Count == 1)
        {
            cp.segs = new[]

            {
                segments[0].id
            };

            return;
        }

        // Site ids after the start: skip the start site and first track, then take every second
        // entry, so [1, t7, 4, t9, 6] gives [4, 6].
        var segid = segments.Select(static p => p.id).Skip(2).TakeEvery(2).ToArray();

        cp.segs = segid;

        // The final site must allow stopping, so a nonstop destination is refused.
        if (segid.Length != 0 && TrafficControl.getSiteInfo(segid.Last()).si.nonstop)
        {
            throw new($"Invalid forecast route({scriptInfo}): destination {segid.Last()} is nonstop.");
        }

        // pending is the lock list derived from segid by RemoveNonstopSites, and it must keep at
        // least one site.
        var pending = TrafficControl.RemoveNonstopSites(segid);

        if (pending.Length == 0)
        {
            throw new($"Invalid forecast route({scriptInfo}): no lockable destination after nonstop filtering.");
        }

        // When sites were dropped and the program holds two reachability items per site, only the
        // pairs of sites that are not nonstop are kept. E.g. segid [4, 5, 6] with 5 nonstop keeps
        // items 0, 1, 4 and 5.
        if (Scene.conf.useReachability && segid.Length != pending.Length && cp.reachability.Length >= segid.Length * 2)
        {
            var reachabilityByLock = new List<ReachabilityItem>();

            for (var lockIndex = 0; lockIndex < segid.Length; lockIndex++)
            {
                if (TrafficControl.getSiteInfo(segid[lockIndex]).si.nonstop)
                {
                    continue;
                }

                reachabilityByLock.Add(cp.reachability[lockIndex * 2]);
                reachabilityByLock.Add(cp.reachability[lockIndex * 2 + 1]);
            }

            cp.reachability = reachabilityByLock.ToArray();
        }

        // Equal adjacent entries in pending, such as [4, 4, 6], make the route invalid.
        for (var i = 0; i < pending.Length - 1; i++)

        {
            if (pending[i] == pending[i + 1])

            {
                Post("Invalid forecast route:" + string.Join<int>(",", pending));

                throw new(

                    "* warning: invalid pending locks containing repeating points");
            }
        }

        // An escape plan must start at the last site this route locks.
        if (escapePlan != null && pending.Length != 0 && escapePlan.segments[0].id != pending.Last())
        {
            throw new($"Invalid escape plan: must start from {pending.Last()}, input escape plan start from {escapePlan.id}");
        }

        // The car must hold at least one lock, and the route must start where its held and pending
        // locks end, so the lock queue stays one continuous path.
        if (usingCar.status.holdingLocks.Length == 0)
        {
            throw new($"Forecast car {usingCar.id} is not holding any locks?");
        }

        if (usingCar.status.holdingLocks.Length != 0)
        {
            var cur = usingCar.status.holdingLocks.Concat(usingCar.status.pendingLocks).Last();

            if (cur != segments[0].id)
            {
                throw new($" * Error: Forecast route({scriptInfo}) for {usingCar.id} not consecutive, current last site={cur}, route starting site={segments[0].id}");
            }
        }

        var currentQueueLen = usingCar.status.pendingLocks.Length + usingCar.status.holdingLocks.Length;

        // A total of held, pending and new locks above the access-order ring size is treated as an
        // error.
        if (currentQueueLen + pending.Length > TrafficControl.AoSZ)
        {
            D.Throw($"car {usingCar.name}({usingCar.id}) plans too many segments, original={currentQueueLen}, new={pending.Length}");
        }

        // With an escape plan, Destination falls back to the route's last segment when unset. Both
        // the escape plan's Source and its first segment must equal it.
        if (escapePlan != null)
        {
            Destination ??= (Site)segments.Last();

            if (escapePlan.Source.id != Destination.id)
            {
                D.Throw($"Forecast `{scriptInfo}` invalid escape from site-{escapePlan.Source.id}, expect site-{Destination.id}!");
            }

            if (escapePlan.segments[0].id != Destination.id)
            {
                D.Throw($"Forecast `{scriptInfo}` invalid escape segs from site-{escapePlan.segments[0].id}, expect site-{Destination.id}!");
            }
        }

        // Escape site ids are derived the same way as segid and pending; without an escape plan
        // both are empty.
        var escapeSites = escapePlan?.segments.Select(static p => p.id).Skip(2).TakeEvery(2).ToArray() ?? [ ];

        var escape = TrafficControl.RemoveNonstopSites(escapeSites);

        usingCar.AppendDebug($"Start forecast {scriptInfo}, from {segments[0].id}->{segments.Last().id}"

            , "S");

        var pendingAux = 0;

        // build envelope queue

        foreach (var plan in cp.plans)
        {
            // Envelopes and reachability are built for each plan of the program and then for the
            // escape plan, while only the car's plan lock is held.
            EnvelopEngine.ProcessPlanEnvelope(cp, plan);

            ReachabilityEngine.ProcessPlanReachability(cp, plan);
        }

        // Pose and shape come from the program's tags (Compile adds them) and are stored on the
        // car only after the forecast succeeds.
        var curPose = cp.cpTags.Get<CarPose>();

        var curShape = cp.cpTags.Get<CarShape>();

        if (escapePlan != null)
        {
            EnvelopEngine.ProcessPlanEnvelope(cp, escapePlan);

            ReachabilityEngine.ProcessPlanReachability(cp, escapePlan);
        }

        // start forecast

        lock (syncForecastSequence)
        {
            Task forecastTask;

            try
            {
                // Setting startPlan and then spinning until lockers reaches zero waits for other
                // traffic lockers to finish. The finally block clears startPlan even if this stage
                // fails.
                lock (TrafficControl.syncTrafficPlans)
                {
                    TrafficControl.startPlan = true;
                }

                while (true)
                {
                    lock (TrafficControl.syncTrafficPlans)
                    {
                        if (TrafficControl.lockers == 0)
                        {
                            break;
                        }
                    }

                    // Yields the thread between checks and publishes the current locker state as
                    // the forecaster status.
                    Thread.Sleep(0);

                    string statstr;
                    lock (TrafficControl.syncTrafficPlans)
                    {
                        statstr = string.Join(",", TrafficControl.lockerStat);
                    }

                    Scene.conf.status.forecasterStatus = $"waiting lockers, locker={TrafficControl.lockers}, [{statstr}]";
                }

                Scene.conf.status.forecasterStatus = "forecasting";

                lock (TrafficControl.syncTrafficSequence)
                {
                    // pendingAux is the pending lock count before this route's locks are added.
                    pendingAux = usingCar.status.pendingLocks.Length;

                    var pendings = usingCar.status.pendingLocks.Concat(pending).ToArray();

                    var lastHeld = usingCar.status.holdingLocks.Last();

                    var extendedScope = usingCar.status.seqScope.Concat(segid).ToArray();

                    // The scope is the car's existing seqScope plus segid, prefixed with the last
                    // held lock unless it already starts with it. Held [.., 3], scope [] and segid
                    // [4, 6] give [3, 4, 6].
                    var seqscope = (extendedScope.Length == 0 || extendedScope[0] != lastHeld) ? new[] { lastHeld }.Concat(extendedScope).ToArray() : extendedScope;

                    TrafficControl.ApplyNonstopAuxConflicts(usingCar, cp, seqscope);

                    if (Scene.conf.useReachability)
                    {
                        cp.cpTags.Add(Scene.conf.status.reachabilityState);
                    }

                    TrafficControl.forecastingCar = usingCar;

                    // The callback gives ForecastTraffic the whole lock queue plus escape sites,
                    // and the index of the last pending lock. Pendings [4, 6] and escape [8] give
                    // ([4, 6, 8], 1).
                    forecastTask = TrafficControl.ForecastTraffic(usingCar, pendingAux, scriptInfo, cp, () => (pendings.Concat(escape).ToArray(), pendings.Length - 1));
                }
            }
            catch (Exception ex)
            {
                // Stage one failure: logs it, records the status, raises OnPlanFail and rethrows,
                // before the car's lock lists are changed.
                Post(ExceptionFormatter.FormatEx(ex));

                Scene.conf.status.forecasterStatus = "forecast failed on stage1";

                usingCar.AppendDebug("Plan 1st stage failed:" + ex.Message, "S");

                OnPlanFail?.Invoke(this, ex);

                throw;
            }
            finally
            {
                lock (TrafficControl.syncTrafficPlans)
                {
                    TrafficControl.startPlan = false;
                }
            }

            try
            {
                // Waits for the traffic forecast; its failure arrives as an AggregateException
                // handled below.
                forecastTask.Wait();

                lock (TrafficControl.syncTrafficSequence)
                {
                    TrafficControl.addGSync(usingCar);

                    if (Scene.conf.useEnvelope)
                    {
                        // The previous escape's envelopes, two per escape site, are dropped before
                        // this program's envelopes are appended. This relies on status.escape
                        // still holding the old escape, which is replaced below.
                        usingCar._envelops =

                            usingCar.envelops
                                    .SkipLast(usingCar.status.escape.Length * 2)
                                    .Concat(cp.cpTags.Get<EnvelopeQuads[]>())
                                    .ToArray();

                        usingCar._latestPose = curPose;

                        usingCar._latestShape = curShape;

                    }

                    if (Scene.conf.useReachability)
                    {
                        // Reachability is handled the same way: old escape items are dropped and
                        // this program's items appended.
                        usingCar.reachabilities =
                            usingCar.reachabilities
                                    .SkipLast(usingCar.status.escape.Length * 2)
                                    .Concat(cp.reachability)
                                    .ToArray();
                    }

                    // The car's state is committed only here. The new escape plan and sites
                    // replace the old ones, and seqScope and pendingLocks grow by this route.
                    usingCar.escapePlan = escapePlan;

                    usingCar.status.escape = escape;

                    usingCar.status.seqScope = usingCar.status.seqScope.Concat(segid).ToArray();

                    usingCar.status.pendingLocks = usingCar.status.pendingLocks.Concat(pending).ToArray();

                    if (Scene.conf.useReachability)
                    {
                        // Expected length is one item plus two per lock after the first held one:
                        // 2 held, 3 pending and 1 escape give 1 + (1 + 3 + 1) * 2 = 11.
                        var expectedReachLen = 1 + ((usingCar.status.holdingLocks.Length - 1 + usingCar.status.pendingLocks.Length + usingCar.status.escape.Length) * 2);

                        if (usingCar.reachabilities.Length != expectedReachLen)
                        {
                            D.Throw(
                                $"Bad reachability after forecast, produces {usingCar.reachabilities.Length} items, need {expectedReachLen}"
                                , usingCar);
                        }
                    }

                    // A committed forecast ends auto escaping, so other plans can forecast again.
                    usingCar.status.auto_escape = false;
                }
            }
            catch (AggregateException ex1)
            {
                // Stage two failure: the first inner exception is logged, passed to OnPlanFail and
                // thrown in place of the AggregateException.
                Post(
                    $"Precompute {cp.name}({cp.id}) for {usingCar.name}({usingCar.id}) found invalid forecast route:{string.Join<int>(",", pending)}, exception={ExceptionExtension.FormatEx(ex1.InnerExceptions[0])}");

                Scene.conf.status.forecasterStatus = "forecast failed on stage2";

                usingCar.AppendDebug("Plan precompute failed:" + ex1.InnerExceptions[0].Message, "S");

                OnPlanFail?.Invoke(this, ex1.InnerExceptions[0]);

                throw ex1.InnerExceptions[0];
            }
            finally
            {
                // forecastingCar is cleared whether stage two succeeds or fails.
                TrafficControl.forecastingCar = null;
            }

            Scene.conf.status.forecasterStatus = "forecasted";

            // Passes the program to the car while the static sequence lock is still held.
            usingCar.AfterForecastProgram(cp);

            Scene.conf.status.forecastNum++;

            Console.WriteLine($"Done forecast {scriptInfo} for {usingCar.name}({usingCar.id})");
        }

        // Logs the car's whole pending lock queue after this route was added, still under the
        // car's plan lock.
        usingCar.AppendDebug(
            $"> Script {scriptInfo} forecast {usingCar.id}, pending=>[{string.Join(" ", usingCar.status.pendingLocks.Select(static p => $"{p}"))}]", "S");
        }
    }
}
