/*
 * Tests preset registers with Set and list register numbers in FailingRegisters to make reads
 * return -1 and writes return false; Writes then shows what the code under test tried to write, in
 * order. Shift mode, keyboard backlight and charge limit map to fixed registers through ReadEc and
 * WriteEc, so they honour the failing set and get logged. Silence mode, Win/Fn swap, full blast
 * and GPU mode always report false or 0. Disposing only turns IsConnected to false.
 */
using System.Collections.Generic;
using ElneTix.Core;

namespace ElneTix.Tests
{
    /// <summary>
    /// An EC register file in memory: reads give the stored byte, writes store it, and a register
    /// listed as failing reads -1 and refuses writes.
    /// </summary>
    internal sealed class FakeEc : IEcInterface
    {
        public readonly byte[] Registers = new byte[256];
        public readonly HashSet<int> FailingRegisters = new HashSet<int>();
        /// <summary>
        /// Every attempt is logged as a (register, value) pair in call order, refused ones
        /// included.
        /// </summary>
        public readonly List<KeyValuePair<int, byte>> Writes = new List<KeyValuePair<int, byte>>();

        /// <summary>
        /// Set by Dispose; IsConnected is simply its negation.
        /// </summary>
        public bool Disposed;

        public bool IsConnected => !Disposed;
        public string LastError => string.Empty;

        public void Set(byte start, params byte[] values)
        {
            // Fills consecutive registers from start, e.g. Set(0x10, 1, 2) puts 1 in 0x10 and 2 in
            // 0x11.
            values.CopyTo(Registers, start);
        }

        public bool Connect() => true;

        public int ReadEc(byte register) => FailingRegisters.Contains(register) ? -1 : Registers[register];

        public bool WriteEc(byte register, byte value)
        {
            // Logged before the failing check, so a refused write still shows up as attempted.
            Writes.Add(new KeyValuePair<int, byte>(register, value));
            if (FailingRegisters.Contains(register))
            {
                return false;
            }

            Registers[register] = value;
            return true;
        }

        public byte[] ReadEcRange(byte start, int count)
        {
            var values = new byte[count];
            for (int i = 0; i < count; i++)
            {
                // The byte cast wraps the address, so a range running past 0xFF continues at 0x00.
                int value = ReadEc((byte)(start + i));
                if (value < 0)
                {
                    // A single failing register makes the whole range null instead of a partial
                    // array.
                    return null;
                }

                values[i] = (byte)value;
            }

            return values;
        }

        /// <summary>
        /// Big-endian pair: high byte at the given register and low byte at the next, e.g. 0x12 and
        /// 0x34 give 4660. It reads the array directly, so failing registers have no effect here.
        /// </summary>
        public int GetFanRpm(byte highRegister) => (Registers[highRegister] << 8) | Registers[highRegister + 1];
        public int GetShiftMode() => ReadEc(0xD2);
        public bool SetShiftMode(byte mode) => WriteEc(0xD2, mode);
        public bool GetSilenceMode() => false;
        public bool SetSilenceMode(bool enable) => false;
        public int GetKeyboardBacklight() => ReadEc(0xD3);
        public bool SetKeyboardBacklight(byte level) => WriteEc(0xD3, level);
        public int GetBatteryChargeLimit() => ReadEc(0xD7);
        public bool SetBatteryChargeLimit(byte percent) => WriteEc(0xD7, percent);
        public bool GetWinFnSwap() => false;
        public bool SetWinFnSwap(bool swap) => false;
        public bool GetFullBlast() => false;
        public bool SetFullBlast(bool enable) => false;
        public int GetGpuMode() => 0;
        public bool SetGpuMode(int mode) => false;
        public void Dispose() => Disposed = true;
    }
}
