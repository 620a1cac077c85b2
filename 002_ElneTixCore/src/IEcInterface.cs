using System;

namespace ElneTix.Core
{
    /// <summary>
    /// EC 直接访问接口
    /// </summary>
    public interface IEcInterface : IDisposable
    {
        bool IsConnected { get; }
        string LastError { get; }

        /// <summary>连接 EC 设备</summary>
        bool Connect();

        /// <summary>读取 EC 寄存器</summary>
        int ReadEc(byte register);

        /// <summary>写入 EC 寄存器</summary>
        bool WriteEc(byte register, byte value);

        /// <summary>读取 EC 寄存器范围</summary>
        byte[] ReadEcRange(byte startRegister, int count);

        /// <summary>获取风扇转速</summary>
        int GetFanRpm(byte highRegister);

        #region Shift Mode

        /// <summary>读取 Shift 模式</summary>
        int GetShiftMode();

        /// <summary>设置 Shift 模式</summary>
        bool SetShiftMode(byte mode);

        #endregion

        #region Silence Mode

        /// <summary>读取 Silence 状态</summary>
        bool GetSilenceMode();

        /// <summary>设置 Silence 模式</summary>
        bool SetSilenceMode(bool enabled);

        #endregion

        #region Keyboard Backlight

        /// <summary>读取键盘背光级别</summary>
        int GetKeyboardBacklight();

        /// <summary>设置键盘背光级别</summary>
        bool SetKeyboardBacklight(byte level);

        #endregion

        #region Battery Charge Limit

        /// <summary>读取电池充电上限</summary>
        int GetBatteryChargeLimit();

        /// <summary>设置电池充电上限</summary>
        bool SetBatteryChargeLimit(byte percent);

        #endregion

        #region Win/Fn Swap

        /// <summary>读取 Win/Fn 键交换状态</summary>
        bool GetWinFnSwap();

        /// <summary>设置 Win/Fn 键交换</summary>
        bool SetWinFnSwap(bool swap);

        #endregion

        #region Full Blast

        /// <summary>读取 Full Blast 风扇状态</summary>
        bool GetFullBlast();

        /// <summary>设置 Full Blast 风扇</summary>
        bool SetFullBlast(bool enabled);

        #endregion

        #region GPU Mode

        /// <summary>读取 GPU 模式</summary>
        int GetGpuMode();

        /// <summary>设置 GPU 模式</summary>
        bool SetGpuMode(int mode);

        #endregion
    }
}
