/*
 * Turns raw embedded-controller bytes into fan-curve, monitoring and mode data, and writes curves
 * back, using only the single-byte, range and RPM calls of the injected IEcInterface. Reads pull
 * each fan's threshold, speed and offset blocks and derive a seven-point display temperature list.
 * A failed block read yields null rather than a partial curve. Writes go register by register in
 * speed, threshold, offset order and stop at the first failure. The Registers class restates the
 * addresses as named constants, but the methods here use their own literals.
 */
using System;

namespace ElneTix.Core
{
    /// <summary>
    /// EC数据解析器 - 风扇曲线读取与写入
    /// </summary>
    public class EcDataParser
    {
        /// <summary>
        /// Every read and write below goes through this interface, so the class keeps no other
        /// state between calls.
        /// </summary>
        private readonly IEcInterface _ec;

        public EcDataParser(IEcInterface ec)
        {
            // There is no null check, so a null argument only shows up as a NullReferenceException
            // on the first read or write.
            _ec = ec;
        }

        #region 风扇曲线读取

        /// <summary>
        /// 风扇曲线数据
        /// </summary>
        public class FanCurve
        {
            public byte[] TempThresholdsUp { get; set; }   // 6个温度上限阈值
            public byte[] SpeedPoints { get; set; }         // 7个速度点
            public byte[] TempOffsetDown { get; set; }      // 6个温度下降点
            public byte[] DisplayTemps { get; set; }        // 显示用的7个温度点
            public string Source { get; set; }              // 数据来源 "EC" 或 "模板"

            /// <summary>
            /// Speed and display lists have 7 entries, but thresholds and offsets have only 6,
            /// because display point 0 is filled from a separate register rather than from the
            /// threshold block.
            /// </summary>
            public const int PointCount = 7;
            public const int UpThresholdCount = 6;
            public const int OffsetCount = 6;

            public FanCurve()
            {
                // Every array is pre-sized, so a curve built by a caller can go straight to the
                // write methods; Source starts as "EC" and nothing in this class changes it.
                TempThresholdsUp = new byte[UpThresholdCount];
                SpeedPoints = new byte[PointCount];
                TempOffsetDown = new byte[OffsetCount];
                DisplayTemps = new byte[PointCount];
                Source = "EC";
            }
        }

        /// <summary>
        /// 风扇曲线安全边界
        /// </summary>
        public class FanCurveBounds
        {
            /// <summary>
            /// This is a plain holder: nothing in this class fills or checks it, so its arrays stay
            /// null until a caller sets them.
            /// </summary>
            public int MinTemp { get; set; }    // 最低温度（风扇最低启动温度）
            public int MaxTemp { get; set; }    // 最高温度（EC固件上限）
            public int MaxSpeed { get; set; }   // 最高转速（风扇最大转速）
            public byte[] DefaultTemps { get; set; }  // 默认温度点（7个）
            public byte[] DefaultSpeeds { get; set; } // 默认转速点（7个）
            public string Source { get; set; }        // 数据来源
        }

        /// <summary>
        /// 读取CPU风扇曲线
        /// 
        /// 1. 读取 0x69 寄存器，作为显示用的最低温度点
        /// 2. 读取6个温度阈值、7个速度点、6个温度偏移
        /// 3. 任一读取失败时返回 null
        /// </summary>
        public FanCurve ReadCpuFanCurve()
        {
            FanCurve curve = new FanCurve();
            
            // A failed read gives -1, which BuildDisplayTempsFromThresholds ignores, leaving
            // display point 0 at 0; unlike the block reads, it does not make the method return
            // null.
            int autoSwitch = _ec.ReadEc(0x69);
            
            // Each block is read one register at a time, so the bytes of a block can come from
            // slightly different moments.
            byte[] tempThresholds = _ec.ReadEcRange(0x6A, 6);      // 6个温度阈值
            byte[] speedPoints = _ec.ReadEcRange(0x72, 7);         // 7个速度点
            byte[] offsets = _ec.ReadEcRange(0x7A, 6);             // 6个温度偏移
            
            // All three blocks must succeed; one null discards the others.
            if (tempThresholds == null || speedPoints == null || offsets == null)
            {
                return null; // 读取失败
            }
            
            curve.TempThresholdsUp = tempThresholds;
            curve.SpeedPoints = speedPoints;
            curve.TempOffsetDown = offsets;
            curve.DisplayTemps = BuildDisplayTempsFromThresholds(tempThresholds, autoSwitch);
            
            return curve;
        }

