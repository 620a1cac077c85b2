/*
 * Static probe and write entry points for NVIDIA GPU controls through nvapi64.dll, covering the
 * public P-State 2.0 calls and private entry points resolved by id through the client's
 * query-interface pointer. Each method opens its own NvapiClient inside a using block and resolves
 * the physical GPU by index. It then reads or writes, and turns every outcome, including thrown
 * exceptions, into a result object with availability flags and a status message, so no exception
 * leaves these methods. Write paths call a setter and, where a reader exists, read the value back.
 * No client or handle is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LibreHardwareMonitor.Hardware;

namespace ElneTix.Core
{
    public sealed partial class GpuOverclockController
    {
        private sealed partial class NvapiClient : IDisposable
        {
            /// <summary>
            /// Reports whether the PPAB Dynamic Boost state can be read and written. Writability
            /// depends only on whether the private setter id resolves to a delegate; the setter is
            /// never called here.
            /// </summary>
            public static GpuOverclockController.NvapiDynamicBoostCapability TryGetDynamicBoostCapability(int index)
            {
                // These defaults describe the not-yet-read state. Each early return below replaces
                // only the message and leaves the flags false.
                GpuOverclockController.NvapiDynamicBoostCapability result = new GpuOverclockController.NvapiDynamicBoostCapability
                {
                    available = false,
                    writable = false,
                    value = false,
                    message = "尚未读取到 GPUMON PPAB 状态。"
                };
                // Any exception, including one thrown while the client is created or disposed, is
                // folded into the message, so callers always receive a result object.
                try
                {
                    string err;
                    using (NvapiClient api = TryCreate(out err))
                    {
                        if (null == api)
                        {
                            result.message = err;
                            return result;
                        }
                        IntPtr gpu;
                        string gpuErr;
                        if (!api.TryGetGpu(index, out gpu, out gpuErr))
                        {
                            result.message = gpuErr;
                            return result;
                        }
                        bool enabled;
                        string readErr;
                        int controller;
                        // The Dynamic Boost read takes no GPU handle, so the gpu lookup above only
                        // confirms that the index resolves before anything is read.
                        if (api.TryReadDynamicBoostState(out enabled, out readErr, out controller))
                        {
                            NvapiPrivateByteDelegate writer = GetNvapiDelegate<NvapiPrivateByteDelegate>(api._queryInterface, NvapiPrivateDynamicBoostSetId);
                            result.available = true;
                            result.writable = null != writer;
                            result.value = enabled;
                            result.controllerIndex = controller;
                            result.message = result.writable ? "已通过 GPUMON Dynamic Boost 读取 PPAB 状态，可写入。" : "已读取 PPAB 状态，但当前驱动未开放 GPUMON Dynamic Boost 写入入口。";
                            return result;
                        }
                        // On a failed read the setter is never resolved, so available and writable
                        // both stay false even if a write entry exists. The D-Notifier probe below
                        // reports the setter in that case.
                        result.available = false;
                        result.writable = false;
                        result.message = readErr;
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    result.message = "PPAB 状态检测失败：" + ex.Message;
                    return result;
                }
            }

            /// <summary>
            /// Probes the D-Notifier policy level. The result defaults to level 1 and its label so
            /// that a failed read still yields a displayable level; rawLevel is only filled on a
            /// successful read.
            /// </summary>
            public static GpuOverclockController.NvapiDNotifierCapability TryGetDNotifierCapability(int index)
            {
                GpuOverclockController.NvapiDNotifierCapability result = new GpuOverclockController.NvapiDNotifierCapability
                {
                    available = false,
                    writable = false,
                    currentLevel = 1,
                    label = FormatDNotifierLevel(1),
                    message = "尚未读取到 GPUMON D-Notifier 状态。"
                };

                try
                {
                    string err;
                    using (NvapiClient api = TryCreate(out err))
                    {
                        if (null == api)
                        {
                            result.message = err;
                            return result;
                        }

                        IntPtr gpu;
                        string gpuErr;
                        if (!api.TryGetGpu(index, out gpu, out gpuErr))
                        {
                            result.message = gpuErr;
                            return result;
                        }

                        // The setter is resolved before the read because both the success branch
                        // and the failure branch below use it to decide the flags.
                        NvapiPrivateByteDelegate setter = GetNvapiDelegate<NvapiPrivateByteDelegate>(api._queryInterface, NvapiPrivateDNotifierSetId);
                        int level;
                        int raw;
                        string label;
                        string readErr;
                        if (api.TryReadDNotifierState(gpu, out level, out raw, out label, out readErr))
                        {
                            result.available = true;
                            result.writable = null != setter;
                            result.currentLevel = level;
                            result.rawLevel = raw;
                            result.label = label;
                            result.message = result.writable ? "已通过 GPUMON D-Notifier 读取当前策略，可写入。" : "已读取 D-Notifier 状态，但当前驱动未开放 GPUMON D-Notifier 写入入口。";
                            return result;
                        }

                        // The read failed. If a setter exists, the capability is still reported as
                        // available and writable, with currentLevel left at the default 1, so a
                        // write can be offered even though the live level is unknown.
                        result.available = null != setter;
                        result.writable = null != setter;
                        result.message = null != setter ? "已检测到 GPUMON D-Notifier 写入入口，但当前状态读取失败：" + readErr : readErr;
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    result.message = "D-Notifier 检测失败：" + ex.Message;
                    return result;
                }
            }

            /// <summary>
            /// Builds a layered status. Each stage that passes (library loaded and initialized, GPU
            /// found, P-State 2.0 read) raises its flag and appends to the message. The first stage
            /// that fails returns with what was learned up to that point.
            /// </summary>
            public static GpuNvapiRuntimeState TryGetRuntimeState(int index)
            {
                GpuNvapiRuntimeState state = new GpuNvapiRuntimeState
                {
                    name = "NVIDIA NVAPI",
                    dllName = "nvapi64.dll",
                    message = "尚未导入 nvapi64.dll。"
                };
                try
                {
                    string err;
                    using (NvapiClient api = TryCreate(out err))
                    {
                        if (null == api)
                        {
                            state.message = err;
                            return state;
                        }

                        state.available = true;
                        state.initialized = true;
                        state.message = "已导入并初始化系统 NVIDIA 驱动自带的 nvapi64.dll。";

                        IntPtr gpu;
                        string gpuErr;
                        if (!api.TryGetGpu(index, out gpu, out gpuErr))
                        {
                            state.message = gpuErr;
                            return state;
                        }

                        state.physicalGpuDetected = true;
                        // The P-State 2.0 getter is a delegate that can be null when the driver
                        // lacks it, so it is checked before the call below.
                        if (null == api._getPstates20)
                        {
                            state.message += " 当前驱动未暴露 NVAPI P-State 2.0 读取接口。";
                            return state;
                        }

                        // CreatePstatesInfo(2) prepares the structure passed by ref. A nonzero
                        // NVAPI status means the read failed, and its text is appended through
                        // NvapiStatusMessage.
                        NvapiPstates20Info info = CreatePstatesInfo(2);
                        int status = api._getPstates20(gpu, ref info);
                        if (0 != status)
                        {
                            state.message += " P-State 2.0 读取失败：" + GpuOverclockController.NvapiClient.NvapiStatusMessage(status);
                            return state;
                        }

                        // UpdateCapabilityFromPstates derives the per-domain offset flags from the
                        // structure just read. Writability also needs the setter delegate, so a
                        // GPU that exposes offset entries but lacks a setter is reported as
                        // readable only.
                        NvapiOffsetCapability capability = new NvapiOffsetCapability();
                        UpdateCapabilityFromPstates(info, capability);
                        state.pState20Available = true;
                        state.pState20Writable = null != api._setPstates20 && capability.anySupported;
                        state.coreOffsetSupported = capability.coreSupported;
                        state.memoryOffsetSupported = capability.memorySupported;
                        state.message += capability.anySupported ? " 已确认 NVAPI P-State 2.0 偏移写入能力。" : " 已确认 NVAPI P-State 2.0 读取能力，但当前 GPU 未开放可写偏移项。";
                        return state;
                    }
                }
                catch (Exception ex)
                {
                    state.message = "NVAPI 导入失败：" + ex.Message;
                    return state;
                }
            }

            /// <summary>
            /// Collects telemetry from a chain of GPUMON readers, each filling its own fields of
            /// the shared telemetry object and returning whether it contributed anything.
            /// </summary>
            public static GpuTelemetry TryGetGpuMonTelemetry(int index)
            {
                GpuTelemetry telemetry = new GpuTelemetry();
                bool any = false;
                try
                {
                    string err;
                    using (NvapiClient api = TryCreate(out err))
                    {
                        if (null == api)
                        {
                            return telemetry;
                        }

                        IntPtr gpu;
                        string gpuErr;
                        if (!api.TryGetGpu(index, out gpu, out gpuErr))
                        {
                            return telemetry;
                        }

                        // Each line calls the reader before or-ing with any, so every reader runs
                        // even after an earlier one succeeded. Writing any || reader() would
                        // short-circuit and skip the remaining readers.
                        any = api.ApplyGpuMonThermal(gpu, telemetry) || any;
                        any = api.ApplyGpuMonTargetTemperature(gpu, telemetry) || any;
                        any = api.ApplyGpuMonClocks(gpu, telemetry) || any;
                        any = api.ApplyGpuMonSlowdown(gpu, telemetry) || any;
                        any = api.ApplyGpuMonUtilization(gpu, telemetry) || any;
                        any = api.ApplyGpuMonPState(gpu, telemetry) || any;
                        any = api.ApplyGpuMonDNotifier(gpu, telemetry) || any;
                        any = api.ApplyGpuMonPerfCapReason(gpu, telemetry) || any;
                        any = api.ApplyGpuMonPowerMonitor(gpu, telemetry) || any;
                        any = api.ApplyGpuMonVoltageRails(gpu, telemetry) || any;
                        any = api.ApplyGpuMonPcieInfo(gpu, telemetry) || any;
                        // powerSource is tagged only when at least one reader contributed. If none
                        // did, a fresh GpuTelemetry is returned instead of the shared object,
                        // discarding whatever the readers left in it.
                        if (any)
                        {
                            telemetry.powerSource = "GPUMON NVAPI";
                        }
                        return any ? telemetry : new GpuTelemetry();
                    }
                }
                catch
                {
                    // This probe fails silently: any exception yields an empty telemetry object
                    // with no message, unlike the other probes, which report the exception text.
                    return new GpuTelemetry();
                }
            }

            /// <summary>
            /// Probes the built-in private NVAPI interface table and runs read-only probes against
            /// the GPU. Starting from the Unavailable state means any early return carries a
            /// not-yet-probed message.
            /// </summary>
            public static GpuNvapiPrivateBackendState TryGetPrivateBackendState(int index)
            {
                GpuNvapiPrivateBackendState state = GpuNvapiPrivateBackendState.Unavailable("尚未探测 NVAPI 私有接口。");
                try
                {
                    string err;
                    using (NvapiClient api = TryCreate(out err))
                    {
                        if (null == api)
                        {
                            state.message = err;
                            return state;
                        }

                        state.initialized = true;
                        state.message = "已导入 nvapi64.dll，开始解析 NvAPI_QueryInterface 私有入口。";
                        IntPtr gpu;
                        string gpuErr;
                        // Interfaces are still listed when the GPU lookup fails, because
                        // BuildPrivateInterfaces takes no GPU handle. The probes need one, so they
                        // are left as an empty list.
                        if (!api.TryGetGpu(index, out gpu, out gpuErr))
                        {
                            state.message = gpuErr;
                            state.interfaces = api.BuildPrivateInterfaces();
                            state.totalInterfaces = state.interfaces.Count;
                            state.availableInterfaces = state.interfaces.Count(item => item.available);
                            state.available = state.availableInterfaces > 0;
                            state.probes = new List<GpuNvapiPrivateProbe>();
                            return state;
                        }

                        // Detection is judged from the handle itself, so a lookup that succeeds
                        // but yields a zero handle still counts as not detected.
                        state.physicalGpuDetected = gpu != IntPtr.Zero;
                        state.interfaces = api.BuildPrivateInterfaces();
                        state.totalInterfaces = state.interfaces.Count;
                        state.availableInterfaces = state.interfaces.Count(item => item.available);
                        state.available = state.availableInterfaces > 0;
                        state.probes = api.BuildPrivateProbes(gpu, state.interfaces);
                        // With 5 of 8 entries resolved and 3 of 5 probes completed, the message
                        // shows 5/8 and 3/5. The completed count comes from each probe's probed
                        // flag.
                        state.message = state.available ? string.Format("已直接解析 {0}/{1} 个内置 NVAPI 私有接口入口；已完成 {2}/{3} 个安全只读探针。", state.availableInterfaces, state.totalInterfaces, state.probes.Count(item => item.probed), state.probes.Count) : "已加载 nvapi64.dll，但当前驱动未解析到内置 NVAPI 私有接口入口。";
                        return state;
                    }
                }
                catch (Exception ex)
                {
                    state.message = "NvAPI 私有接口检测失败：" + ex.Message;
                    return state;
                }
            }

            /// <summary>
            /// Turns Dynamic Boost on or off and confirms the change by reading back. A missing
            /// setter or failed lookup gives available false, and a nonzero status gives success
            /// false. A readback that disagrees counts as failure. A readback that cannot be done
            /// still counts as success, with the message noting it is unconfirmed.
            /// </summary>
            public static GpuOverclockController.NvapiApplyResult TryApplyDynamicBoost(int index, bool enabled)
            {
                try
                {
                    string err;
                    using (NvapiClient api = TryCreate(out err))
                    {
                        if (null == api)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = err
                            };
                        }

                        IntPtr gpu;
                        string gpuErr;
                        if (!api.TryGetGpu(index, out gpu, out gpuErr))
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = gpuErr
                            };
                        }

                        NvapiPrivateByteDelegate setter = GetNvapiDelegate<NvapiPrivateByteDelegate>(api._queryInterface, NvapiPrivateDynamicBoostSetId);
                        if (null == setter)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = "PPAB：当前驱动未开放 GPUMON Dynamic Boost 写入入口。"
                            };
                        }

                        // The setter takes a single byte, 1 for enabled and 0 for disabled, and no
                        // GPU handle. A status of 0 is NVAPI success.
                        int status = setter(enabled ? (byte)1 : (byte)0);
                        if (status != 0)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "PPAB：GPUMON Dynamic Boost 写入失败：" + NvapiStatusMessage(status)
                            };
                        }

                        bool current;
                        string readErr;
                        int controller;
                        if (api.TryReadDynamicBoostState(out current, out readErr, out controller))
                        {
                            if (current == enabled)
                            {
                                return new GpuOverclockController.NvapiApplyResult
                                {
                                    available = true,
                                    success = true,
                                    message = enabled ? "PPAB：已通过 GPUMON Dynamic Boost 启用。" : "PPAB：已通过 GPUMON Dynamic Boost 关闭。"
                                };
                            }

                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = enabled ? "PPAB：写入返回成功，但回读仍为关闭。" : "PPAB：写入返回成功，但回读仍为启用。"
                            };
                        }

                        return new GpuOverclockController.NvapiApplyResult
                        {
                            available = true,
                            success = true,
                            message = enabled ? "PPAB：GPUMON Dynamic Boost 写入已返回成功，暂未回读确认。" : "PPAB：GPUMON Dynamic Boost 关闭已返回成功，暂未回读确认。"
                        };
                    }
                }
                catch (Exception ex)
                {
                    return new GpuOverclockController.NvapiApplyResult
                    {
                        available = false,
                        success = false,
                        message = "PPAB 写入异常：" + ex.Message
                    };
                }
            }

            /// <summary>
            /// Sets the D-Notifier level after clamping it into 1..5, so 0 becomes 1 and 7 becomes
            /// 5. The clamped value is what is written and what the message reports.
            /// </summary>
            public static GpuOverclockController.NvapiApplyResult TryApplyDNotifierLevel(int index, int level)
            {
                int normalized = GpuOverclockController.Clamp(level, 1, 5);
                try
                {
                    string err;
                    using (NvapiClient api = TryCreate(out err))
                    {
                        if (null == api)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = err
                            };
                        }

                        IntPtr gpu;
                        string gpuErr;
                        if (!api.TryGetGpu(index, out gpu, out gpuErr))
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = gpuErr
                            };
                        }

                        NvapiPrivateByteDelegate setter = GetNvapiDelegate<NvapiPrivateByteDelegate>(api._queryInterface, NvapiPrivateDNotifierSetId);
                        if (null == setter)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = "D-Notifier：当前驱动未开放 GPUMON D-Notifier 写入入口。"
                            };
                        }

                        // The cast to byte loses nothing, because normalized is already within
                        // 1..5.
                        int status = setter((byte)normalized);
                        if (status != 0)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "D-Notifier：GPUMON D-Notifier 写入失败：" + NvapiStatusMessage(status)
                            };
                        }

                        string label = FormatDNotifierLevel(normalized);
                        int current;
                        int raw;
                        string currentLabel;
                        string readErr;
                        // Unlike the Dynamic Boost write, a readback that disagrees still counts
                        // as success. The message then names the level actually read back instead
                        // of confirming the write.
                        if (api.TryReadDNotifierState(gpu, out current, out raw, out currentLabel, out readErr))
                        {
                            string suffix = current == normalized ? "并已回读确认" : "写入已返回成功，回读为 " + currentLabel;
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = true,
                                success = true,
                                message = "D-Notifier：已通过 GPUMON 设置为 " + label + "，" + suffix + "。"
                            };
                        }

                        // A failed readback also reports success, without the confirmation suffix.
                        return new GpuOverclockController.NvapiApplyResult
                        {
                            available = true,
                            success = true,
                            message = "D-Notifier：已通过 GPUMON 设置为 " + label + "。"
                        };
                    }
                }
                catch (Exception ex)
                {
                    return new GpuOverclockController.NvapiApplyResult
                    {
                        available = false,
                        success = false,
                        message = "D-Notifier 写入异常：" + ex.Message
                    };
                }
            }

            /// <summary>
            /// Applies core and memory clock offsets. Either offset may be null, and both are
            /// handed unchanged to the two write helpers.
            /// </summary>
            public static GpuOverclockController.NvapiApplyResult TryApplyOffsets(int index, int? coreOffset, int? memoryOffset)
            {
                try
                {
                    string err;
                    // This is the only method here that passes true as the second TryCreate
                    // argument.
                    using (NvapiClient api = TryCreate(out err, true))
                    {
                        if (null == api)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = err
                            };
                        }

                        IntPtr gpu;
                        string gpuErr;
                        if (!api.TryGetGpu(index, out gpu, out gpuErr))
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = gpuErr
                            };
                        }

                        // The current P-State 2.0 structure is read once and serves as the
                        // baseline for both the GPUMON delta path and the full P-State 2.0 path.
                        NvapiPstates20Info info = CreatePstatesInfo(2);
                        int status = api._getPstates20(gpu, ref info);
                        if (0 != status)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "NVAPI P-State 2.0 读取失败：" + GpuOverclockController.NvapiClient.NvapiStatusMessage(status)
                            };
                        }

                        // The GPUMON frequency-delta path is tried first, and its result is
                        // returned whenever it marks itself available, even with success false.
                        // Only an unavailable result falls through to the full P-State 2.0 write.
                        GpuOverclockController.NvapiApplyResult gpumonResult = TryApplyGpumonFrequencyDeltas(api, gpu, info, coreOffset, memoryOffset);
                        if (gpumonResult.available)
                        {
                            return gpumonResult;
                        }

                        return TryApplyFullPstates20Offsets(api, gpu, info, coreOffset, memoryOffset);
                    }
                }
                catch (Exception ex)
                {
                    return new GpuOverclockController.NvapiApplyResult
                    {
                        available = false,
                        success = false,
                        message = "NVAPI 写入失败：" + ex.Message
                    };
                }
            }

            /// <summary>
            /// Sets the GPU target temperature by a read-modify-write of a private control-policy
            /// buffer. The reader fills the buffer and locates the policy slot, one field is
            /// patched, and the whole buffer goes back to the setter.
            /// </summary>
            public static GpuOverclockController.NvapiApplyResult TryApplyTargetTemperature(int index, double targetTemperature)
            {
                try
                {
                    string err;
                    using (NvapiClient api = TryCreate(out err))
                    {
                        IntPtr gpu;
                        string gpuErr;
                        if (null == api)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = err
                            };
                        }

                        if (!api.TryGetGpu(index, out gpu, out gpuErr))
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = gpuErr
                            };
                        }

                        NvapiPrivateGpuBufferDelegate readControl = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(api._queryInterface, NvapiPrivateTargetTempReadId);
                        NvapiPrivateGpuBufferDelegate setControl = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(api._queryInterface, NvapiPrivateTargetTempSetId);
                        // Both entries are needed because the write sends back the buffer the read
                        // produced. available is true when just one of the two resolves.
                        if (null == readControl || null == setControl)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = null != readControl || null != setControl,
                                success = false,
                                message = "目标温度：当前驱动未开放完整 GPUMON Target Temp 私有写入入口。"
                            };
                        }

                        int policyIndex;
                        double? current;
                        byte[] buffer;
                        string readMessage;
                        // On success, policyIndex selects the slot patched below and buffer holds
                        // the filled policy data that is written back. On failure, readMessage
                        // explains why.
                        if (!api.TryReadTargetTemperatureControlPolicy(gpu, readControl, out policyIndex, out current, out buffer, out readMessage))
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = readMessage
                            };
                        }

                        // The request is clamped into 60..87 °C and stored as a fixed-point value
                        // scaled by 256. So 75 °C becomes 19200, 72.5 becomes 18560, and a request
                        // of 90 is clamped to 87, giving 22272.
                        double normalized = Math.Max(60, Math.Min(87, targetTemperature));
                        int raw = (int)Math.Round(normalized * 256d);
                        // Each policy slot spans 60 bytes and the value sits 28 bytes into it, so
                        // policy index 2 is written at byte 148. Every other byte keeps what the
                        // reader returned.
                        WriteInt32(buffer, 28 + policyIndex * 60, raw);
                        // InvokePinned hands the buffer's address to the setter together with the
                        // GPU handle and returns the setter's NVAPI status.
                        int status = InvokePinned(buffer, delegate(IntPtr pointer)
                        {
                            return setControl(gpu, pointer);
                        });
                        if (status != 0)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "目标温度写入失败：" + GpuOverclockController.NvapiClient.NvapiStatusMessage(status)
                            };
                        }

                        // No readback follows, so success reflects only the setter's status. The
                        // message shows the clamped value, printing 87 as 87 and 72.5 as 72.5.
                        return new GpuOverclockController.NvapiApplyResult
                        {
                            available = true,
                            success = true,
                            message = string.Format("目标温度：已应用 {0:0.#}°C。", normalized)
                        };
                    }
                }
                catch (Exception ex)
                {
                    return new GpuOverclockController.NvapiApplyResult
                    {
                        available = false,
                        success = false,
                        message = "目标温度写入异常：" + ex.Message
                    };
                }
            }

            /// <summary>
            /// Sets the TGP watt limit in three steps. The capability is read first for the bounds
            /// and policy slot, then a control buffer is query-filled for that policy, then one
            /// patched value is written back.
            /// </summary>
            public static GpuOverclockController.NvapiApplyResult TryApplyTgpWattLimit(int index, double watts)
            {
                try
                {
                    string err;
                    using (NvapiClient api = TryCreate(out err))
                    {
                        if (null == api)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = err
                            };
                        }

                        IntPtr gpu;
                        string gpuErr;
                        if (!api.TryGetGpu(index, out gpu, out gpuErr))
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = gpuErr
                            };
                        }

                        NvapiTgpWattCapability capability;
                        string capabilityErr;
                        // capability may come back null on failure, hence the null guard when
                        // deriving available.
                        if (!api.TryReadTgpWattCapability(gpu, out capability, out capabilityErr))
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = null != capability && capability.available,
                                success = false,
                                message = capabilityErr
                            };
                        }

                        if (!capability.writable)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = capability.available,
                                success = false,
                                message = capability.message
                            };
                        }

                        // Bounds, the current value and a non-negative policy index are all
                        // required before writing, since the index selects the buffer slot that is
                        // patched below.
                        if (!capability.min.HasValue || !capability.max.HasValue || !capability.current.HasValue || capability.policyIndex < 0)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "GPU TGP(W)：GPUMON watt policy 信息不完整，已拒绝写入。"
                            };
                        }

                        // The request is clamped into the reported range and scaled by 1000. So
                        // 115.5 W becomes 115500, and with min 60 and max 140 a request of 200
                        // becomes 140000. If max were below min, Math.Max would return min.
                        double target = Math.Max(capability.min.Value, Math.Min(capability.max.Value, watts));
                        int raw = (int)Math.Round(target * 1000d);
                        NvapiPrivateGpuBufferDelegate queryControl = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(api._queryInterface, NvapiPrivateTgpWattControlInfoId);
                        NvapiPrivateGpuBufferDelegate setControl = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(api._queryInterface, NvapiPrivateTgpWattControlSetId);
                        if (null == queryControl || null == setControl)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = null != queryControl || null != setControl,
                                success = false,
                                message = "GPU TGP(W)：当前驱动未开放完整 GPUMON watt control 私有写入入口。"
                            };
                        }

                        // The buffer's first four bytes carry its size, and the mask from
                        // SafePolicyMask selects which policy the query fills. The query runs
                        // before the patch so that every field except the one value goes back to
                        // the setter exactly as the query returned it.
                        byte[] buffer = new byte[372912];
                        WriteUInt32(buffer, 0, 372912u);
                        WriteUInt32(buffer, GpuMonTgpWattControlMaskOffset, GpuOverclockController.NvapiClient.SafePolicyMask(capability.policyIndex));
                        int initStatus = InvokePinned(buffer, delegate(IntPtr pointer)
                        {
                            return queryControl(gpu, pointer);
                        });
                        if (initStatus != 0)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "GPU TGP(W)：读取 GPUMON watt control 失败：" + GpuOverclockController.NvapiClient.NvapiStatusMessage(initStatus)
                            };
                        }

                        // Only one value changes. Its position is GpuMonTgpWattControlValueOffset
                        // plus policyIndex times GpuMonTgpWattControlStride.
                        WriteInt32(buffer, GpuMonTgpWattControlValueOffset + capability.policyIndex * GpuMonTgpWattControlStride, raw);
                        int status = InvokePinned(buffer, delegate(IntPtr pointer)
                        {
                            return setControl(gpu, pointer);
                        });

                        if (status != 0)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "GPU TGP(W)：写入 GPUMON watt control 失败：" + GpuOverclockController.NvapiClient.NvapiStatusMessage(status)
                            };
                        }

                        // No readback follows. The message shows the clamped target in watts.
                        return new GpuOverclockController.NvapiApplyResult
                        {
                            available = true,
                            success = true,
                            message = string.Format("GPU TGP(W)：已通过 GPUMON watt policy 应用 {0:0.#} W。", target)
                        };
                    }
                }
                catch (Exception ex)
                {
                    return new GpuOverclockController.NvapiApplyResult
                    {
                        available = false,
                        success = false,
                        message = "GPU TGP(W) 写入异常：" + ex.Message
                    };
                }
            }

            /// <summary>
            /// Checks for the QBoost TGP private setter and reports what it finds without calling
            /// it. A missing entry gives available false, and a found entry gives available true
            /// with success false. The watts argument appears only in the message.
            /// </summary>
            public static GpuOverclockController.NvapiApplyResult TryApplyQboostTgpLimit(int index, double watts)
            {
                try
                {
                    string err;
                    using (NvapiClient api = TryCreate(out err))
                    {
                        if (null == api)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = err
                            };
                        }

                        IntPtr gpu;
                        string gpuErr;
                        if (!api.TryGetGpu(index, out gpu, out gpuErr))
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = gpuErr
                            };
                        }

                        NvapiPrivateGpuBufferDelegate qboostSet = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(api._queryInterface, NvapiPrivateQboostTgpSetId);
                        if (null == qboostSet)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = "GPUMON/QBoost TGP：当前驱动未开放私有写入入口。"
                            };
                        }

                        return new GpuOverclockController.NvapiApplyResult
                        {
                            available = true,
                            success = false,
                            message = string.Format("GPUMON/QBoost TGP：已检测到私有入口，但 {0:0.#} W 写入结构体尚未实机确认，已改走 NVML/SMI 兜底。", watts)
                        };
                    }
                }
                catch (Exception ex)
                {
                    return new GpuOverclockController.NvapiApplyResult
                    {
                        available = false,
                        success = false,
                        message = "GPUMON/QBoost TGP 写入探测异常：" + ex.Message
                    };
                }
            }

            /// <summary>
            /// Applies a P-State limit chosen by level index. A negative index resets the limit.
            /// Otherwise the level is looked up among the built levels: a rated-TDP level goes
            /// through the rated-TDP entry, and any other level is applied as a P-State limit.
            /// </summary>
            public static GpuOverclockController.NvapiApplyResult TryApplyPState(int index, int levelIndex, bool pStateHigherLocking)
            {
                try
                {
                    string err;
                    using (NvapiClient api = TryCreate(out err))
                    {
                        if (null == api)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = err
                            };
                        }

                        IntPtr gpu;
                        string gpuErr;
                        if (!api.TryGetGpu(index, out gpu, out gpuErr))
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = gpuErr
                            };
                        }

                        NvapiPrivateGpuBufferDelegate writer = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(api._queryInterface, NvapiPrivateGpuPstateLimitId);
                        NvapiPrivateGpuBufferDelegate ratedTdpWriter = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(api._queryInterface, NvapiPrivateRatedTdpControlId);
                        // The limit writer is required even for rated-TDP levels, because this
                        // check comes before the level lookup. When the writer is missing,
                        // available reports whether the rated-TDP entry exists.
                        if (null == writer)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = null != ratedTdpWriter,
                                success = false,
                                message = "P-State：当前驱动未开放 GPUMON limit-with-frequency 私有写入入口。"
                            };
                        }

                        if (levelIndex < 0)
                        {
                            // The reset receives both writers, and ratedTdpWriter may be null at
                            // this point.
                            return api.ApplyPStateReset(gpu, writer, ratedTdpWriter);
                        }

                        // Matching uses each level's index field, not its position in the list, so
                        // the built list may have gaps or another order without changing which
                        // level is picked.
                        NvapiPStateLevel level = api.BuildNvapiPStateLevels(gpu).FirstOrDefault(delegate(NvapiPStateLevel item) {
                            return item.index == levelIndex;
                        });
                        if (null == level)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "P-State：没有找到对应的 GPUMON P-State Level。"
                            };
                        }

                        if (level.ratedTdp)
                        {
                            if (null == ratedTdpWriter)
                            {
                                return new GpuOverclockController.NvapiApplyResult
                                {
                                    available = true,
                                    success = false,
                                    message = "P0.TDP：当前驱动未开放 rated TDP 私有入口。"
                                };
                            }

                            return api.ApplyRatedTdp(gpu, ratedTdpWriter);
                        }

                        // With pStateHigherLocking set, the frequency is passed as null and only
                        // the P-State is limited. Otherwise the level's frequency in MHz is passed
                        // along with it.
                        return api.ApplyPStateLimit(gpu, writer, ratedTdpWriter, level.pState, pStateHigherLocking ? (int?)null : (int?)level.frequencyMhz, level.label);
                    }
                }
                catch (Exception ex)
                {
                    return new GpuOverclockController.NvapiApplyResult
                    {
                        available = false,
                        success = false,
                        message = "P-State 写入异常：" + ex.Message
                    };
                }
            }

            /// <summary>
            /// Locks or clears the GPU clock limit through a private buffer call. frequencyMhz is
            /// clamped into -1..30000, and -1 clears the limit, so -5 also clears and 40000 locks
            /// at 30000.
            /// </summary>
            public static GpuOverclockController.NvapiApplyResult TryApplyGpuClockLimit(int index, int frequencyMhz)
            {
                try
                {
                    string err;
                    using (NvapiClient api = TryCreate(out err))
                    {
                        if (null == api)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = err
                            };
                        }

                        IntPtr gpu;
                        string gpuErr;
                        if (!api.TryGetGpu(index, out gpu, out gpuErr))
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = gpuErr
                            };
                        }

                        NvapiPrivateGpuBufferDelegate gpuClockLimit = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(api._queryInterface, NvapiPrivateGpuClockLimitId);
                        if (null == gpuClockLimit)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = "GPU clock limit：当前驱动未开放 GPUMON GPU clock limit 私有写入入口。"
                            };
                        }

                        int normalized = Math.Max(-1, Math.Min(30000, frequencyMhz));
                        // The fixed header values are written as they stand. Every field of the
                        // second block sits 1124 bytes after its twin in the first: 44 and 1168,
                        // 92 and 1216, 132 and 1256, 136 and 1260.
                        byte[] buffer = new byte[287788];
                        WriteUInt32(buffer, 0, 418860u);
                        WriteInt32(buffer, 8, 2);
                        WriteInt32(buffer, 44, 88);
                        WriteInt32(buffer, 1168, 91);
                        // Clearing writes 0 at offsets 92 and 1216. The frequency fields stay zero
                        // from the freshly allocated buffer.
                        if (normalized == -1)
                        {
                            WriteInt32(buffer, 92, 0);
                            WriteInt32(buffer, 1216, 0);
                        }
                        else
                        {
                            // The frequency is converted to kilohertz, so 1500 MHz becomes
                            // 1500000, which goes into both blocks with 2 at 92 and 1216 and 0 in
                            // the field after each frequency. The largest value, 30000 MHz, gives
                            // 30000000, which still fits an Int32.
                            int kilohertz = normalized * 1000;
                            WriteInt32(buffer, 92, 2);
                            WriteInt32(buffer, 132, kilohertz);
                            WriteInt32(buffer, 136, 0);
                            WriteInt32(buffer, 1216, 2);
                            WriteInt32(buffer, 1256, kilohertz);
                            WriteInt32(buffer, 1260, 0);
                        }

                        int status = InvokePinned(buffer, delegate(IntPtr pointer)
                        {
                            return gpuClockLimit(gpu, pointer);
                        });
                        if (status != 0)
                        {
                            return new GpuOverclockController.NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "GPU clock limit 写入失败：" + GpuOverclockController.NvapiClient.NvapiStatusMessage(status)
                            };
                        }

                        // Success rests only on the call's status, since no readback is done. The
                        // message reports either the cleared state or the clamped MHz value.
                        return new GpuOverclockController.NvapiApplyResult
                        {
                            available = true,
                            success = true,
                            message = normalized == -1 ? "GPU clock limit：已清除。" : string.Format("GPU clock limit：已锁定 {0} MHz。", normalized)
                        };
                    }
                }
                catch (Exception ex)
                {
                    return new GpuOverclockController.NvapiApplyResult
                    {
                        available = false,
                        success = false,
                        message = "GPU clock limit 写入异常：" + ex.Message
                    };
                }
            }
        }
    }
}
