/*
 * Reads and writes single bytes of an ACPI embedded controller through a PawnIO device running the
 * LpcACPIEC module, and builds laptop settings such as fan speed, keyboard backlight, charge limit
 * and GPU mode on top of those byte accesses. Connect must succeed first, since it sets the flag
 * that every port transaction checks. Each public getter or setter goes through ReadEc or WriteEc,
 * which retry ReadEcOnce or WriteEcOnce. Each attempt holds the in-process lock and then the
 * cross-process Global\Access_EC mutex while it runs the status-polled command handshake. Failures
 * come back as -1 or false, with the reason left in LastError.
 */
using System;
using System.Threading;

namespace ElneTix.Core
{
    /// <summary>
    /// 当前唯一允许的 ACPI EC 后端：PawnIO LpcACPIEC。
    /// </summary>
    public sealed class PawnIoEcInterface : IEcInterface, IDisposable
    {
        /// <summary>
        /// These are the standard ACPI EC data and command/status ports, the read and write
        /// commands, and the output-full and input-full status bits used by the handshake below.
        /// </summary>
        private const ushort EC_DATA_PORT = 0x62;
        private const ushort EC_CMD_PORT = 0x66;
        private const byte EC_CMD_READ = 0x80;
        private const byte EC_CMD_WRITE = 0x81;
        private const byte EC_STATUS_OBF = 0x01;
        private const byte EC_STATUS_IBF = 0x02;
        /// <summary>
        /// This value is used twice: as the number of status polls in WaitIbfClear and WaitObfSet,
        /// and as the millisecond timeout passed to the mutex wait in WithEcMutex.
        /// </summary>
        private const int EC_TIMEOUT_SPINS = 1000;
        private const int EC_RETRY_COUNT = 3;

        /// <summary>
        /// This lock serialises transactions between threads in this process, while the named mutex
        /// in WithEcMutex serialises them with other processes that use the same name.
        /// </summary>
        private readonly object _lock = new object();
        private readonly PawnIoDevice _device = new PawnIoDevice();
        private bool _disposed;
        private bool _initialized;

        public string LastError { get; private set; } = string.Empty;

        public bool IsConnected { get; private set; }

        /// <summary>
        /// The module is loaded first. One status-port read then acts as a probe, and only after it
        /// succeeds is _initialized set, so a failed probe leaves every later EC access returning
        /// "not initialized". After Dispose this always returns false.
        /// </summary>
        public bool Connect()
        {
            if (_disposed)
            {
                LastError = "PawnIO EC interface disposed";
                return false;
            }

            if (!_device.OpenAndLoadModule("LpcACPIEC.bin"))
            {
                LastError = _device.LastError;
                IsConnected = false;
                return false;
            }

            byte status;
            int hr = _device.ReadPort(EC_CMD_PORT, out status);
            if (hr < 0)
            {
                LastError = string.IsNullOrWhiteSpace(_device.LastError)
                    ? "PawnIO EC status port read failed"
                    : _device.LastError;
                IsConnected = false;
                return false;
            }

            _initialized = true;
            IsConnected = true;
            LastError = string.Empty;
            return true;
        }

        /// <summary>
        /// A failed attempt returns a negative number and a successful one returns a byte between 0
        /// and 255, so the sign alone separates the two. The method makes up to three attempts and
        /// sleeps 5 ms after each failure.
        /// </summary>
        public int ReadEc(byte register)
        {
            for (int retry = 0; retry < EC_RETRY_COUNT; retry++)
            {
                int value = ReadEcOnce(register);
                if (value >= 0)
                    return value;
                Thread.Sleep(5);
            }

            return -1;
        }

        public bool WriteEc(byte register, byte value)
        {
            for (int retry = 0; retry < EC_RETRY_COUNT; retry++)
            {
                if (WriteEcOnce(register, value))
                    return true;
                Thread.Sleep(5);
            }

            return false;
        }

        /// <summary>
        /// Each byte is read on its own with retries, and the first failed register makes the whole
        /// result null. The register index wraps through the byte cast, so start 0xFE with count 3
        /// reads 0xFE, 0xFF and then 0x00. A count of 0 returns an empty array.
        /// </summary>
        public byte[] ReadEcRange(byte startRegister, int count)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
            {
                int value = ReadEc((byte)(startRegister + i));
                if (value < 0) return null;
                data[i] = (byte)value;
            }

            return data;
        }

