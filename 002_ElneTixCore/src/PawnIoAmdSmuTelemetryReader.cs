/*
 * Reads CPU temperature, socket power and rail-temperature values from an SMU power-management
 * table through a PawnIO device with the RyzenSMU module loaded, and caches each result as a
 * snapshot. GetSnapshot serializes callers on a private lock and returns a clone of the cached
 * snapshot while it is under a second old. Otherwise it opens the device once, takes a system-wide
 * named mutex and calls ReadSnapshotLocked, which resolves the table version and address,
 * refreshes and reads the table, and picks floats at fixed byte offsets. Both successes and
 * failures replace the cached snapshot and restart the one-second window.
 */
using System;
using System.Globalization;
using System.Threading;

#nullable enable

namespace ElneTix.Core
{
    public sealed class PawnIoAmdSmuTelemetryReader : IDisposable
    {
        /// <summary>
        /// Only this table version is supported; ResolvePmTableSize maps it to the size below and
        /// any other version to 0, which ends the read as "unsupported pm table".
        /// </summary>
        private const uint FireRangePmTableVersion = 0x621202;
        private const int FireRangePmTableSize = 2452;
        /// <summary>
        /// Byte offsets into the table; each is read as a 4-byte float by ReadSingle.
        /// </summary>
        private const int CpuTemperatureOffset = 0x438;
        private const int InfrastructureThmOffset = 0x2C;
        private const int SocketPowerOffset = 0x454;
        private const int CpuPowerRailTemperatureOffset = 208;
        /// <summary>
        /// Covers the highest offset read: 0x454 plus 4 bytes is 0x458, so a shorter table could
        /// not supply socket power.
        /// </summary>
        private const int MinimumPmTableTelemetrySize = 0x458;
        /// <summary>
        /// Serves both as the cache lifetime and as the timeout for the named mutex wait.
        /// </summary>
        private const int RefreshIntervalMs = 1000;

        /// <summary>
        /// GetSnapshot and Dispose both lock this, so a refresh and a dispose never overlap within
        /// the process.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly PawnIoDevice _device = new PawnIoDevice();
        /// <summary>
        /// Makes opening a one-shot attempt: after a failed open, EnsureReady returns false on
        /// every later call without retrying.
        /// </summary>
        private bool _openAttempted;
        private bool _moduleReady;
        /// <summary>
        /// MinValue makes the first GetSnapshot call always refresh.
        /// </summary>
        private DateTime _lastRefreshUtc = DateTime.MinValue;
        private AmdSmuTelemetrySnapshot _lastSnapshot = new AmdSmuTelemetrySnapshot { Status = "not opened" };

        public string LastStatus { get; private set; } = "not opened";
        public string LastError { get; private set; } = string.Empty;

