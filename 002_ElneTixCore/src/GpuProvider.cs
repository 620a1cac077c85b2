/*
 * Defines the data shapes the GPU side passes around: telemetry readings, overclock control
 * descriptors, NVAPI and MSI platform state, V/F curve points, diagnostics and apply results. It
 * also defines PawnIoDevice, a wrapper over a kernel device handle that runs named functions of a
 * loaded module. The data classes are plain property bags, and a few carry static factories that
 * build a fixed "not available", "empty" or "failed" instance. PawnIoDevice must be opened with
 * OpenAndLoadModule before any port or MSR call. That method opens the device and loads a module
 * binary through one IOCTL; only then will Execute pass a function name and ulong arguments
 * through another IOCTL. Failures come back as return values plus LastError text, and
 * OpenAndLoadModule also turns exceptions into a false return.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace ElneTix.Core
{
    /// <summary>
    /// One snapshot of GPU readings. Every numeric member is nullable, so a reading that was never
    /// filled in stays null instead of reading as zero.
    /// </summary>
    public sealed class GpuTelemetry
    {
        public double? temperature { get; set; }
        public double? memoryTemperature { get; set; }
        public double? usage { get; set; }
        public double? memoryUsage { get; set; }
        public double? videoUsage { get; set; }
        public double? coreClock { get; set; }
        public double? memoryClock { get; set; }
        public double? gpcSlowdown { get; set; }
        public double? voltage { get; set; }
        public double? powerDraw { get; set; }
        public string powerSource { get; set; }
        public double? powerLimit { get; set; }
        public string powerLimitSource { get; set; }
        public double? temperatureLimit { get; set; }
        public double? targetTemperature { get; set; }
        public double? fanSpeed { get; set; }
        public string pState { get; set; }
        public int? pStateIndex { get; set; }
        public int? dNotifierLevel { get; set; }
        public string dNotifierLabel { get; set; }
        public string perfCapReason { get; set; }
        public List<string> perfCapReasonFlags { get; set; }
        public double? tgpPower { get; set; }
        public double? totalSystemPower { get; set; }
        public double? tppMeasuredWatts { get; set; }
        public double? acTargetTppLimitWatts { get; set; }
        public double? nvvddPower { get; set; }
        public double? fbvddPower { get; set; }
        public double? msvddPower { get; set; }
        public double? nvvddVoltage { get; set; }
        public double? fbvddVoltage { get; set; }
        public double? msvddVoltage { get; set; }
        public double? nvvddSensedVoltage { get; set; }
        public int? pcieGpuGen { get; set; }
        public int? pcieGpuLinkWidth { get; set; }
    }

    /// <summary>
    /// Groups one capability descriptor per adjustable setting, covering GPU and CPU limits alike.
    /// Any descriptor left unset is null, so consumers must check each before use.
    /// </summary>
    public sealed class GpuOverclockControls
    {
        public GpuControlCapability coreVoltage { get; set; }
        public GpuControlCapability coreClockOffset { get; set; }
        public GpuControlCapability memoryClockOffset { get; set; }
        public GpuControlCapability coreClockLock { get; set; }
        public GpuControlCapability memoryClockLock { get; set; }
        public GpuControlCapability gpuClockLimit { get; set; }
        public GpuControlCapability powerLimit { get; set; }
        public GpuControlCapability temperatureLimit { get; set; }
        public GpuControlCapability targetTemperature { get; set; }
        public GpuControlCapability pStateIndex { get; set; }
        public GpuControlCapability dNotifierLevel { get; set; }
        public GpuControlCapability dynamicBoost { get; set; }
        public GpuControlCapability whisperMode { get; set; }
        public GpuControlCapability whisperModeMode { get; set; }
        public GpuControlCapability batteryBoost { get; set; }
        public GpuControlCapability cpuPowerLimit { get; set; }
        public GpuControlCapability cpuClockLimit { get; set; }
    }

    /// <summary>
    /// Describes one control: whether it is supported and writable, its numeric range min..max
    /// walked in step increments, its current value, and an optional list of discrete choices.
    /// </summary>
    public sealed class GpuControlCapability
    {
        public string key { get; set; }
        public string label { get; set; }
        public string unit { get; set; }
        public string type { get; set; }
        public bool supported { get; set; }
        public bool writable { get; set; }
        public double min { get; set; }
        public double max { get; set; }
        public double step { get; set; }
        public double value { get; set; }
        /// <summary>
        /// Nullable, unlike value, so "no reset target" can be told apart from a reset target of
        /// zero.
        /// </summary>
        public double? resetValue { get; set; }
        public string reason { get; set; }
        public List<GpuControlOption> options { get; set; }
    }

    public sealed class GpuControlOption
    {
        public double value { get; set; }
        public string label { get; set; }
    }

    public sealed class GpuNvapiRuntimeState
    {
        public bool available { get; set; }
        public bool initialized { get; set; }
        public bool physicalGpuDetected { get; set; }
        public string name { get; set; }
        public string dllName { get; set; }
        public string message { get; set; }
        public bool pState20Available { get; set; }
        public bool pState20Writable { get; set; }
        public bool coreOffsetSupported { get; set; }
        public bool memoryOffsetSupported { get; set; }

        /// <summary>
        /// Builds a state with available, initialized and physicalGpuDetected all false, fixed name
        /// and DLL labels, and the caller's message. The P-state and offset flags keep their
        /// default of false.
        /// </summary>
        public static GpuNvapiRuntimeState Unavailable(string message)
        {
            return new GpuNvapiRuntimeState
            {
                available = false,
                initialized = false,
                physicalGpuDetected = false,
                name = "NVIDIA NVAPI",
                dllName = "nvapi64.dll",
                message = message
            };
        }
    }

    public sealed class GpuNvapiPrivateBackendState
    {
        public bool available { get; set; }
        public bool initialized { get; set; }
        public bool physicalGpuDetected { get; set; }
        public string name { get; set; }
        public string source { get; set; }
        public string message { get; set; }
        public int totalInterfaces { get; set; }
        public int availableInterfaces { get; set; }
        public List<GpuNvapiPrivateInterface> interfaces { get; set; }
        public List<GpuNvapiPrivateProbe> probes { get; set; }

        /// <summary>
        /// Returns empty lists rather than null for interfaces and probes, so callers can enumerate
        /// them without a null check. Both interface counts stay at zero.
        /// </summary>
        public static GpuNvapiPrivateBackendState Unavailable(string message)
        {
            return new GpuNvapiPrivateBackendState
            {
                available = false,
                initialized = false,
                physicalGpuDetected = false,
                name = "NVAPI 私有接口",
                source = "nvapi64.dll / nvapi_QueryInterface",
                message = message,
                interfaces = new List<GpuNvapiPrivateInterface>(),
                probes = new List<GpuNvapiPrivateProbe>()
            };
        }
    }

    public sealed class GpuNvapiPrivateInterface
    {
        public string key { get; set; }
        public string label { get; set; }
        public string category { get; set; }
        public uint id { get; set; }
        public string idHex { get; set; }
        public bool available { get; set; }
        public string pointer { get; set; }
        public bool readOnly { get; set; }
        public bool writeCandidate { get; set; }
        public string source { get; set; }
        public string note { get; set; }
        public string feature { get; set; }
    }

    public sealed class GpuNvapiPrivateProbe
    {
        public string key { get; set; }
        public string label { get; set; }
        public bool probed { get; set; }
        public bool success { get; set; }
        public string status { get; set; }
        public string value { get; set; }
        public string source { get; set; }
        public string detail { get; set; }
    }

    public sealed class GpuOverclockCompatibility
    {
        public bool hardwareControl { get; set; }
        public bool lowLevelIoDriver { get; set; }
        public string lowLevelAccess { get; set; }
        public bool restoreAfterSuspend { get; set; }
        public bool unlockVoltageControl { get; set; }
        public string voltageControlMode { get; set; }
        public bool unlockVoltageMonitoring { get; set; }
        public bool forceConstantVoltage { get; set; }

        /// <summary>
        /// Fixed preset with every switch on except forceConstantVoltage.
        /// </summary>
        public static GpuOverclockCompatibility Default()
        {
            return new GpuOverclockCompatibility
            {
                hardwareControl = true,
                lowLevelIoDriver = true,
                lowLevelAccess = "user mode",
                restoreAfterSuspend = true,
                unlockVoltageControl = true,
                voltageControlMode = "standard MSI",
                unlockVoltageMonitoring = true,
                forceConstantVoltage = false
            };
        }
    }

    public sealed class GpuVfCurve
    {
        public bool supported { get; set; }
        public bool perPointWritable { get; set; }
        public bool lockWritable { get; set; }
        public int minVoltageMv { get; set; }
        public int maxVoltageMv { get; set; }
        public int minFrequencyMhz { get; set; }
        public int maxFrequencyMhz { get; set; }
        public int selectedIndex { get; set; }
        public string message { get; set; }
        public List<GpuVfCurvePoint> points { get; set; }
    }

    public sealed class GpuVfCurvePoint
    {
        public int index { get; set; }
        public int voltageMv { get; set; }
        public int frequencyMhz { get; set; }
        public int offsetMhz { get; set; }
        public bool locked { get; set; }
    }

    public sealed class GpuFeatureStatus
    {
        public string name { get; set; }
        public bool enabled { get; set; }
        public string message { get; set; }
    }

    public sealed class GpuReadOnlyDiagnosticSection
    {
        public string id { get; set; }
        public string title { get; set; }
        public string summary { get; set; }
        public List<GpuReadOnlyDiagnosticItem> items { get; set; }
    }

    public sealed class GpuReadOnlyDiagnosticItem
    {
        public string label { get; set; }
        public string value { get; set; }
        public string status { get; set; }
        public string source { get; set; }
        public string detail { get; set; }
    }

    public sealed class GpuMsiPlatformState
    {
        public bool detected { get; set; }
        public bool ecConnected { get; set; }
        public string manufacturer { get; set; }
        public string model { get; set; }
        public string platformBackend { get; set; }
        public string message { get; set; }
        public int gpuMode { get; set; }
        public string gpuPrimeMode { get; set; }
        public string gpuModeName { get; set; }
        public bool dgpuSwitchable { get; set; }
        public bool discreteMode { get; set; }
        public bool dgpuEnabled { get; set; }
        public double? gpuTemperature { get; set; }
        public double? gpuLowTemperature { get; set; }
        public double? gpuHighTemperature { get; set; }
        public double? gpuThrottleTemperature { get; set; }
        public double? gpuCriticalTemperature { get; set; }
        public double? gpuHardwareCriticalTemperature { get; set; }
        public double? gpu2Temperature { get; set; }
        public int? gpuFanRpm { get; set; }
        public int? gpuFanSpeed { get; set; }
        public int? nvWhisperCpuFanIndex { get; set; }
        public int? nvWhisperGpuFanIndex { get; set; }
        public List<GpuFeatureStatus> features { get; set; }

        /// <summary>
        /// Sets gpuMode to -1 rather than the int default of 0, so an empty state does not carry
        /// mode 0. The nullable temperature and fan readings stay null, and features is an empty
        /// list.
        /// </summary>
        public static GpuMsiPlatformState Empty(string manufacturer, string model, string message)
        {
            return new GpuMsiPlatformState
            {
                detected = false,
                ecConnected = false,
                manufacturer = manufacturer,
                model = model,
                platformBackend = "未连接",
                message = message,
                gpuMode = -1,
                gpuPrimeMode = "unknown",
                gpuModeName = "未知",
                features = new List<GpuFeatureStatus>()
            };
        }
    }

    public sealed class GpuOverclockApplyResult
    {
        public bool success { get; set; }
        public bool partial { get; set; }
        public string message { get; set; }
        public List<string> details { get; set; }

        /// <summary>
        /// Puts the message into details as its only entry, so a consumer that lists details still
        /// shows the cause of the failure.
        /// </summary>
        public static GpuOverclockApplyResult Fail(string message)
        {
            return new GpuOverclockApplyResult
            {
                success = false,
                partial = false,
                message = message,
                details = new List<string> { message }
            };
        }
    }

    /// <summary>
    /// Holds one device handle and a flag for whether a module was loaded into it. IsOpen needs
    /// both, so Execute refuses every call until OpenAndLoadModule has fully succeeded.
    /// </summary>
    internal sealed class PawnIoDevice : IDisposable
    {
        public const string DefaultDevicePath = @"\\.\PawnIO";
        /// <summary>
        /// Relative path. ResolveModulePath combines it with the application base directory or the
        /// current directory.
        /// </summary>
        public const string ModuleDirectory = @"Drivers\PawnIO\modules_0.2.8";
        public const string EcModuleName = "LpcACPIEC.bin";
        public const string IntelMsrModuleName = "IntelMSR.bin";
        public const string AmdMsrModuleName = "AMDFamily17.bin";
        public const string RyzenSmuModuleName = "RyzenSMU.bin";

        private const uint PawnIoDeviceType = 0x0000A1B2;
        private const uint FileAnyAccess = 0;
        private const uint MethodBuffered = 0;
        /// <summary>
        /// Each code follows the Windows CTL_CODE layout: device type in the top 16 bits, access at
        /// bit 14, function number shifted left by 2, and transfer method in the low two bits. The
        /// three codes differ only in function number.
        /// </summary>
        private const uint IoctlPioLoadBinary = (PawnIoDeviceType << 16) | (FileAnyAccess << 14) | (0x821u << 2) | MethodBuffered;
        private const uint IoctlPioExecuteFn = (PawnIoDeviceType << 16) | (FileAnyAccess << 14) | (0x841u << 2) | MethodBuffered;
        private const uint IoctlPioVersion = (PawnIoDeviceType << 16) | (FileAnyAccess << 14) | (0x861u << 2) | MethodBuffered;
        private const uint GenericRead = 0x80000000;
        private const uint GenericWrite = 0x40000000;
        private const uint FileShareRead = 0x00000001;
        private const uint FileShareWrite = 0x00000002;
        private const uint FileShareDelete = 0x00000004;
        private const uint OpenExisting = 3;

        private SafeFileHandle _handle;
        /// <summary>
        /// Set true only after the load IOCTL succeeds, and cleared again by DisposeHandle.
        /// </summary>
        private bool _moduleLoaded;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, byte[] lpInBuffer, int nInBufferSize, byte[] lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

        public bool IsOpen { get { return _handle != null && !_handle.IsInvalid && !_handle.IsClosed && _moduleLoaded; } }
        public string LastError { get; private set; } = string.Empty;
        public string LoadedModulePath { get; private set; } = string.Empty;
        public string Version { get; private set; } = string.Empty;

        public bool OpenAndLoadModule(string moduleName)
        {
            return OpenAndLoadModule(moduleName, DefaultDevicePath);
        }

        public bool OpenAndLoadModule(string moduleName, string devicePath)
        {
            try
            {
                // Drops any previous handle and module first, so a failed reopen leaves the object
                // closed instead of still holding the old module.
                DisposeHandle();
                // Resolving the file before opening the device means a missing module fails
                // without touching the device.
                string modulePath = ResolveModulePath(moduleName);
                if (string.IsNullOrWhiteSpace(modulePath))
                {
                    LastError = "PawnIO module not found: " + moduleName;
                    return false;
                }

                // An empty or whitespace devicePath falls back to the default. OPEN_EXISTING makes
                // the call fail when no such device exists rather than creating anything.
                _handle = CreateFile(string.IsNullOrWhiteSpace(devicePath) ? DefaultDevicePath : devicePath, GenericRead | GenericWrite, FileShareRead | FileShareWrite | FileShareDelete, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
                if (_handle == null || _handle.IsInvalid)
                {
                    LastError = "Unable to open PawnIO device, Win32Error=" + Marshal.GetLastWin32Error().ToString(System.Globalization.CultureInfo.InvariantCulture);
                    DisposeHandle();
                    return false;
                }

                // A failed version query yields an empty string and does not stop loading.
                Version = TryReadVersion(_handle);
                // The whole module file goes in as the input buffer, and no output is expected.
                byte[] module = File.ReadAllBytes(modulePath);
                int returned;
                if (!DeviceIoControl(_handle, IoctlPioLoadBinary, module, module.Length, null, 0, out returned, IntPtr.Zero))
                {
                    LastError = "IOCTL_PIO_LOAD_BINARY failed, Win32Error=" + Marshal.GetLastWin32Error().ToString(System.Globalization.CultureInfo.InvariantCulture);
                    DisposeHandle();
                    return false;
                }

                LoadedModulePath = modulePath;
                // Set only at the very end, so every earlier failure path leaves IsOpen false.
                _moduleLoaded = true;
                LastError = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                DisposeHandle();
                return false;
            }
        }

        /// <summary>
        /// Returns Execute's negative status on failure, with value left at 0. Only the low byte of
        /// the result is kept, so 0x1A7 gives 0xA7. An empty output still returns 0 with value 0.
        /// </summary>
        public int ReadPort(ushort port, out byte value)
        {
            value = 0;
            ulong[] output;
            int status = Execute("ioctl_pio_read", new ulong[] { port }, 1, out output);
            if (status < 0) return status;
            value = output.Length > 0 ? (byte)(output[0] & 0xFF) : (byte)0;
            return 0;
        }

        public int WritePort(ushort port, byte value)
        {
            ulong[] output;
            // Port and byte are both widened to ulong and sent as two arguments, with no output
            // slot requested. The status from Execute is returned as is.
            return Execute("ioctl_pio_write", new ulong[] { port, value }, 0, out output);
        }

        /// <summary>
        /// Gives a bool instead of a status and also fails when the call succeeded but returned no
        /// value. In that case the message shows status 00000000.
        /// </summary>
        public bool ReadMsr(uint index, out ulong value)
        {
            value = 0;
            ulong[] output;
            int status = Execute("ioctl_read_msr", new ulong[] { index }, 1, out output);
            if (status < 0 || output.Length == 0)
            {
                LastError = "ioctl_read_msr failed: 0x" + status.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
                return false;
            }
            value = output[0];
            LastError = string.Empty;
            return true;
        }

        /// <summary>
        /// Exposes Execute to the rest of the assembly for module functions that have no dedicated
        /// wrapper here.
        /// </summary>
        internal int ExecuteFunction(string name, ulong[] input, int outputCount, out ulong[] output)
        {
            return Execute(name, input, outputCount, out output);
        }

        public static string ResolveMsrModuleName()
        {
            // The vendor string is matched case-insensitively anywhere in the identifier. A
            // missing variable becomes an empty string and selects the Intel module, as does any
            // non-AMD vendor.
            string identifier = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? string.Empty;
            return identifier.IndexOf("AuthenticAMD", StringComparison.OrdinalIgnoreCase) >= 0
                ? AmdMsrModuleName
                : IntelMsrModuleName;
        }

        private int Execute(string name, ulong[] input, int outputCount, out ulong[] output)
        {
            output = new ulong[0];
            if (!IsOpen)
            {
                LastError = "PawnIO device is not open";
                // Returns a fixed negative HRESULT-style value, so callers that test status < 0
                // treat it as a failure.
                return unchecked((int)0x80070006);
            }

            byte[] inBuffer = BuildExecuteInput(name, input ?? new ulong[0]);
            // A negative outputCount is clamped to zero. Each output slot is 8 bytes.
            byte[] outBuffer = new byte[Math.Max(0, outputCount) * 8];
            int returned;
            if (!DeviceIoControl(_handle, IoctlPioExecuteFn, inBuffer, inBuffer.Length, outBuffer, outBuffer.Length, out returned, IntPtr.Zero))
            {
                int win32 = Marshal.GetLastWin32Error();
                // Folds the Win32 error code into the low 16 bits under 0x80070000, which makes
                // the int negative. For example, error 5 becomes 0x80070005.
                int hresult = unchecked((int)0x80070000 | (win32 & 0xFFFF));
                LastError = name + " failed: 0x" + hresult.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
                return hresult;
            }

            // Limited by both the bytes returned and the slots requested. For example, 12 bytes
            // returned with outputCount 2 yields 1 value, and the trailing 4 bytes are ignored.
            int count = Math.Min(returned / 8, outputCount);
            output = new ulong[count];
            for (int i = 0; i < count; i++)
            {
                output[i] = BitConverter.ToUInt64(outBuffer, i * 8);
            }
            LastError = string.Empty;
            return 0;
        }

        /// <summary>
        /// Layout is a 32-byte zero-filled name field followed by each argument as 8 bytes in
        /// machine byte order. For example, a name with two arguments gives 48 bytes, with the
        /// arguments at offsets 32 and 40.
        /// </summary>
        private static byte[] BuildExecuteInput(string name, ulong[] values)
        {
            byte[] input = new byte[32 + (values.Length * 8)];
            byte[] nameBytes = Encoding.ASCII.GetBytes(name ?? string.Empty);
            // At most 31 name bytes are copied, so byte 31 always stays zero and ends the name
            // even when it is truncated. ASCII encoding turns any non-ASCII character into '?'.
            Array.Copy(nameBytes, 0, input, 0, Math.Min(31, nameBytes.Length));
            for (int i = 0; i < values.Length; i++)
            {
                Array.Copy(BitConverter.GetBytes(values[i]), 0, input, 32 + (i * 8), 8);
            }
            return input;
        }

        private static string ResolveModulePath(string moduleName)
        {
            if (string.IsNullOrWhiteSpace(moduleName)) return string.Empty;
            // The base directory is tried first, then the current directory, and the first
            // existing file wins. When both roots are the same folder, it is simply checked twice.
            string[] roots = new string[] { AppDomain.CurrentDomain.BaseDirectory ?? ".", Directory.GetCurrentDirectory() };
            foreach (string root in roots)
            {
                // GetFullPath normalizes the combined path, so LoadedModulePath holds an absolute
                // path.
                string path = Path.GetFullPath(Path.Combine(root, ModuleDirectory, moduleName));
                if (File.Exists(path)) return path;
            }
            return string.Empty;
        }

        private static string TryReadVersion(SafeFileHandle handle)
        {
            byte[] output = new byte[4];
            int returned;
            // A four-byte output with no input. A failure here is swallowed, and the caller gets
            // an empty string.
            if (!DeviceIoControl(handle, IoctlPioVersion, null, 0, output, output.Length, out returned, IntPtr.Zero))
            {
                return string.Empty;
            }
            uint value = BitConverter.ToUInt32(output, 0);
            // Bits 16-23, 8-15 and 0-7 become major.minor.patch, and the top byte is ignored. For
            // example, 0x00010203 gives "1.2.3".
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.{1}.{2}", (value >> 16) & 0xff, (value >> 8) & 0xff, value & 0xff);
        }

        public void Dispose()
        {
            DisposeHandle();
        }

        /// <summary>
        /// Clears the loaded flag, module path and version before releasing the handle, so IsOpen
        /// turns false at once. A second call finds the handle null and only resets the fields.
        /// </summary>
        private void DisposeHandle()
        {
            _moduleLoaded = false;
            LoadedModulePath = string.Empty;
            Version = string.Empty;
            if (_handle != null)
            {
                _handle.Dispose();
                _handle = null;
            }
        }
    }
}
