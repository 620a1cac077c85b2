/*
 * Static entry points on the nested NVAPI client that each open a fresh client, resolve the GPU at
 * the given index, and then either report capabilities and runtime state or write one setting
 * through a driver entry point looked up by interface ID. Every method follows the same path:
 * TryCreate, then TryGetGpu, then GetNvapiDelegate on _queryInterface, then the invoke, and
 * sometimes a readback. Each step that fails returns early with the message that step produced.
 * The using block disposes the client on every path, so no handle outlives a call and nothing is
 * shared between calls. Exceptions become a result object that carries the exception message;
 * TryGetGpuMonTelemetry instead discards them and returns empty telemetry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneTix.Core
{
    public sealed partial class GpuOverclockController
    {
        private sealed partial class NvapiClient : IDisposable
        {
            /// <summary>
            /// Reports whether the Dynamic Boost state can be read and whether the driver exposes
            /// its setter. Readability comes from TryReadDynamicBoostState. Writability comes only
            /// from whether the set interface ID resolves to a delegate, so the setter is never
            /// invoked here.
            /// </summary>
            public static NvapiDynamicBoostCapability TryGetDynamicBoostCapability(int index)
            {
                // These defaults describe the not-yet-read state. Every early return below
                // replaces only message, so available, writable and value stay false on those
                // paths.
                var capability = new NvapiDynamicBoostCapability
                {
                    available = false,
                    writable = false,
                    value = false,
                    message = "尚未读取到 GPUMON PPAB 状态。"
                };

                try
                {
                    string message;
                    // Every entry point in this file passes false as TryCreate's second argument
                    // except TryApplyOffsets, which passes true.
                    using (var client = TryCreate(out message, false))
                    {
                        // A null client means TryCreate could not produce a usable client, and its
                        // out message is surfaced unchanged as the reason.
                        if (client == null)
                        {
                            capability.message = message;
                            return capability;
                        }

                        IntPtr gpu;
                        string gpuMessage;
                        // The Dynamic Boost read below takes no GPU handle, but this lookup still
                        // gates the result, so an invalid index reports the lookup's own message.
                        if (!client.TryGetGpu(index, out gpu, out gpuMessage))
                        {
                            capability.message = gpuMessage;
                            return capability;
                        }

                        bool value;
                        string readMessage;
                        int controllerIndex;
                        // On success, value and controllerIndex from the read are copied into the
                        // capability without change.
                        if (client.TryReadDynamicBoostState(out value, out readMessage, out controllerIndex))
                        {
                            var setter = GetNvapiDelegate<NvapiPrivateByteDelegate>(client._queryInterface, NvapiPrivateDynamicBoostSetId);
                            capability.available = true;
                            // Writable depends only on whether the set entry point resolves. The
                            // read and the set use separate interface IDs, so a driver can expose
                            // one without the other.
                            capability.writable = setter != null;
                            capability.value = value;
                            capability.controllerIndex = controllerIndex;
                            capability.message = capability.writable
                                ? "已通过 GPUMON Dynamic Boost 读取 PPAB 状态，可写入。"
                                : "已读取 PPAB 状态，但当前驱动未开放 GPUMON Dynamic Boost 写入入口。";
                            return capability;
                        }

                        // When the read fails, the setter is not consulted at all. Unlike the
                        // D-Notifier check, a resolvable setter alone does not make this
                        // capability available.
                        capability.available = false;
                        capability.writable = false;
                        capability.message = readMessage;
                        return capability;
                    }
                }
                catch (Exception ex)
                {
                    // Fields already set before a throw keep their values; only the message
                    // changes, prefixed to mark a detection failure.
                    capability.message = "PPAB 状态检测失败：" + ex.Message;
                    return capability;
                }
            }
            /// <summary>
            /// D-Notifier counterpart of the Dynamic Boost check. It resolves the setter before
            /// reading and passes the GPU handle to the read. The level defaults to 1 with its
            /// formatted label, so a failed read still yields a level that can be displayed.
            /// </summary>
            public static NvapiDNotifierCapability TryGetDNotifierCapability(int index)
            {
                var capability = new NvapiDNotifierCapability
                {
                    available = false,
                    writable = false,
                    currentLevel = 1,
                    label = FormatDNotifierLevel(1),
                    message = "尚未读取到 GPUMON D-Notifier 状态。"
                };

                try
                {
                    string message;
                    using (var client = TryCreate(out message, false))
                    {
                        if (client == null)
                        {
                            capability.message = message;
                            return capability;
                        }

                        IntPtr gpu;
                        string gpuMessage;
                        if (!client.TryGetGpu(index, out gpu, out gpuMessage))
                        {
                            capability.message = gpuMessage;
                            return capability;
                        }

                        // The setter is resolved up front because it decides the outcome on both
                        // the success path and the failure path below.
                        var setter = GetNvapiDelegate<NvapiPrivateByteDelegate>(client._queryInterface, NvapiPrivateDNotifierSetId);
                        int level;
                        int rawLevel;
                        string label;
                        string detail;
                        // level, rawLevel and label all come from TryReadDNotifierState and are
                        // copied unchanged; the separate message only reflects whether the setter
                        // resolved.
                        if (client.TryReadDNotifierState(gpu, out level, out rawLevel, out label, out detail))
                        {
                            capability.available = true;
                            capability.writable = setter != null;
                            capability.currentLevel = level;
                            capability.rawLevel = rawLevel;
                            capability.label = label;
                            capability.message = capability.writable
                                ? "已通过 GPUMON D-Notifier 读取当前策略，可写入。"
                                : "已读取 D-Notifier 状态，但当前驱动未开放 GPUMON D-Notifier 写入入口。";
                            return capability;
                        }

                        // When the read fails but the setter exists, the capability is still
                        // marked available and writable, so a level can be written even though the
                        // current one is unknown. currentLevel then stays at the default 1 and
                        // rawLevel stays unset. Without a setter, only the read's detail is
                        // reported.
                        capability.available = setter != null;
                        capability.writable = setter != null;
                        capability.message = setter != null ? "已检测到 GPUMON D-Notifier 写入入口，但当前状态读取失败：" + detail : detail;
                        return capability;
                    }
                }
                catch (Exception ex)
                {
                    capability.message = "D-Notifier 检测失败：" + ex.Message;
                    return capability;
                }
            }

            /// <summary>
            /// Builds a layered status of the NVAPI runtime in order: library loaded, GPU found,
            /// P-State 2.0 readable, and whether core or memory offsets are writable. Each stage
            /// appends to or replaces the message and stops at the first stage that is missing.
            /// </summary>
            public static GpuNvapiRuntimeState TryGetRuntimeState(int index)
            {
                // name and dllName are fixed labels. Every flag not set here keeps its default
                // value until the stage that sets it succeeds.
                var state = new GpuNvapiRuntimeState
                {
                    name = "NVIDIA NVAPI",
                    dllName = "nvapi64.dll",
                    message = "尚未导入 nvapi64.dll。"
                };

                try
                {
                    string message;
                    using (var client = TryCreate(out message, false))
                    {
                        if (client == null)
                        {
                            state.message = message;
                            return state;
                        }

                        // This line is reached only when TryCreate returned a client, so available
                        // and initialized become true together.
                        state.available = true;
                        state.initialized = true;
                        state.message = "已导入并初始化系统 NVIDIA 驱动自带的 nvapi64.dll。";

                        IntPtr gpu;
                        string gpuMessage;
                        if (!client.TryGetGpu(index, out gpu, out gpuMessage))
                        {
                            // A GPU lookup failure replaces the whole message but keeps available
                            // and initialized true. The result shows that the library loaded while
                            // the index did not resolve.
                            state.message = gpuMessage;
                            return state;
                        }

                        state.physicalGpuDetected = true;
                        // A null delegate means the driver did not expose the P-State 2.0 getter.
                        // The note is appended rather than replacing the message, so the earlier
                        // load success stays visible.
                        if (client._getPstates20 == null)
                        {
                            state.message += " 当前驱动未暴露 NVAPI P-State 2.0 读取接口。";
                            return state;
                        }

                        // CreatePstatesInfo(2) prepares the structure passed by ref, and the
                        // getter fills it in place. A status of 0 means success; any other value
                        // is formatted by NvapiStatusMessage into the appended text.
                        var result = CreatePstatesInfo(2);
                        var status = client._getPstates20.Invoke(gpu, ref result);
                        if (status != 0)
                        {
                            state.message += " P-State 2.0 读取失败：" + NvapiStatusMessage(status);
                            return state;
                        }

                        // UpdateCapabilityFromPstates derives the per-domain flags from the
                        // returned structure. anySupported then decides both the writable flag and
                        // which closing sentence is appended.
                        var capability = new NvapiOffsetCapability();
                        UpdateCapabilityFromPstates(result, capability);
                        state.pState20Available = true;
                        // Writable needs both the setter delegate and at least one supported
                        // offset, so a driver that has a setter but no editable domain reports
                        // read-only.
                        state.pState20Writable = client._setPstates20 != null && capability.anySupported;
                        state.coreOffsetSupported = capability.coreSupported;
                        state.memoryOffsetSupported = capability.memorySupported;
                        state.message += capability.anySupported
                            ? " 已确认 NVAPI P-State 2.0 偏移写入能力。"
                            : " 已确认 NVAPI P-State 2.0 读取能力，但当前 GPU 未开放可写偏移项。";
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
            /// Collects telemetry from eleven separate GPUMON readers. Each reader fills part of
            /// the same object and returns whether it contributed anything. A failure anywhere
            /// yields an empty telemetry object instead of an error message.
            /// </summary>
            public static GpuTelemetry TryGetGpuMonTelemetry(int index)
            {
                var hasAny = false;
                var telemetry = new GpuTelemetry();

                try
                {
                    string message;
                    using (var client = TryCreate(out message, false))
                    {
                        // Unlike the other entry points, no message is kept here; an empty
                        // GpuTelemetry is the only signal of failure.
                        if (client == null)
                        {
                            return telemetry;
                        }

                        IntPtr gpu;
                        string gpuMessage;
                        if (!client.TryGetGpu(index, out gpu, out gpuMessage))
                        {
                            return telemetry;
                        }

                        // The compound OR keeps hasAny true once any reader succeeds. Because |=
                        // on bool does not short-circuit, every reader still runs after an earlier
                        // one returned true.
                        hasAny |= client.ApplyGpuMonThermal(gpu, telemetry);
                        hasAny |= client.ApplyGpuMonTargetTemperature(gpu, telemetry);
                        hasAny |= client.ApplyGpuMonClocks(gpu, telemetry);
                        hasAny |= client.ApplyGpuMonSlowdown(gpu, telemetry);
                        hasAny |= client.ApplyGpuMonUtilization(gpu, telemetry);
                        hasAny |= client.ApplyGpuMonPState(gpu, telemetry);
                        hasAny |= client.ApplyGpuMonDNotifier(gpu, telemetry);
                        hasAny |= client.ApplyGpuMonPerfCapReason(gpu, telemetry);
                        hasAny |= client.ApplyGpuMonPowerMonitor(gpu, telemetry);
                        hasAny |= client.ApplyGpuMonVoltageRails(gpu, telemetry);
                        hasAny |= client.ApplyGpuMonPcieInfo(gpu, telemetry);
                        // powerSource is stamped only when at least one reader contributed data.
                        if (hasAny)
                        {
                            telemetry.powerSource = "GPUMON NVAPI";
                        }

                        // If nothing contributed, a fresh object is returned instead of the one
                        // the readers touched, so writes made by readers that returned false are
                        // discarded.
                        return hasAny ? telemetry : new GpuTelemetry();
                    }
                }
                catch
                {
                    // The bare catch discards both the exception and any partial data gathered
                    // before it.
                    return new GpuTelemetry();
                }
            }
            /// <summary>
            /// Counts how many built-in private interface IDs resolve through the query interface.
            /// When the GPU lookup succeeds, it also runs BuildPrivateProbes against them, and the
            /// counts form the summary message.
            /// </summary>
            public static GpuNvapiPrivateBackendState TryGetPrivateBackendState(int index)
            {
                // Starting from the Unavailable factory gives every field a defined value,
                // including on the path through the catch block.
                var state = GpuNvapiPrivateBackendState.Unavailable("尚未探测 NVAPI 私有接口。");
                try
                {
                    string message;
                    using (var client = TryCreate(out message, false))
                    {
                        if (client == null)
                        {
                            state.message = message;
                            return state;
                        }

                        // initialized is set as soon as a client exists, before the GPU lookup, so
                        // it remains true when the lookup fails.
                        state.initialized = true;
                        state.message = "已导入 nvapi64.dll，开始解析 NvAPI_QueryInterface 私有入口。";

                        IntPtr gpu;
                        string gpuMessage;
                        // The interface list needs no GPU handle, so it is still built and counted
                        // when the lookup fails. Probes need the handle, so they become an empty
                        // list, and message keeps the lookup error.
                        if (!client.TryGetGpu(index, out gpu, out gpuMessage))
                        {
                            state.message = gpuMessage;
                            state.interfaces = client.BuildPrivateInterfaces();
                            state.totalInterfaces = state.interfaces.Count;
                            state.availableInterfaces = state.interfaces.Count(item => item.available);
                            state.available = state.availableInterfaces > 0;
                            state.probes = new List<GpuNvapiPrivateProbe>();
                            return state;
                        }

                        // This is compared against IntPtr.Zero rather than assumed true, so a
                        // successful lookup that still yields a zero handle reports no physical
                        // GPU.
                        state.physicalGpuDetected = gpu != IntPtr.Zero;
                        state.interfaces = client.BuildPrivateInterfaces();
                        state.totalInterfaces = state.interfaces.Count;
                        state.availableInterfaces = state.interfaces.Count(item => item.available);
                        // available means at least one interface resolved. For example, if 3 of 12
                        // resolve, availableInterfaces is 3, totalInterfaces is 12 and available
                        // is true.
                        state.available = state.availableInterfaces > 0;
                        state.probes = client.BuildPrivateProbes(gpu, state.interfaces);
                        // The summary shows resolved versus total interfaces, and probes with
                        // probed set versus all probes attempted, in that order of format
                        // arguments.
                        state.message = state.available
                            ? string.Format("已直接解析 {0}/{1} 个内置 NVAPI 私有接口入口；已完成 {2}/{3} 个安全只读探针。",
                                state.availableInterfaces,
                                state.totalInterfaces,
                                state.probes.Count(item => item.probed),
                                state.probes.Count)
                            : "已加载 nvapi64.dll，但当前驱动未解析到内置 NVAPI 私有接口入口。";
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
            /// Writes the Dynamic Boost switch as a single byte, 1 for enabled and 0 for disabled,
            /// then reads the state back to confirm it.
            /// </summary>
            public static NvapiApplyResult TryApplyDynamicBoost(int index, bool enabled)
            {
                try
                {
                    string message;
                    using (var client = TryCreate(out message, false))
                    {
                        if (client == null)
                        {
                            // Here available is false for both client failure and GPU failure. The
                            // offset, target temperature, P-State and clock limit methods instead
                            // report a GPU lookup failure as available.
                            return new NvapiApplyResult { available = false, success = false, message = message };
                        }

                        IntPtr gpu;
                        string gpuMessage;
                        if (!client.TryGetGpu(index, out gpu, out gpuMessage))
                        {
                            return new NvapiApplyResult { available = false, success = false, message = gpuMessage };
                        }

                        // A missing setter marks the feature unavailable, because nothing can be
                        // written without it.
                        var setter = GetNvapiDelegate<NvapiPrivateByteDelegate>(client._queryInterface, NvapiPrivateDynamicBoostSetId);
                        if (setter == null)
                        {
                            return new NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = "PPAB：当前驱动未开放 GPUMON Dynamic Boost 写入入口。"
                            };
                        }

                        // A status of 0 counts as success; any other code stops before the
                        // readback and is reported through NvapiStatusMessage.
                        var status = setter((byte)(enabled ? 1 : 0));
                        if (status != 0)
                        {
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "PPAB：GPUMON Dynamic Boost 写入失败：" + NvapiStatusMessage(status)
                            };
                        }

                        bool readback;
                        string readMessage;
                        int controllerIndex;
                        // There are three readback outcomes. A matching value is success. A
                        // mismatch is reported as failure even though the write returned 0. An
                        // unreadable state still counts as success, with a message saying it is
                        // unconfirmed.
                        if (client.TryReadDynamicBoostState(out readback, out readMessage, out controllerIndex))
                        {
                            if (readback == enabled)
                            {
                                return new NvapiApplyResult
                                {
                                    available = true,
                                    success = true,
                                    message = enabled ? "PPAB：已通过 GPUMON Dynamic Boost 启用。" : "PPAB：已通过 GPUMON Dynamic Boost 关闭。"
                                };
                            }

                            // The message names the value that persisted, which is the opposite of
                            // the one requested.
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = enabled ? "PPAB：写入返回成功，但回读仍为关闭。" : "PPAB：写入返回成功，但回读仍为启用。"
                            };
                        }

                        return new NvapiApplyResult
                        {
                            available = true,
                            success = true,
                            message = enabled ? "PPAB：GPUMON Dynamic Boost 写入已返回成功，暂未回读确认。" : "PPAB：GPUMON Dynamic Boost 关闭已返回成功，暂未回读确认。"
                        };
                    }
                }
                catch (Exception ex)
                {
                    return new NvapiApplyResult
                    {
                        available = false,
                        success = false,
                        message = "PPAB 写入异常：" + ex.Message
                    };
                }
            }

            /// <summary>
            /// Writes a D-Notifier level through the byte setter and confirms it by readback.
            /// Unlike Dynamic Boost, this method reports success whenever the write status is 0.
            /// </summary>
            public static NvapiApplyResult TryApplyDNotifierLevel(int index, int level)
            {
                // The clamp runs before any driver call, and its result is used for the write, the
                // label and the readback comparison. For example, 0 becomes 1, 9 becomes 5 and 3
                // stays 3.
                var normalizedLevel = Clamp(level, 1, 5);
                try
                {
                    string message;
                    using (var client = TryCreate(out message, false))
                    {
                        if (client == null)
                        {
                            return new NvapiApplyResult { available = false, success = false, message = message };
                        }

                        IntPtr gpu;
                        string gpuMessage;
                        if (!client.TryGetGpu(index, out gpu, out gpuMessage))
                        {
                            return new NvapiApplyResult { available = false, success = false, message = gpuMessage };
                        }

                        var setter = GetNvapiDelegate<NvapiPrivateByteDelegate>(client._queryInterface, NvapiPrivateDNotifierSetId);
                        if (setter == null)
                        {
                            return new NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = "D-Notifier：当前驱动未开放 GPUMON D-Notifier 写入入口。"
                            };
                        }

                        // The byte cast cannot truncate, because the clamp keeps the value within
                        // 1..5.
                        var status = setter((byte)normalizedLevel);
                        if (status != 0)
                        {
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "D-Notifier：GPUMON D-Notifier 写入失败：" + NvapiStatusMessage(status)
                            };
                        }

                        // The label reflects the clamped level, so a request for 9 is reported
                        // with level 5's label.
                        var label = FormatDNotifierLevel(normalizedLevel);
                        int readLevel;
                        int readRawLevel;
                        string readLabel;
                        string detail;
                        // A readback mismatch still returns success, and the message then shows
                        // the label actually read. A failed readback also returns success, just
                        // without the verification clause.
                        if (client.TryReadDNotifierState(gpu, out readLevel, out readRawLevel, out readLabel, out detail))
                        {
                            var verification = readLevel == normalizedLevel ? "并已回读确认" : "写入已返回成功，回读为 " + readLabel;
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = true,
                                message = "D-Notifier：已通过 GPUMON 设置为 " + label + "，" + verification + "。"
                            };
                        }

                        return new NvapiApplyResult
                        {
                            available = true,
                            success = true,
                            message = "D-Notifier：已通过 GPUMON 设置为 " + label + "。"
                        };
                    }
                }
                catch (Exception ex)
                {
                    return new NvapiApplyResult
                    {
                        available = false,
                        success = false,
                        message = "D-Notifier 写入异常：" + ex.Message
                    };
                }
            }

            /// <summary>
            /// Reads the current P-State 2.0 table, then tries the GPUMON frequency-delta path
            /// first. It falls back to a full P-State 2.0 write only when that path reports itself
            /// unavailable. Null offsets are passed unchanged to both helpers.
            /// </summary>
            public static NvapiApplyResult TryApplyOffsets(int index, int? coreOffset, int? memoryOffset)
            {
                try
                {
                    string message;
                    using (var client = TryCreate(out message, true))
                    {
                        if (client == null)
                        {
                            return new NvapiApplyResult { available = false, success = false, message = message };
                        }

                        IntPtr gpu;
                        string gpuMessage;
                        if (!client.TryGetGpu(index, out gpu, out gpuMessage))
                        {
                            return new NvapiApplyResult { available = true, success = false, message = gpuMessage };
                        }

                        var info = CreatePstatesInfo(2);
                        // The table read here is handed to both write paths, so both start from
                        // the same driver state.
                        var readStatus = client._getPstates20.Invoke(gpu, ref info);
                        if (readStatus != 0)
                        {
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "NVAPI P-State 2.0 读取失败：" + NvapiStatusMessage(readStatus)
                            };
                        }

                        var gpumonApply = TryApplyGpumonFrequencyDeltas(client, gpu, info, coreOffset, memoryOffset);
                        // available, not success, decides the fallback. A GPUMON attempt that was
                        // available but failed is returned as it is, without trying the full
                        // P-State write.
                        if (gpumonApply.available)
                        {
                            return gpumonApply;
                        }

                        return TryApplyFullPstates20Offsets(client, gpu, info, coreOffset, memoryOffset);
                    }
                }
                catch (Exception ex)
                {
                    return new NvapiApplyResult { available = false, success = false, message = "NVAPI 写入失败：" + ex.Message };
                }
            }
            /// <summary>
            /// Writes a target temperature through a private query and set pair. The current policy
            /// buffer is read, one slot in it is patched, and the whole buffer is sent back.
            /// </summary>
            public static NvapiApplyResult TryApplyTargetTemperature(int index, double targetTemperature)
            {
                try
                {
                    string message;
                    using (var client = TryCreate(out message, false))
                    {
                        if (client == null)
                        {
                            return new NvapiApplyResult { available = false, success = false, message = message };
                        }

                        IntPtr gpu;
                        string gpuMessage;
                        if (!client.TryGetGpu(index, out gpu, out gpuMessage))
                        {
                            return new NvapiApplyResult { available = true, success = false, message = gpuMessage };
                        }

                        var queryControl = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(client._queryInterface, NvapiPrivateTargetTempReadId);
                        var setControl = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(client._queryInterface, NvapiPrivateTargetTempSetId);
                        // Both entry points are needed, because the set call sends back the buffer
                        // that the query produced. If only one resolves, the result is marked
                        // available but not successful.
                        if (queryControl == null || setControl == null)
                        {
                            return new NvapiApplyResult
                            {
                                available = queryControl != null || setControl != null,
                                success = false,
                                message = "目标温度：当前驱动未开放完整 GPUMON Target Temp 私有写入入口。"
                            };
                        }

                        int policyIndex;
                        double? currentTarget;
                        byte[] buffer;
                        string readMessage;
                        // Supplies the policy index and the filled buffer that the patch below
                        // writes into; a read failure returns its own message.
                        if (!client.TryReadTargetTemperatureControlPolicy(gpu, queryControl, out policyIndex, out currentTarget, out buffer, out readMessage))
                        {
                            return new NvapiApplyResult { available = true, success = false, message = readMessage };
                        }

                        // The target is clamped to 60..87 °C, so 90 becomes 87 and 50 becomes 60.
                        // The success message reports this clamped value, not the value requested.
                        var target = Math.Max(60d, Math.Min(87d, targetTemperature));
                        // The target is multiplied by 256 and rounded, so 83 becomes 21248 and
                        // 83.5 becomes 21376.
                        var rawTarget = (int)Math.Round(target * 256d);
                        // The slot offset is 0x1C plus 60 bytes per policy index, so index 0
                        // writes at byte 28 and index 2 at byte 148.
                        WriteInt32(buffer, 0x1C + policyIndex * 60, rawTarget);
                        // InvokePinned passes a pointer to the buffer to the set call. Every field
                        // other than the patched slot is sent exactly as the query returned it.
                        var status = InvokePinned(buffer, ptr => setControl(gpu, ptr));
                        if (status != 0)
                        {
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "目标温度写入失败：" + NvapiStatusMessage(status)
                            };
                        }

                        return new NvapiApplyResult
                        {
                            available = true,
                            success = true,
                            message = string.Format("目标温度：已应用 {0:0.#}°C。", target)
                        };
                    }
                }
                catch (Exception ex)
                {
                    return new NvapiApplyResult { available = false, success = false, message = "目标温度写入异常：" + ex.Message };
                }
            }
            /// <summary>
            /// Applies a TGP watt limit in steps. It first validates the GPUMON watt capability and
            /// clamps the request into its min/max range. It then reads the watt control buffer for
            /// the chosen policy, patches that policy's milliwatt value and writes the buffer back.
            /// </summary>
            public static NvapiApplyResult TryApplyTgpWattLimit(int index, double watts)
            {
                try
                {
                    string message;
                    using (var client = TryCreate(out message, false))
                    {
                        if (client == null)
                        {
                            return new NvapiApplyResult { available = false, success = false, message = message };
                        }

                        IntPtr gpu;
                        string gpuMessage;
                        if (!client.TryGetGpu(index, out gpu, out gpuMessage))
                        {
                            return new NvapiApplyResult { available = false, success = false, message = gpuMessage };
                        }

                        NvapiTgpWattCapability capability;
                        string capabilityMessage;
                        if (!client.TryReadTgpWattCapability(gpu, out capability, out capabilityMessage))
                        {
                            // The null check lets the capability reader fail without producing a
                            // capability object.
                            return new NvapiApplyResult { available = capability != null && capability.available, success = false, message = capabilityMessage };
                        }

                        // A capability that is readable but not writable returns its own message
                        // instead of a fixed one.
                        if (!capability.writable)
                        {
                            return new NvapiApplyResult { available = capability.available, success = false, message = capability.message };
                        }

                        // min, max, current and a non-negative policy index are all required
                        // before anything is written. The clamp needs the bounds, and the buffer
                        // offset needs the index.
                        if (!capability.min.HasValue || !capability.max.HasValue || !capability.current.HasValue || capability.policyIndex < 0)
                        {
                            return new NvapiApplyResult { available = true, success = false, message = "GPU TGP(W)：GPUMON watt policy 信息不完整，已拒绝写入。" };
                        }

                        // For example, with min 35 and max 140, a request of 150 becomes 140 and a
                        // request of 20 becomes 35. The success message reports the clamped watts.
                        var clamped = Math.Max(capability.min.Value, Math.Min(capability.max.Value, watts));
                        // Watts are converted to milliwatts and rounded to the nearest integer, so
                        // 95.5 W becomes 95500.
                        var milliwatts = (int)Math.Round(clamped * 1000d);
                        var queryControl = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(client._queryInterface, NvapiPrivateTgpWattControlInfoId);
                        var setControl = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(client._queryInterface, NvapiPrivateTgpWattControlSetId);
                        if (queryControl == null || setControl == null)
                        {
                            return new NvapiApplyResult
                            {
                                available = queryControl != null || setControl != null,
                                success = false,
                                message = "GPU TGP(W)：当前驱动未开放完整 GPUMON watt control 私有写入入口。"
                            };
                        }

                        // The first four bytes hold the same value as the array length, so the two
                        // numbers must change together.
                        var buffer = new byte[372912];
                        WriteUInt32(buffer, 0, 372912u);
                        // SafePolicyMask of the policy index is written at the mask offset before
                        // the query, so the query receives it as input.
                        WriteUInt32(buffer, GpuMonTgpWattControlMaskOffset, SafePolicyMask(capability.policyIndex));
                        // The query fills the buffer in place. The same buffer is then patched and
                        // passed to the set call, so every field not touched here is sent back as
                        // it was read.
                        var readStatus = InvokePinned(buffer, ptr => queryControl(gpu, ptr));
                        if (readStatus != 0)
                        {
                            return new NvapiApplyResult { available = true, success = false, message = "GPU TGP(W)：读取 GPUMON watt control 失败：" + NvapiStatusMessage(readStatus) };
                        }

                        // The entry offset is the value offset plus policyIndex times the stride,
                        // both named constants, and it receives the milliwatt value.
                        WriteInt32(buffer, GpuMonTgpWattControlValueOffset + capability.policyIndex * GpuMonTgpWattControlStride, milliwatts);
                        var status = InvokePinned(buffer, ptr => setControl(gpu, ptr));
                        if (status != 0)
                        {
                            return new NvapiApplyResult { available = true, success = false, message = "GPU TGP(W)：写入 GPUMON watt control 失败：" + NvapiStatusMessage(status) };
                        }

                        return new NvapiApplyResult
                        {
                            available = true,
                            success = true,
                            message = string.Format("GPU TGP(W)：已通过 GPUMON watt policy 应用 {0:0.#} W。", clamped)
                        };
                    }
                }
                catch (Exception ex)
                {
                    return new NvapiApplyResult { available = false, success = false, message = "GPU TGP(W) 写入异常：" + ex.Message };
                }
            }
            /// <summary>
            /// Only checks whether the QBoost TGP set entry point resolves; it never invokes it.
            /// Even when the entry point resolves, success is false, and the requested watts appear
            /// only in the message.
            /// </summary>
            public static NvapiApplyResult TryApplyQboostTgpLimit(int index, double watts)
            {
                try
                {
                    string message;
                    using (var client = TryCreate(out message, false))
                    {
                        if (client == null)
                        {
                            return new NvapiApplyResult { available = false, success = false, message = message };
                        }

                        IntPtr gpu;
                        string gpuMessage;
                        if (!client.TryGetGpu(index, out gpu, out gpuMessage))
                        {
                            return new NvapiApplyResult { available = false, success = false, message = gpuMessage };
                        }

                        var setter = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(client._queryInterface, NvapiPrivateQboostTgpSetId);
                        if (setter == null)
                        {
                            return new NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = "GPUMON/QBoost TGP：当前驱动未开放私有写入入口。"
                            };
                        }

                        return new NvapiApplyResult
                        {
                            available = true,
                            success = false,
                            message = string.Format("GPUMON/QBoost TGP：已检测到私有入口，但 {0:0.#} W 写入结构体尚未实机确认，已改走 NVML/SMI 兜底。", watts)
                        };
                    }
                }
                catch (Exception ex)
                {
                    return new NvapiApplyResult { available = false, success = false, message = "GPUMON/QBoost TGP 写入探测异常：" + ex.Message };
                }
            }

            /// <summary>
            /// Applies a P-State level in one of three ways. A negative levelIndex resets the
            /// limit. A level flagged ratedTdp goes through the rated TDP entry point. Any other
            /// level goes through the P-State limit entry point, with an optional frequency.
            /// </summary>
            public static NvapiApplyResult TryApplyPState(int index, int levelIndex, bool pStateHigherLocking)
            {
                try
                {
                    string message;
                    using (var client = TryCreate(out message, false))
                    {
                        if (client == null)
                        {
                            return new NvapiApplyResult { available = false, success = false, message = message };
                        }

                        IntPtr gpu;
                        string gpuMessage;
                        if (!client.TryGetGpu(index, out gpu, out gpuMessage))
                        {
                            return new NvapiApplyResult { available = true, success = false, message = gpuMessage };
                        }

                        var pstateLimit = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(client._queryInterface, NvapiPrivateGpuPstateLimitId);
                        var ratedTdp = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(client._queryInterface, NvapiPrivateRatedTdpControlId);
                        // Without the limit entry point nothing is applied, but available still
                        // reflects whether the rated TDP entry point resolved.
                        if (pstateLimit == null)
                        {
                            return new NvapiApplyResult
                            {
                                available = ratedTdp != null,
                                success = false,
                                message = "P-State：当前驱动未开放 GPUMON limit-with-frequency 私有写入入口。"
                            };
                        }

                        // A negative index is handled before the level list is built, and ratedTdp
                        // is passed on even if it is null.
                        if (levelIndex < 0)
                        {
                            return client.ApplyPStateReset(gpu, pstateLimit, ratedTdp);
                        }

                        // Levels are rebuilt from the driver on each call and matched by their
                        // index field, not by list position. FirstOrDefault takes the first match
                        // when indices repeat and returns null when none match.
                        var levels = client.BuildNvapiPStateLevels(gpu);
                        var level = levels.FirstOrDefault(item => item.index == levelIndex);
                        if (level == null)
                        {
                            return new NvapiApplyResult { available = true, success = false, message = "P-State：没有找到对应的 GPUMON P-State Level。" };
                        }

                        if (level.ratedTdp)
                        {
                            if (ratedTdp == null)
                            {
                                return new NvapiApplyResult { available = true, success = false, message = "P0.TDP：当前驱动未开放 rated TDP 私有入口。" };
                            }

                            return client.ApplyRatedTdp(gpu, ratedTdp);
                        }

                        // When pStateHigherLocking is true the frequency is passed as null;
                        // otherwise the level's frequency in MHz goes with its P-State and label.
                        return client.ApplyPStateLimit(
                            gpu,
                            pstateLimit,
                            ratedTdp,
                            level.pState,
                            pStateHigherLocking ? (int?)null : level.frequencyMhz,
                            level.label);
                    }
                }
                catch (Exception ex)
                {
                    return new NvapiApplyResult { available = false, success = false, message = "P-State 写入异常：" + ex.Message };
                }
            }
            /// <summary>
            /// Sets or clears a GPU clock limit with a single private buffer call. -1 clears the
            /// limit, and any other value is clamped to at most 30000 MHz and written in kHz.
            /// </summary>
            public static NvapiApplyResult TryApplyGpuClockLimit(int index, int frequencyMhz)
            {
                try
                {
                    string message;
                    using (var client = TryCreate(out message, false))
                    {
                        if (client == null)
                        {
                            return new NvapiApplyResult { available = false, success = false, message = message };
                        }

                        IntPtr gpu;
                        string gpuMessage;
                        if (!client.TryGetGpu(index, out gpu, out gpuMessage))
                        {
                            return new NvapiApplyResult { available = true, success = false, message = gpuMessage };
                        }

                        var gpuClockLimit = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(client._queryInterface, NvapiPrivateGpuClockLimitId);
                        if (gpuClockLimit == null)
                        {
                            return new NvapiApplyResult { available = false, success = false, message = "GPU clock limit：当前驱动未开放 GPUMON GPU clock limit 私有写入入口。" };
                        }

                        // The value is clamped to -1..30000, so -5 becomes -1 and clears the
                        // limit, and 40000 becomes 30000. A request of 0 stays 0 and is written as
                        // a 0 kHz limit, not as a clear.
                        var normalized = Math.Max(-1, Math.Min(30000, frequencyMhz));
                        var buffer = new byte[287788];
                        // The values at offsets 0, 8, 44 and 1168 are written on both paths,
                        // before the fields that depend on the mode.
                        WriteUInt32(buffer, 0, 418860u);
                        WriteInt32(buffer, 8, 2);
                        WriteInt32(buffer, 44, 88);
                        WriteInt32(buffer, 1168, 91);

                        if (normalized == -1)
                        {
                            // Clearing writes 0 into the fields at 92 and 1216. The kHz fields
                            // keep the zeros the array was allocated with.
                            WriteInt32(buffer, 92, 0);
                            WriteInt32(buffer, 1216, 0);
                        }
                        else
                        {
                            // MHz are converted to kHz, so 1800 becomes 1800000. The 30000 clamp
                            // keeps the product at 30000000, well below int.MaxValue.
                            var kHz = normalized * 1000;
                            // The same layout is written twice, at base 92 and at base 1216. Each
                            // copy has 2 at the base, the kHz value 40 bytes later and 0 four
                            // bytes after that.
                            WriteInt32(buffer, 92, 2);
                            WriteInt32(buffer, 132, kHz);
                            WriteInt32(buffer, 136, 0);
                            WriteInt32(buffer, 1216, 2);
                            WriteInt32(buffer, 1256, kHz);
                            WriteInt32(buffer, 1260, 0);
                        }

                        // Only the set status is checked and there is no readback, so success
                        // means only that the driver accepted the buffer.
                        var setStatus = InvokePinned(buffer, ptr => gpuClockLimit(gpu, ptr));
                        if (setStatus != 0)
                        {
                            return new NvapiApplyResult { available = true, success = false, message = "GPU clock limit 写入失败：" + NvapiStatusMessage(setStatus) };
                        }

                        return new NvapiApplyResult
                        {
                            available = true,
                            success = true,
                            message = normalized == -1
                                ? "GPU clock limit：已清除。"
                                : string.Format("GPU clock limit：已锁定 {0} MHz。", normalized)
                        };
                    }
                }
                catch (Exception ex)
                {
                    return new NvapiApplyResult { available = false, success = false, message = "GPU clock limit 写入异常：" + ex.Message };
                }
            }
        }
    }
}
