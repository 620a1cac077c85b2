/*
 * Wraps an IEcInterface to move fan curves, temperatures and fan readings between
 * embedded-controller byte registers and plain objects. The nested Registers class holds the
 * addresses. Each curve is read as three contiguous register blocks through ReadEcRange, which
 * also yields a seven-entry display table. Each curve is written back one byte at a time through
 * WriteEc. GetMonitoringSnapshot combines single-register reads with GetFanRpm into one
 * timestamped record. The only state is the injected interface, so every call goes straight to the
 * controller and nothing is cached between calls.
 */
using System;
using System.Linq;

namespace ElneTix.Core
{
    /// <summary>
    /// MSI EC DataWmi 寄存器读写层
    /// 通过 WMI Get_EC/Set_EC 方法读写 MSI 笔记本嵌入式控制器（EC）寄存器
    /// </summary>
    public class EcDataParser
    {
        /// <summary>
        /// Every read and write in this class goes through this interface. A null argument is
        /// stored as is and surfaces as a NullReferenceException on the first call.
        /// </summary>
        private readonly IEcInterface _ec;

        public EcDataParser(IEcInterface ec)
        {
            _ec = ec;
        }

        // ==================== 寄存器地址定义 ====================

        public static class Registers
        {
            // 温度寄存器
            public const byte CpuTemp = 0x68;            // 104
            public const byte GpuTemp = 0x80;            // 128
            public const byte PchTemperature = 0x9E;    // 158

            // 风扇当前速度寄存器
            public const byte CpuFanCurrentSpeed = 0x71;  // 113 - CPU风扇当前速度寄存器
            public const byte GpuFanCurrentSpeed = 0x89;  // 137 - GPU风扇当前速度寄存器

            // 风扇曲线寄存器基地址
            public const byte CpuFanTempUp = 0x6A;     // 106 - CPU升温阈值(6字节)
            public const byte CpuFanSpeed = 0x72;       // 114 - CPU速度点(7字节)
            public const byte CpuFanTempDown = 0x7A;   // 122 - CPU降温偏移(6字节)
            public const byte GpuFanTempUp = 0x82;     // 130 - GPU升温阈值(6字节)
            public const byte GpuFanSpeed = 0x8A;      // 138 - GPU速度点(7字节)
            public const byte GpuFanTempDown = 0x92;   // 146 - GPU降温偏移(6字节)

            // 风扇RPM寄存器（高字节/低字节）
            public const byte CpuFanRpmHigh = 0xC8;    // 200
            public const byte CpuFanRpmLow = 0xC9;     // 201
            public const byte GpuFanRpmHigh = 0xCA;    // 202
            public const byte GpuFanRpmLow = 0xCB;     // 203
            public const byte ExtFan1RpmHigh = 0xCC;   // 204
            public const byte ExtFan1RpmLow = 0xCD;    // 205
            public const byte ExtFan2RpmHigh = 0xCE;   // 206
            public const byte ExtFan2RpmLow = 0xCF;    // 207
            public const byte ExtFan1AlternateRpmHigh = 0xF8; // 248
            public const byte ExtFan1AlternateRpmLow = 0xF9;  // 249

            // 性能模式
            public const byte ShiftMode = 0xD2;        // 210

            // 键盘背光
            public const byte KeyboardBacklight = 0xD3; // 211

            // 电池充电限制
            public const byte BatteryChargeLimit = 0xD7; // 215

            // CPU热设计
            public const byte CpuThermalSetting = 0x98;   // 152
            public const byte WinFnSwap = 0xE8;             // 232
        }

        // ==================== 性能模式枚举 ====================

        public enum ShiftMode : byte
        {
            /// <summary>
            /// These values match the cases in GetShiftModeName. 0x03 has no member, so it is shown
            /// there as unknown.
            /// </summary>
            Sport = 0x00,    // 高性能
            Comfort = 0x01,  // 平衡
            ECO = 0x02,      // 节能
            Turbo = 0x04     // 极限
        }

        // ==================== 风扇曲线数据结构 ====================

        /// <summary>
        /// 风扇曲线数据
        /// </summary>
        public class FanCurve
        {
            /// <summary>
            /// These counts size the arrays created below and bound the write loops. Any array
            /// assigned to a curve before writing must hold at least this many entries, or indexing
            /// throws.
            /// </summary>
            public const int PointCount = 7;
            public const int UpThresholdCount = 6;
            public const int OffsetCount = 6;

            /// <summary>升温阈值温度列表（6个值）</summary>
            public byte[] TempThresholdsUp { get; set; }

            /// <summary>转速百分比列表（7个值）</summary>
            public byte[] SpeedPoints { get; set; }

            /// <summary>降温偏移温度列表（6个值）</summary>
            public byte[] TempOffsetDown { get; set; }

