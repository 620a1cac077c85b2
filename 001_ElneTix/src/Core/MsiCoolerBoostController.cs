/*
 * Reads and toggles Cooler Boost as bit 7 of the one-byte value behind data command 0x98. It tries
 * the WMI data-command path first and falls back to the EC interface from the provider when that
 * read or write fails. LastError is cleared when the data-command path succeeds, or when an EC
 * write succeeds, and otherwise keeps the data-command failure text.
 */
using System;

namespace ElneTix.Core
{
    // Cooler Boost 命令 0x98 是 MSI ACPI DataCommand，WMI 入参必须是 1 字节数组。
    public sealed class MsiCoolerBoostController
    {
        private const byte CoolerBoostDataCommand = 0x98;
        /// <summary>
        /// Bit 7 of the data-command byte; the other seven bits are kept as read.
        /// </summary>
        private const byte CoolerBoostMask = 0x80;

        private readonly MsiWmiAcpiDataCommandController _dataCommands;
        /// <summary>
        /// Invoked on every fallback; a null provider or a null EC result counts as failure
        /// (false).
        /// </summary>
        private readonly Func<IEcInterface> _ecProvider;

        public string LastError { get; private set; } = string.Empty;

        public MsiCoolerBoostController(MsiWmiAcpiDataCommandController dataCommands, Func<IEcInterface> ecProvider)
        {
            _dataCommands = dataCommands;
            _ecProvider = ecProvider;
        }

        public bool GetFullBlast()
        {
            if (TryReadDataCommand(out var state))
            {
                LastError = string.Empty;
                return (state & CoolerBoostMask) != 0;
            }

            // A null provider or EC gives false. LastError still holds the read-failure text even
            // when the EC answers.
            var fallback = _ecProvider?.Invoke()?.GetFullBlast() ?? false;
            if (string.IsNullOrWhiteSpace(LastError))
            {
                LastError = "Cooler Boost DataCommand 读取失败，已回退 EC。";
            }

            return fallback;
        }

        public bool SetFullBlast(bool enabled)
        {
            // Read-modify-write so only bit 7 changes: state 0x05 with enabled becomes 0x85, and
            // 0x85 with disabled becomes 0x05.
            if (TryReadDataCommand(out var state))
            {
                var next = enabled
                    ? (byte)(state | CoolerBoostMask)
                    : (byte)(state & ~CoolerBoostMask);

                if (_dataCommands.SetDataCommand(CoolerBoostDataCommand, new[] { next }))
                {
                    LastError = string.Empty;
                    return true;
                }

                // No return here, so a failed write still falls through to the EC attempt below.
                LastError = "Cooler Boost DataCommand 写入失败：" + _dataCommands.LastError;
            }

            // If the EC also fails, LastError keeps the data-command message set above.
            var success = _ecProvider?.Invoke()?.SetFullBlast(enabled) ?? false;
            if (success)
            {
                LastError = string.Empty;
            }

            return success;
        }

        private bool TryReadDataCommand(out byte value)
        {
            value = 0;
            // Only the first byte of the reply is used; a null or empty reply counts as a failed
            // read.
            var data = _dataCommands?.GetDataCommand(CoolerBoostDataCommand);
            if (data == null || data.Length == 0)
            {
                LastError = "Cooler Boost DataCommand 读取失败：" + (_dataCommands?.LastError ?? string.Empty);
                return false;
            }

            value = data[0];
            return true;
        }
    }
}
