/*
 * Reads and writes UEFI firmware variables by name and braced GUID, enabling the
 * system-environment privilege on the process token before every firmware call. GetVariable reads
 * into a buffer of the caller's size and returns a copy cut to the returned length, while
 * SetVariable passes the data straight through. Both store a code in one static field that
 * GetLastError returns, so the code always belongs to whichever call ran last. When kernel32 or
 * its entry point cannot be loaded, the code is 120 and no exception escapes.
 */
using System;
using System.Runtime.InteropServices;

namespace ElneTix.Core
{
    /// <summary>
    /// Reads and writes UEFI firmware variables through kernel32's firmware environment calls.
    /// Both calls need SeSystemEnvironmentPrivilege, which is enabled on the process token first.
    /// Failures return null or false and keep the Win32 error for GetLastError.
    /// </summary>
    public static class UefiVariable
    {
        /// <summary>
        /// Stored when the DLL or the entry point fails to load, so callers get a code instead of
        /// an exception.
        /// </summary>
        private const int ErrorCallNotImplemented = 120;
        private const uint TokenAdjustPrivileges = 0x0020;
        private const uint TokenQuery = 0x0008;
        private const uint SePrivilegeEnabled = 0x00000002;
        private const string SeSystemEnvironmentName = "SeSystemEnvironmentPrivilege";

        private static int _lastError;

        public static byte[] GetVariable(string name, string guidBraced, uint maxSize)
        {
            try
            {
                EnablePrivilege();
                var buffer = new byte[maxSize];
                // maxSize limits the read. The call returns how many bytes it wrote, and zero
                // means it failed.
                uint length = GetFirmwareEnvironmentVariableW(name, guidBraced, buffer, maxSize);
                _lastError = Marshal.GetLastWin32Error();
                if (length == 0)
                {
                    return null;
                }

                // Cuts the result to the bytes actually returned: with maxSize 4096 and an 8-byte
                // variable, the caller gets an 8-byte array.
                var data = new byte[length];
                Array.Copy(buffer, data, (int)length);
                return data;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                _lastError = ErrorCallNotImplemented;
                return null;
            }
        }

        public static bool SetVariable(string name, string guid, byte[] data)
        {
            try
            {
                EnablePrivilege();
                // Null data is sent as a zero-length write, which the Windows call treats as
                // deleting the variable.
                bool ok = SetFirmwareEnvironmentVariableW(name, guid, data, (uint)(data?.Length ?? 0));
                // A success resets the stored code to 0, so an earlier failure does not carry
                // over.
                _lastError = ok ? 0 : Marshal.GetLastWin32Error();
                return ok;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                _lastError = ErrorCallNotImplemented;
                return false;
            }
        }

        public static int GetLastError()
        {
            return _lastError;
        }

        private static void EnablePrivilege()
        {
            // If the token cannot be opened, the privilege is left as it was and the firmware call
            // still runs; any failure then shows in that call's own error.
            if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out IntPtr token))
            {
                return;
            }

            try
            {
                var privileges = new TokenPrivileges { PrivilegeCount = 1, Attributes = SePrivilegeEnabled };
                if (LookupPrivilegeValue(null, SeSystemEnvironmentName, out privileges.Luid))
                {
                    // No previous state is requested, so the buffer length is 0 and both output
                    // pointers are zero.
                    AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero);
                }
            }
            finally
            {
                CloseHandle(token);
            }
        }

        /// <summary>
        /// Matches the native TOKEN_PRIVILEGES with one LUID_AND_ATTRIBUTES entry. Pack = 4 puts
        /// the 8-byte LUID at offset 4, as the native struct of 32-bit fields does, for 16 bytes in
        /// all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TokenPrivileges
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetFirmwareEnvironmentVariableW(string lpName, string lpGuid, byte[] pBuffer, uint nSize);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetFirmwareEnvironmentVariableW(string lpName, string lpGuid, byte[] pValue, uint nSize);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAll, ref TokenPrivileges newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);
    }
}
