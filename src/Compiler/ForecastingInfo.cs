/*
 * Carries per-program forecasting data, including the reachability items that
 * ProcessPlanReachability appends.
 */
using System;
using EnumApi;
using SimpleCore.Driving;
using SimpleCore.Extras;
using SimpleCore.Library;
using SimpleCore.Library.Bindings;
using SimpleCore.PropType;
using SimpleCore.Traffic;
using SimpleCore;
using Topaz;
using Topaz.Dynamics;
using Topaz.PluginBase;
using Topaz.Shapes;
using static SimpleCore.Traffic.TrafficControl;

namespace SimpleCore.Compiler
{
	public class ForecastingInfo
	{
		[NonSerialized]
		public ForecastAuxConflicts auxConflicts = new ForecastAuxConflicts();
		/// <summary>
		/// Starts empty so Concat can append without a null check; left out of serialization.
		/// </summary>
		[NonSerialized]
		public ReachabilityItem[] reachability = Array.Empty<ReachabilityItem>();
	}
}
