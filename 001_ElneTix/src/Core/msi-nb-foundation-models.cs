/*
 * Plain mutable state holders that describe a machine's capability report and the outcome of apply
 * and runtime-read operations, with no logic beyond two static factories. One root capabilities
 * object aggregates the rest by reference: a list of file states, fan-map and mode-list states, a
 * data-command state, a variable-data state and two instances of the same runtime-library state.
 * Every property is a public auto-property with no validation, so references and lists start as
 * null, and numbers and flags start at zero or false until a producer assigns them.
 */
using System;
using System.Collections.Generic;

namespace ElneTix.Core
{
    /// <summary>
    /// Any nested object or list here may be null if its producer never set it, so readers must
    /// null-check before drilling into fan, whisper, dataCommands, msiDcVarData, gInf or gInf2.
    /// </summary>
    public sealed class MsiNbFoundationCapabilities
    {
        public bool defaultEnabled { get; set; }
        public bool installed { get; set; }
        public String runtimePath { get; set; }
        public String origin { get; set; }
        public String manufacturer { get; set; }
        public String model { get; set; }
        public String baseBoardProduct { get; set; }
        public String message { get; set; }
        /// <summary>
        /// Not initialized here, so calling Add on a fresh instance throws NullReferenceException
        /// until a list is assigned.
        /// </summary>
        public List<String> officialReferences { get; set; }
        public List<MsiNbFoundationFileState> files { get; set; }
        public MsiFanMapState fan { get; set; }
        public MsiWhisperModeListState whisper { get; set; }
        public MsiNbFoundationDataCommandState dataCommands { get; set; }
        public MsiDcVarDataState msiDcVarData { get; set; }
        /// <summary>
        /// gInf and gInf2 share one type, so each carries its own name, path and export list to
        /// tell them apart.
        /// </summary>
        public MsiGInfRuntimeState gInf { get; set; }
        public MsiGInfRuntimeState gInf2 { get; set; }
    }

    /// <summary>
    /// exists and size are independent properties; nothing here forces size to zero when exists is
    /// false.
    /// </summary>
    public sealed class MsiNbFoundationFileState
    {
        public String name { get; set; }
        public String path { get; set; }
        public Boolean exists { get; set; }
        public Int64 size { get; set; }
        public String version { get; set; }
    }

    public sealed class MsiFanMapState
    {
        public String source { get; set; }
        public String message { get; set; }
        public Boolean available { get; set; }
        public Int32 entryCount { get; set; }
        public Boolean matched { get; set; }
        public String matchedModel { get; set; }
        /// <summary>
        /// Nullable, so null means no hint was set, which is distinct from a hint of 0.
        /// </summary>
        public Int32? thirdFourthFanHint { get; set; }
    }

    /// <summary>
    /// Pairs a model string with a non-nullable integer hint; unlike thirdFourthFanHint, it cannot
    /// express the absence of a value.
    /// </summary>
    public sealed class MsiFanMapEntry
    {
        public String model { get; set; }
        public Int32 fanHint { get; set; }
    }

    public sealed class MsiWhisperModeListState
    {
        public String source { get; set; }
        public String message { get; set; }
        public Boolean available { get; set; }
        public Int32 entryCount { get; set; }
        public Boolean whisperModeListed { get; set; }
        public String matchedEntry { get; set; }
    }

    /// <summary>
    /// Each group follows one shape: an availability flag, a raw string, and one or more booleans
    /// or an integer. A flag left unset reads false and cannot be told apart from an explicit
    /// false, so check the matching availability flag first.
    /// </summary>
    public sealed class MsiNbFoundationDataCommandState
    {
        public String message { get; set; }
        public Boolean usbPowerShareAvailable { get; set; }
        public String usbPowerShareRaw { get; set; }
        public Boolean usbPowerShareSupported { get; set; }
        public Boolean usbPowerShareEnabled { get; set; }
        public Boolean winFnAvailable { get; set; }
        public String winFnRaw { get; set; }
        public Boolean winFnEcBit { get; set; }
        public Boolean fnLockAvailable { get; set; }
        public String fnLockRaw { get; set; }
        public Boolean scmInstallBit { get; set; }
        public Boolean fnLockBit { get; set; }
        public Boolean monitorOffModernStandbyBit { get; set; }
        public Boolean berserkBlockedBit { get; set; }
        public Boolean berserkFlagsAvailable { get; set; }
        public String berserkFlagsRaw { get; set; }
        public Boolean berserkFlag0 { get; set; }
        public Boolean berserkFlag2 { get; set; }
        public Boolean berserkModeAvailable { get; set; }
        public String berserkModeRaw { get; set; }
        public Int32 berserkModeValue { get; set; }
        public Boolean apexBerserkToastCondition { get; set; }
    }