        public int GetFanRpm(byte highRegister)
        {
            int high = ReadEc(highRegister);
            int low = ReadEc((byte)(highRegister + 1));
            if (high < 0 || low < 0)
                return -1;

            // The high register gives the upper byte and the next register the lower byte. For
            // example, high 0x01 and low 0xE0 give raw 480, and 480000 / 480 returns 1000. A raw
            // value of 0 returns 0 instead of dividing by zero.
            int raw = (high << 8) | low;
            if (raw == 0)
                return 0;

            return 480000 / raw;
        }

        public int GetShiftMode()
        {
            return ReadEc(0xD2);
        }

        public bool SetShiftMode(byte mode)
        {
            return WriteEc(0xD2, mode);
        }

        public bool GetSilenceMode()
        {
            int value = ReadEc(0xD4);
            return (value >= 0) && ((value & 0x10) != 0);
        }

        /// <summary>
        /// This is a read-modify-write that changes only bit 0x10 and keeps the other bits. For
        /// example, reading 0x21 with enabled true writes 0x31. The same pattern is used by
        /// SetWinFnSwap on 0xE8 and by SetFullBlast with bit 0x80 on 0x98.
        /// </summary>
        public bool SetSilenceMode(bool enabled)
        {
            int value = ReadEc(0xD4);
            if (value < 0) return false;

            byte newValue = enabled
                ? (byte)(value | 0x10)
                : (byte)(value & ~0x10);
            return WriteEc(0xD4, newValue);
        }

        private static readonly byte[] KeyboardBacklightRegisters = { 0xD3, 0xF3 };

        private const byte KeyboardBacklightStateBaseValue = 0x80;
        private const byte KeyboardBacklightStateMask = 0x03;

        /// <summary>
        /// The registers are tried in order, and the first one whose value passes
        /// IsKeyboardBacklightRegisterValue supplies its low two bits. If no register passes, the
        /// result is -1.
        /// </summary>
        public int GetKeyboardBacklight()
        {
            foreach (byte register in KeyboardBacklightRegisters)
            {
                int value = ReadEc(register);
                if (IsKeyboardBacklightRegisterValue(register, value))
                    return NormalizeKeyboardBacklightValue(value);
            }

            return -1;
        }

        public bool SetKeyboardBacklight(byte level)
        {
            bool anyWrite = false;
            // The level is clamped to 0..3, so 5 becomes 3 and 0x83 is written.
            level = (byte)Math.Max(0, Math.Min(0x03, (int)level));

            // Only registers whose current value passes the check are written. The result is true
            // if at least one write succeeded, and false when no register qualified.
            foreach (byte register in KeyboardBacklightRegisters)
            {
                int currentValue = ReadEc(register);
                if (!IsKeyboardBacklightRegisterValue(register, currentValue))
                    continue;

                byte newValue = BuildKeyboardBacklightRegisterValue(level);
                anyWrite |= WriteEc(register, newValue);
            }

            return anyWrite;
        }

        /// <summary>
        /// A value without bit 0x80 counts as unavailable and returns -1. Otherwise the low seven
        /// bits are the percentage, so 0xD0 returns 80.
        /// </summary>
        public int GetBatteryChargeLimit()
        {
            int value = ReadEc(0xD7);
            if (value < 0 || (value & 0x80) == 0)
                return -1;

            return value & 0x7F;
        }

        /// <summary>
        /// The percentage is clamped to 50 through 100. The low seven bits are replaced and bit 0x80
        /// is set. For example, reading 0xD0 and setting 80 writes 0xD0.
        /// </summary>
        public bool SetBatteryChargeLimit(byte percent)
        {
            if (percent < 50) percent = 50;
            if (percent > 100) percent = 100;

            int value = ReadEc(0xD7);
            if (value < 0) return false;

            byte newValue = (byte)((value & ~(0x7F)) | percent | 0x80);
            return WriteEc(0xD7, newValue);
        }

        public bool GetWinFnSwap()
        {
            int value = ReadEc(0xE8);
            return (value >= 0) && ((value & 0x10) != 0);
        }

        public bool SetWinFnSwap(bool swap)
        {
            int value = ReadEc(0xE8);
            if (value < 0) return false;

            byte newValue = swap
                ? (byte)(value | 0x10)
                : (byte)(value & ~0x10);
            return WriteEc(0xE8, newValue);
        }

        public bool GetFullBlast()
        {
            int value = ReadEc(0x98);
            return (value >= 0) && ((value & 0x80) != 0);
        }

        public bool SetFullBlast(bool enabled)
        {
            int value = ReadEc(0x98);
            if (value < 0) return false;

            byte newValue = enabled
                ? (byte)(value | 0x80)
                : (byte)(value & ~0x80);
            return WriteEc(0x98, newValue);
        }

