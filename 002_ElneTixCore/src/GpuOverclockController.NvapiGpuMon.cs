/*
 * Reads GPU telemetry and private driver state through NVAPI entry points that are resolved by
 * numeric ID through `_queryInterface`. Each query follows the same pattern. It allocates a byte
 * buffer, writes a header word (plus a presence mask or index where the query needs one), runs the
 * call through `InvokePinned`, and treats any nonzero status as failure. It then reads fixed
 * offsets out of the returned bytes. The `Apply` methods merge normalized readings into a shared
 * `GpuTelemetry` object and report whether anything was filled. The `Probe` methods wrap each
 * private entry point's outcome as a `GpuNvapiPrivateProbe` status record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;

namespace ElneTix.Core
{
    public sealed partial class GpuOverclockController
    {
        private sealed partial class NvapiClient : IDisposable
        {
            /// <summary>
            /// Reads a voltage-rail info buffer, then a status buffer for the same rails, and
            /// copies NVVDD and MSVDD readings into `telemetry`. Returns true only when at least
            /// one field receives a new non-null value. Any thrown exception yields false and
            /// leaves already-written fields as they are.
            /// </summary>
            private bool ApplyGpuMonVoltageRails(IntPtr gpu, GpuTelemetry telemetry)
            {
                try
                {
                    var queryInfo = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateVoltageRailInfoId);
                    var queryStatus = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateVoltageRailStatusId);
                    // Both entry points are needed, because the status query is driven by the
                    // presence mask that the info query returns.
                    if (queryInfo == null || queryStatus == null) return false;
                    var info = new byte[6220];
                    WriteUInt32(info, 0, 0x0002184C);
                    if (InvokePinned(info, ptr => queryInfo(gpu, ptr)) != 0) return false;
                    var presence = ReadUInt32(info, 4);
                    // An empty presence mask means no rails to read, so the status query is
                    // skipped.
                    if (presence == 0) return false;
                    var status = new byte[5664];
                    WriteUInt32(status, 0, 0x00021620);
                    // The status request echoes the info presence mask so the driver fills the
                    // same rail slots.
                    WriteUInt32(status, 4, presence);
                    if (InvokePinned(status, ptr => queryStatus(gpu, ptr)) != 0) return false;
                    var changed = false;
                    for (var i = 0; i < AfterburnerVfCurveContextSize; i++)
                    {
                        // Each set bit i selects one rail. The info and status buffers use
                        // different per-rail strides, 192 and 172 bytes. For example, bit 2 reads
                        // its type at info offset 80+384=464, its rail value at status offset
                        // 164+344=508, and its sensed value at 540.
                        if ((presence & (1u << i)) == 0) continue;
                        var infoCtx = 80 + i * 192;
                        var voltageType = ReadInt32(info, infoCtx);
                        var statusCtx = 164 + i * 172;
                        var rail = ReadInt32(status, statusCtx);
                        var sense = ReadInt32(status, statusCtx + 32);
                        switch (voltageType)
                        {
                            case 1:
                                {
                                    var old = telemetry.nvvddVoltage;
                                    // A reading that fails normalization keeps the previous value
                                    // rather than clearing it, so `changed` turns true only on a
                                    // new non-null value.
                                    telemetry.nvvddVoltage = NormalizeGpuMonVoltageMicrovolts(rail) ?? telemetry.nvvddVoltage;
                                    changed |= telemetry.nvvddVoltage != null && old != telemetry.nvvddVoltage;
                                    // The generic voltage is filled from NVVDD only when it is
                                    // still empty, so an existing value is never overwritten.
                                    telemetry.voltage = telemetry.voltage ?? telemetry.nvvddVoltage;
                                    var oldSense = telemetry.nvvddSensedVoltage;
                                    telemetry.nvvddSensedVoltage = NormalizeGpuMonVoltageMicrovolts(sense) ?? telemetry.nvvddSensedVoltage;
                                    changed |= telemetry.nvvddSensedVoltage != null && oldSense != telemetry.nvvddSensedVoltage;
                                    break;
                                }
                            // Rails of type 3 map to MSVDD. Only the rail value is used here, not
                            // the sensed value, and other rail types are ignored.
                            case 3:
                                {
                                    var oldValue = telemetry.msvddVoltage;
                                    telemetry.msvddVoltage = NormalizeGpuMonVoltageMicrovolts(rail) ?? telemetry.msvddVoltage;
                                    changed |= telemetry.msvddVoltage != null && oldValue != telemetry.msvddVoltage;
                                    break;
                                }
                        }
                    }
                    return changed;
                }
                catch { return false; }
            }

            /// <summary>
            /// Reads the GPU's PCIe generation and link width and fills those telemetry fields only
            /// where they are still null. The result is true whenever either value passes
            /// normalization, even if the field already held a value and was left unchanged.
            /// </summary>
            private bool ApplyGpuMonPcieInfo(IntPtr gpu, GpuTelemetry telemetry)
            {
                try
                {
                    var query = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivatePcieInfoId);
                    if (query == null) return false;
                    var info = new byte[180];
                    WriteUInt32(info, 0, 0x000400B4);
                    if (InvokePinned(info, ptr => query(gpu, ptr)) != 0) return false;
                    // Generation and width are 32-bit integers at fixed offsets 40 and 44 of the
                    // 180-byte reply.
                    var gen = ReadInt32(info, 40);
                    var width = ReadInt32(info, 44);
                    var normalizedGen = NormalizeGpuMonPcieGen(gen);
                    var normalizedWidth = NormalizeGpuMonPcieLinkWidth(width);
                    var changed = false;
                    if (normalizedGen.HasValue)
                    {
                        telemetry.pcieGpuGen = telemetry.pcieGpuGen ?? normalizedGen.Value;
                        changed = true;
                    }
                    if (normalizedWidth.HasValue)
                    {
                        telemetry.pcieGpuLinkWidth = telemetry.pcieGpuLinkWidth ?? normalizedWidth.Value;
                        changed = true;
                    }
                    return changed;
                }
                catch { return false; }
            }

            /// <summary>
            /// Shared reader for the power-monitor info/status pair. The caller supplies the info
            /// header word, info size, sensor-type offset, status header word and status size, so
            /// one loop serves several buffer layouts. Sensor types F5, F6, D4 and D7 fill NVVDD,
            /// MSVDD, total system power and TGP. A field is filled only while it is still null, so
            /// a value that is already present always wins. Returns true when any field was filled,
            /// and false on any failure or exception.
            /// </summary>
            private bool ApplyGpuMonPowerMonitorCore(
                IntPtr gpu,
                GpuTelemetry telemetry,
                uint infoVersion,
                int infoSize,
                int infoSensorTypeOffset,
                uint statusVersion,
                int statusSize)
            {
                try
                {
                    var queryInfo = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivatePowerMonitorInfoId);
                    var queryStatus = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivatePowerMonitorStatusId);
                    if (queryInfo == null || queryStatus == null) return false;
                    var info = new byte[infoSize];
                    WriteUInt32(info, 0, infoVersion);
                    if (InvokePinned(info, ptr => queryInfo(gpu, ptr)) != 0) return false;
                    // The presence mask is read from the offset named by `NvapiMaxPstates`, not
                    // from offset 4 as in the voltage-rail reader.
                    var presence = ReadUInt32(info, NvapiMaxPstates);
                    if (presence == 0) return false;
                    var status = new byte[statusSize];
                    WriteUInt32(status, 0, statusVersion);
                    WriteUInt32(status, 4, presence);
                    if (InvokePinned(status, ptr => queryStatus(gpu, ptr)) != 0) return false;

                    var changed = false;
                    for (var i = 0; i < AfterburnerVfCurveContextSize; i++)
                    {
                        if ((presence & (1u << i)) == 0) continue;
                        // Sensor types are single bytes on a 60-byte stride starting at the
                        // caller's offset. Status entries use a 216-byte stride from offset 120,
                        // so entry 1 starts at 336.
                        var sensorType = ReadByte(info, infoSensorTypeOffset + i * 60);
                        var entry = 120 + i * 216;
                        var currentPower = ReadInt32(status, entry);
                        var ratedPower = ReadInt32(status, entry + 4);
                        var defaultPower = ReadInt32(status, entry + 8);
                        switch (sensorType)
                        {
                            // Sensors of type F7 are skipped entirely.
                            case 0xF7:
                                continue;
                            case 0xF5:
                                if (telemetry.nvvddVoltage == null)
                                {
                                    // The raw reading is divided by 1000 before voltage
                                    // normalization. For example, 875000 becomes 875.0 mV, which
                                    // lies inside the accepted 100–2500 mV window.
                                    var normalized = NormalizeGpuMonVoltageMv(currentPower / 1000d);
                                    if (normalized.HasValue)
                                    {
                                        telemetry.nvvddVoltage = normalized;
                                        changed = true;
                                    }
                                }
                                // Runs even when NVVDD was already set, so the generic voltage
                                // also picks up an NVVDD value supplied by an earlier reader.
                                telemetry.voltage = telemetry.voltage ?? telemetry.nvvddVoltage;
                                break;
                            case 0xF6:
                                if (telemetry.msvddVoltage == null)
                                {
                                    var normalized = NormalizeGpuMonVoltageMv(currentPower / 1000d);
                                    if (normalized.HasValue)
                                    {
                                        telemetry.msvddVoltage = normalized;
                                        changed = true;
                                    }
                                }
                                break;
                            case 0xD4:
                                if (telemetry.totalSystemPower == null)
                                {
                                    // Power readings use the same divide-by-1000 rule. For
                                    // example, 145300 becomes 145.3 W, which lies inside the
                                    // accepted 0.05–1000 W range.
                                    var normalized = NormalizeGpuMonPowerWatts(currentPower / 1000d);
                                    if (normalized.HasValue)
                                    {
                                        telemetry.totalSystemPower = normalized;
                                        changed = true;
                                    }
                                }
                                break;
                            case 0xD7:
                                if (telemetry.tgpPower == null)
                                {
                                    var normalized = NormalizeGpuMonPowerWatts(currentPower / 1000d);
                                    if (normalized.HasValue)
                                    {
                                        telemetry.tgpPower = normalized;
                                        changed = true;
                                    }
                                }
                                // `powerDraw` falls back to TGP only when it has no value yet.
                                telemetry.powerDraw = telemetry.powerDraw ?? telemetry.tgpPower;
                                break;
                        }
                    }
                    return changed;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Scans every 4-byte word from offset 8 to the end of `status` and keeps anything that
            /// looks like a temperature. Words between 0x0F00 and 0x8200 are read as 8.8 fixed
            /// point, so 0x4B80 gives 75.5. Plain integers from 15 to 130 are taken as whole
            /// degrees.
            /// </summary>
            private static List<double> ExtractGpuMonTemperatures(byte[] status)
            {
                var values = new List<double>();
                for (var offset = 8; offset <= status.Length - 4; offset += 4)
                {
                    var raw = ReadInt32(status, offset);
                    double? value = null;
                    if (raw >= 0x0F00 && raw <= 0x8200)
                        value = Math.Round(raw / 256.0, 1);
                    else if (raw >= 15 && raw <= 130)
                        value = raw;
                    // Skips a value within 0.1 of one already collected, so the same temperature
                    // seen in two formats or two slots is listed once. Order of first appearance
                    // is kept.
                    if (value != null && !values.Any(item => Math.Abs(item - value.Value) < 0.1))
                        values.Add(value.Value);
                }
                return values;
            }

            /// <summary>
            /// Picks the target temperature from up to four policy records, each 0x150 bytes apart.
            /// A record with role 0 is taken at once and ends the search. Otherwise the last record
            /// with role 1 is used. Any other role is ignored.
            /// </summary>
            private static double? ExtractGpuMonTargetTemperature(byte[] status, int policyCount)
            {
                // A negative `policyCount` becomes 0 and anything above 4 becomes 4, so at most
                // four records are read.
                var samples = Math.Min(Math.Max(policyCount, 0), 4);
                int? primary = null;
                for (var i = 0; i < samples; i++)
                {
                    var role = ReadInt32(status, 8 + i * 0x150);
                    var raw = ReadInt32(status, NvapiMaxPstates + i * 0x150);
                    if (role == 0)
                    {
                        primary = raw;
                        break;
                    }
                    if (role == 1)
                        primary = raw;
                }

                // Returns null when no record had role 0 or 1. Otherwise the raw value is
                // converted from 8.8 fixed point.
                return primary == null ? null : NormalizeGpuMonTargetTemperature(primary.Value);
            }

            /// <summary>
            /// Core and memory clocks sit in the same buffer, each with its own validity byte. The
            /// core clock value is at offset 4 with its flag at 8, and the memory clock value is at
            /// 36 with its flag at 40.
            /// </summary>
            private static GpuMonClockPair ExtractGpuMonClocks(byte[] buffer)
            {
                return new GpuMonClockPair
                {
                    core = ReadGpuMonClockMhz(buffer, 4, 8),
                    memory = ReadGpuMonClockMhz(buffer, 36, 40),
                };
            }

            private static double? ReadGpuMonClockMhz(byte[] buffer, int valueOffset, int validOffset)
            {
                // Bit 0 of the validity byte must be set. Otherwise the clock is reported as
                // missing, whatever the value word holds.
                if ((ReadByte(buffer, validOffset) & 0x01) == 0) return null;
                return NormalizeGpuMonClockMhz(ReadInt32(buffer, valueOffset));
            }

            private static double? NormalizeGpuMonClockMhz(int raw)
            {
                if (raw <= 0) return null;
                // Values above 30000 are treated as kHz and scaled down. For example, 1800000
                // becomes 1800.0 MHz, while 1800 stays 1800. A scaled result still above 30000 is
                // rejected.
                var normalized = raw > 30000 ? raw / 1000.0 : raw;
                if (normalized <= 0 || normalized > 30000) return null;
                return Math.Round(normalized, 1);
            }

            private static double? ReadGpuMonPercent(byte[] buffer, int offset)
            {
                var value = ReadInt32(buffer, offset);
                // Only 0 to 100 inclusive counts as a percentage. Anything else yields null rather
                // than a clamped value.
                return value < 0 || value > 100 ? (double?)null : value;
            }

            /// <summary>
            /// Maps the low six perf-cap bits to short labels in fixed bit order, so a mask of 0x03
            /// gives `Pwr` and `Thml`. A mask with none of these bits set, including one with only
            /// higher bits set, yields the single label `None`.
            /// </summary>
            private static List<string> BuildGpuMonPerfCapFlags(uint mask)
            {
                var flags = new List<string>();
                if ((mask & 0x01) != 0) flags.Add("Pwr");
                if ((mask & 0x02) != 0) flags.Add("Thml");
                if ((mask & 0x04) != 0) flags.Add("VRel");
                if ((mask & 0x08) != 0) flags.Add("VOp");
                if ((mask & 0x10) != 0) flags.Add("Util");
                if ((mask & 0x20) != 0) flags.Add("SLI");
                if (flags.Count == 0) flags.Add("None");
                return flags;
            }

            private static double? NormalizeGpuMonPowerWatts(double watts)
            {
                if (double.IsNaN(watts) || double.IsInfinity(watts)) return null;
                // Readings at or below 0.05 W are treated as absent rather than as zero draw, and
                // readings above 1000 W are rejected.
                if (watts <= 0.05 || watts > 1000) return null;
                return Math.Round(watts, 2);
            }

            private static double? NormalizeGpuMonTargetTemperature(int fixedPointCelsius)
            {
                if (fixedPointCelsius <= 0) return null;
                // The input is 8.8 fixed point. For example, 0x5700 (22272) divided by 256 gives
                // 87.0 °C. Results outside 30–130 °C are rejected.
                var celsius = fixedPointCelsius / 256.0;
                if (celsius < 30 || celsius > 130) return null;
                return Math.Round(celsius, 1);
            }

            private static int? NormalizeGpuMonPcieGen(int value)
            {
                // Only generations 1 through 8 are accepted, and zero or negative values mean
                // unknown.
                if (value <= 0 || value > 8) return null;
                return value;
            }

            private static int? NormalizeGpuMonPcieLinkWidth(int value)
            {
                return IsGpuMonPcieLinkWidth(value) ? value : (int?)null;
            }

            private static double? NormalizeGpuMonVoltageMv(double millivolts)
            {
                if (double.IsNaN(millivolts) || double.IsInfinity(millivolts)) return null;
                // The lower bound is exclusive, so exactly 100 mV is rejected. Results are rounded
                // to 0.1 mV.
                if (millivolts <= 100 || millivolts > 2500) return null;
                return Math.Round(millivolts, 1);
            }

            private static double? NormalizeGpuMonVoltageMicrovolts(int raw)
            {
                if (raw <= 0) return null;
                // Tries the raw value as microvolts first, then as millivolts. For example, 850000
                // gives 850 mV on the first try. A raw 850 gives 0.85 mV and fails, then passes as
                // 850 mV. A raw 3000000 fails both tries.
                return NormalizeGpuMonVoltageMv(raw / 1000.0) ?? NormalizeGpuMonVoltageMv(raw);
            }

            /// <summary>
            /// Resolves every catalog entry through `_queryInterface`. The entry is listed whether
            /// or not the driver exposes it, and a zero pointer marks it unavailable. The ID is
            /// shown as eight uppercase hex digits, so 0x1A2B becomes "0x00001A2B".
            /// </summary>
            private List<GpuNvapiPrivateInterface> BuildPrivateInterfaces()
            {
                return BuildNvapiPrivateInterfaceCatalog().Select(item =>
                {
                    var pointer = _queryInterface(item.id);
                    return new GpuNvapiPrivateInterface
                    {
                        key = item.key,
                        label = item.label,
                        category = item.category,
                        id = item.id,
                        idHex = "0x" + item.id.ToString("X8", CultureInfo.InvariantCulture),
                        available = pointer != IntPtr.Zero,
                        pointer = FormatNvapiPrivatePointer(pointer),
                        readOnly = item.readOnly,
                        writeCandidate = item.writeCandidate,
                        source = "nvapi64.dll / nvapi_QueryInterface",
                        note = item.note,
                        feature = item.feature,
                    };
                }).ToList();
            }

            /// <summary>
            /// Runs the six probes in a fixed order and returns one record per probe. Each probe
            /// checks the resolved interface list itself, so an unavailable entry still produces a
            /// record.
            /// </summary>
            private List<GpuNvapiPrivateProbe> BuildPrivateProbes(IntPtr gpu, List<GpuNvapiPrivateInterface> interfaces)
            {
                return new List<GpuNvapiPrivateProbe>
                {
                    ProbeQboostControllerInfo(interfaces),
                    ProbeWhisperPoll(interfaces),
                    ProbeDNotifierRead(gpu, interfaces),
                    ProbeRtd3Coproc(gpu, interfaces),
                    ProbeDcPowerTable(gpu, interfaces),
                    ProbeBb2BatteryData(interfaces),
                };
            }

            /// <summary>
            /// Reports whether Dynamic Boost is active for the first usable QBoost controller. The
            /// controller search must succeed first, because its index picks both the policy mask
            /// and the per-controller record in the buffer. Returns false with a message when an
            /// entry point is missing or the call fails. Otherwise it returns true, with `enabled`
            /// set only when both the SBIOS and driver bytes equal 1.
            /// </summary>
            private bool TryReadDynamicBoostState(out bool enabled, out string message, out int controllerIndex)
            {
                enabled = false;
                controllerIndex = -1;
                if (!TryFindQboostControllerIndex(out controllerIndex, out message)) return false;
                var query = GetNvapiDelegate<NvapiPrivateBufferDelegate>(_queryInterface, NvapiPrivateDynamicBoostPollId);
                if (query == null)
                {
                    message = "PPAB：当前驱动未开放 GPUMON Dynamic Boost 状态读取入口。";
                    return false;
                }

                var buffer = new byte[0x10C88];
                WriteUInt32(buffer, 0, (uint)SafePolicyMask(controllerIndex));
                WriteUInt32(buffer, 4, 0x10C88);
                // Controller records are 0x64 bytes each from offset 8, so controller 2 starts at
                // 208. Setting its first byte to 1 marks that record as requested.
                var requestOffset = 8 + controllerIndex * 0x64;
                if (IsRangeAvailable(buffer, requestOffset, 1)) buffer[requestOffset] = 1;
                var status = InvokePinned(buffer, ptr => query(ptr));
                if (status != 0)
                {
                    message = "PPAB：GPUMON Dynamic Boost 状态读取失败：" + NvapiStatusMessage(status);
                    return false;
                }

                // The SBIOS and driver bytes sit at 0x44 and 0x45 within the same record stride.
                // For controller 2 that is 268 and 269.
                var sbios = ReadByte(buffer, 0x44 + controllerIndex * 0x64);
                var driver = ReadByte(buffer, 0x45 + controllerIndex * 0x64);
                enabled = sbios == 0x01 && driver == 0x01;
                message = enabled
                    ? "PPAB：GPUMON Dynamic Boost 状态为启用。"
                    : $"PPAB：GPUMON Dynamic Boost 状态为关闭或受限（SBIOS={sbios} / Driver={driver}）。";
                return true;
            }

            /// <summary>
            /// Reads the current D-Notifier level from the policy buffer. The outputs are
            /// pre-filled with level 1, its label and a "not read" message, so a caller receives
            /// usable defaults on failure. On success `rawLevel` holds the driver value, and
            /// `level` holds its normalized form.
            /// </summary>
            private bool TryReadDNotifierState(IntPtr gpu, out int level, out int rawLevel, out string label, out string message)
            {
                level = 1;
                rawLevel = 0;
                label = FormatDNotifierLevel(level);
                message = "D-Notifier：尚未读取。";
                var query = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, 0x67F31384);
                if (query == null)
                {
                    message = "D-Notifier：当前驱动未开放 GPUMON D-Notifier 读取入口。";
                    return false;
                }

                var buffer = new byte[GpuMonDNotifierPolicyBufferSize];
                WriteUInt32(buffer, 0, 0x000F4BF4);
                var status = InvokePinned(buffer, ptr => query(gpu, ptr));
                if (status != 0)
                {
                    message = "D-Notifier：读取 GPUMON D-Notifier policy 失败：" + NvapiStatusMessage(status);
                    return false;
                }

                rawLevel = ReadInt32(buffer, GpuMonDNotifierCurrentOffset);
                level = NormalizeDNotifierLevel(rawLevel);
                label = FormatDNotifierLevel(level);
                message = "D-Notifier：已读取 " + label + "（raw=" + rawLevel.ToString(CultureInfo.InvariantCulture) + "）。";
                return true;
            }

            /// <summary>
            /// Reads the QBoost controller table and returns the first controller whose byte at
            /// 0x1c equals 1 and whose byte at 0x7b is nonzero. Records are 0xC4 bytes apart, so
            /// candidate 1 checks offsets 224 and 319. `controllerIndex` stays -1 when none
            /// qualifies.
            /// </summary>
            private bool TryFindQboostControllerIndex(out int controllerIndex, out string message)
            {
                controllerIndex = -1;
                var query = GetNvapiDelegate<NvapiPrivateBufferDelegate>(_queryInterface, NvapiPrivateQboostControllerInfoId);
                if (query == null)
                {
                    message = "PPAB：当前驱动未开放 QBoost controller info 入口。";
                    return false;
                }

                var buffer = new byte[0x189C];
                // This entry point takes no GPU handle, and its header word goes at offset 4, not
                // offset 0.
                WriteUInt32(buffer, 4, 0x0001189C);
                var status = InvokePinned(buffer, ptr => query(ptr));
                if (status != 0)
                {
                    message = "PPAB：QBoost controller info 读取失败：" + NvapiStatusMessage(status);
                    return false;
                }

                for (var candidate = 0; candidate < AfterburnerVfCurveContextSize; candidate++)
                {
                    var offset = candidate * 0xC4;
                    if (ReadByte(buffer, 0x1c + offset) == 0x01 && ReadByte(buffer, 0x7b + offset) != 0)
                    {
                        controllerIndex = candidate;
                        message = "PPAB：已找到 QBoost controller #" + candidate.ToString(CultureInfo.InvariantCulture) + "。";
                        return true;
                    }
                }
                message = "PPAB：未找到有效 QBoost controller。";
                return false;
            }

            /// <summary>
            /// Reports the QBoost controller table as a probe record without calling any Dynamic
            /// Boost write entry. It proceeds when either the controller-info or the poll interface
            /// resolved. Finding no controller still counts as a successful probe, with "not found"
            /// as the value.
            /// </summary>
            private GpuNvapiPrivateProbe ProbeQboostControllerInfo(List<GpuNvapiPrivateInterface> interfaces)
            {
                if (!HasPrivateInterface(interfaces, "qboostControllerInfo") &&
                    !HasPrivateInterface(interfaces, "dynamicBoostPoll"))
                {
                    return PrivateProbeUnavailable("dynamicBoostPoll", "Dynamic Boost 状态轮询", "QBoost controller info 入口未解析。");
                }

                try
                {
                    var query = GetNvapiDelegate<NvapiPrivateBufferDelegate>(_queryInterface, NvapiPrivateQboostControllerInfoId);
                    if (query == null)
                    {
                        return PrivateProbeUnavailable("dynamicBoostPoll", "Dynamic Boost 状态轮询", "QBoost controller info 函数指针为空。");
                    }

                    var buffer = new byte[0x189C];
                    WriteUInt32(buffer, 4, 0x0001189C);
                    var status = InvokePinned(buffer, ptr => query(ptr));
                    if (status != 0)
                    {
                        return PrivateProbeStatus("dynamicBoostPoll", "Dynamic Boost 状态轮询", status, "QBoost controller info 读取失败。");
                    }

                    // The candidate-count byte at 0x0a appears only in the detail text. The search
                    // loop below scans all slots regardless of this count.
                    var candidates = ReadByte(buffer, 0x0a);
                    var selected = -1;
                    // Uses the same selection rule as `TryFindQboostControllerIndex`: first slot
                    // with byte 0x1c equal to 1 and byte 0x7b nonzero.
                    for (var candidate = 0; candidate < AfterburnerVfCurveContextSize; candidate++)
                    {
                        var offset = candidate * 0xC4;
                        if (ReadByte(buffer, 0x1c + offset) == 0x01 && ReadByte(buffer, 0x7b + offset) != 0)
                        {
                            selected = candidate;
                            break;
                        }
                    }

                    var value = selected >= 0 ? "QBoost #" + selected.ToString(CultureInfo.InvariantCulture) : "未找到控制器";
                    var detail = "controllerCandidates=" + candidates.ToString(CultureInfo.InvariantCulture) + "；" +
                                 "version=0x1189C；仅读取 controller info，不调用 Dynamic Boost 写入入口。";
                    return PrivateProbeOk("dynamicBoostPoll", "Dynamic Boost 状态轮询", value, detail);
                }
                catch (Exception ex)
                {
                    return PrivateProbeException("dynamicBoostPoll", "Dynamic Boost 状态轮询", ex);
                }
            }

            /// <summary>
            /// Makes no native call. A resolved entry is reported as `pending`, with `probed`
            /// false, so it is distinct from a real read.
            /// </summary>
            private GpuNvapiPrivateProbe ProbeWhisperPoll(List<GpuNvapiPrivateInterface> interfaces)
            {
                if (!HasPrivateInterface(interfaces, "whisperPoll"))
                {
                    return PrivateProbeUnavailable("whisperPoll", "Whisper Mode 状态轮询", "Whisper poll 入口未解析。");
                }

                return new GpuNvapiPrivateProbe
                {
                    key = "whisperPoll",
                    label = "Whisper Mode 状态轮询",
                    probed = false,
                    success = false,
                    status = "pending",
                    value = "入口已解析",
                    source = "NVAPI 私有接口",
                    detail = "该入口依赖 WM2 platform / T-band 索引，当前版本只展示入口状态，不调用写入族。",
                };
            }

            /// <summary>
            /// Reports the D-Notifier level through `TryReadDNotifierState`. A failed read becomes
            /// a `warn` record rather than an exception. For raw levels 0 to 3, it queries the
            /// policy buffer a second time to add that level's limit to the detail text.
            /// </summary>
            private GpuNvapiPrivateProbe ProbeDNotifierRead(IntPtr gpu, List<GpuNvapiPrivateInterface> interfaces)
            {
                if (!HasPrivateInterface(interfaces, "dNotifierRead"))
                {
                    return PrivateProbeUnavailable("dNotifierRead", "D-Notifier 读取", "D-Notifier read 入口未解析。");
                }

                try
                {
                    if (!TryReadDNotifierState(gpu, out var level, out var rawLevel, out var label, out var message))
                    {
                        return new GpuNvapiPrivateProbe
                        {
                            key = "dNotifierRead",
                            label = "D-Notifier 读取",
                            probed = true,
                            success = false,
                            status = "warn",
                            value = "读取失败",
                            source = "NVAPI 私有接口",
                            detail = message,
                        };
                    }

                    var detail = "currentIndex=" + level.ToString(CultureInfo.InvariantCulture) + "；" +
                                 "raw=" + rawLevel.ToString(CultureInfo.InvariantCulture);
                    // Raw levels outside 0–3 get no limit lookup, which keeps the table index
                    // within its four entries.
                    if (rawLevel >= 0 && rawLevel < 4)
                    {
                        var policy = new byte[GpuMonDNotifierPolicyBufferSize];
                        WriteUInt32(policy, 0, 0x000F4BF4);
                        int limit = 0;
                        var query = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, 0x67F31384);
                        if (query != null && InvokePinned(policy, ptr => query(gpu, ptr)) == 0)
                        {
                            // Limit entries are 12 bytes apart, so raw level 2 reads at
                            // `GpuMonDNotifierLimitTableOffset + 24`. If this second query fails,
                            // the reported limit stays 0.
                            limit = ReadInt32(policy, GpuMonDNotifierLimitTableOffset + rawLevel * 12);
                        }
                        detail += "；limit=" + limit.ToString(CultureInfo.InvariantCulture) + " mW";
                    }

                    return PrivateProbeOk("dNotifierRead", "D-Notifier 读取", label, detail);
                }
                catch (Exception ex)
                {
                    return PrivateProbeException("dNotifierRead", "D-Notifier 读取", ex);
                }
            }

            /// <summary>
            /// Reads the runtime D3 coprocessor info block. The value text depends only on bit 0 of
            /// the word at offset 56. The response status, state byte, flags and support type are
            /// passed through to the detail text.
            /// </summary>
            private GpuNvapiPrivateProbe ProbeRtd3Coproc(IntPtr gpu, List<GpuNvapiPrivateInterface> interfaces)
            {
                if (!HasPrivateInterface(interfaces, "rtd3Coproc"))
                {
                    return PrivateProbeUnavailable("rtd3Coproc", "RTD3 coproc info", "RTD3 coproc 入口未解析。");
                }

                try
                {
                    var query = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateRtd3CoprocId);
                    if (query == null)
                    {
                        return PrivateProbeUnavailable("rtd3Coproc", "RTD3 coproc info", "RTD3 coproc 函数指针为空。");
                    }

                    var buffer = new byte[0x60];
                    WriteUInt32(buffer, 0, 0x00070060);
                    var status = InvokePinned(buffer, ptr => query(gpu, ptr));
                    if (status != 0)
                    {
                        return PrivateProbeStatus("rtd3Coproc", "RTD3 coproc info", status, "runtime D3 info 读取失败。");
                    }

                    // A nonzero response status inside the buffer does not turn the probe into a
                    // warning. It is only reported in the detail text.
                    var responseStatus = ReadInt32(buffer, 4);
                    var state = ReadByte(buffer, 36);
                    var flags = ReadInt32(buffer, 8);
                    var runtimeD3Enabled = (ReadInt32(buffer, 56) & 0x01) != 0;
                    var supportType = ReadInt32(buffer, 60);
                    var value = runtimeD3Enabled ? "RTD3 Enabled" : "RTD3 Disabled";
                    var detail = "responseStatus=" + responseStatus.ToString(CultureInfo.InvariantCulture) + "；" +
                                 "state=" + FormatRtd3State(state) + "；" +
                                 "flags=0x" + flags.ToString("X", CultureInfo.InvariantCulture) + "；" +
                                 "supportType=" + supportType.ToString(CultureInfo.InvariantCulture);
                    return PrivateProbeOk("rtd3Coproc", "RTD3 coproc info", value, detail);
                }
                catch (Exception ex)
                {
                    return PrivateProbeException("rtd3Coproc", "RTD3 coproc info", ex);
                }
            }

            /// <summary>
            /// Queries the DC power table twice, for location 1 and then location 0, each with a
            /// fresh request and response buffer. An attempt counts only when both the call status
            /// and the response's first word are zero. One success is enough for an `ok` record.
            /// Table contents are not parsed; only per-attempt status codes are reported.
            /// </summary>
            private GpuNvapiPrivateProbe ProbeDcPowerTable(IntPtr gpu, List<GpuNvapiPrivateInterface> interfaces)
            {
                if (!HasPrivateInterface(interfaces, "dcPowerTable"))
                {
                    return PrivateProbeUnavailable("dcPowerTable", "DB-DC / ROS / DC Power Table", "DC power table 入口未解析。");
                }

                try
                {
                    var query = GetNvapiDelegate<NvapiPrivateDcPowerTableDelegate>(_queryInterface, NvapiPrivateDcPowerTableId);
                    if (query == null)
                    {
                        return PrivateProbeUnavailable("dcPowerTable", "DB-DC / ROS / DC Power Table", "DC power table 函数指针为空。");
                    }

                    var attempts = new List<string>();
                    var successes = 0;
                    var locations = new[] { 1, 0 };
                    foreach (var location in locations)
                    {
                        var request = new byte[NvapiMaxPstates];
                        var response = new byte[0x5F20];
                        // The request's first three words are 1, 1 and the location. The rest of
                        // the request stays zero.
                        WriteInt32(request, 0, 1);
                        WriteInt32(request, 4, 1);
                        WriteInt32(request, 8, location);
                        // Both buffers are pinned for the same call, because the entry point takes
                        // separate request and response pointers.
                        var status = InvokePinned(request, response, (reqPtr, resPtr) => query(gpu, reqPtr, resPtr));
                        var responseStatus = ReadInt32(response, 0);
                        if (status == 0 && responseStatus == 0) successes++;
                        attempts.Add("loc" + location.ToString(CultureInfo.InvariantCulture) + ":api=" + status.ToString(CultureInfo.InvariantCulture) + "/resp=" + responseStatus.ToString(CultureInfo.InvariantCulture));
                    }

                    // The count is shown against two attempts. For example, one success gives
                    // "1/2".
                    var value = successes > 0 ? "读取到 " + successes.ToString() + "/2" : "读取失败";
                    var probeStatus = successes > 0 ? "ok" : "warn";
                    return new GpuNvapiPrivateProbe
                    {
                        key = "dcPowerTable",
                        label = "DB-DC / ROS / DC Power Table",
                        probed = true,
                        success = successes > 0,
                        status = probeStatus,
                        value = value,
                        source = "NVAPI 私有接口",
                        detail = String.Join("；", attempts) + "；只读查询，不解析未确认表项。",
                    };
                }
                catch (Exception ex)
                {
                    return PrivateProbeException("dcPowerTable", "DB-DC / ROS / DC Power Table", ex);
                }
            }
        }
    }
}
