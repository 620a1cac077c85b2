/*
 * Reads and writes a scenario mode made of a shift value and a silence bit. It goes through an
 * injected data-command controller first, falling back to WMI-style query strings sent over a
 * named pipe and to an EC interface. ReadCurrentState tries each source in a fixed order,
 * normalizes the shift value and maps it, together with the silence flag, to a profile id.
 * ApplyProfile writes silence and then shift. The only mutable state is LastError and a timestamp
 * that throttles failed silence reads in fast mode.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace ElneTix.Core
{
    public sealed class MsiScenarioModeController
    {
        private const byte ScenarioShiftDataCommand = 0xD2;
        private const byte ScenarioSilentDataCommand = 0xD4;
        private const string LegacyMsiSystemClassName = "MSI_System";
        private const string LegacyMsiSystemPropertyName = "System";
        private const int LegacyScenarioShiftIndex = 7;
        private const int SimplePipeRetries = 6;
        private const int SimplePipeRetryDelayMs = 500;
        private const int FastSilenceReadFailureBackoffMs = 15000;
        private readonly MsiWmiAcpiDataCommandController _dataCommands;
        /// <summary>
        /// Time of the last failed feature-manager silence read; MinValue means the first fast read
        /// is never throttled.
        /// </summary>
        private DateTime _lastSilenceReadFailureUtc = DateTime.MinValue;

        /// <summary>
        /// Holds the message of the most recent failed apply; the apply methods reset it to empty
        /// on success, and reads never touch it.
        /// </summary>
        public string LastError { get; private set; } = string.Empty;

        public MsiScenarioModeController()
            : this(new MsiWmiAcpiDataCommandController())
        {
        }

        public MsiScenarioModeController(MsiWmiAcpiDataCommandController dataCommands)
        {
            _dataCommands = dataCommands;
        }

        public MsiScenarioModeState ReadCurrentState(IEcInterface ec)
        {
            return ReadCurrentState(ec, false);
        }

        /// <summary>
        /// Shift comes from the feature-manager AP command, then the legacy pipe unless
        /// skipSlowFallbacks is set, then the EC. The pipe is skipped in fast mode because its
        /// retries can block for seconds. If every source fails, shiftMode is -1 and the profile
        /// resolves to default_balanced.
        /// </summary>
        public MsiScenarioModeState ReadCurrentState(IEcInterface ec, bool skipSlowFallbacks)
        {
            int rawShiftMode = -1;
            int shiftMode;
            string shiftSource;
            if (TryReadFeatureManagerShift(out rawShiftMode))
            {
                shiftMode = NormalizeShiftMode(rawShiftMode);
                shiftSource = "feature-manager-new-ec";
            }
            else if (!skipSlowFallbacks && TryReadLegacyShift(out rawShiftMode))
            {
                shiftMode = NormalizeShiftMode(rawShiftMode);
                shiftSource = "feature-manager-legacy-msi-system";
            }
            else if (TryReadEcShift(ec, out rawShiftMode))
            {
                shiftMode = NormalizeShiftMode(rawShiftMode);
                shiftSource = "raw-ec-shift";
            }
            else
            {
                shiftMode = NormalizeShiftMode(rawShiftMode);
                shiftSource = "unavailable";
            }

            // In fast mode a non-null EC always answers, so the feature-manager read is reached
            // only when ec is null, and it is then throttled for 15 s after a failure. Without
            // fast mode the feature manager goes first and the EC is the fallback. With no source
            // at all, silence reads as false.
            bool silenceMode;
            string silenceSource;
            if (skipSlowFallbacks && TryReadEcSilenceMode(ec, out silenceMode))
            {
                silenceSource = "raw-ec-silence";
            }
            else if (TryReadFeatureManagerSilenceMode(out silenceMode, skipSlowFallbacks))
            {
                silenceSource = "feature-manager-new-ec";
            }
            else if (TryReadEcSilenceMode(ec, out silenceMode))
            {
                silenceSource = "raw-ec-silence";
            }
            else
            {
                silenceMode = false;
                silenceSource = "unavailable";
            }

            // Full-blast comes only from the EC and is false without one.
            bool fullBlast = ec != null && ec.GetFullBlast();
            string profileId = ResolveProfileId(shiftMode, silenceMode);
            return new MsiScenarioModeState
            {
                profileId = profileId,
                shiftMode = shiftMode,
                rawShiftMode = rawShiftMode,
                silenceMode = silenceMode,
                fullBlast = fullBlast,
                shiftSource = shiftSource,
                silenceSource = silenceSource
            };
        }

        /// <summary>
        /// Both writes are always attempted, silence first, so a failed silence write does not stop
        /// the shift write; the result is true only if both succeed.
        /// </summary>
        public bool ApplyProfile(MsiScenarioModeTarget target)
        {
            if (target == null)
            {
                LastError = "情景模式目标为空。";
                return false;
            }

            bool silenceOk = ApplySilenceMode(target.silenceMode);
            bool shiftOk = ApplyShiftMode(target.shiftMode);
            return silenceOk && shiftOk;
        }

        /// <summary>
        /// Only bit 4 of the first byte changes; the clone keeps the other bits and bytes as read.
        /// Example: current 0x05 with enabled=true gives 0x15, which is written. If the bit already
        /// matches, nothing is written and the call succeeds.
        /// </summary>
        public bool ApplySilenceMode(bool enabled)
        {
            byte[] current = _dataCommands.GetDataCommand(ScenarioSilentDataCommand);
            if (current == null || current.Length == 0)
            {
                LastError = "Feature Manager 静音位读取失败：" + _dataCommands.LastError;
                return false;
            }

            byte[] next = (byte[])current.Clone();
            next[0] = SetBit(next[0], 4, enabled);
            if (next[0] == current[0])
            {
                LastError = string.Empty;
                return true;
            }

            bool ok = _dataCommands.SetDataCommand(ScenarioSilentDataCommand, next);
            LastError = ok ? string.Empty : "Feature Manager 静音位写入失败：" + _dataCommands.LastError;
            return ok;
        }

        /// <summary>
        /// When the current value can't be read, 193 is used as the base. The built byte goes to
        /// the data command first and, if that fails, through the legacy pipe; if both fail,
        /// LastError carries the data-command error.
        /// </summary>
        private bool ApplyShiftMode(byte targetShiftMode)
        {
            int previousShiftMode;
            int currentShiftMode = TryReadFeatureManagerShift(out previousShiftMode)
                ? previousShiftMode
                : 193;
            byte value = BuildFeatureManagerShiftValue(currentShiftMode, targetShiftMode);
            if (_dataCommands.SetDataCommand(ScenarioShiftDataCommand, new[] { value }))
            {
                LastError = string.Empty;
                return true;
            }

            if (WriteLegacyShift(value))
            {
                LastError = string.Empty;
                return true;
            }

            LastError = "Feature Manager 情景模式写入失败：" + _dataCommands.LastError;
            return false;
        }

        /// <summary>
        /// Needs at least three bytes from AP command 0 and takes the third as the raw shift value;
        /// otherwise it reports -1.
        /// </summary>
        private bool TryReadFeatureManagerShift(out int shiftMode)
        {
            shiftMode = -1;
            byte[] raw = _dataCommands.GetApCommand(0);
            if (raw == null || raw.Length <= 2)
            {
                return false;
            }

            shiftMode = raw[2];
            return true;
        }

        private static bool TryReadEcShift(IEcInterface ec, out int shiftMode)
        {
            shiftMode = ec == null ? -1 : ec.GetShiftMode();
            return shiftMode >= 0;
        }

        /// <summary>
        /// The 15 s throttle applies only when skipSlowFallbacks is true, but failures are
        /// timestamped in either mode.
        /// </summary>
        private bool TryReadFeatureManagerSilenceMode(out bool enabled, bool skipSlowFallbacks = false)
        {
            enabled = false;
            if (skipSlowFallbacks &&
                (DateTime.UtcNow - _lastSilenceReadFailureUtc).TotalMilliseconds < FastSilenceReadFailureBackoffMs)
            {
                return false;
            }

            byte[] raw = _dataCommands.GetDataCommand(ScenarioSilentDataCommand);
            if (raw == null || raw.Length == 0)
            {
                _lastSilenceReadFailureUtc = DateTime.UtcNow;
                return false;
            }

            enabled = IsBitSet(raw[0], 4);
            return true;
        }

        private static bool TryReadEcSilenceMode(IEcInterface ec, out bool enabled)
        {
            enabled = false;
            if (ec == null)
            {
                return false;
            }

            enabled = ec.GetSilenceMode();
            return true;
        }

        /// <summary>
        /// Keeps bits 0xC3 of the current value, sets 0xC0, then clears the low two bits, which
        /// leaves 0xC0 for any input. The result is therefore 0xC0 plus the target's low three
        /// bits. Example: current 193 (0xC1) becomes 0xC1, then 0xC1, then 0xC0; target 4 yields
        /// 0xC4.
        /// </summary>
        private static byte BuildFeatureManagerShiftValue(int currentShiftMode, byte targetShiftMode)
        {
            int baseValue = (((currentShiftMode < 0 ? 193 : currentShiftMode) & 0xC3) | 0xC0) & 0xFC;
            return (byte)(baseValue + (targetShiftMode & 7));
        }

        /// <summary>
        /// Silence wins over any shift value. Shift is normalized again, so raw values work too.
        /// Anything other than 0xC0, 0xC5, 0xC4 or 0xC2, including 0xC1 and -1, maps to
        /// default_balanced.
        /// </summary>
        private static string ResolveProfileId(int shiftMode, bool silenceMode)
        {
            if (silenceMode)
            {
                return "default_silent";
            }

            if (NormalizeShiftMode(shiftMode) == 0xC0)
            {
                return "default_ai";
            }

            if (NormalizeShiftMode(shiftMode) == 0xC5)
            {
                return "default_berserk";
            }

            if (NormalizeShiftMode(shiftMode) == 0xC4)
            {
                return "default_performance";
            }

            if (NormalizeShiftMode(shiftMode) == 0xC2)
            {
                return "default_battery";
            }

            return "default_balanced";
        }

        /// <summary>
        /// A negative result from the pipe read, which covers a failed call or a non-numeric reply,
        /// counts as no value.
        /// </summary>
        private static bool TryReadLegacyShift(out int shiftMode)
        {
            shiftMode = ReadLegacyWmiValue(LegacyMsiSystemClassName, LegacyMsiSystemPropertyName, LegacyScenarioShiftIndex);
            return shiftMode >= 0;
        }

        private static bool WriteLegacyShift(int value)
        {
            return WriteLegacyWmiValue(LegacyMsiSystemClassName, LegacyMsiSystemPropertyName, LegacyScenarioShiftIndex, value);
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CallNamedPipe(
            string lpNamedPipeName,
            IntPtr lpInBuffer,
            uint nInBufferSize,
            IntPtr lpOutBuffer,
            uint nOutBufferSize,
            out uint lpBytesRead,
            uint nTimeOut);

        /// <summary>
        /// Sends "root\WMI:Q:class:property:index" and parses the reply as an invariant-culture
        /// integer; a null or unparsable reply yields -1.
        /// </summary>
        private static int ReadLegacyWmiValue(string className, string propertyName, int index)
        {
            string response = CallSimplePipe("root\\WMI:Q:" + className + ":" + propertyName + ":" +
                index.ToString(CultureInfo.InvariantCulture));
            int parsed;
            return response != null && int.TryParse(response, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
                ? parsed
                : -1;
        }

        /// <summary>
        /// Uses the same format with ":S:" and the value appended. Any reply, even an empty one,
        /// counts as success because its text is not checked.
        /// </summary>
        private static bool WriteLegacyWmiValue(string className, string propertyName, int index, int value)
        {
            string response = CallSimplePipe("root\\WMI:S:" + className + ":" + propertyName + ":" +
                index.ToString(CultureInfo.InvariantCulture) + ":" + value.ToString(CultureInfo.InvariantCulture));
            return response != null;
        }

        /// <summary>
        /// Makes up to seven attempts, the first plus six retries, with 500 ms sleeps between them,
        /// so an unresponsive pipe blocks about three seconds plus call time. Returns the ANSI
        /// reply with trailing nulls trimmed, or null on failure or any exception. The finally
        /// block frees both unmanaged buffers whether or not the call worked.
        /// </summary>
        private static string CallSimplePipe(string command)
        {
            IntPtr inBuffer = IntPtr.Zero;
            IntPtr outBuffer = IntPtr.Zero;
            try
            {
                inBuffer = Marshal.StringToHGlobalAnsi(command);
                outBuffer = Marshal.AllocHGlobal(360);
                uint bytesRead;
                bool ok = false;
                for (int attempt = 0; attempt <= SimplePipeRetries; attempt++)
                {
                    // The input size adds one byte for the terminating null written by
                    // StringToHGlobalAnsi; the reply is capped at the 360-byte buffer.
                    ok = CallNamedPipe("\\\\.\\pipe\\simple", inBuffer, (uint)(command.Length + 1), outBuffer, 360, out bytesRead, 0);
                    if (ok)
                    {
                        break;
                    }

                    if (attempt < SimplePipeRetries)
                    {
                        Thread.Sleep(SimplePipeRetryDelayMs);
                    }
                }

                return ok ? (Marshal.PtrToStringAnsi(outBuffer) ?? string.Empty).TrimEnd('\0') : null;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (inBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(inBuffer);
                }

                if (outBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(outBuffer);
                }
            }
        }

        private static bool IsBitSet(byte value, int bit)
        {
            return (value & (1 << bit)) != 0;
        }

        /// <summary>
        /// Example: value 0x15, bit 4, enabled false gives 0x05; enabled true leaves 0x15
        /// unchanged.
        /// </summary>
        private static byte SetBit(byte value, int bit, bool enabled)
        {
            int mask = 1 << bit;
            return (byte)(enabled ? value | mask : value & ~mask);
        }

        /// <summary>
        /// Classifies by the low three bits only: 0, 5, 4 and 2 map to 0xC0, 0xC5, 0xC4 and 0xC2,
        /// while 1, 3, 6 and 7 map to 0xC1. Example: raw 0x0D has low bits 5 and gives 0xC5. Any
        /// negative input gives -1.
        /// </summary>
        public static int NormalizeShiftMode(int shiftMode)
        {
            if (shiftMode < 0)
            {
                return -1;
            }

            int controller = shiftMode & 0x07;
            if (controller == 0)
            {
                return 0xC0;
            }

            if (controller == 5)
            {
                return 0xC5;
            }

            if (controller == 4)
            {
                return 0xC4;
            }

            if (controller == 2)
            {
                return 0xC2;
            }

            return 0xC1;
        }
    }

    /// <summary>
    /// Requested state for ApplyProfile. Only shiftMode and silenceMode are used there, and only
    /// the low three bits of shiftMode reach the written byte.
    /// </summary>
    public sealed class MsiScenarioModeTarget
    {
        public string profileId { get; set; }
        public byte shiftMode { get; set; }
        public bool silenceMode { get; set; }
        public bool fullBlast { get; set; }
    }

    /// <summary>
    /// Snapshot built by ReadCurrentState: shiftMode is normalized, rawShiftMode is the value as
    /// read, and the two source fields name the path that supplied each value.
    /// </summary>
    public sealed class MsiScenarioModeState
    {
        public string profileId { get; set; }
        public int shiftMode { get; set; }
        public int rawShiftMode { get; set; }
        public bool silenceMode { get; set; }
        public bool fullBlast { get; set; }
        public string shiftSource { get; set; }
        public string silenceSource { get; set; }
    }
}
