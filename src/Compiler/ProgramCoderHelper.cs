/*
 * Builds a Topaz script engine for one plan segment, binding JavaScript globals that describe the
 * car, the two end sites, the track and the plan. It also binds lookups by id for sites, tracks,
 * cars and segments, plus the neighbouring segments. All bags come from TemplateCoderSet and share
 * one optional FieldParser that knows the plan and the segment index.
 */
using System.Collections.Generic;
using SimpleCore.Library;
using SimpleCore.PropType;
using Tenray.Topaz;
using Tenray.Topaz.API;

namespace SimpleCore.Compiler;

public class ProgramCoderHelper
{
    /// <summary>
    /// A new engine is returned on each call. fieldParser, when given, must be a FieldParser type
    /// with a parameterless constructor.
    /// </summary>
    public static TopazEngine PrepareTrackEngine(SegmentPlan plan, Track track, Site src, Site dst, int i, System.Type fieldParser=null, System.Type carFields=null, System.Type siteFields=null, System.Type trackFields=null, System.Type planFields=null)
    {
        TopazEngine engine = new TopazEngine();

        FieldParser fp = fieldParser == null ? null : (FieldParser)System.Activator.CreateInstance(fieldParser);
        if (fp != null)
        {
            fp.plan = plan;
            fp.curSeg = i;
        }

        engine.SetValue("car",TemplateCoderSet.genCarBag(carFields,plan.usingCar.id, fp));
        engine.SetValue("src",TemplateCoderSet.genSiteBag(plan, src, siteFields,fp));
        engine.SetValue("dst", TemplateCoderSet.genSiteBag(plan, dst, siteFields,fp));
        engine.SetValue("track",TemplateCoderSet.genTrackBag(track, trackFields, fp));
        engine.SetValue("plan",TemplateCoderSet.genPlanBag(plan, planFields,i, fp));
        engine.SetValue("getSite", new System.Func<int,Dictionary<string,object>>(id => TemplateCoderSet.genSiteBag(plan, SimpleLib.GetSite(id), siteFields, fp)));
        engine.SetValue("getTrack", new System.Func<int, Dictionary<string, object>>(id => TemplateCoderSet.genTrackBag(SimpleLib.GetTrack(id), trackFields, fp)));
        engine.SetValue("getCar", new System.Func<int, Dictionary<string, object>>(id => TemplateCoderSet.genCarBag(carFields,SimpleLib.GetCar(id).id, fp)));
        engine.SetValue("getSegment", new System.Func<int,Dictionary<string,object>>(id =>
        {

            // An out-of-range id yields null. A segment that is neither Site nor Track throws,
            // naming its type.
            if (id >= 0 && id < plan.segments.Count)
                return plan.segments[id] is Site s ? TemplateCoderSet.genSiteBag(plan, s, siteFields, fp)
            : plan.segments[id] is Track t ? TemplateCoderSet.genTrackBag(t, trackFields, fp)
            : throw new System.Exception("segment id is " + plan.segments[id].GetType().Name + "?");
            return null;

        }));
        // prev is null for the first segment and next is null for the last. Any neighbour that is
        // not a Site is cast to Track.
        engine.SetValue("prev", i == 0 ? null : plan.segments[i - 1] is Site prevSite ? TemplateCoderSet.genSiteBag(plan,prevSite,siteFields,fp) : TemplateCoderSet.genTrackBag((Track)plan.segments[i-1], trackFields, fp));
        engine.SetValue("next", i == plan.segments.Count - 1 ? null : plan.segments[i+1] is Site nextSite ? TemplateCoderSet.genSiteBag(plan,nextSite,siteFields,fp) : TemplateCoderSet.genTrackBag((Track)plan.segments[i+1], trackFields, fp));

        return engine;
    }
    
}