        public AmdSmuTelemetrySnapshot GetSnapshot()
        {
            lock (_syncRoot)
            {
                // Example: a call 400 ms after the last refresh returns the cached clone; one at
                // 1000 ms or later refreshes. Because failures also set _lastRefreshUtc, a failing
                // driver is retried at most once a second.
                if ((DateTime.UtcNow - _lastRefreshUtc).TotalMilliseconds < RefreshIntervalMs)
                {
                    return _lastSnapshot.Clone();
                }

                try
                {
                    // The error comes from this class's LastError if set, otherwise from the
                    // device's.
                    if (!EnsureReady())
                        return MarkFailed("driver unavailable", FirstNonEmpty(LastError, _device.LastError));

                    // A Global-namespace mutex is shared across sessions, so processes using the
                    // same name are kept out while the table is read.
                    using (var smuMutex = new Mutex(false, @"Global\Access_PCI"))
                    {
                        var acquired = false;
                        try
                        {
                            try
                            {
                                acquired = smuMutex.WaitOne(RefreshIntervalMs);
                            }
                            catch (AbandonedMutexException)
                            {
                                // An abandoned mutex means the previous owner exited without
                                // releasing it; the wait still grants ownership, so it counts as
                                // acquired and must be released in finally.
                                acquired = true;
                            }

                            if (!acquired)
                                return MarkFailed("busy", "等待 Global\\Access_PCI 超时");

                            return ReadSnapshotLocked();
                        }
                        finally
                        {
                            // Released only when owned, since ReleaseMutex on a mutex this thread
                            // does not own throws.
                            if (acquired)
                                smuMutex.ReleaseMutex();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including one from a device call, becomes a cached "refresh
                    // failed" snapshot instead of propagating.
                    return MarkFailed("refresh failed", ex.Message);
                }
            }
        }

        private AmdSmuTelemetrySnapshot ReadSnapshotLocked()
        {
            // A failure here does not stop the read; the code is only appended to Status when it
            // is available.
            int codeHr = _device.ExecuteFunction("ioctl_get_code_name", new ulong[0], 1, out ulong[] codeOut);

            // Expects two outputs: the table version and its DRAM base address.
            var resolveHr = _device.ExecuteFunction("ioctl_resolve_pm_table", new ulong[0], 2, out var resolveOut);
            if (resolveHr < 0 || resolveOut.Length < 2)
                return MarkFailed("pm table resolve failed", $"{FormatHr(resolveHr)} {_device.LastError}");

            uint version = (uint)resolveOut[0];
            ulong dramBase = resolveOut[1];
            int pmTableSize = ResolvePmTableSize(version);
            if (pmTableSize <= 0)
                return MarkFailed("unsupported pm table", $"version=0x{version:X8}");

            // A failed refresh is not fatal: the table is still read, and the status becomes
            // "partial" below.
            int updateHr = TryRefreshPmTable();
            // Rounds up to whole qwords: 2452 bytes gives (2452 + 7) / 8 = 307 qwords, or 2456
            // bytes.
            var qwordCount = (pmTableSize + 7) / 8;
            var readHr = _device.ExecuteFunction("ioctl_read_pm_table", new ulong[0], qwordCount, out var pmOut);
            if (readHr < 0 || pmOut.Length == 0)
                return MarkFailed("pm table read failed", $"{FormatHr(readHr)} {_device.LastError}");

            var pmTable = QwordsToBytes(pmOut);
            if (pmTable.Length < MinimumPmTableTelemetrySize)
                return MarkFailed("pm table too small", $"bytes={pmTable.Length.ToString(CultureInfo.InvariantCulture)}");

            var cpuTemp = ReadSingle(pmTable, CpuTemperatureOffset);
            var infraTemp = ReadSingle(pmTable, InfrastructureThmOffset);
            var socketPower = ReadSingle(pmTable, SocketPowerOffset);
            var cpuPowerRailTemp = ReadSingle(pmTable, CpuPowerRailTemperatureOffset);

            var cpuPlausible = IsPlausibleTemperature(cpuTemp);
            var infraPlausible = IsPlausibleTemperature(infraTemp);
            var powerPlausible = IsPlausiblePower(socketPower);
            var cpuPowerRailPlausible = IsPlausiblePowerRailTemperature(cpuPowerRailTemp);
            // Fails only when all four values are implausible; if any one passes, the snapshot is
            // kept and each implausible field is left null.
            if (!cpuPlausible && !infraPlausible && !powerPlausible && !cpuPowerRailPlausible)
                return MarkFailed("pm table value validation failed", string.Format(CultureInfo.InvariantCulture, "cpu={0:F2}, infra={1:F2}, socket={2:F2}, rail={3:F2}", cpuTemp, infraTemp, socketPower, cpuPowerRailTemp));

            LastStatus = updateHr < 0 ? "partial" : "ok";
            LastError = updateHr < 0 ? $"ioctl_update_pm_table failed, fallback command status={FormatHr(updateHr)}" : string.Empty;
            _lastRefreshUtc = DateTime.UtcNow;
            _lastSnapshot = new AmdSmuTelemetrySnapshot
            {
                InfrastructureThmTemperatureC = infraPlausible ? Math.Round(infraTemp, 1) : (double?)null,
                InfrastructureThmSource = infraPlausible ? BuildSource(version, InfrastructureThmOffset, "Infrastructure THM") : null,
                SocketPowerWatts = powerPlausible ? Math.Round(socketPower, 1) : (double?)null,
                SocketPowerSource = powerPlausible ? BuildSource(version, SocketPowerOffset, "CPU0 Power Correlation SOCKET Power") : null,
                CpuPowerRailTemperatureC = cpuPowerRailPlausible ? Math.Round(cpuPowerRailTemp, 1) : (double?)null,
                CpuPowerRailSource = cpuPowerRailPlausible ? BuildSource(version, CpuPowerRailTemperatureOffset, "CPU0 SVI Telemetry Temp VDDCR_VDD") : null,
                PmTableVersion = version,
                PmTableSize = Math.Min(pmTable.Length, pmTableSize),
                DramBase = dramBase,
                Status = codeHr >= 0 && codeOut.Length > 0 ? $"{LastStatus}; code=0x{codeOut[0].ToString("X", CultureInfo.InvariantCulture)}" : LastStatus,
                Error = LastError,
                UpdatedUtc = _lastRefreshUtc
            };

            return _lastSnapshot.Clone();
        }

        /// <summary>
        /// Returns the update result when it succeeds, otherwise the fallback command's result if
        /// that succeeds, otherwise the original update failure, so a negative value means both
        /// attempts failed.
        /// </summary>
        private int TryRefreshPmTable()
        {
            int hr = _device.ExecuteFunction("ioctl_update_pm_table", new ulong[0], 0, out ulong[] _);
            if (hr >= 0)
                return hr;

            int commandHr = TrySendSmuTransferCommand();
            if (commandHr < 0)
                return hr;

            return commandHr;
        }

        private int TrySendSmuTransferCommand()
        {
            var input = new ulong[] { 0x03, 0, 0, 0, 0, 0, 0 };
            return _device.ExecuteFunction("ioctl_send_smu_command", input, 6, out ulong[] _);
        }

        private bool EnsureReady()
        {
            if (_moduleReady)
                return true;
            if (_openAttempted)
                return false;

            _openAttempted = true;
            // Only called once per instance, guarded by _openAttempted above.
            _moduleReady = _device.OpenAndLoadModule("RyzenSMU.bin");
            if (!_moduleReady)
                LastError = _device.LastError;
            return _moduleReady;
        }

        /// <summary>
        /// The replacement snapshot carries only status, error and time, so every telemetry field
        /// keeps its default; a null error is stored as empty.
        /// </summary>
        private AmdSmuTelemetrySnapshot MarkFailed(string status, string error)
        {
            LastStatus = status;
            LastError = error ?? string.Empty;
            _lastRefreshUtc = DateTime.UtcNow;
            _lastSnapshot = new AmdSmuTelemetrySnapshot
            {
                Status = LastStatus,
                Error = LastError,
                UpdatedUtc = _lastRefreshUtc
            };
            return _lastSnapshot.Clone();
        }

        private static int ResolvePmTableSize(uint version)
        {
            return version == FireRangePmTableVersion ? FireRangePmTableSize : 0;
        }

        private static string BuildSource(uint version, int offset, string name)
        {
            return $"PawnIO RyzenSMU PM table 0x{version:X8} +0x{offset:X} {name}";
        }

        private static double ReadSingle(byte[] table, int offset)
        {
            // Returns NaN for an offset that does not fit, which every plausibility check rejects;
            // offset 0x454 needs at least 0x458 bytes.
            if (table == null || offset < 0 || offset + sizeof(float) > table.Length)
                return double.NaN;
            return BitConverter.ToSingle(table, offset);
        }

        /// <summary>
        /// Accepts -20 to 140 °C but excludes values within 0.001 of zero, so a zero-filled table
        /// does not pass.
        /// </summary>
        private static bool IsPlausibleTemperature(double value)
        {
            return !double.IsNaN(value)
                && !double.IsInfinity(value)
                && value >= -20
                && value <= 140
                && Math.Abs(value) > 0.001;
        }

        private static bool IsPlausiblePowerRailTemperature(double value)
        {
            return IsPlausibleTemperature(value);
        }

        private static bool IsPlausiblePower(double value)
        {
            // Accepts 0.1 to 400 W, so a zero reading fails.
            return !double.IsNaN(value)
                && !double.IsInfinity(value)
                && value >= 0.1
                && value <= 400;
        }

        /// <summary>
        /// Each qword is expanded in BitConverter's machine byte order at index i * 8, so table
        /// byte k comes from qword k / 8.
        /// </summary>
        private static byte[] QwordsToBytes(ulong[] values)
        {
            if (values == null || values.Length == 0)
                return new byte[0];

            var bytes = new byte[values.Length * 8];
            for (int i = 0; i < values.Length; i++)
                Array.Copy(BitConverter.GetBytes(values[i]), 0, bytes, i * 8, 8);
            return bytes;
        }

        private static string FormatHr(int hr)
        {
            // Casting to uint prints negative HRESULTs as 8 hex digits, e.g. -1 gives 0xFFFFFFFF.
            return "0x" + ((uint)hr).ToString("X8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Whitespace-only strings count as empty.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
            return string.Empty;
        }

        public void Dispose()
        {
            lock (_syncRoot)
            {
                _device.Dispose();
                // _openAttempted stays true, so after Dispose EnsureReady returns false and
                // GetSnapshot yields "driver unavailable" snapshots instead of reopening.
                _moduleReady = false;
            }
        }
    }
}
