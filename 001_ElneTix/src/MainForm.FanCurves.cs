/*
 * Connects the fan-curve hardware layer to the WebView2 front end inside the main form. Reads go
 * through ReadFanCurveWithThermalInfoPriority, which tries the ThermalInfo reader first and falls
 * back to the EC parser. Writes follow the same order in TryWriteFanCurveWithThermalInfoPriority,
 * which reports the path that succeeded. Curves are normalized to seven temperatures, seven speeds
 * and six down-offsets before they are saved as versioned JSON keyed by hardware model, compared
 * within a tolerance, or rebuilt from that JSON. Data reaches the page as posted messages or
 * injected script, and default-curve requests return either a startup snapshot or a diagnostic
 * object.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using ElneTix.Core;
using ElneTix.Services;
using static ElneTix.DriverUpdateService;
using Microsoft.Web.WebView2.WinForms;

namespace ElneTix
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Compares values read back from firmware with the requested scenario target. A null
        /// target never matches. Shift modes match when they normalize to the same value, and
        /// silence mode must match exactly.
        /// </summary>
        private static bool MatchesScenarioProfileReadback(MsiScenarioModeTarget target, int shiftMode, bool silenceMode, bool fullBlast)
        {
            if (target == null)
            {
                return false;
            }

            if (MsiScenarioModeController.NormalizeShiftMode(shiftMode) != MsiScenarioModeController.NormalizeShiftMode(target.shiftMode))
            {
                return false;
            }

            if (silenceMode != target.silenceMode)
            {
                return false;
            }

            // Full blast is compared only when the target profile requires it; for every other
            // profile any readback value of fullBlast is accepted.
            return !ScenarioProfileRequiresFullBlastReadback(target) || fullBlast == target.fullBlast;
        }

        private static bool ScenarioProfileRequiresFullBlastReadback(MsiScenarioModeTarget target)
        {
            // Case-insensitive match on the profile id; a null target or null id yields false
            // through the null-conditional and string.Equals.
            return string.Equals(target?.profileId, "default_fullblast", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns an anonymous result object for the front end instead of throwing. shutdown.exe
        /// with "/r /t 0" asks Windows for an immediate restart without a console window, so
        /// success only means the process started.
        /// </summary>
        private object RestartSystem()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "shutdown.exe",
                    Arguments = "/r /t 0",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                return new { success = true };
            }
            catch (Exception ex)
            {
                // Any launch failure, for example a missing executable, is reported through the
                // exception message.
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// WebView2 objects must be used on the UI thread, so the post is marshaled there. The
        /// null-conditionals make this a no-op while the WebView or its core is not yet
        /// initialized, and failures are logged rather than thrown to the caller.
        /// </summary>
        private void PostMessage(string json)
        {
            RunOnUiThread(() =>
            {
                try
                {
                    webView?.CoreWebView2?.PostWebMessageAsString(json);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to post message to WebView");
                }
            });
        }

        private void NotifyFrontendWindowRestored()
        {
            // Fixed JSON payload that tells the page the window came back from a minimized or
            // hidden state.
            PostMessage("{\"type\":\"windowRestored\"}");
        }

        /// <summary>
        /// Returns false only when no curve could be read from either source. True means the script
        /// was queued on the UI thread, not that the page handled it.
        /// </summary>
        private bool SendFanCurveToFrontend(string fan)
        {
            ElneTix.Core.EcDataParser.FanCurve curve = ReadFanCurveWithThermalInfoPriority(fan);
            if (curve == null)
            {
                return false;
            }

            EcDataParser.FanCurveBounds bounds = GetFanCurveBounds(fan, curve);
            // Prefers the curve's own seven display temperatures and otherwise rebuilds them from
            // the six writable thresholds, filling gaps from the bounds defaults.
            byte[] displayTemps = IsValidTemperatureCurve(curve.DisplayTemps)
                ? curve.DisplayTemps
                : BuildDisplayTemps(curve.TempThresholdsUp, bounds);
            // string.Join over the byte arrays produces numeric JSON arrays such as
            // [0,45,55,65,75,85,95].
            string temps = "[" + string.Join(",", displayTemps) + "]";
            string speeds = "[" + string.Join(",", curve.SpeedPoints) + "]";
            string offsets = "[" + string.Join(",", curve.TempOffsetDown) + "]";
            string boundsJson = JsonSerializer.Serialize(bounds);
            string policyJson = JsonSerializer.Serialize(BuildFanPolicyPayload(fan, curve));
            // Only the exact string "gpu" maps to "gpu"; every other value is sent as "cpu".
            // Serializing yields a quoted JSON string literal.
            string fanJson = JsonSerializer.Serialize(fan == "gpu" ? "gpu" : "cpu");
            // The guard on window._onFanCurveData keeps the script harmless when the page has not
            // registered its handler yet.
            string script = "if(window._onFanCurveData) window._onFanCurveData({fan:" + fanJson + ",temps:" + temps + ",speeds:" + speeds + ",offsets:" + offsets + ",bounds:" + boundsJson + ",policy:" + policyJson + "});";
            RunOnUiThread(() =>
            {
                try { webView?.CoreWebView2?.ExecuteScriptAsync(script); }
                catch (Exception ex) { Logger.LogWarning(ex, "Failed to send fan curve to frontend"); }
            });
            return true;
        }

        /// <summary>
        /// ThermalInfo wins only when the reader exists and has UseThermalInfoFanCurve set. A null
        /// result or an exception from it falls through to the EC parser, and exceptions are
        /// logged.
        /// </summary>
        private EcDataParser.FanCurve ReadFanCurveWithThermalInfoPriority(string fan)
        {
            if (_thermalInfoReader != null && _thermalInfoReader.UseThermalInfoFanCurve)
            {
                try
                {
                    EcDataParser.FanCurve curve = _thermalInfoReader.ReadFanCurve(fan);
                    if (curve != null)
                    {
                        return curve;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to read fan curve from ThermalInfo");
                }
            }

            // With no EC parser and no ThermalInfo curve, callers receive null.
            if (_parser == null)
            {
                return null;
            }

            // Case-insensitive "gpu" selects the GPU curve; any other value reads the CPU curve.
            return string.Equals(fan, "gpu", StringComparison.OrdinalIgnoreCase)
                ? _parser.ReadGpuFanCurve()
                : _parser.ReadCpuFanCurve();
        }

        /// <summary>
        /// On success writePath is "ThermalInfo" or "EC" and failureMessage stays null. On failure
        /// the message combines the ThermalInfo reason with the EC outcome. Unlike the read path,
        /// exceptions from either writer are not caught here and reach the caller.
        /// </summary>
        private bool TryWriteFanCurveWithThermalInfoPriority(string fan, EcDataParser.FanCurve curve, out string failureMessage, out string writePath)
        {
            failureMessage = null;
            writePath = null;
            string thermalInfoFailure = null;

            if (_thermalInfoReader != null && _thermalInfoReader.UseThermalInfoFanCurve)
            {
                if (_thermalInfoReader.WriteFanCurve(fan, curve))
                {
                    writePath = "ThermalInfo";
                    return true;
                }

                // A failed ThermalInfo write does not end the attempt; its reason is kept and the
                // EC write is tried next.
                thermalInfoFailure = BuildThermalInfoFanCurveFailureMessage();
            }
            else
            {
                // Reason recorded when the reader is missing or its fan-curve channel is disabled.
                thermalInfoFailure = "ThermalInfo 写入通道未启用";
            }

            if (_parser == null)
            {
                failureMessage = "风扇曲线写入失败：" + thermalInfoFailure + "；EC 未初始化。";
                return false;
            }

            // The EC path is the fallback; fan selection matches the read path.
            bool ecWritten = string.Equals(fan, "gpu", StringComparison.OrdinalIgnoreCase)
                ? _parser.WriteGpuFanCurve(curve)
                : _parser.WriteCpuFanCurve(curve);
            if (ecWritten)
            {
                writePath = "EC";
                return true;
            }

            failureMessage = "风扇曲线写入失败：" + thermalInfoFailure + "；EC 兜底写入失败。";
            return false;
        }

        /// <summary>
        /// Returns null for a missing file, unreadable or malformed JSON, a version other than 1,
        /// or a model key that is blank after normalization. Because of this, callers can treat
        /// null as "start fresh".
        /// </summary>
        private SavedManualFanCurveState LoadManualFanCurveState()
        {
            string path = GetFanCurveStatePath();
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                SavedManualFanCurveState state = JsonSerializer.Deserialize<SavedManualFanCurveState>(File.ReadAllText(path));
                if (state == null || state.Version != 1)
                {
                    return null;
                }

                // The model key is normalized on load so the comparison in
                // SaveManualFanCurveStateFromApply matches keys built for the current board.
                state.HardwareModelKey = NormalizeBaseBoardProduct(state.HardwareModelKey);
                return string.IsNullOrWhiteSpace(state.HardwareModelKey) ? null : state;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Persists an applied curve only while the last known fan control mode is manual. The
        /// entry is built and validated before the file is touched, so an invalid curve never
        /// overwrites stored data.
        /// </summary>
        private void SaveManualFanCurveStateFromApply(string fan, ElneTix.Core.EcDataParser.FanCurve curve, string source)
        {
            if (NormalizeFanControlMode(_lastKnownFanControlMode) != "manual")
            {
                return;
            }

            SavedManualFanCurveEntry entry;
            if (!TryBuildFanCurveSavedEntry(curve, source, out entry))
            {
                return;
            }

            string modelKey = BuildFanCurveHardwareModelKey();
            if (string.IsNullOrWhiteSpace(modelKey))
            {
                return;
            }

            // The read-modify-write happens under _fanCurveStateLock so CPU and GPU saves running
            // at the same time do not drop each other's entry.
            lock (_fanCurveStateLock)
            {
                try
                {
                    SavedManualFanCurveState state = LoadManualFanCurveState();
                    // A stored state for a different hardware model is replaced entirely, which
                    // discards the other fan's entry along with it.
                    if (state == null || !string.Equals(state.HardwareModelKey, modelKey, StringComparison.OrdinalIgnoreCase))
                    {
                        state = new SavedManualFanCurveState
                        {
                            Version = 1,
                            HardwareModelKey = modelKey
                        };
                    }

                    if (string.Equals(fan, "gpu", StringComparison.OrdinalIgnoreCase))
                    {
                        state.Gpu = entry;
                    }
                    else
                    {
                        state.Cpu = entry;
                    }

                    state.UpdatedAt = DateTime.UtcNow;
                    string path = GetFanCurveStatePath();
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Errors such as an unwritable directory are logged only; the curve already
                    // applied to the hardware is unaffected.
                    File.WriteAllText(path, JsonSerializer.Serialize(state));
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to save manual fan curve state");
                }
            }
        }

        /// <summary>
        /// Normalizes the curve and stores its arrays as int[] so the JSON holds plain number
        /// arrays. Returns false and a null entry when normalization fails.
        /// </summary>
        private static bool TryBuildFanCurveSavedEntry(ElneTix.Core.EcDataParser.FanCurve curve, string source, out SavedManualFanCurveEntry entry)
        {
            entry = null;
            byte[] temps;
            byte[] speeds;
            byte[] offsets;
            if (!TryNormalizeManualFanCurve(curve, out temps, out speeds, out offsets))
            {
                return false;
            }

            entry = new SavedManualFanCurveEntry
            {
                Temps = ToFanCurveJsonArray(temps),
                Speeds = ToFanCurveJsonArray(speeds),
                Offsets = ToFanCurveJsonArray(offsets),
                Source = source,
                UpdatedAt = DateTime.UtcNow
            };
            return true;
        }

        /// <summary>
        /// Reverses TryBuildFanCurveSavedEntry. It requires 7 temperatures in 0..100, 7 speeds in
        /// 0..FanCurveSpeedMax and 6 offsets in 0..ScenarioProfileVerifyDelayMs, and any violation
        /// rejects the whole entry.
        /// </summary>
        private static bool TryBuildFanCurveFromSavedEntry(SavedManualFanCurveEntry entry, out ElneTix.Core.EcDataParser.FanCurve curve)
        {
            curve = null;
            if (entry == null)
            {
                return false;
            }

            byte[] temps;
            if (!TryNormalizeSavedFanCurvePoints(entry.Temps, 7, 0, 100, out temps))
            {
                return false;
            }

            byte[] speeds;
            if (!TryNormalizeSavedFanCurvePoints(entry.Speeds, 7, 0, FanCurveSpeedMax, out speeds))
            {
                return false;
            }

            byte[] offsets;
            if (!TryNormalizeSavedFanCurvePoints(entry.Offsets, 6, 0, ScenarioProfileVerifyDelayMs, out offsets))
            {
                return false;
            }

            if (!IsValidTemperatureCurve(temps))
            {
                return false;
            }

            // TempThresholdsUp is derived from display points 1 to 6. For example, temps
            // [0,40,50,60,70,80,90] give thresholds [40,50,60,70,80,90].
            curve = new ElneTix.Core.EcDataParser.FanCurve
            {
                DisplayTemps = temps,
                SpeedPoints = speeds,
                TempOffsetDown = offsets,
                TempThresholdsUp = temps.Skip(1).Take(6).ToArray()
            };
            return true;
        }

        /// <summary>
        /// Requires exactly expectedLength values and rejects the array on the first value outside
        /// the inclusive [min, max] range instead of clamping it. For example, a temperature of 101
        /// against max 100 fails the whole array.
        /// </summary>
        private static bool TryNormalizeSavedFanCurvePoints(int[] values, int expectedLength, int min, int max, out byte[] normalized)
        {
            normalized = null;
            if (values == null || values.Length != expectedLength)
            {
                return false;
            }

            normalized = new byte[expectedLength];
            for (int i = 0; i < expectedLength; i++)
            {
                int value = values[i];
                if (value < min || value > max)
                {
                    return false;
                }

                normalized[i] = (byte)value;
            }

            return true;
        }

        /// <summary>
        /// Brings a live or saved curve to the canonical shape of seven temperatures, seven speeds
        /// and six offsets. Structural problems cause a failure, while out-of-range speeds and
        /// offsets are clamped rather than rejected.
        /// </summary>
        private static bool TryNormalizeManualFanCurve(ElneTix.Core.EcDataParser.FanCurve curve, out byte[] temps, out byte[] speeds, out byte[] offsets)
        {
            temps = null;
            speeds = null;
            offsets = null;
            if (curve == null)
            {
                return false;
            }

            // Valid DisplayTemps are used first, trimmed to at most seven points.
            temps = IsValidTemperatureCurve(curve.DisplayTemps)
                ? curve.DisplayTemps.Take(7).ToArray()
                : null;
            // Otherwise the six writable thresholds are shifted right behind a leading 0 point.
            // For example, [45,55,65,75,85,95] becomes [0,45,55,65,75,85,95], which must still
            // pass IsValidTemperatureCurve.
            if (temps == null && curve.TempThresholdsUp != null && curve.TempThresholdsUp.Length == 6)
            {
                byte[] displayTemps = new byte[7];
                displayTemps[0] = 0;
                for (int i = 0; i < 6; i++)
                {
                    displayTemps[i + 1] = curve.TempThresholdsUp[i];
                }
                temps = IsValidTemperatureCurve(displayTemps) ? displayTemps : null;
            }
            if (temps == null)
            {
                return false;
            }

            if (curve.SpeedPoints == null || curve.SpeedPoints.Length != 7)
            {
                return false;
            }

            if (curve.TempOffsetDown == null || curve.TempOffsetDown.Length != 6)
            {
                return false;
            }

            // A speed above FanCurveSpeedMax becomes FanCurveSpeedMax, and offsets are clamped to
            // ScenarioProfileVerifyDelayMs in the same way.
            speeds = curve.SpeedPoints.Take(7).Select(value => (byte)Math.Max(0, Math.Min(FanCurveSpeedMax, (int)value))).ToArray();
            offsets = curve.TempOffsetDown.Take(6).Select(value => (byte)Math.Max(0, Math.Min(ScenarioProfileVerifyDelayMs, (int)value))).ToArray();
            return true;
        }

        /// <summary>
        /// True only when both curves normalize. Speeds and offsets always come out at 7 and 6
        /// entries after normalization, so in practice this compares the number of temperature
        /// points.
        /// </summary>
        private static bool HasCompatibleFanCurveStructure(ElneTix.Core.EcDataParser.FanCurve savedCurve, ElneTix.Core.EcDataParser.FanCurve currentCurve)
        {
            byte[] savedTemps;
            byte[] savedSpeeds;
            byte[] savedOffsets;
            if (!TryNormalizeManualFanCurve(savedCurve, out savedTemps, out savedSpeeds, out savedOffsets))
            {
                return false;
            }

            byte[] currentTemps;
            byte[] currentSpeeds;
            byte[] currentOffsets;
            if (!TryNormalizeManualFanCurve(currentCurve, out currentTemps, out currentSpeeds, out currentOffsets))
            {
                return false;
            }

            return savedTemps.Length == currentTemps.Length
                && savedSpeeds.Length == currentSpeeds.Length
                && savedOffsets.Length == currentOffsets.Length;
        }

        /// <summary>
        /// Both curves are normalized first, and then every temperature, speed and offset must
        /// differ by no more than the tolerance. For example, with tolerance 2 a speed of 50
        /// matches 52 but not 53.
        /// </summary>
        private static bool FanCurvesEquivalentWithinTolerance(ElneTix.Core.EcDataParser.FanCurve left, ElneTix.Core.EcDataParser.FanCurve right, int tolerance)
        {
            byte[] leftTemps;
            byte[] leftSpeeds;
            byte[] leftOffsets;
            if (!TryNormalizeManualFanCurve(left, out leftTemps, out leftSpeeds, out leftOffsets))
            {
                return false;
            }

            byte[] rightTemps;
            byte[] rightSpeeds;
            byte[] rightOffsets;
            if (!TryNormalizeManualFanCurve(right, out rightTemps, out rightSpeeds, out rightOffsets))
            {
                return false;
            }

            return FanCurvePointsEquivalentWithinTolerance(leftTemps, rightTemps, tolerance)
                && FanCurvePointsEquivalentWithinTolerance(leftSpeeds, rightSpeeds, tolerance)
                && FanCurvePointsEquivalentWithinTolerance(leftOffsets, rightOffsets, tolerance);
        }

        private static bool FanCurvePointsEquivalentWithinTolerance(byte[] left, byte[] right, int tolerance)
        {
            if (left == null || right == null || left.Length != right.Length)
            {
                return false;
            }

            // A negative tolerance is treated as 0, which demands exact equality.
            int safeTolerance = Math.Max(0, tolerance);
            for (int i = 0; i < left.Length; i++)
            {
                if (Math.Abs(left[i] - right[i]) > safeTolerance)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the read-only policy table shown next to a fan curve, using raw ThermalInfo
        /// blocks read by operation key. A block that cannot be read simply yields null cells.
        /// </summary>
        private object BuildFanPolicyPayload(string fan, ElneTix.Core.EcDataParser.FanCurve curve)
        {
            bool isGpu = string.Equals(fan, "gpu", StringComparison.OrdinalIgnoreCase);
            bool isAmd = IsAmdProcessorPlatform();
            // Seven rows, one for each speed point of the curve.
            int rowCount = 7;
            byte[] temperatureBytes = ReadFanPolicyBytes(isGpu ? "ReadGpuTemperaturePolicy" : "ReadCpuTemperaturePolicy");
            // Byte 1 of the thermal policy block becomes the exit temperature, and byte 3 of the
            // temperature policy block becomes the default temperature.
            int? exitTemperature = ReadPolicyTemperature(ReadFanPolicyBytes(isGpu ? "ReadGpuThermalPolicy" : "ReadCpuThermalPolicy"), 1);
            int? defaultTemperature = ReadPolicyTemperature(temperatureBytes, 3);
            // Watt conditions are filled on AMD, or for the CPU fan on any platform. On AMD the up
            // values come from the second slice of the up range.
            object[] cpuWatt = BuildWattSensorPolicyConditions(
                rowCount,
                isAmd || !isGpu,
                isAmd,
                ReadFanPolicyBytes("ReadWattSensorDown"),
                ReadFanPolicyBytes("ReadWattSensorUp"));
            // Sensor conditions are filled for the CPU fan or on AMD. Their up range is stitched
            // from payload bytes 6 onward of the first block and the start of the second block.
            object[] gpuSensor = BuildWattSensorPolicyConditions(
                rowCount,
                !isGpu || isAmd,
                false,
                ReadFanPolicyBytes("ReadWattSensorSensorDownUp1"),
                CombineRangePayloads(ReadFanPolicyBytes("ReadWattSensorSensorDownUp1"), ReadFanPolicyBytes("ReadWattSensorSensorUp2"), 6, 6));
            // Only the temperature section is marked editable; the table as a whole is not.
            return new
            {
                fan = isGpu ? "gpu" : "cpu",
                platform = isAmd ? "amd" : "intel",
                kind = BuildFanPolicyKind(isAmd, isGpu),
                rowLabels = BuildFanPolicyRowLabels(isAmd, isGpu, rowCount),
                firstColumn = BuildFanPolicyFirstColumn(isAmd, isGpu),
                wattLabel = BuildFanPolicyWattLabel(isAmd, isGpu),
                sensorLabel = BuildFanPolicySensorLabel(isAmd, isGpu),
                temperatureMetric = isGpu ? "GPU 温度" : "CPU 温度",
                fanPower = isGpu ? "GPU 风扇" : "CPU 风扇",
                cpuWatt = cpuWatt,
                gpuSensor = gpuSensor,
                exitTemperature = exitTemperature,
                temperature = new
                {
                    low = defaultTemperature,
                    high = defaultTemperature is null ? (int?)null : 10,
                    editable = true
                },
                editable = false,
                source = curve?.Source
            };
        }

        /// <summary>
        /// Returns null when the read fails, reports no success, or throws. A missing reader also
        /// ends here, because the resulting exception is caught.
        /// </summary>
        private byte[] ReadFanPolicyBytes(string operationKey)
        {
            try
            {
                ThermalInfoRawResult result = _thermalInfoReader.ReadThermalInfoRaw(operationKey);
                return result != null && result.Success ? result.Bytes : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a single byte and accepts it only within 30..ScenarioProfileVerifyDelayMs
        /// inclusive. For example, a byte of 25 or an index past the end yields null.
        /// </summary>
        private static int? ReadPolicyTemperature(byte[] bytes, int index)
        {
            if (bytes == null || index < 0 || index >= bytes.Length)
            {
                return null;
            }

            int value = bytes[index];
            return value < 30 || value > ScenarioProfileVerifyDelayMs ? (int?)null : value;
        }

        /// <summary>
        /// Maps the platform and fan pair to one of four kind strings that the front end keys on.
        /// </summary>
        private static string BuildFanPolicyKind(bool isAmd, bool isGpu)
        {
            if (isAmd && isGpu)
            {
                return "amdGpu";
            }
            if (isAmd)
            {
                return "amdCpu";
            }
            return isGpu ? "intelGpu" : "intelCpu";
        }

        /// <summary>
        /// Both flags are ignored; every platform gets the same first-column caption.
        /// </summary>
        private static string BuildFanPolicyFirstColumn(bool isAmd, bool isGpu)
        {
            return "档位";
        }

        /// <summary>
        /// Both flags are ignored and no watt label is sent.
        /// </summary>
        private static string BuildFanPolicyWattLabel(bool isAmd, bool isGpu)
        {
            return null;
        }

        /// <summary>
        /// Both flags are ignored and no sensor label is sent.
        /// </summary>
        private static string BuildFanPolicySensorLabel(bool isAmd, bool isGpu)
        {
            return null;
        }

        /// <summary>
        /// Produces the labels "1档" through "7档" for seven rows; the platform flags do not affect
        /// them.
        /// </summary>
        private static string[] BuildFanPolicyRowLabels(bool isAmd, bool isGpu, int rowCount)
        {
            return Enumerable.Range(1, rowCount).Select(index =>
                index.ToString(CultureInfo.InvariantCulture) + "档").ToArray();
        }

        /// <summary>
        /// A disabled section gets rows whose down and up values are all null. When enabled, row 0
        /// stays null and row r reads down at payload index r-1 and up at the slice offset plus
        /// r-1.
        /// </summary>
        private static object[] BuildWattSensorPolicyConditions(int rowCount, bool enabled, bool useSystemWattSlice,
            byte[] downRange, byte[] upRange)
        {
            if (!enabled)
            {
                return BuildFanPolicyConditions(rowCount, null, null);
            }

            // With the system watt slice, row 1 reads up payload index 6, which is raw byte 8
            // after the two-byte header.
            int upSliceOffset = useSystemWattSlice ? 6 : 0;
            object[] rows = Enumerable.Range(0, rowCount).Select(row => new FanPolicyConditionPayload
            {
                down = row == 0 ? null : ReadRangePayloadByte(downRange, row - 1),
                up = row == 0 ? null : ReadRangePayloadByte(upRange, upSliceOffset + row - 1)
            }).ToArray();
            return rows;
        }

        /// <summary>
        /// Every row receives the same down and up values.
        /// </summary>
        private static object[] BuildFanPolicyConditions(int rowCount, int? down, int? up)
        {
            object[] conditions = Enumerable.Range(0, rowCount)
                .Select(_ => new FanPolicyConditionPayload { down = down, up = up })
                .ToArray();
            return conditions;
        }

        /// <summary>
        /// Builds a synthetic block so that ReadRangePayloadByte can index it like a real one. It
        /// has two zero header bytes, then firstPayloadLength bytes from the first block starting
        /// at firstPayloadOffset, then six bytes from the second block.
        /// </summary>
        private static byte[] CombineRangePayloads(byte[] firstRange, byte[] secondRange, int firstPayloadOffset, int firstPayloadLength)
        {
            int safeFirstLength = Math.Max(0, firstPayloadLength);
            // With a first length of 6, the result is 14 bytes long. Indices 2..7 hold the first
            // block's payload bytes 6..11, and indices 8..13 hold the second block's payload bytes
            // 0..5.
            byte[] combined = new byte[2 + safeFirstLength + 6];
            for (int i = 0; i < safeFirstLength; i++)
            {
                // Bytes missing from a short or null source become 0, which later reads treat as
                // empty.
                combined[2 + i] = ReadRangePayloadByteRaw(firstRange, firstPayloadOffset + i);
            }

            for (int i = 0; i < 6; i++)
            {
                combined[2 + safeFirstLength + i] = ReadRangePayloadByteRaw(secondRange, i);
            }

            return combined;
        }

        /// <summary>
        /// A raw value of 0 or 255 is reported as null, meaning no condition, so only 1..254 reach
        /// the front end.
        /// </summary>
        private static int? ReadRangePayloadByte(byte[] bytes, int payloadIndex)
        {
            int value = ReadRangePayloadByteRaw(bytes, payloadIndex);
            return value <= 0 || value >= 255 ? (int?)null : value;
        }

        /// <summary>
        /// Payload indices skip a two-byte header in every raw block. A null block, a negative
        /// index or an index past the end returns 0 instead of throwing.
        /// </summary>
        private static byte ReadRangePayloadByteRaw(byte[] bytes, int payloadIndex)
        {
            int valueIndex = 2 + payloadIndex;
            if (bytes == null || payloadIndex < 0 || valueIndex >= bytes.Length)
            {
                return 0;
            }

            return bytes[valueIndex];
        }

        /// <summary>
        /// Chooses the temperature and speed range the editor may use. The curve's own display
        /// temperatures win, then temperatures rebuilt from its thresholds, then the model preset.
        /// Minimum and maximum temperatures are the first and last points of the chosen set.
        /// </summary>
        private EcDataParser.FanCurveBounds GetFanCurveBounds(string fan, ElneTix.Core.EcDataParser.FanCurve curve)
        {
            bool isGpu = fan == "gpu";
            FanCurvePreset preset = GetFanCurvePreset();
            byte[] presetTemps = isGpu ? preset.GpuTemps : preset.CpuTemps;
            byte[] presetSpeeds = isGpu ? preset.GpuSpeeds : preset.CpuSpeeds;
            string source = preset.Source;
            // The rebuilt temperatures fill any missing thresholds from the preset temperatures.
            byte[] displayTemps = BuildDisplayTemps(curve.TempThresholdsUp, new EcDataParser.FanCurveBounds
            {
                MinTemp = presetTemps[0],
                MaxTemp = presetTemps[presetTemps.Length - 1],
                MaxSpeed = FanCurveSpeedMax,
                DefaultTemps = presetTemps,
                DefaultSpeeds = presetSpeeds,
                Source = source
            });

            // Here the source is reported as "ThermalInfo" only when the curve came from there;
            // every other value is reported as "EC".
            if (curve != null && IsValidTemperatureCurve(curve.DisplayTemps))
            {
                presetTemps = curve.DisplayTemps;
                presetSpeeds = NormalizeSpeeds(curve.SpeedPoints, FanCurveSpeedMax);
                source = string.Equals(curve.Source, "ThermalInfo", StringComparison.OrdinalIgnoreCase) ? "ThermalInfo" : "EC";
            }
            else if (IsValidTemperatureCurve(displayTemps))
            {
                // Speeds are taken as read here and are normalized in the returned bounds.
                presetTemps = displayTemps;
                presetSpeeds = curve.SpeedPoints;
                source = "EC";
            }

            return new EcDataParser.FanCurveBounds
            {
                MinTemp = presetTemps[0],
                MaxTemp = presetTemps[presetTemps.Length - 1],
                DefaultTemps = presetTemps,
                MaxSpeed = FanCurveSpeedMax,
                DefaultSpeeds = NormalizeSpeeds(presetSpeeds, FanCurveSpeedMax),
                Source = source
            };
        }

        /// <summary>
        /// Returns the default curve captured from firmware during this run. It requires seven
        /// speed points and a snapshot that IsSuspiciousFullScaleTailSnapshot does not flag;
        /// otherwise it returns success false with a diagnostic and does not fall back to the
        /// preset.
        /// </summary>
        private object BuildDefaultFanCurve(string fan)
        {
            bool isGpu = string.Equals(fan, "gpu", StringComparison.OrdinalIgnoreCase);
            FanCurvePreset preset = GetFanCurvePreset();
            // Makes sure the snapshot for this fan has been captured before the cached fields are
            // read.
            EnsureBiosDefaultFanCurvesSnapshot(isGpu ? "gpu" : "cpu");
            ElneTix.Core.EcDataParser.FanCurve startupSnapshotCurve = isGpu ? _biosDefaultGpuFanCurve : _biosDefaultCpuFanCurve;
            if (startupSnapshotCurve != null
                && startupSnapshotCurve.SpeedPoints != null
                && startupSnapshotCurve.SpeedPoints.Length == 7
                && !IsSuspiciousFullScaleTailSnapshot(startupSnapshotCurve, preset, isGpu))
            {
                byte[] displayTemps = IsValidTemperatureCurve(startupSnapshotCurve.DisplayTemps)
                    ? startupSnapshotCurve.DisplayTemps
                    : BuildDisplayTemps(startupSnapshotCurve.TempThresholdsUp, GetFanCurveBounds(fan, startupSnapshotCurve));
                byte[] defaultSpeeds = NormalizeSpeeds(startupSnapshotCurve.SpeedPoints, FanCurveSpeedMax);
                // When the snapshot has no six offsets, each down-offset defaults to 3.
                byte[] tempOffsets = startupSnapshotCurve.TempOffsetDown != null && startupSnapshotCurve.TempOffsetDown.Length == 6
                    ? startupSnapshotCurve.TempOffsetDown
                    : Enumerable.Repeat((byte)3, 6).ToArray();
                EcDataParser.FanCurveBounds bounds = new EcDataParser.FanCurveBounds
                {
                    MinTemp = displayTemps[0],
                    MaxTemp = displayTemps[displayTemps.Length - 1],
                    MaxSpeed = FanCurveSpeedMax,
                    DefaultTemps = displayTemps,
                    DefaultSpeeds = defaultSpeeds,
                    Source = "本次启动默认"
                };

                return new
                {
                    success = true,
                    fan = isGpu ? "gpu" : "cpu",
                    temps = ToFanCurveJsonArray(displayTemps),
                    speeds = ToFanCurveJsonArray(defaultSpeeds),
                    offsets = ToFanCurveJsonArray(tempOffsets),
                    bounds = BuildFanCurveBoundsPayload(bounds)
                };
            }

            // The failure result carries the diagnostic object and also embeds it, serialized, in
            // the message text.
            var diagnostic = BuildFanCurveDefaultDiagnostic(isGpu ? "gpu" : "cpu", startupSnapshotCurve, preset, isGpu);
            return new
            {
                success = false,
                fan = isGpu ? "gpu" : "cpu",
                message = BuildFanCurveDefaultFailureMessage(diagnostic),
                diagnostic
            };
        }

        /// <summary>
        /// Re-reads the live curve and applies the same usability test to it and to the startup
        /// snapshot, so the page can see why neither was accepted. The built-in preset is included
        /// for comparison.
        /// </summary>
        private object BuildFanCurveDefaultDiagnostic(string fan, ElneTix.Core.EcDataParser.FanCurve startupSnapshot,
            FanCurvePreset preset, bool isGpu)
        {
            ElneTix.Core.EcDataParser.FanCurve currentRead = null;
            string readError = null;
            try
            {
                currentRead = ReadFanCurveWithThermalInfoPriority(fan);
            }
            catch (Exception ex)
            {
                readError = ex.Message;
            }

            bool snapshotSuspectFullScale = startupSnapshot != null && IsSuspiciousFullScaleTailSnapshot(startupSnapshot, preset, isGpu);
            bool liveSuspectFullScale = currentRead != null && IsSuspiciousFullScaleTailSnapshot(currentRead, preset, isGpu);
            bool snapshotUsable = startupSnapshot?.SpeedPoints != null && startupSnapshot.SpeedPoints.Length == 7 && !snapshotSuspectFullScale;
            bool liveUsable = currentRead?.SpeedPoints != null && currentRead.SpeedPoints.Length == 7 && !liveSuspectFullScale;

            // The read error is the first non-empty value of the caught exception message, the
            // reader's LastError, or "none".
            return new
            {
                fan = isGpu ? "gpu" : "cpu",
                startupSnapshotUsable = snapshotUsable,
                startupSnapshotSuspectFullScale = snapshotSuspectFullScale,
                startupSnapshot = DescribeFanCurveForDiagnostic(startupSnapshot),
                currentReadUsable = liveUsable,
                currentReadSuspectFullScale = liveSuspectFullScale,
                currentRead = DescribeFanCurveForDiagnostic(currentRead),
                currentReadError = FirstNonEmpty(readError, _thermalInfoReader?.LastError, "none"),
                builtin = new
                {
                    source = preset?.Source,
                    temps = ToFanCurveJsonArray(isGpu ? preset?.GpuTemps : preset?.CpuTemps),
                    speeds = ToFanCurveJsonArray(isGpu ? preset?.GpuSpeeds : preset?.CpuSpeeds)
                }
            };
        }

        /// <summary>
        /// Embeds the serialized diagnostic in the failure text; a null diagnostic is written as
        /// "diagnostic=null".
        /// </summary>
        private static string BuildFanCurveDefaultFailureMessage(object diagnostic)
        {
            string diagnosticJson = diagnostic == null ? "diagnostic=null" : JsonSerializer.Serialize(diagnostic);
            return "未捕获到可信的本次启动默认风扇曲线；诊断：" + diagnosticJson;
        }

        /// <summary>
        /// Produces compact text in the form "source=…;temps=…;speeds=…;offsets=…". A null curve
        /// gives "null", null arrays appear as "null", and a missing source falls back to
        /// SystemPowerSourceUnknown.
        /// </summary>
        private static string DescribeFanCurveForDiagnostic(ElneTix.Core.EcDataParser.FanCurve curve)
        {
            if (curve == null)
            {
                return "null";
            }

            string temps = curve.DisplayTemps == null
                ? "null"
                : string.Join(",", curve.DisplayTemps.Select(value => value.ToString(CultureInfo.InvariantCulture)));
            string speeds = curve.SpeedPoints == null
                ? "null"
                : string.Join(",", curve.SpeedPoints.Select(value => value.ToString(CultureInfo.InvariantCulture)));
            string offsets = curve.TempOffsetDown == null
                ? "null"
                : string.Join(",", curve.TempOffsetDown.Select(value => value.ToString(CultureInfo.InvariantCulture)));
            return "source=" + FirstNonEmpty(curve.Source, SystemPowerSourceUnknown)
                + ";temps=" + temps
                + ";speeds=" + speeds
                + ";offsets=" + offsets;
        }

        /// <summary>
        /// True only for a non-null preset flagged as model-specific.
        /// </summary>
        private static bool IsTrustedModelPreset(FanCurvePreset preset)
        {
            return preset != null && preset.IsModelSpecific;
        }

        /// <summary>
        /// System.Text.Json writes byte[] as a base64 string, so values are widened to int[] to
        /// produce numeric arrays; null stays null.
        /// </summary>
        private static int[] ToFanCurveJsonArray(byte[] values)
        {
            return values == null ? null : values.Select(value => (int)value).ToArray();
        }

        /// <summary>
        /// Maps the bounds to the lowercase field names the page reads; null bounds give null.
        /// </summary>
        private static object BuildFanCurveBoundsPayload(EcDataParser.FanCurveBounds bounds)
        {
            if (bounds == null)
            {
                return null;
            }

            return new
            {
                minTemp = bounds.MinTemp,
                maxTemp = bounds.MaxTemp,
                maxSpeed = bounds.MaxSpeed,
                defaultTemps = ToFanCurveJsonArray(bounds.DefaultTemps),
                defaultSpeeds = ToFanCurveJsonArray(bounds.DefaultSpeeds),
                source = bounds.Source
            };
        }

        /// <summary>
        /// Builds a default curve from the preset alone, using the preset's display temperatures,
        /// normalized speeds and a down-offset of 3 at every step. The result has the same shape as
        /// the snapshot path in BuildDefaultFanCurve.
        /// </summary>
        private object BuildPresetDefaultFanCurve(string fan, FanCurvePreset preset, bool isGpu)
        {
            byte[] displayTemps = BuildPresetDisplayTemps(isGpu ? preset.GpuTemps : preset.CpuTemps);
            byte[] defaultSpeeds = NormalizeSpeeds(isGpu ? preset.GpuSpeeds : preset.CpuSpeeds, FanCurveSpeedMax);
            byte[] tempOffsets = Enumerable.Repeat((byte)3, 6).ToArray();
            EcDataParser.FanCurveBounds bounds = new EcDataParser.FanCurveBounds
            {
                MinTemp = displayTemps[0],
                MaxTemp = displayTemps[displayTemps.Length - 1],
                MaxSpeed = FanCurveSpeedMax,
                DefaultTemps = displayTemps,
                DefaultSpeeds = defaultSpeeds,
                Source = preset.Source
            };

            return new
            {
                success = true,
                fan = isGpu ? "gpu" : "cpu",
                temps = ToFanCurveJsonArray(displayTemps),
                speeds = ToFanCurveJsonArray(defaultSpeeds),
                offsets = ToFanCurveJsonArray(tempOffsets),
                bounds = BuildFanCurveBoundsPayload(bounds)
            };
        }

        /// <summary>
        /// For a seven-point preset the first point is forced to 0, matching the shape of display
        /// temperatures elsewhere. For example, [35,45,55,65,75,85,95] becomes
        /// [0,45,55,65,75,85,95].
        /// </summary>
        private static byte[] BuildPresetDisplayTemps(byte[] presetTemps)
        {
            byte[] temps = NormalizeTemperatures(presetTemps);
            if (temps.Length == 7)
            {
                temps[0] = 0;
                // If zeroing the first point makes the curve invalid, the normalized preset is
                // returned without that change.
                return IsValidTemperatureCurve(temps) ? temps : NormalizeTemperatures(presetTemps);
            }
            return temps;
        }

        /// <summary>
        /// Turns six writable thresholds into seven display points behind a fixed 0. Missing
        /// thresholds are filled from bounds.DefaultTemps at the next index, and every value is
        /// clamped to 0..100.
        /// </summary>
        private static byte[] BuildDisplayTemps(byte[] writableThresholds, EcDataParser.FanCurveBounds bounds)
        {
            byte[] displayTemps = new byte[7];
            displayTemps[0] = 0;
            for (int i = 0; i < 6; i++)
            {
                // For example, thresholds [45,55,65] with defaults [30,40,50,60,70,80,90] give
                // [0,45,55,65,70,80,90].
                int temp = writableThresholds != null && i < writableThresholds.Length
                    ? writableThresholds[i]
                    : bounds.DefaultTemps[Math.Min(i + 1, bounds.DefaultTemps.Length - 1)];
                displayTemps[i + 1] = (byte)Math.Max(0, Math.Min(100, temp));
            }
            // A rebuilt set that fails validation is replaced by the normalized default
            // temperatures.
            return IsValidTemperatureCurve(displayTemps) ? displayTemps : NormalizeTemperatures(bounds.DefaultTemps);
        }
    }
}
