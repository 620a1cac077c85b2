/*
 * Reads and writes embedded-controller registers through two legacy I/O ports using the WinRing0
 * wrapper, and builds feature getters and setters on those byte transfers. Connect must succeed
 * first: it starts the driver and sets the flag that ReadEc and WriteEc check before touching any
 * port. Each register access runs a polled handshake on the status port under one lock, so
 * concurrent callers cannot interleave command and data bytes. Feature methods read a register,
 * change chosen bits and write it back, and return -1 or false when a transfer fails, with the
 * reason left in LastError.
 */
using System;
using System.Threading;

namespace ElneTix.Core
{
    /// <summary>
    /// EC IO接口（WinRing0）
    /// </summary>
    public class EcIoInterface : IEcInterface, IDisposable
    {
        // EC 端口地址
        private const ushort EC_DATA_PORT = 0x62;
        /// <summary>
        /// Port 0x66 is read for the status byte and written with command bytes; port 0x62 carries
        /// the register number and the data bytes.
        /// </summary>
        private const ushort EC_CMD_PORT = 0x66;

        // EC 命令
        private const byte EC_CMD_READ = 0x80;
        /// <summary>
        /// Written to the command port to start a read or a write transaction; each is followed by
        /// the register number on the data port.
        /// </summary>
        private const byte EC_CMD_WRITE = 0x81;

        // EC 状态位
        private const byte EC_STATUS_OBF = 0x01;  // Output Buffer Full
        /// <summary>
        /// OBF set means a reply byte waits on the data port; IBF set means the controller has not
        /// yet taken the last byte written, so no new byte may be sent.
        /// </summary>
        private const byte EC_STATUS_IBF = 0x02;  // Input Buffer Full

        // 超时时间（毫秒）
        private const int EC_TIMEOUT_MS = 100;

        private bool _disposed = false;
        /// <summary>
        /// Set only once Connect has started the driver; ReadEc and WriteEc refuse to run without
        /// it, and Dispose uses it to decide whether to deinitialize.
        /// </summary>
        private bool _initialized = false;

        /// <summary>
        /// Held for each whole ReadEc or WriteEc handshake so the multi-byte port sequences of two
        /// threads never mix.
        /// </summary>
        private readonly object _lock = new object();

        public bool IsConnected { get; private set; }
        /// <summary>
        /// Holds the message of the most recent failure; a successful Connect clears it, but ReadEc
        /// and WriteEc only overwrite it on failure, so an old message can remain after later
        /// successes.
        /// </summary>
        public string LastError { get; private set; }

        public EcIoInterface()
        {
            IsConnected = false;
            LastError = string.Empty;
        }

        public bool Connect()
        {
            try
            {
                // Starting the driver can fail without an exception; the DLL status then supplies
                // the reason text.
                if (!WinRing0.InitializeOls())
                {
                    uint status = WinRing0.GetDllStatus();
                    LastError = "WinRing0 初始化失败: " + WinRing0.GetStatusString(status);
                    IsConnected = false;
                    return false;
                }

                // Even after a successful start the status must be exactly zero (no error); any
                // other code aborts the connection.
                uint dllStatus = WinRing0.GetDllStatus();
                if (dllStatus != WinRing0.OLS_DLL_NO_ERROR)
                {
                    LastError = "WinRing0 状态异常: " + WinRing0.GetStatusString(dllStatus);
                    IsConnected = false;
                    return false;
                }

                // Set before the probe read so that, if the probe throws, Dispose still
                // deinitializes the driver that was started.
                _initialized = true;

                // 测试读取EC，验证硬件通信
                WinRing0.ReadIoPortByte(EC_CMD_PORT);

                // Reaching here only means the probe read did not throw; the status byte it
                // returned is not examined.
                IsConnected = true;
                LastError = string.Empty;
                return true;
            }
            catch (DllNotFoundException dllEx)
            {
                // The native DLL is loaded on the first call into it, so a missing file surfaces
                // here; this handler must stay before the general Exception handler to be reached.
                LastError = "找不到WinRing0 DLL文件: " + dllEx.Message + "\n请确保 WinRing0x64.dll/WinRing0.dll 和对应的 .sys 文件在程序目录下。";
                IsConnected = false;
                return false;
            }
            catch (Exception ex)
            {
                LastError = "初始化失败: " + ex.Message;
                IsConnected = false;
                return false;
            }
        }