        /// <summary>
        /// Bit 0x40 of 0x2E and bit 0x04 of 0xD1 pick the mode. 0x04 set with 0x40 set gives 1,
        /// 0x04 set with 0x40 clear gives 0, and 0x04 clear gives 2 whatever 0x2E holds.
        /// </summary>
        public int GetGpuMode()
        {
            int shutdown = ReadEc(0x2E);
            int control = ReadEc(0xD1);
            if (shutdown < 0 || control < 0)
                return -1;

            bool shutdownDisabled = (shutdown & 0x40) != 0;
            bool gpuEnabled = (control & 0x04) != 0;
            if (shutdownDisabled && gpuEnabled)
                return 1; // 强制独显
            if (!shutdownDisabled && gpuEnabled)
                return 0; // 混合模式
            if (!gpuEnabled)
                return 2; // 省电模式

            return 0;
        }

        public bool SetGpuMode(int mode)
        {
            if (mode < 0 || mode > 2)
            {
                LastError = "无效的GPU模式";
                return false;
            }

            int shutdown = ReadEc(0x2E);
            int control = ReadEc(0xD1);
            if (shutdown < 0 || control < 0)
                return false;

            byte newShutdown = (byte)shutdown;
            byte newControl = (byte)control;

            switch (mode)
            {
                case 0: // Hybrid
                    newShutdown = (byte)(shutdown & ~0x40);
                    newControl = (byte)(control | 0x04 | 0x02);
                    break;
                case 1: // Dedicated
                    newShutdown = (byte)(shutdown | 0x40);
                    newControl = (byte)(control | 0x04 | 0x02);
                    break;
                case 2: // PowerSaving
                    newShutdown = (byte)(shutdown & ~0x40);
                    newControl = (byte)((control & ~0x04) | 0x02);
                    break;
            }

            // Bit 0x02 is set and bit 0x01 cleared in every mode before the first write.
            newControl |= 0x02;
            newControl &= unchecked((byte)~0x01);

            // The writes go in order: 0xD1 with bit 0x01 clear, then 0x2E, then 0xD1 again with
            // 0x01 set. For example, control 0x05 in mode 2 writes 0x02 and later 0x03. A failed
            // write returns false and leaves the earlier writes in place.
            if (!WriteEc(0xD1, newControl))
                return false;
            if (!WriteEc(0x2E, newShutdown))
                return false;

            newControl |= 0x01;
            return WriteEc(0xD1, newControl);
        }

        /// <summary>
        /// This follows the ACPI EC read sequence. Wait until the input buffer is empty, send the
        /// read command to the command port, wait again, send the register to the data port, wait
        /// for the output buffer to fill, then read the data port. Each timeout or port failure
        /// sets a message naming the step and returns -1.
        /// </summary>
        private int ReadEcOnce(byte register)
        {
            lock (_lock)
            {
                if (!_initialized)
                {
                    LastError = "PawnIO 未初始化";
                    return -1;
                }

                return WithEcMutex(delegate
                {
                    if (!WaitIbfClear())
                    {
                        LastError = string.Format("读取EC 0x{0:X2}: 等待IBF超时", register);
                        return -1;
                    }

                    int hr = _device.WritePort(EC_CMD_PORT, EC_CMD_READ);
                    if (hr < 0) return Fail(register, hr, "发送读命令失败");

                    if (!WaitIbfClear())
                    {
                        LastError = string.Format("读取EC 0x{0:X2}: 发送地址前等待IBF超时", register);
                        return -1;
                    }

                    hr = _device.WritePort(EC_DATA_PORT, register);
                    if (hr < 0) return Fail(register, hr, "发送寄存器地址失败");

                    if (!WaitObfSet())
                    {
                        LastError = string.Format("读取EC 0x{0:X2}: 等待OBF超时", register);
                        return -1;
                    }

                    byte value;
                    hr = _device.ReadPort(EC_DATA_PORT, out value);
                    if (hr < 0) return Fail(register, hr, "读取数据端口失败");

                    LastError = string.Empty;
                    return value;
                });
            }
        }

