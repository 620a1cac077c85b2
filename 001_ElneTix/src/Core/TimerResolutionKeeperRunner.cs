/*
 * Runs the same executable in two roles: a foreground caller that starts, replaces or stops a
 * background keeper, and the hidden keeper that holds a timer resolution. The caller stops any old
 * keeper through a named stop event, writes or removes a per-user Run registry entry, and launches
 * the executable with the keeper argument and value. The keeper is recognised from its command
 * line. It takes a named mutex so that only one keeper runs, requests the resolution, blocks on
 * the stop event, then withdraws the request. The stopper signals the event and then waits on the
 * mutex to learn that the keeper has gone.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using ElneTix.Services;
using Microsoft.Win32;

namespace ElneTix.Core
{
    /// <summary>
    /// Keeps a timer resolution in a hidden process of the same executable, so the resolution
    /// outlives the console. The keeper is also registered to start with the user's session.
    /// </summary>
    internal static class TimerResolutionKeeperRunner
    {
        /// <summary>
        /// Marks a keeper launch; the token after it is the resolution, and the Run entry stores
        /// the same pair, so a start at logon becomes a keeper again.
        /// </summary>
        private const string KeeperArgument = "--timer-resolution-keeper";
        /// <summary>
        /// The Local\ prefix scopes the mutex and the stop event to the user's session, so a keeper
        /// in another session is neither seen nor stopped.
        /// </summary>
        private const string KeeperMutexName = @"Local\ElneTixTimerResolutionKeeper";
        private const string KeeperStopEventName = @"Local\ElneTixTimerResolutionKeeperStop";
        private const string RunRegistrySubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunRegistryValueName = "ElneTixTimerResolution";
        /// <summary>
        /// How long StopRunningKeeper waits for the old keeper to give up the mutex before it
        /// carries on anyway.
        /// </summary>
        private const int KeeperShutdownWaitMs = 3000;

        public static bool ShouldRun(string[] args)
        {
            // True only when the keeper argument is followed by a positive integer, the same test
            // Run makes before doing anything.
            return TryParseResolution(args, out _);
        }

        /// <summary>
        /// A running keeper holds one value, so a new value replaces the keeper rather than
        /// signalling it.
        /// </summary>
        public static bool StartOrUpdate(uint resolution100Ns)
        {
            try
            {
                // The old keeper is stopped first so its mutex is free; otherwise the new keeper
                // would find the mutex taken and exit at once.
                StopRunningKeeper();
                string arguments = KeeperArgument + " " + resolution100Ns.ToString(CultureInfo.InvariantCulture);
                // The executable path is quoted so spaces in it survive; each call overwrites the
                // Run value with the new resolution.
                Register("\"" + Application.ExecutablePath + "\" " + arguments);

                // The stop event is created before the keeper starts, so a stop sent during its
                // startup is held rather than lost.
                using (new EventWaitHandle(false, EventResetMode.ManualReset, KeeperStopEventName))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = Application.ExecutablePath,
                        Arguments = arguments,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    });
                }

                // True means only that the process was launched; a refused resolution shows up in
                // the keeper's own log, not here.
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Timer resolution keeper start failed");
                return false;
            }
        }

        public static void StopAndUnregister()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunRegistrySubKey, true))
                {
                    // A missing Run key gives null and a missing value is ignored, so
                    // unregistering twice does no harm.
                    key?.DeleteValue(RunRegistryValueName, false);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Timer resolution keeper unregister failed");
            }

            // The running keeper is stopped even when unregistering failed.
            StopRunningKeeper();
        }

        public static void Run(string[] args)
        {
            if (!TryParseResolution(args, out uint resolution100Ns))
            {
                return;
            }

            try
            {
                // Owning the mutex at creation makes this the single keeper; a second launch, such
                // as a logon start while one already runs, sees createdNew false and leaves the
                // resolution alone.
                using (Mutex keeperMutex = new Mutex(true, KeeperMutexName, out bool createdNew))
                {
                    if (!createdNew)
                    {
                        return;
                    }

                    using (EventWaitHandle stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, KeeperStopEventName))
                    {
                        // A manual-reset event stays set after an earlier stop while any handle
                        // keeps it alive, which would end the wait below at once, so it is cleared
                        // first.
                        stopEvent.Reset();
                        // The true flag requests the resolution; if it is refused, the keeper ends
                        // here and the mutex is released by the using block.
                        if (!TimerResolutionNative.SetTimerResolution(resolution100Ns, true, out _))
                        {
                            Logger.LogInfo("Timer resolution keeper: NtSetTimerResolution refused " + resolution100Ns);
                            return;
                        }

                        // Blocks for the keeper's whole life; only a Set from StopRunningKeeper
                        // ends the wait.
                        stopEvent.WaitOne();
                        // The same value with false withdraws this process's request before the
                        // mutex is let go.
                        TimerResolutionNative.SetTimerResolution(resolution100Ns, false, out _);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Timer resolution keeper exited after an exception");
            }
        }

        private static bool TryParseResolution(string[] args, out uint resolution100Ns)
        {
            resolution100Ns = 0;
            if (args == null)
            {
                return false;
            }

            // For { "--timer-resolution-keeper", "5000" } the index is 0 and "5000" parses to
            // 5000; a missing value, "0" or text returns false.
            int index = Array.FindIndex(args, argument => string.Equals(argument, KeeperArgument, StringComparison.OrdinalIgnoreCase));
            return index >= 0
                && index + 1 < args.Length
                && uint.TryParse(args[index + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out resolution100Ns)
                && resolution100Ns > 0;
        }

        private static void Register(string command)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunRegistrySubKey))
            {
                key.SetValue(RunRegistryValueName, command);
            }
        }

        private static void StopRunningKeeper()
        {
            try
            {
                using (EventWaitHandle stopEvent = EventWaitHandle.OpenExisting(KeeperStopEventName))
                {
                    stopEvent.Set();
                }
            }
            catch
            {
                // No keeper is running.
                return;
            }

            try
            {
                using (Mutex keeperMutex = Mutex.OpenExisting(KeeperMutexName))
                {
                    // The keeper owns the mutex until it ends, so a successful wait means it has
                    // exited; if it ends still owning it, the wait throws AbandonedMutexException,
                    // caught below. After 3 s the caller goes on without waiting further.
                    if (keeperMutex.WaitOne(KeeperShutdownWaitMs))
                    {
                        // Released at once; this wait only watches for the exit and must not keep
                        // the mutex from the next keeper.
                        keeperMutex.ReleaseMutex();
                    }
                }
            }
            catch (AbandonedMutexException)
            {
            }
            catch
            {
            }
        }
    }
}