        /// <summary>
        /// 等待EC输入缓冲区空闲
        /// </summary>
        private bool WaitIbfClear()
        {
            // Polls the status port up to 1000 times (EC_TIMEOUT_MS × 10) with a short spin
            // between reads, and returns false if IBF is still set after the last poll.
            for (int i = 0; i < EC_TIMEOUT_MS * 10; i++)
            {
                if ((WinRing0.ReadIoPortByte(EC_CMD_PORT) & EC_STATUS_IBF) == 0)
                {
                    return true;
                }
                Thread.SpinWait(50);
            }
            return false;
        }

        /// <summary>
        /// 等待EC输出缓冲区有数据
        /// </summary>
        private bool WaitObfSet()
        {
            // Same bounded poll as WaitIbfClear, but waits for OBF to become set, meaning the
            // controller has placed the reply byte on the data port.
            for (int i = 0; i < EC_TIMEOUT_MS * 10; i++)
            {
                if ((WinRing0.ReadIoPortByte(EC_CMD_PORT) & EC_STATUS_OBF) != 0)
                {
                    return true;
                }
                Thread.SpinWait(50);
            }
            return false;
        }

        /// <summary>
        /// 读取EC寄存器
        /// </summary>
        public int ReadEc(byte register)
        {
            // Returns the register value 0–255, or -1 on any failure (not connected, a handshake
            // timeout or an exception), with LastError naming the step that failed.
            lock (_lock)
            {
                try
                {
                    if (!_initialized)
                    {
                        LastError = "WinRing0 未初始化";
                        return -1;
                    }

                    // 等待EC输入缓冲区空
                    if (!WaitIbfClear())
                    {
                        LastError = string.Format("读取EC 0x{0:X2}: 等待IBF超时", register);
                        return -1;
                    }

                    // 发送读命令
                    WinRing0.WriteIoPortByte(EC_CMD_PORT, EC_CMD_READ);

                    // 等待EC输入缓冲区空
                    if (!WaitIbfClear())
                    {
                        // The controller must take the command byte (IBF clear again) before the
                        // register number may be written.
                        LastError = string.Format("读取EC 0x{0:X2}: 发送地址前等待IBF超时", register);
                        return -1;
                    }

                    // 发送寄存器地址
                    WinRing0.WriteIoPortByte(EC_DATA_PORT, register);

                    // 等待EC输出缓冲区有数据
                    if (!WaitObfSet())
                    {
                        LastError = string.Format("读取EC 0x{0:X2}: 等待OBF超时", register);
                        return -1;
                    }

                    // 读取数据
                    return WinRing0.ReadIoPortByte(EC_DATA_PORT);
                }
                catch (Exception ex)
                {
                    // Exceptions from the port calls become the same -1 result, so callers only
                    // need to test the return value.
                    LastError = string.Format("读取EC 0x{0:X2} 异常: {1}", register, ex.Message);
                    return -1;
                }
            }
        }