        private bool WriteEcOnce(byte register, byte value)
        {
            lock (_lock)
            {
                if (!_initialized)
                {
                    LastError = "PawnIO 未初始化";
                    return false;
                }

                // The delegate returns int so it fits WithEcMutex. Here 0 means success and -1
                // failure, and the ">= 0" below turns that into a bool.
                return WithEcMutex(delegate
                {
                    // The write sequence is the command, then the register, then the value, each
                    // sent only after the input-full bit clears. No output byte is awaited.
                    if (!WaitIbfClear())
                    {
                        LastError = string.Format("写入EC 0x{0:X2}: 等待IBF超时", register);
                        return -1;
                    }

                    int hr = _device.WritePort(EC_CMD_PORT, EC_CMD_WRITE);
                    if (hr < 0) return Fail(register, hr, "发送写命令失败");

                    if (!WaitIbfClear())
                    {
                        LastError = string.Format("写入EC 0x{0:X2}: 发送地址前等待IBF超时", register);
                        return -1;
                    }

                    hr = _device.WritePort(EC_DATA_PORT, register);
                    if (hr < 0) return Fail(register, hr, "发送寄存器地址失败");

                    if (!WaitIbfClear())
                    {
                        LastError = string.Format("写入EC 0x{0:X2}: 发送数据前等待IBF超时", register);
                        return -1;
                    }

                    hr = _device.WritePort(EC_DATA_PORT, value);
                    if (hr < 0) return Fail(register, hr, "写入数据端口失败");

                    LastError = string.Empty;
                    return 0;
                }) >= 0;
            }
        }

        /// <summary>
        /// The status port is polled up to EC_TIMEOUT_SPINS times with a short spin between polls.
        /// A port read error ends the wait at once with false, the same result as a timeout.
        /// </summary>
        private bool WaitIbfClear()
        {
            for (int i = 0; i < EC_TIMEOUT_SPINS; i++)
            {
                byte status;
                int hr = _device.ReadPort(EC_CMD_PORT, out status);
                if (hr < 0) return false;
                if ((status & EC_STATUS_IBF) == 0)
                    return true;

                Thread.SpinWait(50);
            }

            return false;
        }

        private bool WaitObfSet()
        {
            for (int i = 0; i < EC_TIMEOUT_SPINS; i++)
            {
                byte status;
                int hr = _device.ReadPort(EC_CMD_PORT, out status);
                if (hr < 0) return false;
                if ((status & EC_STATUS_OBF) != 0)
                    return true;

                Thread.SpinWait(50);
            }

            return false;
        }

        private int WithEcMutex(Func<int> action)
        {
            // The named mutex is opened or created on every transaction and disposed afterwards.
            // The "Global\" prefix places it in the session-wide namespace so other processes
            // share it.
            using (Mutex mutex = new Mutex(false, @"Global\Access_EC"))
            {
                bool acquired = false;
                try
                {
                    // An AbandonedMutexException means the previous owner ended without releasing
                    // the mutex. Ownership still passes to this thread, so the transaction
                    // continues.
                    try { acquired = mutex.WaitOne(EC_TIMEOUT_SPINS); }
                    catch (AbandonedMutexException) { acquired = true; }

                    if (!acquired)
                    {
                        LastError = @"等待 Global\Access_EC 超时";
                        return -1;
                    }

                    return action();
                }
                finally
                {
                    // The mutex is released only when this thread acquired it, because
                    // ReleaseMutex throws when the caller does not own it.
                    if (acquired)
                        mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// The message is formatted as the step, the register in two hex digits, the negative
        /// status code in eight hex digits, and the device's own error text.
        /// </summary>
        private int Fail(byte register, int hr, string message)
        {
            LastError = string.Format("{0} 0x{1:X2}: 0x{2:X8} {3}", message, register, hr, _device.LastError);
            return -1;
        }

        /// <summary>
        /// Any non-negative value with bit 0x80 set counts. Register 0xF3 also accepts a bare 0..3,
        /// so 0x02 passes there but not on 0xD3.
        /// </summary>
        private static bool IsKeyboardBacklightRegisterValue(byte register, int value)
        {
            if (value < 0)
                return false;

            if ((value & 0x80) != 0)
                return true;

            return register == 0xF3 && value >= 0 && value <= 0x03;
        }

        private static int NormalizeKeyboardBacklightValue(int value)
        {
            return value & KeyboardBacklightStateMask;
        }

        private static byte BuildKeyboardBacklightRegisterValue(int level)
        {
            return (byte)(KeyboardBacklightStateBaseValue | (level & KeyboardBacklightStateMask));
        }

        /// <summary>
        /// Clearing _initialized makes any later read or write fail with "not initialized" instead
        /// of touching the disposed device. A second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _device.Dispose();
            _initialized = false;
            IsConnected = false;
            _disposed = true;
        }
    }
}
