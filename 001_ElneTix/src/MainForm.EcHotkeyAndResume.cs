/*
 * Runs two background jobs for the form: polling an EC register for hotkey codes and restoring the
 * keyboard backlight after resume. The poll runs on a thread-pool timer, only when the debug
 * register is enabled. Each new code it reads is logged, passed to the touchpad toggle, a shortcut
 * action or an OSD, and the register is then cleared. The resume watcher records the backlight
 * level on suspend. On resume it schedules one-shot timers that write that level back wherever the
 * firmware has changed it. Subscriptions and timers are guarded by fields, so each start and stop
 * can be called more than once.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ElneTix.Services;
using Microsoft.Win32;

namespace ElneTix
{
    /// <summary>
    /// The EC hotkey debug register poll and the keyboard backlight restore after resume.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// A thread-pool timer, so the EC read never blocks the UI; null means no poll is running,
        /// which is what stops a second start.
        /// </summary>
        private System.Threading.Timer _ecHotkeyPollTimer;
        /// <summary>
        /// -1 means no level is known: the read failed at suspend, or no suspend has been seen. The
        /// next resume then restores nothing.
        /// </summary>
        private int _keyboardBacklightBeforeSuspend = -1;
        /// <summary>
        /// Time of the last restore round; Resume events arriving within
        /// KeyboardBacklightFirmwareResumeCooldownMs of it schedule no new timers.
        /// </summary>
        private DateTime _lastKeyboardBacklightResumeUtc = DateTime.MinValue;
        private bool _resumeWatcherSubscribed;

        /// <summary>
        /// With the C1 debug bit set, the EC writes the last hotkey code to C0; it is read every
        /// ShortcutPollIntervalMs, handled once and cleared.
        /// </summary>
        private void StartEcHotkeyPoll()
        {
            if (!_msiHotkeyDebugRegisterEnabled || _ecHotkeyPollTimer != null)
            {
                return;
            }

            // Due time and period are the same, so the first read comes one interval after the
            // start.
            _ecHotkeyPollTimer = new System.Threading.Timer(_ => PollEcHotkeyRegister(), null, ShortcutPollIntervalMs, ShortcutPollIntervalMs);
        }

        private void StopEcHotkeyPoll()
        {
            _ecHotkeyPollTimer?.Dispose();
            _ecHotkeyPollTimer = null;
        }

        private void PollEcHotkeyRegister()
        {
            try
            {
                // A missing EC reads as -1 and an empty register as 0; neither is handled.
                int value = _ec?.ReadEc(0xC0) ?? -1;
                // A value equal to the last handled code is skipped, so a code still latched
                // before the clear takes effect does not run twice.
                if (value <= 0 || value == _lastMsiHotkeyDebugValue)
                {
                    return;
                }

                _lastMsiHotkeyDebugValue = value;
                WriteShortcutDiagnostics("EC hotkey code C0=0x" + value.ToString("X2"));
                HandleEcHotkeyCode(value);
                // Cleared only after handling, so the next press latches a fresh code.
                TryClearMsiHotkeyDebugValue();
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "EC hotkey poll failed");
            }
        }

        /// <summary>The touchpad code toggles the touchpad; an official shortcut's code runs its action or shows its OSD.</summary>
        private void HandleEcHotkeyCode(int value)
        {
            if (IsMsiTouchpadHotkeyCode(value))
            {
                TriggerShortcutAction("touchpad");
                return;
            }

            // Only Codes[0] is compared with the EC value; the later entries are key codes that
            // the keyboard fallback checks.
            var shortcut = OfficialShortcutOsdShortcuts.FirstOrDefault(item => item.Codes.Length > 0 && item.Codes[0] == value);
            if (shortcut == null)
            {
                return;
            }

            // An action takes precedence over the OSD; an entry with no action only shows its
            // status.
            if (!string.IsNullOrEmpty(shortcut.Action))
            {
                TriggerShortcutAction(shortcut.Action);
            }
            else
            {
                ShowOsdStatus(shortcut.Title, shortcut.Status, shortcut.Icon, true);
            }
        }

        private void StartResumeWatcher()
        {
            if (_resumeWatcherSubscribed)
            {
                return;
            }

            try
            {
                SystemEvents.PowerModeChanged += OnPowerModeChangedForKeyboardBacklight;
                // The flag is set only after the subscription succeeds, so a failed start can be
                // tried again.
                _resumeWatcherSubscribed = true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Resume watcher could not start");
            }
        }

        private void StopResumeWatcher()
        {
            if (_resumeWatcherSubscribed)
            {
                SystemEvents.PowerModeChanged -= OnPowerModeChangedForKeyboardBacklight;
                _resumeWatcherSubscribed = false;
            }
        }

        /// <summary>
        /// The level before suspend is restored at each KeyboardBacklightFirmwareResumeDelaysMs
        /// step after resume, because the firmware sets its own level a while after waking.
        /// </summary>
        private void OnPowerModeChangedForKeyboardBacklight(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend)
            {
                // A failed read stores -1, which turns off the restore on the next resume.
                _keyboardBacklightBeforeSuspend = TryReadKeyboardBacklightLevel(out int level) ? level : -1;
                return;
            }

            // Mode changes other than Resume, a resume with no known level, and a resume inside
            // the cooldown all do nothing.
            if (e.Mode != PowerModes.Resume || _keyboardBacklightBeforeSuspend < 0
                || (DateTime.UtcNow - _lastKeyboardBacklightResumeUtc).TotalMilliseconds < KeyboardBacklightFirmwareResumeCooldownMs)
            {
                return;
            }

            _lastKeyboardBacklightResumeUtc = DateTime.UtcNow;
            // Copied so that a later suspend, which rewrites the field, cannot change the level
            // these timers restore.
            int target = _keyboardBacklightBeforeSuspend;
            foreach (int delay in KeyboardBacklightFirmwareResumeDelaysMs)
            {
                // The constructor with only a callback passes the timer itself as state, which
                // lets each timer dispose itself. Change(delay, Infinite) makes it fire once; with
                // delays of 1000 and 4000 ms the level is checked twice.
                new System.Threading.Timer(state =>
                {
                    ((System.Threading.Timer)state)?.Dispose();
                    // The level is written only when it cannot be read or differs from the target,
                    // so a level the firmware left alone is not written again.
                    if (!TryReadKeyboardBacklightLevel(out int current) || current != target)
                    {
                        ApplyKeyboardBacklight(target);
                    }
                }).Change(delay, Timeout.Infinite);
            }
        }
    }
}