        /// <summary>
        /// 读取GPU风扇曲线
        /// </summary>
        public FanCurve ReadGpuFanCurve()
        {
            FanCurve curve = new FanCurve();
            
            // This is the CPU layout shifted up by 0x18: the low-temperature byte is 0x81,
            // thresholds 0x82, speeds 0x8A and offsets 0x92.
            int autoSwitch = _ec.ReadEc(0x81);
            
            byte[] tempThresholds = _ec.ReadEcRange(0x82, 6);    // 6个温度阈值
            byte[] speedPoints = _ec.ReadEcRange(0x8A, 7);       // 7个速度点
            byte[] offsets = _ec.ReadEcRange(0x92, 6);           // 6个温度偏移
            
            if (tempThresholds == null || speedPoints == null || offsets == null)
            {
                return null;
            }

            curve.TempThresholdsUp = tempThresholds;
            curve.SpeedPoints = speedPoints;
            curve.TempOffsetDown = offsets;
            curve.DisplayTemps = BuildDisplayTempsFromThresholds(tempThresholds, autoSwitch);
            
            return curve;
        }

        /// <summary>
        /// Index 0 is lowTemp when it lies in 0..100 and below the first threshold, otherwise 0;
        /// indices 1..6 copy the first six thresholds. Example: lowTemp 45 with thresholds
        /// {55,60,65,70,75,85} gives {45,55,60,65,70,75,85}, while lowTemp 60 with the same
        /// thresholds gives {0,55,60,65,70,75,85}.
        /// </summary>
        private static byte[] BuildDisplayTempsFromThresholds(byte[] thresholds, int lowTemp)
        {
            byte[] displayTemps = new byte[FanCurve.PointCount];
            if (thresholds == null) return displayTemps;

            if (lowTemp >= 0 && lowTemp <= 100 && thresholds.Length > 0)
            {
                bool isFirstThreshold = lowTemp < thresholds[0];
                if (isFirstThreshold)
                {
                    displayTemps[0] = (byte)lowTemp;
                }
            }

            // Capping at six keeps idx + 1 inside the seven-element array; a shorter block leaves
            // the trailing entries at 0.
            int thresholdCount = Math.Min(thresholds.Length, FanCurve.UpThresholdCount);
            for (int idx = 0; idx < thresholdCount; idx += 1)
            {
                displayTemps[idx + 1] = thresholds[idx];
            }

            return displayTemps;
        }

        #endregion

        #region 风扇曲线写入

