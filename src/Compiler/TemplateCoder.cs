/*
 * Turns route segments into script text through per-car templates. Init reads the car type's track
 * and site coder attributes and registers one closure per attribute with the plan, at that
 * attribute's priority. Each call builds a new Topaz engine and exposes dictionaries for the car,
 * the current site or track, the plan and neighbouring segments, plus lookup functions. It then
 * evaluates useVerb, which must yield a bool. When true, the template is evaluated as a JavaScript
 * template literal and appended to plan.codeArr at the segment index, and blockVerb sets the
 * return value.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using SimpleCore.PropType;
using SimpleCore.Compiler;
using Tenray.Topaz;
using Tenray.Topaz.API;
using Tenray.Topaz.Expressions;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using LessokajiWeaverUtilities.Utilities.BuilderUtility;
using SimpleCore.Library;
using Newtonsoft.Json;

namespace SimpleCore.Compiler {
    /// <summary>
    /// templateString is wrapped in backticks and evaluated as a template literal, so its ${...}
    /// parts are script expressions over the exposed names. A backtick inside it would end the
    /// literal. useVerb and blockVerb are script expressions that must yield bools.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TemplateTrackCoderSettings : Attribute {
        public string templateString = "agv.Go(${src.x},${src.y},${src.id},${dst.x},${dst.y},${dst.id},${track.id},${track.speed});";
        public string useVerb = "true";
        public string blockVerb = "false";
        public int priority;
        /// <summary>
        /// When set, each bag of that kind starts from the element's string fields converted with
        /// this type; when null, it starts empty.
        /// </summary>
        public Type siteFields = null;
        public Type trackFields = null;
        public Type planFields = null;
        public Type carFields = null;
        /// <summary>
        /// A FieldParser subclass, created anew on every coder call; null means no extra keys are
        /// added.
        /// </summary>
        public Type fieldParser = null;

        public override string ToString() {
            return "templateString:" + templateString + $"priority:{priority}" + "siteFields:" + siteFields?.Name
                + "trackFields:" + trackFields?.Name + "planFields:" + planFields?.Name + "carFields:" + carFields?.Name
                + "useVerb:" + useVerb + "blockVerb:" + blockVerb;
        }
    }

    /// <summary>
    /// Same options for site coders; the default template is empty and the default useVerb is
    /// false, so a default site coder adds no text.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TemplateSiteCoderSettings : Attribute {
        public string templateString = "";
        public string useVerb = "false";
        public string blockVerb = "false";
        public int priority;
        public Type siteFields = null;
        public Type trackFields = null;
        public Type planFields = null;
        public Type carFields = null;
        public Type fieldParser = null;

        public override string ToString() {
            return "templateString:" + templateString + $"priority:{priority}" + "siteFields:" + siteFields?.Name
                + "trackFields:" + trackFields?.Name + "planFields:" + planFields?.Name + "carFields:" + carFields?.Name
                + "useVerb:" + useVerb + "blockVerb:" + blockVerb;
        }
    }

    public class TemplateCoderSet : CoderSet {
        /// <summary>
        /// plan and plan.usingCar must be set first. Each attribute is captured in its own closure,
        /// so several attributes on one car type give several coders.
        /// </summary>
        public void Init() {
            foreach (var attr in plan.usingCar.GetType().GetCustomAttributes<TemplateTrackCoderSettings>()) {
                plan.AddTrackCoder((Track t, Site s, Site d, int i) => {
                    return CodeTrack(t, s, d, i, attr);
                }, attr.priority);
            }
            foreach (var attr in plan.usingCar.GetType().GetCustomAttributes<TemplateSiteCoderSettings>()) {
                plan.AddSiteCoder((Site s, int i) => {
                    return CodeSite(s, i, attr);
                }, attr.priority);
            }
        }

        /// <summary>
        /// Builds a site's bag. If the car has a useAlternate field, the site's "alternate" key
        /// names another site whose coordinates and marked fields are used; the key becomes
        /// "alternate_k" when the value parses as int k. The id stays the original: site 7 with
        /// alternate=12 gives x,y of site 12 and id 7. An unknown id falls back to the site itself,
        /// and a non-numeric one throws in int.Parse.
        /// </summary>
        internal static Dictionary<string, object> genSiteBag(SegmentPlan plan, Site site, Type fType, FieldParser fp) {
            Site trueSite = site;
            if (plan.usingCar.fields.ContainsKey("useAlternate")) {
                string alternateKey = "alternate";
                if (int.TryParse(plan.usingCar.fields["useAlternate"], out int k)) {
                    alternateKey = $"alternate_{k}";
                }
                if (site.fields.ContainsKey(alternateKey)) {
                    trueSite = SimpleLib.GetSite(int.Parse(site.fields[alternateKey])) ?? trueSite;
                }
                if (site.fields.ContainsKey(alternateKey+"_site")) {
                    trueSite = SimpleLib.GetSite(int.Parse(site.fields[alternateKey+"_site"])) ?? trueSite;
                }
            }

            // Converted string fields come from the original site, not from the alternate.
            Dictionary<string, object> siteBag = fType != null ? StringDictConvert.ConvertToDict(site.fields, fType) : new Dictionary<string, object>();
            // Only fields marked FieldMember are copied; they overwrite converted entries of the
            // same name.
            foreach (var m in trueSite.GetType().GetFields()) {
                if (m.GetCustomAttribute<FieldMember>() != null) {
                    siteBag[m.Name] = m.GetValue(trueSite);
                }
            }
            siteBag["x"] = trueSite.x;
            siteBag["y"] = trueSite.y;
            siteBag["id"] = site.id;
            // The parser runs last, so it can overwrite any key set above.
            if (fp != null) {
                fp.pb = siteBag;
                fp.ParseSite(site);
            }
            return siteBag;
        }
        /// <summary>
        /// segN, curSeg, src and dst overwrite converted fields of the same name; segments must be
        /// non-empty, or First throws.
        /// </summary>
        internal static Dictionary<string, object> genPlanBag(SegmentPlan plan, Type fType, int i, FieldParser fp) {
            Dictionary<string, object> planBag = fType != null ? StringDictConvert.ConvertToDict(plan.fields, fType) : new Dictionary<string, object>();
            planBag["segN"] = plan.segments.Count;
            planBag["curSeg"] = i;
            planBag["src"] = plan.segments.First().id;
            planBag["dst"] = plan.segments.Last().id;
            if (fp != null) {
                fp.pb = planBag;
                fp.ParsePlan();
            }
            return planBag;
        }
        /// <summary>
        /// Unlike sites and tracks, every public field of the car is copied, with no FieldMember
        /// filter.
        /// </summary>
        internal static Dictionary<string, object> genCarBag(Type fType, int id, FieldParser fp) {
            var car = SimpleLib.GetCar(id);
            Dictionary<string, object> carBag = fType != null ? StringDictConvert.ConvertToDict(car.fields, fType) : new Dictionary<string, object>();
            carBag["id"] = id;
            foreach (var m in car.GetType().GetFields()) {
                carBag[m.Name] = m.GetValue(car);
            }
            if (fp != null) {
                fp.pb = carBag;
                fp.ParseCar(car);
            }
            return carBag;
        }
        /// <summary>
        /// Same order as the site bag: converted fields, then FieldMember fields, then id, then the
        /// parser.
        /// </summary>
        internal static Dictionary<string, object> genTrackBag(Track track, Type fType, FieldParser fp) {
            Dictionary<string, object> trackBag = fType != null ? StringDictConvert.ConvertToDict(track.fields, fType) : new Dictionary<string, object>();
            foreach (var m in track.GetType().GetFields()) {
                if (m.GetCustomAttribute<FieldMember>() != null) {
                    trackBag[m.Name] = m.GetValue(track);
                }
            }
            trackBag["id"] = track.id;
            if (fp != null) {
                fp.pb = trackBag;
                fp.ParseTrack(track);
            }
            return trackBag;
        }

        /// <summary>
        /// Codes the site at segment index i. One parser instance serves every bag built in this
        /// call, including bags built later by script lookups, because pb is reassigned before each
        /// Parse call.
        /// </summary>
        public bool CodeSite(Site dst, int i, TemplateSiteCoderSettings settings) {
            TopazEngine engine = new TopazEngine();

            FieldParser fp = settings.fieldParser == null ? null : (FieldParser)Activator.CreateInstance(settings.fieldParser);
            if (fp != null) {
                fp.plan = plan;
                fp.curSeg = i;
            }
            try {
                engine.SetValue("car", genCarBag(settings.carFields, plan.usingCar.id, fp));
                engine.SetValue("dst", genSiteBag(plan, dst, settings.siteFields, fp));
                // dst and site hold equal contents but are built as two separate dictionaries.
                engine.SetValue("site", genSiteBag(plan, dst, settings.siteFields, fp));
                engine.SetValue("plan", genPlanBag(plan, settings.planFields, i, fp));

                // Lookup helpers for the script. getSegment returns null outside
                // 0..segments.Count-1 and throws for a segment that is neither a site nor a track.
                engine.SetValue("getSite", new Func<int, Dictionary<string, object>>((int id)=>genSiteBag(plan, SimpleLib.GetSite(id), settings.siteFields, fp)));
                engine.SetValue("getTrack", new Func<int, Dictionary<string, object>>((int id) => genTrackBag(SimpleLib.GetTrack(id), settings.trackFields, fp)));

                engine.SetValue("getCar", new Func<int, Dictionary<string, object>>((int id) => genCarBag(settings.carFields, SimpleLib.GetCar(id).id, fp)));
                engine.SetValue("getSegment", new Func<int, Dictionary<string, object>>((int id) => id < 0 || id >= plan.segments.Count ? null : plan.segments[id] switch {
                    Site s => genSiteBag(plan, s, settings.siteFields, fp),
                    Track t => genTrackBag(t, settings.trackFields, fp),
                    _=> throw new System.Exception("segment id is "+plan.segments[id].GetType().Name+"?"),
                }));
                // prev is null at the first segment and next is null at the last; otherwise each
                // holds the neighbour's site or track bag.
                engine.SetValue("prev", i == 0 ? null : 
                    plan.segments[i - 1] is Site prevSite ? genSiteBag(plan, prevSite, settings.siteFields, fp) : 
                    genTrackBag((Track)plan.segments[i - 1], settings.trackFields, fp));
                engine.SetValue("next", i == plan.segments.Count - 1 ? null :
                    plan.segments[i + 1] is Site nextSite ? genSiteBag(plan, nextSite, settings.siteFields, fp) :
                    genTrackBag((Track)plan.segments[i + 1], settings.trackFields, fp));
            } catch (Exception ex) {
                // Any failure while building bags is rethrown with the segment index in the
                // message.
                throw new System.Exception($"gen site-coder bag error for {i}-th prop, ex={ExceptionFormatter.FormatEx(ex)}");
            }
            object res;
            try {
                // A non-bool result, such as a string or a number, is reported and rethrown like a
                // script error.
                res = engine.ExecuteExpression(settings.useVerb);
                if (!(res is bool)) throw new System.Exception($"Verb:{settings.useVerb} = {res}, is not a bool");
            } catch (Exception ex) {
                Console.WriteLine("verb "+settings.useVerb+" evaluate error, ex="+ExceptionFormatter.FormatEx(ex));
                throw ex;
            }
            if ((bool)res) {
                // Backticks make the template a template literal, so its ${...} parts see the
                // values set above.
                string s = "`" + settings.templateString + "`";
                try {
                    // Appends, so several coders firing on one segment concatenate their text in
                    // the order they are called.
                    plan.codeArr[i] += (string)engine.ExecuteExpression(s);
                } catch (Exception ex) {
                    Console.WriteLine("template string: \r\n " + s + " \r\n ... evaluate error, ex=" + ExceptionFormatter.FormatEx(ex));
                    throw ex;
                }
                // blockVerb is read only when the template fired, and a non-bool result throws on
                // the cast. True is returned only when both verbs are true.
                if ((bool)(engine.ExecuteExpression(settings.blockVerb))) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same steps as CodeSite, for the track at index i; src and dst get their own bags
        /// alongside the track.
        /// </summary>
        public bool CodeTrack(Track track, Site src, Site dst, int i, TemplateTrackCoderSettings settings) {
            TopazEngine engine = new TopazEngine();

            FieldParser fp = settings.fieldParser == null ? null : (FieldParser)Activator.CreateInstance(settings.fieldParser);
            if (fp != null) {
                fp.plan = plan;
                fp.curSeg = i;
            }
            try {
                engine.SetValue("car", genCarBag(settings.carFields, plan.usingCar.id, fp));
                engine.SetValue("src", genSiteBag(plan, src, settings.siteFields, fp));
                engine.SetValue("dst", genSiteBag(plan, dst, settings.siteFields, fp));
                engine.SetValue("track", genTrackBag(track, settings.trackFields, fp));
                engine.SetValue("plan", genPlanBag(plan, settings.planFields, i, fp));

                engine.SetValue("getSite", new Func<int, Dictionary<string, object>>((int id) => genSiteBag(plan, SimpleLib.GetSite(id), settings.siteFields, fp)));
                engine.SetValue("getTrack", new Func<int, Dictionary<string, object>>((int id) => genTrackBag(SimpleLib.GetTrack(id), settings.trackFields, fp)));

                engine.SetValue("getCar", new Func<int, Dictionary<string, object>>((int id) => genCarBag(settings.carFields, SimpleLib.GetCar(id).id, fp)));
                engine.SetValue("getSegment", new Func<int, Dictionary<string, object>>((int id) => id < 0 || id >= plan.segments.Count ? null : plan.segments[id] switch {
                    Site s => genSiteBag(plan, s, settings.siteFields, fp),
                    Track t => genTrackBag(t, settings.trackFields, fp),
                    _ => throw new System.Exception("segment id is " + plan.segments[id].GetType().Name + "?"),
                }));
                engine.SetValue("prev", i == 0 ? null :
                    plan.segments[i - 1] is Site prevSite ? genSiteBag(plan, prevSite, settings.siteFields, fp) :
                    genTrackBag((Track)plan.segments[i - 1], settings.trackFields, fp));
                engine.SetValue("next", i == plan.segments.Count - 1 ? null :
                    plan.segments[i + 1] is Site nextSite ? genSiteBag(plan, nextSite, settings.siteFields, fp) :
                    genTrackBag((Track)plan.segments[i + 1], settings.trackFields, fp));
            } catch (Exception ex) {
                throw new System.Exception($"gen track-coder bag error for {i}-th prop, ex={ExceptionFormatter.FormatEx(ex)}");
            }
            object res;
            try {
                res = engine.ExecuteExpression(settings.useVerb);
                if (!(res is bool)) throw new System.Exception($"Verb:{settings.useVerb} = {res}, is not a bool");
            } catch (Exception ex) {
                Console.WriteLine("verb " + settings.useVerb + " evaluate error, ex=" + ExceptionFormatter.FormatEx(ex));
                throw ex;
            }
            if ((bool)res) {
                string s = "`"+settings.templateString+"`";
                try {
                    plan.codeArr[i] += (string)engine.ExecuteExpression(s);
                } catch (Exception ex) {
                    Console.WriteLine("template string: \r\n " + s + " \r\n ... evaluate error, ex=" + ExceptionFormatter.FormatEx(ex));
                    throw ex;
                }
                if ((bool)(engine.ExecuteExpression(settings.blockVerb))) {
                    return true;
                }
            }
            return false;
        }
    }
}
