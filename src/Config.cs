/*
 * Holds tunable settings for search, traffic, envelopes and diagnostics as public fields marked
 * with FieldMember, plus a SceneStatus of runtime readings written by other code. The shared
 * instance is Scene.conf: the keepalive loop reads Car_UpdateInterval from it and the watchdog
 * reads useEnvelope. Status is excluded from JSON, so serializing the config carries only
 * settings.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using SimpleCore.PropType;
using LessokajiWeaverUtilities.Utilities.I18N;
using _=SimpleCore.SimpleLib;

namespace SimpleCore
{
    public class Config
    {
        [FieldMember]
        public double PRICE_RANGE = 10000;
        public Dictionary<string, string> fields = new Dictionary<string, string>();
        [FieldMember]
        public bool
        Search_AllowDestOnRoute = false;
        /// <summary>
        /// Car_UpdateInterval is the keepalive loop's default sleep in milliseconds; the loop
        /// clamps it to at least 1, and any car asking for less lowers it.
        /// </summary>
        [FieldMember]
        public int
        Search_RouteOnDestClearance = 0,
        Car_UpdateInterval = 100, Search_MaxVisitPerSite = 1, Search_MaxDupVisit = 1, Search_MaxKeepResult = 16;
        [FieldMember]
        public float
        Search_DistanceSlot = 10f/*meters*/,
        Search_NodeLimit = 10*100000;
        //The prefix `Forecast` is pointless, since it acts as a supplement for brute search.
        [FieldMember]
        public bool
        Forecast_IgnoreMultiCarSearch = false,
        Forecast_MultiCarSearchStrict = true;
        /// <summary>
        /// Forecast_MajorCarGoStep and Traffic_BB3AllowGoCI have no initializer and so start at 0.
        /// </summary>
        [FieldMember]
        public int
        Forecast_MajorCarGoStep,
        Traffic_MaxHoldingLocks = 3,//should be 2 or 3. 3 holding locks can avoid oscillation between points. 2 holding locks is more intuitive.
        Traffic_PushedSearchSpan = 999,//in sum up to 999 steps
        Traffic_BB3InitialDepth = 999,
        Traffic_BB3AllowGoIterations=5,//time-spent choice betw two strategic in optimal search
        Traffic_DeadLockSearchDepth = 999,//in sum up to 999 steps
        Traffic_BB3AllowGoCI,
        Traffic_BB3EscapeStopCI = 7;//length to escape
        [FieldMember]
        public bool
        Traffic_BB3CheckIfBreakEarly = true,
        Traffic_BB3NoEscape=false,
        Traffic_BB3AllowLetGo = false,
        Traffic_SinkTerminalSiteIgnoreConflicts=false;
        [FieldMember]
        public float
        Traffic_GoSearchUnfinishedRatio = 0.1f;
        [FieldMember]
        public int
        Traffic_RouteDoneMinimalSteps = 10;
        [FieldMember]
        public bool Auto_Reprogram = false;
        [FieldMember]
        public bool Auto_Escape = false;

        [FieldMember]
        public string DebugTypes = "S";

        [FieldMember]
        public bool useReachability = true;
        /// <summary>
        /// Switches the watchdog's per-pass envelope sanity check on or off.
        /// </summary>
        [FieldMember]
        public bool
        useEnvelope = true;
        [FieldMember]
        public float
        EnvelopeDistanceInterval = 100,//distance of envelop segment
        EnvelopeAngleInterval = 15;//angle of envelop segment
        [FieldMember]
        public bool
        ComputeTerminalTraffic = false;//compute vehicles stopped at terminal points. It's expensive.
        [FieldMember]
        public int envelopDrawRange=3000;
        [FieldMember]
        public float CarBodyEnvelopeValidWidth = 500;
        [FieldMember]
        public bool useCarBodyEnvelope=false;
        [FieldMember]
        public bool FastLockNotify;

        /// <summary>
        /// JsonIgnore keeps Newtonsoft.Json from writing or reading status, so saved settings carry
        /// no runtime readings.
        /// </summary>
        [JsonIgnore]
        public SceneStatus status { get; set; } = new SceneStatus();
        /// <summary>
        /// The keepalive loop fills keepAliveStat, stopStat and bbStat here on each round.
        /// </summary>
        public class SceneStatus : PropStatus
        {
            public float avgRouteFinding;
            public float liveTrafficSearchTime=0;//measured in previous call
            public double lockInterval;
            public string keepAliveStat="", stopStat="", bbStat="", searchingStat="",trafficStatus="", forecasterStatus="", trafficDiagnosis="", WTFDiagnosis="", WTFDiagnosis2="";
            public int LPS = 0, forecastNum = 0;
            public float
            trafficSearchIPS=0 //iterations per second (measure)
            ;
            public int
            trafficSearchIters=0;//iterations spent (accumulated)
            public float maxTrafficSearchTime=0;
            /// <summary>
            /// Each edit shown in Scene and Config replaces the whole array under
            /// syncTrafficSequence instead of modifying it in place; starts empty.
            /// </summary>
            public string[] reachabilityState=Array.Empty<string>();
            /// <summary>
            /// Edited under syncTrafficSequence by Scene's Declare/Clear helpers; used only for the
            /// undeclared-name warning, never to block an edit.
            /// </summary>
            public HashSet<string> oracleStates=new();//declare reserved names, not for removal
            
            public (int id,int serial) latestTrafficSync = (0, 0);
        }
        /// <summary>
        /// Unlike Scene.RemoveReachabilityState it posts no warning for undeclared names, and it
        /// edits Scene.conf.status rather than this instance's status.
        /// </summary>
        [Obsolete]
        public void RemoveReachabilityState(string what)
        {
            lock (Traffic.TrafficControl.syncTrafficSequence) {
                Scene.conf.status.reachabilityState=Scene.conf.status.reachabilityState.Where(p=>p!=what).ToArray();
            }
        }
        /// <summary>
        /// Same as Scene.AddReachabilityState minus the oracle warning; it also edits
        /// Scene.conf.status, not this instance's.
        /// </summary>
        [Obsolete]
        public void AddReachabilityState(string what)
        {
            lock (Traffic.TrafficControl.syncTrafficSequence) {
                if (!Scene.conf.status.reachabilityState.Contains(what))
                    Scene.conf.status.reachabilityState=Scene.conf.status.reachabilityState.Concat(new string[]{what}).ToArray();
            }
        }
    }
}
