/*
 * Runs the form's background and information work. Monitor samples are taken on a thread-pool
 * task, one at a time. Each sample merges EC, ThermalInfo, sensor-library, counter, MSR and GPU
 * readings into one JSON push and into a lock-guarded telemetry cache. Hotkeys arrive from the
 * keyboard, WMI events and EC codes and end in TriggerShortcutAction or ShowOsdStatus; time stamps
 * stop two of these paths from showing the same OSD. The display colour profile is reapplied by a
 * 2 s timer and on shell display or preference events. The remaining helpers turn WMI data into
 * label and value rows, write diagnostics and back up drivers, and the reader classes at the end
 * supply CPU clocks, power and temperature.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElneTix.Core;
using ElneTix.Services;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using static ElneTix.DriverUpdateService;

namespace ElneTix
{
    /// <summary>
    /// Background work (monitor push, sensors, hotkey OSD, display colour reapply) and the
    /// information, diagnostics and driver jobs.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Kept for the form's lifetime: the sensor reader opens its hardware once, and the MSR
        /// reader needs the previous sample to compute power.
        /// </summary>
        private readonly CpuSensorReader _hardwareSensors = new CpuSensorReader();
        private readonly CpuMsrPowerReader _cpuMsrPower = new CpuMsrPowerReader();
        /// <summary>
        /// Guards _monitoringTelemetry between the sampling task, which writes it, and
        /// GetCachedMonitoringTelemetry, which reads it.
        /// </summary>
        private readonly object _monitoringLock = new object();
        private readonly MonitoringTelemetry _monitoringTelemetry = new MonitoringTelemetry();
        private readonly IpfTelemetryReader _ipfTelemetryReader = new IpfTelemetryReader();
        /// <summary>
        /// Created on the first AMD check and reused after that.
        /// </summary>
        private PawnIoAmdSmuTelemetryReader _amdSmuReader;
        /// <summary>
        /// 0 when idle and 1 while a sample runs, switched with Interlocked so that only one sample
        /// runs at a time.
        /// </summary>
        private int _monitorSampleInFlight;
        private System.Threading.Timer _displayColorReapplyTimer;
        private bool _shellGammaResetWatcherStarted;
        /// <summary>
        /// Stamped on each lock-key press; QueueLockKeyOsdCheck compares it to detect a newer
        /// press.
        /// </summary>
        private DateTime _lastKeyboardLockOsdUtc = DateTime.MinValue;
        /// <summary>
        /// Time of the last hotkey WMI event that matched; keyboard OSDs are suppressed for 800 ms
        /// after it.
        /// </summary>
        private DateTime _lastMsiCenterOsdEventUtc = DateTime.MinValue;
        /// <summary>
        /// The OSD window and its hide timer are created together on the UI thread and reused for
        /// every OSD.
        /// </summary>
        private Form _osdWindow;
        private System.Windows.Forms.Timer _osdHideTimer;

        /// <summary>
        /// One sample off the UI thread: EC and ThermalInfo temperatures and fans, CPU frequency
        /// and power, GPU telemetry (skipped in the tray), pushed to the page as one message.
        /// </summary>
        private void QueueMonitorSample(bool tray)
        {
            // A call made while a sample is still running is dropped rather than queued, so slow
            // sensor reads never stack up tasks.
            if (Interlocked.CompareExchange(ref _monitorSampleInFlight, 1, 0) != 0)
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    PostMessage(BuildMonitorPushMessage(tray));
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Monitor sample failed");
                }
                finally
                {
                    // Reset in finally, so a failed sample does not block all later ones.
                    Interlocked.Exchange(ref _monitorSampleInFlight, 0);
                }
            });
        }

        /// <summary>Samples every source once, updates the telemetry cache and returns the push JSON.</summary>
        internal string BuildMonitorPushMessage(bool tray)
        {
            // With no parser the snapshot is null and every EC-derived value falls back to the
            // other sources.
            var snapshot = _parser?.GetMonitoringSnapshot();
            var thermalInfo = _thermalInfoReader.GetSnapshot();
            var cpuSensors = _hardwareSensors.Read();
            var ipf = _ipfTelemetryReader.Read();
            // Both resolvers store their per-source readings in _last… fields, which the source
            // labels below read, so they must run before the lock.
            double? cpuFrequency = ResolveCpuFrequencyGhz(cpuSensors, ipf);
            double? cpuPower = ResolveCpuPowerWatts(cpuSensors, ipf);
            // In the tray the GPU is not read; gpu stays null, and the cached GPU timestamps below
            // keep their old values.
            GpuTelemetry gpu = tray ? null : _gpuOverclock.GetTelemetry(0);
            int cpuFanRpm = SelectFanRpmValue(snapshot?.CpuFanRpm ?? 0, thermalInfo?.CpuFanRpm);
            int gpuFanRpm = SelectFanRpmValue(snapshot?.GpuFanRpm ?? 0, thermalInfo?.GpuFanRpm);
            var fans = new
            {
                cpuFanRpm,
                gpuFanRpm,
                cpuFanPercent = ResolveFanPercent(thermalInfo?.CpuFanPercent, snapshot?.CpuFanSpeedPercent, cpuFanRpm, _cpuFanRpmRef, out _lastCpuFanPercentSource),
                gpuFanPercent = ResolveFanPercent(thermalInfo?.GpuFanPercent, snapshot?.GpuFanSpeedPercent, gpuFanRpm, _gpuFanRpmRef, out _lastGpuFanPercentSource)
            };
            // Only the cache update is locked, so a reader never sees CPU and GPU fields from
            // different samples.
            lock (_monitoringLock)
            {
                var now = DateTime.UtcNow;
                _monitoringTelemetry.CpuFrequencyGhz = cpuFrequency;
                // The label follows whichever per-source reading has a value: the sensor library,
                // then IPF. When only a frequency exists, without either of those readings, the
                // label is PerformanceCounter.
                _monitoringTelemetry.CpuFrequencySource = _lastSensorCpuFrequencyGhz.HasValue ? "LibreHardwareMonitor" : _lastIpfCpuFrequencyGhz.HasValue ? "IPF" : cpuFrequency.HasValue ? "PerformanceCounter" : null;
                _monitoringTelemetry.CpuFrequencyUpdatedUtc = now;
                _monitoringTelemetry.CpuPowerWatts = cpuPower;
                _monitoringTelemetry.CpuPowerSource = _lastCpuPowerSource;
                _monitoringTelemetry.CpuPowerUpdatedUtc = now;
                _monitoringTelemetry.GpuFrequencyGhz = MhzToGhz(gpu?.coreClock);
                _monitoringTelemetry.GpuFrequencySource = gpu?.coreClock != null ? "NVIDIA driver" : null;
                // Without a GPU reading the old timestamp is kept, so the cache records when the
                // GPU was last actually read.
                _monitoringTelemetry.GpuFrequencyUpdatedUtc = gpu == null ? _monitoringTelemetry.GpuFrequencyUpdatedUtc : now;
                _monitoringTelemetry.GpuPowerWatts = gpu?.powerDraw;
                _monitoringTelemetry.GpuPowerSource = gpu?.powerSource;
                _monitoringTelemetry.GpuPowerUpdatedUtc = gpu == null ? _monitoringTelemetry.GpuPowerUpdatedUtc : now;
                _monitoringTelemetry.IpfTelemetry = ipf;
            }

            var push = new
            {
                type = "monitor",
                view = _dashboardMonitorView,
                cpuTemp = thermalInfo?.CpuTemperature ?? (snapshot != null && snapshot.CpuTemp > 0 ? snapshot.CpuTemp : (int?)null),
                gpuTemp = thermalInfo?.GpuTemperature ?? (snapshot != null && snapshot.GpuTemp > 0 ? snapshot.GpuTemp : (int?)null),
                fans.cpuFanRpm,
                fans.gpuFanRpm,
                fans.cpuFanPercent,
                fans.gpuFanPercent,
                cpuFrequencyGhz = cpuFrequency,
                cpuPowerWatts = cpuPower,
                gpuFrequencyGhz = MhzToGhz(gpu?.coreClock),
                gpuPowerWatts = gpu?.powerDraw,
                gpuUsage = gpu?.usage,
                ecConnected = _ec != null && _ec.IsConnected
            };
            WriteTelemetryDiagnostics(cpuSensors, thermalInfo, gpu, ipf, cpuFrequency, cpuPower, gpu?.powerDraw);
            WriteMonitorPushDiagnostics(snapshot, cpuSensors, thermalInfo, gpu, ipf, cpuPower, gpu?.powerDraw, fans);
            WriteFanDiagnostics(snapshot, thermalInfo, gpu, fans.cpuFanPercent, fans.gpuFanPercent);
            // MonitorPushJsonOptions decides property naming and null handling in the pushed JSON.
            return JsonSerializer.Serialize(push, MonitorPushJsonOptions);
        }

        /// <summary>
        /// ThermalInfo's fan percent, then the EC's unless it is suspiciously low for the RPM, then
        /// the RPM against the calibrated full-speed reference.
        /// </summary>
        private static double? ResolveFanPercent(int? thermalInfoPercent, int? ecPercent, int rpm, double? rpmRef, out string source)
        {
            // ThermalInfo's value, normalised, comes first.
            int? thermalInfo = NormalizePlatformFanPercent(thermalInfoPercent);
            // The low-value check runs on the raw EC percent against the RPM before normalising;
            // an EC reading judged too low is dropped.
            int? ec = ecPercent.HasValue && !IsSuspiciousLowFanPercent(ecPercent.Value, rpm) ? NormalizePlatformFanPercent(ecPercent) : null;
            // Example: ThermalInfo null and an EC reading that is too low leave only the RPM
            // estimate, and source becomes RpmRef; if that is null too, both percent and source
            // are null.
            double? percent = thermalInfo ?? ec ?? EstimateFanPercentFromRpmRef(rpm, rpmRef);
            source = thermalInfo.HasValue ? "ThermalInfo" : ec.HasValue ? "EC" : percent.HasValue ? "RpmRef" : null;
            return percent;
        }

        /// <summary>Package power: the sensor library, then IPF, then the MSR energy counter, then WMI.</summary>
        private double? ResolveCpuPowerWatts(CpuSensorSnapshot cpuSensors, IpfTelemetrySnapshot ipf)
        {
            // All three sources are read each time, even when the first succeeds. The MSR reader's
            // power is the energy used since its previous call, so reading it every sample keeps
            // that interval one sample long.
            _lastLibreCpuPowerWatts = cpuSensors?.PackagePowerWatts;
            _lastIpfCpuPowerWatts = ipf?.IaPowerWatts;
            _lastMsrCpuPowerWatts = _cpuMsrPower.ReadPackagePowerWatts();
            // The sensor's own label is used as the source when it has one; otherwise the library
            // name is.
            if (_lastLibreCpuPowerWatts.HasValue) { _lastCpuPowerSource = FirstNonEmpty(cpuSensors.PackagePowerSource, "LibreHardwareMonitor"); return _lastLibreCpuPowerWatts; }
            if (_lastIpfCpuPowerWatts.HasValue) { _lastCpuPowerSource = FirstNonEmpty(ipf.IaPowerSource, "IPF"); return _lastIpfCpuPowerWatts; }
            if (_lastMsrCpuPowerWatts.HasValue) { _lastCpuPowerSource = _cpuMsrPower.LastSource; return _lastMsrCpuPowerWatts; }
            // WMI is queried only when the other three sources gave nothing.
            double? wmi = GetCpuPowerFromWmi();
            _lastCpuPowerSource = wmi.HasValue ? _lastWmiCpuPowerSource : null;
            return wmi;
        }

        private MonitoringTelemetry GetCachedMonitoringTelemetry()
        {
            // The clone is taken under the lock, so it is never read while a sample is halfway
            // through writing the cache.
            lock (_monitoringLock)
            {
                return _monitoringTelemetry.Clone();
            }
        }

        private AmdSmuTelemetrySnapshot ResolveAmdSmuTelemetrySnapshot()
        {
            // Non-AMD platforms get null and never create the SMU reader.
            if (!IsAmdProcessorPlatform())
            {
                return null;
            }

            _amdSmuReader = _amdSmuReader ?? new PawnIoAmdSmuTelemetryReader();
            return _amdSmuReader.GetSnapshot();
        }

        /// <summary>The debug.flag file in %LOCALAPPDATA%\ElneTix turns diagnostics files on; checked every 5 s.</summary>
        private static bool IsDiagnosticsEnabled()
        {
            // The file system is checked at most once every 5 s, and the cached answer is returned
            // in between. Creating or deleting debug.flag therefore takes effect within about 5 s.
            if ((DateTime.UtcNow - _diagnosticsFlagCheckedUtc).TotalSeconds >= 5)
            {
                _diagnosticsFlagEnabled = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElneTix", "debug.flag"));
                _diagnosticsFlagCheckedUtc = DateTime.UtcNow;
            }

            return _diagnosticsFlagEnabled;
        }

        private static double? MhzToGhz(double? mhz)
        {
            // 2437 MHz gives 2.44 GHz; null, zero and negative values give null.
            return mhz.HasValue && mhz.Value > 0 ? Math.Round(mhz.Value / 1000.0, 2) : (double?)null;
        }

        private static ExtendedSensorLayoutInfo BuildExtendedSensorLayoutInfo()
        {
            // The model is trimmed and upper-cased because the map compares keys ordinally, and
            // file entries are stored upper-case.
            string model = (GetSystemModel() ?? string.Empty).Trim().ToUpperInvariant();
            bool known = ExtendedSensorFanCountLookup.Value.TryGetValue(model, out int fans);
            // Unknown models get two fans, with the source set to "default".
            return new ExtendedSensorLayoutInfo { Model = model, FanCount = known ? fans : 2, Source = known ? "fan-count-map" : "default" };
        }

        /// <summary>The built-in model table, with FanModelMap.txt ("model:fanCount" lines) beside the exe on top.</summary>
        private static Dictionary<string, int> LoadExtendedSensorFanCountMap()
        {
            // The copy uses an ordinal comparer, so lookups are case-sensitive.
            var map = new Dictionary<string, int>(ExtendedSensorFanCountMap, StringComparer.Ordinal);
            // The exe folder is searched first, then Lib\NBFoundation, then Lib; the break below
            // means only the first file found is read.
            foreach (var folder in new[] { string.Empty, @"Lib\NBFoundation", "Lib" })
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder, "FanModelMap.txt");
                if (!File.Exists(path))
                {
                    continue;
                }

                foreach (var line in File.ReadAllLines(path))
                {
                    var parts = line.Split(':');
                    // Lines without exactly one colon, or with a count that is not an integer, are
                    // skipped; "ab12 : 3" stores AB12 with 3 fans.
                    if (parts.Length == 2 && int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
                    {
                        // File entries replace built-in entries with the same model.
                        map[parts[0].Trim().ToUpperInvariant()] = count;
                    }
                }

                break;
            }

            return map;
        }

        private static MsiCenterOsdEventDescriptor MsiCenterOsdEvent(string key, MsiCenterOsdWmiEventCode code, string englishName, string chineseName)
        {
            // Only descriptors made by this overload carry a Code, and
            // TrackMsiCenterOsdEventFromWmi matches only those; the string overload below leaves
            // Code null.
            return new MsiCenterOsdEventDescriptor { Key = key, Code = code, Source = "MSI_Event", EnglishName = englishName, ChineseName = chineseName };
        }

        private static MsiCenterOsdEventDescriptor MsiCenterOsdEvent(string key, string source, string englishName, string chineseName)
        {
            return new MsiCenterOsdEventDescriptor { Key = key, Source = source, EnglishName = englishName, ChineseName = chineseName };
        }

        private static MsiCenterLegacyOsdCommandDescriptor MsiCenterLegacyCommand(string code, string name)
        {
            return new MsiCenterLegacyOsdCommandDescriptor { Code = code, Name = name };
        }

        private static OfficialShortcutOsdDescriptor OfficialShortcut(string id, string title, string status, string icon, string action, bool fallbackLevelHit, int[] codes, params string[] hints)
        {
            // Codes[0] is the hotkey code matched against EC and WMI values; any later entries are
            // Keys values, which the keyboard fallback uses only when fallbackLevelHit is set.
            return new OfficialShortcutOsdDescriptor { Id = id, Title = title, Status = status, Icon = icon, Action = action, FallbackLevelHit = fallbackLevelHit, Codes = codes, Hints = hints };
        }

        /// <summary>A small top-most window at the bottom of the screen that hides after 1.5 s.</summary>
        private void ShowOsdStatus(string title, string value, string icon, bool on)
        {
            // Every call is run on the UI thread, so the timer and background paths can call this
            // directly.
            RunOnUiThread(() =>
            {
                // The window is rebuilt, along with a new hide timer, if it was closed.
                if (_osdWindow == null || _osdWindow.IsDisposed)
                {
                    _osdWindow = new OsdForm
                    {
                        FormBorderStyle = FormBorderStyle.None,
                        ShowInTaskbar = false,
                        StartPosition = FormStartPosition.Manual,
                        Size = new Size(280, 72),
                        BackColor = Color.FromArgb(32, 32, 32),
                        ForeColor = Color.White
                    };
                    _osdWindow.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(FontFamily.GenericSansSerif, 12f) });
                    _osdHideTimer = new System.Windows.Forms.Timer { Interval = 1500 };
                    _osdHideTimer.Tick += (sender, e) => { _osdHideTimer.Stop(); _osdWindow.Hide(); };
                }

                // Controls[0] is the label added when the window was created.
                _osdWindow.Controls[0].Text = title + Environment.NewLine + value;
                _osdWindow.Controls[0].ForeColor = on ? Color.FromArgb(120, 220, 120) : Color.White;
                var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
                // Centred horizontally and 80 px above the bottom of the working area. A 1920×1040
                // area at 0,0 gives x = (1920 − 280) / 2 = 820 and y = 1040 − 72 − 80 = 888.
                _osdWindow.Location = new Point(area.Left + (area.Width - _osdWindow.Width) / 2, area.Bottom - _osdWindow.Height - 80);
                _osdWindow.Show();
                // Restarting the timer on each call keeps the window up for 1.5 s after the latest
                // OSD, so quick presses simply replace the text.
                _osdHideTimer.Stop();
                _osdHideTimer.Start();
            });
        }

        /// <summary>The OSD window: top-most, and shown without taking the focus from the window in front.</summary>
        private sealed class OsdForm : Form
        {
            protected override bool ShowWithoutActivation => true;

            protected override CreateParams CreateParams
            {
                get
                {
                    var createParams = base.CreateParams;
                    // WS_EX_TOPMOST | WS_EX_NOACTIVATE
                    createParams.ExStyle |= 0x00000008 | 0x08000000;
                    return createParams;
                }
            }
        }

        /// <summary>
        /// Reads the lock state and shows it after each retry delay, so the OSD ends on the state
        /// Windows settled on; a later lock key press takes over.
        /// </summary>
        private void QueueLockKeyOsdCheck(Keys key)
        {
            // The stamp must already hold this press, so TrackMsiCenterKeyboardLockOsdEvent has to
            // run before this call; otherwise the task stops at its first check.
            DateTime pressedUtc = _lastKeyboardLockOsdUtc;
            Task.Run(() =>
            {
                foreach (int delay in LockKeyOsdRetryDelaysMs)
                {
                    // The delays are slept one after another, so delays of 50 and 150 ms read the
                    // state at about 50 and 200 ms.
                    Thread.Sleep(delay);
                    // A newer press has changed the stamp, so this older task stops and leaves the
                    // OSD to the newer one.
                    if (_lastKeyboardLockOsdUtc != pressedUtc)
                    {
                        return;
                    }

                    bool on = Control.IsKeyLocked(key);
                    ShowOsdStatus(key == Keys.Capital ? "Caps Lock" : "Num Lock", on ? "开启" : "关闭", "lock", on);
                }
            });
        }

        private void TrackMsiCenterKeyboardLockOsdEvent(Keys key)
        {
            if (key == Keys.Capital || key == Keys.NumLock || key == Keys.Scroll)
            {
                _lastKeyboardLockOsdUtc = DateTime.UtcNow;
            }
        }

        /// <summary>Shortcut keys Windows reports itself show their OSD here, unless an MSI event just did.</summary>
        private void TryShowOfficialShortcutOsdFromKeyboard(Keys key, bool keyDown)
        {
            // Only key-down counts, and nothing is shown within 800 ms of a matched WMI event, so
            // one press does not show two OSDs.
            if (!keyDown || (DateTime.UtcNow - _lastMsiCenterOsdEventUtc).TotalMilliseconds < 800)
            {
                return;
            }

            // Only entries marked FallbackLevelHit that list key codes after the hotkey code take
            // part, and the first match wins.
            var shortcut = OfficialShortcutOsdShortcuts.FirstOrDefault(item => item.FallbackLevelHit && item.Codes.Length > 1 && item.Codes.Skip(1).Contains((int)key));
            if (shortcut != null)
            {
                ShowOsdStatus(shortcut.Title, shortcut.Status, shortcut.Icon, true);
            }
        }

        /// <summary>Remembers which MSI Center OSD event the WMI event carries.</summary>
        private void TrackMsiCenterOsdEventFromWmi(ManagementBaseObject newEvent)
        {
            if (newEvent == null)
            {
                return;
            }

            // Every numeric value in the event is collected, and a descriptor matches when its
            // code is among them.
            var codes = ExtractWmiNumericValues(newEvent);
            var descriptor = MsiCenterOsdEventDescriptors.FirstOrDefault(item => item.Code.HasValue && codes.Contains((int)item.Code.Value));
            if (descriptor != null)
            {
                // Only the time stamp is recorded and nothing is shown; the keyboard path reads
                // the stamp to stay quiet.
                _lastMsiCenterOsdEventUtc = DateTime.UtcNow;
                WriteShortcutDiagnostics("MSI Center OSD event: " + descriptor.Key);
            }
        }

        /// <summary>
        /// Matches the event's codes against the official shortcuts, shows their OSD and runs their
        /// action: touchpad toggle, Cooler Boost, scenario cycle.
        /// </summary>
        private void TryHandleOfficialShortcutOsdFromMsiHotkeyEvent(ManagementBaseObject newEvent)
        {
            // Events of the catch-all WMIEvent query count only by the marker check.
            if (!IsTrustedMsiHotkeyEvent(GetWmiEventClassName(newEvent), BuildWmiEventDescriptor(newEvent)))
            {
                return;
            }

            // The touchpad is checked before the table lookup and does not set the stamp.
            if (IsMsiTouchpadHotkeyEvent(newEvent))
            {
                TriggerShortcutAction("touchpad");
                return;
            }

            var codes = ExtractWmiNumericValues(newEvent);
            var shortcut = OfficialShortcutOsdShortcuts.FirstOrDefault(item => item.Codes.Length > 0 && codes.Contains(item.Codes[0]));
            if (shortcut == null)
            {
                return;
            }

            // Stamped before the action runs, so the keyboard fallback is also suppressed for
            // entries that only run an action.
            _lastMsiCenterOsdEventUtc = DateTime.UtcNow;
            if (!string.IsNullOrEmpty(shortcut.Action))
            {
                TriggerShortcutAction(shortcut.Action);
            }
            else if (!MsiCenterOsdObserveOnly || shortcut.FallbackLevelHit)
            {
                ShowOsdStatus(shortcut.Title, shortcut.Status, shortcut.Icon, true);
            }
        }

        /// <summary>An event counts when its class was registered from the candidate list, or its text holds a known marker.</summary>
        private bool IsTrustedMsiHotkeyEvent(string eventClass, string descriptor)
        {
            return _trustedMsiHotkeyEventClasses.Contains(eventClass) || ContainsAny(descriptor, MsiHotkeyEventMarkers);
        }

        private void TriggerShortcutAction(string action)
        {
            switch (action)
            {
                case "touchpad":
                    // The touchpad is turned on only when the state read is exactly false; any
                    // other result turns it off.
                    SetTouchpadEnabled(ReadTouchpadEnabled() == false, false);
                    break;
                case "keyboardBacklightFirmware":
                    // The firmware steps the level itself; the lighting controller learns it was changed outside.
                    _keyboardLighting.MarkExternalBrightnessChanged();
                    // The level text appears only when the read succeeds; otherwise a generic
                    // switched text is shown.
                    bool levelRead = TryReadKeyboardBacklightLevel(out int level);
                    ShowOsdStatus("键盘亮度", levelRead ? level + " 档" : "已切换", "backlight", level > 0);
                    break;
                case "fanMode":
                    // A new controller reads the current full-blast state on each press, and the
                    // opposite state is set.
                    var current = new MsiCoolerBoostController(_dataCommands, () => _ec).GetFullBlast();
                    SetFullBlastState(!current, "shortcut");
                    break;
                case "scenarioMode":
                    string last = _lastScenarioProfile?.lastProfileId ?? ScenarioProfileCycle[0];
                    // An id missing from the cycle gives -1, so (−1 + 1) % n selects the first
                    // profile. With three profiles, index 2 wraps to 0.
                    int index = Array.IndexOf(ScenarioProfileCycle, last);
                    string next = ScenarioProfileCycle[(index + 1) % ScenarioProfileCycle.Length];
                    ApplyProfile(next);
                    ShowOsdStatus("情景模式", GetScenarioProfileName(next), "status", true);
                    break;
                default:
                    // Actions with no case here are only written to the shortcut diagnostics.
                    WriteShortcutDiagnostics("Shortcut action without handler: " + action);
                    break;
            }
        }

        private void ReapplyDisplayColorProfileGuarded(bool force)
        {
            try
            {
                _displayColorProfile.ReapplyConfiguredModeForGuard(force);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Display colour profile reapply failed");
            }
        }

        private void StartDisplayColorProfileReapplyTimer()
        {
            // Created once and reused. The periodic reapply passes force false; the shell events
            // below pass true.
            _displayColorReapplyTimer = _displayColorReapplyTimer ?? new System.Threading.Timer(_ => ReapplyDisplayColorProfileGuarded(false), null, 2000, 2000);
        }

        /// <summary>Display changes and theme or night-light changes reset the ramp; reapply then.</summary>
        private void StartShellGammaResetWatcher()
        {
            if (_shellGammaResetWatcherStarted)
            {
                return;
            }

            // The flag is set before subscribing, so a failed subscription is not retried;
            // removing the handlers later is still harmless.
            _shellGammaResetWatcherStarted = true;
            try
            {
                SystemEvents.DisplaySettingsChanged += OnShellGammaReset;
                SystemEvents.UserPreferenceChanged += OnShellGammaReset;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Shell gamma reset watcher could not start");
            }
        }

        private void OnShellGammaReset(object sender, EventArgs e)
        {
            ReapplyDisplayColorProfileGuarded(true);
        }

        private void StopDisplayColorProfileReapply()
        {
            // SystemEvents is static and holds its handlers, so they are removed here to release
            // the form as well as stop the reapply.
            _displayColorReapplyTimer?.Dispose();
            _displayColorReapplyTimer = null;
            if (_shellGammaResetWatcherStarted)
            {
                SystemEvents.DisplaySettingsChanged -= OnShellGammaReset;
                SystemEvents.UserPreferenceChanged -= OnShellGammaReset;
                _shellGammaResetWatcherStarted = false;
            }
        }

        private static object Row(string label, string value)
        {
            // A null or empty value shows the placeholder text instead of a blank cell.
            return new { label, value = FirstNonEmpty(value, "未知") };
        }

        private static string FormatOsInfo(ManagementObject os)
        {
            // When caption, architecture and version are all empty, the .NET OS version string is
            // used.
            return FirstNonEmpty(JoinNonEmpty(" ", WmiString(os, "Caption"), WmiString(os, "OSArchitecture"), WmiString(os, "Version")), Environment.OSVersion.VersionString);
        }

        private static string FormatCores(ManagementObject cpu)
        {
            long cores = WmiLong(cpu, "NumberOfCores");
            long threads = WmiLong(cpu, "NumberOfLogicalProcessors");
            // Threads are never shown below cores: 8 cores and 16 threads give "8 核 / 16 线程". With
            // no core count, only Environment.ProcessorCount threads are shown.
            return cores > 0 ? cores + " 核 / " + Math.Max(threads, cores) + " 线程" : Environment.ProcessorCount + " 线程";
        }

        private static string FormatMhz(long mhz)
        {
            // 2600 gives "2.60 GHz".
            return mhz > 0 ? (mhz / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " GHz" : "未知";
        }

        private static string FormatBytes(long bytes)
        {
            if (bytes <= 0)
            {
                return "未知";
            }

            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = bytes;
            int unit = 0;
            // Divides by 1024 until the value is below 1024 or the unit reaches TB. For example,
            // 1536 gives 1.5 KB and 17,179,869,184 gives 16 GB.
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }

            // Bytes and values of 100 or more show no decimals: 500,107,862,016 bytes is about
            // 465.76 GB and shows as "466 GB".
            return value.ToString(value >= 100 || unit == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + units[unit];
        }

        private static string BuildMemorySummary(ManagementObject computer)
        {
            long total = WmiLong(computer, "TotalPhysicalMemory");
            return total > 0 ? FormatBytes(total) : "未知";
        }

        private object[] BuildGpuRows()
        {
            // Ignored devices are dropped, and an empty list becomes a single not-detected row.
            return EnumerateGpuDevices().Where(device => !IsIgnoredGpuDevice(device))
                .Select(device => Row(FormatGpuDisplayName(device), JoinNonEmpty(" / ", device.AdapterRam > 0 ? FormatBytes(device.AdapterRam) : null, device.DriverVersion)))
                .DefaultIfEmpty(Row("显卡", "未检测到"))
                .ToArray();
        }

        private static object[] BuildDisplayRows()
        {
            return QueryWmi("SELECT Name, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController")
                .Where(item => WmiLong(item, "CurrentHorizontalResolution") > 0)
                .Select(item => Row(WmiString(item, "Name"), WmiLong(item, "CurrentHorizontalResolution") + " × " + WmiLong(item, "CurrentVerticalResolution") + " @ " + WmiLong(item, "CurrentRefreshRate") + " Hz"))
                .DefaultIfEmpty(Row("显示器", Screen.PrimaryScreen == null ? "未检测到" : Screen.PrimaryScreen.Bounds.Width + " × " + Screen.PrimaryScreen.Bounds.Height))
                .ToArray();
        }

        private static object[] BuildDiskRows()
        {
            return QueryWmi("SELECT Model, Size, InterfaceType FROM Win32_DiskDrive")
                .Select(item => Row(WmiString(item, "Model"), JoinNonEmpty(" / ", FormatBytes(WmiLong(item, "Size")), WmiString(item, "InterfaceType"))))
                .DefaultIfEmpty(Row("磁盘", "未检测到"))
                .ToArray();
        }

        private static object[] BuildNetworkRows()
        {
            return QueryWmi("SELECT Name, MACAddress, Speed FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE")
                .Select(item => Row(WmiString(item, "Name"), JoinNonEmpty(" / ", WmiString(item, "MACAddress"), WmiLong(item, "Speed") > 0 ? (WmiLong(item, "Speed") / 1000000) + " Mbps" : null)))
                .DefaultIfEmpty(Row("网卡", "未检测到"))
                .ToArray();
        }

        private static object[] BuildBatteryRows()
        {
            return QueryWmi("SELECT Name, DesignCapacity, FullChargeCapacity, EstimatedChargeRemaining FROM Win32_Battery")
                .Select(item => Row(FirstNonEmpty(WmiString(item, "Name"), "电池"), JoinNonEmpty(" / ",
                    WmiLong(item, "EstimatedChargeRemaining") > 0 ? WmiLong(item, "EstimatedChargeRemaining") + "%" : null,
                    WmiLong(item, "FullChargeCapacity") > 0 ? WmiLong(item, "FullChargeCapacity") + " mWh" : null)))
                .DefaultIfEmpty(Row("电池", "未检测到"))
                .ToArray();
        }

        private object BuildHardwareDebugDiagnostics()
        {
            var report = new HardwareChannelDiagnosticCollector().Collect(0, false);
            return new { success = true, report, text = HardwareChannelDiagnosticCollector.FormatReport(report) };
        }

        /// <summary>Writes the hardware channel and scenario reports to Documents\ElneTix\Diagnostics.</summary>
        private object GenerateDiagnosticReport()
        {
            try
            {
                // Personal is the Documents folder; a failure in either collector is returned as
                // success false instead of thrown.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ElneTix", "Diagnostics");
                Directory.CreateDirectory(folder);
                string hardware = new HardwareChannelDiagnosticCollector().WriteReport(folder, 0, false);
                string scenario = new ScenarioModeDiagnosticCollector().WriteReport(folder);
                return new { success = true, folder, files = new[] { hardware, scenario }, message = "诊断报告已生成。" };
            }
            catch (Exception ex)
            {
                return new { success = false, folder = (string)null, files = new string[0], message = "诊断报告生成失败：" + ex.Message };
            }
        }

        private object BuildDttTelemetryState()
        {
            var snapshot = _ipfTelemetryReader.Read();
            return new
            {
                available = snapshot.Status == "ok",
                snapshot.Status,
                snapshot.Error,
                snapshot.AverageCoreFrequencyGhz,
                snapshot.MinCoreFrequencyGhz,
                snapshot.MaxCoreFrequencyGhz,
                snapshot.CoreFrequencyCount,
                snapshot.CoreFrequencySource,
                snapshot.PackageTemperatureC,
                snapshot.PackageTemperatureSource,
                updatedUtc = snapshot.UpdatedUtc
            };
        }

        private object BuildMsiSupportTarget()
        {
            string model = GetSystemModel();
            string query = NormalizeMsiSupportQuery(model);
            return new { model, query, supportUrl = BuildMsiSupportPageUrl(query), searchUrl = BuildMsiSupportSearchUrl(query) };
        }

        /// <summary>pnputil /export-driver * into Documents\ElneTix\DriverBackup\yyyyMMdd_HHmmss.</summary>
        private object BackupInstalledDrivers()
        {
            // Local time to the second, so each backup goes to a new folder.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ElneTix", "DriverBackup", DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                return new { success = false, folder, message = "无法创建备份目录：" + ex.Message };
            }

            int exitCode = RunHiddenProcess("pnputil.exe", "/export-driver * \"" + folder + "\"", 600000);
            // Only exit code 0 counts as success; any other code is put into the message.
            return new { success = exitCode == 0, folder, message = exitCode == 0 ? "驱动已备份到 " + folder : "驱动备份失败（pnputil 退出码 " + exitCode + "）。" };
        }

        private object OpenWindowsUpdateSettings()
        {
            try
            {
                // Shell execution is needed to open an ms-settings: URI.
                Process.Start(new ProcessStartInfo { FileName = "ms-settings:windowsupdate", UseShellExecute = true });
                return new { success = true };
            }
            catch (Exception ex)
            {
                return new { success = false, message = ex.Message };
            }
        }

        private bool OpenDriverBackupFolder(string folder)
        {
            return OpenPackageFolder(folder);
        }
    }

    /// <summary>CPU clock and package power through the hardware-sensor library.</summary>
    internal sealed class CpuSensorReader
    {
        private Computer _computer;

        public string LastStatus { get; private set; } = "not started";
        public string LastError { get; private set; } = string.Empty;

        public CpuSensorSnapshot Read()
        {
            try
            {
                // The Computer is opened once and kept open; each Read only refreshes it.
                if (_computer == null)
                {
                    _computer = new Computer { IsCpuEnabled = true };
                    _computer.Open();
                }

                var cpu = _computer.Hardware.FirstOrDefault(item => item.HardwareType == HardwareType.Cpu);
                if (cpu == null)
                {
                    LastStatus = "no cpu sensor";
                    return new CpuSensorSnapshot();
                }

                cpu.Update();
                // Only positive clock sensors named Core… are averaged. Clocks of 4200, 4000 and
                // 3800 MHz give 4.00 GHz.
                var clocks = cpu.Sensors.Where(sensor => sensor.SensorType == SensorType.Clock && sensor.Value > 0 && sensor.Name.StartsWith("Core", StringComparison.OrdinalIgnoreCase)).ToList();
                // The first positive power sensor with Package in its name is used, and its name
                // becomes part of the source label.
                var package = cpu.Sensors.FirstOrDefault(sensor => sensor.SensorType == SensorType.Power && sensor.Name.IndexOf("Package", StringComparison.OrdinalIgnoreCase) >= 0 && sensor.Value > 0);
                LastStatus = "ok";
                LastError = string.Empty;
                return new CpuSensorSnapshot
                {
                    FrequencyGhz = clocks.Count > 0 ? Math.Round(clocks.Average(sensor => sensor.Value.Value) / 1000.0, 2) : (double?)null,
                    PackagePowerWatts = package?.Value,
                    PackagePowerHardware = cpu.Name,
                    PackagePowerSource = package == null ? null : "LibreHardwareMonitor " + package.Name
                };
            }
            catch (Exception ex)
            {
                LastStatus = "error";
                LastError = ex.Message;
                // Any failure returns an empty snapshot, so callers see no values rather than an
                // exception.
                return new CpuSensorSnapshot();
            }
        }
    }

    /// <summary>
    /// Package power from the RAPL energy counter (MSR 0x611, units in MSR 0x606) read twice
    /// through WinRing0.
    /// </summary>
    internal sealed class CpuMsrPowerReader
    {
        private const uint MsrRaplPowerUnit = 0x606;
        private const uint MsrPackageEnergyStatus = 0x611;
        private bool _initialized;
        private double _energyUnitJoules;
        private uint _lastEnergy;
        private long _lastTimestamp;

        public string LastStatus { get; private set; } = "not started";
        public string LastSource { get; private set; } = "MSR 0x611";
        public string LastError { get; private set; } = string.Empty;

        public double? ReadPackagePowerWatts()
        {
            try
            {
                if (!_initialized)
                {
                    // Failed initialisation leaves _initialized false, so it is tried again on the
                    // next call.
                    if (!WinRing0.InitializeOls() || !WinRing0.Rdmsr(MsrRaplPowerUnit, out uint unit, out _))
                    {
                        LastStatus = "unavailable";
                        LastError = "WinRing0 " + WinRing0.GetStatusString(WinRing0.GetDllStatus());
                        return null;
                    }

                    // Bits 8–12 of the unit register give an exponent e, and one counter step is
                    // 1/2^e J; e = 14 gives 1/16384 J.
                    _energyUnitJoules = 1.0 / Math.Pow(2, (unit >> 8) & 0x1F);
                    _initialized = true;
                }

                if (!WinRing0.Rdmsr(MsrPackageEnergyStatus, out uint energy, out _))
                {
                    LastStatus = "read failed";
                    return null;
                }

                long now = Stopwatch.GetTimestamp();
                double? watts = null;
                // The first successful read only stores a baseline and returns null; power needs
                // two samples.
                if (_lastTimestamp > 0)
                {
                    double seconds = (now - _lastTimestamp) / (double)Stopwatch.Frequency;
                    // The counter is 32-bit, so unchecked subtraction survives a wrap:
                    // 4,294,967,000 followed by 200 gives 496.
                    uint delta = unchecked(energy - _lastEnergy);
                    // 1,638,400 steps at 1/16384 J over 1 s gives 100 W.
                    watts = seconds > 0 ? Math.Round(delta * _energyUnitJoules / seconds, 1) : (double?)null;
                }

                // Failed reads return before this point, so the next successful read measures
                // across the gap.
                _lastEnergy = energy;
                _lastTimestamp = now;
                LastStatus = "ok";
                return watts;
            }
            catch (Exception ex)
            {
                LastStatus = "unavailable";
                LastError = ex.Message;
                return null;
            }
        }
    }

    /// <summary>
    /// Per-core clocks (Processor Information counters) and the ACPI thermal zone, the readings the
    /// Intel DTT/IPF view shows.
    /// </summary>
    internal sealed class IpfTelemetryReader
    {
        public IpfTelemetrySnapshot Read()
        {
            var snapshot = new IpfTelemetrySnapshot { UpdatedUtc = DateTime.UtcNow, Status = "unavailable" };
            try
            {
                var frequencies = QueryWmi("SELECT Name, ActualFrequency FROM Win32_PerfFormattedData_Counters_ProcessorInformation")
                    .Where(item => WmiString(item, "Name").IndexOf("_Total", StringComparison.OrdinalIgnoreCase) < 0)
                    .Select(item => Convert.ToDouble(item["ActualFrequency"] ?? 0, CultureInfo.InvariantCulture))
                    .Where(value => value > 0)
                    .ToList();
                if (frequencies.Count > 0)
                {
                    snapshot.AverageCoreFrequencyGhz = Math.Round(frequencies.Average() / 1000.0, 2);
                    snapshot.MinCoreFrequencyGhz = Math.Round(frequencies.Min() / 1000.0, 2);
                    snapshot.MaxCoreFrequencyGhz = Math.Round(frequencies.Max() / 1000.0, 2);
                    snapshot.CoreFrequencyCount = frequencies.Count;
                    snapshot.CoreFrequencySource = "ProcessorInformation.ActualFrequency";
                    snapshot.Status = "ok";
                }

                using (var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
                {
                    foreach (ManagementObject zone in searcher.Get())
                    {
                        // The zone reports tenths of a kelvin, so 3232 gives about 50.05 °C before
                        // rounding to one decimal; only the first zone is used.
                        double kelvinTenths = Convert.ToDouble(zone["CurrentTemperature"], CultureInfo.InvariantCulture);
                        snapshot.PackageTemperatureC = Math.Round(kelvinTenths / 10.0 - 273.15, 1);
                        snapshot.PackageTemperatureSource = "MSAcpi_ThermalZoneTemperature";
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception keeps whatever was already filled in, so the status can stay "ok"
                // with an error set when only the thermal query fails.
                snapshot.Error = ex.Message;
            }

            return snapshot;
        }
    }
}
