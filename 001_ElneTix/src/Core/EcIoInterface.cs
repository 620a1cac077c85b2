/*
 * Implements IEcInterface over the embedded controller's two I/O ports through the WinRing0
 * driver. Connect must succeed first; after that, ReadEc and WriteEc run the command, address and
 * data handshake under one lock, polling the status port for buffer flags. The range, RPM and
 * feature getters and setters are all built on those two calls, and most setters read the current
 * byte first so that only their own bits change. Failures come back as -1, null or false, with a
 * message in LastError. GPU mode switching also edits a firmware variable before the EC writes,
 * and Dispose shuts the driver down.
 */
using System;
using System.Threading;
using ElneTix.Core;

namespace ElneTix.Core
{
    /// <summary>
    /// EC Port I/O接口实现 - 使用WinRing0驱动访问EC寄存器
    /// </summary>
    public class EcIoInterface : IEcInterface, IDisposable
    {
        #region EC端口常量

        // EC标准I/O端口
        private const ushort EC_DATA_PORT = 0x62;      // 数据端口
        /// <summary>
        /// 0x62 and 0x66 are the standard ACPI embedded-controller data and command/status ports;
        /// reading the command port returns the status byte polled below.
        /// </summary>
        private const ushort EC_CMD_PORT = 0x66;        // 命令端口

        // EC命令
        private const byte EC_CMD_READ = 0x80;          // 读命令
        /// <summary>
        /// These are the ACPI EC read and write commands; each is followed by the register address
        /// on the data port.
        /// </summary>
        private const byte EC_CMD_WRITE = 0x81;         // 写命令

        // EC状态位
        private const byte EC_STATUS_OBF = 0x01;        // 输出缓冲区满
        /// <summary>
        /// IBF set means the EC has not yet taken the last byte written; OBF set means a result
        /// byte is waiting on the data port.
        /// </summary>
        private const byte EC_STATUS_IBF = 0x02;        // 输入缓冲区满

        // 超时时间
        private const int EC_TIMEOUT_MS = 100;

        #endregion

        #region 实例字段

        /// <summary>
        /// The lock is held for a whole single-byte transaction so two threads cannot interleave
        /// command, address and data bytes; multi-byte helpers take it once per byte, not across
        /// the sequence.
        /// </summary>
        private readonly object _lock = new object();
        private bool _disposed = false;
        /// <summary>
        /// Only a successful driver start in Connect sets this, and Dispose clears it; ReadEc and
        /// WriteEc check this flag, not IsConnected.
        /// </summary>
        private bool _initialized = false;

        public bool IsConnected { get; private set; } = false;
        /// <summary>
        /// Each failing call overwrites this, and only a successful Connect clears it, so it can
        /// still describe an earlier failure after later reads succeed.
        /// </summary>
        public string LastError { get; private set; } = string.Empty;

        #endregion

        #region 构造函数

        public EcIoInterface()
        {
            IsConnected = false;
            LastError = string.Empty;
        }

        #endregion

        #region IEcInterface实现

        /// <summary>
        /// 连接到EC (初始化WinRing0)
        /// </summary>
        /// <returns>是否连接成功</returns>
        public bool Connect()
        {
            try
            {
                // 初始化WinRing0驱动
                if (!WinRing0.InitializeOls())
                {
                    // The DLL status is converted to text for LastError, and the driver is left
                    // uninitialized.
                    uint dllStatus = WinRing0.GetDllStatus();
                    LastError = $"WinRing0 初始化失败: {WinRing0.GetStatusString(dllStatus)}";
                    IsConnected = false;
                    return false;
                }

                // 检查WinRing0状态
                uint status = WinRing0.GetDllStatus();
                // A true return from initialization is not enough; any nonzero DLL status is also
                // treated as failure.
                if (status != 0u)
                {
                    LastError = $"WinRing0 状态异常: {WinRing0.GetStatusString(status)}";
                    IsConnected = false;
                    return false;
                }

                // This is set before the probe read of the status port, while IsConnected is set
                // only after that read returns.
                _initialized = true;

                // 测试EC是否可访问 - 尝试读取EC状态
                byte testRead = WinRing0.ReadIoPortByte(EC_CMD_PORT);
                
                IsConnected = true;
                LastError = string.Empty;
                return true;
            }
            catch (DllNotFoundException ex)
            {
                // DLL-not-found is caught separately so the message can list the driver files that
                // must sit next to the program.
                LastError = $"找不到WinRing0 DLL文件: {ex.Message}\n请确保 WinRing0x64.dll/WinRing0.dll 和对应的 .sys 文件在程序目录下。";
                IsConnected = false;
                return false;
            }
            catch (Exception ex)
            {
                LastError = $"初始化失败: {ex.Message}";
                IsConnected = false;
                return false;
            }
        }

