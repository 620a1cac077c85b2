/*
 * Exposes the WinRing0 native functions for port I/O, model-specific register reads and driver
 * status, routing every call to the 32-bit or 64-bit DLL to match the running process. Each
 * function is imported twice under private names, once per DLL, and a public method picks one by
 * pointer size. Imported DLLs are loaded on the first call into them, so only the DLL for the
 * current architecture is ever loaded, and a missing file shows up as DllNotFoundException at that
 * call. EcIoInterface calls InitializeOls before any port access and DeinitializeOls on disposal.
 */
using System;
using System.Runtime.InteropServices;

namespace ElneTix.Core
{
    /// <summary>
    /// WinRing0 驱动封装类
    /// 支持32位和64位系统（根据进程架构自动选择）
    /// </summary>
    public static class WinRing0
    {
        // DLL 名称
        private const string DllName32 = "WinRing0.dll";
        private const string DllName64 = "WinRing0x64.dll";

        // WinRing0 错误码
        public const uint OLS_DLL_NO_ERROR = 0;
        public const uint OLS_DLL_UNSUPPORTED_PLATFORM = 1;
        public const uint OLS_DLL_DRIVER_NOT_LOADED = 2;
        public const uint OLS_DLL_DRIVER_NOT_FOUND = 3;
        public const uint OLS_DLL_DRIVER_UNLOADED = 4;
        public const uint OLS_DLL_DRIVER_NOT_LOADED_ON_NETWORK = 5;
        public const uint OLS_DLL_UNKNOWN_ERROR = 9;

        #region P/Invoke Definitions

        // 32位系统
        [DllImport("WinRing0.dll", EntryPoint = "InitializeOls")]
        private static extern bool InitializeOls32();

        /// <summary>
        /// Each import keeps the native entry-point name through EntryPoint while its C# name
        /// carries a 32 or 64 suffix, so both sets can live in one class.
        /// </summary>
        [DllImport("WinRing0.dll", EntryPoint = "DeinitializeOls")]
        private static extern void DeinitializeOls32();

        [DllImport("WinRing0.dll", EntryPoint = "GetDllStatus")]
        private static extern uint GetDllStatus32();

        [DllImport("WinRing0.dll", EntryPoint = "ReadIoPortByte")]
        private static extern byte ReadIoPortByte32(ushort port);

        [DllImport("WinRing0.dll", EntryPoint = "WriteIoPortByte")]
        private static extern void WriteIoPortByte32(ushort port, byte value);

        [DllImport("WinRing0.dll", EntryPoint = "GetDriverType")]
        private static extern uint GetDriverType32();

        /// <summary>
        /// bool returns use default marshaling, which reads the native result as a 4-byte Win32
        /// BOOL.
        /// </summary>
        [DllImport("WinRing0.dll", EntryPoint = "Rdmsr")]
        private static extern bool Rdmsr32(uint index, out uint eax, out uint edx);

        // 64位系统
        [DllImport("WinRing0x64.dll", EntryPoint = "InitializeOls")]
        private static extern bool InitializeOls64();

        [DllImport("WinRing0x64.dll", EntryPoint = "DeinitializeOls")]
        private static extern void DeinitializeOls64();

        [DllImport("WinRing0x64.dll", EntryPoint = "GetDllStatus")]
        private static extern uint GetDllStatus64();

        [DllImport("WinRing0x64.dll", EntryPoint = "ReadIoPortByte")]
        private static extern byte ReadIoPortByte64(ushort port);

        [DllImport("WinRing0x64.dll", EntryPoint = "WriteIoPortByte")]
        private static extern void WriteIoPortByte64(ushort port, byte value);

        [DllImport("WinRing0x64.dll", EntryPoint = "GetDriverType")]
        private static extern uint GetDriverType64();

        [DllImport("WinRing0x64.dll", EntryPoint = "Rdmsr")]
        private static extern bool Rdmsr64(uint index, out uint eax, out uint edx);

        #endregion

        // 检测当前进程是否为64位
        private static bool Is64Bit
        {
            // Pointer size is 8 bytes only in a 64-bit process, so a 32-bit process on a 64-bit
            // system still uses WinRing0.dll.
            get { return IntPtr.Size == 8; }
        }

        #region Public Methods

        /// <summary>
        /// 初始化WinRing0驱动
        /// </summary>
        public static bool InitializeOls()
        {
            // Every public method repeats this same test; the choice is not cached.
            if (!Is64Bit)
            {
                return InitializeOls32();
            }
            return InitializeOls64();
        }

        /// <summary>
        /// 卸载WinRing0驱动
        /// </summary>
        public static void DeinitializeOls()
        {
            if (Is64Bit)
            {
                DeinitializeOls64();
            }
            else
            {
                DeinitializeOls32();
            }
        }

        /// <summary>
        /// 获取驱动状态
        /// </summary>
        public static uint GetDllStatus()
        {
            if (!Is64Bit)
            {
                return GetDllStatus32();
            }
            return GetDllStatus64();
        }

        /// <summary>
        /// 读取IO端口字节
        /// </summary>
        public static byte ReadIoPortByte(ushort port)
        {
            // Returns the byte read from the 16-bit port; EcIoInterface uses this for both the
            // status port and the data port.
            if (!Is64Bit)
            {
                return ReadIoPortByte32(port);
            }
            return ReadIoPortByte64(port);
        }

        /// <summary>
        /// 写入IO端口字节
        /// </summary>
        public static void WriteIoPortByte(ushort port, byte value)
        {
            if (!Is64Bit)
            {
                WriteIoPortByte32(port, value);
            }
            else
            {
                WriteIoPortByte64(port, value);
            }
        }

        /// <summary>
        /// 获取驱动类型
        /// </summary>
        public static uint GetDriverType()
        {
            if (!Is64Bit)
            {
                return GetDriverType32();
            }
            return GetDriverType64();
        }

        /// <summary>
        /// 读取MSR寄存器
        /// </summary>
        public static bool Rdmsr(uint index, out uint eax, out uint edx)
        {
            // Whichever import runs assigns both out parameters, which satisfies definite
            // assignment on each branch.
            if (!Is64Bit)
            {
                return Rdmsr32(index, out eax, out edx);
            }
            return Rdmsr64(index, out eax, out edx);
        }

        /// <summary>
        /// 获取状态描述
        /// </summary>
        public static string GetStatusString(uint status)
        {
            // Codes not listed here, including OLS_DLL_UNKNOWN_ERROR (9), fall to the default text
            // with the number in parentheses.
            switch (status)
            {
                case OLS_DLL_NO_ERROR: return "正常";
                case OLS_DLL_UNSUPPORTED_PLATFORM: return "不支持的平台";
                case OLS_DLL_DRIVER_NOT_LOADED: return "驱动未加载";
                case OLS_DLL_DRIVER_NOT_FOUND: return "驱动文件未找到";
                case OLS_DLL_DRIVER_UNLOADED: return "驱动已卸载";
                case OLS_DLL_DRIVER_NOT_LOADED_ON_NETWORK: return "网络驱动器上无法加载驱动";
                default: return $"未知错误 ({status})";
            }
        }

        #endregion
    }
}
