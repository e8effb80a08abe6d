/*
 * Builds one ReachabilityItem of condition names for each planned segment after the first, and
 * applies an item to the shared status state. ProcessPlanReachability creates an engine whose
 * Process creates each handler class nested in the car's type once. It sets the handler's fields
 * by reflection and tries handlers by descending priority, and the results are appended to the car
 * program. PerformReachability rewrites Scene.conf.status.reachabilityState from an item's clear
 * and declare lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using EnumApi;
using SimpleCore;
using SimpleCore.Compiler;
using SimpleCore.Library;
using SimpleCore.Traffic;

namespace SimpleCore.Extras
{
	/// <summary>
	/// The engine points the four delegate fields at the current segment's item lists before each
	/// Prompt call.
	/// </summary>
	public abstract class ReachabilityProcessor : CoderBase
	{
		public RequireDelegate Require;
		public RejectDelegate Reject;
		public DeclareDelegate Declare;
		public ClearDelegate Clear;

		protected ReachabilityProcessor() { }

		public delegate void RequireDelegate(string what);
		public delegate void RejectDelegate(string what);
		public delegate void DeclareDelegate(string what);
		public delegate void ClearDelegate(string what);
	}

	public abstract class TrackReachability<T> : ReachabilityProcessor where T : PropType.AbstractCar
	{
		public T usingCar;

		public PropType.Site src;
		public PropType.Site dst;
		public PropType.Track track;

		protected TrackReachability() { }
	}

	public abstract class SiteReachability<T> : ReachabilityProcessor where T : PropType.AbstractCar
	{
		public T usingCar;

		public PropType.Site site;

		protected SiteReachability() { }
	}

	internal class ReachabilityEngine
	{
		delegate bool SiteReachability(PropType.Site site, int i);
		delegate bool TrackReachability(PropType.Track track, PropType.Site src, PropType.Site dst, int i);

		internal SegmentPlan plan;
		internal CarProgram cp;

		PropType.AbstractCar car;

		internal static void ProcessPlanReachability(CarProgram cp, SegmentPlan plan)
		{
			// When the option is off, cp.reachability stays unchanged.
			if (!Scene.conf.useReachability) return;
			var processor = new ReachabilityEngine
			{
				cp = cp,
				plan = plan
			};
			var update = processor.Process();
			// Appends rather than replaces, so items from successive plans build up in order.
			cp.reachability = cp.reachability.Concat(update).ToArray();
		}

		internal static void PerformReachability(ReachabilityItem ri)
		{
			// A set drops duplicate names; clear runs before declare, so a name in both lists ends
			// up present.
			var states = MoreLinq.MoreEnumerable.ToHashSet(Scene.conf.status.reachabilityState);
			foreach (var i in ri.clear) states.Remove(i);
			foreach (var i in ri.declare) states.Add(i);
			Scene.conf.status.reachabilityState = states.ToArray();
		}

		internal ReachabilityItem[] Process()
		{
			car = plan.usingCar;
			// Segments [SiteA, Track, SiteB] give two items: ret[0] for the track and ret[1] for
			// SiteB.
			var ret = new ReachabilityItem[plan.segments.Count - 1];

			var siteReachabilities = new List<(SiteReachability handler, int priority)>();
			var trackReachabilities = new List<(TrackReachability handler, int priority)>();

			bool RunReachability(ReachabilityProcessor env, int si, ReachabilityItem item)
			{
				env.plan = plan;
				env.curSeg = si;
				// A handler that declines leaves the item untouched and lets the next handler run.
				if (!env.Use()) return false;
				env.Clear = item.clear.Add;
				env.Declare = item.declare.Add;
				env.Require = item.require.Add;
				env.Reject = item.reject.Add;
				// Prompt's Require/Reject/Declare/Clear calls append to this segment's item;
				// Block's result decides whether lower-priority handlers are skipped.
				env.Prompt();
				return env.Block();
			}

			foreach (var p in car.GetType().GetNestedTypesIncludingBase().Where(p => p.InheritsFromSomeGeneric(typeof(SiteReachability<>))))
			{
				// One instance per handler type serves every segment; Handler overwrites its
				// public fields before each run.
				var ins = (ReachabilityProcessor)Activator.CreateInstance(p);
				var fsite = ins.GetType().GetField("site");
				var fucar = ins.GetType().GetField("usingCar");
				siteReachabilities.Add((Handler, ins.priority));

				bool Handler(PropType.Site site, int i)
				{
					fucar.SetValue(ins, car);
					fsite.SetValue(ins, site);
					// Segment i writes into ret[i-1], which the loop creates before calling any
					// handler.
					return RunReachability(ins, i, ret[i-1]);
				}
			}

			foreach (var p in car.GetType().GetNestedTypesIncludingBase().Where(p => p.InheritsFromSomeGeneric(typeof(TrackReachability<>))))
			{
				var ins = (ReachabilityProcessor)Activator.CreateInstance(p);
				var fsrc = ins.GetType().GetField("src");
				var fdst = ins.GetType().GetField("dst");
				var ftrack = ins.GetType().GetField("track");
				var fucar = ins.GetType().GetField("usingCar");
				trackReachabilities.Add((Handler, ins.priority));

				bool Handler(PropType.Track track, PropType.Site src, PropType.Site dst, int i)
				{
					fucar.SetValue(ins, car);
					fsrc.SetValue(ins, src);
					fdst.SetValue(ins, dst);
					ftrack.SetValue(ins, track);
					return RunReachability(ins, i, ret[i - 1]);
				}
			}

			// The first handler that returns true ends the chain for that segment.
			var sites = siteReachabilities.OrderByDescending(p => p.priority).ToArray();
			var tracks = trackReachabilities.OrderByDescending(p => p.priority).ToArray();

			for (int i = 1; i < plan.segments.Count; i++)
			{
				var seg = plan.segments[i];
				ret[i - 1] = new ReachabilityItem();
				if (seg is PropType.Site s)
				{
					foreach (var f in sites)
						if (f.handler(s, i))
							break;
				}
				else if (seg is PropType.Track t)
				{
					// In [SiteA, Track, SiteB] at i = 1, src is SiteA and dst is SiteB.
					var src = (PropType.Site)plan.segments[i - 1];
					var dst = (PropType.Site)plan.segments[i + 1];
					foreach (var f in tracks)
						if (f.handler(t, src, dst, i))
							break;
				}
				else
					throw new Exception("unsupported segment type " + seg.GetType().FullName);
			}

			return ret;
		}
	}
}