        /// <summary>
        /// 写入CPU风扇曲线到EC
        /// </summary>
        public bool WriteCpuFanCurve(FanCurve curve)
        {
            // Only the curve itself is null-checked; its three arrays must be non-null and hold at
            // least 7, 6 and 6 entries, or indexing throws.
            if (curve == null) return false;

            // 写入7个速度点
            for (int i = 0; i < FanCurve.PointCount; i++)
            {
                // The first failed write returns false at once, and nothing rolls back the
                // registers already written, so the EC can end up holding a mix of old and new
                // points.
                if (!_ec.WriteEc((byte)(0x72 + i), curve.SpeedPoints[i]))
                    return false;
            }

            // 写入6个温度阈值
            for (int i = 0; i < FanCurve.UpThresholdCount; i++)
            {
                // Thresholds are written after all seven speed points; 0x6A + i stays a valid byte
                // address for i up to 5.
                if (!_ec.WriteEc((byte)(0x6A + i), curve.TempThresholdsUp[i]))
                    return false;
            }

            // 写入6个温度偏移
            for (int i = 0; i < FanCurve.OffsetCount; i++)
            {
                if (!_ec.WriteEc((byte)(0x7A + i), curve.TempOffsetDown[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// 写入GPU风扇曲线到EC
        /// </summary>
        public bool WriteGpuFanCurve(FanCurve curve)
        {
            if (curve == null) return false;

            // 写入7个速度点 (GPU: 偏移0x0A~0x10)
            for (int i = 0; i < FanCurve.PointCount; i++)
            {
                // This uses the same order and the same stop-on-first-failure rule as the CPU
                // write, with every address 0x18 higher than its CPU counterpart.
                if (!_ec.WriteEc((byte)(0x8A + i), curve.SpeedPoints[i]))
                    return false;
            }

            // 写入6个温度阈值 (GPU: 偏移0x02~0x07)
            for (int i = 0; i < FanCurve.UpThresholdCount; i++)
            {
                if (!_ec.WriteEc((byte)(0x82 + i), curve.TempThresholdsUp[i]))
                    return false;
            }

            // 写入6个温度偏移 (GPU: 偏移0x12~0x17)
            for (int i = 0; i < FanCurve.OffsetCount; i++)
            {
                if (!_ec.WriteEc((byte)(0x92 + i), curve.TempOffsetDown[i]))
                    return false;
            }

            return true;
        }

        #endregion

        #region 监控数据读取

        /// <summary>
        /// EC监控数据
        /// </summary>
        public class MonitoringSnapshot
        {
            public int CpuTemp { get; set; }
            public int GpuTemp { get; set; }
            public int CpuFanRpm { get; set; }
            public int GpuFanRpm { get; set; }
            public int CpuFanSpeedPercent { get; set; }  // 风扇当前转速百分比
            public int GpuFanSpeedPercent { get; set; }
            public DateTime Timestamp { get; set; }

            public MonitoringSnapshot()
            {
                // The timestamp is taken when the object is constructed, before any register is
                // read.
                Timestamp = DateTime.Now;
            }
        }

        /// <summary>
        /// 获取当前EC监控快照
        /// </summary>
        public MonitoringSnapshot GetMonitoringSnapshot()
        {
            var snapshot = new MonitoringSnapshot();

            snapshot.CpuTemp = _ec.ReadEc(0x68);       // 温度偏移0x68
            snapshot.GpuTemp = _ec.ReadEc(0x80);       // 温度偏移0x80  
            // GetFanRpm reads this register and the next one as a high/low pair; the result is 0
            // for a stopped fan and -1 for a failed read.
            snapshot.CpuFanRpm = _ec.GetFanRpm(0xC8);  // 风扇CPU RPM高字节
            snapshot.GpuFanRpm = _ec.GetFanRpm(0xCA);  // 风扇GPU RPM高字节
            
            int cpuFanSpeed = _ec.ReadEc(0x71);       // 风扇当前转速百分比 偏移0x71
            int gpuFanSpeed = _ec.ReadEc(0x89);       // 风扇当前转速百分比 偏移0x89
            // Temperatures and RPMs keep the -1 failure value, while the two percentages are
            // clamped to 0, so a 0 percentage cannot tell a stopped fan from a failed read.
            snapshot.CpuFanSpeedPercent = cpuFanSpeed >= 0 ? cpuFanSpeed : 0;
            snapshot.GpuFanSpeedPercent = gpuFanSpeed >= 0 ? gpuFanSpeed : 0;

            return snapshot;
        }

        #endregion

        #region 系统设置

        /// <summary>
        /// Shift模式枚举
        /// </summary>
        public enum ShiftMode : byte
        {
            /// <summary>
            /// Value 0x03 has no member, and GetShiftModeName reports it as unknown.
            /// </summary>
            Sport = 0x00,    // 高性能
            Comfort = 0x01,  // 平衡
            ECO = 0x02,      // 节能
            Turbo = 0x04     // 极限
        }

        /// <summary>
        /// 获取Shift模式名称
        /// </summary>
        public static string GetShiftModeName(int mode)
        {
            // This switches on the raw int rather than the enum, so any value is accepted; the
            // default prints it as hex, for example 3 as 0x03 and a failed read of -1 as
            // 0xFFFFFFFF.
            switch (mode)
            {
                case 0x00: return "Sport (高性能)";
                case 0x01: return "Comfort (平衡)";
                case 0x02: return "ECO (节能)";
                case 0x04: return "Turbo (极限)";
                default: return $"未知 (0x{mode:X2})";
            }
        }

        #endregion

        #region 寄存器常量

        /// <summary>
        /// EC寄存器偏移常量
        /// </summary>
        public static class Registers
        {
            // === 温度监控（实时只读）===
            public const byte CpuTemp = 0x68;            // CPU温度(摄氏度)
            public const byte GpuTemp = 0x80;            // GPU温度(摄氏度)
            public const byte PchTemperature = 0x9E;     // 芯片组(PCH)温度

            // === 风扇转速（实时只读）===
            public const byte CpuFanCurrentSpeed = 0x71;  // CPU风扇当前转速(百分比)
            public const byte GpuFanCurrentSpeed = 0x89;  // GPU风扇当前转速(百分比)

            // === CPU风扇曲线 ===
            public const byte CpuFanTempUp = 0x6A;    // CPU温度阈值组 (6字节, 从此开始)
            /// <summary>
            /// These are the same addresses the curve methods hard-code, so changing a constant
            /// here does not move those reads and writes.
            /// </summary>
            public const byte CpuFanSpeed = 0x72;     // CPU速度点组 (7字节)
            public const byte CpuFanTempDown = 0x7A;  // CPU偏移/下降温度组 (6字节)

            // === GPU风扇曲线 ===
            public const byte GpuFanTempUp = 0x82;    // GPU温度阈值组 (6字节)
            public const byte GpuFanSpeed = 0x8A;     // GPU速度点组 (7字节)
            public const byte GpuFanTempDown = 0x92;  // GPU偏移/下降温度组 (6字节)

            // === 风扇RPM（实时只读，公式: 480000/(reg[n]*256+reg[n+1]), 0=停止）===
            public const byte CpuFanRpmHigh = 0xC8;     // CPU风扇高字节
            /// <summary>
            /// Each low byte sits at its high byte + 1, which is the pairing GetFanRpm relies on.
            /// </summary>
            public const byte CpuFanRpmLow = 0xC9;      // CPU风扇低字节
            public const byte GpuFanRpmHigh = 0xCA;     // GPU风扇高字节
            public const byte GpuFanRpmLow = 0xCB;      // GPU风扇低字节
            public const byte ExtFan1RpmHigh = 0xCC;    // 扩展/交错风扇1高字节
            public const byte ExtFan1RpmLow = 0xCD;     // 扩展/交错风扇1低字节
            public const byte ExtFan2RpmHigh = 0xCE;    // 扩展/交错风扇2高字节
            public const byte ExtFan2RpmLow = 0xCF;     // 扩展/交错风扇2低字节
            public const byte ExtFan1AlternateRpmHigh = 0xF8; // 扩展/交错风扇1替代高字节
            public const byte ExtFan1AlternateRpmLow = 0xF9;  // 扩展/交错风扇1替代低字节

            // === 系统功能 ===
            public const byte ShiftMode = 0xD2;          // 性能模式: 0=Sport, 1=Comfort, 2=ECO, 4=Turbo
            public const byte KeyboardBacklight = 0xD3;  // 键盘RGB亮度
            public const byte BatteryChargeLimit = 0xD7; // 充电阈值: 位7=1启用, 位0-6=百分比(50-100)
            public const byte CpuThermalSetting = 0x98;  // 位7=Full Blast (满风扇)
            public const byte WinFnSwap = 0xE8;          // 位4: Fn↔WIN键交换 (读改写)
        }

        #endregion
    }
}
