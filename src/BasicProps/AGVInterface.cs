/*
 * Runs queued actions in numbered pipelines. Each Queue call places its i-th action on pipe i,
 * behind that pipe's previous task and behind the same call's action on pipe i-1, so successive
 * calls overlap stage by stage. A failing action stores its exception and position; later tasks at
 * that column or beyond then skip, and Wait or WaitAsync rethrow it. Flush makes the next pipe-0
 * task record a "flushed" error at its own position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SimpleCore.Library;
using SimpleCore.PropType;
using Tenray.Topaz;

namespace SimpleCore.BasicProps {
    public abstract class AGVInterface {
        public AbstractCar usingCar;
        public TopazEngine engine;
        private bool flushing = false;
        public string script;
        public abstract bool TryLock(int siteID);
        public abstract void Leave(int siteID);

        /// <summary>
        /// Stored failure, rethrown by both wait methods.
        /// </summary>
        private Exception _pipelineError = null;

        private List<List<Task>> taskLs = new List<List<Task>>();
        /// <summary>
        /// Pipe and column of the stored failure; tasks at that column or later skip.
        /// </summary>
        private (int, int) errorPosition;
        private readonly object errorLock = new object();
        /// <summary>
        /// Grows the list to at least n pipes, seeding each with a completed task so Last() always
        /// has a task to await.
        /// </summary>
        private void MaintainPipe(int n) {
            for (int i = taskLs.Count; i < n; ++i) {
                taskLs.Add(new List<Task> { Task.CompletedTask });
            }
        }
        /// <summary>
        /// -1 waits on every pipe, any other value on the first pipe pipes; awaiting each pipe's
        /// latest task covers its whole chain.
        /// </summary>
        public async Task WaitAsync(int pipe = -1) {
            if (pipe == -1) {
                pipe = taskLs.Count;
            }
            for (int i = 0; i < pipe; ++i) {
                await taskLs[i].Last();
            }
            if (_pipelineError != null) {
                throw _pipelineError;
            }
        }
        public void Wait(int pipe = -1) {
            Diagnosis.Post("don't use low performance agv.Wait() for dummycar!");
            if (pipe == -1) {
                pipe = taskLs.Count;
            }
            for (int i = 0; i < pipe; ++i) {
                taskLs[i].Last().Wait();
            }
            if (_pipelineError != null) {
                throw _pipelineError;
            }
        }
        public void Queue(params Action[] actions) {
            // Wraps each action as an already-completed task; null entries run as no-ops.
            Queue(actions.Select(a => new Func<Task>(() => { a?.Invoke(); return Task.CompletedTask; })).ToArray());
        }
        public void Queue(params Func<Task>[] actions) {
            if (actions.Length == 0) {
                throw new Exception("No task to queue");
            }
            MaintainPipe(actions.Length);
            for (int i = 0; i < actions.Length; ++i) {
                var action = actions[i];
                // Captured at queue time: this pipe's previous task and, for i > 0, the task just
                // added to pipe i-1 in this same loop.
                var last = taskLs[i].Last();
                Task prevTask = null;
                if (i > 0) {
                    prevTask = taskLs[i - 1].Last();
                }
                var pipe = i;
                var column = taskLs[i].Count;
                taskLs[i].Add(Task.Run(async () => {
                    await last.ConfigureAwait(false);
                    if (prevTask != null) {
                        await prevTask.ConfigureAwait(false);
                    }
                    // Skips tasks at or past the failed column, in any pipe. The error and its
                    // position are read and written together under errorLock.
                    lock (errorLock) {
                        if (_pipelineError != null && column >= errorPosition.Item2) {
                            return;
                        }
                        // Only pipe 0 reacts to Flush; it turns the flush into a stored error at
                        // its position, so later columns skip.
                        if (flushing && pipe == 0) {
                            if (_pipelineError != null) {
                                return;
                            }
                            _pipelineError = new Exception("flushed");
                            errorPosition = (pipe, column);
                            return;
                        }
                    }
                    // Errors are stored rather than thrown, so this task still completes and the
                    // tasks behind it run their own checks. A plain Action throws from action()
                    // itself, so the call is inside the try too.
                    try {
                        var act = action();
                        if (act != null) {
                            await act.ConfigureAwait(false);
                        }
                    } catch (Exception e) {
                        lock (errorLock) {
                            _pipelineError = e;
                            errorPosition = (pipe, column);
                        }
                    }
                }));
            }
        }

        public void Flush() {
            flushing = true;
        }
    }
}
