/*
 * Process-wide helpers: on first use the static constructor starts a shared stopwatch, posts the
 * assembly version, process id and compile info, and loads this assembly through
 * Utilities.Enssentials.Load. It also offers a clock-mixed number generator, recursive exception
 * printing to the console, and pushStatus, which Scene's watchdog uses to report stalls.
 * FieldMember marks Config's settings.
 */
using LessokajiWeaverUtilities.Utilities;
using System;
using System.Diagnostics;
using System.Reflection;
using LessokajiWeaverUtilities;
using LessokajiWeaver.MagicAttributes;

namespace SimpleCore
{
    public class G
    {
        [ReplaceWithCompileInfo]
        public static string CompileInfo=>"meldazo@2026-10-11T22:47:57+08|dev_simple3_8306";
        /// <summary>
        /// Each call advances the seed and mixes in the current clock ticks, so results depend on
        /// call timing. The &amp; mask covers the whole sum because + binds tighter, so Next
        /// returns 0 to 16777215 and NextDouble a value in [0, 1) in steps of 1/65536.
        /// </summary>
        public class MyRandom
        {
            private int seed = (int)DateTime.Now.Ticks;
            public int Next()
            {
                seed = seed * 328926877 % 677121139;
                return Math.Abs(seed + 861766097 * (int)DateTime.Now.Ticks & 0xffffff);
            }
            public float NextDouble()
            {
                seed = seed * 677121139 % 328926877;
                return ((seed + 183979739 * (int)DateTime.Now.Ticks & 0xffff) / (float)0x10000);
            }
        }
        public static MyRandom rnd = new();
        /// <summary>
        /// Started in the static constructor, so it measures time since G was first used.
        /// </summary>
        public static Stopwatch watch = new Stopwatch();
        static G() {
            watch.Start();
            SimpleCore.Library.Diagnosis.Post($"SimpleCore Version = {Assembly.GetExecutingAssembly().GetName().Version}, pid={Process.GetCurrentProcess().Id}");
            SimpleCore.Library.Diagnosis.Post($"SimpleCore CompileInfo=" + CompileInfo);
            Utilities.Enssentials.Load(Assembly.GetAssembly(typeof(G)));
        }

        public static void printException(Exception ex)
        {
            Console.WriteLine("ex:" + ex.Message + " stack:\r\n" + ex.StackTrace);
            if (ex.InnerException != null)
            {
                printException(ex.InnerException);
            }

            if (ex is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    printException(inner);
                }
            }
        }
        public static void pushStatus(string stat)
        {
            Library.Diagnosis.Post(stat);
        }
    }

    public class FieldMember : Attribute
    {
        public bool locked = false;
        public bool writableViaApi = true;
    }
    public class MethodMember : DocumentAttribute
    {
        public bool RequiresPlatformConfirm { get; set; } = false;
        public string ConfirmMessage { get; set; } = null;
    }
}
