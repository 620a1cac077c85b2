/*
 * Describes the data model of the GPU overclock page and the private types GpuOverclockController
 * works with. The public classes make up a serializable state tree whose root is
 * GpuOverclockState. The nested private classes hold the results of individual probes and commands
 * (SmiCapabilities, CommandResult, the Nvapi capability records and Afterburner curve buffers).
 * The structs and delegates describe the native NVAPI and NVML layouts and cdecl entry points as
 * they cross the interop boundary. NvapiQueryInterfaceDelegate turns a uint interface id into a
 * raw function pointer, and the other delegate types give that pointer a callable signature.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ElneTix.Core
{
    /// <summary>
    /// The GPU overclock page state. Lowercase properties are the serialized keys.
    /// </summary>
    public sealed class GpuOverclockState
    {
        public bool available { get; set; }
        public string backend { get; set; }
        public string message { get; set; }
        /// <summary>
        /// selectedGpu is a plain int that defaults to 0. Nothing here ties it to an entry of gpus
        /// or to that entry's index.
        /// </summary>
        public int selectedGpu { get; set; }
        /// <summary>
        /// The gpus, features and notes lists start empty, so a new state carries empty
        /// collections. diagnostics has no initializer and stays null until it is assigned.
        /// </summary>
        public List<GpuOverclockGpu> gpus { get; set; } = new List<GpuOverclockGpu>();
        public GpuTelemetry telemetry { get; set; }
        public GpuOverclockControls controls { get; set; }
        public GpuOverclockCompatibility compatibility { get; set; }
        public GpuNvapiRuntimeState nvapi { get; set; }
        public GpuNvapiPrivateBackendState nvapiPrivate { get; set; }
        public GpuMsiPlatformState msiPlatform { get; set; }
        public MsiNbFoundationCapabilities nbFoundation { get; set; }
        public GpuVfCurve vfCurve { get; set; }
        public List<GpuFeatureStatus> features { get; set; } = new List<GpuFeatureStatus>();
        public List<string> notes { get; set; } = new List<string>();
        public List<GpuReadOnlyDiagnosticSection> diagnostics { get; set; }
    }

    public sealed class GpuOverclockGpu
    {
        public int index { get; set; }
        public string name { get; set; }
        public string vendor { get; set; }
        public string backend { get; set; }
        /// <summary>
        /// controllable is set separately from backend. A GPU can report a backend name and still
        /// be marked as not controllable.
        /// </summary>
        public bool controllable { get; set; }
        public string deviceId { get; set; }
        public string subsystemId { get; set; }
        public string subVendorId { get; set; }
        public string driverVersion { get; set; }
        public string nvpcfDriverVersion { get; set; }
    }

    public sealed partial class GpuOverclockController
    {
        /// <summary>
        /// The power, temperature and maximum clock limits are nullable, so a value that was never
        /// read stays null instead of looking like a real 0. The supported clock lists start empty.
        /// </summary>
        private sealed class SmiCapabilities
        {
            public bool available { get; set; }
            public string exe { get; set; }
            public List<int> graphicsClocks { get; set; } = new List<int>();
            public List<int> memoryClocks { get; set; } = new List<int>();
            public double? powerMin { get; set; }
            public double? powerMax { get; set; }
            public double? powerDefault { get; set; }
            public double? powerCurrent { get; set; }
            public double? temperatureLimit { get; set; }
            public double? maxGraphicsClock { get; set; }
            public double? maxMemoryClock { get; set; }
        }

        /// <summary>
        /// Holds the outcome of one command. output and error default to empty strings, so callers
        /// can trim or concatenate them without null checks.
        /// </summary>
        private sealed class CommandResult
        {
            public bool success { get; set; }
            public string output { get; set; } = string.Empty;
            public string error { get; set; } = string.Empty;

            /// <summary>
            /// The error text, or the output when the command printed its failure there.
            /// </summary>
            public string ErrorText
            {
                // Prefers error whenever it has non-whitespace text and otherwise falls back to
                // output. For example, error "  " with output "failed\n" gives "failed". A null
                // output gives an empty string.
                get { return !string.IsNullOrWhiteSpace(error) ? error.Trim() : (output ?? string.Empty).Trim(); }
            }

            public static CommandResult Fail(string message)
            {
                // A null message becomes an empty string, so a failed result built here never has
                // a null error.
                return new CommandResult { success = false, error = message ?? string.Empty };
            }
        }

        private sealed class NvmlResult
        {
            public bool success { get; set; }
            public string message { get; set; }
        }

        private sealed class NvapiApplyResult
        {
            public bool available { get; set; }
            public bool success { get; set; }
            public string message { get; set; }
            /// <summary>
            /// The target voltage and frequency are nullable and stay null when the apply step
            /// produced no specific point.
            /// </summary>
            public int? targetVoltageMv { get; set; }
            public int? targetFrequencyMhz { get; set; }
        }

        private sealed class NvapiOffsetCapability
        {
            public bool available { get; set; }
            public bool coreSupported { get; set; }
            public bool memorySupported { get; set; }
            /// <summary>
            /// This value is derived and never stored. It is true when either the core or the
            /// memory offset domain is supported.
            /// </summary>
            public bool anySupported { get { return coreSupported || memorySupported; } }
            public int coreMin { get; set; }
            public int coreMax { get; set; }
            /// <summary>
            /// The current offsets sit beside their min/max bounds, but this class does not check
            /// that they fall inside those bounds.
            /// </summary>
            public int coreOffset { get; set; }
            public int memoryMin { get; set; }
            public int memoryMax { get; set; }
            public int memoryOffset { get; set; }
            public string message { get; set; }
        }

        private sealed class NvapiTgpWattCapability
        {
            public bool available { get; set; }
            public bool writable { get; set; }
            public string message { get; set; }
            public double? min { get; set; }
            public double? max { get; set; }
            public double? current { get; set; }
            public double? resetValue { get; set; }
            /// <summary>
            /// policyIndex records which power policy entry the watt values came from.
            /// </summary>
            public int policyIndex { get; set; }
        }

        private sealed class NvapiDynamicBoostCapability
        {
            public bool available { get; set; }
            public bool writable { get; set; }
            public bool value { get; set; }
            public int controllerIndex { get; set; }
            public string message { get; set; }
        }

        private sealed class NvapiDNotifierCapability
        {
            public bool available { get; set; }
            public bool writable { get; set; }
            /// <summary>
            /// currentLevel and rawLevel start at 1, not 0, so a capability that was never filled
            /// in reports level 1.
            /// </summary>
            public int currentLevel { get; set; } = 1;
            public int rawLevel { get; set; } = 1;
            public string label { get; set; }
            public string message { get; set; }
        }

        private sealed class NvapiTargetTemperatureCapability
        {
            public bool available { get; set; }
            public bool writable { get; set; }
            public int min { get; set; }
            public int max { get; set; }
            /// <summary>
            /// current is a double while min and max are ints, so a fractional reading can fall
            /// between the integer bounds.
            /// </summary>
            public double current { get; set; }
            public string message { get; set; }
        }

        private sealed class NvapiPStateCapability
        {
            public bool available { get; set; }
            public bool writable { get; set; }
            public double currentValue { get; set; }
            /// <summary>
            /// levels starts empty, so a capability with no readable P-States still has a list to
            /// iterate.
            /// </summary>
            public List<NvapiPStateLevel> levels { get; set; } = new List<NvapiPStateLevel>();
            public string message { get; set; }
        }

        private sealed class NvapiPStateLevel
        {
            public int index { get; set; }
            public int pState { get; set; }
            public int frequencyMhz { get; set; }
            public string label { get; set; }
            public bool ratedTdp { get; set; }
        }

        private sealed class AfterburnerVfCurveSnapshot
        {
            /// <summary>
            /// Keeps two raw byte buffers together with the range of raw point indices they cover.
            /// The layout of the bytes is not defined in this class.
            /// </summary>
            public byte[] adjustedBuffer { get; set; }
            public byte[] offsetBuffer { get; set; }
            public int minRawIndex { get; set; }
            public int maxRawIndex { get; set; }
        }

        private sealed class AfterburnerVfWritePoint
        {
            public int rawIndex { get; set; }
            public int voltageMv { get; set; }
            public int frequencyMhz { get; set; }
            /// <summary>
            /// The offset is in kHz while frequencyMhz is in MHz, so the two need converting before
            /// they are compared or combined.
            /// </summary>
            public int offsetKHz { get; set; }
        }

        /// <summary>
        /// This is a struct with nullable members, so its default value has both core and memory as
        /// null rather than 0.
        /// </summary>
        private struct GpuMonClockPair
        {
            public double? core { get; set; }
            public double? memory { get; set; }
        }

        private sealed class NvapiPrivateInterfaceDefinition
        {
            public string key { get; set; }
            public string label { get; set; }
            public string category { get; set; }
            public string feature { get; set; }
            /// <summary>
            /// id is a uint, the same type NvapiQueryInterfaceDelegate takes, so a definition can
            /// be passed straight to that lookup.
            /// </summary>
            public uint id { get; set; }
            public bool readOnly { get; set; }
            /// <summary>
            /// readOnly and writeCandidate are separate flags, so a definition can be marked both
            /// readable and a candidate for writing.
            /// </summary>
            public bool writeCandidate { get; set; }
            public string note { get; set; }
        }

        /// <summary>NVML's nvmlReturn_t values.</summary>
        private enum NvmlReturn
        {
            /// <summary>
            /// The values are numbered to match the native return codes, so a raw int result can be
            /// cast directly. Unknown sits at 999, away from the contiguous range, and any other
            /// unlisted code casts to an unnamed value.
            /// </summary>
            Success = 0,
            Uninitialized = 1,
            InvalidArgument = 2,
            NotSupported = 3,
            NoPermission = 4,
            AlreadyInitialized = 5,
            NotFound = 6,
            InsufficientSize = 7,
            InsufficientPower = 8,
            DriverNotLoaded = 9,
            Timeout = 10,
            IrqIssue = 11,
            LibraryNotFound = 12,
            FunctionNotFound = 13,
            CorruptedInforom = 14,
            GpuIsLost = 15,
            ResetRequired = 16,
            OperatingSystem = 17,
            LibRmVersionMismatch = 18,
            InUse = 19,
            Memory = 20,
            NoData = 21,
            Unknown = 999
        }

        /// <summary>
        /// Sequential layout keeps the two uints in declaration order, matching the native
        /// utilization pair.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NvmlUtilization
        {
            public uint gpu;
            public uint memory;
        }

        /// <summary>
        /// NV_GPU_PERF_PSTATES20_INFO (V2/V3 share this layout): 16 P-States of 8 clocks and 4
        /// base voltages, then the over-voltage block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NvapiPstates20Info
        {
            /// <summary>
            /// As is usual for NVAPI structs, version has to be filled in before a Get or Set call,
            /// because the driver checks it against the struct it expects.
            /// </summary>
            public uint version;
            public uint bIsEditable;
            public uint numPstates;
            public uint numClocks;
            public uint numBaseVoltages;
            /// <summary>
            /// ByValArray marshals a fixed block of SizeConst entries inline. The native size
            /// therefore depends on these constants, and the count fields only say how many entries
            /// carry data.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NvapiMaxPstates)]
            public NvapiPstate20[] pstates;
            public uint ovNumVoltages;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NvapiMaxBaseVoltages)]
            public NvapiPstate20BaseVoltageEntry[] ovVoltages;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NvapiPstate20
        {
            public uint pstateId;
            public uint bIsEditable;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NvapiMaxClocks)]
            public NvapiPstate20ClockEntry[] clocks;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NvapiMaxBaseVoltages)]
            public NvapiPstate20BaseVoltageEntry[] baseVoltages;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NvapiPstate20ClockEntry
        {
            public uint domainId;
            public uint typeId;
            public uint bIsEditable;
            /// <summary>
            /// The frequency delta is in kHz, and value comes with its allowed min and max.
            /// </summary>
            public NvapiPstates20ParamDelta freqDeltaKHz;
            /// <summary>
            /// These five uints take up the space of the native per-type clock data, so the fields
            /// after them stay at the correct offsets.
            /// </summary>
            public uint data0;
            public uint data1;
            public uint data2;
            public uint data3;
            public uint data4;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NvapiPstate20BaseVoltageEntry
        {
            public uint domainId;
            public uint bIsEditable;
            /// <summary>
            /// The voltage is in microvolts, like voltDeltaUV.
            /// </summary>
            public uint voltUV;
            public NvapiPstates20ParamDelta voltDeltaUV;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NvapiPstates20ParamDelta
        {
            /// <summary>
            /// The fields are signed, so deltas and their bounds can be negative, for example an
            /// underclock.
            /// </summary>
            public int value;
            public int valueMin;
            public int valueMax;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr NvapiQueryInterfaceDelegate(uint id);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NvapiInitializeDelegate();

        /// <summary>
        /// [Out] means the caller allocates the handle array and the native side fills it. The
        /// number of handles written comes back through gpuCount.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NvapiEnumPhysicalGpusDelegate([Out] IntPtr[] gpuHandles, out int gpuCount);

        /// <summary>
        /// The info struct is passed by ref so the native call can read the preset version and
        /// write the P-State data back into the same struct.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NvapiGpuGetPstates20Delegate(IntPtr gpu, ref NvapiPstates20Info info);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NvapiGpuSetPstates20Delegate(IntPtr gpu, ref NvapiPstates20Info info);

        /// <summary>
        /// These private delegates take raw IntPtr buffers, so the marshaller copies nothing and
        /// the caller allocates, fills and frees the unmanaged memory.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NvapiPrivateGpuBufferDelegate(IntPtr gpu, IntPtr buffer);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NvapiPrivateBufferDelegate(IntPtr buffer);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NvapiPrivateByteDelegate(byte value);

        /// <summary>
        /// The read and write curve delegates share one signature. Only the function pointer behind
        /// each one tells them apart.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NvapiPrivateVfCurveReadDelegate(IntPtr gpu, IntPtr buffer, IntPtr request, IntPtr context);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NvapiPrivateVfCurveWriteDelegate(IntPtr gpu, IntPtr buffer, IntPtr request, IntPtr context);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NvapiPrivateDcPowerTableDelegate(IntPtr gpu, IntPtr request, IntPtr response);
    }
}