        /// <summary>
        /// 写入EC寄存器
        /// </summary>
        public bool WriteEc(byte register, byte value)
        {
            // Returns true once the value byte is written; it does not wait for the controller to
            // take that last byte, and the IBF wait that opens the next ReadEc or WriteEc covers
            // it.
            lock (_lock)
            {
                try
                {
                    if (!_initialized)
                    {
                        LastError = "WinRing0 未初始化";
                        return false;
                    }

                    // 等待EC输入缓冲区空
                    if (!WaitIbfClear())
                    {
                        LastError = string.Format("写入EC 0x{0:X2}: 等待IBF超时", register);
                        return false;
                    }

                    // 发送写命令
                    WinRing0.WriteIoPortByte(EC_CMD_PORT, EC_CMD_WRITE);

                    // 等待EC输入缓冲区空
                    if (!WaitIbfClear())
                    {
                        LastError = string.Format("写入EC 0x{0:X2}: 发送地址前等待IBF超时", register);
                        return false;
                    }

                    // 发送寄存器地址
                    WinRing0.WriteIoPortByte(EC_DATA_PORT, register);

                    // 等待EC输入缓冲区空
                    if (!WaitIbfClear())
                    {
                        LastError = string.Format("写入EC 0x{0:X2}: 发送数据前等待IBF超时", register);
                        return false;
                    }

                    // 发送数据
                    WinRing0.WriteIoPortByte(EC_DATA_PORT, value);

                    return true;
                }
                catch (Exception ex)
                {
                    LastError = string.Format("写入EC 0x{0:X2} 异常: {1}", register, ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// 读取EC寄存器范围
        /// </summary>
        public byte[] ReadEcRange(byte startRegister, int count)
        {
            // Reads count registers one by one from startRegister; the register number wraps
            // within a byte, so start 0xFE with count 3 reads 0xFE, 0xFF, 0x00. Any failed read
            // discards the partial data and returns null; count 0 gives an empty array.
            byte[] result = new byte[count];
            for (int i = 0; i < count; i++)
            {
                int value = ReadEc((byte)(startRegister + i));
                if (value < 0)
                {
                    return null;
                }
                result[i] = (byte)value;
            }
            return result;
        }

        /// <summary>
        /// 获取风扇转速
        /// </summary>
        public int GetFanRpm(byte highRegister)
        {
            // Combines a big-endian 16-bit count from highRegister and the register after it.
            // Example: 0x01 and 0x2C give 300, and 480000 / 300 = 1600. Either read failing
            // returns -1.
            int highByte = ReadEc(highRegister);
            int lowByte = ReadEc((byte)(highRegister + 1));

            if (highByte < 0 || lowByte < 0)
                return -1;

            int rawValue = (highByte << 8) | lowByte;
            // A zero count returns 0 directly, avoiding a division by zero.
            if (rawValue == 0)
                return 0;

            // 公式：480000 / rawValue = RPM
            return 480000 / rawValue;
        }

        /// <summary>
        /// 获取性能模式
        /// </summary>
        public int GetShiftMode()
        {
            // Returns the raw byte of register 0xD2, or -1 on read failure; mode values are not
            // interpreted here.
            return ReadEc(0xD2);
        }

        /// <summary>
        /// 设置性能模式
        /// </summary>
        public bool SetShiftMode(byte mode)
        {
            return WriteEc(0xD2, mode);
        }

        /// <summary>
        /// 获取静音模式
        /// </summary>
        public bool GetSilenceMode()
        {
            // Bit 4 (0x10) of register 0xD4; a failed read also yields false, so only LastError
            // tells failure apart from off.
            int value = ReadEc(0xD4);
            if (value < 0)
                return false;
            return (value & 0x10) != 0;
        }

        /// <summary>
        /// 设置静音模式
        /// </summary>
        public bool SetSilenceMode(bool enabled)
        {
            // Read-modify-write keeps the other bits of 0xD4. Example: current 0x05 with enabled
            // writes 0x15; current 0x15 with disabled writes 0x05.
            int current = ReadEc(0xD4);
            if (current < 0)
                return false;

            byte newValue;
            if (enabled)
            {
                newValue = (byte)(current | 0x10);
            }
            else
            {
                newValue = (byte)(current & ~0x10);
            }

            return WriteEc(0xD4, newValue);
        }

        /// <summary>
        /// 获取键盘背光
        /// </summary>
        public int GetKeyboardBacklight()
        {
            // Tries 0xD3 then 0xF3 and returns the low two bits of the first value that passes
            // IsKeyboardBacklightRegisterValue, or -1 if neither does. Example: 0xD3 reading 0x82
            // gives level 2.
            foreach (byte register in KeyboardBacklightRegisters)
            {
                int value = ReadEc(register);
                if (IsKeyboardBacklightRegisterValue(register, value))
                {
                    return NormalizeKeyboardBacklightValue(value);
                }
            }
            return -1;
        }

        /// <summary>
        /// 设置键盘背光
        /// </summary>
        public bool SetKeyboardBacklight(byte level)
        {
            bool success = false;
            // Levels above 3 become 3, e.g. 5 becomes 3.
            level = (byte)Math.Max(0, Math.Min(3, (int)level));
            // Writes 0x80 | level to every register whose current value passes the check (level 2
            // writes 0x82), pausing 20 ms after each write; returns true if at least one write
            // succeeded and false if none qualified.
            foreach (byte register in KeyboardBacklightRegisters)
            {
                int currentValue = ReadEc(register);
                if (!IsKeyboardBacklightRegisterValue(register, currentValue))
                {
                    continue;
                }

                byte value = BuildKeyboardBacklightRegisterValue(level);
                success |= WriteEc(register, value);
                Thread.Sleep(20);
            }
            return success;
        }

        private static readonly byte[] KeyboardBacklightRegisters = { 0xD3, 0xF3 };
        private const byte KeyboardBacklightStateBaseValue = 0x80;
        private const byte KeyboardBacklightStateMask = 0x03;

        /// <summary>
        /// A value counts as a backlight state if bit 7 is set, or, for 0xF3 only, if it is 0–3; a
        /// failed read (-1) never counts. Example: 0x02 counts from 0xF3 but not from 0xD3.
        /// </summary>
        private static bool IsKeyboardBacklightRegisterValue(byte register, int value)
        {
            if (value < 0)
            {
                return false;
            }

            if ((value & KeyboardBacklightStateBaseValue) != 0)
            {
                return true;
            }

            return register == 0xF3 && value >= 0 && value <= KeyboardBacklightStateMask;
        }

        private static int NormalizeKeyboardBacklightValue(int value)
        {
            return value & KeyboardBacklightStateMask;
        }

        /// <summary>
        /// Sets bit 7 and keeps only the low two bits of level, so level 3 gives 0x83.
        /// </summary>
        private static byte BuildKeyboardBacklightRegisterValue(int level)
        {
            return (byte)(KeyboardBacklightStateBaseValue | (level & KeyboardBacklightStateMask));
        }

        /// <summary>
        /// 获取充电上限
        /// </summary>
        public int GetBatteryChargeLimit()
        {
            // Returns the low seven bits only when bit 7 is set: 0xD0 gives 80, while 0x50 or a
            // failed read gives -1.
            int value = ReadEc(0xD7);
            if (value < 0)
                return -1;

            if ((value & 0x80) == 0)
                return -1;

            return value & 0x7F;
        }

        /// <summary>
        /// 设置充电上限
        /// </summary>
        public bool SetBatteryChargeLimit(byte percent)
        {
            // Clamped to 50–100 before writing, so the value fits the low seven bits.
            if (percent < 50) percent = 50;
            if (percent > 100) percent = 100;
            // The current byte is read only to feed BuildBatteryChargeLimitWriteValue; a failed
            // read returns false without writing.
            int currentValue = ReadEc(0xD7);
            if (currentValue < 0)
                return false;
            return WriteEc(0xD7, BuildBatteryChargeLimitWriteValue(currentValue, percent));
        }

        private static byte BuildBatteryChargeLimitWriteValue(int currentValue, byte percent)
        {
            // Subtracting these low seven bits from the byte leaves just its bit 7, either 0x80 or
            // 0x00.
            int currentLimit = currentValue & 0x7F;
            // Sets the high bit and replaces the low seven bits. Example: current 0xD0 (flag set,
            // 80%) with percent 60 gives 0x80 + 60 = 0xBC.
            return (byte)((currentValue - currentLimit + percent) | 0x80);
        }

        /// <summary>
        /// 获取Win/Fn键反转
        /// </summary>
        public bool GetWinFnSwap()
        {
            // Bit 4 (0x10) of register 0xE8; false on read failure as well as when the bit is
            // clear.
            int value = ReadEc(0xE8);
            if (value < 0)
                return false;
            return (value & 0x10) != 0;
        }

        /// <summary>
        /// 设置Win/Fn键反转
        /// </summary>
        public bool SetWinFnSwap(bool swap)
        {
            // Same read-modify-write as SetSilenceMode, on bit 4 of register 0xE8, leaving its
            // other bits as read.
            int current = ReadEc(0xE8);
            if (current < 0)
                return false;

            byte newValue;
            if (swap)
            {
                newValue = (byte)(current | 0x10);
            }
            else
            {
                newValue = (byte)(current & ~0x10);
            }

            return WriteEc(0xE8, newValue);
        }

        /// <summary>
        /// 获取Full Blast
        /// </summary>
        public bool GetFullBlast()
        {
            // Bit 7 (0x80) of register 0x98; false on read failure as well as when the bit is
            // clear.
            int value = ReadEc(0x98);
            if (value < 0)
                return false;
            return (value & 0x80) != 0;
        }

        /// <summary>
        /// 设置Full Blast
        /// </summary>
        public bool SetFullBlast(bool enabled)
        {
            // Changes only bit 7 of 0x98; example: current 0x05 with enabled writes 0x85.
            int current = ReadEc(0x98);
            if (current < 0)
                return false;

            byte newValue;
            if (enabled)
            {
                newValue = (byte)(current | 0x80);
            }
            else
            {
                newValue = (byte)(current & ~0x80);
            }

            return WriteEc(0x98, newValue);
        }

        /// <summary>
        /// 获取GPU工作模式
        /// 返回: 0=集显, 1=独显, 2=混合, -1=读取失败
        /// </summary>
        public int GetGpuMode()
        {
            // Decodes bit 6 of 0x2E and bit 2 of 0xD1: both set gives 1, only the 0xD1 bit gives
            // 0, and a clear 0xD1 bit gives 2 whatever 0x2E holds. Example: 0x2E = 0x40 and 0xD1 =
            // 0x04 return 1.
            int ecVal2E = ReadEc(0x2E);
            int ecValD1 = ReadEc(0xD1);
            if (ecVal2E < 0 || ecValD1 < 0)
                return -1;

            bool isDiscrete = (ecVal2E & (1 << 6)) != 0;
            bool isHybrid = (ecValD1 & (1 << 2)) != 0;

            if (isDiscrete && isHybrid) return 1;
            if (!isDiscrete && isHybrid) return 0;
            if (!isHybrid) return 2;
            return 0;
        }

        /// <summary>
        /// 设置GPU工作模式
        /// mode: 0=集显, 1=独显, 2=混合
        /// </summary>
        public bool SetGpuMode(int mode)
        {
            // Out-of-range modes are rejected before anything, the firmware variable included, is
            // changed.
            if (mode < 0 || mode > 2)
            {
                LastError = "无效的GPU模式";
                return false;
            }

            // The firmware variable is updated first; the EC steps below run whatever this call
            // returns.
            WriteGpuModeUefiVariable(mode);

            int ecVal2E = ReadEc(0x2E);
            int ecValD1 = ReadEc(0xD1);
            if (ecVal2E < 0 || ecValD1 < 0)
            {
                LastError = "读取EC寄存器失败";
                return false;
            }

            byte newEc2E = (byte)ecVal2E;
            byte newEcD1 = (byte)ecValD1;

            // Modes 0 and 1 set bits 2 and 1 of 0xD1 and differ only in bit 6 of 0x2E; mode 2
            // clears bit 6 of 0x2E and bit 2 of 0xD1.
            switch (mode)
            {
                case 0:
                    newEc2E &= unchecked((byte)~(1 << 6));
                    newEcD1 |= (byte)((1 << 2) | (1 << 1));
                    break;
                case 1:
                    newEc2E |= (byte)(1 << 6);
                    newEcD1 |= (byte)((1 << 2) | (1 << 1));
                    break;
                case 2:
                    newEc2E &= unchecked((byte)~(1 << 6));
                    newEcD1 &= unchecked((byte)~(1 << 2));
                    newEcD1 |= (byte)(1 << 1);
                    break;
                default:
                    break;
            }

            // In every mode bit 1 of 0xD1 is set and bit 0 cleared for the first write. Example
            // for mode 2 with 0x2E = 0x40 and 0xD1 = 0x05: 0xD1 gets 0x02, then 0x2E gets 0x00,
            // then 0xD1 gets 0x03.
            newEcD1 |= (byte)(1 << 1);
            newEcD1 &= unchecked((byte)~(1 << 0));

            // Writes go 0xD1 with bit 0 clear, then 0x2E, then 0xD1 again with bit 0 set; a
            // failure midway returns false with the earlier writes already applied.
            if (!WriteEc(0xD1, newEcD1))
                return false;

            if (!WriteEc(0x2E, newEc2E))
                return false;

            newEcD1 |= (byte)(1 << 0);
            newEcD1 |= (byte)(1 << 0);

            if (!WriteEc(0xD1, newEcD1))
                return false;

            return true;
        }

        /// <summary>
        /// Reads the firmware variable (up to 4096 bytes), replaces the low two bits of byte 5 with
        /// the mode and writes the whole buffer back. Example: byte 5 = 0x07 with mode 2 becomes
        /// 0x06. A null result or fewer than six bytes leaves the variable unchanged.
        /// </summary>
        private bool WriteGpuModeUefiVariable(int mode)
        {
            string guid = "{DD96BAAF-145E-4F56-B1CF-193256298E99}";
            byte[] variableData = UefiVariable.GetVariable("MsiDCVarData", guid, 4096);
            if (variableData == null || variableData.Length < 6)
            {
                LastError = "无法读取UEFI变量MsiDCVarData，可能需要先安装MSI Feature Manager初始化该变量";
                return false;
            }

            variableData[5] = (byte)((variableData[5] & unchecked((byte)~0x03)) | (mode & 0x03));

            if (!UefiVariable.SetVariable("MsiDCVarData", guid, variableData))
            {
                LastError = string.Format("写入UEFI变量MsiDCVarData失败 (错误码: {0})", UefiVariable.GetLastError());
                return false;
            }

            return true;
        }

        public void Dispose()
        {
            // A second call does nothing, and the driver is deinitialized only if Connect got as
            // far as starting it.
            if (!_disposed)
            {
                if (_initialized)
                {
                    WinRing0.DeinitializeOls();
                    _initialized = false;
                }
                IsConnected = false;
                _disposed = true;
            }
        }
    }
}