            /// <summary>
            /// 曲线显示温度表 (7个值)
            /// Index 0 = 起始温度寄存器值 (仅当其低于第一个升温阈值时)
            /// Index 1-6 = 升温阈值寄存器值
            /// </summary>
            public byte[] DisplayTemps { get; set; }

            /// <summary>数据来源标识 ("EC" 表示从EC真实读取)</summary>
            public string Source { get; set; }

            /// <summary>
            /// New curves start with zero-filled arrays, which the readers replace with the arrays
            /// returned by ReadEcRange.
            /// </summary>
            public FanCurve()
            {
                TempThresholdsUp = new byte[UpThresholdCount];
                SpeedPoints = new byte[PointCount];
                TempOffsetDown = new byte[OffsetCount];
                DisplayTemps = new byte[PointCount];
                Source = "EC";
            }
        }

        /// <summary>
        /// 风扇曲线边界参数（用于前端图表显示范围）
        /// </summary>
        public class FanCurveBounds
        {
            public int MinTemp { get; set; }
            public int MaxTemp { get; set; }
            public int MaxSpeed { get; set; }
            /// <summary>默认温度表</summary>
            public byte[] DefaultTemps { get; set; }
            /// <summary>默认速度表</summary>
            public byte[] DefaultSpeeds { get; set; }
            /// <summary>参数来源标识</summary>
            public string Source { get; set; }
        }

        // ==================== 监控数据快照 ====================

        /// <summary>
        /// 监控数据一次快照
        /// </summary>
        public class MonitoringSnapshot
        {
            public int CpuTemp { get; set; }
            public int GpuTemp { get; set; }
            public int CpuFanRpm { get; set; }
            public int GpuFanRpm { get; set; }
            public int CpuFanSpeedPercent { get; set; }
            public int GpuFanSpeedPercent { get; set; }
            public DateTime Timestamp { get; set; }

            public MonitoringSnapshot()
            {
                // The time is taken when the object is created, which in GetMonitoringSnapshot is
                // before any register is read. It is local time, not UTC.
                Timestamp = DateTime.Now;
            }
        }

        // ==================== 风扇曲线读取 ====================

        /// <summary>
        /// 从EC芯片读取CPU风扇曲线
        /// </summary>
        public FanCurve ReadCpuFanCurve()
        {
            FanCurve curve = new FanCurve();
            // The byte just below the threshold block is read as a start temperature. A failed
            // read yields -1, which the range check in BuildDisplayTempsFromThresholds rejects, so
            // it does not fail the whole read.
            int offset = _ec.ReadEc(0x69);
            byte[] thresholds = _ec.ReadEcRange(Registers.CpuFanTempUp, FanCurve.UpThresholdCount);
            byte[] speeds = _ec.ReadEcRange(Registers.CpuFanSpeed, FanCurve.PointCount);
            byte[] offsets = _ec.ReadEcRange(Registers.CpuFanTempDown, FanCurve.OffsetCount);

            // A failure in any of the three blocks discards the whole curve, since ReadEcRange
            // returns null at its first failed byte.
            if (thresholds == null || speeds == null || offsets == null)
            {
                return null;
            }

            curve.TempThresholdsUp = thresholds;
            curve.SpeedPoints = speeds;
            curve.TempOffsetDown = offsets;

            curve.DisplayTemps = BuildDisplayTempsFromThresholds(thresholds, offset);
            return curve;
        }

        /// <summary>
        /// 从EC芯片读取GPU风扇曲线
        /// </summary>
        public FanCurve ReadGpuFanCurve()
        {
            FanCurve curve = new FanCurve();
            // This uses the same steps as the CPU reader, shifted to the GPU blocks and to the
            // start-temperature byte at 0x81.
            int offset = _ec.ReadEc(0x81);
            byte[] thresholds = _ec.ReadEcRange(Registers.GpuFanTempUp, FanCurve.UpThresholdCount);
            byte[] speeds = _ec.ReadEcRange(Registers.GpuFanSpeed, FanCurve.PointCount);
            byte[] offsets = _ec.ReadEcRange(Registers.GpuFanTempDown, FanCurve.OffsetCount);

            if (thresholds == null || speeds == null || offsets == null)
            {
                return null;
            }

            curve.TempThresholdsUp = thresholds;
            curve.SpeedPoints = speeds;
            curve.TempOffsetDown = offsets;

            curve.DisplayTemps = BuildDisplayTempsFromThresholds(thresholds, offset);
            return curve;
        }

