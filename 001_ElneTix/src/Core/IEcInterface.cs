/*
 * A disposable contract for a controller addressed by byte registers, with raw reads and writes
 * and typed getters and setters for fan speed, modes, backlight, charge limit, key swap and GPU
 * mode. Setters return bool, and LastError holds text.
 */
using System;

namespace ElneTix.Core
{
    public interface IEcInterface : IDisposable
    {
        bool IsConnected { get; }
        string LastError { get; }
        bool Connect();
        /// <summary>
        /// The int result can hold values outside 0–255, unlike the byte that WriteEc takes.
        /// </summary>
        int ReadEc(byte register);
        bool WriteEc(byte register, byte value);
        byte[] ReadEcRange(byte startRegister, int count);
        int GetFanRpm(byte highRegister);
        int GetShiftMode();
        bool SetShiftMode(byte mode);
        bool GetSilenceMode();
        bool SetSilenceMode(bool enabled);
        int GetKeyboardBacklight();
        bool SetKeyboardBacklight(byte level);
        int GetBatteryChargeLimit();
        bool SetBatteryChargeLimit(byte percent);
        bool GetWinFnSwap();
        bool SetWinFnSwap(bool swap);
        bool GetFullBlast();
        bool SetFullBlast(bool enabled);
        int GetGpuMode();
        bool SetGpuMode(int mode);
    }
}
