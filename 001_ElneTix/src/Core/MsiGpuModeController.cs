/*
 * Detects which GPU modes the machine can switch to (0 hybrid, 1 discrete, 2 integrated) and
 * requests a new one that takes effect after power-off. GetState merges three sources: byte 5 of
 * the MsiDCVarData UEFI variable, a feature byte that falls back from data command 0x2F to the EC
 * and then to legacy WMI MSI_Device[0], and the EC's current mode. ApplyMode calls GetState again,
 * rejects unknown or unsupported modes, and picks one of two paths. The new-EC path uses the UEFI
 * variable plus data commands, and the legacy path uses MSI_System values over a text named pipe.
 * Both paths wait two seconds and then check an acknowledgement bit before arming S5 wakeup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace ElneTix.Core
{
    // GPU mode 以 Feature Manager / WinAndFnChange 为准。
    // 新机型 MsiDCVarData bit4=GPU_SWITCH_SUPPORT、bit5=UMA_SWITCH_SUPPORT、bit6=discrete unsupported。
    // 旧机型 MSI_Device[0] bit6=显卡切换支持；MSI_System[4] 置 bit0 后检查 bit1。
    public sealed class MsiGpuModeController
    {
        private const string MsiDcVarDataName = "MsiDCVarData";
        private const string MsiDcVarDataGuid = "{DD96BAAF-145E-4F56-B1CF-193256298E99}";
        private const int MsiDcVarGpuByteIndex = 5;
        private const int GpuSwitchSupportBit = 4;
        private const int UmaSwitchSupportBit = 5;
        private const int DiscreteUnsupportedBit = 6;
        /// <summary>
        /// Bit 6 of the byte read through this command, or through its EC and MSI_Device fallbacks,
        /// marks legacy GPU switch support.
        /// </summary>
        private const byte GpuSwitchFeatureDataCommand = 0x2F;
        private const byte NewEcGpuSwitchDataCommand = 0xD1;
        private const byte S5WakeupDataCommand = 0xBE;

        private const string LegacyMsiDeviceClassName = "MSI_Device";
        private const string LegacyMsiDevicePropertyName = "Device";
        private const string LegacyMsiSystemClassName = "MSI_System";
        private const string LegacyMsiSystemPropertyName = "System";
        private const int LegacyMsiDeviceIndex = 0;
        private const int LegacyGraphicsSwitchIndex = 4;
        private const int LegacyS5WakeupTimeIndex = 2;

        /// <summary>
        /// The loop runs from 0 to this value inclusive: up to 7 pipe attempts with 6 sleeps of 500
        /// ms between them.
        /// </summary>
        private const int SimplePipeRetries = 6;
        private const int SimplePipeRetryDelayMs = 500;
        private const int FeatureManagerPostTriggerDelayMs = 2000;

        private readonly MsiWmiAcpiDataCommandController _dataCommands;

        public MsiGpuModeController()
            : this(new MsiWmiAcpiDataCommandController())
        {
        }

        public MsiGpuModeController(MsiWmiAcpiDataCommandController dataCommands)
        {
            _dataCommands = dataCommands;
        }

        public MsiGpuModeState GetState(IEcInterface ec)
        {
            // -1 marks a mode as unknown until the UEFI variable or the EC supplies a value in the
            // range 0 to 2.
            var state = new MsiGpuModeState
            {
                currentMode = -1,
                requestedMode = -1,
                supportedModes = new List<int>(),
                message = "未读取到 Feature Manager 同源显卡切换能力。"
            };

            var uefi = UefiVariable.GetVariable(MsiDcVarDataName, MsiDcVarDataGuid, 4096u);
            // The variable must be at least 6 bytes long for index 5 to exist; otherwise every
            // UEFI field keeps its default.
            if (uefi != null && uefi.Length > MsiDcVarGpuByteIndex)
            {
                var raw = uefi[MsiDcVarGpuByteIndex];
                state.uefiAvailable = true;
                state.uefiLength = uefi.Length;
                state.uefiGpuRawByte = raw;
                // Worked example with raw 0x36: requested = 0x36 & 3 = 2, current = (0x36 & 0x0C)
                // >> 2 = 1, bits 4 and 5 are set and bit 6 is clear, so both UMA and discrete
                // switching read as supported.
                state.requestedMode = raw & 0x03;
                state.currentMode = (raw & 0x0C) >> 2;
                state.newGpuSwitchSupported = IsBitSet(raw, GpuSwitchSupportBit);
                state.umaSwitchSupported = IsBitSet(raw, UmaSwitchSupportBit);
                state.discreteSwitchSupported = !IsBitSet(raw, DiscreteUnsupportedBit);
            }

            var featureByte = TryReadGpuSwitchFeatureByte(ec);
            state.featureByteAvailable = featureByte.HasValue;
            state.featureRawByte = featureByte ?? 0;
            // A missing feature byte reads as unsupported, and featureRawByte is then 0.
            state.featureGpuSwitchSupported = featureByte.HasValue && IsBitSet(featureByte.Value, 6);

            var ecCurrent = ec?.GetGpuMode() ?? -1;
            // The EC value is used only when UEFI gave no mode in the range 0 to 2, including the
            // case where bits 2 and 3 are both set (value 3).
            if (!IsKnownGpuMode(state.currentMode) && IsKnownGpuMode(ecCurrent))
            {
                state.currentMode = ecCurrent;
            }

            // The new-EC result wins over the feature byte. Hybrid is assumed for both paths, and
            // the legacy path never offers integrated mode.
            if (state.newGpuSwitchSupported)
            {
                state.available = true;
                state.officialPath = "feature-manager-new-ec";
                state.supportsHybrid = true;
                state.supportsDgpu = state.discreteSwitchSupported;
                state.supportsIgpu = state.umaSwitchSupported;
                state.message = "已按 Feature Manager / WinAndFnChange 解析 MsiDCVarData GPU 支持位。";
            }
            else if (state.featureGpuSwitchSupported)
            {
                state.available = true;
                state.legacySwitchSupported = true;
                state.officialPath = "feature-manager-legacy-msi-system";
                state.supportsHybrid = true;
                state.supportsDgpu = true;
                state.supportsIgpu = false;
                state.message = "已按 Feature Manager 旧 MSI_System Graphics_switch 路径识别双模式切换。";
            }

            // Modes are added in order 0, 1, 2; the list stays empty when neither path is
            // recognised.
            if (state.supportsHybrid) state.supportedModes.Add(0);
            if (state.supportsDgpu) state.supportedModes.Add(1);
            if (state.supportsIgpu) state.supportedModes.Add(2);
            return state;
        }

        public MsiGpuModeApplyResult ApplyMode(int mode, IEcInterface ec)
        {
            if (!IsKnownGpuMode(mode))
            {
                return MsiGpuModeApplyResult.Fail("无效的显卡模式。", attempted: true, blocked: true);
            }

            var state = GetState(ec);
            // When no path was detected the support check is skipped, and the branches below then
            // return NotAttempted.
            if (state.available && !IsModeSupported(state, mode))
            {
                return MsiGpuModeApplyResult.Fail(
                    "当前机型不支持" + GetModeName(mode) + "。",
                    attempted: true, blocked: true, path: state.officialPath);
            }

            if (state.newGpuSwitchSupported)
            {
                return ApplyNewEcMode(mode);
            }

            // GetState sets legacySwitchSupported only together with featureGpuSwitchSupported.
            if (state.legacySwitchSupported || state.featureGpuSwitchSupported)
            {
                return ApplyLegacyMode(mode, ec);
            }

            return MsiGpuModeApplyResult.NotAttempted("未读到 Feature Manager 同源显卡切换入口。");
        }

        /// <summary>
        /// Steps must run in this order: write the target mode to UEFI, read AP byte 1, trigger
        /// 0xD1, wait, confirm AP bit 1, then set 0xBE. Any failure after the UEFI write leaves the
        /// new requested-mode bits in the variable.
        /// </summary>
        private MsiGpuModeApplyResult ApplyNewEcMode(int mode)
        {
            if (!WriteGpuModeUefiVariable(mode))
            {
                return MsiGpuModeApplyResult.Fail(
                    string.Format("写入 MsiDCVarData 目标显卡模式失败，错误码 {0}。", UefiVariable.GetLastError()),
                    attempted: true, blocked: false, path: "feature-manager-new-ec");
            }

            var ap = _dataCommands.GetApCommand(0);
            if (ap == null || ap.Length < 2)
            {
                return MsiGpuModeApplyResult.Fail("MSIWMIACPI2 Get_AP(0) 未返回可用 AP 状态。",
                    attempted: true, path: "feature-manager-new-ec");
            }

            // Clears bits 0 and 1, then sets bit 0, keeping the other bits: AP 0x06 becomes 0x04
            // and then 0x05.
            byte value = ap[1];
            value = SetBit(value, 0, false);
            value = SetBit(value, 1, false);
            value = SetBit(value, 0, true);

            if (!_dataCommands.SetDataCommand(NewEcGpuSwitchDataCommand, new[] { value }))
            {
                return MsiGpuModeApplyResult.Fail(
                    "Feature Manager 新 EC 触发 Set_Data(0xD1) 失败：" + _dataCommands.LastError,
                    attempted: true, path: "feature-manager-new-ec");
            }

            // The EC gets a fixed two seconds to raise AP bit 1; the value is re-read once, not
            // polled.
            System.Threading.Thread.Sleep(FeatureManagerPostTriggerDelayMs);
            var apAfter = _dataCommands.GetApCommand(0);
            if (apAfter == null || apAfter.Length <= 1 || !IsBitSet(apAfter[1], 1))
            {
                return MsiGpuModeApplyResult.Fail(
                    "Set_Data(0xD1) 后未读到 AP bit1，EC 未确认 S5 生效请求。",
                    attempted: true, path: "feature-manager-new-ec");
            }

            if (!_dataCommands.SetDataCommand(S5WakeupDataCommand, new byte[] { 2 }))
            {
                return MsiGpuModeApplyResult.Fail(
                    "Feature Manager 新 EC 触发 Set_Data(0xBE)=2 失败：" + _dataCommands.LastError,
                    attempted: true, path: "feature-manager-new-ec");
            }

            return MsiGpuModeApplyResult.Ok(
                "已按 Feature Manager 新 EC 路径写入显卡模式，关机后重新开机生效。",
                path: "feature-manager-new-ec", requiresPowerOff: true);
        }

        private MsiGpuModeApplyResult ApplyLegacyMode(int mode, IEcInterface ec)
        {
            // Integrated mode is refused before any read or write, and the result is marked
            // blocked.
            if (mode == 2)
            {
                return MsiGpuModeApplyResult.Fail("Feature Manager 旧 MSI_System 路径不支持核显模式。",
                    attempted: true, blocked: true, path: "feature-manager-legacy-msi-system");
            }

            // If the EC already reports the target mode, this returns success with no write and no
            // power-off needed.
            var currentEc = ec?.GetGpuMode() ?? -1;
            if (currentEc == mode)
            {
                return MsiGpuModeApplyResult.Ok("当前已经是" + GetModeName(mode) + "。",
                    path: "feature-manager-legacy-msi-system", requiresPowerOff: false);
            }

            var current = ReadLegacyWmiValue(LegacyMsiSystemClassName, LegacyMsiSystemPropertyName, LegacyGraphicsSwitchIndex);
            // -1 covers both a failed pipe call and a reply that is not an integer.
            if (current < 0)
            {
                return MsiGpuModeApplyResult.Fail("读取旧 MSI_System[4] Graphics_switch 失败。",
                    attempted: true, path: "feature-manager-legacy-msi-system");
            }

            // Only bits 0 and 1 change, and mode is not part of the value written. Example: 0x47 &
            // 0xFC = 0x44, then | 0x01 = 0x45.
            current &= 0xFC;
            current |= 0x01; // bit0=1 表示 AP 请求 S5，请求后重新开机生效。
            if (!WriteLegacyWmiValue(LegacyMsiSystemClassName, LegacyMsiSystemPropertyName, LegacyGraphicsSwitchIndex, current))
            {
                return MsiGpuModeApplyResult.Fail("写入旧 MSI_System[4] Graphics_switch 失败。",
                    attempted: true, path: "feature-manager-legacy-msi-system");
            }

            System.Threading.Thread.Sleep(FeatureManagerPostTriggerDelayMs);
            var confirm = ReadLegacyWmiValue(LegacyMsiSystemClassName, LegacyMsiSystemPropertyName, LegacyGraphicsSwitchIndex);
            // A failed re-read (-1) or a clear bit 1 both lead to the failure result at the end of
            // the method.
            if (confirm >= 0 && (confirm & 0x02) != 0)
            {
                if (!WriteLegacyWmiValue(LegacyMsiSystemClassName, LegacyMsiSystemPropertyName, LegacyS5WakeupTimeIndex, 2))
                {
                    return MsiGpuModeApplyResult.Fail("写入旧 MSI_System[2] S5_Wakeup_time 失败。",
                        attempted: true, path: "feature-manager-legacy-msi-system");
                }

                return MsiGpuModeApplyResult.Ok(
                    "已按 Feature Manager 旧 MSI_System 路径写入显卡模式，关机后重新开机生效。",
                    path: "feature-manager-legacy-msi-system", requiresPowerOff: true);
            }

            return MsiGpuModeApplyResult.Fail("旧 MSI_System[4] 未返回 bit1，EC 未确认 S5 生效请求。",
                attempted: true, path: "feature-manager-legacy-msi-system");
        }

        /// <summary>
        /// Tries three sources in turn: data command 0x2F, then EC register 0x2F, then
        /// MSI_Device[0] over the pipe. Null means all three failed.
        /// </summary>
        private byte? TryReadGpuSwitchFeatureByte(IEcInterface ec)
        {
            var data = _dataCommands.GetDataCommand(GpuSwitchFeatureDataCommand);
            if (data != null && data.Length > 0)
            {
                return data[0];
            }

            var ecByte = ec?.ReadEc(GpuSwitchFeatureDataCommand) ?? -1;
            if (ecByte >= 0)
            {
                return (byte)ecByte;
            }

            var legacy = ReadLegacyWmiValue(LegacyMsiDeviceClassName, LegacyMsiDevicePropertyName, LegacyMsiDeviceIndex);
            if (legacy < 0)
            {
                return null;
            }

            return (byte)legacy;
        }

        private static bool WriteGpuModeUefiVariable(int mode)
        {
            // Read-modify-write of the whole variable. Only the low two bits of byte 5 change:
            // byte 0x36 with mode 1 becomes (0x36 & 0xFC) | 1 = 0x35.
            var data = UefiVariable.GetVariable(MsiDcVarDataName, MsiDcVarDataGuid, 4096u);
            if (data == null || data.Length <= MsiDcVarGpuByteIndex)
            {
                return false;
            }

            data[MsiDcVarGpuByteIndex] = (byte)((data[MsiDcVarGpuByteIndex] & 0xFC) | (mode & 0x03));
            return UefiVariable.SetVariable(MsiDcVarDataName, MsiDcVarDataGuid, data);
        }

        private static bool IsModeSupported(MsiGpuModeState state, int mode)
        {
            return mode switch
            {
                0 => state.supportsHybrid,
                1 => state.supportsDgpu,
                2 => state.supportsIgpu,
                _ => false
            };
        }

        private static bool IsKnownGpuMode(int mode)
        {
            // Valid modes are 0 to 2; -1 and 3 count as unknown.
            return mode >= 0 && mode <= 2;
        }

        private static bool IsBitSet(byte value, int bit)
        {
            return (value & (1 << bit)) != 0;
        }

        private static byte SetBit(byte value, int bit, bool enabled)
        {
            // Example: SetBit(0x06, 1, false) returns 0x04, and SetBit(0x04, 0, true) returns
            // 0x05.
            var mask = (byte)(1 << bit);
            return enabled ? (byte)(value | mask) : (byte)(value & ~mask);
        }

        private static string GetModeName(int mode)
        {
            return mode switch
            {
                0 => "混合模式",
                1 => "独显模式",
                2 => "核显模式",
                _ => "未知模式"
            };
        }

        /// <summary>
        /// Builds a query such as "root\WMI:Q:MSI_System:System:4" and parses the reply as an
        /// invariant-culture integer, returning -1 when there is no reply or the text does not
        /// parse.
        /// </summary>
        private static int ReadLegacyWmiValue(string className, string propertyName, int index)
        {
            var text = CallSimplePipe("root\\WMI:Q:" + className + ":" + propertyName + ":" + index.ToString(CultureInfo.InvariantCulture));
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? value
                : -1;
        }

        /// <summary>
        /// Builds "root\WMI:S:class:property:index:value". Any reply, even an empty one, counts as
        /// success, because only a null reply (pipe failure) returns false.
        /// </summary>
        private static bool WriteLegacyWmiValue(string className, string propertyName, int index, int value)
        {
            var response = CallSimplePipe(
                "root\\WMI:S:" + className + ":" + propertyName + ":" +
                index.ToString(CultureInfo.InvariantCulture) + ":" +
                value.ToString(CultureInfo.InvariantCulture));
            return response != null;
        }

        /// <summary>
        /// Sends the command as a NUL-terminated ANSI string to \\.\pipe\simple and reads up to 360
        /// bytes back, retrying failed calls. It returns the reply with trailing NULs trimmed, or
        /// null when every attempt fails or an exception occurs. Both unmanaged buffers are freed
        /// in finally.
        /// </summary>
        private static string CallSimplePipe(string command)
        {
            IntPtr input = IntPtr.Zero;
            IntPtr output = IntPtr.Zero;

            try
            {
                input = Marshal.StringToHGlobalAnsi(command);
                output = Marshal.AllocHGlobal(360);
                uint read;

                bool ok = false;
                for (var attempt = 0; attempt <= SimplePipeRetries; attempt++)
                {
                    // The input length is command.Length + 1, which counts the terminating NUL for
                    // single-byte ASCII text.
                    ok = CallNamedPipe("\\\\.\\pipe\\simple", input, (uint)(command.Length + 1), output, 360, out read, 0);
                    if (ok)
                    {
                        break;
                    }

                    if (attempt < SimplePipeRetries)
                    {
                        Thread.Sleep(SimplePipeRetryDelayMs);
                    }
                }

                return ok ? (Marshal.PtrToStringAnsi(output) ?? string.Empty).TrimEnd('\0') : null;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (input != IntPtr.Zero) Marshal.FreeHGlobal(input);
                if (output != IntPtr.Zero) Marshal.FreeHGlobal(output);
            }
        }

        /// <summary>
        /// Each attempt passes a timeout of 0, which CallNamedPipe treats as the pipe's default
        /// wait.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, EntryPoint = "CallNamedPipe")]
        private static extern bool CallNamedPipe(string lpNamedPipeName, IntPtr lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesRead, uint nTimeOut);
    }

    /// <summary>
    /// Snapshot produced by GetState. currentMode and requestedMode are -1 when unknown, and
    /// supportedModes lists the allowed mode numbers in ascending order.
    /// </summary>
    public sealed class MsiGpuModeState
    {
        public bool available { get; set; }
        public string officialPath { get; set; }
        public bool uefiAvailable { get; set; }
        public int uefiLength { get; set; }
        public byte uefiGpuRawByte { get; set; }
        public int currentMode { get; set; }
        public int requestedMode { get; set; }
        public bool newGpuSwitchSupported { get; set; }
        public bool legacySwitchSupported { get; set; }
        public bool featureByteAvailable { get; set; }
        public byte featureRawByte { get; set; }
        public bool featureGpuSwitchSupported { get; set; }
        public bool supportsHybrid { get; set; }
        public bool supportsDgpu { get; set; }
        public bool supportsIgpu { get; set; }
        public bool umaSwitchSupported { get; set; }
        public bool discreteSwitchSupported { get; set; }
        public List<int> supportedModes { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// Outcome of ApplyMode. blocked marks a refusal made before any hardware write;
    /// requiresPowerOff is true only on the two successful power-off paths.
    /// </summary>
    public sealed class MsiGpuModeApplyResult
    {
        public bool attempted { get; set; }
        public bool success { get; set; }
        public bool blocked { get; set; }
        public string path { get; set; }
        public string message { get; set; }
        public bool requiresPowerOff { get; set; }

        /// <summary>
        /// Used only when no switch path was detected, so both attempted and success are false.
        /// </summary>
        public static MsiGpuModeApplyResult NotAttempted(string message)
        {
            return new MsiGpuModeApplyResult { attempted = false, success = false, blocked = false, message = message };
        }

        public static MsiGpuModeApplyResult Ok(string message, string path, bool requiresPowerOff)
        {
            return new MsiGpuModeApplyResult
            {
                attempted = true,
                success = true,
                blocked = false,
                path = path,
                message = message,
                requiresPowerOff = requiresPowerOff
            };
        }

        /// <summary>
        /// blocked defaults to false and path to null; requiresPowerOff stays false.
        /// </summary>
        public static MsiGpuModeApplyResult Fail(string message, bool attempted, bool blocked = false, string path = null)
        {
            return new MsiGpuModeApplyResult
            {
                attempted = attempted,
                success = false,
                blocked = blocked,
                path = path,
                message = message
            };
        }
    }
}
