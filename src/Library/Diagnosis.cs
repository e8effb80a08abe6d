/*
 * Collects diagnostics along three paths: Log formats a timestamped line and queues it for both
 * the console and disk, Toast keeps on-screen notices, and Post does both. The static constructor
 * starts two background threads: one writes console batches, and the other calls FlushPendingLogs
 * every second to append grouped lines to rotating files; process exit flushes the rest. A notice
 * either replaces an earlier one with the same tag in a keyed list or goes onto a circular stack,
 * and DePost moves a keyed notice onto that stack. Toast, DePost, the snapshot and the counters
 * all lock on diags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SimpleCore.Library
{
    public class Diagnosis
    {
        /// <summary>
        /// Selects how TagSet reports changes: None stays silent, Toast only shows a notice, and
        /// LogAndToast also writes the log.
        /// </summary>
        public enum Level
        {
            None, Toast, LogAndToast
        }
        public class DiagnosisItem
        {
            public string content;
            public string tag;
            public DateTime time = DateTime.Now;
        }

        /// <summary>
        /// Posts a message when the check returns false, and also when evaluating the check throws.
        /// </summary>
        public void Assert(Func<bool> assertion, string message)
        {
            try
            {
                if (!assertion())
                {
                    Post("Assertion failed: " + message);
                }
            }
            catch (Exception ex)
            {
                Post("Bad assertion, " + ExceptionFormatter.FormatEx(ex));
            }
        }

        public static string prefix = "";
        /// <summary>
        /// Maps each tag to its index in diagsLs, so a later Toast with the same tag overwrites
        /// that slot.
        /// </summary>
        private static Dictionary<string, int> diags = new Dictionary<string, int>();
        private static List<DiagnosisItem> diagsLs = new List<DiagnosisItem>();
        private static CircularStack<DiagnosisItem> noticeStack = new CircularStack<DiagnosisItem>(1024);
        /// <summary>
        /// Pairs of a formatted line and a folder key, where the key is empty for the main log
        /// folder.
        /// </summary>
        private static readonly ConcurrentQueue<(string, string)> pendingLogs = new ConcurrentQueue<(string, string)>();
        private static readonly object logWriteLock = new object();
        // 控制台输出走独立队列 + 独立后台线程：绝不在推演/调度线程上做控制台写。
        private const int ConsoleQueueCap = 5000;
        private static readonly ConcurrentQueue<string> consoleQ = new ConcurrentQueue<string>();
        /// <summary>
        /// Counts the console slots in use: Log reserves one with Interlocked before enqueueing,
        /// and ConsoleLoop gives them back after dequeuing.
        /// </summary>
        private static int consoleQLen;
        private static long consoleDropped;

        public static string LogRootDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "log");

        public static int DiagnosisCount
        {
            get
            {
                lock (diags)
                {
                    int c = diags.Count + noticeStack.Size();
                    if (c < 0)
                    {
                        Console.WriteLine($"??? Diagnosis.count={c}?");
                    }
                    return c;
                }
            }
        }

        static Diagnosis()
        {
            Thread logThread = new Thread(() =>
            {
                while (true)
                {
                    FlushPendingLogs();
                    Thread.Sleep(1000);
                }
            })
            { Name = "Diagnosis", IsBackground = true };
            logThread.Start();
            // The log thread no longer keeps the process alive, so what it has not written yet is
            // written at exit.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => FlushPendingLogs();

            Thread consoleThread = new Thread(ConsoleLoop)
            { Name = "DiagnosisConsole", IsBackground = true };
            consoleThread.Start();
        }
        public static void Log(string content, string tag = null, bool specialFolder = false)
        {
            // The tag falls back to "/", and \r\n is appended so queued lines can be joined
            // directly into one write.
            string str = $"[{prefix}{DateTime.Now:yyyy/MM/dd-HH:mm:ss.fff}] >{tag ?? "/"}: {content}\r\n";
            // If this reservation goes past 5000, the slot is handed back and the line is only
            // counted as dropped; the next accepted line carries the dropped count first.
            if (Interlocked.Increment(ref consoleQLen) <= ConsoleQueueCap)
            {
                // 若之前积压过行，先以一行落点汇报丢弃数，避免静默丢失。
                long dropped = Interlocked.Exchange(ref consoleDropped, 0);
                consoleQ.Enqueue(dropped > 0
                    ? $"[Diagnosis] 控制台输出积压，已跳过 {dropped} 行，完整内容见 log 目录\r\n{str}"
                    : str);
            }
            else
            {
                Interlocked.Decrement(ref consoleQLen);
                Interlocked.Increment(ref consoleDropped);
            }

            // With specialFolder set, the tag becomes a subfolder in which path and wildcard
            // characters turn into underscores and angle brackets into parentheses, so "a/b:c"
            // maps to "a_b_c/". Once more than 9999 entries are pending, one is discarded.
            pendingLogs.Enqueue((str, specialFolder ? tag?.Replace('/', '_').Replace('\\', '_').Replace(':', '_').Replace('*', '_').Replace('|', '_').Replace('<', '(').Replace('>', ')') + "/" : ""));
            if (pendingLogs.Count > 9999)
            {
                pendingLogs.TryDequeue(out _);
            }
        }

        /// <summary>控制台输出线程：攒批后一次写出。推演线程再怎么高频调试打印也不会被控制台 IO 阻塞。</summary>
        private static void ConsoleLoop()
        {
            var sb = new StringBuilder();
            while (true)
            {
                int n = 0;
                // Takes at most 64 lines per batch so that a single Console.Write covers many
                // lines; when the queue is empty the thread sleeps 20 ms instead.
                while (n < 64 && consoleQ.TryDequeue(out var line))
                {
                    sb.Append(line);
                    n++;
                }
                if (n == 0)
                {
                    Thread.Sleep(20);
                    continue;
                }
                // Gives back the n slots that Log reserved for these lines.
                Interlocked.Add(ref consoleQLen, -n);
                try
                {
                    Console.Write(sb.ToString());
                }
                catch (Exception)
                {
                    // 宿主可能已卸载/无控制台：吞掉，别反馈循环。
                }
                sb.Clear();
            }
        }

        public static void FlushPendingLogs()
        {
            // Drains every pending entry first and joins lines per folder key in dequeue order, so
            // each file is opened once per flush.
            Dictionary<string, string> digest = new Dictionary<string, string>();
            while (true)
            {
                if (!pendingLogs.TryDequeue(out var p))
                    break;

                if (digest.ContainsKey(p.Item2))
                    digest[p.Item2] += p.Item1;
                else
                    digest[p.Item2] = p.Item1;
            }

            foreach (var kv in digest)
            {
                // The folder is the key followed by the date, and the file name adds the hour plus
                // the start of a 15-minute window: minute 37 gives 37 / 15 * 15 = 30, written as
                // Q(30).
                string dir = Path.Combine(LogRootDirectory, $"{kv.Key}{DateTime.Now:yyyy-MM-dd}");
                string path = Path.Combine(dir, $"{DateTime.Now:yyyyMMdd-HH}Q({DateTime.Now.Minute / 15 * 15:d2}).log");
                bool written = false;
                // 桌面进程上外部工具（杀软/Windows 索引/另一实例）会短暂占用日志文件，单次写失败即丢行。
                // 重试 3 次（间隔 ~150ms）。
                for (int attempt = 0; attempt < 3 && !written; attempt++)
                {
                    try
                    {
                        Directory.CreateDirectory(dir);
                        lock (logWriteLock)
                        {
                            // Appends with shared read, write and delete access so other readers
                            // can keep the file open, while logWriteLock keeps this process's
                            // writes from interleaving.
                            using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                            {
                                using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
                                {
                                    sw.Write(kv.Value);
                                }
                            }
                        }
                        written = true;
                    }
                    catch (IOException e)
                    {
                        // Only the third failed attempt is reported to the console.
                        if (attempt == 2)
                        {
                            Console.WriteLine("Error write log to `" + path + "`, ex=" + ExceptionFormatter.FormatEx(e));
                        }
                        Thread.Sleep(150);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error write log to `" + path + "`, ex=" + ExceptionFormatter.FormatEx(e));
                        break; // 非 IO 类异常（路径非法等）重试无意义
                    }
                }
                if (!written)
                {
                    // 文件一直锁不住：把内容回灌队列，下一轮（1 s 后）再试；宁可内存里等一等也比丢行强。
                    pendingLogs.Enqueue((kv.Value, kv.Key));
                }
            }
        }

        public static void Post(string content, string tag = null, bool specialFolder = false)
        {
            Log(content, tag, specialFolder);
            Toast(content, tag);
        }
        /// <summary>
        /// A tagged notice replaces the earlier one in place and keeps its slot, while an untagged
        /// one goes onto the circular stack; either way, latest points to the new item.
        /// </summary>
        public static void Toast(string content, string tag = null)
        {
            lock (diags)
            {
                var it = new DiagnosisItem { content = content, tag = tag };
                latest = it;
                if (tag != null)
                {
                    if (diags.ContainsKey(tag))
                    {
                        diagsLs[diags[tag]] = it;
                    }
                    else
                    {
                        diags[tag] = diagsLs.Count;
                        diagsLs.Add(it);
                    }
                    return;
                }
                noticeStack.Push(it);
            }
        }

        /// <summary>
        /// Removes a keyed notice by moving the last list entry into its slot and fixing that
        /// entry's index, so removing A from [A,B,C] leaves [C,B] with C at 0, while removing C just
        /// drops it. The removed notice gets its tag prefixed to its content and is pushed onto the
        /// stack, where it stays visible.
        /// </summary>
        public static void DePost(string tag)
        {
            lock (diags)
            {
                if (diags.TryGetValue(tag, out var i))
                {
                    diags.Remove(tag);
                    DiagnosisItem diag = diagsLs[i];
                    diag.content = diag.tag + "> " + diag.content;
                    if (i < diagsLs.Count - 1)
                    {
                        diagsLs[i] = diagsLs.Last();
                        diagsLs.RemoveAt(diagsLs.Count - 1);
                        diags[diagsLs[i].tag] = i;
                    }
                    else
                    {
                        diagsLs.RemoveAt(i);
                    }
                    noticeStack.Push(diag);
                }
            }
        }

        /// <summary>
        /// 返回诊断快照（用于面板枚举）：先是带 tag 的条目，再是 <see cref="Toast(string,string)"/> 写入的环形缓冲条目。
        /// </summary>
        public static DiagnosisItem[] GetAllDiagnosis()
        {
            lock (diags)
            {
                return diagsLs.Concat(noticeStack.GetAll()).ToArray();
            }
        }

        /// <summary>
        /// Indexes the tagged notices first and then the stack, so with three tagged notices, id 3
        /// asks Peek for position 1.
        /// </summary>
        public static DiagnosisItem GetDiagnosisItem(int id)
        {
            lock (diags)
            {
                if (id > DiagnosisCount)
                    return null;
                if (id >= diags.Count)
                    return noticeStack.Peek(id - diags.Count + 1);
                if (id < diags.Count)
                    return diagsLs[id];
            }
            return null;
        }

        /// <summary>
        /// The most recent notice passed to Toast.
        /// </summary>
        public static DiagnosisItem latest = null;
    }
}
