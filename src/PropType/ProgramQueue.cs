/*
 * Keeps a vehicle's recently forecast programs, the newest in latest, and warns when a forecast
 * program never starts. ForecastProgram accepts only a program in Programming state and passes to
 * D.Throw when the previous latest is still Forecasted. It then queues the program and starts a
 * watcher that waits for the shared task, then 5 s, then 60 s, reporting once and then warning if
 * the program is still Forecasted at each check. Clear empties the queue, calls
 * CarProgram.SetIgnored for the car and replaces task with a continuation of the old one.
 */
using Newtonsoft.Json;
using SimpleCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SimpleCore.PropType
{
    public class ProgramQueue : StatusDisplayer
    {
        [JsonIgnore]
        public Compiler.CarProgram latest;
        public Compiler.CarProgram now;
        public string printStatus()
        {
            try
            {
                // The queue is listed newest first. Any exception while formatting yields "..."
                // rather than failing the status display.
                return
                    string.Format(@"latest:{0}({1}), other:[{2}]",
                    latest?.name, latest?.status.state,
                    string.Join(",", forecasted.ToArray().Reverse().Select(p => string.Format("{0}({1})", p.name, p.status.state))));
            }
            catch { return "..."; }
        }

        internal void ForecastProgram(Compiler.CarProgram p)
        {
            // This check runs before locking. It sets the program's status.exception before
            // throwing, so a rejected program carries the reason.
            if (p.status.state != Compiler.CarProgram.StatusEnum.Programming)
            {
                p.status.exception = "forecast error";
                throw new Exception(string.Format("Program {0} must be programming, actually={1}", p.name, p.status.state));
            }
            // A new forecast is refused while the previous one is still Forecasted. The message
            // names the vehicle from the program's first plan and every queued program still
            // Forecasted.
            if (latest != null && latest.status.state == Compiler.CarProgram.StatusEnum.Forecasted)
            {
                D.Throw(string.Format("car {0}({1}) program [{2}] forecasted not queued, forbid forecast new program {3}.", p.plans[0].usingCar.name, p.plans[0].usingCar.id,
                    string.Join(",", forecasted.Where(b => b.status.state == Compiler.CarProgram.StatusEnum.Forecasted).Select(c => string.Format("{0}({1})", c.name, c.id))),
                    p.name), null);
            }
            lock (this)
            {
                forecasted.Enqueue(p);
                // At most ten programs are kept; the eleventh enqueue drops the oldest.
                if (forecasted.Count > 10) forecasted.Dequeue();
                latest = p;
                // The async void watcher runs synchronously up to its first await, so it reads
                // task while the lock is held. Its exceptions are swallowed, so the caller never
                // sees its failures.
                WatchStart();
                async void WatchStart()
                {
                    try
                    {
                        await task;
                        await Task.Delay(5000);//wait current forecast task run to completed for at least 5 secs to wait program running phrase.
                        if (p.status.state != Compiler.CarProgram.StatusEnum.Forecasted) return;//forecasted task is running, skip.
                        var msg = string.Format("Car {0}({1}) program {2}({3}) not running after previous finish", p.plans[0].usingCar.name, p.plans[0].usingCar.id, p.name, p.id);
                        G.pushStatus(msg);
                        p.plans[0].usingCar.AppendDebug(msg, "S");
                        await Task.Delay(60000);//wait for 60s
                        if (p.status.state != Compiler.CarProgram.StatusEnum.Forecasted) return; //forecasted task is running, skip.
                        p.plans[0].usingCar.Warn(new ForecastedScriptNotExecutingWarning() { program = p });
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Starts completed, so the first watcher's wait on it ends at once.
        /// </summary>
        [JsonIgnore]
        public Task task = Task.CompletedTask;
        public Queue<Compiler.CarProgram> forecasted = new Queue<Compiler.CarProgram>();
        public void Clear(AbstractCar c)
        {
            lock (this)
            {
                now = latest = null;
                Compiler.CarProgram.SetIgnored(c);
                forecasted.Clear();
                // The no-op continuation completes only after the old task does, so the 10 s check
                // reports a previous task that is still running.
                var newTsk = task = task.ContinueWith(_ => { });//give next task.
                Task.Run(() => { newTsk.Wait(10000); if (!newTsk.IsCompleted) { c.AppendDebug("?Clear queue but task not complete?", "S"); } });//assert all relative task has completed.
            }
        }
    }
}