        /// <summary>
        /// 等待EC输入缓冲区清空
        /// </summary>
        /// <returns>是否成功</returns>
        private bool WaitIbfClear()
        {
            // The limit is 1000 polls with a short spin between them, not a fixed number of
            // milliseconds, so the real wait depends on CPU speed and port latency.
            for (int timeout = 1000; timeout > 0; timeout--)
            {
                byte status = WinRing0.ReadIoPortByte(EC_CMD_PORT);
                if ((status & EC_STATUS_IBF) == 0)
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
        /// <returns>是否成功</returns>
        private bool WaitObfSet()
        {
            // This uses the same 1000-poll limit as WaitIbfClear, but waits for the output flag to
            // become set instead of clear.
            for (int timeout = 1000; timeout > 0; timeout--)
            {
                byte status = WinRing0.ReadIoPortByte(EC_CMD_PORT);
                if ((status & EC_STATUS_OBF) != 0)
                {
                    return true;
                }
                Thread.SpinWait(50);
            }
            return false;
        }

        /// <summary>
        /// 从EC读取单字节寄存器
        /// </summary>
        /// <param name="register">寄存器偏移</param>
        /// <returns>读取到的字节，-1表示失败</returns>
        public int ReadEc(byte register)
        {
            lock (_lock)
            {
                try
                {
                    // Calls made before Connect, or after Dispose, fail here without touching any
                    // port.
                    if (!_initialized)
                    {
                        LastError = "WinRing0 未初始化";
                        return -1;
                    }

                    // 等待IBF清空
                    if (!WaitIbfClear())
                    {
                        LastError = $"读取EC 0x{register:X2}: 等待IBF超时";
                        return -1;
                    }

                    // 发送读命令
                    WinRing0.WriteIoPortByte(EC_CMD_PORT, EC_CMD_READ);

                    // 等待IBF清空（命令已发送）
                    if (!WaitIbfClear())
                    {
                        LastError = $"读取EC 0x{register:X2}: 发送地址前等待IBF超时";
                        return -1;
                    }

                    // 发送寄存器地址
                    WinRing0.WriteIoPortByte(EC_DATA_PORT, register);

                    // 等待OBF被设置（有数据）
                    if (!WaitObfSet())
                    {
                        LastError = $"读取EC 0x{register:X2}: 等待OBF超时";
                        return -1;
                    }

                    // 读取数据
                    byte data = WinRing0.ReadIoPortByte(EC_DATA_PORT);
                    // The byte is returned as 0..255, so callers can tell it apart from the -1
                    // failure value.
                    return data;
                }
                catch (Exception ex)
                {
                    // Any driver exception is also turned into -1, with the register named in
                    // LastError.
                    LastError = $"读取EC 0x{register:X2} 异常: {ex.Message}";
                    return -1;
                }
            }
        }

        /// <summary>
        /// 向EC写入单字节寄存器
        /// </summary>
        /// <param name="register">寄存器偏移</param>
        /// <param name="value">写入值</param>
        /// <returns>是否成功</returns>
        public bool WriteEc(byte register, byte value)
        {
            // The sequence is: wait for IBF, write command 0x81, wait, write the address, wait,
            // write the value; a timed-out wait aborts before the next byte is sent.
            lock (_lock)
            {
                try
                {
                    if (!_initialized)
                    {
                        LastError = "WinRing0 未初始化";
                        return false;
                    }

                    // 等待IBF清空
                    if (!WaitIbfClear())
                    {
                        LastError = $"写入EC 0x{register:X2}: 等待IBF超时";
                        return false;
                    }

                    // 发送写命令
                    WinRing0.WriteIoPortByte(EC_CMD_PORT, EC_CMD_WRITE);

                    // 等待IBF清空
                    if (!WaitIbfClear())
                    {
                        LastError = $"写入EC 0x{register:X2}: 发送地址前等待IBF超时";
                        return false;
                    }

                    // 发送寄存器地址
                    WinRing0.WriteIoPortByte(EC_DATA_PORT, register);

                    // 等待IBF清空
                    if (!WaitIbfClear())
                    {
                        LastError = $"写入EC 0x{register:X2}: 发送数据前等待IBF超时";
                        return false;
                    }

                    // 发送数据
                    WinRing0.WriteIoPortByte(EC_DATA_PORT, value);

                    // True only means the data byte was handed to the port; there is no wait for
                    // the EC to consume it and no read-back.
                    return true;
                }
                catch (Exception ex)
                {
                    LastError = $"写入EC 0x{register:X2} 异常: {ex.Message}";
                    return false;
                }
            }
        }

        /// <summary>
        /// 读取EC寄存器连续块
        /// </summary>
        /// <param name="startRegister">起始寄存器偏移</param>
        /// <param name="count">读取字节数</param>
        /// <returns>读取到的字节数组，失败返回null</returns>
        public byte[] ReadEcRange(byte startRegister, int count)
        {
            // A count of 0 returns an empty array, and a negative count throws here. Addresses
            // wrap through the byte cast: start 0xFE with count 4 reads 0xFE, 0xFF, 0x00, 0x01.
            byte[] result = new byte[count];

            for (int i = 0; i < count; i++)
            {
                int value = ReadEc((byte)(startRegister + i));
                if (value < 0)
                {
                    // One failed byte discards all the bytes already read.
                    return null;
                }
                result[i] = (byte)value;
            }

            return result;
        }

        /// <summary>
        /// 获取风扇RPM值
        /// </summary>
        /// <param name="highRegister">高字节寄存器</param>
        /// <returns>RPM值，-1表示读取失败</returns>
        public int GetFanRpm(byte highRegister)
        {
            // 读取高字节和低字节
            int high = ReadEc(highRegister);
            // High and low bytes are two separately locked reads, so another caller's access can
            // fall between them.
            int low = ReadEc((byte)(highRegister + 1));

            if (high < 0 || low < 0)
            {
                return -1;
            }

            // RPM计算公式: RPM = 480000 / (reg[高] * 256 + reg[低])
            int rawValue = (high << 8) | low;

            // A raw value of 0 is reported as a stopped fan instead of being used as a divisor.
            if (rawValue == 0)
            {
                return 0;  // 风扇停止
            }

            // 计算实际RPM
            int rpm = 480000 / rawValue;

            // Example: high 0x01 and low 0xE0 give raw 480, and 480000 / 480 = 1000 RPM; a larger
            // raw value means a slower fan.
            return rpm;
        }

        #endregion

        #region 系统功能控制方法

        /// <summary>
        /// 获取Shift性能模式（EC寄存器0xD2）
        /// 返回模式值: 0=Sport, 1=Comfort, 2=ECO, 4=Turbo
        /// </summary>
        public int GetShiftMode()
        {
            int value = ReadEc(0xD2);
            return value; // 直接返回，-1表示读取失败
        }

        /// <summary>
        /// 设置Shift性能模式（EC寄存器0xD2）
        /// EC值: 0=Sport, 1=Comfort, 2=ECO, 4=Turbo
        /// </summary>
        public bool SetShiftMode(byte mode)
        {
            // The byte is written as given, with no check against the four known mode values.
            return WriteEc(0xD2, mode);
        }

        /// <summary>
        /// 获取静音模式状态（EC寄存器0xD4，位4）
        /// </summary>
        public bool GetSilenceMode()
        {
            int value = ReadEc(0xD4);
            // A failed read reports false, the same as the bit being off.
            if (value < 0) return false;
            return (value & 0x10) != 0;
        }

        /// <summary>
        /// 设置静音模式（EC寄存器0xD4，位4）
        /// false=关, true=开
        /// </summary>
        public bool SetSilenceMode(bool enabled)
        {
            // The register is read first so that only bit 4 changes; if the read fails, nothing is
            // written.
            int currentVal = ReadEc(0xD4); // 读取完整值，不只是位4
            if (currentVal < 0) return false;

            byte newVal;
            if (enabled)
                newVal = (byte)(currentVal | 0x10);  // 只置位4
            else
                newVal = (byte)((int)currentVal & ~0x10);  // 只清位4

            return WriteEc(0xD4, newVal);
        }

        /// <summary>
        /// 判断指定寄存器的值是否带需特殊处理的状态位 (仅 0xF3 使用高位标志)
        /// </summary>
        private static bool IsKeyboardBacklightRegisterValue(byte register, int value)
        {
            // A value counts as a backlight state when bit 7 is set on either register, or, for
            // 0xF3 only, when it is 0..3. Example: 0xC2 passes on both registers; 0x02 passes on
            // 0xF3 but not on 0xD3; -1 from a failed read never passes.
            if (value < 0) return false;
            if ((value & KeyboardBacklightStateBaseValue) != 0) return true; // 0x80 或 0xC0 类
            if (register == 0xF3 && value >= 0 && value <= KeyboardBacklightStateMask) return true;
            return false;
        }

        /// <summary>
        /// 统一键盘灯状态值解码: 规整到 0-3 范围
        /// </summary>
        private static int NormalizeKeyboardBacklightValue(int value)
        {
            // Only the two low bits are kept, so 0x82 and 0xC2 both decode to level 2.
            return value & KeyboardBacklightStateMask;
        }

        /// <summary>
        /// 写入键盘灯状态字节，确保高位状态标志位被设置
        /// </summary>
        private static byte BuildKeyboardBacklightRegisterValue(int level)
        {
            // The whole byte is rebuilt: level 2 becomes 0x82, so other high bits the register
            // held, such as bit 6 of a 0xC0-style value, are not carried over.
            return (byte)(KeyboardBacklightStateBaseValue | (level & KeyboardBacklightStateMask));
        }

        /// <summary>
        /// 获取键盘RGB背光亮度（0-3），依次尝试 0xD3 与 0xF3。
        /// </summary>
        public int GetKeyboardBacklight()
        {
            // Registers are tried in array order and the first valid one wins, so 0xD3 takes
            // priority when both hold a valid state.
            foreach (byte register in KeyboardBacklightRegisters)
            {
                int value = ReadEc(register);
                if (IsKeyboardBacklightRegisterValue(register, value))
                {
                    return NormalizeKeyboardBacklightValue(value);
                }
            }
            // Returns -1 when neither register held a recognizable value, including when both
            // reads failed.
            return -1; // 读取失败
        }

        /// <summary>
        /// 设置键盘RGB背光亮度。
        /// 写入 0xD3 与 0xF3 中当前值有效的寄存器。
        /// </summary>
        public bool SetKeyboardBacklight(byte level)
        {
            bool any = false;
            // Since level is a byte, only the upper bound of the clamp matters; for example, 7
            // becomes 3.
            level = (byte)Math.Max(0, Math.Min(3, (int)level));

            foreach (byte register in KeyboardBacklightRegisters)
            {
                int value = ReadEc(register);
                if (IsKeyboardBacklightRegisterValue(register, value))
                {
                    // A register whose current value is not recognized is left untouched; the
                    // method returns true if at least one write succeeded.
                    any |= WriteEc(register, BuildKeyboardBacklightRegisterValue(level));
                    // There is a short pause after each write before the next register is read.
                    System.Threading.Thread.Sleep(20);
                }
            }

            // 无主寄存器可用时不写入，避免把非键盘灯寄存器误改成亮度值。
            return any;
        }

        /// <summary>
        /// 获取电池充电上限百分比（EC寄存器0xD7，位7=开启，位0-6=上限百分比）
        /// 返回值: -1=关闭(充满), 50-100=上限百分比
        /// </summary>
        public int GetBatteryChargeLimit()
        {
            int value = ReadEc(0xD7);
            // A failed read and a disabled limit both give -1, so callers cannot tell them apart.
            if (value < 0) return -1;
            if ((value & 0x80) == 0) return -1;
            // Example: 0xD5 has bit 7 set and low bits 0x55, so the limit is 85.
            return value & 0x7F;
        }

        /// <summary>
        /// 设置电池充电上限百分比（EC寄存器0xD7）
        /// percent: 50-100
        /// </summary>
        public bool SetBatteryChargeLimit(byte percent)
        {
            // Out-of-range input is clamped rather than rejected: 30 becomes 50 and 120 becomes
            // 100.
            if (percent < 50) percent = 50;
            if (percent > 100) percent = 100;

            // The current byte is read only to keep its upper bits; a failed read aborts without
            // writing.
            int current = ReadEc(0xD7);
            if (current < 0) return false;
            return WriteEc(0xD7, BuildBatteryChargeLimitWriteValue(current, percent));
        }

        private static byte BuildBatteryChargeLimitWriteValue(int currentValue, byte percent)
        {
            // For a byte value, currentValue minus its low 7 bits is just bit 7, so the result is
            // 0x80 | percent; for example, current 0x3C (limit off) with percent 90 gives 0xDA.
            int percentBits = currentValue & 0x7F;
            // This keeps bits 7 and above and replaces the low 7 bits. For example, current 0xD0
            // with percent 80 gives 0x80 + 80 = 0xD0. Bit 7 is always set here, so writing a limit
            // also enables it.
            return (byte)((currentValue - percentBits + percent) | 0x80);
        }

        /// <summary>
        /// 获取Win键Fn键交换状态
        /// 寄存器: 0xE8 位4
        /// </summary>
        public bool GetWinFnSwap()
        {
            int value = ReadEc(0xE8);
            if (value < 0) return false;
            return (value & 0x10) != 0;
        }

        /// <summary>
        /// 设置Win键Fn键交换
        /// </summary>
        public bool SetWinFnSwap(bool swap)
        {
            // This is a read-modify-write of bit 4, so the other bits of 0xE8 are kept; nothing is
            // written if the read fails.
            int current = ReadEc(0xE8);
            if (current < 0) return false;
            byte val = swap
                ? (byte)(current | 0x10)
                : (byte)((int)current & ~0x10);
            return WriteEc(0xE8, val);
        }

        /// <summary>
        /// 获取Full Blast(满风扇)状态
        /// 寄存器: 0x98 位7
        /// </summary>
        public bool GetFullBlast()
        {
            // A failed read reports false, the same as Full Blast being off.
            int value = ReadEc(0x98);
            if (value < 0) return false;
            return (value & 0x80) != 0;
        }

        /// <summary>
        /// 设置Full Blast(满风扇)模式
        /// 寄存器: 0x98 位7
        /// </summary>
        public bool SetFullBlast(bool enabled)
        {
            // This uses the same read-modify-write pattern as the Win/Fn swap, but on bit 7 of
            // 0x98.
            int current = ReadEc(0x98);
            if (current < 0) return false;
            byte val = enabled
                ? (byte)(current | 0x80)
                : (byte)((int)current & ~0x80);
            return WriteEc(0x98, val);
        }

        /// <summary>
        /// 获取GPU模式
        /// EC同步寄存器: 0x2E位6=DGPU, 0xD1位2=iGPU
        /// 返回: 0=集显(iGPU), 1=独显(DGPU), 2=混合(Hybrid)
        /// </summary>
        public int GetGpuMode()
        {
            int ecVal2E = ReadEc(0x2E);
            int ecValD1 = ReadEc(0xD1);
            // Either read failing gives -1 before any flag is checked.
            if (ecVal2E < 0 || ecValD1 < 0) return -1;
            // If bit 2 of 0xD1 is clear, the result is 2 whatever 0x2E holds; if it is set, bit 6
            // of 0x2E picks 1 (set) or 0 (clear). Example: 0x2E = 0x40 with 0xD1 = 0x07 gives 1,
            // and 0xD1 = 0x03 gives 2.
            bool dgpuFlag = (ecVal2E & 0x40) != 0;
            bool iGpuFlag = (ecValD1 & 0x04) != 0;
            if (dgpuFlag && iGpuFlag) return 1;   // 独显
            if (!dgpuFlag && iGpuFlag) return 0;  // 集显 iGPU
            if (!iGpuFlag) return 2;               // 混合
            return 0; // 默认集显
        }

        /// <summary>
        /// 设置GPU模式
        /// 同时更新UEFI变量和EC寄存器，确保重启后生效
        /// mode: 0=集显(iGPU), 1=独显(DGPU), 2=混合(Hybrid)
        /// </summary>
        public bool SetGpuMode(int mode)
        {
            // The mode is range-checked before either the firmware variable or the EC is touched.
            if (mode < 0 || mode > 2) { LastError = "无效的GPU模式"; return false; }
            // The firmware variable is updated first; a false result only leaves a message in
            // LastError and does not stop the EC writes below.
            WriteGpuModeUefiVariable(mode);
            int ecVal2E = ReadEc(0x2E);
            int ecValD1 = ReadEc(0xD1);
            if (ecVal2E < 0 || ecValD1 < 0) { LastError = "读取EC寄存器失败"; return false; }

            byte newEc2E = (byte)ecVal2E;
            byte newEcD1 = (byte)ecValD1;
            // Mode 1 sets bit 6 of 0x2E and bits 2 and 1 of 0xD1; modes 0 and 2 clear bit 6 of
            // 0x2E, and mode 2 also clears bit 2 of 0xD1.
            switch (mode)
            {
                case 0: // iGPU
                    newEc2E &= unchecked((byte)~0x40);
                    newEcD1 |= 0x04 | 0x02;
                    break;
                case 1: // DGPU
                    newEc2E |= 0x40;
                    newEcD1 |= 0x04 | 0x02;
                    break;
                case 2: // Hybrid
                    newEc2E &= unchecked((byte)~0x40);
                    newEcD1 &= unchecked((byte)~0x04);
                    newEcD1 |= 0x02;
                    break;
            }
            // Bit 1 of 0xD1 is set in every mode before anything is written, and bit 0 is cleared.
            newEcD1 |= 0x02;
            newEcD1 &= unchecked((byte)~0x01);
            // Writes go to 0xD1 (bit 0 clear), then 0x2E, then 0xD1 again with bit 0 set; a failed
            // write returns false and skips the rest. Example: mode 1 starting from 0x2E = 0x00
            // and 0xD1 = 0x00 writes 0xD1 = 0x06, 0x2E = 0x40, then 0xD1 = 0x07.
            if (!WriteEc(0xD1, newEcD1)) return false;
            if (!WriteEc(0x2E, newEc2E)) return false;
            newEcD1 |= 0x01;
            newEcD1 |= 0x01;
            if (!WriteEc(0xD1, newEcD1)) return false;
            return true;
        }

        private bool WriteGpuModeUefiVariable(int mode)
        {
            // At most 4096 bytes of the named variable are requested.
            byte[] data = UefiVariable.GetVariable(
                "MsiDCVarData",
                "{DD96BAAF-145E-4F56-B1CF-193256298E99}",
                4096);
            // Byte 5 must exist, because it holds the mode bits changed below.
            if (data == null || data.Length < 6)
            {
                LastError = "无法读取UEFI变量MsiDCVarData，可能需要先安装MSI Feature Manager初始化该变量";
                return false;
            }
            // Only the low two bits of byte 5 change, for example 0xA1 with mode 2 becomes 0xA2;
            // the rest of the buffer is written back as it was read.
            data[5] = (byte)((data[5] & 0xFC) | (mode & 0x03));
            if (!UefiVariable.SetVariable(
                    "MsiDCVarData",
                    "{DD96BAAF-145E-4F56-B1CF-193256298E99}",
                    data))
            {
                LastError = $"写入UEFI变量MsiDCVarData失败 (错误码: {UefiVariable.GetLastError()})";
                return false;
            }
            return true;
        }

        /// <summary>
        /// 释放WinRing0资源
        /// </summary>
        public void Dispose()
        {
            // _disposed makes repeated calls do nothing; afterwards ReadEc and WriteEc fail
            // because _initialized is false.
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

        // 键盘灯状态寄存器: 同一逻辑控制可能落在 0xD3 或 0xF3。
        // 写入时对值有效的寄存器都写, 读取时取第一个有效的。
        private static readonly byte[] KeyboardBacklightRegisters = { 0xD3, 0xF3 };
        /// <summary>
        /// Bit 7 marks a byte as a backlight state, and the low two bits given by the mask below
        /// carry the level 0..3.
        /// </summary>
        private const byte KeyboardBacklightStateBaseValue = 0x80;
        private const byte KeyboardBacklightStateMask = 0x03;

        #endregion
    }
}
