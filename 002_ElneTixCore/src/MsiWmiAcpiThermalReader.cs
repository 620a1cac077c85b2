/*
 * Reads temperatures, fan speeds, fan PWM duty, power and battery values, and reads or writes fan
 * curves, through WMI methods of the MSI_ACPI or MSI_ACPI2 class in root\WMI. Each call tries the
 * MSIWMIACPI2 library's ExecuteWmiMethod first and falls back to ManagementObject.InvokeMethod.
 * EnsureConnected must succeed before a snapshot or raw operation can run, and once IsConnected is
 * true only Dispose clears it. GetSnapshot runs a fixed series of Get_* calls, decodes each
 * response with small static helpers, caches the result for 750 ms and keeps the raw responses in
 * _lastRaw for a diagnostic text dump. Fan curves are converted between a seven-point form and the
 * 8-byte payloads sent to Set_Temperature and Set_Fan. Snapshot, raw-operation and Dispose calls
 * are serialized on _syncRoot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using ElneTix.Services;

// Official MSI library types
using MSIWMIACPI2;

namespace ElneTix.Core
{
    /// <summary>
    /// Each instance keeps at most one discovered WMI object and one library reader across calls,
    /// along with its own connection state, cached snapshot and raw dump.
    /// </summary>
    public sealed class MsiWmiAcpiThermalReader : IDisposable
    {
        /// <summary>
        /// Scope passed to ManagementScope in EnsureConnected; the doubled backslash is C# escaping
        /// for root\WMI.
        /// </summary>
        private const string WmiNamespace = "root\\WMI";

        /// <summary>
        /// Size of every input package: BuildInputPackage and BuildRangePayload allocate exactly
        /// this many bytes, and the library calls send a zeroed buffer of this size when no payload
        /// is given.
        /// </summary>
        private const int PackageLength = 32;

        /// <summary>
        /// Divisor in DecodeFanRpmAt's formula rpm = 60000000 / (divisor * period * 64); with 2, a
        /// period of 500 gives 60000000 / 64000 = 937.5, rounded to 938.
        /// </summary>
        private const int DefaultFanDivisor = 2;
        /// <summary>
        /// Lock taken by GetSnapshot, ReadThermalInfoRaw, TryWriteThermalInfoRaw and Dispose, so a
        /// snapshot cannot interleave with a raw operation or with disposal.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Earliest UTC time at which EnsureConnected may try again; it is pushed 15 seconds ahead
        /// before each attempt, so repeated failures are throttled.
        /// </summary>
        private DateTime _nextConnectAttempt = DateTime.MinValue;
        /// <summary>
        /// UTC time of the last completed GetSnapshot refresh; MinValue forces the first call to
        /// read, and the disconnected path does not update it.
        /// </summary>
        private DateTime _lastRefresh = DateTime.MinValue;
        /// <summary>
        /// Limits WriteDiagnostics to one file write per second.
        /// </summary>
        private DateTime _lastDiagnosticWrite = DateTime.MinValue;
        /// <summary>
        /// WMI object found by FindKnownPath or FindByClassQuery. It is null when the reader is not
        /// connected, or when the connection came from the library probe; in both cases every raw
        /// InvokeMethod fallback returns null.
        /// </summary>
        private ManagementObject _msiAcpi;

        // Official library reader used for the library-driven method calls.
        private WmiAcpiLib2 _officialReader;

        // Cached inParams template obtained via Get_WMI handshake.
        private ManagementBaseObject _inParamsTemplate;

        /// <summary>
        /// Cached reading returned as a clone inside the 750 ms window; it starts unavailable, so
        /// an early failure still has something to return.
        /// </summary>
        private MsiThermalInfoSnapshot _lastSnapshot = MsiThermalInfoSnapshot.Unavailable("not read");
        /// <summary>
        /// Raw responses from the most recent snapshot or fan-curve read, keyed by call, e.g.
        /// Get_Fan(0) or Get_Data(0x63); a failed call stores null, which the dump prints as N/A.
        /// </summary>
        private Dictionary<string, byte[]> _lastRaw = new Dictionary<string, byte[]>();

        // Last error message returned by an official library call.
        private string _lastOfficialError = string.Empty;

        /// <summary>
        /// Nothing connects here: the WMI object is found on the first EnsureConnected, and the
        /// library reader is created on its first use.
        /// </summary>
        public MsiWmiAcpiThermalReader()
        {
        }


        /// <summary>
        /// Set by EnsureConnected and cleared only in DisposeCurrentObject, which runs from Dispose
        /// or from a reconnect attempt made while not connected.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Message of the last raw-WMI or connection failure; library call failures are kept in
        /// _lastOfficialError instead.
        /// </summary>
        public string LastError { get; private set; } = string.Empty;

        /// <summary>
        /// Prefers the library error because the fan-curve writes try that path first. Every
        /// successful library call clears that message, so the value reflects the latest library
        /// attempt before falling back to LastError.
        /// </summary>
        public string LastWriteError => !string.IsNullOrWhiteSpace(_lastOfficialError)
            ? _lastOfficialError
            : LastError;

        /// <summary>
        /// Taken from the found object's class path, or set to a fixed label when the library probe
        /// made the connection.
        /// </summary>
        public string ClassName { get; private set; } = string.Empty;

        public string InstanceName { get; private set; } = string.Empty;

        public bool UseThermalInfoFanCurve { get; set; } = true;

        /// <summary>
        /// When set, CPU and GPU temperatures are taken from the Get_BIOS(3) sensor block when plausible.
        /// The Feature Manager Get_Temperature(0) values remain the fallback.
        /// </summary>
        public bool UseAmdSensorTemperature { get; set; }

        /// <summary>
        /// Lists the catalog entries that ReadThermalInfoRaw and TryWriteThermalInfoRaw accept as
        /// keys.
        /// </summary>
        public IReadOnlyList<ThermalInfoWmiOperation> GetThermalInfoCapabilities()
        {
            return ThermalInfoCapabilityCatalog.GetAll();
        }

        /// <summary>
        /// Looks up a read operation by key, connects if needed and returns a copy of the response
        /// bytes; unknown keys and write operations are rejected before any WMI call.
        /// </summary>
        public ThermalInfoRawResult ReadThermalInfoRaw(string operationKey)
        {
            lock (_syncRoot)
            {
                var operation = ThermalInfoCapabilityCatalog.Find(operationKey);
                if (operation == null)
                {
                    return new ThermalInfoRawResult(null, false, null, "unknown ThermalInfo operation");
                }

                if (operation.IsWrite)
                {
                    return new ThermalInfoRawResult(operation, false, null, "write operation requires TryWriteThermalInfoRaw");
                }

                // During the 15-second reconnect throttle EnsureConnected returns false without a
                // new attempt, so LastError may still hold the message from the earlier attempt.
                if (!EnsureConnected())
                {
                    return new ThermalInfoRawResult(operation, false, null, LastError);
                }

                // Range operations read Parameter2.Value and Parameter3.Value inside
                // InvokeThermalInfoOperation, so catalog entries marked IsRange must carry both
                // values.
                var data = InvokeThermalInfoOperation(operation, null);
                var ok = data != null;
                // CopyBytes gives the caller its own array, so the result does not share an array
                // with the invoke path.
                return new ThermalInfoRawResult(operation, ok, CopyBytes(data), ok ? "ok" : LastError);
            }
        }

        /// <summary>
        /// Gates a raw write: the key must name a write operation, the caller must pass
        /// allowHardwareWrite, and the payload must be non-empty and no longer than PayloadLength
        /// when that is positive. Only then does it connect and invoke; it returns true only when
        /// the call produced response bytes.
        /// </summary>
        public bool TryWriteThermalInfoRaw(string operationKey, byte[] payload, bool allowHardwareWrite, out ThermalInfoRawResult result)
        {
            lock (_syncRoot)
            {
                var operation = ThermalInfoCapabilityCatalog.Find(operationKey);
                if (operation == null)
                {
                    result = new ThermalInfoRawResult(null, false, null, "unknown ThermalInfo operation");
                    return false;
                }

                if (!operation.IsWrite)
                {
                    result = new ThermalInfoRawResult(operation, false, null, "operation is read-only");
                    return false;
                }

                if (!allowHardwareWrite)
                {
                    result = new ThermalInfoRawResult(operation, false, null, "hardware write blocked; pass allowHardwareWrite=true after model-specific validation");
                    return false;
                }

                if (payload == null || payload.Length == 0)
                {
                    result = new ThermalInfoRawResult(operation, false, null, "write payload is required");
                    return false;
                }

                // A PayloadLength of zero or less disables the length check; with PayloadLength 8,
                // a 9-byte payload is refused.
                if (operation.PayloadLength > 0 && payload.Length > operation.PayloadLength)
                {
                    result = new ThermalInfoRawResult(operation, false, null, "write payload is longer than the ThermalInfo operation allows");
                    return false;
                }

                if (!EnsureConnected())
                {
                    result = new ThermalInfoRawResult(operation, false, null, LastError);
                    return false;
                }

                // For single-parameter operations the library receives the payload unchanged. The
                // raw WMI fallback packs the payload behind the parameter byte via
                // BuildInputPackage, which copies data only for methods whose names start with
                // Set.
                var data = InvokeThermalInfoOperation(operation, payload);
                var ok = data != null;
                result = new ThermalInfoRawResult(operation, ok, CopyBytes(data), ok ? "ok" : LastError);
                return ok;
            }
        }

        /// <summary>
        /// Returns a decoded reading of temperatures, fans, power and battery, served from cache
        /// while the last refresh is under 750 ms old.
        /// </summary>
        public MsiThermalInfoSnapshot GetSnapshot()
        {
            lock (_syncRoot)
            {
                // Inside the cache window no WMI call is made; for example, two calls 300 ms apart
                // return clones of the same reading.
                if ((DateTime.UtcNow - _lastRefresh).TotalMilliseconds < 750)
                {
                    return _lastSnapshot.Clone();
                }

                // The unavailable snapshot does not advance _lastRefresh, so the next call asks
                // EnsureConnected again, which itself waits out its 15-second throttle.
                if (!EnsureConnected())
                {
                    _lastSnapshot = MsiThermalInfoSnapshot.Unavailable(LastError);
                    WriteDiagnostics(_lastSnapshot);
                    return _lastSnapshot.Clone();
                }

                // Collects every response of this refresh; _lastRaw is replaced by this whole
                // dictionary only after all the calls have run.
                var raw = new Dictionary<string, byte[]>();
                // IsAvailable starts true and only an exception in the try block turns it false; a
                // failed individual call just leaves its fields null.
                var snapshot = new MsiThermalInfoSnapshot
                {
                    IsAvailable = true,
                    Status = "ok",
                    ClassName = ClassName,
                    InstanceName = InstanceName,
                    Timestamp = DateTime.Now
                };

                try
                {
                    // In Get_Temperature(0), byte 1 is the CPU, byte 2 the GPU and byte 3 the
                    // motherboard; ReadTemperature keeps only values from 1 to 124.
                    var temperature = InvokeAndStore("Get_Temperature", 0, raw);
                    snapshot.FeatureManagerCpuTemperature = ReadTemperature(temperature, 1);
                    // The CPU temperature starts as the Feature Manager value and is overwritten
                    // below only when the Get_BIOS(3) reading is plausible.
                    snapshot.CpuTemperature = snapshot.FeatureManagerCpuTemperature;
                    snapshot.GpuTemperature = ReadTemperature(temperature, 2);
                    snapshot.MotherboardTemperature = ReadTemperature(temperature, 3);

                    if (UseAmdSensorTemperature)
                    {
                        // Get_BIOS(3) returns the sensor block. Bytes 1-2 and 3-4 are preferred
                        // when they are plausible; Feature Manager Get_Temperature(0) remains the fallback.
                        var bios = InvokeAndStore("Get_BIOS", 3, raw);
                        // The CPU uses payload bytes 0 and 1 and the GPU bytes 2 and 3, which
                        // ReadAmdSensorByte shifts to response bytes 1-2 and 3-4.
                        var amdCpu = ReadAmdSensorTemperature(bios, 0, 1);
                        var amdGpu = ReadAmdSensorTemperature(bios, 2, 3);
                        if (amdCpu.HasValue)
                        {
                            snapshot.AmdSensorCpuTemperature = amdCpu.Value;
                            snapshot.CpuTemperature = snapshot.AmdSensorCpuTemperature.Value;
                        }

                        // The AMD GPU value replaces GpuTemperature directly; unlike the CPU, no
                        // separate AMD GPU field is kept.
                        if (amdGpu.HasValue)
                        {
                            snapshot.GpuTemperature = amdGpu.Value;
                        }
                    }

                    // ThermalState is the raw byte 1 of Get_Thermal(0); it is not range-checked,
                    // and the dump shows it in hex.
                    var thermal = InvokeAndStore("Get_Thermal", 0, raw);
                    snapshot.ThermalState = ReadByteValue(thermal, 1);

                    // Get_Fan(0) carries four big-endian fan periods. DecodeFanRpm tries each one
                    // at the given index and one byte lower, e.g. bytes 1-2 or 0-1 for the CPU
                    // fan.
                    var fan = InvokeAndStore("Get_Fan", 0, raw);
                    snapshot.CpuFanRpm = DecodeFanRpm(fan, 1);
                    snapshot.GpuFanRpm = DecodeFanRpm(fan, 3);
                    snapshot.ThirdFanRpm = DecodeFanRpm(fan, 5);
                    snapshot.FourthFanRpm = DecodeFanRpm(fan, 7);

                    // Get_SlaveBattery(2): CPU Fan PWM Duty = bytes[5] + bytes[6] / 100
                    //                      GPU Fan PWM Duty = bytes[7] + bytes[8] / 100
                    //   These are PWM duty percentages, NOT RPM; do not convert to RPM.
                    //   A value outside 0..100 leaves that fan's percent null
                    //   without touching the other fan's reading.
                    var battery = InvokeAndStore("Get_SlaveBattery", 2, raw);
                    // lowIndex 4 reads bytes 5 and 6, and lowIndex 6 reads bytes 7 and 8; for
                    // example, byte 5 = 45 and byte 6 = 50 give 45.5, which rounds to 46 percent.
                    snapshot.CpuFanPwmDuty = ReadPwmDuty(battery, 4);
                    snapshot.GpuFanPwmDuty = ReadPwmDuty(battery, 6);
                    snapshot.CpuFanPercent = NormalizePwmDutyToPercent(snapshot.CpuFanPwmDuty);
                    snapshot.GpuFanPercent = NormalizePwmDutyToPercent(snapshot.GpuFanPwmDuty);

                    // Byte 5 of Get_AP(2) is taken as CPU watts; 0 and 255 give null.
                    var power = InvokeAndStore("Get_AP", 2, raw);
                    snapshot.CpuPowerWatts = ReadPowerByte(power, 5);

                    // The battery read has its own try/catch, so a failure there leaves the
                    // battery fields null without marking the whole snapshot unavailable.
                    TryReadMasterBattery(snapshot, raw);

                    // Get_Data fields:
                    //   Data(0x63/99) * 256 + Data(0x64/100) = one-second average watts
                    //   Data(0x65/101) * 256 + Data(0x66/102) = max watts
                    //   Data(0x67/103) = CPU/GPU power-limit raw byte
                    //
                    // No division or scaling is applied here.
                    var powerHigh = GetDataByte(99, raw);
                    // Each GetDataByte is a separate Get_Data call whose response byte 1 holds the
                    // value; for example, high 0x01 and low 0x2C combine to 1*256+44 = 300.
                    var powerLow = GetDataByte(100, raw);
                    var maxPowerHigh = GetDataByte(101, raw);
                    var maxPowerLow = GetDataByte(102, raw);

                    snapshot.SystemAverageOneSecondWatts = CombineHighLow(powerHigh, powerLow);
                    snapshot.SystemMaxWatts = CombineHighLow(maxPowerHigh, maxPowerLow);
                    // One more Get_Data call; the raw byte is stored unscaled and the dump prints
                    // it in hex.
                    snapshot.CpuGpuPowerLimitRaw = GetDataByte(103, raw);
                }
                catch (Exception ex)
                {
                    // Any exception thrown in the try block marks the snapshot unavailable, but
                    // values assigned before the throw stay in it.
                    snapshot.IsAvailable = false;
                    snapshot.Status = ex.Message;
                    LastError = ex.Message;
                }

                // The raw data, snapshot and refresh time are stored even after a failure, so a
                // failed read is also cached for 750 ms.
                _lastRaw = raw;
                _lastSnapshot = snapshot;
                _lastRefresh = DateTime.UtcNow;
                WriteDiagnostics(snapshot);
                return _lastSnapshot.Clone();
            }
        }

        /// <summary>
        /// Reads the GPU curve when fan equals "gpu" (ignoring case) and the CPU curve for any
        /// other string. The library path is tried first; the raw path below runs only when that
        /// returns null, and it also returns null when the bytes do not form a valid curve.
        /// </summary>
        public EcDataParser.FanCurve ReadFanCurve(string fan)
        {
            var official = ReadFanCurveViaOfficialLibrary(fan);
            if (official != null)
            {
                return official;
            }

            // A connection is needed only for this raw fallback; the library path above runs
            // without it.
            if (!EnsureConnected())
            {
                return null;
            }

            try
            {
                // Family, data point and control key are all 1 for the CPU and 2 for the GPU, so
                // the raw path queries the same parameters as the library path.
                var isGpu = string.Equals(fan, "gpu", StringComparison.OrdinalIgnoreCase);
                var fanFamily = (byte)(isGpu ? 2 : 1);
                var dataPoint = (byte)(isGpu ? 2 : 1);
                var controlKey = (byte)(isGpu ? 2 : 1);

                var raw = new Dictionary<string, byte[]>();
                var temperatureData = InvokeAndStore("Get_Temperature", fanFamily, raw);
                var fanData = InvokeAndStore("Get_Fan", dataPoint, raw);
                // Get_Thermal supplies the cool-down offsets; short or invalid data becomes the
                // default of six 3s rather than failing the read.
                var thermalData = InvokeAndStore("Get_Thermal", controlKey, raw);

                var temps = ReadTemperatureCurveValues(temperatureData);
                var speeds = ReadFanCurveSpeedValues(fanData);
                var down = ReadFanCurveDownValues(thermalData);

                // Temperatures and speeds must pass validation; a null temperature response, for
                // example, decodes to seven 45s, which do not rise, so the curve is rejected.
                if (!IsValidTemperatureCurve(temps) || !IsValidSpeedCurve(speeds))
                {
                    _lastRaw = raw;
                    return null;
                }

                // TempThresholdsUp is DisplayTemps without its first (minimum) value:
                // [40,50,60,70,80,90,95] gives [50,60,70,80,90,95].
                var curve = new EcDataParser.FanCurve
                {
                    DisplayTemps = temps,
                    TempThresholdsUp = temps.Skip(1).Take(6).ToArray(),
                    SpeedPoints = speeds,
                    TempOffsetDown = down,
                    Source = "ThermalInfo"
                };

                _lastRaw = raw;
                curve.Source = "ThermalInfo";
                return curve;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to read fan curve via WMI");
                return null;
            }
        }

        /// <summary>
        /// Writes a curve for the CPU fan, or for the GPU fan when fan is "gpu". It returns false
        /// for a null curve and true as soon as the library path reports both writes; otherwise it
        /// retries over raw WMI.
        /// </summary>
        public bool WriteFanCurve(string fan, EcDataParser.FanCurve curve)
        {
            if (curve == null)
            {
                return false;
            }

            if (WriteFanCurveViaOfficialLibrary(fan, curve))
            {
                return true;
            }

            if (!EnsureConnected())
            {
                return false;
            }

            try
            {
                var isGpu = string.Equals(fan, "gpu", StringComparison.OrdinalIgnoreCase);
                var fanFamily = (byte)(isGpu ? 2 : 1);
                var dataPoint = (byte)(isGpu ? 2 : 1);
                // The control byte is byte 1 of Get_Data(0x89) for the GPU or Get_Data(0x71) for
                // the CPU; when that read fails, a zero is sent as the first fan payload byte.
                var controlByte = GetControlByteForCurve((byte)(isGpu ? 0x89 : 0x71)) ?? new byte[] { 0 };
                // The existing temperature block supplies the limit byte the curve object does not
                // carry, and also the minimum when only six up-thresholds are given.
                var existingTemps = Invoke("Get_Temperature", fanFamily, null);

                var temperaturePayload = BuildTemperaturePayload(curve, existingTemps);
                var fanPayload = BuildFanPayload(curve, controlByte[0]);

                // Temperatures are written before fan speeds, and the fan write is still attempted
                // when the temperature write fails; the result is true only if both calls returned
                // data.
                var wroteTemps = InvokeSet("Set_Temperature", fanFamily, temperaturePayload);
                var wroteFan = InvokeSet("Set_Fan", dataPoint, fanPayload);
                return wroteTemps && wroteFan;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to write fan curve via WMI");
                return false;
            }
        }

        /// <summary>
        /// Reads the fan curve using the official MSIWMIACPI2 named EC-family methods:
        /// Get_Temperature(fanFamily), Get_Fan(fanFamily), Get_Thermal(fanFamily).
        /// </summary>
        private EcDataParser.FanCurve ReadFanCurveViaOfficialLibrary(string fan)
        {
            try
            {
                var isGpu = string.Equals(fan, "gpu", StringComparison.OrdinalIgnoreCase);
                var fanFamily = (byte)(isGpu ? 2 : 1);

                var raw = new Dictionary<string, byte[]>();

                // InvokeOfficial returns null on failure instead of throwing, so a failed read
                // passes through the default decoders and is then rejected by validation.
                var temperatureData = InvokeOfficial("Get_Temperature", fanFamily, null);
                // Keys carry an MSIWMIACPI2 prefix, so the dump shows these entries apart from
                // those of the raw path.
                raw[$"MSIWMIACPI2.Get_Temperature({fanFamily})"] = temperatureData;

                var fanData = InvokeOfficial("Get_Fan", fanFamily, null);
                raw[$"MSIWMIACPI2.Get_Fan({fanFamily})"] = fanData;

                var thermalData = InvokeOfficial("Get_Thermal", fanFamily, null);
                raw[$"MSIWMIACPI2.Get_Thermal({fanFamily})"] = thermalData;

                var temps = ReadTemperatureCurveValues(temperatureData);
                var speeds = ReadFanCurveSpeedValues(fanData);
                var down = ReadFanCurveDownValues(thermalData);

                // Even a rejected read replaces _lastRaw, so the diagnostic file shows the bytes
                // that were refused.
                if (!IsValidTemperatureCurve(temps) || !IsValidSpeedCurve(speeds))
                {
                    _lastRaw = raw;
                    return null;
                }

                _lastRaw = raw;

                return new EcDataParser.FanCurve
                {
                    DisplayTemps = temps,
                    TempThresholdsUp = temps.Skip(1).Take(6).ToArray(),
                    SpeedPoints = speeds,
                    TempOffsetDown = down,
                    Source = "ThermalInfo"
                };
            }
            catch (Exception ex)
            {
                // Only exceptions arrive here; failures inside InvokeOfficial are already recorded
                // there.
                _lastOfficialError = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Library-only write: reads the existing temperature block and the control byte, builds
        /// both payloads and sends them unchanged, without the parameter prefix that the raw path
        /// adds.
        /// </summary>
        private bool WriteFanCurveViaOfficialLibrary(string fan, EcDataParser.FanCurve curve)
        {
            try
            {
                var isGpu = string.Equals(fan, "gpu", StringComparison.OrdinalIgnoreCase);
                var fanFamily = (byte)(isGpu ? 2 : 1);
                var dataPoint = (byte)(isGpu ? 2 : 1);

                var existingTemps = InvokeOfficial("Get_Temperature", fanFamily, null);
                var controlData = InvokeOfficial("Get_Data", (byte)(isGpu ? 0x89 : 0x71), null);

                // The control byte is response byte 1; a missing or one-byte response gives 0.
                byte controlByte = controlData != null && controlData.Length > 1 ? controlData[1] : (byte)0;

                var temperaturePayload = BuildTemperaturePayload(curve, existingTemps);
                var fanPayload = BuildFanPayload(curve, controlByte);

                var wroteTemps = InvokeOfficial("Set_Temperature", fanFamily, temperaturePayload);
                var wroteFan = InvokeOfficial("Set_Fan", dataPoint, fanPayload);
                // Both writes are sent even when the first returned null, and the method reports
                // true only if neither did.
                return wroteTemps != null && wroteFan != null;
            }
            catch (Exception ex)
            {
                _lastOfficialError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Checks that the library alone can return data: Get_Fan(0) and then Get_SlaveBattery(2),
        /// each sent with a zeroed 32-byte buffer, count as success when the response has at least
        /// 9 bytes and any non-zero byte.
        /// </summary>
        private bool TryProbeViaOfficialLibrary()
        {
            try
            {
                var lib = GetOfficialReader();
                if (lib == null)
                {
                    return false;
                }

                var controlData = new byte[PackageLength];
                byte[] bytes;

                try
                {
                    // A short or all-zero Get_Fan reply does not count, and control moves on to
                    // the Get_SlaveBattery probe.
                    if (lib.ExecuteWmiMethod("Get_Fan", (byte)0, controlData, out bytes) &&
                        bytes != null && bytes.Length >= 9)
                    {
                        for (int i = 0; i < bytes.Length; i++)
                        {
                            if (bytes[i] != 0)
                            {
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to probe via Get_Fan(0) in official library");
                }

                try
                {
                    if (lib.ExecuteWmiMethod("Get_SlaveBattery", (byte)2, controlData, out bytes) &&
                        bytes != null && bytes.Length >= 9)
                    {
                        for (int i = 0; i < bytes.Length; i++)
                        {
                            if (bytes[i] != 0)
                            {
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to probe via Get_SlaveBattery(2) in official library");
                }
                return false;
            }
            catch (Exception ex)
            {
                _lastOfficialError = "TryProbeViaOfficialLibrary: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns true at once when already connected. Otherwise it makes at most one attempt per
        /// 15 seconds: it drops any old object, connects to the root\WMI scope, looks for a usable
        /// MSI_ACPI or MSI_ACPI2 object and caches the Get_WMI template.
        /// </summary>
        private bool EnsureConnected()
        {
            if (IsConnected)
            {
                return true;
            }

            if (DateTime.UtcNow < _nextConnectAttempt)
            {
                return false;
            }

            // Set before the attempt, so even an attempt that throws blocks the next one for 15
            // seconds; a failure at t=0 makes calls at t=5 return false without touching WMI.
            _nextConnectAttempt = DateTime.UtcNow.AddSeconds(15);
            DisposeCurrentObject();

            try
            {
                var scope = new ManagementScope(WmiNamespace);
                scope.Connect();

                // Known instance paths are tried before a full class query, and both accept only
                // objects that pass CanReadThermalInfo.
                _msiAcpi = FindKnownPath(scope) ?? FindByClassQuery(scope);
                if (_msiAcpi == null)
                {
                    // WMI-object discovery failed; fall back to the official library's
                    // method calls so the reader is not reported unavailable.
                    if (TryProbeViaOfficialLibrary())
                    {
                        // Fixed labels for the library-only connection; _msiAcpi stays null, so
                        // Invoke and InvokeRange depend entirely on the library.
                        ClassName = "MSI_ACPI (via MSIWMIACPI2 fallback)";
                        InstanceName = "ACPI\\PNP0C14\\0_0";
                        LastError = string.Empty;
                        IsConnected = true;
                        return true;
                    }

                    LastError = "MSI_ACPI WMI class not found";
                    IsConnected = false;
                    return false;
                }

                ClassName = _msiAcpi.ClassPath.ClassName ?? string.Empty;
                // Uses the InstanceName property when present, and the full WMI path otherwise.
                InstanceName = _msiAcpi["InstanceName"]?.ToString() ?? _msiAcpi.Path.Path;

                // Cache the Get_WMI result as the inParams template for later calls.
                try
                {
                    // A null or failed handshake is tolerated; BuildInputParameters then gathers
                    // input parameters anew for each call.
                    _inParamsTemplate = _msiAcpi.InvokeMethod("Get_WMI", null, null);
                }
                catch (Exception ex)
                {
                    LastError = "Get_WMI handshake failed: " + ex.Message;
                    _inParamsTemplate = null;
                }

                LastError = string.Empty;
                IsConnected = true;
                return true;
            }
            catch (Exception ex)
            {
                // Scope or lookup errors leave the reader disconnected and release any object
                // already found.
                LastError = ex.Message;
                IsConnected = false;
                DisposeCurrentObject();
                return false;
            }
        }

        /// <summary>
        /// Tries six fixed instance paths in order, MSI_ACPI before MSI_ACPI2 and instance 0_0
        /// before 1_0 and 1_1, and returns the first object that passes CanReadThermalInfo; each
        /// rejected object is disposed before the next path. The quadrupled backslashes become
        /// doubled ones in the string, which is how WMI object paths escape a single backslash.
        /// </summary>
        private ManagementObject FindKnownPath(ManagementScope scope)
        {
            string[] paths =
            {
                "MSI_ACPI.InstanceName='ACPI\\\\PNP0C14\\\\0_0'",
                "MSI_ACPI.InstanceName='ACPI\\\\PNP0C14\\\\1_0'",
                "MSI_ACPI.InstanceName='ACPI\\\\PNP0C14\\\\1_1'",
                "MSI_ACPI2.InstanceName='ACPI\\\\PNP0C14\\\\0_0'",
                "MSI_ACPI2.InstanceName='ACPI\\\\PNP0C14\\\\1_0'",
                "MSI_ACPI2.InstanceName='ACPI\\\\PNP0C14\\\\1_1'"
            };

            foreach (var path in paths)
            {
                try
                {
                    var obj = new ManagementObject(scope, new ManagementPath(path), null);
                    // Get loads the instance; a missing path throws, is logged, and the loop moves
                    // on.
                    obj.Get();
                    if (CanReadThermalInfo(obj))
                    {
                        return obj;
                    }

                    obj.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to get MSI_ACPI object at path: {Path}", path);
                }
            }

            return null;
        }

        /// <summary>
        /// Fallback when no known path matched: enumerates every instance of MSI_ACPI, then of
        /// MSI_ACPI2, returns the first that passes CanReadThermalInfo and disposes the others it
        /// checked.
        /// </summary>
        private ManagementObject FindByClassQuery(ManagementScope scope)
        {
            string[] classNames = { "MSI_ACPI", "MSI_ACPI2" };

            foreach (var className in classNames)
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM " + className)))
                    {
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            if (CanReadThermalInfo(obj))
                            {
                                return obj;
                            }

                            obj.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to query MSI_ACPI class: {ClassName}", className);
                }
            }

            return null;
        }

        /// <summary>
        /// Loads the class definition and requires all three of Get_Temperature, Get_Fan and
        /// Get_Data, compared case-insensitively; any error counts as a missing method.
        /// </summary>
        private static bool HasThermalInfoMethods(ManagementObject obj)
        {
            try
            {
                using (var cls = new ManagementClass(obj.Scope, new ManagementPath(obj.ClassPath.ClassName), null))
                {
                    cls.Get();

                    var hasTemperature = false;
                    var hasFan = false;
                    var hasData = false;

                    foreach (MethodData method in cls.Methods)
                    {
                        if (string.Equals(method.Name, "Get_Temperature", StringComparison.OrdinalIgnoreCase))
                        {
                            hasTemperature = true;
                        }

                        if (string.Equals(method.Name, "Get_Fan", StringComparison.OrdinalIgnoreCase))
                        {
                            hasFan = true;
                        }

                        if (string.Equals(method.Name, "Get_Data", StringComparison.OrdinalIgnoreCase))
                        {
                            hasData = true;
                        }
                    }

                    return hasTemperature && hasFan && hasData;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to check ThermalInfo methods on MSI_ACPI object");
                return false;
            }
        }

        /// <summary>
        /// Qualifies an object for use: the method check must pass and a Get_Fan(0) call must
        /// return at least 9 bytes.
        /// </summary>
        private static bool CanReadThermalInfo(ManagementObject obj)
        {
            if (!HasThermalInfoMethods(obj))
            {
                return false;
            }

            try
            {
                // Input parameters come from the first non-null of Set_Data's signature, Get_Fan's
                // signature and a Get_WMI result. If all three fail, SetBytes does nothing and
                // Get_Fan is invoked with null input parameters.
                ManagementBaseObject inParams = null;
                try
                {
                    inParams = obj.GetMethodParameters("Set_Data");
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to get Set_Data method parameters");
                }

                if (inParams == null)
                {
                    try
                    {
                        inParams = obj.GetMethodParameters("Get_Fan");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(ex, "Failed to get Get_Fan method parameters");
                    }
                }

                if (inParams == null)
                {
                    try
                    {
                        inParams = obj.InvokeMethod("Get_WMI", null, null);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(ex, "Failed to invoke Get_WMI method");
                    }
                }

                // Builds a 32-byte package whose byte 0 is 0; data is ignored for Get methods.
                var input = BuildInputPackage("Get_Fan", 0, null);
                SetBytes(inParams, input);

                var outParams = obj.InvokeMethod("Get_Fan", inParams, null);
                var bytes = ExtractBytes(outParams);
                // Only a missing response or one shorter than 9 bytes disqualifies the object
                // here; any longer response leads to true below.
                if (bytes == null || bytes.Length < 9)
                {
                    return false;
                }

                for (var i = 1; i + 1 < bytes.Length; i += 2)
                {
                    var raw = (bytes[i] << 8) | bytes[i + 1];
                    if (raw > 0)
                    {
                        return true;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to probe ThermalInfo capability via Get_Fan");
                return false;
            }
        }

        /// <summary>
        /// Invokes a single-parameter method and records the response under the method name and the
        /// decimal parameter, e.g. Get_SlaveBattery(2), overwriting any earlier entry with that
        /// key.
        /// </summary>
        private byte[] InvokeAndStore(string methodName, byte parameter, Dictionary<string, byte[]> raw)
        {
            var data = Invoke(methodName, parameter, null);
            raw[$"{methodName}({parameter})"] = data;
            return data;
        }

        /// <summary>
        /// Write success here means only that the call returned response bytes.
        /// </summary>
        private bool InvokeSet(string methodName, byte parameter, byte[] payload)
        {
            return Invoke(methodName, parameter, payload) != null;
        }

        /// <summary>
        /// Returns byte 1 of Get_Data(parameter) as a one-element array, or null when the response
        /// has fewer than two bytes.
        /// </summary>
        private byte[] GetControlByteForCurve(byte parameter)
        {
            var settings = Invoke("Get_Data", parameter, null);
            if (settings == null || settings.Length < 2)
            {
                return null;
            }

            return new[] { settings[1] };
        }

        /// <summary>
        /// Keys use hex, so parameter 99 is stored as Get_Data(0x63); the value is response byte 1,
        /// or null when that byte is absent.
        /// </summary>
        private int? GetDataByte(byte parameter, Dictionary<string, byte[]> raw)
        {
            var data = Invoke("Get_Data", parameter, null);
            raw[$"Get_Data(0x{parameter:X2})"] = data;
            return ReadByteValue(data, 1);
        }

        /// <summary>
        /// Dispatches a catalog operation: range operations send Parameter1 to Parameter3, and all
        /// others send only Parameter1.
        /// </summary>
        private byte[] InvokeThermalInfoOperation(ThermalInfoWmiOperation operation, byte[] payload)
        {
            if (operation == null)
            {
                return null;
            }

            return operation.IsRange
                ? InvokeRange(operation.MethodName, operation.Parameter1, operation.Parameter2.Value, operation.Parameter3.Value, payload)
                : Invoke(operation.MethodName, operation.Parameter1, payload);
        }

        /// <summary>
        /// Reads two battery blocks. Every word is little-endian at response bytes lowIndex+1 and
        /// lowIndex+2, so lowIndex 6 uses bytes 7 and 8; only the current at offset 6 is read as
        /// signed.
        /// </summary>
        private void TryReadMasterBattery(MsiThermalInfoSnapshot snapshot, Dictionary<string, byte[]> raw)
        {
            try
            {
                var masterBatteryCurrent = InvokeAndStore("Get_MasterBattery", 2, raw);
                snapshot.MasterBatteryChargingCurrentMa = ReadWmiWordLe(masterBatteryCurrent, 0, false);
                snapshot.MasterBatteryRelativeChargePercent = ReadWmiWordLe(masterBatteryCurrent, 2, false);
                snapshot.MasterBatteryFullChargeCapacityMah = ReadWmiWordLe(masterBatteryCurrent, 4, false);
                snapshot.MasterBatteryCurrentMa = ReadWmiWordLe(masterBatteryCurrent, 6, true);

                var masterBatteryVoltage = InvokeAndStore("Get_MasterBattery", 3, raw);
                snapshot.MasterBatteryRemainCapacityMah = ReadWmiWordLe(masterBatteryVoltage, 0, false);
                snapshot.MasterBatteryVoltageMv = ReadWmiWordLe(masterBatteryVoltage, 2, false);
                // The battery temperature goes through ReadBatteryTemperature, which converts a
                // tenths-of-kelvin word to Celsius.
                snapshot.MasterBatteryTemperatureC = ReadBatteryTemperature(masterBatteryVoltage, 4);
                snapshot.MasterBatteryChargingVoltageMv = ReadWmiWordLe(masterBatteryVoltage, 6, false);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to read master battery information");
                // On failure, the exception message is stored as ASCII bytes under a status key,
                // so it appears in the raw dump as hex.
                raw["MasterBattery Status"] = System.Text.Encoding.ASCII.GetBytes(ex.Message ?? string.Empty);
            }
        }

        /// <summary>
        /// Three-parameter call: the library overload first, then raw WMI with a package holding
        /// parameter2 and parameter3 in bytes 0 and 1 and the data from byte 2. On the raw path,
        /// parameter1 appears only in the error text.
        /// </summary>
        private byte[] InvokeRange(string methodName, byte parameter1, byte parameter2, byte parameter3, byte[] data)
        {
            // Prefer the library's Range-parameter overload over raw ManagementObject.InvokeMethod.
            var official = InvokeRangeOfficial(methodName, parameter1, parameter2, parameter3, data);
            if (official != null)
            {
                return official;
            }

            if (_msiAcpi == null)
            {
                return null;
            }

            try
            {
                var range = BuildRangePayload(parameter2, parameter3, data);
                var inParams = BuildInputParameters(methodName, range);
                var outParams = _msiAcpi.InvokeMethod(methodName, inParams, null);
                return ExtractBytes(outParams);
            }
            catch (ManagementException ex)
            {
                LastError = $"{methodName}({parameter1}, {parameter2}, {parameter3}): {ex.ErrorCode} {ex.Message}";
                return null;
            }
            catch (Exception ex)
            {
                LastError = $"{methodName}({parameter1}, {parameter2}, {parameter3}): {ex.Message}";
                return null;
            }
        }

        /// <summary>
        /// Invokes the official MSIWMIACPI2 Range overload with the two range boundary bytes.
        /// Returns null when the call fails or the overload is unavailable.
        /// </summary>
        private byte[] InvokeRangeOfficial(string methodName, byte parameter1, byte parameter2, byte parameter3, byte[] data)
        {
            try
            {
                var lib = GetOfficialReader();
                if (lib == null)
                {
                    return null;
                }

                // A null payload becomes a zeroed 32-byte buffer; a given payload is passed as it
                // is, without the two range bytes that BuildRangePayload would add.
                var payload = data ?? new byte[PackageLength];

                byte[] bytes;
                if (!lib.ExecuteWmiMethod(methodName, parameter1, parameter2, parameter3, payload, out bytes) || bytes == null)
                {
                    _lastOfficialError = $"{methodName}({parameter1}, {parameter2}, {parameter3}) returned false";
                    return null;
                }

                _lastOfficialError = string.Empty;
                return bytes;
            }
            catch (MissingMethodException)
            {
                // The Range-parameter overload isn't available in this library build.
                _lastOfficialError = $"{methodName}({parameter1}, {parameter2}, {parameter3}): MSIWMIACPI2 Range overload is unavailable";
                return null;
            }
            catch (Exception ex)
            {
                _lastOfficialError = $"{methodName}({parameter1}, {parameter2}, {parameter3}): {ex.Message}";
                return null;
            }
        }

        /// <summary>
        /// Single-parameter call: the library first, then raw WMI. With no parameter and no data
        /// the method is invoked without input parameters; otherwise a 32-byte package is built
        /// from the parameter and, for Set methods, the data.
        /// </summary>
        private byte[] Invoke(string methodName, byte? parameter, byte[] data)
        {
            var official = InvokeOfficial(methodName, parameter, data);
            if (official != null)
            {
                return official;
            }

            // Without a discovered WMI object (not connected, or connected through the library
            // probe) there is no fallback.
            if (_msiAcpi == null)
            {
                return null;
            }

            try
            {
                ManagementBaseObject outParams;
                if (!parameter.HasValue && data == null)
                {
                    outParams = _msiAcpi.InvokeMethod(methodName, null, null);
                }
                else
                {
                    // A null parameter with data present is packed with parameter byte 0.
                    var input = BuildInputPackage(methodName, parameter.GetValueOrDefault(), data);
                    var inParams = BuildInputParameters(methodName, input);
                    outParams = _msiAcpi.InvokeMethod(methodName, inParams, null);
                }
                return ExtractBytes(outParams);
            }
            catch (ManagementException ex)
            {
                // ManagementException messages include the WMI error code; the text goes to
                // LastError, which GetSnapshot and ReadThermalInfoRaw report.
                LastError = $"{methodName}: {ex.ErrorCode} {ex.Message}";
                return null;
            }
            catch (Exception ex)
            {
                LastError = methodName + ": " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Invokes a single-parameter method through the official library:
        /// ExecuteWmiMethod(methodName, parameter, Data, out bytes).
        /// Returns null on failure so the caller falls back to the raw WMI path.
        /// </summary>
        private byte[] InvokeOfficial(string methodName, byte? parameter, byte[] data)
        {
            try
            {
                if (!parameter.HasValue)
                {
                    // Parameterless operations go through the raw WMI path.
                    return null;
                }

                var lib = GetOfficialReader();
                if (lib == null)
                {
                    return null;
                }

                // Null data becomes a zeroed 32-byte buffer; given data is sent unchanged, for Get
                // and Set methods alike, with no parameter byte in front.
                byte[] payload;
                if (data == null)
                {
                    payload = new byte[PackageLength];
                }
                else
                {
                    if (methodName.StartsWith("Set", StringComparison.OrdinalIgnoreCase))
                    {
                        payload = data;
                    }
                    else
                    {
                        payload = data;
                    }
                }

                byte[] bytes;
                // A false return and a null buffer both count as failure; the message is kept for
                // LastWriteError and the dump, and a success clears it.
                if (!lib.ExecuteWmiMethod(methodName, parameter.Value, payload, out bytes) || bytes == null)
                {
                    _lastOfficialError = $"{methodName}({parameter.Value}) returned false";
                    return null;
                }

                _lastOfficialError = string.Empty;
                return bytes;
            }
            catch (Exception ex)
            {
                _lastOfficialError = methodName + ": " + ex.Message;
                return null;
            }
        }

        /// <summary>Lazily creates the official WmiAcpiLib2 reader.</summary>
        private WmiAcpiLib2 GetOfficialReader()
        {
            // A failed construction leaves the field null, so every later call tries to construct
            // the reader again.
            if (_officialReader != null)
            {
                return _officialReader;
            }

            try
            {
                _officialReader = new WmiAcpiLib2(false);
                return _officialReader;
            }
            catch (Exception ex)
            {
                _lastOfficialError = ex.Message;
                return null;
            }
        }

        private static bool IsParameterlessWmiMethod(string methodName)
        {
            return string.Equals(methodName, "Get_WMI", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(methodName, "Get_EC", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(methodName, "GetPackage", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the input parameters from the cached Get_WMI template, a fresh Get_WMI result,
        /// the Set_Data parameter set or the method's own parameter set, then assigns the bytes under
        /// the "Data" wrapper or the legacy "Bytes" property.
        /// </summary>
        private ManagementBaseObject BuildInputParameters(string methodName, byte[] input)
        {
            // Instance wrapper that supplies the discovered object and the cached Get_WMI
            // template.
            return BuildInputParameters(_msiAcpi, methodName, input, _inParamsTemplate);
        }

        /// <summary>
        /// Takes the first available source of input parameters, in order: a clone of the template,
        /// a fresh Get_WMI result, Set_Data's parameters, then the method's own parameters. Cloning
        /// makes SetBytes write into the copy rather than directly into the cached template.
        /// </summary>
        private static ManagementBaseObject BuildInputParameters(
            ManagementObject obj, string methodName, byte[] input, ManagementBaseObject template)
        {
            ManagementBaseObject inParams = null;

            if (template != null)
            {
                try
                {
                    inParams = (ManagementBaseObject)template.Clone();
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to clone inParams template");
                    inParams = null;
                }
            }

            if (inParams == null)
            {
                try
                {
                    inParams = obj.InvokeMethod("Get_WMI", null, null);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to invoke Get_WMI to obtain inParams template");
                }
            }

            if (inParams == null)
            {
                try
                {
                    inParams = obj.GetMethodParameters("Set_Data");
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to get Set_Data method parameters for inParams template");
                }
            }

            if (inParams == null)
            {
                try
                {
                    inParams = obj.GetMethodParameters(methodName);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to get method parameters for {MethodName}", methodName);
                }
            }

            // If every source failed, inParams is null, SetBytes returns at once and the caller
            // invokes with null input parameters.
            SetBytes(inParams, input);
            return inParams;
        }

        /// <summary>
        /// Builds the 32-byte raw package: byte 0 is the parameter, followed by up to 31 data bytes
        /// for methods whose name starts with Set. Set_Fan with parameter 1 and 8 data bytes yields
        /// [1, d0..d7] and then 23 zeros; a Get call's data is dropped.
        /// </summary>
        private static byte[] BuildInputPackage(string methodName, byte parameter, byte[] data)
        {
            var full = new byte[PackageLength];
            full[0] = parameter;

            if (methodName.StartsWith("Set", StringComparison.OrdinalIgnoreCase) && data != null && data.Length > 0)
            {
                var copyLength = Math.Min(data.Length, PackageLength - 1);
                Array.Copy(data, 0, full, 1, copyLength);
            }

            return full;
        }

        /// <summary>
        /// Range package: bytes 0 and 1 hold parameter2 and parameter3, then up to 30 data bytes;
        /// longer data is cut off.
        /// </summary>
        private static byte[] BuildRangePayload(byte parameter2, byte parameter3, byte[] data)
        {
            var payload = new byte[PackageLength];
            payload[0] = parameter2;
            payload[1] = parameter3;

            if (data != null && data.Length > 0)
            {
                var copyLength = Math.Min(data.Length, PackageLength - 2);
                Array.Copy(data, 0, payload, 2, copyLength);
            }

            return payload;
        }

        private static byte[] CopyBytes(byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }

            var copy = new byte[bytes.Length];
            Array.Copy(bytes, copy, bytes.Length);
            return copy;
        }

        /// <summary>
        /// Writes the package into the nested Data.Bytes when Data exists and holds an object with
        /// Bytes, otherwise into a top-level Bytes property; with neither, nothing is written and
        /// no error is raised.
        /// </summary>
        private static void SetBytes(ManagementBaseObject inParams, byte[] input)
        {
            if (inParams == null)
            {
                return;
            }

            // Support both the newer "Data" wrapper instance and the legacy direct "Bytes" property.
            if (inParams.Properties["Data"] != null)
            {
                var data = inParams["Data"] as ManagementBaseObject;
                if (data != null && data.Properties["Bytes"] != null)
                {
                    data["Bytes"] = input;
                    // The modified nested object is assigned back to the Data property so that the
                    // parent carries the new bytes.
                    inParams["Data"] = data;
                    return;
                }
            }

            if (inParams.Properties["Bytes"] != null)
            {
                inParams["Bytes"] = input;
            }
        }

        /// <summary>
        /// Mirror of SetBytes for results: nested Data.Bytes first, then a top-level Bytes;
        /// anything else, including a value that is not a byte array, gives null.
        /// </summary>
        private static byte[] ExtractBytes(ManagementBaseObject outParams)
        {
            if (outParams == null)
            {
                return null;
            }

            if (outParams.Properties["Data"] != null)
            {
                var data = outParams["Data"] as ManagementBaseObject;
                if (data != null && data.Properties["Bytes"] != null)
                {
                    return data["Bytes"] as byte[];
                }
            }

            if (outParams.Properties["Bytes"] != null)
            {
                return outParams["Bytes"] as byte[];
            }

            return null;
        }

        /// <summary>
        /// Accepts 1 to 124 degrees; 0, and 125 and above, become null.
        /// </summary>
        private static int? ReadTemperature(byte[] data, int index)
        {
            var value = ReadByteValue(data, index);
            if (!value.HasValue || value.Value <= 0 || value.Value >= 125 || value.Value == 255)
            {
                return null;
            }

            return value.Value;
        }

        /// <summary>
        /// Combines an integer byte with the high nibble of a fraction byte as sixteenths, then
        /// rounds half away from zero. Integer 60 with fraction 0xC0 gives nibble 12 and 60 + 12/16
        /// = 60.75, so the result is 61. The integer must be 1 to 124, and a missing byte gives
        /// null.
        /// </summary>
        private static int? ReadAmdSensorTemperature(byte[] data, int integerIndex, int fractionIndex)
        {
            var integerPart = ReadAmdSensorByte(data, integerIndex);
            var fractionPart = ReadAmdSensorByte(data, fractionIndex);
            if (!integerPart.HasValue || !fractionPart.HasValue)
            {
                return null;
            }

            if (integerPart.Value <= 0 || integerPart.Value >= 125 || integerPart.Value == 255)
            {
                return null;
            }

            var tenths = fractionPart.Value >> 4;
            var value = integerPart.Value + (tenths / 16.0);
            if (value <= 0 || value >= 125)
            {
                return null;
            }

            return (int)Math.Round(value, MidpointRounding.AwayFromZero);
        }

        private static int? ReadAmdSensorByte(byte[] data, int payloadIndex)
        {
            // Get_BIOS returns a buffer whose first byte is message/index metadata, so the sensor
            // values live at payload+1 in the WMI response byte array.
            return ReadByteValue(data, payloadIndex + 1);
        }

        private static int? ReadPercent(byte[] data, int index)
        {
            var value = ReadByteValue(data, index);
            if (!value.HasValue || value.Value <= 0 || value.Value > 100)
            {
                return null;
            }

            return value.Value;
        }

        /// <summary>
        /// Passes 1 to 254 through unchanged as watts; 0 and 255 count as no reading.
        /// </summary>
        private static double? ReadPowerByte(byte[] data, int index)
        {
            var value = ReadByteValue(data, index);
            if (!value.HasValue || value.Value <= 0 || value.Value >= 255)
            {
                return null;
            }

            return value.Value;
        }

        /// <summary>
        /// Reads a PWM duty percentage from a Get_SlaveBattery(2) buffer:
        /// byte[lowIndex + 1] + byte[lowIndex + 2] / 100.
        /// Returns null when the decoded value is outside 0..100.
        /// </summary>
        private static double? ReadPwmDuty(byte[] data, int lowIndex)
        {
            if (data == null)
            {
                return null;
            }

            var highIndex = lowIndex + 1;
            var fractionIndex = lowIndex + 2;
            // Both bytes must exist; a 7-byte buffer with lowIndex 6 returns null because byte 8
            // is missing.
            if (highIndex < 0 || fractionIndex >= data.Length)
            {
                return null;
            }

            var high = data[highIndex];
            var fraction = data[fractionIndex];
            var duty = high + (fraction / 100.0);
            if (duty < 0 || duty > 100)
            {
                return null;
            }

            return duty;
        }

        /// <summary>
        /// Rounds the decoded PWM duty to a 0..100 percent for status display.
        /// Returns null when no decodable percent is available, so callers can keep fan percent UI blank.
        /// </summary>
        private static int? NormalizePwmDutyToPercent(double? pwmDuty)
        {
            if (!pwmDuty.HasValue)
            {
                return null;
            }

            if (pwmDuty.Value < 0 || pwmDuty.Value > 100)
            {
                return null;
            }

            // Math.Round uses banker's rounding here, so 45.5 becomes 46 and 44.5 becomes 44.
            return (int)Math.Round(pwmDuty.Value);
        }

        /// <summary>
        /// Copies count bytes starting at startIndex, filling each position outside the buffer with
        /// fallback, or every position when data is null.
        /// </summary>
        private static byte[] ReadCurveValues(byte[] data, int startIndex, int count, byte fallback)
        {
            var result = new byte[count];
            for (var i = 0; i < count; i++)
            {
                var index = startIndex + i;
                result[i] = (data != null && index >= 0 && index < data.Length) ? data[index] : fallback;
            }

            return result;
        }

        /// <summary>
        /// Maps a Get_Temperature response to seven ascending points: minimum, five thresholds,
        /// top. A response of 9 or more bytes has one extra leading byte, so [x, 40, 95, L, 50, 60,
        /// 70, 80, 90] gives [40, 50, 60, 70, 80, 90, 95]. An 8-byte response has the same layout
        /// without the leading byte, and shorter or null data yields bytes 2 to 8, with 45 for any
        /// missing one.
        /// </summary>
        private static byte[] ReadTemperatureCurveValues(byte[] data)
        {
            if (data != null && data.Length > 8)
            {
                // Display/order schema: [MIN, UP1..UP6].
                // Indexes: 1=min, 4..8=thresholds, 2=top.
                return new byte[] { data[1], data[4], data[5], data[6], data[7], data[8], data[2] };
            }

            if (data != null && data.Length >= 8)
            {
                // Display/order schema: [MIN, UP1..UP6].
                // Indexes: 0=min, 3..7=thresholds, 1=top.
                return new byte[] { data[0], data[3], data[4], data[5], data[6], data[7], data[1] };
            }

            return ReadCurveValues(data, 2, 7, 45);
        }

        private static byte[] ReadFanCurveSpeedValues(byte[] data)
        {
            // Longer responses carry two leading bytes before the seven speed points, shorter ones one.
            var startIndex = data != null && data.Length > 8 ? 2 : 1;

            // Missing positions become 0, so a null response gives seven zeros, which
            // IsValidSpeedCurve rejects.
            return ReadCurveValues(data, startIndex, 7, 0);
        }

        /// <summary>
        /// Extracts six cool-down offsets: bytes 2 to 7 when the response has 8 or more bytes,
        /// bytes 1 to 6 when it has exactly 7. Shorter data, or values that fail
        /// IsValidDownThresholds, give six 3s instead, which pass that check themselves.
        /// </summary>
        private static byte[] ReadFanCurveDownValues(byte[] data)
        {
            byte[] values;
            if (data != null && data.Length > 7)
            {
                values = new byte[]
                {
                    data[2],
                    data[3],
                    data[4],
                    data[5],
                    data[6],
                    data[7]
                };
            }
            else if (data != null && data.Length >= 7)
            {
                values = new byte[]
                {
                    data[1],
                    data[2],
                    data[3],
                    data[4],
                    data[5],
                    data[6]
                };
            }
            else
            {
                values = BuildDefaultOffsets();
            }

            if (!IsValidDownThresholds(values))
            {
                return BuildDefaultOffsets();
            }

            return values;
        }

        /// <summary>
        /// A valid curve has exactly seven points, none above 110, each strictly above the one
        /// before, and spans at least 6 degrees; [40,50,60,70,80,90,95] passes, while seven 45s
        /// fail the rising rule.
        /// </summary>
        private static bool IsValidTemperatureCurve(byte[] temps)
        {
            if (temps == null || temps.Length != 7)
            {
                return false;
            }

            for (var i = 0; i < temps.Length; i++)
            {
                if (temps[i] > 110)
                {
                    return false;
                }

                if (i > 0 && temps[i] <= temps[i - 1])
                {
                    return false;
                }
            }

            return (temps[temps.Length - 1] - temps[0]) >= 6;
        }

        /// <summary>
        /// Valid speeds: seven values, none above 150, at least three above 5, and a maximum of at
        /// least 30. [0,0,20,35,50,70,100] passes with five active points; [0,0,0,0,0,10,40] fails
        /// with only two.
        /// </summary>
        private static bool IsValidSpeedCurve(byte[] speeds)
        {
            if (speeds == null || speeds.Length != 7)
            {
                return false;
            }

            var activeCount = 0;
            var max = 0;
            foreach (var speed in speeds)
            {
                if (speed > 150)
                {
                    return false;
                }

                if (speed > 5)
                {
                    activeCount++;
                }

                if (speed > max)
                {
                    max = speed;
                }
            }

            return activeCount >= 3 && max >= 30;
        }

        private static bool IsValidDownThresholds(byte[] values)
        {
            if (values == null || values.Length != 6)
            {
                return false;
            }

            // Zero slots are ignored; the non-zero thresholds must not decrease
            // and at least three of them are required.
            var nonZeroCount = 0;
            // For example, [0,3,3,5,0,8] passes with four non-zero, non-decreasing values, while
            // [5,3,8,9,0,0] fails because 3 follows 5.
            byte previousNonZero = 0;
            var hasPrevious = false;
            foreach (var value in values)
            {
                if (value > 110)
                {
                    return false;
                }

                if (value == 0)
                {
                    continue;
                }

                nonZeroCount++;
                if (hasPrevious && value < previousNonZero)
                {
                    return false;
                }

                previousNonZero = value;
                hasPrevious = true;
            }

            return nonZeroCount >= 3;
        }

        /// <summary>
        /// The limit byte follows the minimum and the top: byte 3 in responses of 9 or more bytes,
        /// byte 2 in 8-byte ones; other lengths and null give 100.
        /// </summary>
        private static byte ReadThermalLimit(byte[] data)
        {
            if (data != null && data.Length > 8)
            {
                // Byte following the top threshold in the longer Get_Temperature layout.
                return data[3];
            }

            if (data != null && data.Length >= 8)
            {
                return data[2];
            }

            return 100;
        }

        /// <summary>
        /// Six offsets of 3, used when Get_Thermal yields nothing usable.
        /// </summary>
        private static byte[] BuildDefaultOffsets()
        {
            var offsets = new byte[6];
            for (var i = 0; i < offsets.Length; i++)
            {
                offsets[i] = 3;
            }

            return offsets;
        }

        /// <summary>
        /// Builds the 8-byte Set_Temperature block [min, top, limit, five thresholds], the inverse
        /// of the 8-byte branch of ReadTemperatureCurveValues. DisplayTemps is used when present;
        /// otherwise six TempThresholdsUp values are prefixed with the existing minimum.
        /// </summary>
        private static byte[] BuildTemperaturePayload(EcDataParser.FanCurve curve, byte[] existingTemps)
        {
            var displayTemps = curve?.DisplayTemps;
            if (displayTemps == null || displayTemps.Length == 0)
            {
                displayTemps = curve?.TempThresholdsUp;
                // The six up-thresholds lack the minimum, so it is carried over from the existing data.
                if (displayTemps != null && displayTemps.Length == 6)
                {
                    // With a null existing block the minimum falls back to 45, the default that
                    // ReadCurveValues fills in.
                    displayTemps = new[] { ReadTemperatureCurveValues(existingTemps)[0] }.Concat(displayTemps).ToArray();
                }
            }

            var payload = new byte[8];
            // With fewer than seven temperatures the payload stays all zeros.
            if (displayTemps != null && displayTemps.Length >= 7)
            {
                // The limit is always copied from the device's current block, so a curve never
                // changes it.
                var limit = ReadThermalLimit(existingTemps);
                payload[0] = displayTemps[0];
                payload[1] = displayTemps[6];
                payload[2] = limit;
                payload[3] = displayTemps[1];
                payload[4] = displayTemps[2];
                payload[5] = displayTemps[3];
                payload[6] = displayTemps[4];
                payload[7] = displayTemps[5];
            }

            return payload;
        }

        /// <summary>
        /// Builds [control, P1..P7]. Points beyond seven are dropped and a shorter list is padded
        /// with its last point, so [20,40,60] with control c gives [c,20,40,60,60,60,60,60]; an
        /// empty or null list leaves every speed byte 0.
        /// </summary>
        private static byte[] BuildFanPayload(EcDataParser.FanCurve curve, byte control)
        {
            var points = curve?.SpeedPoints ?? new byte[0];
            var payload = new byte[8];
            payload[0] = control;

            // Normalize payload to 8 bytes: [Control, P1, P2, P3, P4, P5, P6, P7]
            var copyLength = Math.Min(points.Length, payload.Length - 1);
            if (copyLength > 0)
            {
                Array.Copy(points, 0, payload, 1, copyLength);
                if (copyLength < payload.Length - 1)
                {
                    var last = payload[Math.Max(1, copyLength)];
                    for (var i = copyLength + 1; i < payload.Length; i++)
                    {
                        payload[i] = last;
                    }
                }
            }

            return payload;
        }

        /// <summary>
        /// Bounds-checked byte read that gives null for null data or an index outside the buffer.
        /// </summary>
        private static int? ReadByteValue(byte[] data, int index)
        {
            if (data == null || index < 0 || index >= data.Length)
            {
                return null;
            }

            return data[index];
        }

        /// <summary>
        /// Reads a little-endian 16-bit word from bytes lowIndex+1 (low) and lowIndex+2 (high),
        /// which skips the response's leading byte. lowIndex 0 with bytes 0x10, 0x27 gives 0x2710 =
        /// 10000; signed, the bytes 0xF0, 0xFF give 65520 - 65536 = -16. Two 0xFF bytes mean no
        /// reading and give null.
        /// </summary>
        private static int? ReadWmiWordLe(byte[] data, int lowIndex, bool signed)
        {
            if (data == null)
            {
                return null;
            }

            var highIndex = lowIndex + 1;
            var fractionIndex = highIndex + 1;
            if (highIndex < 0 || fractionIndex >= data.Length)
            {
                return null;
            }

            var high = data[highIndex];
            var fraction = data[fractionIndex];
            if (high == 255 && fraction == 255)
            {
                return null;
            }

            var value = (fraction << 8) | high;
            if (signed && value >= 32768)
            {
                value -= 65536;
            }

            return value;
        }

        /// <summary>
        /// Treats the word as tenths of a kelvin: raw 2982 gives 298.2 - 273.15, about 25.05 C,
        /// rounded to one decimal. Zero, a missing word, or a result outside -40 to 120 gives null.
        /// </summary>
        private static double? ReadBatteryTemperature(byte[] data, int lowIndex)
        {
            var raw = ReadWmiWordLe(data, lowIndex, false);
            if (!raw.HasValue || raw.Value <= 0)
            {
                return null;
            }

            var celsius = (raw.Value / 10.0) - 273.15;
            if (celsius < -40 || celsius > 120)
            {
                return null;
            }

            return Math.Round(celsius, 1);
        }

        /// <summary>
        /// Big-endian combination of two bytes; null when either byte is missing.
        /// </summary>
        private static int? CombineHighLow(int? high, int? low)
        {
            if (!high.HasValue || !low.HasValue)
            {
                return null;
            }

            return (high.Value * 256) + low.Value;
        }

        private static int? DecodeFanRpm(byte[] data, int highIndex)
        {
            // The fan period is read at highIndex and one byte lower; short responses
            // prefer the lower position, longer ones the given index.
            if (data == null)
            {
                return null;
            }

            var alternateHighIndex = highIndex - 1;
            var primary = DecodeFanRpmAt(data, highIndex);
            var alternate = DecodeFanRpmAt(data, alternateHighIndex);

            // For the CPU fan (highIndex 1), an 8-byte response prefers bytes 0-1 and a 9-byte one
            // bytes 1-2; the other pair serves as fallback.
            if (data.Length <= 8)
            {
                return SelectDecodedFanRpm(alternate, primary);
            }

            return SelectDecodedFanRpm(primary, alternate);
        }

        private static int? DecodeFanRpmAt(byte[] data, int highIndex)
        {
            if (data == null || highIndex < 0 || highIndex + 1 >= data.Length)
            {
                return null;
            }

            // Big-endian period; rpm = 60000000 / (2 * period * 64). Period 500 gives 937.5,
            // rounded to 938; period 0 means a stopped fan and returns 0; periods of 23 or less
            // exceed 20000 RPM and give null.
            var period = (data[highIndex] << 8) | data[highIndex + 1];
            if (period <= 0)
            {
                return 0;
            }

            var rpm = 60000000.0 / (DefaultFanDivisor * period * 64.0);
            if (rpm <= 0 || rpm > 20000)
            {
                return null;
            }

            return (int)Math.Round(rpm);
        }

        /// <summary>
        /// Prefers any reading from 300 to 19999 RPM, preferred before fallback. Failing that, a 0
        /// from either side means stopped; otherwise it returns the preferred raw value, possibly
        /// under 300, or else the fallback. Preferred 150 with fallback 2400 gives 2400; preferred
        /// null with fallback 0 gives 0.
        /// </summary>
        private static int? SelectDecodedFanRpm(int? preferred, int? fallback)
        {
            if (IsUsableDecodedFanRpm(preferred))
            {
                return preferred.Value;
            }

            if (IsUsableDecodedFanRpm(fallback))
            {
                return fallback.Value;
            }

            if (preferred == 0)
            {
                return 0;
            }

            if (fallback == 0)
            {
                return 0;
            }

            return preferred ?? fallback;
        }

        private static bool IsUsableDecodedFanRpm(int? rpm)
        {
            return rpm.HasValue && rpm.Value >= 300 && rpm.Value < 20000;
        }

        /// <summary>
        /// Writes a text dump of the snapshot and the latest raw responses to thermalinfo_debug.txt
        /// in the application base directory, overwriting it at most once per second; calls inside
        /// that second are dropped, not deferred.
        /// </summary>
        private void WriteDiagnostics(MsiThermalInfoSnapshot snapshot)
        {
            if ((DateTime.UtcNow - _lastDiagnosticWrite).TotalSeconds < 1)
            {
                return;
            }

            _lastDiagnosticWrite = DateTime.UtcNow;
            var txtPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "thermalinfo_debug.txt");
            var errorPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "thermalinfo_debug_error.txt");

            try
            {
                var lines = new StringBuilder();
                lines.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                lines.AppendLine("ThermalInfo-compatible MSI WMI ACPI v2 reader");
                lines.AppendLine("BaseDirectory = " + AppDomain.CurrentDomain.BaseDirectory);
                lines.AppendLine($"Connected = {IsConnected}");
                lines.AppendLine("Status = " + (snapshot?.Status ?? LastError));
                lines.AppendLine("MSIWMIACPI2 Status = " + (string.IsNullOrWhiteSpace(_lastOfficialError) ? "ok/unused" : _lastOfficialError));
                lines.AppendLine("InParams Template = " + (_inParamsTemplate == null ? "null (Get_WMI handshake failed)" : "ok"));
                lines.AppendLine("Class = " + ClassName);
                lines.AppendLine("Instance = " + InstanceName);
                lines.AppendLine("CPU Temp = " + Format(snapshot?.CpuTemperature) + " C");
                lines.AppendLine("Feature Manager CPU Temp = " + Format(snapshot?.FeatureManagerCpuTemperature) + " C");
                lines.AppendLine("AMD SENSOR CPU Temp = " + Format(snapshot?.AmdSensorCpuTemperature) + " C");
                lines.AppendLine("GPU Temp = " + Format(snapshot?.GpuTemperature) + " C");
                lines.AppendLine("MB Temp = " + Format(snapshot?.MotherboardTemperature) + " C");
                lines.AppendLine("Thermal State = " + FormatHex(snapshot?.ThermalState));
                lines.AppendLine("CPU Fan = " + Format(snapshot?.CpuFanRpm) + " RPM / " + Format(snapshot?.CpuFanPercent) + " %");
                lines.AppendLine("GPU Fan = " + Format(snapshot?.GpuFanRpm) + " RPM / " + Format(snapshot?.GpuFanPercent) + " %");
                lines.AppendLine("CPU Fan PWM Duty = " + Format(snapshot?.CpuFanPwmDuty) + " %");
                lines.AppendLine("GPU Fan PWM Duty = " + Format(snapshot?.GpuFanPwmDuty) + " %");
                lines.AppendLine("Fan3 = " + Format(snapshot?.ThirdFanRpm) + " RPM");
                lines.AppendLine("Fan4 = " + Format(snapshot?.FourthFanRpm) + " RPM");
                lines.AppendLine("CPU Power = " + Format(snapshot?.CpuPowerWatts) + " W");
                lines.AppendLine("System 1s Watt = " + Format(snapshot?.SystemAverageOneSecondWatts) + " W");
                lines.AppendLine("System Max Watt = " + Format(snapshot?.SystemMaxWatts) + " W");
                lines.AppendLine("CPU/GPU PL Raw = " + FormatHex(snapshot?.CpuGpuPowerLimitRaw));
                lines.AppendLine("Master Battery Current = " + Format(snapshot?.MasterBatteryCurrentMa) + " mA");
                lines.AppendLine("Master Battery Charging Current = " + Format(snapshot?.MasterBatteryChargingCurrentMa) + " mA");
                lines.AppendLine("Master Battery Voltage = " + Format(snapshot?.MasterBatteryVoltageMv) + " mV");
                lines.AppendLine("Master Battery Temperature = " + Format(snapshot?.MasterBatteryTemperatureC) + " C");
                lines.AppendLine();
                lines.AppendLine("Raw WMI bytes:");

                // _lastRaw may hold fan-curve responses when ReadFanCurve ran last; entries are
                // sorted by key with the default string comparer.
                var currentRaw = _lastRaw;
                if (currentRaw != null)
                {
                    foreach (var item in currentRaw.OrderBy(item => item.Key))
                    {
                        lines.AppendLine(item.Key + " = " + ToHex(item.Value));
                    }
                }

                File.WriteAllText(txtPath, lines.ToString());
            }
            catch (Exception ex)
            {
                try
                {
                    // Write failures are appended with a timestamp to a separate error file; if
                    // that also fails, only a log warning remains.
                    File.AppendAllText(errorPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " WriteDiagnostics failed: " + ex.GetType().FullName + " - " + ex.Message + Environment.NewLine);
                }
                catch (Exception inner)
                {
                    Logger.LogWarning(inner, "Failed to write diagnostic error log");
                }
            }
        }

        private static string Format(int? value)
        {
            return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "N/A";
        }

        /// <summary>
        /// Up to three decimals in the invariant culture, so 45.5 prints as 45.5 and 12.0 as 12.
        /// </summary>
        private static string Format(double? value)
        {
            return value.HasValue ? value.Value.ToString("0.###", CultureInfo.InvariantCulture) : "N/A";
        }

        /// <summary>
        /// At least two hex digits, so 10 prints as 0x0A.
        /// </summary>
        private static string FormatHex(int? value)
        {
            return value.HasValue ? "0x" + value.Value.ToString("X2", CultureInfo.InvariantCulture) : "N/A";
        }

        /// <summary>
        /// Dash-separated hex, e.g. 01-2C; a null array prints as N/A.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            return bytes == null ? "N/A" : BitConverter.ToString(bytes);
        }

        /// <summary>
        /// Releases the WMI object and the cached template and marks the reader disconnected;
        /// disposal errors are logged and swallowed, so the fields are reset in every case.
        /// </summary>
        private void DisposeCurrentObject()
        {
            try
            {
                _msiAcpi?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to dispose MSI_ACPI ManagementObject");
            }

            _msiAcpi = null;

            try
            {
                _inParamsTemplate?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to dispose inParams template");
            }

            _inParamsTemplate = null;
            IsConnected = false;
        }

        /// <summary>
        /// Takes the lock so disposal cannot run while a locked snapshot or raw operation is using
        /// the object.
        /// </summary>
        public void Dispose()
        {
            lock (_syncRoot)
            {
                DisposeCurrentObject();
            }
        }
    }
}
