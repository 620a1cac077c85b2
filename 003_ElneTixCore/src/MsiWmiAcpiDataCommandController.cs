/*
 * Sends data and query commands through a WMI/ACPI wrapper object created on first use and reused
 * afterwards. Each public method takes one lock, gets the wrapper, invokes one of its methods and
 * counts the call as successful only when the invoke reported success and the returned flag equals
 * 1. Failures, including exceptions and a wrapper that could not be built, come back as false or
 * null with the reason in LastError; successes clear LastError.
 */
using System;
using MSIWMIACPI2;

namespace ElneTix.Core
{
    public sealed class MsiWmiAcpiDataCommandController
    {
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Stays null until construction succeeds, so a failed construction is tried again on the
        /// next call.
        /// </summary>
        private WmiAcpiLib2 _reader;

        public string LastError { get; private set; } = string.Empty;

        public bool SetDataCommand(byte command, byte value)
        {
            // Wraps the single value in a one-byte payload for the array overload.
            return SetDataCommand(command, new[] { value });
        }

        public bool SetDataCommand(byte command, byte[] payload)
        {
            lock (_syncRoot)
            {
                try
                {
                    var reader = GetReaderLocked();
                    if (reader == null)
                    {
                        return false;
                    }

                    // A null payload is sent as an empty array.
                    var result = reader.InvokeWmiMethod(
                        WmiAcpiLib2.Methods.Set_Data,
                        command,
                        payload ?? Array.Empty<byte>());

                    var success = result.InvokeMethodResult && result.Flag == 1;
                    // Without a message from the wrapper, one is built from the command and flag;
                    // command 0x1A with flag 0 reads "Set_Data(0x1A) failed, flag=0".
                    LastError = success
                        ? string.Empty
                        : string.IsNullOrWhiteSpace(result.Message)
                            ? $"MSIWMIACPI2 Set_Data(0x{command:X2}) failed, flag={result.Flag}"
                            : result.Message;
                    return success;
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    return false;
                }
            }
        }

        public byte[] GetDataCommand(byte command)
        {
            lock (_syncRoot)
            {
                try
                {
                    var reader = GetReaderLocked();
                    if (reader == null)
                    {
                        return null;
                    }

                    // Queries send a one-byte placeholder buffer; the returned Data array is
                    // handed to the caller unchanged.
                    var result = reader.InvokeWmiMethod(
                        WmiAcpiLib2.Methods.Get_Data,
                        command,
                        new byte[1]);
                    if (!result.InvokeMethodResult || result.Flag != 1)
                    {
                        LastError = string.IsNullOrWhiteSpace(result.Message)
                            ? $"MSIWMIACPI2 Get_Data(0x{command:X2}) failed, flag={result.Flag}"
                            : result.Message;
                        return null;
                    }

                    LastError = string.Empty;
                    return result.Data;
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    return null;
                }
            }
        }

        /// <summary>
        /// Same pattern as GetDataCommand, but invokes Get_AP instead of Get_Data.
        /// </summary>
        public byte[] GetApCommand(byte command)
        {
            lock (_syncRoot)
            {
                try
                {
                    var reader = GetReaderLocked();
                    if (reader == null)
                    {
                        return null;
                    }

                    var result = reader.InvokeWmiMethod(
                        WmiAcpiLib2.Methods.Get_AP,
                        command,
                        new byte[1]);
                    if (!result.InvokeMethodResult || result.Flag != 1)
                    {
                        LastError = string.IsNullOrWhiteSpace(result.Message)
                            ? $"MSIWMIACPI2 Get_AP(0x{command:X2}) failed, flag={result.Flag}"
                            : result.Message;
                        return null;
                    }

                    LastError = string.Empty;
                    return result.Data;
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    return null;
                }
            }
        }

        /// <summary>
        /// Must be called while holding _syncRoot, since it reads and assigns _reader without
        /// locking itself.
        /// </summary>
        private WmiAcpiLib2 GetReaderLocked()
        {
            if (_reader != null)
            {
                return _reader;
            }

            try
            {
                _reader = new WmiAcpiLib2();
                LastError = string.Empty;
                return _reader;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }
    }
}
