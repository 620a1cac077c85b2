/*
 * Gathers a diagnostic snapshot of the scenario-mode state (shift mode, silence mode and
 * full-blast cooling), optionally writes a requested profile, then reads the state back and
 * compares it with the target. Collect creates an EC interface from the factory and stores it in
 * _activeEc. The cooler-boost controller reads that field through a closure, so both it and the
 * direct EC calls use the same connection for one run. Every read and write is timed and appended
 * to the report as a step. Exceptions raised after the report is built are recorded in it rather
 * than thrown, and the EC is disposed and cleared in finally. WriteReport runs Collect and saves
 * FormatReport's text to a timestamped UTF-8 file without a BOM.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Text;
using ElneTix.Services;

namespace ElneTix.Core
{
    public sealed class ScenarioModeDiagnosticCollector
    {
        private readonly Func<IEcInterface> _ecFactory;
        private readonly MsiScenarioModeController _scenarioController;
        private readonly MsiCoolerBoostController _coolerBoostController;
        /// <summary>
        /// Assigned at the start of each Collect and reset to null in its finally block. The
        /// cooler-boost controller's lambda reads this field at call time, so it uses the current
        /// run's EC, and sees null outside Collect.
        /// </summary>
        private IEcInterface _activeEc;

        /// <summary>
        /// Default wiring uses the port-I/O EC interface and a fresh WMI ACPI data-command
        /// controller.
        /// </summary>
        public ScenarioModeDiagnosticCollector()
            : this(() => new EcIoInterface(), new MsiWmiAcpiDataCommandController())
        {
        }

        /// <summary>
        /// Both controllers share the same dataCommands instance. The factory is kept rather than
        /// invoked here, so each Collect call gets a new EC interface.
        /// </summary>
        public ScenarioModeDiagnosticCollector(Func<IEcInterface> ecFactory, MsiWmiAcpiDataCommandController dataCommands)
        {
            _ecFactory = ecFactory;
            _scenarioController = new MsiScenarioModeController(dataCommands);
            // The lambda captures this rather than the field's current value. That matters because
            // _activeEc is null while the constructor runs.
            _coolerBoostController = new MsiCoolerBoostController(dataCommands, () => _activeEc);
        }

        /// <summary>
        /// A null or blank applyProfileId gives a read-only run. Any other value is
        /// alias-normalized, so "perf" becomes "default_performance".
        /// </summary>
        public ScenarioModeDiagnosticReport Collect(string applyProfileId = null)
        {
            var report = new ScenarioModeDiagnosticReport
            {
                generatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture),
                machineName = Environment.MachineName,
                osVersion = Environment.OSVersion.VersionString,
                systemModel = ReadWmiString("Win32_ComputerSystem", "Model"),
                systemManufacturer = ReadWmiString("Win32_ComputerSystem", "Manufacturer"),
                cpuName = ReadWmiString("Win32_Processor", "Name"),
                requestedProfileId = NormalizeProfileId(applyProfileId),
                steps = new List<ScenarioModeDiagnosticStep>()
            };

            try
            {
                _activeEc = _ecFactory();
                // Connect is attempted only when the factory returns an instance. A null EC leaves
                // ecConnectOk false, but the run continues and later steps fall back to the WMI
                // controllers.
                report.ecConnectOk = _activeEc?.Connect() == true;
                report.ecLastError = _activeEc?.LastError ?? string.Empty;
                AddStep(report, "connect-ec", report.ecConnectOk, report.ecLastError, 0);

                // The before state is read even when the connection failed; missing EC values then
                // show as -1.
                report.before = ReadState("before", report);

                if (!string.IsNullOrWhiteSpace(report.requestedProfileId))
                {
                    var before = report.before;
                    // ResolveTarget normalizes again, which has no effect on an already normalized
                    // id.
                    var target = ResolveTarget(report.requestedProfileId);
                    report.target = target;
                    if (target == null)
                    {
                        AddStep(report, "resolve-target", false, "Unknown profile: " + report.requestedProfileId, 0);
                    }
                    else
                    {
                        // For example, "performance" resolves to shift 0xC4 and logs
                        // "targetShift=0xC4".
                        AddStep(report, "resolve-target", true, "targetShift=0x" + target.shiftMode.ToString("X2", CultureInfo.InvariantCulture), 0);

                        // Silence is applied before the shift mode. A silence failure does not
                        // stop the shift attempt; all results are combined into writeSucceeded
                        // below.
                        var silenceOk = ApplySilenceMode(target.silenceMode, report, "apply-silence");
                        var shiftOk = false;
                        var shiftWatch = Stopwatch.StartNew();
                        // The direct EC write is tried first. The WMI scenario controller is used
                        // only when there is no EC or SetShiftMode returns false.
                        if (_activeEc != null && _activeEc.SetShiftMode((byte)target.shiftMode))
                        {
                            shiftOk = true;
                        }
                        else
                        {
                            shiftOk = _scenarioController.ApplyProfile(new MsiScenarioModeTarget
                            {
                                profileId = target.profileId,
                                shiftMode = (byte)target.shiftMode,
                                silenceMode = target.silenceMode,
                                fullBlast = target.fullBlast
                            });
                        }
                        shiftWatch.Stop();
                        // On failure, the detail is the EC's error if it has one, otherwise the
                        // controller's error.
                        AddStep(report, "apply-shift",
                            shiftOk,
                            shiftOk ? string.Empty : FirstNonEmpty(_activeEc?.LastError, _scenarioController.LastError),
                            shiftWatch.ElapsedMilliseconds);

                        var fullBlastOk = true;
                        // Full blast is touched only when the target wants it or it was on before,
                        // so leaving a full-blast profile switches it off. Otherwise it is left
                        // alone and counts as success.
                        if (target.fullBlast || before?.fullBlast == true)
                        {
                            var coolerWatch = Stopwatch.StartNew();
                            fullBlastOk = _coolerBoostController.SetFullBlast(target.fullBlast);
                            coolerWatch.Stop();
                            AddStep(report, "apply-fullblast",
                                fullBlastOk,
                                _coolerBoostController.LastError,
                                coolerWatch.ElapsedMilliseconds);
                        }

                        report.writeSucceeded = silenceOk && shiftOk && fullBlastOk;
                    }
                }

                report.after = ReadState("after", report);
                // When no target was resolved, whether the run was read-only or the profile was
                // unknown, readBackMatched is true and no comparison is made.
                report.readBackMatched = report.target == null || Matches(report.target, report.after);
                report.summary = BuildSummary(report);
            }
            catch (Exception ex)
            {
                // The summary is overwritten, but the steps recorded before the exception stay in
                // the report.
                report.summary = "diagnostic failed: " + ex.Message;
                AddStep(report, "exception", false, ex.ToString(), 0);
            }
            finally
            {
                // A disposal failure is logged and swallowed so the report is still returned.
                // Nulling the field keeps the cooler-boost closure from reaching a disposed EC.
                try { _activeEc?.Dispose(); }
                catch (Exception ex) { Logger.LogWarning(ex, "Failed to dispose EC interface during diagnostic cleanup"); }
                _activeEc = null;
            }

            return report;
        }

        /// <summary>
        /// A blank outputDirectory falls back to the process's current directory. The file name has
        /// one-second resolution, so two calls in the same second write to the same path and the
        /// later one overwrites the earlier.
        /// </summary>
        public string WriteReport(string outputDirectory, string applyProfileId = null)
        {
            var report = Collect(applyProfileId);
            var directory = string.IsNullOrWhiteSpace(outputDirectory)
                ? Environment.CurrentDirectory
                : outputDirectory;
            Directory.CreateDirectory(directory);

            var path = Path.Combine(directory, "scenario_diag_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".txt");
            File.WriteAllText(path, FormatReport(report), new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// A null steps list prints only the "Steps:" header. Each step line reads "- name: OK|FAIL
        /// detail", with timing appended only when it is above zero.
        /// </summary>
        public static string FormatReport(ScenarioModeDiagnosticReport report)
        {
            var builder = new StringBuilder();
            builder.AppendLine("ElneTix Scenario Mode Diagnostic");
            builder.AppendLine("Generated: " + report.generatedAt);
            builder.AppendLine("Machine: " + report.machineName);
            builder.AppendLine("Manufacturer: " + report.systemManufacturer);
            builder.AppendLine("Model: " + report.systemModel);
            builder.AppendLine("CPU: " + report.cpuName);
            builder.AppendLine("EC Connected: " + report.ecConnectOk);
            builder.AppendLine("EC Error: " + report.ecLastError);
            builder.AppendLine("Requested: " + FirstNonEmpty(report.requestedProfileId, "(read only)"));
            builder.AppendLine("Write Succeeded: " + report.writeSucceeded);
            builder.AppendLine("Readback Matched: " + report.readBackMatched);
            builder.AppendLine("Summary: " + report.summary);
            builder.AppendLine();

            AppendState(builder, "Before", report.before);
            AppendState(builder, "Target", report.target);
            AppendState(builder, "After", report.after);

            builder.AppendLine("Steps:");
            foreach (var step in report.steps ?? new List<ScenarioModeDiagnosticStep>())
            {
                builder.AppendLine("- " + step.name + ": " + (step.ok ? "OK" : "FAIL") +
                                   " " + FirstNonEmpty(step.detail, string.Empty) +
                                   FormatElapsed(step.elapsedMs));
            }

            return builder.ToString();
        }

        /// <summary>
        /// The step is always recorded as ok, whatever the individual reads returned, because it
        /// reports observations rather than success. EC-derived values are -1 when no EC is active.
        /// </summary>
        private ScenarioModeDiagnosticState ReadState(string label, ScenarioModeDiagnosticReport report = null)
        {
            var watch = Stopwatch.StartNew();
            var state = _scenarioController.ReadCurrentState(_activeEc, true);
            var ecShift = _activeEc?.GetShiftMode() ?? -1;
            var ecD4 = _activeEc?.ReadEc(0xD4) ?? -1;
            // The full-blast value comes from the cooler-boost controller, which works through the
            // same _activeEc via its closure.
            var fullBlast = _coolerBoostController.GetFullBlast();
            watch.Stop();
            AddStep(report, label + "-read", true, BuildStateReadDetail(state, ecShift, ecD4, fullBlast), watch.ElapsedMilliseconds);

            return new ScenarioModeDiagnosticState
            {
                label = label,
                profileId = state.profileId,
                shiftMode = state.shiftMode,
                rawShiftMode = state.rawShiftMode,
                rawEcShiftMode = ecShift,
                d4Register = ecD4,
                silenceMode = state.silenceMode,
                fullBlast = fullBlast,
                shiftSource = state.shiftSource,
                silenceSource = state.silenceSource
            };
        }

        /// <summary>
        /// The WMI controller is tried first and the EC is the fallback. The step detail is always
        /// the controller's LastError, even when the EC path decided the outcome.
        /// </summary>
        private bool ApplySilenceMode(bool enabled, ScenarioModeDiagnosticReport report, string stepName)
        {
            var watch = Stopwatch.StartNew();
            if (_scenarioController.ApplySilenceMode(enabled))
            {
                watch.Stop();
                AddStep(report, stepName, true, _scenarioController.LastError, watch.ElapsedMilliseconds);
                return true;
            }

            if (_activeEc == null)
            {
                watch.Stop();
                AddStep(report, stepName, false, _scenarioController.LastError, watch.ElapsedMilliseconds);
                return false;
            }

            bool ok;
            if (enabled)
            {
                ok = _activeEc.SetSilenceMode(true);
            }
            else
            {
                var d4 = _activeEc.ReadEc(0xD4);
                // Disabling counts as success without a write when the read fails (negative) or
                // bit 0x10 is clear. For example, 0x25 & 0x10 = 0 is treated as already off, while
                // 0x35 has the bit set and so calls SetSilenceMode(false).
                ok = d4 < 0 || (d4 & 0x10) == 0 || _activeEc.SetSilenceMode(false);
            }

            watch.Stop();
            AddStep(report, stepName, ok, _scenarioController.LastError, watch.ElapsedMilliseconds);
            return ok;
        }

        /// <summary>
        /// Compares normalized shift modes and the silence flag. The full-blast flag is checked
        /// only for the default_fullblast target, so a performance target still matches when full
        /// blast is on.
        /// </summary>
        private static bool Matches(ScenarioModeDiagnosticState target, ScenarioModeDiagnosticState after)
        {
            if (target == null || after == null)
            {
                return false;
            }
            if (MsiScenarioModeController.NormalizeShiftMode(after.shiftMode) != MsiScenarioModeController.NormalizeShiftMode(target.shiftMode))
            {
                return false;
            }
            if (after.silenceMode != target.silenceMode)
            {
                return false;
            }
            return !string.Equals(target.profileId, "default_fullblast", StringComparison.OrdinalIgnoreCase) || after.fullBlast == target.fullBlast;
        }

        /// <summary>
        /// Each profile maps to a fixed shift byte plus flags. Silent and balanced share 0xC1 and
        /// differ only by silence; performance and fullblast share 0xC4 and differ only by full
        /// blast.
        /// </summary>
        private static ScenarioModeDiagnosticState ResolveTarget(string profileId)
        {
            switch (NormalizeProfileId(profileId))
            {
                case "default_ai":
                    return Target("default_ai", 0xC0, false, false);
                case "default_performance":
                    return Target("default_performance", 0xC4, false, false);
                case "default_battery":
                    return Target("default_battery", 0xC2, false, false);
                case "default_silent":
                    return Target("default_silent", 0xC1, true, false);
                case "default_fullblast":
                    return Target("default_fullblast", 0xC4, false, true);
                case "default_balanced":
                    return Target("default_balanced", 0xC1, false, false);
                default:
                    return null;
            }
        }

        /// <summary>
        /// rawEcShiftMode and d4Register stay 0, and the source strings stay null. The Target
        /// section of the report therefore shows them as 0x00 and blank.
        /// </summary>
        private static ScenarioModeDiagnosticState Target(string profileId, int shiftMode, bool silenceMode, bool fullBlast)
        {
            return new ScenarioModeDiagnosticState
            {
                label = "target",
                profileId = profileId,
                shiftMode = shiftMode,
                rawShiftMode = shiftMode,
                silenceMode = silenceMode,
                fullBlast = fullBlast
            };
        }

        /// <summary>
        /// Trims and lowercases, then maps known aliases. For example, " Eco " becomes
        /// "default_silent". Unrecognized values pass through lowercased, which makes ResolveTarget
        /// return null.
        /// </summary>
        private static string NormalizeProfileId(string value)
        {
            var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(normalized)) return string.Empty;
            if (normalized == "balanced" || normalized == "balance") return "default_balanced";
            if (normalized == "performance" || normalized == "perf") return "default_performance";
            if (normalized == "silent" || normalized == "silence" || normalized == "eco") return "default_silent";
            if (normalized == "battery" || normalized == "super-battery") return "default_battery";
            if (normalized == "fullblast" || normalized == "coolerboost" || normalized == "cooler-boost") return "default_fullblast";
            if (normalized == "ai" || normalized == "ewp") return "default_ai";
            return normalized;
        }

        /// <summary>
        /// A null report silently drops the step; that happens only if ReadState is called without
        /// its optional report.
        /// </summary>
        private static void AddStep(ScenarioModeDiagnosticReport report, string name, bool ok, string detail, long elapsedMs)
        {
            if (report == null)
            {
                return;
            }

            report.steps.Add(new ScenarioModeDiagnosticStep
            {
                name = name,
                ok = ok,
                detail = detail ?? string.Empty,
                elapsedMs = elapsedMs
            });
        }

        /// <summary>
        /// A null state shows profile "N/A", shift "N/A" and silence False.
        /// </summary>
        private static string BuildStateReadDetail(MsiScenarioModeState state, int ecShift, int ecD4, bool fullBlast)
        {
            return "profile=" + FirstNonEmpty(state?.profileId, "N/A") +
                   " shift=" + FormatHex(state?.shiftMode ?? -1) +
                   " ecShift=" + FormatHex(ecShift) +
                   " d4=" + FormatHex(ecD4) +
                   " silence=" + (state?.silenceMode ?? false) +
                   " fullBlast=" + fullBlast;
        }

        /// <summary>
        /// Zero-millisecond durations, including the fixed 0 passed for untimed steps, add no
        /// suffix.
        /// </summary>
        private static string FormatElapsed(long elapsedMs)
        {
            return elapsedMs > 0
                ? " (" + elapsedMs.ToString(CultureInfo.InvariantCulture) + "ms)"
                : string.Empty;
        }

        /// <summary>
        /// The checks are ordered: no target first, then a failed write, then the readback
        /// comparison.
        /// </summary>
        private static string BuildSummary(ScenarioModeDiagnosticReport report)
        {
            if (report.target == null)
            {
                return "read-only diagnostic completed";
            }
            if (!report.writeSucceeded)
            {
                return "write failed before readback matched";
            }
            return report.readBackMatched ? "write and readback matched" : "write returned success but readback did not match target";
        }

        private static void AppendState(StringBuilder builder, string title, ScenarioModeDiagnosticState state)
        {
            builder.AppendLine(title + ":");
            if (state == null)
            {
                builder.AppendLine("  (null)");
                return;
            }

            builder.AppendLine("  Profile: " + state.profileId);
            builder.AppendLine("  Shift: " + FormatHex(state.shiftMode) +
                               " raw=" + FormatHex(state.rawShiftMode) +
                               " ec=" + FormatHex(state.rawEcShiftMode));
            builder.AppendLine("  D4: " + FormatHex(state.d4Register));
            builder.AppendLine("  Silence: " + state.silenceMode);
            builder.AppendLine("  FullBlast: " + state.fullBlast);
            builder.AppendLine("  ShiftSource: " + state.shiftSource);
            builder.AppendLine("  SilenceSource: " + state.silenceSource);
            builder.AppendLine();
        }

        /// <summary>
        /// Negative values mean "not read" and print as N/A. X2 is only a minimum width, so 0x1A3
        /// prints as "0x1A3".
        /// </summary>
        private static string FormatHex(int value)
        {
            return value < 0 ? "N/A" : "0x" + value.ToString("X2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, across all returned instances. It returns
        /// empty when there is none or when the query throws, in which case the exception is
        /// logged.
        /// </summary>
        private static string ReadWmiString(string className, string propertyName)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT " + propertyName + " FROM " + className))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        var value = Convert.ToString(mo[propertyName], CultureInfo.InvariantCulture);
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            return value.Trim();
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.LogWarning(ex, "Failed to read WMI property {PropertyName} from {ClassName}", propertyName, className); }
            return string.Empty;
        }

        /// <summary>
        /// Skips null and whitespace entries and returns the first remaining one trimmed, or empty
        /// when none remain.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
            return string.Empty;
        }
    }

    public sealed class ScenarioModeDiagnosticReport
    {
        public string generatedAt { get; set; }
        public string machineName { get; set; }
        public string osVersion { get; set; }
        public string systemManufacturer { get; set; }
        public string systemModel { get; set; }
        public string cpuName { get; set; }
        public bool ecConnectOk { get; set; }
        public string ecLastError { get; set; }
        public string requestedProfileId { get; set; }
        public bool writeSucceeded { get; set; }
        public bool readBackMatched { get; set; }
        public string summary { get; set; }
        public ScenarioModeDiagnosticState before { get; set; }
        public ScenarioModeDiagnosticState target { get; set; }
        public ScenarioModeDiagnosticState after { get; set; }
        public List<ScenarioModeDiagnosticStep> steps { get; set; }
    }

    /// <summary>
    /// Integer fields use -1 for "not read", which FormatHex renders as N/A.
    /// </summary>
    public sealed class ScenarioModeDiagnosticState
    {
        public string label { get; set; }
        public string profileId { get; set; }
        public int shiftMode { get; set; }
        public int rawShiftMode { get; set; }
        public int rawEcShiftMode { get; set; }
        public int d4Register { get; set; }
        public bool silenceMode { get; set; }
        public bool fullBlast { get; set; }
        public string shiftSource { get; set; }
        public string silenceSource { get; set; }
    }

    public sealed class ScenarioModeDiagnosticStep
    {
        public string name { get; set; }
        public bool ok { get; set; }
        public string detail { get; set; }
        public long elapsedMs { get; set; }
    }
}
