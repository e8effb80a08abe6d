/*
 * Lets a car class name, through repeatable attributes, the site and track coder types to apply,
 * each with a priority. When the car's coders are loaded, one instance of each named type is
 * created and registered with the plan as a callback. Track coders and site coders load in
 * separate try blocks, so a failure while loading one kind is posted to Diagnosis and does not
 * stop the other kind.
 */
using SimpleCore.Library;
using SimpleCore.PropType;
using System;
using System.Linq;

namespace SimpleCore.Compiler
{
    [AttributeUsage(System.AttributeTargets.Class,AllowMultiple =true)]
    public class ProgramTrackCoderSettings : Attribute
    {
        public int priority;
        public System.Type program;
    }
    [AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class ProgramSiteCoderSettings : Attribute
    {
        public int priority;
        public System.Type program;
    }

    public class ProgramCoderSet : CoderSet
    {
        public void Init()
        {
            try
            {
                // Attributes are read from the car's runtime type, inherited ones included. A
                // failing instantiation stops the rest of this loop, but coders already added stay
                // registered.
                foreach (ProgramTrackCoderSettings p in plan.usingCar.GetType().GetCustomAttributes(typeof(ProgramTrackCoderSettings), true).OfType<ProgramTrackCoderSettings>())
                {
                    var coder = (ITrackCoder)Activator.CreateInstance(p.program);
                    plan.AddTrackCoder((t, s, d, i) => Code(t, s, d, i, coder), p.priority);
                }
            }
            catch (Exception ex)
            {
                Diagnosis.Post("Track Coder load failed: " + ExceptionFormatter.FormatEx(ex), null, false);
            }
            try
            {
                foreach (ProgramSiteCoderSettings p in plan.usingCar.GetType().GetCustomAttributes(typeof(ProgramSiteCoderSettings), true).OfType<ProgramSiteCoderSettings>())
                {
                    var coder = (ISiteCoder)Activator.CreateInstance(p.program);
                    plan.AddSiteCoder((s, i) => Code(s, i, coder), p.priority);
                }
            }
            catch (Exception ex)
            {
                Diagnosis.Post("Site Coder load failed: " + ExceptionFormatter.FormatEx(ex), null, false);
            }
        }


        public bool Code(Site dst, int i, ISiteCoder isc)
        {
            // toBlock is called only after Code succeeds, and the coder reports success only when
            // both return true.
            return isc.Code(plan, dst, i) && isc.toBlock();
        }
        public bool Code(Track track, Site src, Site dst, int i, ITrackCoder itc)
        {
            return itc.Code(plan,track, src, dst, i) && itc.toBlock();
        }
    }
}
