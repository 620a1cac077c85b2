/*
 * Finds the NVIDIA GPUs and reads their capabilities through NvAPI. It also keeps the byte layouts
 * of several driver buffers as constants. The nested NvapiClient loads the NvAPI DLL, resolves
 * every entry point by numeric ID through nvapi_QueryInterface, initializes the library and lists
 * the physical GPU handles. Each static TryGet…Capability method builds a short-lived client,
 * picks a GPU by index, reads the driver, and disposes the client before it returns. The order is
 * TryCreate, then TryGetGpu, then the reads or writes, then Dispose. Native calls get byte buffers
 * pinned by InvokePinned and are read and written through bounds-checked helpers. A catalog lists
 * each private entry with its ID, category and whether it reads or writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using ElneTix.Services;

namespace ElneTix.Core
{
    public sealed partial class GpuOverclockController
    {
        /// <summary>
        /// Afterburner-style VF table layout: 127 raw points on a 6.25 mV grid from 450 mV. The
        /// offset table records are 36 bytes apart; the context block copied from the info reply
        /// is 0x20 bytes.
        /// </summary>
        private const int AfterburnerVfCurvePointCount = 127;
        private const int AfterburnerVfCurveContextSize = 0x20;
        private const int AfterburnerVfCurveRecordOffset = 0x48;
        private const int AfterburnerVfCurveRangeBufferSize = 0x0C;
        private const int AfterburnerVfCurveInfoBufferSize = 0x182C;
        private const int AfterburnerVfCurveAdjustedBufferSize = 0x1C28;
        private const int AfterburnerVfCurveBufferSize = 0x2420;
        /// <summary>
        /// The visible voltage window is narrower than the raw grid. For example, 700 mV falls on
        /// raw point 40, since (700 − 450) / 6.25 = 40, and the grid's last point, index 126, sits
        /// at 450 + 126 × 6.25 = 1237.5 mV.
        /// </summary>
        private const int AfterburnerVfVisibleMinVoltageMv = 700;
        private const int AfterburnerVfVisibleMaxVoltageMv = 1250;
        private const double AfterburnerVfRawMinVoltageMv = 450.0;
        private const double AfterburnerVfVoltageStepMv = 6.25;

        /// <summary>
        /// GPUMON policy buffer (query 0x67F31384, header 0x000F4BF4): the policy index byte, the
        /// D-Notifier level and its 12-byte limit table, then the watt policies.
        /// </summary>
        private const int GpuMonTgpWattPolicyBufferSize = 0x4BF4;
        /// <summary>
        /// Same size as the TGP buffer because both layouts are read from the one GPUMON policy
        /// buffer described above.
        /// </summary>
        private const int GpuMonDNotifierPolicyBufferSize = 0x4BF4;
        private const int GpuMonTgpWattPolicyIndexOffset = 0x10;
        private const int GpuMonDNotifierCurrentOffset = 0x14;
        private const int GpuMonDNotifierLimitTableOffset = 0x18;
        /// <summary>
        /// Watt policy i keeps its min, current and max values at these offsets plus i × 0x48. For
        /// example, policy 1 has its current value at 0x5C + 0x48 = 0xA4.
        /// </summary>
        private const int GpuMonTgpWattPolicyMinOffset = 0x58;
        private const int GpuMonTgpWattPolicyCurrentOffset = 0x5C;
        private const int GpuMonTgpWattPolicyMaxOffset = 0x60;
        private const int GpuMonTgpWattPolicyStride = 0x48;

        /// <summary>
        /// GPUMON watt control buffer (372912 bytes): policy mask after the size word, then one
        /// entry per policy.
        /// </summary>
        private const int GpuMonTgpWattControlMaskOffset = 4;
        /// <summary>
        /// Entry i's value sits at 0x18 + i × 0x2E88. For example, policy 2 is at 0x18 + 0x5D10 =
        /// 0x5D28, and its bit in the mask word at byte 4 is 1 &lt;&lt; 2.
        /// </summary>
        private const int GpuMonTgpWattControlValueOffset = 0x18;
        private const int GpuMonTgpWattControlStride = 0x2E88;

        private sealed partial class NvapiClient : IDisposable
        {
            /// <summary>
            /// Public NvAPI function IDs passed to nvapi_QueryInterface, which returns the function
            /// pointer or zero.
            /// </summary>
            private const uint NvapiInitializeId = 0x0150E828;
            private const uint NvapiUnloadId = 0xD22BDD7E;
            private const uint NvapiEnumPhysicalGpusId = 0xE5AC921F;
            private const uint NvapiGetPstates20Id = 0x6FF81213;
            private const uint NvapiSetPstates20Id = 0x0F4DAE6B;

            // Private nvapi_QueryInterface IDs. An ID the program does not record is 0, which
            // GetNvapiDelegate never resolves, so that feature reports its entry as missing.
            private const uint NvapiPrivateAllClocksId = 0xDCB616C3;
            private const uint NvapiPrivateCurrentPstateId = 0x927DA4F6;
            private const uint NvapiPrivateDynamicPstatesId = 0x60DED2ED;
            private const uint NvapiPrivatePcieInfoId = 0xE3795199;
            private const uint NvapiPrivatePerfPolicyInfoId = 0x409D9841;
            private const uint NvapiPrivatePerfPolicyStatusId = 0x3D358A0C;
            private const uint NvapiPrivatePowerMonitorInfoId = 0xA4DFD3F2;
            private const uint NvapiPrivatePowerMonitorStatusId = 0xEDCF624E;
            private const uint NvapiPrivateTargetTempInfoId = 0x0D258BB5;
            private const uint NvapiPrivateTargetTempStatusId = 0xE9C425A1;
            private const uint NvapiPrivateVoltageRailStatusId = 0x465F9BCF;
            private const uint NvapiPrivateVfCurveInfoId = 0x507B4B59;
            private const uint NvapiPrivateVfCurveAdjustedReadId = 0x21537AD4;
            private const uint NvapiPrivateVfCurveReadId = 0x23F1B133;
            private const uint NvapiPrivateVfCurveWriteId = 0x0733E009;
            private const uint NvapiPrivateVfCurveRangeId = 0x64B43A6A;
            /// <summary>
            /// From here down each ID is 0, so Interface() tags the catalog entry with the "ID not
            /// recorded" note, and any capability method that looks one up gets a null delegate.
            /// </summary>
            private const uint NvapiPrivateVoltageRailInfoId = 0;
            private const uint NvapiPrivateThermalChannelInfoId = 0;
            private const uint NvapiPrivateThermalChannelStatusId = 0;
            private const uint NvapiPrivateTargetTempReadId = 0;
            private const uint NvapiPrivateTargetTempSetId = 0;
            private const uint NvapiPrivateGpcSlowdownId = 0;
            private const uint NvapiPrivateGpuClockLimitId = 0;
            private const uint NvapiPrivateGpuPstateLimitId = 0;
            private const uint NvapiPrivateRatedTdpControlId = 0;
            private const uint NvapiPrivateTgpWattControlInfoId = 0;
            private const uint NvapiPrivateTgpWattControlSetId = 0;
            private const uint NvapiPrivateQboostControllerInfoId = 0;
            private const uint NvapiPrivateQboostTgpSetId = 0;
            private const uint NvapiPrivateDynamicBoostPollId = 0;
            private const uint NvapiPrivateDynamicBoostSetId = 0;
            private const uint NvapiPrivateDNotifierSetId = 0;
            private const uint NvapiPrivateRtd3CoprocId = 0;
            private const uint NvapiPrivateDcPowerTableId = 0;

            /// <summary>
            /// Set once from TryCreate; it decides whether Fail writes its reason to the log.
            /// </summary>
            private readonly bool _enableLog;
            /// <summary>
            /// Handle from LoadLibrary. Zero means not loaded or already disposed, and Dispose uses
            /// it as its guard so a second call does nothing.
            /// </summary>
            private IntPtr _module;
            /// <summary>
            /// Every other entry point is resolved through this delegate, so it must be set before
            /// any GetNvapiDelegate call on this client; Dispose clears it.
            /// </summary>
            private NvapiQueryInterfaceDelegate _queryInterface;
            /// <summary>
            /// Either P-State delegate may stay null on drivers that do not expose it;
            /// TryReadPstates checks for that before calling.
            /// </summary>
            private NvapiGpuGetPstates20Delegate _getPstates20;
            private NvapiGpuSetPstates20Delegate _setPstates20;
            /// <summary>
            /// Stays empty when enumeration fails or finds nothing, which makes TryGetGpu report
            /// that no GPU was detected instead of failing on the index.
            /// </summary>
            private IntPtr[] _gpus = new IntPtr[0];

            /// <summary>
            /// Private so that instances come only from TryCreate, which either returns a client
            /// with NvAPI initialized or returns null.
            /// </summary>
            private NvapiClient(bool enableLog)
            {
                _enableLog = enableLog;
            }

            /// <summary>
            /// Loads the driver's nvapi64.dll, initializes NvAPI and lists the physical GPUs.
            /// Returns null with the reason when any step fails; with enableLog the reason is also
            /// written to the log.
            /// </summary>
            public static NvapiClient TryCreate(out string message, bool enableLog = false)
            {
                // Created before the try so that every failure path can call Fail, which disposes
                // whatever part of the module was already loaded.
                var client = new NvapiClient(enableLog);
                try
                {
                    // The NvAPI DLL name depends on process bitness: a 64-bit process can only
                    // load the 64-bit library.
                    string dllName = Environment.Is64BitProcess ? "nvapi64.dll" : "nvapi.dll";
                    client._module = LoadLibrary(dllName);
                    if (client._module == IntPtr.Zero)
                    {
                        // GetLastWin32Error is meaningful here because LoadLibrary is imported
                        // with SetLastError = true.
                        return client.Fail("未找到 " + dllName + "（需要 NVIDIA 驱动），Win32Error=" + Marshal.GetLastWin32Error(), out message);
                    }

                    IntPtr queryInterface = GetProcAddress(client._module, "nvapi_QueryInterface");
                    if (queryInterface == IntPtr.Zero)
                    {
                        return client.Fail(dllName + " 未导出 nvapi_QueryInterface。", out message);
                    }

                    client._queryInterface = (NvapiQueryInterfaceDelegate)Marshal.GetDelegateForFunctionPointer(queryInterface, typeof(NvapiQueryInterfaceDelegate));
                    var initialize = GetNvapiDelegate<NvapiInitializeDelegate>(client._queryInterface, NvapiInitializeId);
                    // A missing Initialize entry is reported as -3, which NvapiStatusMessage names
                    // NVAPI_NO_IMPLEMENTATION, so both failures use the same message path.
                    int status = initialize == null ? -3 : initialize();
                    if (status != 0)
                    {
                        return client.Fail("NvAPI_Initialize 失败：" + NvapiStatusMessage(status), out message);
                    }

                    // Enumeration failure is not fatal: the client is still returned, with an
                    // empty GPU list.
                    var enumGpus = GetNvapiDelegate<NvapiEnumPhysicalGpusDelegate>(client._queryInterface, NvapiEnumPhysicalGpusId);
                    if (enumGpus != null)
                    {
                        var handles = new IntPtr[NvapiMaxPhysicalGpus];
                        if (enumGpus(handles, out int count) == 0)
                        {
                            // The driver's count is clamped to 0..NvapiMaxPhysicalGpus before
                            // slicing. For example, 2 keeps the first two handles, and a negative
                            // count keeps none.
                            client._gpus = handles.Take(Math.Max(0, Math.Min(count, NvapiMaxPhysicalGpus))).ToArray();
                        }
                    }

                    // Resolved after initialization; a null result is allowed and is checked at
                    // the point of use.
                    client._getPstates20 = GetNvapiDelegate<NvapiGpuGetPstates20Delegate>(client._queryInterface, NvapiGetPstates20Id);
                    client._setPstates20 = GetNvapiDelegate<NvapiGpuSetPstates20Delegate>(client._queryInterface, NvapiSetPstates20Id);
                    message = "ok";
                    return client;
                }
                catch (Exception ex)
                {
                    // Exceptions from marshaling or the native calls also go through Fail, so the
                    // module is still unloaded.
                    return client.Fail("NVAPI 不可用：" + ex.Message, out message);
                }
            }

            /// <summary>
            /// Reports an empty GPU list separately from a bad index so the caller's message tells
            /// which case happened.
            /// </summary>
            public bool TryGetGpu(int index, out IntPtr gpu, out string message)
            {
                gpu = IntPtr.Zero;
                if (_gpus.Length == 0)
                {
                    message = "NVAPI 未检测到 NVIDIA 物理 GPU。";
                    return false;
                }

                if (index < 0 || index >= _gpus.Length)
                {
                    message = "NVAPI 没有索引为 " + index.ToString(CultureInfo.InvariantCulture) + " 的 NVIDIA GPU。";
                    return false;
                }

                gpu = _gpus[index];
                message = "ok";
                return true;
            }

            public void Dispose()
            {
                if (_module == IntPtr.Zero)
                {
                    return;
                }

                try
                {
                    // Unload has the same shape as Initialize (no arguments, int status), so it is
                    // resolved through that delegate type. It is skipped when the driver does not
                    // return it.
                    GetNvapiDelegate<NvapiInitializeDelegate>(_queryInterface, NvapiUnloadId)?.Invoke();
                    FreeLibrary(_module);
                }
                catch (Exception ex)
                {
                    // An unload failure is only logged. The fields below are still cleared, so the
                    // client counts as disposed either way.
                    Logger.LogWarning(ex, "Failed to unload NVAPI");
                }

                _module = IntPtr.Zero;
                _queryInterface = null;
            }

            /// <summary>
            /// Returns null so callers can write "return client.Fail(...)". It disposes first, so
            /// no failed client keeps the DLL loaded.
            /// </summary>
            private NvapiClient Fail(string reason, out string message)
            {
                message = reason;
                if (_enableLog)
                {
                    Logger.LogInfo("NVAPI: " + reason);
                }

                Dispose();
                return null;
            }

            /// <summary>
            /// Null for an ID of 0, an ID the driver does not know, or no query entry.
            /// </summary>
            private static T GetNvapiDelegate<T>(NvapiQueryInterfaceDelegate queryInterface, uint id) where T : class
            {
                // An ID of 0 is never sent to the driver. This is how unrecorded entries come back
                // as missing without a native call.
                if (queryInterface == null || id == 0)
                {
                    return null;
                }

                IntPtr pointer = queryInterface(id);
                // A zero pointer means the driver does not know the ID. Otherwise the pointer is
                // wrapped in a delegate of the requested type.
                return pointer == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(pointer, typeof(T)) as T;
            }

            /// <summary>
            /// Opens its own client and disposes it before returning. available becomes true only
            /// after a P-State read succeeds, even when no offset turns out to be writable.
            /// </summary>
            public static NvapiOffsetCapability TryGetOffsetCapability(int index)
            {
                var capability = new NvapiOffsetCapability { message = "尚未读取 NVAPI P-State 2.0 偏移能力。" };
                try
                {
                    // A using block accepts a null client and then skips Dispose, so the null
                    // check below can run inside the block.
                    using (var client = TryCreate(out string message, false))
                    {
                        // When TryCreate fails, message already holds its reason; otherwise
                        // TryGetGpu replaces it with its own reason.
                        if (client == null || !client.TryGetGpu(index, out IntPtr gpu, out message))
                        {
                            capability.message = message;
                            return capability;
                        }

                        if (!client.TryReadPstates(gpu, out NvapiPstates20Info info, out message))
                        {
                            capability.message = message;
                            return capability;
                        }

                        UpdateCapabilityFromPstates(info, capability);
                        capability.available = true;
                        capability.message = capability.anySupported
                            ? "已检测到 NVAPI P-State 2.0 偏移写入能力。"
                            : "当前 GPU 未开放 NVAPI P-State 2.0 可写偏移项。";
                        return capability;
                    }
                }
                catch (Exception ex)
                {
                    capability.message = "NVAPI 偏移能力检测失败：" + ex.Message;
                    return capability;
                }
            }

            /// <summary>
            /// The out argument of TryReadTgpWattCapability replaces the whole capability object,
            /// including its message. That is why its bool result is not checked here.
            /// </summary>
            public static NvapiTgpWattCapability TryGetTgpWattCapability(int index)
            {
                var capability = new NvapiTgpWattCapability { message = "尚未检测到 GPUMON GPU TGP(W) watt policy。" };
                try
                {
                    using (var client = TryCreate(out string message, false))
                    {
                        if (client == null || !client.TryGetGpu(index, out IntPtr gpu, out message))
                        {
                            capability.message = message;
                            return capability;
                        }

                        client.TryReadTgpWattCapability(gpu, out capability, out message);
                        return capability;
                    }
                }
                catch (Exception ex)
                {
                    capability.message = "GPU TGP(W) 检测失败：" + ex.Message;
                    return capability;
                }
            }

            public static NvapiTargetTemperatureCapability TryGetTargetTemperatureCapability(int index, GpuTelemetry telemetry)
            {
                // min and max are fixed constants. current starts from telemetry, or from the
                // default when telemetry or its value is null, so a failed read still returns a
                // value the caller can show.
                var capability = new NvapiTargetTemperatureCapability
                {
                    min = GpuMonTargetTemperatureMinCelsius,
                    max = GpuMonTargetTemperatureMaxCelsius,
                    current = telemetry?.targetTemperature ?? GpuMonTargetTemperatureDefaultCelsius,
                    message = "尚未读取 GPUMON Target Temp。"
                };
                try
                {
                    using (var client = TryCreate(out string message, false))
                    {
                        if (client == null || !client.TryGetGpu(index, out IntPtr gpu, out message))
                        {
                            capability.message = message;
                            return capability;
                        }

                        // With the read ID at 0, this lookup returns null and the method stops at
                        // the check below with available still false.
                        var queryControl = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(client._queryInterface, NvapiPrivateTargetTempReadId);
                        var setControl = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(client._queryInterface, NvapiPrivateTargetTempSetId);
                        if (queryControl == null)
                        {
                            capability.message = "目标温度：当前驱动未开放 GPUMON Target Temp 私有读取入口。";
                            return capability;
                        }

                        if (!client.TryReadTargetTemperatureControlPolicy(gpu, queryControl, out _, out double? current, out _, out message))
                        {
                            capability.message = message;
                            return capability;
                        }

                        capability.available = true;
                        capability.writable = setControl != null;
                        // A successful read always gives a value, but the null fallback keeps the
                        // telemetry-based starting value.
                        capability.current = current ?? capability.current;
                        capability.message = capability.writable
                            ? "已读取 GPUMON Target Temp，可写入。"
                            : "已读取 GPUMON Target Temp，但当前驱动未开放写入入口。";
                        return capability;
                    }
                }
                catch (Exception ex)
                {
                    capability.message = "目标温度检测失败：" + ex.Message;
                    return capability;
                }
            }

            public static NvapiPStateCapability TryGetPStateCapability(int index, GpuTelemetry telemetry)
            {
                // currentValue -1 matches the "默认" level's index built by BuildNvapiPStateLevels.
                var capability = new NvapiPStateCapability { currentValue = -1, message = "尚未读取 GPUMON P-State Level。" };
                try
                {
                    using (var client = TryCreate(out string message, false))
                    {
                        if (client == null || !client.TryGetGpu(index, out IntPtr gpu, out message))
                        {
                            capability.message = message;
                            return capability;
                        }

                        var pstateLimit = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(client._queryInterface, NvapiPrivateGpuPstateLimitId);
                        capability.levels = client.BuildNvapiPStateLevels(gpu);
                        // The level list always starts with two fixed entries, so a count above 2
                        // means at least one P-State clock was read. A resolved limit entry alone
                        // is also enough to count as available.
                        capability.available = capability.levels.Count > 2 || pstateLimit != null;
                        capability.writable = pstateLimit != null;
                        capability.message = capability.writable
                            ? "已读取 " + (capability.levels.Count - 2).ToString(CultureInfo.InvariantCulture) + " 个 P-State Level，当前 " + (telemetry?.pState ?? "未知") + "。"
                            : "当前驱动未开放 GPUMON Set P-State 写入入口。";
                        return capability;
                    }
                }
                catch (Exception ex)
                {
                    capability.message = "P-State 检测失败：" + ex.Message;
                    return capability;
                }
            }

            private bool TryReadPstates(IntPtr gpu, out NvapiPstates20Info info, out string message)
            {
                // info is built before the null check so the out value is always a valid,
                // correctly versioned structure, even on failure.
                info = CreatePstatesInfo(2);
                if (_getPstates20 == null)
                {
                    message = "当前驱动未暴露 NVAPI P-State 2.0 读取接口。";
                    return false;
                }

                // The driver fills info in place. Status 0 is success; any other status becomes
                // the reason text.
                int status = _getPstates20(gpu, ref info);
                message = status == 0 ? "ok" : "P-State 2.0 读取失败：" + NvapiStatusMessage(status);
                return status == 0;
            }

            /// <summary>
            /// The graphics clock span of the P-States: a single clock gives one frequency, a range
            /// clock its bounds. Falls back to the SMI clock table, then to the live clock.
            /// </summary>
            private bool TryGetGraphicsClockRange(IntPtr gpu, SmiCapabilities smi, GpuTelemetry telemetry, out int minClockMhz, out int maxClockMhz)
            {
                var frequencies = new List<int>();
                if (TryReadPstates(gpu, out NvapiPstates20Info info, out _))
                {
                    foreach (var clock in EnumerateGraphicsClocks(info).Select(item => item.Value))
                    {
                        // A range clock (typeId 1) adds both bounds, data0 and data1, and other
                        // clock types add only data0. Each value is in kHz and is converted by
                        // KHzToMHz.
                        frequencies.Add(KHzToMHz((int)clock.data0));
                        if (clock.typeId == 1)
                        {
                            frequencies.Add(KHzToMHz((int)clock.data1));
                        }
                    }
                }

                // Non-positive values are dropped before the fallbacks are tried, so a P-State
                // table holding only zeros still moves on to the SMI clocks.
                frequencies = frequencies.Where(value => value > 0).ToList();
                if (frequencies.Count == 0 && smi != null)
                {
                    frequencies.AddRange(smi.graphicsClocks.Where(value => value > 0));
                }

                // A null telemetry object or null coreClock makes the lifted comparison false, so
                // this last fallback is skipped.
                if (frequencies.Count == 0 && telemetry?.coreClock > 0)
                {
                    frequencies.Add((int)Math.Round(telemetry.coreClock.Value));
                }

                minClockMhz = frequencies.Count > 0 ? frequencies.Min() : 0;
                maxClockMhz = frequencies.Count > 0 ? frequencies.Max() : 0;
                // After filtering, every value is positive, so a true result also means
                // minClockMhz is above zero.
                return maxClockMhz > 0;
            }

            private static IEnumerable<KeyValuePair<uint, NvapiPstate20ClockEntry>> EnumerateGraphicsClocks(NvapiPstates20Info info)
            {
                // The driver's counts are unsigned and may exceed the fixed array sizes, so both
                // are clamped to the array lengths before indexing. The loops go P-State by
                // P-State, then clock by clock.
                int numPstates = (int)Math.Min((uint)NvapiMaxPstates, info.numPstates);
                int numClocks = (int)Math.Min((uint)NvapiMaxClocks, info.numClocks);
                for (int i = 0; i < numPstates; i++)
                {
                    for (int j = 0; j < numClocks; j++)
                    {
                        var clock = info.pstates[i].clocks[j];
                        if (clock.domainId == NvapiClockGraphics)
                        {
                            // Each graphics clock is yielded with its P-State ID as the key;
                            // clocks of other domains are skipped.
                            yield return new KeyValuePair<uint, NvapiPstate20ClockEntry>(info.pstates[i].pstateId, clock);
                        }
                    }
                }
            }

            /// <summary>
            /// "默认" (-1) and "P0.TDP" (0, through the rated-TDP entry) first, then one level per
            /// P-State at its top graphics clock.
            /// </summary>
            private List<NvapiPStateLevel> BuildNvapiPStateLevels(IntPtr gpu)
            {
                var levels = new List<NvapiPStateLevel>
                {
                    new NvapiPStateLevel { index = -1, pState = -1, label = "默认" },
                    new NvapiPStateLevel { index = 0, pState = 0, label = "P0.TDP", ratedTdp = true }
                };
                // If the P-State read fails, only the two fixed levels are returned.
                if (!TryReadPstates(gpu, out NvapiPstates20Info info, out _))
                {
                    return levels;
                }

                foreach (var entry in EnumerateGraphicsClocks(info))
                {
                    // A range clock is listed at its upper bound (data1) and a single clock at its
                    // only value (data0).
                    int frequencyMhz = KHzToMHz((int)(entry.Value.typeId == 1 ? entry.Value.data1 : entry.Value.data0));
                    levels.Add(new NvapiPStateLevel
                    {
                        index = levels.Count - 1,
                        pState = (int)entry.Key,
                        frequencyMhz = frequencyMhz,
                        label = "P" + entry.Key.ToString(CultureInfo.InvariantCulture) + " · " + frequencyMhz.ToString(CultureInfo.InvariantCulture) + " MHz"
                    });
                }

                return levels;
            }

            /// <summary>
            /// Expects a non-null pstateLimit. ratedTdp may be null and then counts as success.
            /// Both writes are issued even if the first one fails, and the message reports the
            /// limit status first.
            /// </summary>
            private NvapiApplyResult ApplyPStateReset(IntPtr gpu, NvapiPrivateGpuBufferDelegate pstateLimit, NvapiPrivateGpuBufferDelegate ratedTdp)
            {
                int status = InvokePinned(BuildAfterburnerRuntimeLockClearBuffer(selector: 0), ptr => pstateLimit(gpu, ptr));
                int tdpStatus = ratedTdp == null ? 0 : InvokePinned(BuildRatedTdpBuffer(false), ptr => ratedTdp(gpu, ptr));
                bool ok = status == 0 && tdpStatus == 0;
                return new NvapiApplyResult
                {
                    available = true,
                    success = ok,
                    message = ok ? "P-State：已恢复默认。" : "P-State 恢复默认失败：" + NvapiStatusMessage(status != 0 ? status : tdpStatus)
                };
            }

            /// <summary>
            /// Expects a non-null ratedTdp; the caller is responsible for checking that the entry
            /// was resolved.
            /// </summary>
            private NvapiApplyResult ApplyRatedTdp(IntPtr gpu, NvapiPrivateGpuBufferDelegate ratedTdp)
            {
                int status = InvokePinned(BuildRatedTdpBuffer(true), ptr => ratedTdp(gpu, ptr));
                return new NvapiApplyResult
                {
                    available = true,
                    success = status == 0,
                    message = status == 0 ? "P-State：已锁定 P0.TDP。" : "P0.TDP 写入失败：" + NvapiStatusMessage(status)
                };
            }

            /// <summary>
            /// Writes a limit in the perf-limit layout the runtime lock uses: type 1 limits the
            /// frequency (kHz), type 2 the P-State itself. A rated-TDP lock is released first.
            /// </summary>
            private NvapiApplyResult ApplyPStateLimit(IntPtr gpu, NvapiPrivateGpuBufferDelegate pstateLimit, NvapiPrivateGpuBufferDelegate ratedTdp, int pState, int? frequencyMhz, string label)
            {
                if (ratedTdp != null)
                {
                    // The release status is ignored; only the limit write below decides the
                    // result.
                    InvokePinned(BuildRatedTdpBuffer(false), ptr => ratedTdp(gpu, ptr));
                }

                // Starts from the cleared lock layout, then writes the limit type at byte 0x10 and
                // the value at byte 28. For example, frequencyMhz 1500 writes type 1 and 1500000,
                // while a null frequency with pState 2 writes type 2 and 2.
                byte[] buffer = BuildAfterburnerRuntimeLockClearBuffer(selector: 0);
                WriteInt32(buffer, GpuMonTgpWattPolicyIndexOffset, frequencyMhz.HasValue ? 1 : 2);
                WriteInt32(buffer, 28, frequencyMhz.HasValue ? frequencyMhz.Value * 1000 : pState);
                int status = InvokePinned(buffer, ptr => pstateLimit(gpu, ptr));
                return new NvapiApplyResult
                {
                    available = true,
                    success = status == 0,
                    message = status == 0 ? "P-State：已锁定 " + label + "。" : "P-State " + label + " 写入失败：" + NvapiStatusMessage(status)
                };
            }

            private static byte[] BuildRatedTdpBuffer(bool enabled)
            {
                // Eight bytes: a fixed header word at byte 0, then the enable flag as 1 or 0 at
                // byte 4.
                var buffer = new byte[8];
                WriteUInt32(buffer, 0, 0x00010008);
                WriteInt32(buffer, 4, enabled ? 1 : 0);
                return buffer;
            }

            /// <summary>
            /// Control policies are 60 bytes apart from byte 8, the target (°C × 256) at 0x1C in
            /// each; the first policy with a target is the one written.
            /// </summary>
            private bool TryReadTargetTemperatureControlPolicy(IntPtr gpu, NvapiPrivateGpuBufferDelegate queryControl, out int policyIndex, out double? current, out byte[] buffer, out string message)
            {
                policyIndex = -1;
                current = null;
                // 288 bytes in all: 0x1C before the first target, four 60-byte policies, and 4
                // more bytes, with its version word built from that length.
                buffer = new byte[0x1C + 4 * 60 + 4];
                WriteUInt32(buffer, 0, MakeNvapiVersion(buffer.Length, 1));
                // request is the same array as buffer, so the driver's reply lands in the buffer
                // that is scanned below and handed back for a later write.
                byte[] request = buffer;
                int status = InvokePinned(request, ptr => queryControl(gpu, ptr));
                if (status != 0)
                {
                    message = "目标温度：读取 GPUMON Target Temp 失败：" + NvapiStatusMessage(status);
                    return false;
                }

                for (int i = 0; i < 4; i++)
                {
                    // The targets are read at 0x1C, 0x58, 0x94 and 0xD0. For example, a raw value
                    // of 21248 gives 21248 / 256 = 83.0 °C.
                    int raw = ReadInt32(buffer, 0x1C + i * 60);
                    // Zero or negative targets mark unused policies; the first positive one wins
                    // and its index is returned with the buffer.
                    if (raw > 0)
                    {
                        policyIndex = i;
                        current = Math.Round(raw / 256d, 1);
                        message = "ok";
                        return true;
                    }
                }

                message = "目标温度：GPUMON Target Temp 没有有效策略。";
                return false;
            }

            private static NvapiPstates20Info CreatePstatesInfo(int version)
            {
                var info = new NvapiPstates20Info
                {
                    pstates = new NvapiPstate20[NvapiMaxPstates],
                    ovVoltages = new NvapiPstate20BaseVoltageEntry[NvapiMaxBaseVoltages]
                };
                // Every nested fixed-size array is allocated at full length, so marshaling sends
                // the complete structure whose size the version word states.
                for (int i = 0; i < info.pstates.Length; i++)
                {
                    info.pstates[i].clocks = new NvapiPstate20ClockEntry[NvapiMaxClocks];
                    info.pstates[i].baseVoltages = new NvapiPstate20BaseVoltageEntry[NvapiMaxBaseVoltages];
                }

                // The version word packs the marshaled structure size with the version number; the
                // driver checks it against its own layout.
                info.version = MakeNvapiVersion(Marshal.SizeOf(typeof(NvapiPstates20Info)), version);
                return info;
            }

            private static string NvapiStatusMessage(int status)
            {
                // Known codes get their NvAPI names; any other code is shown as its raw number.
                switch (status)
                {
                    case 0: return "NVAPI_OK";
                    case -1: return "NVAPI_ERROR (-1)";
                    case -2: return "NVAPI_LIBRARY_NOT_FOUND (-2)";
                    case -3: return "NVAPI_NO_IMPLEMENTATION (-3)";
                    case -4: return "NVAPI_API_NOT_INITIALIZED (-4)";
                    case -5: return "NVAPI_INVALID_ARGUMENT (-5)";
                    case -6: return "NVAPI_NVIDIA_DEVICE_NOT_FOUND (-6)";
                    case -8: return "NVAPI_INVALID_HANDLE (-8)";
                    case -9: return "NVAPI_INCOMPATIBLE_STRUCT_VERSION (-9)";
                    case -104: return "NVAPI_NOT_SUPPORTED (-104)";
                    case -137: return "NVAPI_INVALID_USER_PRIVILEGE (-137)";
                    default: return "NvAPI status " + status.ToString(CultureInfo.InvariantCulture);
                }
            }

            private static int InvokePinned(byte[] buffer, Func<IntPtr, int> call)
            {
                // Pinning keeps the garbage collector from moving the array while native code
                // holds its address. The finally block frees the pin even if the call throws.
                var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    return call(handle.AddrOfPinnedObject());
                }
                finally
                {
                    handle.Free();
                }
            }

            private static int InvokePinned(byte[] first, byte[] second, Func<IntPtr, IntPtr, int> call)
            {
                // The two pins are nested, so both buffers stay fixed for the whole call and are
                // released in reverse order.
                return InvokePinned(first, firstPtr => InvokePinned(second, secondPtr => call(firstPtr, secondPtr)));
            }

            private static bool IsRangeAvailable(byte[] buffer, int offset, int length)
            {
                // True only when the whole span from offset to offset + length lies inside a
                // non-null buffer.
                return buffer != null && offset >= 0 && length >= 0 && offset + length <= buffer.Length;
            }

            // Reads past the end give 0 and writes past the end are dropped.
            private static int ReadInt32(byte[] buffer, int offset)
            {
                return IsRangeAvailable(buffer, offset, 4) ? BitConverter.ToInt32(buffer, offset) : 0;
            }

            private static uint ReadUInt32(byte[] buffer, int offset)
            {
                return IsRangeAvailable(buffer, offset, 4) ? BitConverter.ToUInt32(buffer, offset) : 0u;
            }

            private static int ReadByte(byte[] buffer, int offset)
            {
                // Returns the byte as 0..255, or 0 when the offset is outside the buffer.
                return IsRangeAvailable(buffer, offset, 1) ? buffer[offset] : 0;
            }

            private static void WriteInt32(byte[] buffer, int offset, int value)
            {
                if (IsRangeAvailable(buffer, offset, 4))
                {
                    // BitConverter uses the machine's byte order, which is little-endian on the
                    // Windows platforms this code loads NvAPI on.
                    Array.Copy(BitConverter.GetBytes(value), 0, buffer, offset, 4);
                }
            }

            private static void WriteUInt32(byte[] buffer, int offset, uint value)
            {
                // The unchecked cast keeps the bit pattern, so header words with the top bit set
                // are written unchanged.
                WriteInt32(buffer, offset, unchecked((int)value));
            }

            private static uint SafePolicyMask(int index)
            {
                // Indexes outside 0..31 give an empty mask. Without this check, C# would mask the
                // shift count, and 1u << 33 would silently become 2.
                return index >= 0 && index < 32 ? 1u << index : 0u;
            }

            private static string FormatDNotifierLevel(int level)
            {
                // Levels at or below the minimum are shown as unlimited; any other level shows as
                // "D" plus the number, for example 3 gives "D3".
                return level <= GpuMonDNotifierMinLevel ? "D1 Unlimited" : "D" + level.ToString(CultureInfo.InvariantCulture);
            }

            /// <summary>Raw levels 0..3 index the limit table; level = raw + 1, kept in 1..5.</summary>
            private static int NormalizeDNotifierLevel(int rawLevel)
            {
                // For example, raw 2 gives level 3, while raw values outside the range clamp to
                // the minimum or maximum level.
                return Math.Max(GpuMonDNotifierMinLevel, Math.Min(GpuMonDNotifierMaxLevel, rawLevel + 1));
            }

            private static string FormatRtd3State(int state)
            {
                switch (state)
                {
                    case 0: return "D0 (active)";
                    case 1: return "GC6";
                    case 2: return "GCOFF";
                    case 3: return "GC8";
                    // Unknown states are shown as two-digit hex, for example 5 gives "0x05".
                    default: return "0x" + state.ToString("X2", CultureInfo.InvariantCulture);
                }
            }

            private static bool HasPrivateInterface(List<GpuNvapiPrivateInterface> interfaces, string key)
            {
                // Matches keys exactly (ordinal) and counts only entries marked available. A null
                // list or null items give false.
                return interfaces != null && interfaces.Any(item => item != null && item.available && string.Equals(item.key, key, StringComparison.Ordinal));
            }

            private static GpuNvapiPrivateProbe PrivateProbeUnavailable(string key, string label, string detail)
            {
                // Used when an entry was never called. It is marked as not probed, with a pending
                // status.
                return new GpuNvapiPrivateProbe { key = key, label = label, probed = false, success = false, status = "pending", value = "未接入", source = "NVAPI 私有接口", detail = detail };
            }

            private static GpuNvapiPrivateProbe PrivateProbeStatus(string key, string label, int status, string detail)
            {
                // Used when the driver returned a non-zero status. The value shows that status as
                // text, and the status field is "warn".
                return new GpuNvapiPrivateProbe { key = key, label = label, probed = true, success = false, status = "warn", value = NvapiStatusMessage(status), source = "NVAPI 私有接口", detail = detail };
            }

            private static GpuNvapiPrivateProbe PrivateProbeOk(string key, string label, string value, string detail)
            {
                return new GpuNvapiPrivateProbe { key = key, label = label, probed = true, success = true, status = "ok", value = value, source = "NVAPI 私有接口", detail = detail };
            }

            private static GpuNvapiPrivateProbe PrivateProbeException(string key, string label, Exception ex)
            {
                // Used when a call threw. The exception message becomes the detail and the status
                // is "error".
                return new GpuNvapiPrivateProbe { key = key, label = label, probed = true, success = false, status = "error", value = "异常", source = "NVAPI 私有接口", detail = ex.Message };
            }

            /// <summary>
            /// Battery Boost data goes with Whisper Mode's WM2 platform; only its entry is listed.
            /// </summary>
            private static GpuNvapiPrivateProbe ProbeBb2BatteryData(List<GpuNvapiPrivateInterface> interfaces)
            {
                // Never probes any data; it only reports whether the whisperPoll entry it depends
                // on was resolved.
                return HasPrivateInterface(interfaces, "whisperPoll")
                    ? new GpuNvapiPrivateProbe { key = "bb2Battery", label = "Battery Boost 2", probed = false, success = false, status = "pending", value = "入口已解析", source = "NVAPI 私有接口", detail = "依赖 WM2 platform 入口，只展示入口状态。" }
                    : PrivateProbeUnavailable("bb2Battery", "Battery Boost 2", "Battery Boost 2 依赖的 WM2 入口未解析。");
            }

            private static List<NvapiPrivateInterfaceDefinition> BuildNvapiPrivateInterfaceCatalog()
            {
                // Each entry carries a key, label, category, optional feature group, query ID and
                // two flags. Read entries are readOnly and not write candidates; write entries are
                // the reverse. whisperPoll has an ID of 0, and dNotifierRead uses the GPUMON query
                // value from the policy buffer description.
                return new List<NvapiPrivateInterfaceDefinition>
                {
                    Interface("allClocks", "全部时钟频率", "telemetry", null, NvapiPrivateAllClocksId, true, false),
                    Interface("currentPstate", "当前 P-State", "telemetry", null, NvapiPrivateCurrentPstateId, true, false),
                    Interface("dynamicPstates", "动态 P-State 占用", "telemetry", null, NvapiPrivateDynamicPstatesId, true, false),
                    Interface("pcieInfo", "PCIe 链路", "telemetry", null, NvapiPrivatePcieInfoId, true, false),
                    Interface("perfPolicyInfo", "性能限制原因 info", "telemetry", null, NvapiPrivatePerfPolicyInfoId, true, false),
                    Interface("perfPolicyStatus", "性能限制原因 status", "telemetry", null, NvapiPrivatePerfPolicyStatusId, true, false),
                    Interface("powerMonitorInfo", "功耗监测 info", "telemetry", null, NvapiPrivatePowerMonitorInfoId, true, false),
                    Interface("powerMonitorStatus", "功耗监测 status", "telemetry", null, NvapiPrivatePowerMonitorStatusId, true, false),
                    Interface("voltageRailInfo", "电压轨 info", "telemetry", null, NvapiPrivateVoltageRailInfoId, true, false),
                    Interface("voltageRailStatus", "电压轨 status", "telemetry", null, NvapiPrivateVoltageRailStatusId, true, false),
                    Interface("thermalChannelInfo", "温度通道 info", "telemetry", null, NvapiPrivateThermalChannelInfoId, true, false),
                    Interface("thermalChannelStatus", "温度通道 status", "telemetry", null, NvapiPrivateThermalChannelStatusId, true, false),
                    Interface("gpcSlowdown", "GPC slowdown", "telemetry", null, NvapiPrivateGpcSlowdownId, true, false),
                    Interface("targetTempInfo", "Target Temp info", "thermal", null, NvapiPrivateTargetTempInfoId, true, false),
                    Interface("targetTempStatus", "Target Temp status", "thermal", null, NvapiPrivateTargetTempStatusId, true, false),
                    Interface("targetTempRead", "Target Temp control", "thermal", null, NvapiPrivateTargetTempReadId, true, false),
                    Interface("targetTempSet", "Target Temp 写入", "thermal", null, NvapiPrivateTargetTempSetId, false, true),
                    Interface("tgpWattControlInfo", "TGP watt control", "power", null, NvapiPrivateTgpWattControlInfoId, true, false),
                    Interface("tgpWattControlSet", "TGP watt 写入", "power", null, NvapiPrivateTgpWattControlSetId, false, true),
                    Interface("qboostControllerInfo", "QBoost controller info", "power", "Dynamic Boost", NvapiPrivateQboostControllerInfoId, true, false),
                    Interface("qboostTgpSet", "QBoost TGP 写入", "power", "Dynamic Boost", NvapiPrivateQboostTgpSetId, false, true),
                    Interface("dynamicBoostPoll", "Dynamic Boost 状态轮询", "notebook", "Dynamic Boost", NvapiPrivateDynamicBoostPollId, true, false),
                    Interface("dynamicBoostSet", "Dynamic Boost 写入", "notebook", "Dynamic Boost", NvapiPrivateDynamicBoostSetId, false, true),
                    Interface("whisperPoll", "Whisper Mode 状态轮询", "notebook", "Whisper Mode", 0, true, false),
                    Interface("dNotifierRead", "D-Notifier 读取", "notebook", "D-Notifier", 0x67F31384, true, false),
                    Interface("dNotifierSet", "D-Notifier 写入", "notebook", "D-Notifier", NvapiPrivateDNotifierSetId, false, true),
                    Interface("rtd3Coproc", "RTD3 coproc info", "runtime-power", "RTD3", NvapiPrivateRtd3CoprocId, true, false),
                    Interface("dcPowerTable", "DC Power Table", "runtime-power", null, NvapiPrivateDcPowerTableId, true, false),
                    Interface("gpuPstateLimit", "P-State / 运行时锁定", "clock", null, NvapiPrivateGpuPstateLimitId, false, true),
                    Interface("ratedTdpControl", "Rated TDP", "clock", null, NvapiPrivateRatedTdpControlId, false, true),
                    Interface("gpuClockLimit", "GPU 频率上限", "clock", null, NvapiPrivateGpuClockLimitId, false, true),
                    Interface("vfCurveInfo", "VF 曲线 context", "vf-curve", null, NvapiPrivateVfCurveInfoId, true, false),
                    Interface("vfCurveRange", "VF 曲线范围", "vf-curve", null, NvapiPrivateVfCurveRangeId, true, false),
                    Interface("vfCurveAdjustedRead", "VF 曲线 adjusted 读取", "vf-curve", null, NvapiPrivateVfCurveAdjustedReadId, true, false),
                    Interface("vfCurveRead", "VF 曲线 offset 读取", "vf-curve", null, NvapiPrivateVfCurveReadId, true, false),
                    Interface("vfCurveWrite", "VF 曲线 offset 写入", "vf-curve", null, NvapiPrivateVfCurveWriteId, false, true)
                };
            }

            private static NvapiPrivateInterfaceDefinition Interface(string key, string label, string category, string feature, uint id, bool readOnly, bool writeCandidate)
            {
                // Fills the definition field by field. Only a zero ID adds the note saying the ID
                // is not recorded; any other ID leaves the note empty.
                return new NvapiPrivateInterfaceDefinition
                {
                    key = key,
                    label = label,
                    category = category,
                    feature = feature,
                    id = id,
                    readOnly = readOnly,
                    writeCandidate = writeCandidate,
                    note = id == 0 ? "本程序未记录该入口的 ID。" : string.Empty
                };
            }

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern IntPtr LoadLibrary(string fileName);

            /// <summary>
            /// Ansi because DLL export names such as nvapi_QueryInterface are single-byte strings;
            /// LoadLibrary above uses Unicode for the file name.
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
            private static extern IntPtr GetProcAddress(IntPtr module, string procName);

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool FreeLibrary(IntPtr module);
        }
    }
}
