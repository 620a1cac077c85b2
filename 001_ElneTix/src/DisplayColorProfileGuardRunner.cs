/*
 * Keeps a hidden second copy of the executable running as a guard that keeps reapplying the
 * configured display color mode until it is told to stop. A launcher either signals an existing
 * guard through the named reload event, or creates the named stop and reload events, starts the
 * guard process, and keeps those handles open on a background thread until the process exits. The
 * guard holds a named mutex so that only the first instance loops. It polls every 50 ms, forcing a
 * pass when reload is signalled and exiting on stop or when the controller returns false. Stopping
 * sets the stop event and can wait up to three seconds for the mutex.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace ElneTix
{
    internal static class DisplayColorProfileGuardRunner
    {
        private const string GuardArgument = "--display-color-guard";
        private const string GuardMutexName = @"Local\ElneTixDisplayColorGuard";
        private const string GuardStopEventName = @"Local\ElneTixDisplayColorGuardStop";
        private const string GuardReloadEventName = @"Local\ElneTixDisplayColorGuardReload";
        /// <summary>
        /// When neither event is signalled, WaitAny returns WaitTimeout, which is neither 0 nor 1,
        /// so an unforced pass runs about every 50 ms.
        /// </summary>
        private const int GuardIntervalMs = 50;
        private const int GuardShutdownWaitMs = 3000;

        public static bool ShouldRun(string[] args)
        {
            if (args == null)
            {
                return false;
            }

            foreach (string arg in args)
            {
                if (string.Equals(arg, GuardArgument, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(arg, "/display-color-guard", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool StartOrUpdateFromCurrentExecutable()
        {
            try
            {
                // An existing reload event counts as a running guard, so no new process is
                // started. The event exists as long as any handle to it is open, and that includes
                // a previous launcher's holder thread.
                if (SignalReloadIfRunning())
                {
                    return true;
                }

                var stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, GuardStopEventName);
                var reloadEvent = new EventWaitHandle(false, EventResetMode.AutoReset, GuardReloadEventName);
                try
                {
                    // If the name already exists, the constructor opens that event with its
                    // current state, so both events are reset to clear any leftover signal before
                    // the guard starts.
                    stopEvent.Reset();
                    reloadEvent.Reset();

                    var startInfo = new ProcessStartInfo
                    {
                        FileName = Application.ExecutablePath,
                        Arguments = GuardArgument,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                    Process process = Process.Start(startInfo);
                    // The holder thread takes ownership of the process and both handles. This
                    // keeps the named events alive while the guard runs, so a stop set before the
                    // guard opens its own handles is not lost.
                    var holder = new Thread(() => HoldEventsUntilExit(process, stopEvent, reloadEvent));
                    holder.IsBackground = true;
                    holder.Start();
                    return true;
                }
                catch
                {
                    // The handles are released here only on failure. The rethrow reaches the outer
                    // catch, which reports false.
                    stopEvent.Dispose();
                    reloadEvent.Dispose();
                    throw;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void HoldEventsUntilExit(Process process, EventWaitHandle stopEvent, EventWaitHandle reloadEvent)
        {
            try
            {
                using (process)
                {
                    // Blocking here is harmless because the thread is a background thread and does
                    // not keep the launcher alive.
                    process.WaitForExit();
                }
            }
            catch
            {
            }
            finally
            {
                stopEvent.Dispose();
                reloadEvent.Dispose();
            }
        }

        public static void TakeOverForMainConsole()
        {
            StopRunningGuard(true);
        }

        public static void StopRunningGuard()
        {
            StopRunningGuard(false);
        }

        public static void StopRunningGuard(bool waitForExit)
        {
            try
            {
                // OpenExisting throws when no process holds the event; that is ignored because
                // there is then nothing to stop.
                using (EventWaitHandle stopEvent = EventWaitHandle.OpenExisting(GuardStopEventName))
                {
                    stopEvent.Set();
                }
            }
            catch
            {
            }

            if (waitForExit)
            {
                WaitForGuardMutexRelease(GuardShutdownWaitMs);
            }
        }

        public static void Run()
        {
            try
            {
                RunCore();
            }
            catch (Exception)
            {
            }
        }

        private static void RunCore()
        {
            bool createdNew;
            // The mutex is owned for the whole loop and never released explicitly. Once the
            // guard's thread ends, a waiter therefore sees it as abandoned.
            using (var mutex = new Mutex(true, GuardMutexName, out createdNew))
            {
                if (!createdNew)
                {
                    // A second guard does not loop; it only forces the running guard to do a pass.
                    SignalReloadIfRunning();
                    return;
                }

                using (var stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, GuardStopEventName))
                using (var reloadEvent = new EventWaitHandle(false, EventResetMode.AutoReset, GuardReloadEventName))
                {
                    // A previous guard that exited leaves nothing behind, but a named event kept
                    // alive by another handle may still be signalled; the launcher clears both
                    // before starting this process, so a stop found here was sent during startup
                    // and is kept, while clearing reload keeps a stale reload from forcing a pass.
                    reloadEvent.Reset();

                    var controller = new Core.DisplayColorProfileController();
                    if (!Reapply(controller, true))
                    {
                        return;
                    }

                    WaitHandle[] handles = { stopEvent, reloadEvent };
                    while (true)
                    {
                        int signalIndex = WaitHandle.WaitAny(handles, GuardIntervalMs);
                        if (signalIndex == 0)
                        {
                            return;
                        }

                        // Index 1 means reload, so the pass is forced; a timeout gives an unforced
                        // pass.
                        if (!Reapply(controller, signalIndex == 1))
                        {
                            return;
                        }
                    }
                }
            }
        }

        private static bool Reapply(Core.DisplayColorProfileController controller, bool force)
        {
            try
            {
                return controller.ReapplyConfiguredModeForGuard(force);
            }
            catch (Exception)
            {
                // An exception is treated as "keep running", so a failing pass does not end the
                // guard. Only an explicit false from the controller does.
                return true;
            }
        }

        private static void WaitForGuardMutexRelease(int timeoutMs)
        {
            try
            {
                using (Mutex mutex = Mutex.OpenExisting(GuardMutexName))
                {
                    bool acquired = false;
                    try
                    {
                        // A negative timeout becomes an immediate check rather than an argument
                        // error.
                        acquired = mutex.WaitOne(Math.Max(0, timeoutMs));
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex means the guard ended without releasing it, which
                        // counts as released.
                        acquired = true;
                    }

                    if (acquired)
                    {
                        // The mutex is taken only to detect that the guard let go of it, so it is
                        // given back at once.
                        try { mutex.ReleaseMutex(); } catch { }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true whenever the reload event exists, even if no guard process is currently
        /// waiting on it.
        /// </summary>
        private static bool SignalReloadIfRunning()
        {
            try
            {
                using (EventWaitHandle reloadEvent = EventWaitHandle.OpenExisting(GuardReloadEventName))
                {
                    reloadEvent.Set();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