    /// <summary>
    /// Holds raw values (rawPreview, rawWinFnByte, gpuRawByte) and flags side by side; length
    /// defaults to 0 and rawPreview to null when nothing was assigned.
    /// </summary>
    public sealed class MsiDcVarDataState
    {
        public String name { get; set; }
        public String guid { get; set; }
        public String message { get; set; }
        public Boolean available { get; set; }
        public Int32 length { get; set; }
        public String rawPreview { get; set; }
        public Int32 rawWinFnByte { get; set; }
        public Boolean winFnSwap { get; set; }
        public Boolean initialized { get; set; }
        public Boolean qc3Supported { get; set; }
        public Boolean uefiUsbPowerShareEnabled { get; set; }
        public Boolean usbPowerShareSupported { get; set; }
        public Boolean usbPowerShareEnabled { get; set; }
        public Boolean tileSupported { get; set; }
        public Boolean tileEnabled { get; set; }
        public Int32 gpuRawByte { get; set; }
        public Int32 gpuSwitchRequestedMode { get; set; }
        public Int32 gpuSwitchCurrentStatus { get; set; }
        public Boolean gpuSwitchSupported { get; set; }
        public Boolean umaSwitchSupported { get; set; }
        public Boolean discreteSwitchSupported { get; set; }
        public Boolean powerSurgeLevelSupported { get; set; }
        public Boolean batteryBoostSupported { get; set; }
        public Boolean dgpuStatus { get; set; }
        public Boolean dgpuSwitchRequested { get; set; }
    }

    /// <summary>
    /// Every writable or readable flag defaults to false, so an instance that was never filled
    /// reports no capability without extra handling; exports starts null.
    /// </summary>
    public sealed class MsiGInfRuntimeState
    {
        public String name { get; set; }
        public String path { get; set; }
        public String message { get; set; }
        public Boolean defaultEnabled { get; set; }
        public Boolean loaded { get; set; }
        public Boolean available { get; set; }
        public List<MsiGInfExportState> exports { get; set; }
        public Boolean gpuOcWritable { get; set; }
        public Boolean memoryOcWritable { get; set; }
        public Boolean profileWritable { get; set; }
        public Boolean powerManagementWritable { get; set; }
        public Boolean vSyncWritable { get; set; }
        public Boolean whisperModeStatusReadable { get; set; }
        public Boolean whisperModeStatusWritable { get; set; }
    }

    public sealed class MsiGInfExportState
    {
        public String name { get; set; }
        public Boolean available { get; set; }
    }

    /// <summary>
    /// success defaults to false, so a result built with an object initializer that omits it also
    /// reports failure.
    /// </summary>
    public sealed class MsiNbFoundationApplyResult
    {
        public Boolean success { get; set; }
        public String message { get; set; }

        /// <summary>
        /// Returns a new instance with success false and the given message, stored exactly as
        /// passed, including null.
        /// </summary>
        public static MsiNbFoundationApplyResult Fail(String message)
        {
            return new MsiNbFoundationApplyResult { success = false, message = message };
        }
    }

    public sealed class MsiNbFoundationWhisperRuntime
    {
        public Boolean available { get; set; }
        public String message { get; set; }
        public Boolean splEnabled { get; set; }
        public UInt32 splLimit { get; set; }
        public UInt32 miniFps { get; set; }
        public Boolean jppEnabled { get; set; }
        public UInt32 jppLimit { get; set; }
        public Boolean platformEnabled { get; set; }

        /// <summary>
        /// Only available and message are set, and the limits and flags keep their defaults:
        /// Unavailable("x") yields available false with splLimit, miniFps and jppLimit at 0 and
        /// every enabled flag false.
        /// </summary>
        public static MsiNbFoundationWhisperRuntime Unavailable(String message)
        {
            return new MsiNbFoundationWhisperRuntime { available = false, message = message };
        }
    }
}
