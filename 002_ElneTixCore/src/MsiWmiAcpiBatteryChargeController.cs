/*
 * Reads and writes the battery charge-limit byte through the WmiAcpiLib2 library, always using
 * data command 0xD7. In that byte the top bit marks that a limit is set and the low seven bits
 * hold the percent. Each public method takes _syncRoot, and the reader object is created on first
 * use and then reused. Every read or write attempt overwrites LastError, leaving it empty on
 * success.
 */
using System;

namespace ElneTix.Core
{
    public sealed class MsiWmiAcpiBatteryChargeController
    {
        /// <summary>
        /// Guards _reader and LastError, and keeps the read-then-write in SetBatteryChargeLimit
        /// from interleaving with other calls on the same instance.
        /// </summary>
        private readonly object _syncRoot = new object();

        /// <summary>
        /// The same command byte is passed to Get_Data and Set_Data, so reads and writes address
        /// the same setting.
        /// </summary>
        private const byte BatteryChargeLimitDataCommand = 0xD7;

        /// <summary>
        /// Stays null until a construction succeeds in GetReaderLocked, and is kept for all later
        /// calls after that.
        /// </summary>
        private MSIWMIACPI2.WmiAcpiLib2 _reader;

        public string LastError { get; private set; } = string.Empty;

        /// <summary>
        /// Returns the limit percent, or -1. For example, byte 0xBC has its top bit set, so the
        /// result is 0xBC &amp; 0x7F = 60.
        /// </summary>
        public int GetBatteryChargeLimit()
        {
            lock (_syncRoot)
            {
                byte? value = ReadBatteryChargeLimitByteLocked();
                if (!value.HasValue)
                {
                    return -1;
                }

                // A clear top bit is reported as -1, the same as a failed read. In this case,
                // though, LastError is empty, which lets a caller tell the two apart.
                if ((value.Value & 0x80) == 0)
                {
                    return -1;
                }

                return value.Value & 0x7F;
            }
        }

        /// <summary>
        /// Returns the whole byte from 0 to 255 with the flag bit included, for example 0xBC gives
        /// 188, or -1 when the read fails.
        /// </summary>
        public int ReadBatteryChargeLimitRaw()
        {
            lock (_syncRoot)
            {
                byte? value = ReadBatteryChargeLimitByteLocked();
                return value.HasValue ? value.Value : -1;
            }
        }

        /// <summary>
        /// Clamps the percent to 50..100, so 30 becomes 50 and 120 becomes 100. Returns false if
        /// either the read or the write fails, with the reason left in LastError.
        /// </summary>
        public bool SetBatteryChargeLimit(byte percent)
        {
            if (percent < 50)
            {
                percent = 50;
            }

            if (percent > 100)
            {
                percent = 100;
            }

            lock (_syncRoot)
            {
                // The current byte is read first and the write sets its top bit; if that
                // read fails nothing is written.
                byte? currentValue = ReadBatteryChargeLimitByteLocked();
                if (!currentValue.HasValue)
                {
                    return false;
                }

                byte nextValue = BuildBatteryChargeLimitWriteValue(currentValue.Value, percent);
                return WriteBatteryChargeLimitByteLocked(nextValue);
            }
        }

        /// <summary>
        /// The caller must already hold _syncRoot. The call sends a one-byte zero buffer with
        /// Get_Data and accepts the result only when InvokeMethodResult is true, Flag is 1 and Data
        /// is non-empty. It then returns the first byte of Data.
        /// </summary>
        private byte? ReadBatteryChargeLimitByteLocked()
        {
            try
            {
                MSIWMIACPI2.WmiAcpiLib2 reader = GetReaderLocked();
                if (reader == null)
                {
                    return null;
                }

                MSIWMIACPI2.WmiAcpiLib2.InvokeResults results =
                    reader.InvokeWmiMethod(MSIWMIACPI2.WmiAcpiLib2.Methods.Get_Data,
                        BatteryChargeLimitDataCommand,
                        new byte[1]);

                if (!results.InvokeMethodResult || results.Flag != 1 || results.Data == null || results.Data.Length == 0)
                {
                    // Uses the library's message when it has one, and otherwise builds one from
                    // the command and flag.
                    LastError = string.IsNullOrWhiteSpace(results.Message)
                        ? string.Format("MSIWMIACPI2 Get_Data(0x{0:X2}) failed, flag={1}", BatteryChargeLimitDataCommand, results.Flag)
                        : results.Message;
                    return null;
                }

                LastError = string.Empty;
                return results.Data[0];
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// The caller must hold _syncRoot. Success needs InvokeMethodResult true and Flag 1, and no
        /// returned data is checked.
        /// </summary>
        private bool WriteBatteryChargeLimitByteLocked(byte value)
        {
            try
            {
                MSIWMIACPI2.WmiAcpiLib2 reader = GetReaderLocked();
                if (reader == null)
                {
                    return false;
                }

                MSIWMIACPI2.WmiAcpiLib2.InvokeResults results =
                    reader.InvokeWmiMethod(MSIWMIACPI2.WmiAcpiLib2.Methods.Set_Data,
                        BatteryChargeLimitDataCommand,
                        new byte[] { value });

                bool success = results.InvokeMethodResult && results.Flag == 1;
                LastError = success
                    ? string.Empty
                    : string.IsNullOrWhiteSpace(results.Message)
                        ? string.Format("MSIWMIACPI2 Set_Data(0x{0:X2}) failed, flag={1}", BatteryChargeLimitDataCommand, results.Flag)
                        : results.Message;
                return success;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// If construction throws, _reader stays null, so construction is tried again on every
        /// later call.
        /// </summary>
        private MSIWMIACPI2.WmiAcpiLib2 GetReaderLocked()
        {
            if (_reader != null)
            {
                return _reader;
            }

            try
            {
                _reader = new MSIWMIACPI2.WmiAcpiLib2();
                LastError = string.Empty;
                return _reader;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Only a byte is ever passed as currentValue, so the arithmetic stays within 0..255 before
        /// the cast.
        /// </summary>
        private static byte BuildBatteryChargeLimitWriteValue(int currentValue, byte percent)
        {
            // Replaces the low seven bits with percent and sets the top bit, e.g. current 0xD0
            // with percent 60 gives 0xD0 - 0x50 + 60 = 0xBC.
            int keepLowBits = currentValue & 0x7F;
            return (byte)((currentValue - keepLowBits + percent) | 0x80);
        }
    }
}
