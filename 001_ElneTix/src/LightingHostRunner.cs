/*
 * Keeps keyboard lighting applied from a hidden second copy of this executable, and lets other
 * instances start, refresh or stop that copy through named objects in the Local namespace. A named
 * mutex marks the one process acting as host. A manual-reset stop event and an auto-reset reload
 * event are the signals it waits on. StartOrUpdateFromCurrentExecutable first signals reload to an
 * existing host and launches a new process with the host argument only when that fails. The new
 * process calls Run, which claims the mutex, resumes lighting, installs a keyboard hook on its own
 * thread and loops on the two events.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ElneTix.Core;

namespace ElneTix
{
    internal static class LightingHostRunner
    {
        /// <summary>
        /// ShouldRun also accepts the "/lighting-host" spelling, and both forms match
        /// case-insensitively.
        /// </summary>
        private const string HostArgument = "--lighting-host";
        private const string HostMutexName = @"Local\ElneTixLightingHost";
        private const string HostStopEventName = @"Local\ElneTixLightingHostStop";
        private const string HostReloadEventName = @"Local\ElneTixLightingHostReload";
        private const int HostShutdownWaitMs = 3000;

        public static bool ShouldRun(string[] args)
        {
            // A null argument array means a normal start, not host mode.
            if (args == null)
            {
                return false;
            }

            foreach (string argument in args)
            {
                if (string.Equals(argument, HostArgument, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(argument, "/lighting-host", StringComparison.OrdinalIgnoreCase))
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
                // An existing reload event is taken as proof of a running host, so it only resumes
                // its last known lighting and no second process starts.
                if (SignalReloadIfRunning())
                {
                    return true;
                }

                // The two events exist only while Process.Start runs and are closed once it
                // returns, so the child creates its own handles in RunCore.
                using (new EventWaitHandle(false, EventResetMode.ManualReset, HostStopEventName))
                using (new EventWaitHandle(false, EventResetMode.AutoReset, HostReloadEventName))
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = Application.ExecutablePath,
                        Arguments = HostArgument,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                    // The child is not awaited, so true means only that starting it raised no
                    // exception.
                    Process.Start(startInfo);
                }

                return true;
            }
            catch (Exception ex)
            {
                MsiKeyboardLightingController.AppendLightingRuntimeLog("Lighting host start failed.", ex);
                return false;
            }
        }

        public static bool IsRunning()
        {
            try
            {
                // The reload event is also held open briefly by a starter in
                // StartOrUpdateFromCurrentExecutable, so this can report true just before a host
                // is up.
                using (EventWaitHandle.OpenExisting(HostReloadEventName))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static void TakeOverForMainConsole()
        {
            // The wait returns once the host's mutex is free, which follows the handoff in
            // RunCore.
            StopRunningHost(true);
        }

        public static void StopRunningHost()
        {
            StopRunningHost(false);
        }

        public static void StopRunningHost(bool waitForExit)
        {
            try
            {
                // If no stop event exists, the exception is swallowed because there is no host to
                // stop.
                using (EventWaitHandle stopEvent = EventWaitHandle.OpenExisting(HostStopEventName))
                {
                    stopEvent.Set();
                }
            }
            catch
            {
            }

            // Without waiting, the caller continues while the host may still be shutting down.
            if (waitForExit)
            {
                WaitForHostMutexRelease(HostShutdownWaitMs);
            }
        }

        public static void Run()
        {
            try
            {
                // Any exception is logged here, and the using blocks in RunCore have already
                // disposed the controller and handles.
                RunCore();
            }
            catch (Exception ex)
            {
                MsiKeyboardLightingController.AppendLightingRuntimeLog("Lighting host exited after an unhandled exception.", ex);
            }
        }

        private static void RunCore()
        {
            bool createdNew;
            using (Mutex hostMutex = new Mutex(true, HostMutexName, out createdNew))
            {
                // createdNew is false when the mutex already exists, so this process does not own
                // it and only nudges the existing host before exiting, keeping to one host.
                if (!createdNew)
                {
                    SignalReloadIfRunning();
                    return;
                }

                using (EventWaitHandle stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, HostStopEventName))
                using (EventWaitHandle reloadEvent = new EventWaitHandle(false, EventResetMode.AutoReset, HostReloadEventName))
                using (MsiKeyboardLightingController lighting = new MsiKeyboardLightingController())
                {
                    // Both events may already exist in a signaled state from an earlier run, and a
                    // leftover stop would end this host at once.
                    stopEvent.Reset();
                    reloadEvent.Reset();
                    ResumeLighting(lighting);
                    StartReactiveKeyHook(lighting);

                    // WaitAny reports the lowest signaled index, so stop takes priority over
                    // reload when both are set.
                    WaitHandle[] waitHandles = new WaitHandle[] { stopEvent, reloadEvent };

                    while (true)
                    {
                        int signaledIndex = WaitHandle.WaitAny(waitHandles);
                        if (signaledIndex == 0)
                        {
                            // After returning, the controller, events and mutex are disposed,
                            // which is what WaitForHostMutexRelease is waiting to observe.
                            lighting.PrepareLightingHostHandoff();
                            return;
                        }

                        if (signaledIndex == 1)
                        {
                            ResumeLighting(lighting);
                        }
                    }
                }
            }
        }

        private static void WaitForHostMutexRelease(int timeoutMs)
        {
            try
            {
                using (Mutex hostMutex = Mutex.OpenExisting(HostMutexName))
                {
                    bool acquired = false;
                    try
                    {
                        // Negative timeouts are clamped: -5 becomes 0, a check that does not
                        // block.
                        acquired = hostMutex.WaitOne(Math.Max(0, timeoutMs));
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex means its owner ended without releasing it, but the
                        // wait still grants ownership, so it counts as released.
                        acquired = true;
                    }

                    if (acquired)
                    {
                        try
                        {
                            // Ownership is given back straight away because it was taken only to
                            // learn that the host had let go.
                            hostMutex.ReleaseMutex();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private static bool SignalReloadIfRunning()
        {
            try
            {
                using (EventWaitHandle reloadEvent = EventWaitHandle.OpenExisting(HostReloadEventName))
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

        /// <summary>
        /// A reactive layer needs the key presses: the low-level keyboard hook MainForm uses feeds
        /// the controller while the helper runs, from a thread of its own with a message loop.
        /// </summary>
        private static void StartReactiveKeyHook(MsiKeyboardLightingController lighting)
        {
            // As a background thread, it does not keep the process alive after RunCore returns.
            var thread = new Thread(() =>
            {
                try
                {
                    // The delegate is held in a local and kept alive after Application.Run, so the
                    // garbage collector cannot free it while native code still calls it.
                    MainForm.LowLevelKeyboardProc proc = (nCode, wParam, lParam) => HandleReactiveKey(lighting, nCode, wParam, lParam);
                    // Thread id 0 with a module handle installs a global hook, whose callbacks
                    // arrive only while this thread pumps messages.
                    if (MainForm.SetWindowsHookEx(MainForm.WhKeyboardLl, proc, MainForm.GetModuleHandle(null), 0) == IntPtr.Zero)
                    {
                        MsiKeyboardLightingController.AppendLightingRuntimeLog("Lighting host keyboard hook was not installed: Win32Error=" + Marshal.GetLastWin32Error());
                        return;
                    }

                    // Application.Run without a form runs the message loop that delivers the hook
                    // callbacks.
                    Application.Run();
                    GC.KeepAlive(proc);
                }
                catch (Exception ex)
                {
                    MsiKeyboardLightingController.AppendLightingRuntimeLog("Lighting host keyboard hook is not available.", ex);
                }
            })
            { IsBackground = true, Name = "Lighting host keyboard hook" };
            thread.Start();
        }

        private static IntPtr HandleReactiveKey(MsiKeyboardLightingController lighting, int nCode, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                // Only code 0 carries a usable key structure, and other codes are passed on
                // untouched.
                if (nCode == 0)
                {
                    var info = (KbdLlHookStruct)Marshal.PtrToStructure(lParam, typeof(KbdLlHookStruct));
                    // Messages that match neither branch are ignored.
                    if (wParam == (IntPtr)MainForm.WmKeyDown || wParam == (IntPtr)0x0104)
                    {
                        lighting.HandleReactiveKeyDown(info.vkCode, info.scanCode);
                    }
                    else if (wParam == (IntPtr)MainForm.WmKeyUp || wParam == (IntPtr)MainForm.WmSysKeyUp)
                    {
                        lighting.HandleReactiveKeyUp(info.vkCode, info.scanCode);
                    }
                }
            }
            catch (Exception ex)
            {
                MsiKeyboardLightingController.AppendLightingRuntimeLog("Lighting host key press was not handled.", ex);
            }

            // The next hook is always called, even after an exception, so key presses still reach
            // other hooks and applications.
            return MainForm.CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam);
        }

        private static void ResumeLighting(MsiKeyboardLightingController lighting)
        {
            try
            {
                // Failures are logged rather than thrown, so a bad resume neither ends the wait
                // loop nor stops the host from starting.
                lighting.ResumeLastKnownLighting();
            }
            catch (Exception ex)
            {
                MsiKeyboardLightingController.AppendLightingRuntimeLog("Lighting host resume failed.", ex);
            }
        }
    }
}
