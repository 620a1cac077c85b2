using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;
using ElneTix.Core;
using ElneTix.Services;
using ElneTix.UI;

namespace ElneTix
{
    internal static class Program
    {
        private static SingleInstanceGuard _instanceGuard;

        /// <summary>
        /// Helper processes of the same exe run first; otherwise one window per session, hidden
        /// when started with --background or --minimized.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            args = args ?? new string[0];
            if (LightingHostRunner.ShouldRun(args))
            {
                LightingHostRunner.Run();
                return 0;
            }

            if (DisplayColorProfileGuardRunner.ShouldRun(args))
            {
                DisplayColorProfileGuardRunner.Run();
                return 0;
            }

            if (TimerResolutionKeeperRunner.ShouldRun(args))
            {
                TimerResolutionKeeperRunner.Run(args);
                return 0;
            }

            _instanceGuard = SingleInstanceGuard.TryAcquire(args);
            if (_instanceGuard == null)
            {
                return 0;
            }

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // A control whose native host is missing (WebView2 without its runtime) fails in
                // its window procedure; that is logged and the window keeps running.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (sender, e) => Logger.LogWarning(e.Exception, "UI thread exception");
                Application.Run(new MainForm(SingleInstanceGuard.ShouldStartHidden(args)));
                return 0;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "ElneTix start-up failed");
                ErrorHelper.GenericError("ElneTix 启动失败", ex.Message, ex).Show(true);
                return 1;
            }
            finally
            {
                _instanceGuard?.Dispose();
                _instanceGuard = null;
            }
        }

        public static bool IsRunningAsAdministrator()
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts an elevated copy. The single-instance guard is released first so the new copy
        /// becomes the window; the caller then exits this one.
        /// </summary>
        public static bool RestartAsAdministrator()
        {
            _instanceGuard?.Dispose();
            _instanceGuard = null;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    UseShellExecute = true,
                    Verb = "runas"
                });
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Elevated restart was not started");
                _instanceGuard = SingleInstanceGuard.TryAcquire(new[] { "--background" });
                return false;
            }
        }
    }
}