        /// <summary>
        /// Slot 0 gets the start temperature only when it lies in 0–100 and is below the first
        /// threshold; otherwise it stays 0. Slots 1–6 copy the thresholds. For example, start 40
        /// with thresholds 55, 60, 65, 70, 75, 80 gives 40, 55, 60, 65, 70, 75, 80, while start 60
        /// leaves slot 0 at 0.
        /// </summary>
        private static byte[] BuildDisplayTempsFromThresholds(byte[] thresholds, int lowTemp)
        {
            byte[] display = new byte[FanCurve.PointCount];
            if (thresholds == null)
            {
                return display;
            }

            if (lowTemp >= 0 && lowTemp <= 100 && thresholds.Length > 0 && lowTemp < thresholds[0])
            {
                display[0] = (byte)lowTemp;
            }

            // Copying at most six entries keeps i + 1 inside the seven-slot table even when a
            // longer threshold array is passed.
            int copyCount = Math.Min(thresholds.Length, FanCurve.UpThresholdCount);
            for (int i = 0; i < copyCount; i++)
            {
                display[i + 1] = thresholds[i];
            }

            return display;
        }

        // ==================== 风扇曲线写入 ====================

        /// <summary>
        /// 写入CPU风扇曲线到EC
        /// </summary>
        public bool WriteCpuFanCurve(FanCurve curve)
        {
            if (curve == null)
            {
                return false;
            }

            // Blocks are written speeds first, then up thresholds, then down offsets, one register
            // per call. The first failed write returns false and leaves the registers already
            // written with their new values. The byte cast keeps addresses in range, e.g. 0x72 + 6
            // = 0x78.
            for (int i = 0; i < FanCurve.PointCount; i++)
            {
                if (!_ec.WriteEc((byte)(Registers.CpuFanSpeed + i), curve.SpeedPoints[i]))
                {
                    return false;
                }
            }

            for (int i = 0; i < FanCurve.UpThresholdCount; i++)
            {
                if (!_ec.WriteEc((byte)(Registers.CpuFanTempUp + i), curve.TempThresholdsUp[i]))
                {
                    return false;
                }
            }

            for (int i = 0; i < FanCurve.OffsetCount; i++)
            {
                if (!_ec.WriteEc((byte)(Registers.CpuFanTempDown + i), curve.TempOffsetDown[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 写入GPU风扇曲线到EC
        /// </summary>
        public bool WriteGpuFanCurve(FanCurve curve)
        {
            if (curve == null)
            {
                return false;
            }

            // This mirrors WriteCpuFanCurve on the GPU blocks, with the same order and the same
            // partial-write result on failure.
            for (int i = 0; i < FanCurve.PointCount; i++)
            {
                if (!_ec.WriteEc((byte)(Registers.GpuFanSpeed + i), curve.SpeedPoints[i]))
                {
                    return false;
                }
            }

            for (int i = 0; i < FanCurve.UpThresholdCount; i++)
            {
                if (!_ec.WriteEc((byte)(Registers.GpuFanTempUp + i), curve.TempThresholdsUp[i]))
                {
                    return false;
                }
            }

            for (int i = 0; i < FanCurve.OffsetCount; i++)
            {
                if (!_ec.WriteEc((byte)(Registers.GpuFanTempDown + i), curve.TempOffsetDown[i]))
                {
                    return false;
                }
            }

            return true;
        }

        // ==================== 监控数据 ====================

        /// <summary>
        /// 获取监控数据快照（温度+风扇转速+风扇当前速度）
        /// </summary>
        public MonitoringSnapshot GetMonitoringSnapshot()
        {
            // A failed read passes through as -1 for temperatures and RPMs. The two current-speed
            // values below are clamped to 0 instead, so callers must treat negative temperatures
            // and RPMs as missing.
            MonitoringSnapshot snapshot = new MonitoringSnapshot
            {
                CpuTemp = _ec.ReadEc(Registers.CpuTemp),
                GpuTemp = _ec.ReadEc(Registers.GpuTemp),
                CpuFanRpm = _ec.GetFanRpm(Registers.CpuFanRpmHigh),
                GpuFanRpm = _ec.GetFanRpm(Registers.GpuFanRpmHigh)
            };

            int cpuSpeed = _ec.ReadEc(Registers.CpuFanCurrentSpeed);
            int gpuSpeed = _ec.ReadEc(Registers.GpuFanCurrentSpeed);
            snapshot.CpuFanSpeedPercent = cpuSpeed >= 0 ? cpuSpeed : 0;
            snapshot.GpuFanSpeedPercent = gpuSpeed >= 0 ? gpuSpeed : 0;

            return snapshot;
        }

        // ==================== 性能模式读写 ====================

        /// <summary>
        /// 获取性能模式的文本描述
        /// </summary>
        public static string GetShiftModeName(int mode)
        {
            // Any value outside the four enum values, e.g. 3, falls to the default text with the
            // value shown as two hex digits, 0x03.
            switch (mode)
            {
                case 0x00: return "Sport (高性能)";
                case 0x01: return "Comfort (平衡)";
                case 0x02: return "ECO (节能)";
                case 0x04: return "Turbo (极限)";
                default: return $"未知 (0x{mode:X2})";
            }
        }
    }
}
