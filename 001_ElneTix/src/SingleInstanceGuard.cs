/*
 * Keeps one copy of the app per session by holding a named mutex, and lets a second launch ask the
 * first to show its window. TryAcquire returns a guard owning the mutex when this process created
 * it; otherwise it closes its handle, broadcasts a registered window message unless a hidden-start
 * argument was given, and returns null. The running instance tests incoming messages with
 * IsShowExistingMainWindowMessage, and disposing the guard releases the mutex.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace ElneTix;

internal sealed class SingleInstanceGuard : IDisposable
{
    private const string MutexName = @"Local\ElneTix.MainWindow";
    private const string ShowExistingMainWindowMessageName = "ElneTix.ShowExistingMainWindow.v1";
    private const int HwndBroadcast = 0xffff;
    private const uint SmtoAbortIfHung = 2;
    private const int AsfwAny = -1;
    private readonly Mutex _mutex;
    private bool _disposed;

    /// <summary>
    /// Registered once when the type is first used; it is 0 if registration fails or the user32
    /// entry point cannot be loaded, and 0 then disables both sending and matching.
    /// </summary>
    public static int ShowExistingMainWindowMessage { get; } =
        TryRegisterWindowMessage(ShowExistingMainWindowMessageName);

    private static int TryRegisterWindowMessage(string name)
    {
        try
        {
            return RegisterWindowMessage(name);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
        {
            return 0;
        }
    }

    private SingleInstanceGuard(Mutex mutex)
    {
        _mutex = mutex;
    }

    public static SingleInstanceGuard TryAcquire(string[] args)
    {
        // With initiallyOwned true, ownership is granted only when this call creates the mutex; an
        // existing one leaves created false and is not owned here.
        var mutex = new Mutex(true, MutexName, out var created);
        if (created)
        {
            return new SingleInstanceGuard(mutex);
        }

        mutex.Dispose();

        if (!ShouldStartHidden(args))
        {
            ShowExistingMainWindow();
        }

        return null;
    }

    public static bool IsShowExistingMainWindowMessage(int message)
    {
        return ShowExistingMainWindowMessage != 0 && message == ShowExistingMainWindowMessage;
    }

    internal static bool ShouldStartHidden(string[] args)
    {
        if (args == null)
        {
            return false;
        }

        // Matching ignores case, so "--MINIMIZED" or "/Background" also start hidden and skip
        // signalling the running instance.
        return args.Any(arg =>
            string.Equals(arg, "--background", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(arg, "/background", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(arg, "--minimized", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(arg, "/minimized", StringComparison.OrdinalIgnoreCase));
    }

    private static void ShowExistingMainWindow()
    {
        if (ShowExistingMainWindowMessage == 0)
        {
            return;
        }

        try
        {
            AllowSetForegroundWindow(AsfwAny);
        }
        catch
        {
        }

        try
        {
            // The broadcast goes to every top-level window; abort-if-hung plus a 1000 ms timeout
            // keeps a frozen window from stalling this launch.
            SendMessageTimeout(
                new IntPtr(HwndBroadcast),
                ShowExistingMainWindowMessage,
                UIntPtr.Zero,
                IntPtr.Zero,
                SmtoAbortIfHung,
                1000,
                out _);
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            // ReleaseMutex throws if the current thread does not own the mutex, such as when
            // Dispose runs on another thread, so that is swallowed and the handle is still closed.
            _mutex.ReleaseMutex();
        }
        catch
        {
        }

        _mutex.Dispose();
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegisterWindowMessage(string lpString);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr hWnd,
        int msg,
        UIntPtr wParam,
        IntPtr lParam,
        uint flags,
        uint timeout,
        out UIntPtr result);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);
}
