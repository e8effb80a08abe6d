/*
 * Collects, per named party, whether that party allows the vehicle to be scheduled and refreshed,
 * and combines them into one answer. Every member locks the instance, so parties can be added or
 * removed while status is printed or read from other threads.
 */
using SimpleCore;
using System.Collections.Generic;
using System.Linq;

namespace SimpleCore.PropType
{
    public class CarUsage : StatusDisplayer
    {
        public class CarUsageInfo
        {
            public bool refreshing;
            public bool scheduling;
            public CarUsageInfo(bool scheduling = true, bool refreshing = true)
            {
                this.scheduling = scheduling; this.refreshing = refreshing;
            }
        }
        Dictionary<string, CarUsageInfo> usages = new Dictionary<string, CarUsageInfo>();
        public void RemoveUsage(string who) { lock (this) { usages.Remove(who); } }
        public void AddUsage(string who, CarUsageInfo usage)
        {
            lock (this)
            { usages[who] = usage; }
        }
        public string printStatus()
        {
            lock (this)
            { return string.Join("|", usages.Select(party => party.Key + "(" + (party.Value.scheduling ? "S" : "") + (party.Value.refreshing ? "R" : "") + ")")); }
        }
        /// <summary>
        /// Both flags are ANDed over all parties: with A(S,R) and B(R), printStatus shows
        /// "A(SR)|B(R)" and Get gives scheduling false, refreshing true. With no parties both are
        /// true, since All over an empty set is true.
        /// </summary>
        public CarUsageInfo Get() { lock (this) { return new CarUsageInfo(usages.Values.All(p => p.scheduling), usages.Values.All(p => p.refreshing)); } }
    }
}
