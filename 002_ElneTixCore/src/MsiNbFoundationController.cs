/*
 * Builds a read-only capability report for the running machine and offers three narrow native
 * calls. GetCapabilities reads BIOS identifiers from the registry and matches them against local
 * text lists. It reads firmware status bytes through the injected data command controller and a
 * UEFI variable, probes two native DLLs for named exports, and folds the results into one
 * MsiNbFoundationCapabilities object. SetWhisperMode, SetGpuOffsets and TryGetWhisperModeStatus
 * each find a DLL in the same search roots, load it, bind one or two exports as delegates, call
 * them, and free the library when their using block ends. The only state kept between calls is the
 * data command controller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ElneTix.Core
{
    /// <summary>
    /// MSI NBFoundation imported capability layer. This class keeps the protocol description
    /// and official file identifiers out of scattered UI code, while all runtime writes remain explicit.
    /// </summary>
    public sealed class MsiNbFoundationController
    {
        /// <summary>
        /// Reported as the origin string of every capability result.
        /// </summary>
        private const string CapabilityOrigin = "MSI NBFoundation imported capability";
        /// <summary>
        /// Relative folder under the application base directory, used as the second of three search
        /// roots in ResolveRuntimeSearchRoots.
        /// </summary>
        private const string LocalNbFoundationLibFolder = @"Lib\NBFoundation";
        private const string FanModelMapFileName = "FanModelMap.txt";
        private const string OmApSvcBrokerFileName = "OmApSvcBroker.exe";
        private const string OfficialWinAndFnReference = "WinAndFnChange.cs";
        /// <summary>
        /// Fan.txt and OfficialWinAndFnReference only appear in the officialReferences list;
        /// neither is opened or parsed here.
        /// </summary>
        private const string FanMapFileName = "Fan.txt";
        private const string WhisperModeListFileName = "WhisperModeList.txt";
        private const string GInfFileName = "GInf.dll";
        private const string GInf2FileName = "GInf2.dll";
        private const string MsiDcVarDataName = "MsiDCVarData";
        /// <summary>
        /// Name and GUID together identify the UEFI variable read by ReadMsiDcVarDataState; both
        /// are also copied into its result for display.
        /// </summary>
        private const string MsiDcVarDataGuid = "{DD96BAAF-145E-4F56-B1CF-193256298E99}";
        /// <summary>
        /// Command bytes passed one by one to GetDataCommand in ReadDataCommandState. Only byte 0
        /// of each reply is decoded.
        /// </summary>
        private const byte UsbPowerShareDataCommand = 0xBF;
        private const byte WinFnDataCommand = 0xE8;
        private const byte FnLockDataCommand = 0xD9;
        private const byte BerserkFlagsDataCommand = 0x30;
        private const byte BerserkModeDataCommand = 0xD2;
        /// <summary>
        /// Bit positions tested with IsBitSet on byte 0 of the UsbPowerShareDataCommand reply. For
        /// a reply byte of 0x28, bits 3 and 5 are both set, so the feature reads as supported and
        /// enabled.
        /// </summary>
        private const int UsbPowerShareSupportBit = 3;
        private const int UsbPowerShareEnabledBit = 5;
        /// <summary>
        /// Byte index and bit inside the UEFI variable data that give the UEFI-side USB power share
        /// flag.
        /// </summary>
        private const int UefiUsbPowerShareByteIndex = 3;
        private const int UefiUsbPowerShareBit = 0;

        /// <summary>
        /// Export names looked up in GInf.dll by ProbeGInfRuntime; 12 names, so its message reads
        /// as n/12.
        /// </summary>
        private static readonly string[] GInfExports = new[]
        {
            "InitialAndGetCurrentG",
            "GetGInfo",
            "SetGPUOC",
            "SetMemoryOC",
            "SetVerticalSyncMode",
            "SetGlobalPowerManagementModeSetting",
            "SetGlobalProfileSetting",
            "SetHighPerformanceProfile",
            "GetDefaultNvidiaGPUPerformanceMode",
            "SetDefaultNvidiaGPUPerformanceMode",
            "CreateProfileAndSetGPU",
            "Unload"
        };

        /// <summary>
        /// Export names looked up in GInf2.dll. These are the 12 GInf names plus four more, 16 in
        /// all, including the whisper mode get/set pair that only this probe may report as readable
        /// or writable.
        /// </summary>
        private static readonly string[] GInf2Exports = new[]
        {
            "InitialAndGetCurrentG",
            "GetGInfo",
            "SetGPUOC",
            "SetMemoryOC",
            "SetVerticalSyncMode",
            "SetGlobalPowerManagementModeSetting",
            "SetGlobalProfileSetting",
            "SetHighPerformanceProfile",
            "GetDefaultNvidiaGPUPerformanceMode",
            "SetDefaultNvidiaGPUPerformanceMode",
            "CreateProfileAndSetGPU",
            "CreateProfileAndSetGPUMode",
            "GetWhisperModeStatus",
            "SetWhisperModeStatus",
            "RegistrWhisperModeCallback",
            "Unload"
        };

        /// <summary>
        /// Source of firmware data command replies. It may be null, because TryGetDataCommand calls
        /// it through a null-conditional and then reads every command as unavailable.
        /// </summary>
        private readonly MsiWmiAcpiDataCommandController _dataCommands;

        /// <summary>
        /// Declared with the Unicode charset so the full DLL path is passed as a wide string;
        /// SetLastError is recorded but never read here.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// GetProcAddress accepts only narrow export names, which is why this import uses the Ansi
        /// charset while LoadLibrary uses Unicode.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        /// <summary>
        /// Called only from NativeLibraryHandle.Dispose, and only for a non-zero handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Default construction creates its own data command controller so callers need not supply
        /// one.
        /// </summary>
        public MsiNbFoundationController()
            : this(new MsiWmiAcpiDataCommandController())
        {
        }

        /// <summary>
        /// Lets callers inject the data command controller; the instance is stored as is and used
        /// only for reads.
        /// </summary>
        public MsiNbFoundationController(MsiWmiAcpiDataCommandController dataCommands)
        {
            _dataCommands = dataCommands;
        }

        /// <summary>
        /// Collects every probe into one result, and the order of the reads matters. Identifiers
        /// are read first because the fan and whisper lists are matched against them. The data
        /// command state must be read before the UEFI variable, because ReadMsiDcVarDataState
        /// copies the USB power share bits from it. Each helper catches its own failures and
        /// returns a state with a message, so this method returns a result even when files,
        /// firmware access or DLLs are missing.
        /// </summary>
        public MsiNbFoundationCapabilities GetCapabilities()
        {
            // The base directory is the first search root for every file this class looks up.
            var runtimePath = AppDomain.CurrentDomain.BaseDirectory;
            var identifiers = ReadSystemIdentifiers();
            var files = BuildFileStates();
            var fan = ReadFanMap(identifiers);
            var whisper = ReadWhisperModeList(identifiers);
            var dataCommands = ReadDataCommandState();
            var msiDcVarData = ReadMsiDcVarDataState(dataCommands);
            var gInf = ProbeGInfRuntime(GInfFileName, GInfExports, gInf2: false);
            var gInf2 = ProbeGInfRuntime(GInf2FileName, GInf2Exports, gInf2: true);

            // defaultEnabled is always false and installed always true here; write features stay
            // off unless a caller turns them on.
            return new MsiNbFoundationCapabilities
            {
                defaultEnabled = false,
                installed = true,
                runtimePath = runtimePath ?? string.Empty,
                origin = CapabilityOrigin,
                model = identifiers.SystemProductName,
                baseBoardProduct = identifiers.BaseBoardProduct,
                manufacturer = identifiers.Manufacturer,
                message = BuildCapabilityMessage(whisper, gInf2),
                officialReferences = new List<string>
                {
                    OmApSvcBrokerFileName,
                    OfficialWinAndFnReference,
                    FanMapFileName,
                    WhisperModeListFileName,
                    GInfFileName,
                    GInf2FileName
                },
                files = files,
                fan = fan,
                whisper = whisper,
                dataCommands = dataCommands,
                msiDcVarData = msiDcVarData,
                gInf = gInf,
                gInf2 = gInf2
            };
        }

        /// <summary>
        /// Loads GInf2.dll, binds SetWhisperModeStatus and passes the three arguments unchanged.
        /// Success is whatever the native call returns. A missing file, failed load or missing
        /// export each return a Fail result without calling native code.
        /// </summary>
        public MsiNbFoundationApplyResult SetWhisperMode(bool enabled, int mode, int fps)
        {
            var path = ResolveRuntimeFilePath(GInf2FileName);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return MsiNbFoundationApplyResult.Fail("GInf2.dll 不存在，无法调用 WhisperMode。");
            }

            // The delegate bound below points into this loaded module, so it must be called before
            // the using block ends; Dispose calls FreeLibrary on the handle.
            using (var library = NativeLibraryHandle.Load(path))
            {
                if (!library.Available)
                {
                    return MsiNbFoundationApplyResult.Fail("GInf2.dll 加载失败：" + library.Message);
                }

                var setWhisperMode = library.GetDelegate<SetWhisperModeStatusDelegate>("SetWhisperModeStatus");
                if (setWhisperMode == null)
                {
                    return MsiNbFoundationApplyResult.Fail("GInf2.dll 未导出 SetWhisperModeStatus。");
                }

                // The native return value becomes the success flag directly; the message echoes
                // the sent values only when it is true.
                var ok = setWhisperMode(enabled, mode, fps);
                return new MsiNbFoundationApplyResult
                {
                    success = ok,
                    message = ok
                        ? $"WhisperMode：已发送 enabled={enabled}, mode={mode}, fps={fps}。"
                        : "WhisperMode：GInf2.dll 拒绝写入。"
                };
            }
        }

        /// <summary>
        /// Binds SetGPUOC and SetMemoryOC from GInf.dll with the same single-int delegate type and
        /// sends the core and memory offsets. It needs both exports before it sends either value.
        /// </summary>
        public MsiNbFoundationApplyResult SetGpuOffsets(int coreOffset, int memoryOffset)
        {
            var path = ResolveRuntimeFilePath(GInfFileName);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return MsiNbFoundationApplyResult.Fail("GInf.dll 不存在，无法调用官方 GPU OC。");
            }

            using (var library = NativeLibraryHandle.Load(path))
            {
                if (!library.Available)
                {
                    return MsiNbFoundationApplyResult.Fail("GInf.dll 加载失败：" + library.Message);
                }

                var setGpuOc = library.GetDelegate<SetGpuOcDelegate>("SetGPUOC");
                var setMemoryOc = library.GetDelegate<SetGpuOcDelegate>("SetMemoryOC");
                if (setGpuOc == null || setMemoryOc == null)
                {
                    return MsiNbFoundationApplyResult.Fail("GInf.dll 未导出 SetGPUOC 或 SetMemoryOC。");
                }

                // The two calls are separate statements, so the memory offset is still sent when
                // the core call returns false. The message then reports each flag, for example
                // core=True, memory=False.
                var coreOk = setGpuOc(coreOffset);
                var memoryOk = setMemoryOc(memoryOffset);
                var ok = coreOk && memoryOk;
                return new MsiNbFoundationApplyResult
                {
                    success = ok,
                    message = ok
                        ? $"GInf GPU OC：已发送 core={coreOffset}, memory={memoryOffset}。"
                        : $"GInf GPU OC：写入未完全成功，core={coreOk}, memory={memoryOk}。"
                };
            }
        }

        /// <summary>
        /// Reads the current whisper mode settings from GInf2.dll into WhisperModeNativeData and
        /// maps them onto a runtime object. A missing file, failed load, missing export or false
        /// return each give an Unavailable result instead.
        /// </summary>
        public MsiNbFoundationWhisperRuntime TryGetWhisperModeStatus()
        {
            var path = ResolveRuntimeFilePath(GInf2FileName);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return MsiNbFoundationWhisperRuntime.Unavailable("GInf2.dll 不存在。");
            }

            using (var library = NativeLibraryHandle.Load(path))
            {
                if (!library.Available)
                {
                    return MsiNbFoundationWhisperRuntime.Unavailable("GInf2.dll 加载失败：" + library.Message);
                }

                var getWhisperMode = library.GetDelegate<GetWhisperModeStatusDelegate>("GetWhisperModeStatus");
                if (getWhisperMode == null)
                {
                    return MsiNbFoundationWhisperRuntime.Unavailable("GInf2.dll 未导出 GetWhisperModeStatus。");
                }

                // Starts zeroed and is passed by reference; its fields are read only when the
                // native call returns true.
                var data = new WhisperModeNativeData();
                if (!getWhisperMode(ref data))
                {
                    return MsiNbFoundationWhisperRuntime.Unavailable("GetWhisperModeStatus 调用失败。");
                }

                return new MsiNbFoundationWhisperRuntime
                {
                    available = true,
                    message = "已读取 GInf2 WhisperMode 状态。",
                    splEnabled = data.WM2splenable,
                    splLimit = data.WM2splLimit,
                    miniFps = data.WM2MiniFPS,
                    jppEnabled = data.WM2jppEnable,
                    jppLimit = data.WM2jppLimit,
                    platformEnabled = data.splEnablePlatform
                };
            }
        }

        /// <summary>
        /// Summarises only two facts, whether the whisper list matched and whether any GInf2 export
        /// was found, ahead of the fixed note that writes stay off by default.
        /// </summary>
        private static string BuildCapabilityMessage(
            MsiWhisperModeListState whisperList,
            MsiGInfRuntimeState gInf2)
        {
            var listPart = whisperList.whisperModeListed
                ? "WhisperMode 白名单命中"
                : "WhisperMode 白名单未命中";
            var gInf2Part = gInf2.available
                ? "GInf2 导出已探测"
                : "GInf2 不可用";

            return $"已接入 MSI NBFoundation 能力语义；{listPart}，{gInf2Part}。默认不启用写入型能力。";
        }

        /// <summary>
        /// Search order is the base directory, then base\Lib\NBFoundation, then base\Lib; the first
        /// root that holds a requested file wins in ResolveRuntimeFilePath.
        /// </summary>
        private static List<string> ResolveRuntimeSearchRoots()
        {
            var roots = new List<string>();
            AddCandidate(roots, AppDomain.CurrentDomain.BaseDirectory);
            AddCandidate(roots, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LocalNbFoundationLibFolder));
            AddCandidate(roots, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lib"));
            return roots;
        }

        /// <summary>
        /// Skips blank paths and paths already present under a case-insensitive comparison, so the
        /// root list never holds the same folder twice in different casing.
        /// </summary>
        private static void AddCandidate(List<string> candidates, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            if (candidates.Any(item => string.Equals(item, path, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            candidates.Add(path);
        }

        /// <summary>
        /// Tries each search root in order and returns the first combined path that exists, or an
        /// empty string when none does; callers test that empty result before loading anything.
        /// </summary>
        private static string ResolveRuntimeFilePath(string fileName)
        {
            return ResolveRuntimeSearchRoots()
                .Select(root => Path.Combine(root, fileName))
                .FirstOrDefault(File.Exists) ?? string.Empty;
        }

        /// <summary>
        /// Searches the same roots in the same order as ResolveRuntimeFilePath, so both give the
        /// same path for the same file name.
        /// </summary>
        private static string ResolveContentFilePath(string fileName)
        {
            return ResolveRuntimeSearchRoots()
                .Select(root => Path.Combine(root, fileName))
                .FirstOrDefault(File.Exists) ?? string.Empty;
        }

        /// <summary>
        /// Reports presence, size and version for four files. Fan.txt and the reference names are
        /// not part of this list.
        /// </summary>
        private static List<MsiNbFoundationFileState> BuildFileStates()
        {
            return new[]
                {
                    FanModelMapFileName,
                    WhisperModeListFileName,
                    GInfFileName,
                    GInf2FileName
                }
                .Select(BuildFileState)
                .ToList();
        }

        /// <summary>
        /// A file counts as existing only if a resolved path is non-blank and still exists when
        /// checked. Size is then read from FileInfo and the version from the file's version
        /// resource; otherwise both stay 0 or empty.
        /// </summary>
        private static MsiNbFoundationFileState BuildFileState(string fileName)
        {
            var path = ResolveRuntimeFilePath(fileName);
            if (string.IsNullOrWhiteSpace(path))
            {
                path = ResolveContentFilePath(fileName);
            }
            var exists = !string.IsNullOrWhiteSpace(path) && File.Exists(path);
            return new MsiNbFoundationFileState
            {
                name = fileName,
                path = path,
                exists = exists,
                size = exists ? new FileInfo(path).Length : 0,
                version = exists ? TryGetFileVersion(path) : string.Empty
            };
        }

        /// <summary>
        /// Any error reading version information yields an empty string, as does a file that has no
        /// version resource.
        /// </summary>
        private static string TryGetFileVersion(string path)
        {
            try
            {
                return System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// All three values come from the registry BIOS description key; only the base board value
        /// is normalised.
        /// </summary>
        private static MsiSystemIdentifiers ReadSystemIdentifiers()
        {
            return new MsiSystemIdentifiers
            {
                Manufacturer = ReadBiosValue("SystemManufacturer"),
                SystemProductName = ReadBiosValue("SystemProductName"),
                BaseBoardProduct = NormalizeBaseBoard(ReadBiosValue("BaseBoardProduct"))
            };
        }

        /// <summary>
        /// Registry.GetValue returns the supplied empty default when the value is absent, and null
        /// when the key is absent. Both cases, and any exception, end as an empty trimmed string.
        /// </summary>
        private static string ReadBiosValue(string valueName)
        {
            try
            {
                var value = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS",
                    valueName,
                    string.Empty);
                return value?.ToString()?.Trim() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Drops a leading MS- prefix in any casing, so MS-17K3 becomes 17K3; other text is only
        /// trimmed.
        /// </summary>
        private static string NormalizeBaseBoard(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var trimmed = value.Trim();
            if (trimmed.StartsWith("MS-", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed.Substring(3);
            }

            return trimmed;
        }

        /// <summary>
        /// Each command is read independently, and a null or empty reply just leaves that group's
        /// Available flag and bits false. One unreadable command does not hide the others.
        /// </summary>
        private MsiNbFoundationDataCommandState ReadDataCommandState()
        {
            // These reads mirror MSIWMIACPI2 Get_Data status reads used by OmApSvcBroker.exe.
            // We only surface state here; no writes are issued.
            var state = new MsiNbFoundationDataCommandState
            {
                message = "MSIWMIACPI2 Get_Data 状态尚未读取。"
            };

            var usbPowerShare = TryGetDataCommand(UsbPowerShareDataCommand);
            if (usbPowerShare != null && usbPowerShare.Length > 0)
            {
                state.usbPowerShareAvailable = true;
                state.usbPowerShareRaw = FormatBytes(usbPowerShare);
                state.usbPowerShareSupported = IsBitSet(usbPowerShare[0], UsbPowerShareSupportBit);
                state.usbPowerShareEnabled = IsBitSet(usbPowerShare[0], UsbPowerShareEnabledBit);
            }

            var winFn = TryGetDataCommand(WinFnDataCommand);
            if (winFn != null && winFn.Length > 0)
            {
                state.winFnAvailable = true;
                state.winFnRaw = FormatBytes(winFn);
                // Only bit 4 of the WinFnDataCommand reply is surfaced.
                state.winFnEcBit = IsBitSet(winFn[0], 4);
            }

            var fnLock = TryGetDataCommand(FnLockDataCommand);
            if (fnLock != null && fnLock.Length > 0)
            {
                state.fnLockAvailable = true;
                state.fnLockRaw = FormatBytes(fnLock);
                state.scmInstallBit = IsBitSet(fnLock[0], 0);
                state.fnLockBit = IsBitSet(fnLock[0], 1);
                state.monitorOffModernStandbyBit = IsBitSet(fnLock[0], 2);
                // Bits 0, 1, 2 and 4 of the FnLockDataCommand reply map to four separate flags;
                // bit 4 also blocks the toast condition computed below.
                state.berserkBlockedBit = IsBitSet(fnLock[0], 4);
            }

            var berserkFlags = TryGetDataCommand(BerserkFlagsDataCommand);
            // Both berserk replies are fetched before either is decoded, since the toast condition
            // below needs both of them.
            var berserkMode = TryGetDataCommand(BerserkModeDataCommand);
            if (berserkFlags != null && berserkFlags.Length > 0)
            {
                state.berserkFlagsAvailable = true;
                state.berserkFlagsRaw = FormatBytes(berserkFlags);
                state.berserkFlag0 = IsBitSet(berserkFlags[0], 0);
                state.berserkFlag2 = IsBitSet(berserkFlags[0], 2);
            }
            if (berserkMode != null && berserkMode.Length > 0)
            {
                state.berserkModeAvailable = true;
                state.berserkModeRaw = FormatBytes(berserkMode);
                state.berserkModeValue = berserkMode[0];
            }
            // True only when the flags, mode and fn lock replies were all read, flag bit 0 is set
            // and bit 2 clear, the mode byte equals 0xC5, and the blocked bit is clear. Any unread
            // reply forces false, because berserkModeValue then stays 0.
            state.apexBerserkToastCondition =
                state.berserkFlagsAvailable
                && state.berserkModeAvailable
                && state.fnLockAvailable
                && state.berserkFlag0
                && !state.berserkFlag2
                && state.berserkModeValue == 0xC5
                && !state.berserkBlockedBit;
            // Berserk replies do not count here: the message reports success if at least one of
            // the USB power share, Win/Fn or fn lock reads returned data.
            state.message = state.usbPowerShareAvailable || state.winFnAvailable || state.fnLockAvailable
                ? "已读取 OmApSvcBroker/WinAndFnChange 使用的 Get_Data 状态位。"
                : "未读取到可用 Get_Data 状态，可能是当前平台未开放或驱动拒绝访问。";
            return state;
        }

        /// <summary>
        /// Any exception from the controller is swallowed and returned as null, the same signal as
        /// a missing reply, so callers only test for null or empty.
        /// </summary>
        private byte[] TryGetDataCommand(byte command)
        {
            try
            {
                return _dataCommands?.GetDataCommand(command);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decodes fixed byte positions of the UEFI variable into feature flags. A null or empty
        /// read, or any exception, sets available to false with a message and leaves the other
        /// fields unset. USB power share support and enabled state come from the data command read
        /// when one is passed in. The UEFI bit is used for enabled state only when dataCommandState
        /// is null.
        /// </summary>
        private static MsiDcVarDataState ReadMsiDcVarDataState(
            MsiNbFoundationDataCommandState dataCommandState)
        {
            var state = new MsiDcVarDataState
            {
                name = MsiDcVarDataName,
                guid = MsiDcVarDataGuid,
                message = "未读取 MsiDCVarData。"
            };

            try
            {
                var data = UefiVariable.GetVariable(MsiDcVarDataName, MsiDcVarDataGuid, 4096u);
                if (data == null || data.Length == 0)
                {
                    state.available = false;
                    state.message = "未找到 MsiDCVarData，可能需要管理员权限或当前 BIOS 未初始化该变量。";
                    return state;
                }

                state.available = true;
                state.length = data.Length;
                // Shows at most the first 16 bytes as space-separated hex, so a 6-byte variable
                // appears as six pairs such as 01 01 00 00 02 15.
                state.rawPreview = FormatBytes(data.Take(Math.Min(data.Length, 16)).ToArray());
                // GetByte returns 0 past the end of the data, so a short variable decodes its
                // missing bytes as zero rather than throwing.
                state.rawWinFnByte = GetByte(data, 0);
                // winFnSwap is true exactly when byte 0 is zero.
                state.winFnSwap = state.rawWinFnByte == 0;
                state.initialized = GetByte(data, 1) != 0;
                state.qc3Supported = GetByte(data, 2) != 0;
                state.uefiUsbPowerShareEnabled = data.Length > UefiUsbPowerShareByteIndex
                    && IsBitSet(data[UefiUsbPowerShareByteIndex], UefiUsbPowerShareBit);
                state.usbPowerShareSupported = dataCommandState?.usbPowerShareSupported ?? false;
                state.usbPowerShareEnabled = dataCommandState?.usbPowerShareEnabled ?? state.uefiUsbPowerShareEnabled;

                var tileByte = GetByte(data, 4);
                state.tileSupported = tileByte != 0;
                // Byte 4 has three outcomes: 0 means unsupported and disabled, 2 means supported
                // but disabled, and any other non-zero value means both.
                state.tileEnabled = tileByte != 0 && tileByte != 2;

                var gpuByte = GetByte(data, 5);
                state.gpuRawByte = gpuByte;
                // Byte 5 packs two 2-bit fields and three flags. For 0x1D the requested mode is
                // 0x1D & 3 = 1 and the current status is (0x1D & 12) >> 2 = 3. Bit 4 is set, so
                // GPU switching is supported; bit 5 is clear, so UMA switching is not. Bit 6 is
                // clear, so discrete switching counts as supported. A missing byte 5 therefore
                // also reports discrete switching as supported.
                state.gpuSwitchRequestedMode = gpuByte & 3;
                state.gpuSwitchCurrentStatus = (gpuByte & 12) >> 2;
                state.gpuSwitchSupported = IsBitSet(gpuByte, 4);
                state.umaSwitchSupported = IsBitSet(gpuByte, 5);
                state.discreteSwitchSupported = !IsBitSet(gpuByte, 6);
                state.powerSurgeLevelSupported = GetByte(data, 6) != 0;

                // Byte 7 holds three independent flags in bits 0 to 2.
                var bbDgpuByte = GetByte(data, 7);
                state.batteryBoostSupported = IsBitSet(bbDgpuByte, 0);
                state.dgpuStatus = IsBitSet(bbDgpuByte, 1);
                state.dgpuSwitchRequested = IsBitSet(bbDgpuByte, 2);
                state.message = "已按 OmApSvcBroker WinAndFnChange.cs 解析 MsiDCVarData。";
                return state;
            }
            catch (Exception ex)
            {
                state.available = false;
                state.message = "读取 MsiDCVarData 失败：" + ex.Message;
                return state;
            }
        }

        /// <summary>
        /// Bounds-checked read that maps a null array or an out-of-range index to 0.
        /// </summary>
        private static byte GetByte(byte[] data, int index)
        {
            return data == null || data.Length <= index ? (byte)0 : data[index];
        }

        /// <summary>
        /// Parses lines of the form model:number, for example 17K3:2 gives model 17K3 and fanHint
        /// 2. Blank lines, lines with more or fewer than one colon, and non-integer numbers are
        /// skipped silently. The first entry whose model matches the machine wins, so earlier lines
        /// take priority over later ones.
        /// </summary>
        private static MsiFanMapState ReadFanMap(MsiSystemIdentifiers identifiers)
        {
            var path = ResolveContentFilePath(FanModelMapFileName);
            var state = new MsiFanMapState
            {
                source = path,
                message = "未读取本地 FanModelMap.txt。"
            };

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                state.message = "未找到本地 FanModelMap.txt。";
                return state;
            }

            try
            {
                var entries = new List<MsiFanMapEntry>();
                foreach (var rawLine in File.ReadAllLines(path))
                {
                    var line = rawLine.Trim();
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    var parts = line.Split(':');
                    if (parts.Length != 2 || !int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var fanHint))
                    {
                        continue;
                    }

                    entries.Add(new MsiFanMapEntry
                    {
                        model = parts[0].Trim(),
                        fanHint = fanHint
                    });
                }

                var match = entries.FirstOrDefault(entry => ModelMatches(entry.model, identifiers));
                // available means the file was read, not that the machine matched; matched and
                // thirdFourthFanHint carry the match result, and the hint stays null when nothing
                // matched.
                state.available = true;
                state.entryCount = entries.Count;
                state.matched = match != null;
                state.matchedModel = match?.model ?? string.Empty;
                state.thirdFourthFanHint = match?.fanHint;
                state.message = match != null
                    ? $"本地 FanModelMap.txt 命中 {match.model}:{match.fanHint}。"
                    : $"本地 FanModelMap.txt 已读取 {entries.Count} 条，但当前机型未命中。";
                return state;
            }
            catch (Exception ex)
            {
                state.message = "读取 FanModelMap.txt 失败：" + ex.Message;
                return state;
            }
        }

        /// <summary>
        /// Treats the file as a list of model entries split on commas and line breaks, so "GE76,
        /// GP66" and one entry per line parse the same. The first matching entry is kept.
        /// </summary>
        private static MsiWhisperModeListState ReadWhisperModeList(MsiSystemIdentifiers identifiers)
        {
            var path = ResolveContentFilePath(WhisperModeListFileName);
            var state = new MsiWhisperModeListState
            {
                source = path,
                message = "未读取本地 WhisperModeList.txt。"
            };

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                state.message = "未找到本地 WhisperModeList.txt。";
                return state;
            }

            try
            {
                var entries = File.ReadAllText(path)
                    .Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(item => item.Trim())
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .ToList();

                var match = entries.FirstOrDefault(entry => ModelMatches(entry, identifiers));
                state.available = true;
                state.entryCount = entries.Count;
                // A matched entry counts as listed unless the normalised base board is exactly
                // 1571, which is excluded even when the list names it.
                state.whisperModeListed = !string.IsNullOrWhiteSpace(match)
                    && !string.Equals(identifiers.BaseBoardProduct, "1571", StringComparison.Ordinal);
                state.matchedEntry = match ?? string.Empty;
                state.message = state.whisperModeListed
                    ? "本地 WhisperModeList.txt 命中 " + match + "。"
                    : $"本地 WhisperModeList.txt 已读取 {entries.Count} 条，当前机型未命中。";
                return state;
            }
            catch (Exception ex)
            {
                state.message = "读取 WhisperModeList.txt 失败：" + ex.Message;
                return state;
            }
        }

        /// <summary>
        /// Normalises the entry and tries the base board first, then the product name. It accepts
        /// an exact case-insensitive match or containment in either direction. Blank candidates are
        /// skipped because an empty string is contained in every entry and would match anything.
        /// With containment, entry 17k3 also matches a candidate such as 17k31, so list order
        /// decides between overlapping entries.
        /// </summary>
        private static bool ModelMatches(string entry, MsiSystemIdentifiers identifiers)
        {
            var normalizedEntry = NormalizeModelText(entry);
            if (string.IsNullOrWhiteSpace(normalizedEntry))
            {
                return false;
            }

            foreach (var candidate in new[] { identifiers.BaseBoardProduct, identifiers.SystemProductName })
            {
                var normalizedCandidate = NormalizeModelText(candidate);
                if (string.IsNullOrWhiteSpace(normalizedCandidate))
                {
                    continue;
                }

                if (string.Equals(normalizedEntry, normalizedCandidate, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (normalizedEntry.Contains(normalizedCandidate) || normalizedCandidate.Contains(normalizedEntry))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Strips a leading MS- prefix, then removes whitespace, hyphens and underscores and
        /// lowercases the rest. MS-17K3 becomes 17k3 and GE76 Raider becomes ge76raider, so both
        /// sides of ModelMatches compare in the same form.
        /// </summary>
        private static string NormalizeModelText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var trimmed = value.Trim();
            if (trimmed.StartsWith("MS-", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed.Substring(3);
            }

            return new string(trimmed.Where(ch => !char.IsWhiteSpace(ch) && ch != '-' && ch != '_')
                .ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// Loads the DLL only to check which expected exports resolve, then frees it at the end of
        /// the using block; no export is called. When the file is missing or fails to load, every
        /// expected export is listed as unavailable, so the export list always has one row per
        /// expected name.
        /// </summary>
        private static MsiGInfRuntimeState ProbeGInfRuntime(
            string fileName,
            IEnumerable<string> expectedExports,
            bool gInf2)
        {
            var path = ResolveRuntimeFilePath(fileName);
            var state = new MsiGInfRuntimeState
            {
                name = fileName,
                path = path,
                defaultEnabled = false,
                message = "未探测 GInf 运行时。"
            };

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                state.message = $"{fileName} 不存在。";
                state.exports = expectedExports
                    .Select(name => new MsiGInfExportState { name = name, available = false })
                    .ToList();
                return state;
            }

            using (var library = NativeLibraryHandle.Load(state.path))
            {
                state.loaded = library.Available;
                if (!library.Available)
                {
                    state.message = $"{fileName} 加载失败：{library.Message}";
                    state.exports = expectedExports
                        .Select(name => new MsiGInfExportState { name = name, available = false })
                        .ToList();
                    return state;
                }

                state.exports = expectedExports
                    .Select(name => new MsiGInfExportState
                    {
                        name = name,
                        available = library.GetProcAddress(name) != IntPtr.Zero
                    })
                    .ToList();
                // The library counts as available when any single export resolves, even if all the
                // write exports are missing.
                state.available = state.exports.Any(item => item.available);
                state.gpuOcWritable = HasExport(state, "SetGPUOC");
                state.memoryOcWritable = HasExport(state, "SetMemoryOC");
                // Profile writing needs either profile export; GInf only has
                // CreateProfileAndSetGPU, while GInf2 may offer both.
                state.profileWritable = HasExport(state, "CreateProfileAndSetGPU") || HasExport(state, "CreateProfileAndSetGPUMode");
                state.powerManagementWritable = HasExport(state, "SetGlobalPowerManagementModeSetting");
                state.vSyncWritable = HasExport(state, "SetVerticalSyncMode");
                // The gInf2 flag gates the whisper mode flags, so they stay false for the GInf
                // probe whatever it exports.
                state.whisperModeStatusReadable = gInf2 && HasExport(state, "GetWhisperModeStatus");
                state.whisperModeStatusWritable = gInf2 && HasExport(state, "SetWhisperModeStatus");
                // Reports found over expected, for example 16/16 for a complete GInf2.dll.
                state.message = $"已动态探测 {fileName}，导出 {state.exports.Count(item => item.available)}/{state.exports.Count}。";
                return state;
            }
        }

        /// <summary>
        /// Matches the export name case-sensitively and requires available to be true; a null state
        /// or export list gives false.
        /// </summary>
        private static bool HasExport(MsiGInfRuntimeState state, string name)
        {
            return state?.exports?.Any(item =>
                string.Equals(item.name, name, StringComparison.Ordinal) && item.available) == true;
        }

        /// <summary>
        /// Tests one bit counted from the least significant bit; IsBitSet(0x28, 3) and
        /// IsBitSet(0x28, 5) are true, IsBitSet(0x28, 4) is false.
        /// </summary>
        private static bool IsBitSet(byte value, int bit)
        {
            return (value & (1 << bit)) != 0;
        }

        /// <summary>
        /// Formats bytes as uppercase two-digit hex joined by spaces, for example { 0x0A, 0xFF }
        /// becomes 0A FF; null or empty gives an empty string.
        /// </summary>
        private static string FormatBytes(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return string.Empty;
            }

            return string.Join(" ", data.Select(item => item.ToString("X2", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Owns one module handle from LoadLibrary. It never throws on load or lookup: failures
        /// become a zero handle with a Message, and Dispose frees only a non-zero handle. Delegates
        /// taken from it are valid only until Dispose.
        /// </summary>
        private sealed class NativeLibraryHandle : IDisposable
        {
            private readonly IntPtr _handle;

            private NativeLibraryHandle(IntPtr handle, string message)
            {
                _handle = handle;
                Message = message;
            }

            public bool Available => _handle != IntPtr.Zero;

            public string Message { get; }

            /// <summary>
            /// A zero handle from LoadLibrary and an exception during the call both give an
            /// unavailable handle; only the message text differs.
            /// </summary>
            public static NativeLibraryHandle Load(string path)
            {
                try
                {
                    var handle = LoadLibrary(path);
                    return new NativeLibraryHandle(
                        handle,
                        handle == IntPtr.Zero ? "LoadLibrary 返回空句柄。" : string.Empty);
                }
                catch (Exception ex)
                {
                    return new NativeLibraryHandle(IntPtr.Zero, ex.Message);
                }
            }

            /// <summary>
            /// Returns zero instead of calling the import when the handle is zero, and turns any
            /// exception into zero, so callers only have to test for IntPtr.Zero.
            /// </summary>
            public IntPtr GetProcAddress(string name)
            {
                if (_handle == IntPtr.Zero)
                {
                    return IntPtr.Zero;
                }

                try
                {
                    return MsiNbFoundationController.GetProcAddress(_handle, name);
                }
                catch
                {
                    return IntPtr.Zero;
                }
            }

            /// <summary>
            /// Returns null when the export is missing, otherwise wraps the pointer in the
            /// requested delegate type. The delegate's signature and calling convention must match
            /// the native export, because the marshaller cannot check them.
            /// </summary>
            public T GetDelegate<T>(string name) where T : class
            {
                var ptr = GetProcAddress(name);
                if (ptr == IntPtr.Zero)
                {
                    return null;
                }

                return Marshal.GetDelegateForFunctionPointer(ptr, typeof(T)) as T;
            }

            /// <summary>
            /// Not guarded against being called twice; each using block disposes its handle exactly
            /// once.
            /// </summary>
            public void Dispose()
            {
                if (_handle != IntPtr.Zero)
                {
                    FreeLibrary(_handle);
                }
            }
        }

        /// <summary>
        /// Holds trimmed registry strings, each empty rather than null when unreadable;
        /// BaseBoardProduct is stored without its MS- prefix.
        /// </summary>
        private sealed class MsiSystemIdentifiers
        {
            public string Manufacturer { get; set; }
            public string SystemProductName { get; set; }
            public string BaseBoardProduct { get; set; }
        }

        /// <summary>
        /// Pack = 1 removes padding, so the struct is 15 bytes: one-byte bools at offsets 0, 9 and
        /// 14 and four-byte uints at 1, 5 and 10. The I1 attributes keep each bool at one byte
        /// rather than the four-byte default.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct WhisperModeNativeData
        {
            [MarshalAs(UnmanagedType.I1)]
            public bool WM2splenable;
            public uint WM2splLimit;
            public uint WM2MiniFPS;
            [MarshalAs(UnmanagedType.I1)]
            public bool WM2jppEnable;
            public uint WM2jppLimit;
            [MarshalAs(UnmanagedType.I1)]
            public bool splEnablePlatform;
        }

        /// <summary>
        /// The getter delegate is declared Cdecl while the two setter delegates below use Winapi;
        /// each must match the export it binds.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool GetWhisperModeStatusDelegate(ref WhisperModeNativeData wm2Info);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool SetWhisperModeStatusDelegate(bool onoff, int mode, int fps);

        /// <summary>
        /// Used for both SetGPUOC and SetMemoryOC, which share one int-in, bool-out signature.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool SetGpuOcDelegate(int delta);
    }
}
