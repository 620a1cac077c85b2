/*
 * Reads, edits and resets a GPU's voltage–frequency curve through private NVAPI entries that are
 * looked up by id on the client's query interface. Reading takes a snapshot of three driver tables
 * (context info, adjusted VF table and offset table). It merges them into a display buffer holding
 * base frequency, adjusted frequency and voltage per raw point, then turns that into GpuVfCurve
 * points inside the visible voltage window. Applying reverses the path: the caller's JSON curve
 * becomes a write plan of raw indexes and kHz offsets, which is patched into a copy of the offset
 * table, written, read back and verified, and then optionally followed by a runtime lock on one
 * selected point through the pstateLimit entry. Resetting zeroes every offset record, verifies the
 * readback and clears the runtime lock. Each public entry creates and disposes its own client and
 * reports every failure, including exceptions, through its result object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Text.Json;
using System.ServiceProcess;

namespace ElneTix.Core
{
    public sealed partial class GpuOverclockController
    {
        private sealed partial class NvapiClient : IDisposable
        {
            /// <summary>
            /// Returns available=false only when the client cannot be created, when neither curve
            /// entry exists, or when an exception is caught; every later failure returns
            /// available=true with success=false, so the caller can tell missing driver support
            /// from a rejected write. The order is fixed: snapshot, baseline clock range, plan,
            /// write, readback, verify, then the optional runtime lock, so a lock is never
            /// attempted until the offsets are confirmed.
            /// </summary>
            public static NvapiApplyResult TryApplyAfterburnerVfCurve(
                int index,
                JsonElement curve,
                SmiCapabilities smi,
                GpuTelemetry telemetry)
            {
                try
                {
                    string failure;
                    // The client is created with logging off and is disposed by the using block on
                    // every return path, including the early failure returns.
                    using (NvapiClient client = TryCreate(out failure, enableLog: false))
                    {
                        if (client == null)
                        {
                            return new NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = failure
                            };
                        }

                        IntPtr gpu;
                        string gpuFailure;
                        if (!client.TryGetGpu(index, out gpu, out gpuFailure))
                        {
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = gpuFailure
                            };
                        }

                        NvapiPrivateVfCurveReadDelegate read = GetNvapiDelegate<NvapiPrivateVfCurveReadDelegate>(
                            client._queryInterface,
                            NvapiPrivateVfCurveReadId);
                        NvapiPrivateVfCurveWriteDelegate write = GetNvapiDelegate<NvapiPrivateVfCurveWriteDelegate>(
                            client._queryInterface,
                            NvapiPrivateVfCurveWriteId);
                        // Both entries are required; when exactly one is present the result still
                        // reports available=true, because the driver does expose part of the
                        // interface.
                        if (read == null || write == null)
                        {
                            return new NvapiApplyResult
                            {
                                available = read != null || write != null,
                                success = false,
                                message = "当前驱动未同时开放 Afterburner VF 曲线读/写入口。"
                            };
                        }

                        AfterburnerVfCurveSnapshot snapshot;
                        string snapshotFailure;
                        // The snapshot comes first because the plan is computed against it and the
                        // write buffer starts as a copy of its offset table.
                        if (!client.TryReadAfterburnerVfCurveSnapshot(gpu, out snapshot, out snapshotFailure))
                        {
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "Afterburner VF 曲线读取失败：" + snapshotFailure
                            };
                        }

                        int baseMinClock;
                        int baseMaxClock;
                        // Without a baseline graphics clock range the base frequency of each point
                        // cannot be placed, so the write is refused rather than computing offsets
                        // against an unknown base.
                        if (!client.TryGetGraphicsClockRange(gpu, smi, telemetry, out baseMinClock, out baseMaxClock))
                        {
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "Afterburner VF 曲线：无法读取 P-State 基线频率，已拒绝写入。"
                            };
                        }

                        // The display buffer supplies the per-point voltage and base frequency
                        // that the plan reads. The write buffer is a separate clone of the raw
                        // offset table, so records outside the plan are written back with the
                        // values the driver just returned.
                        byte[] displayBuffer = BuildAfterburnerVfDisplayBuffer(snapshot);
                        byte[] writeBuffer = (byte[])snapshot.offsetBuffer.Clone();
                        List<AfterburnerVfWritePoint> writePlan = BuildAfterburnerVfWritePlan(
                            curve,
                            displayBuffer,
                            baseMinClock,
                            baseMaxClock,
                            telemetry);
                        // An empty plan results from a curve with no points array, no changed or
                        // locked points, or points that all failed to resolve; nothing is written
                        // in that case.
                        if (writePlan.Count == 0)
                        {
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "Afterburner VF 曲线：没有可写入的有效电压点。"
                            };
                        }

                        foreach (AfterburnerVfWritePoint point in writePlan)
                        {
                            // Each offset record is 36 bytes long, counted from
                            // AfterburnerVfCurveRecordOffset, and the kHz offset is the record's
                            // first Int32. For raw index 10 the value goes at
                            // AfterburnerVfCurveRecordOffset + 360.
                            int recordBase = AfterburnerVfCurveRecordOffset + point.rawIndex * 36;
                            WriteInt32(writeBuffer, recordBase, point.offsetKHz);
                        }

                        // The whole patched table goes to the write entry in one call; any nonzero
                        // status is treated as failure and turned into text by NvapiStatusMessage.
                        int status = InvokePinned(writeBuffer, ptr => write.Invoke(gpu, ptr, IntPtr.Zero, IntPtr.Zero));
                        if (status != 0)
                        {
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "Afterburner VF 曲线写入失败：" + NvapiStatusMessage(status)
                            };
                        }

                        AfterburnerVfCurveSnapshot verifySnapshot;
                        string verifyFailure;
                        // A fresh snapshot is read after the write and the plan is checked against
                        // its offset table, so a status of 0 alone is not taken as proof that the
                        // driver kept the values.
                        if (!client.TryReadAfterburnerVfCurveSnapshot(gpu, out verifySnapshot, out verifyFailure))
                        {
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "Afterburner VF 曲线写入后回读失败：" + verifyFailure
                            };
                        }

                        string verificationFailure;
                        if (!VerifyAfterburnerVfCurveWrite(verifySnapshot.offsetBuffer, writePlan, out verificationFailure))
                        {
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "Afterburner VF 曲线写入后回读仍未匹配目标：" + verificationFailure
                            };
                        }

                        // The lock step reports available=false when lockSelected is not set,
                        // which falls through to the plain success result below. When the step is
                        // available, its failure is returned as is, and its success message is
                        // replaced by one that also counts the written points.
                        NvapiApplyResult runtimeLockResult = client.TryApplyAfterburnerSelectedVfRuntimeLock(
                            gpu,
                            curve,
                            writePlan);
                        if (runtimeLockResult.available)
                        {
                            if (!runtimeLockResult.success)
                            {
                                return runtimeLockResult;
                            }

                            // Builds target text such as "875mV @ 1905MHz", and falls back to the
                            // selected-point wording when the voltage is missing.
                            string runtimeTarget = (runtimeLockResult.targetVoltageMv.HasValue
                                ? runtimeLockResult.targetVoltageMv.Value.ToString(CultureInfo.InvariantCulture) + "mV"
                                : "选中点");
                            if (runtimeLockResult.targetFrequencyMhz.HasValue)
                            {
                                runtimeTarget += " @ " + runtimeLockResult.targetFrequencyMhz.Value.ToString(CultureInfo.InvariantCulture) + "MHz";
                            }
                            runtimeLockResult.message = "Afterburner VF 曲线：已写入 "
                                + writePlan.Count.ToString(CultureInfo.InvariantCulture)
                                + " 个电压点并回读确认；Afterburner 同款锁点已应用到 "
                                + runtimeTarget
                                + "。";
                            return runtimeLockResult;
                        }

                        // Target voltage and frequency are reported only when the plan holds
                        // exactly one point, because several points have no single target.
                        return new NvapiApplyResult
                        {
                            available = true,
                            success = true,
                            message = "Afterburner VF 曲线：已写入 "
                                + writePlan.Count.ToString(CultureInfo.InvariantCulture)
                                + " 个电压点并回读确认。",
                            targetVoltageMv = writePlan.Count == 1 ? writePlan[0].voltageMv : (int?)null,
                            targetFrequencyMhz = writePlan.Count == 1 ? writePlan[0].frequencyMhz : (int?)null
                        };
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, whether from native calls or JSON reads, is reported as
                    // available=false, the same as a missing driver.
                    return new NvapiApplyResult
                    {
                        available = false,
                        success = false,
                        message = "Afterburner VF 曲线写入异常：" + ex.Message
                    };
                }
            }

            /// <summary>
            /// Runs only after the curve write has been verified. It reads lockSelected itself; a
            /// missing or non-true value yields available=false with success=true, meaning no lock
            /// was requested and the caller should not treat it as an error.
            /// </summary>
            private NvapiApplyResult TryApplyAfterburnerSelectedVfRuntimeLock(
                IntPtr gpu,
                JsonElement curve,
                List<AfterburnerVfWritePoint> writePlan)
            {
                JsonElement lockSelectedElement;
                if (!(curve.TryGetProperty("lockSelected", out lockSelectedElement)
                    && lockSelectedElement.ValueKind == JsonValueKind.True))
                {
                    return new NvapiApplyResult
                    {
                        available = false,
                        success = true,
                        message = string.Empty
                    };
                }

                // A lock needs exactly one target. With lockSelected set,
                // BuildAfterburnerVfWritePlan yields at most one point, so zero here means the
                // selected point was absent, not marked locked, or dropped while resolving.
                if (writePlan == null || writePlan.Count != 1)
                {
                    return new NvapiApplyResult
                    {
                        available = true,
                        success = false,
                        message = "Afterburner 同款锁点未写入：当前选中点没有形成唯一锁定目标。"
                    };
                }

                AfterburnerVfWritePoint lockedPoint = writePlan[0];
                // A voltage of 0 or less cannot be sent as a lock target; the plan reads voltageMv
                // with 0 as its default.
                if (lockedPoint.voltageMv <= 0)
                {
                    return new NvapiApplyResult
                    {
                        available = true,
                        success = false,
                        message = "Afterburner 同款锁点未写入：目标电压无效。"
                    };
                }

                // The lock uses a different private entry from the curve write; without it the
                // curve offsets stay written, but this result reports failure.
                NvapiPrivateGpuBufferDelegate pstateLimit = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(
                    _queryInterface,
                    NvapiPrivateGpuPstateLimitId);
                if (pstateLimit == null)
                {
                    return new NvapiApplyResult
                    {
                        available = true,
                        success = false,
                        message = "Afterburner 同款锁点未写入：当前驱动未开放 pstateLimit 私有写入入口。"
                    };
                }

                // The request takes the target in microvolts, so a point at 875 mV is sent as
                // 875000.
                byte[] pointBuffer = BuildAfterburnerRuntimeLockPointBuffer(lockedPoint.voltageMv * 1000);
                int pointStatus = InvokePinned(pointBuffer, ptr => pstateLimit.Invoke(gpu, ptr));
                if (pointStatus != 0)
                {
                    return new NvapiApplyResult
                    {
                        available = true,
                        success = false,
                        message = "Afterburner 同款锁点未写入：" + NvapiStatusMessage(pointStatus)
                    };
                }

                return new NvapiApplyResult
                {
                    available = true,
                    success = true,
                    message = "Afterburner 同款锁点：已写入运行时锁定，目标 "
                        + lockedPoint.voltageMv.ToString(CultureInfo.InvariantCulture)
                        + "mV @ "
                        + lockedPoint.frequencyMhz.ToString(CultureInfo.InvariantCulture)
                        + "MHz。",
                    targetVoltageMv = lockedPoint.voltageMv,
                    targetFrequencyMhz = lockedPoint.frequencyMhz
                };
            }

            /// <summary>
            /// Zeroes every offset record up to AfterburnerVfCurvePointCount, not only the visible
            /// ones, then verifies the readback and clears any runtime lock. Success is reported
            /// only if both the offsets and the lock clear went through, with the same
            /// available/success split as the apply path.
            /// </summary>
            public static NvapiApplyResult TryResetAfterburnerVfCurve(int index)
            {
                try
                {
                    string failure;
                    using (NvapiClient client = TryCreate(out failure, enableLog: false))
                    {
                        if (client == null)
                        {
                            return new NvapiApplyResult
                            {
                                available = false,
                                success = false,
                                message = failure
                            };
                        }

                        IntPtr gpu;
                        string gpuFailure;
                        if (!client.TryGetGpu(index, out gpu, out gpuFailure))
                        {
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = gpuFailure
                            };
                        }

                        NvapiPrivateVfCurveReadDelegate read = GetNvapiDelegate<NvapiPrivateVfCurveReadDelegate>(
                            client._queryInterface,
                            NvapiPrivateVfCurveReadId);
                        NvapiPrivateVfCurveWriteDelegate write = GetNvapiDelegate<NvapiPrivateVfCurveWriteDelegate>(
                            client._queryInterface,
                            NvapiPrivateVfCurveWriteId);
                        if (read == null || write == null)
                        {
                            return new NvapiApplyResult
                            {
                                available = read != null || write != null,
                                success = false,
                                message = "Afterburner VF 曲线归零：当前驱动未同时开放读/写入口。"
                            };
                        }

                        AfterburnerVfCurveSnapshot snapshot;
                        string snapshotFailure;
                        if (!client.TryReadAfterburnerVfCurveSnapshot(gpu, out snapshot, out snapshotFailure))
                        {
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "Afterburner VF 曲线归零读取失败：" + snapshotFailure
                            };
                        }

                        // Starts from the driver's current table so the rest of each record is
                        // written back unchanged; only the first Int32 of each record is set to
                        // zero.
                        byte[] writeBuffer = (byte[])snapshot.offsetBuffer.Clone();
                        List<AfterburnerVfWritePoint> resetPlan = BuildAfterburnerVfResetPlan();
                        foreach (AfterburnerVfWritePoint point in resetPlan)
                        {
                            int recordBase = AfterburnerVfCurveRecordOffset + point.rawIndex * 36;
                            WriteInt32(writeBuffer, recordBase, 0);
                        }

                        int status = InvokePinned(writeBuffer, ptr => write.Invoke(gpu, ptr, IntPtr.Zero, IntPtr.Zero));
                        if (status != 0)
                        {
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "Afterburner VF 曲线归零写入失败：" + NvapiStatusMessage(status)
                            };
                        }

                        AfterburnerVfCurveSnapshot verifySnapshot;
                        string verifyFailure;
                        if (!client.TryReadAfterburnerVfCurveSnapshot(gpu, out verifySnapshot, out verifyFailure))
                        {
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "Afterburner VF 曲线归零后回读失败：" + verifyFailure
                            };
                        }

                        string verificationFailure;
                        // Verification runs against the reset plan, in which every entry targets
                        // an offset of 0 kHz.
                        if (!VerifyAfterburnerVfCurveWrite(verifySnapshot.offsetBuffer, resetPlan, out verificationFailure))
                        {
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "Afterburner VF 曲线归零后回读仍未匹配目标：" + verificationFailure
                            };
                        }

                        string runtimeLockMessage;
                        // The lock clear runs only after the zeroed offsets are confirmed; on
                        // success its message is appended to the reset message.
                        if (!client.ApplyAfterburnerRuntimeLockReset(gpu, out runtimeLockMessage))
                        {
                            return new NvapiApplyResult
                            {
                                available = true,
                                success = false,
                                message = "Afterburner VF 曲线：已将全部电压点 offset 归零并回读确认，但运行时锁定清除失败。"
                            };
                        }

                        return new NvapiApplyResult
                        {
                            available = true,
                            success = true,
                            message = "Afterburner VF 曲线：已将全部电压点 offset 归零并回读确认；" + runtimeLockMessage
                        };
                    }
                }
                catch (Exception ex)
                {
                    return new NvapiApplyResult
                    {
                        available = false,
                        success = false,
                        message = "Afterburner VF 曲线归零异常：" + ex.Message
                    };
                }
            }

            /// <summary>
            /// Clears the runtime lock by sending two clear requests through the pstateLimit entry:
            /// one with selector 6, the selector BuildAfterburnerRuntimeLockPointBuffer uses for a
            /// lock, and one with selector 0.
            /// </summary>
            private bool ApplyAfterburnerRuntimeLockReset(IntPtr gpu, out string message)
            {
                NvapiPrivateGpuBufferDelegate pstateLimit = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(
                    _queryInterface,
                    NvapiPrivateGpuPstateLimitId);
                if (pstateLimit == null)
                {
                    message = "运行时锁定清除：当前驱动未开放 pstateLimit 私有写入入口。";
                    return false;
                }

                byte[] clearPoint = BuildAfterburnerRuntimeLockClearBuffer(selector: 6);
                byte[] clearFrequency = BuildAfterburnerRuntimeLockClearBuffer(selector: 0);
                // Both calls are made even if the first one fails, so each status can appear in
                // the message; the method fails if either status is nonzero.
                int pointStatus = InvokePinned(clearPoint, ptr => pstateLimit.Invoke(gpu, ptr));
                int frequencyStatus = InvokePinned(clearFrequency, ptr => pstateLimit.Invoke(gpu, ptr));

                if (pointStatus != 0 || frequencyStatus != 0)
                {
                    message = "运行时锁定清除失败："
                        + "point=" + NvapiStatusMessage(pointStatus) + "；"
                        + "frequency=" + NvapiStatusMessage(frequencyStatus);
                    return false;
                }

                message = "运行时锁定已清除。";
                return true;
            }

            /// <summary>
            /// Uses the same size and header as BuildAfterburnerRuntimeLockClearBuffer but with the
            /// fixed selector 6, the value 3 at the GpuMonTgpWattPolicyIndexOffset position and the
            /// target voltage in microvolts at byte 28.
            /// </summary>
            private static byte[] BuildAfterburnerRuntimeLockPointBuffer(int targetVoltageUv)
            {
                byte[] buffer = new byte[0x310];
                WriteUInt32(buffer, 0, 0x0002030C);
                WriteInt32(buffer, 8, 1);
                WriteInt32(buffer, 12, 6);
                WriteInt32(buffer, GpuMonTgpWattPolicyIndexOffset, 3);
                WriteInt32(buffer, 28, targetVoltageUv);
                WriteInt32(buffer, AfterburnerVfCurveContextSize, 0);
                return buffer;
            }

            /// <summary>
            /// The selector comes from the caller; the field at GpuMonTgpWattPolicyIndexOffset and
            /// the voltage at byte 28 are both zero.
            /// </summary>
            private static byte[] BuildAfterburnerRuntimeLockClearBuffer(int selector)
            {
                byte[] buffer = new byte[0x310];
                WriteUInt32(buffer, 0, 0x0002030C);
                WriteInt32(buffer, 8, 1);
                WriteInt32(buffer, 12, selector);
                WriteInt32(buffer, GpuMonTgpWattPolicyIndexOffset, 0);
                WriteInt32(buffer, 28, 0);
                WriteInt32(buffer, AfterburnerVfCurveContextSize, 0);
                return buffer;
            }

            /// <summary>
            /// Read-only counterpart of the apply path: it builds the same display buffer from a
            /// snapshot and turns it into curve points. Every failure, including an empty visible
            /// range, returns an unsupported curve with a message instead of throwing.
            /// </summary>
            public static GpuVfCurve TryReadAfterburnerVfCurve(
                int index,
                SmiCapabilities smi,
                GpuTelemetry telemetry)
            {
                try
                {
                    string failure;
                    using (NvapiClient client = TryCreate(out failure, enableLog: false))
                    {
                        if (client == null)
                        {
                            return UnsupportedVfCurve("Afterburner VF 曲线读取不可用：" + failure);
                        }

                        IntPtr gpu;
                        string gpuFailure;
                        if (!client.TryGetGpu(index, out gpu, out gpuFailure))
                        {
                            return UnsupportedVfCurve("Afterburner VF 曲线读取不可用：" + gpuFailure);
                        }

                        // Checks the info, adjusted and offset read entries up front; the range
                        // entry is optional and is not part of this check.
                        if (!client.HasAfterburnerVfCurveReadChain())
                        {
                            return UnsupportedVfCurve("当前 NVIDIA 驱动未开放 Afterburner VF 曲线读取入口。");
                        }

                        // The write entry is only probed, never called here; its presence decides
                        // the writable flags set further down.
                        bool hasWriteEntry = GetNvapiDelegate<NvapiPrivateVfCurveWriteDelegate>(
                            client._queryInterface,
                            NvapiPrivateVfCurveWriteId) != null;
                        AfterburnerVfCurveSnapshot snapshot;
                        string snapshotFailure;
                        if (!client.TryReadAfterburnerVfCurveSnapshot(gpu, out snapshot, out snapshotFailure))
                        {
                            return UnsupportedVfCurve("Afterburner VF 曲线读取失败：" + snapshotFailure);
                        }

                        int minClockMhz;
                        int maxClockMhz;
                        if (!client.TryGetGraphicsClockRange(gpu, smi, telemetry, out minClockMhz, out maxClockMhz))
                        {
                            return UnsupportedVfCurve("已读取 Afterburner VF offset 表，但没有拿到可用于绘制的 P-State 基线频率。");
                        }

                        // Works on the merged display buffer rather than the raw offset table, so
                        // every point can use the base frequency and voltage filled in from the
                        // adjusted table.
                        GpuVfCurve curve = BuildAfterburnerVfCurve(
                            BuildAfterburnerVfDisplayBuffer(snapshot),
                            minClockMhz,
                            maxClockMhz,
                            smi,
                            telemetry);
                        if (curve.points.Count == 0)
                        {
                            return UnsupportedVfCurve("Afterburner VF 曲线读取成功，但可视电压区间没有有效点。");
                        }

                        // BuildAfterburnerVfCurve leaves both writable flags false, so they are
                        // set here from the probed write entry.
                        curve.perPointWritable = hasWriteEntry;
                        curve.lockWritable = hasWriteEntry;
                        return curve;
                    }
                }
                catch (Exception ex)
                {
                    return UnsupportedVfCurve("Afterburner VF 曲线读取异常：" + ex.Message);
                }
            }

            /// <summary>
            /// True only when all three entries that TryReadAfterburnerVfCurveSnapshot requires are
            /// present; the optional range entry is left out.
            /// </summary>
            private bool HasAfterburnerVfCurveReadChain()
            {
                return
                    GetNvapiDelegate<NvapiPrivateVfCurveReadDelegate>(_queryInterface, NvapiPrivateVfCurveInfoId) != null
                    && GetNvapiDelegate<NvapiPrivateVfCurveReadDelegate>(_queryInterface, NvapiPrivateVfCurveAdjustedReadId) != null
                    && GetNvapiDelegate<NvapiPrivateVfCurveReadDelegate>(_queryInterface, NvapiPrivateVfCurveReadId) != null;
            }

            /// <summary>
            /// Reads in a fixed order: the optional range, then context info, the adjusted table
            /// and the offset table. The adjusted and offset requests both carry context bytes
            /// copied from the info response, so info must succeed first. On any failure the
            /// snapshot stays null and message holds the reason.
            /// </summary>
            private bool TryReadAfterburnerVfCurveSnapshot(
                IntPtr gpu,
                out AfterburnerVfCurveSnapshot snapshot,
                out string message)
            {
                snapshot = null;
                NvapiPrivateVfCurveReadDelegate range = GetNvapiDelegate<NvapiPrivateVfCurveReadDelegate>(
                    _queryInterface,
                    NvapiPrivateVfCurveRangeId);
                NvapiPrivateVfCurveReadDelegate info = GetNvapiDelegate<NvapiPrivateVfCurveReadDelegate>(
                    _queryInterface,
                    NvapiPrivateVfCurveInfoId);
                NvapiPrivateVfCurveReadDelegate adjusted = GetNvapiDelegate<NvapiPrivateVfCurveReadDelegate>(
                    _queryInterface,
                    NvapiPrivateVfCurveAdjustedReadId);
                NvapiPrivateVfCurveReadDelegate read = GetNvapiDelegate<NvapiPrivateVfCurveReadDelegate>(
                    _queryInterface,
                    NvapiPrivateVfCurveReadId);
                if (info == null || adjusted == null || read == null)
                {
                    message = "缺少 VF context / adjusted / offset 私有入口。";
                    return false;
                }

                byte[] rangeBuffer = CreateAfterburnerVfRequestBuffer(AfterburnerVfCurveRangeBufferSize);
                // Defaults apply when the range entry is missing or returns a nonzero status: raw
                // indexes 0 through 126.
                int minRawIndex = 0;
                int maxRawIndex = 126;
                if (range != null
                    && InvokePinned(rangeBuffer, ptr => range.Invoke(gpu, ptr, IntPtr.Zero, IntPtr.Zero)) == 0)
                {
                    ReadAfterburnerVfCorePointRange(rangeBuffer, out minRawIndex, out maxRawIndex);
                }

                byte[] infoBuffer = CreateAfterburnerVfRequestBuffer(AfterburnerVfCurveInfoBufferSize);
                int infoStatus = InvokePinned(infoBuffer, ptr => info.Invoke(gpu, ptr, IntPtr.Zero, IntPtr.Zero));
                if (infoStatus != 0)
                {
                    message = "context 读取失败：" + NvapiStatusMessage(infoStatus);
                    return false;
                }

                byte[] adjustedBuffer = CreateAfterburnerVfCurveBuffer(infoBuffer, AfterburnerVfCurveAdjustedBufferSize);
                int adjustedStatus = InvokePinned(adjustedBuffer, ptr => adjusted.Invoke(gpu, ptr, IntPtr.Zero, IntPtr.Zero));
                if (adjustedStatus != 0)
                {
                    message = "adjusted VF 表读取失败：" + NvapiStatusMessage(adjustedStatus);
                    return false;
                }

                byte[] offsetBuffer = CreateAfterburnerVfCurveBuffer(infoBuffer, AfterburnerVfCurveBufferSize);
                int readStatus = InvokePinned(offsetBuffer, ptr => read.Invoke(gpu, ptr, IntPtr.Zero, IntPtr.Zero));
                if (readStatus != 0)
                {
                    message = "offset VF 表读取失败：" + NvapiStatusMessage(readStatus);
                    return false;
                }

                // Indexes are clamped into 0..126, and a range that is still inverted falls back
                // to the full range. For example, a reported 80..20 becomes 0..126, while 5..140
                // becomes 5..126.
                snapshot = new AfterburnerVfCurveSnapshot
                {
                    adjustedBuffer = adjustedBuffer,
                    offsetBuffer = offsetBuffer,
                    minRawIndex = Math.Max(0, Math.Min(126, minRawIndex)),
                    maxRawIndex = Math.Max(0, Math.Min(126, maxRawIndex))
                };
                if (snapshot.maxRawIndex < snapshot.minRawIndex)
                {
                    snapshot.minRawIndex = 0;
                    snapshot.maxRawIndex = 126;
                }
                message = "ok";
                return true;
            }

            /// <summary>
            /// Every request starts with its own byte length as a UInt32 at offset 0; the remaining
            /// bytes are zero.
            /// </summary>
            private static byte[] CreateAfterburnerVfRequestBuffer(int size)
            {
                byte[] buffer = new byte[size];
                WriteUInt32(buffer, 0, (uint)size);
                return buffer;
            }

            /// <summary>
            /// Copies AfterburnerVfCurveContextSize bytes from byte 4 of the info response to the
            /// same position in the new request. When IsRangeAvailable rejects that span in either
            /// buffer, the request keeps only its size header.
            /// </summary>
            private static byte[] CreateAfterburnerVfCurveBuffer(byte[] infoBuffer, int size)
            {
                byte[] buffer = CreateAfterburnerVfRequestBuffer(size);
                if (IsRangeAvailable(infoBuffer, 4, AfterburnerVfCurveContextSize)
                    && IsRangeAvailable(buffer, 4, AfterburnerVfCurveContextSize))
                {
                    Buffer.BlockCopy(infoBuffer, 4, buffer, 4, AfterburnerVfCurveContextSize);
                }
                return buffer;
            }

            /// <summary>
            /// Sets the voltage window to the visible limits, the frequency range to zero,
            /// selectedIndex to -1 and the point list to empty, with both writable flags off.
            /// </summary>
            private static GpuVfCurve UnsupportedVfCurve(string message)
            {
                return new GpuVfCurve
                {
                    supported = false,
                    perPointWritable = false,
                    lockWritable = false,
                    minVoltageMv = AfterburnerVfVisibleMinVoltageMv,
                    maxVoltageMv = AfterburnerVfVisibleMaxVoltageMv,
                    minFrequencyMhz = 0,
                    maxFrequencyMhz = 0,
                    selectedIndex = -1,
                    points = new List<GpuVfCurvePoint>(),
                    message = message
                };
            }

            /// <summary>
            /// Builds one buffer laid out like the offset table: each 36-byte record keeps its
            /// offset at +0 and gains base kHz at +4, adjusted kHz at +8 and voltage in microvolts
            /// at +12. Only indexes inside the snapshot's raw range are filled, and only where the
            /// adjusted table holds a positive frequency and voltage; all other records keep the
            /// offset table's bytes.
            /// </summary>
            private static byte[] BuildAfterburnerVfDisplayBuffer(AfterburnerVfCurveSnapshot snapshot)
            {
                byte[] display = (byte[])snapshot.offsetBuffer.Clone();
                for (int rawIndex = snapshot.minRawIndex; rawIndex <= snapshot.maxRawIndex; rawIndex++)
                {
                    // Adjusted records are 28 bytes each, starting at byte 36, with frequency in
                    // kHz at +8 and voltage in microvolts at +12.
                    int adjustedBase = 36 + rawIndex * 28;
                    int curveBase = AfterburnerVfCurveRecordOffset + rawIndex * 36;
                    int adjustedKHz = ReadInt32(snapshot.adjustedBuffer, adjustedBase + 8);
                    int adjustedUv = ReadInt32(snapshot.adjustedBuffer, adjustedBase + 12);
                    int offsetKHz = ReadInt32(snapshot.offsetBuffer, curveBase);
                    if (adjustedKHz > 0 && adjustedUv > 0)
                    {
                        // The base is the adjusted frequency minus the current offset, floored at
                        // 0: adjusted 1950000 kHz with an offset of 100000 kHz gives a base of
                        // 1850000 kHz.
                        int baseKHz = Math.Max(0, adjustedKHz - offsetKHz);
                        WriteInt32(display, curveBase + 4, baseKHz);
                        WriteInt32(display, curveBase + 8, adjustedKHz);
                        WriteInt32(display, curveBase + 12, adjustedUv);
                    }
                }
                return display;
            }

            /// <summary>
            /// Takes every raw index whose voltage lies inside the visible window and pairs it with
            /// its offset and total frequency; the frequency limits come from the baseline clock
            /// range through GetAfterburnerVfDisplayRange.
            /// </summary>
            private static GpuVfCurve BuildAfterburnerVfCurve(
                byte[] buffer,
                int minClockMhz,
                int maxClockMhz,
                SmiCapabilities smi,
                GpuTelemetry telemetry)
            {
                int frequencyMin;
                int frequencyMax;
                GetAfterburnerVfDisplayRange(minClockMhz, maxClockMhz, telemetry, out frequencyMin, out frequencyMax);

                List<GpuVfCurvePoint> points = new List<GpuVfCurvePoint>();
                for (int rawIndex = 0; rawIndex < AfterburnerVfCurvePointCount; rawIndex++)
                {
                    int voltageMv = ReadAfterburnerVfVoltageMv(buffer, rawIndex);
                    if (voltageMv >= AfterburnerVfVisibleMinVoltageMv && voltageMv <= AfterburnerVfVisibleMaxVoltageMv)
                    {
                        int curveBase = AfterburnerVfCurveRecordOffset + rawIndex * 36;
                        // Offsets are stored in kHz and shown in whole MHz, so 105000 kHz becomes
                        // 105 MHz. The total frequency is base plus offset, floored at 0.
                        int offsetMhz = (int)Math.Round(ReadInt32(buffer, curveBase) / 1000.0);
                        int baseFrequencyMhz = ReadAfterburnerVfBaseFrequencyMhz(buffer, rawIndex, frequencyMin, frequencyMax);
                        int totalFrequencyMhz = Math.Max(0, baseFrequencyMhz + offsetMhz);
                        points.Add(new GpuVfCurvePoint
                        {
                            index = rawIndex,
                            voltageMv = voltageMv,
                            frequencyMhz = totalFrequencyMhz,
                            offsetMhz = offsetMhz,
                            locked = false
                        });
                    }
                }

                // The chart range pads the point range by 150 MHz below (never under 0) and 250
                // MHz above, so points from 210 to 2000 MHz give 60..2250. With no points, the
                // display-range limits are padded instead.
                int minFrequency = points.Count > 0 ? points.Min(p => p.frequencyMhz) : frequencyMin;
                int maxFrequency = points.Count > 0 ? points.Max(p => p.frequencyMhz) : frequencyMax;
                bool hasWritableOffset = false;
                // The first and last offsets only feed the message text.
                int firstOffset = points.Count > 0 ? points[0].offsetMhz : 0;
                int lastOffset = points.Count > 0 ? points[points.Count - 1].offsetMhz : 0;
                return new GpuVfCurve
                {
                    supported = points.Count > 0,
                    perPointWritable = hasWritableOffset,
                    lockWritable = false,
                    minVoltageMv = AfterburnerVfVisibleMinVoltageMv,
                    maxVoltageMv = AfterburnerVfVisibleMaxVoltageMv,
                    minFrequencyMhz = Math.Max(0, minFrequency - 150),
                    maxFrequencyMhz = maxFrequency + 250,
                    selectedIndex = -1,
                    points = points,
                    message = "已从 Afterburner 同款 NVAPI VF 表读取 "
                        + points.Count.ToString(CultureInfo.InvariantCulture)
                        + " 个可视电压点；频率来自 adjusted VF 表，offset 来自驱动真实回读。"
                        + " 首尾 offset="
                        + firstOffset.ToString(CultureInfo.InvariantCulture)
                        + "/"
                        + lastOffset.ToString(CultureInfo.InvariantCulture)
                        + " MHz。"
                };
            }

            /// <summary>
            /// Turns the caller's JSON curve into raw-index writes. Each taken point's offset is
            /// its requested frequency minus the base frequency read from the display buffer at the
            /// resolved raw index.
            /// </summary>
            private static List<AfterburnerVfWritePoint> BuildAfterburnerVfWritePlan(
                JsonElement curve,
                byte[] displayBuffer,
                int minClockMhz,
                int maxClockMhz,
                GpuTelemetry telemetry)
            {
                List<AfterburnerVfWritePoint> plan = new List<AfterburnerVfWritePoint>();
                JsonElement pointsElement;
                if (!curve.TryGetProperty("points", out pointsElement) || pointsElement.ValueKind != JsonValueKind.Array)
                {
                    return plan;
                }

                int frequencyMin;
                int frequencyMax;
                GetAfterburnerVfDisplayRange(minClockMhz, maxClockMhz, telemetry, out frequencyMin, out frequencyMax);

                bool lockSelected;
                JsonElement lockSelectedElement;
                lockSelected = curve.TryGetProperty("lockSelected", out lockSelectedElement)
                    && lockSelectedElement.ValueKind == JsonValueKind.True;
                // selectedIndex counts positions in the points array, not raw indexes, which is
                // why it is compared with the enumeration counter.
                int selectedIndex = ReadInt(curve, "selectedIndex", -1);
                HashSet<int> seenRawIndexes = new HashSet<int>();
                int index = -1;
                foreach (JsonElement point in pointsElement.EnumerateArray())
                {
                    index++;
                    // In lock mode only the point at selectedIndex is taken, and only if its
                    // locked property is true, so the plan holds at most one point.
                    if (lockSelected)
                    {
                        if (index != selectedIndex)
                        {
                            continue;
                        }

                        JsonElement locked;
                        if (!(point.TryGetProperty("locked", out locked) && locked.ValueKind == JsonValueKind.True))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        JsonElement changed;
                        // An explicit changed flag takes precedence: a point with changed set to
                        // anything but true is skipped even when its offset is nonzero. Without
                        // the flag, only a nonzero offsetMhz admits the point.
                        if (point.TryGetProperty("changed", out changed))
                        {
                            if (changed.ValueKind != JsonValueKind.True)
                            {
                                continue;
                            }
                        }
                        else if (Math.Abs(ReadInt(point, "offsetMhz", 0)) <= 0)
                        {
                            continue;
                        }
                    }

                    int voltageMv = ReadInt(point, "voltageMv", 0);
                    int frequencyMhz = ReadInt(point, "frequencyMhz", 0);
                    int rawIndex = ResolveAfterburnerRawIndexForPoint(point, displayBuffer, voltageMv);
                    // Drops points that cannot be resolved, have no positive frequency, or map to
                    // a raw index already planned; the first point for a raw index wins, because
                    // HashSet.Add returns false on a repeat.
                    if (rawIndex < 0 || frequencyMhz <= 0 || !seenRawIndexes.Add(rawIndex))
                    {
                        continue;
                    }

                    int baseFrequencyMhz = ReadAfterburnerVfBaseFrequencyMhz(displayBuffer, rawIndex, frequencyMin, frequencyMax);
                    // The offset is the requested total minus the base, in kHz, clamped to
                    // -2000000..3000000. For example, a 1905 MHz target over an 1800 MHz base
                    // gives 105000 kHz.
                    int offsetKHz = Math.Max(-2000000, Math.Min(3000000, (frequencyMhz - baseFrequencyMhz) * 1000));
                    plan.Add(new AfterburnerVfWritePoint
                    {
                        rawIndex = rawIndex,
                        voltageMv = voltageMv,
                        frequencyMhz = frequencyMhz,
                        offsetKHz = offsetKHz
                    });
                }
                return plan;
            }

            /// <summary>
            /// Prefers the stored index when it lies inside the table and its display voltage
            /// agrees within 5 mV, or either voltage is 0 or less. Otherwise it searches the
            /// display buffer for the voltage, and as a last resort converts the voltage directly.
            /// Index 40 showing 850 mV accepts a point at 853 mV but not one at 860 mV.
            /// </summary>
            private static int ResolveAfterburnerRawIndexForPoint(JsonElement point, byte[] displayBuffer, int voltageMv)
            {
                int storedIndex = ReadInt(point, "index", -1);
                if (storedIndex >= 0 && storedIndex < AfterburnerVfCurvePointCount)
                {
                    int displayVoltage = ReadAfterburnerVfVoltageMv(displayBuffer, storedIndex);
                    if (displayVoltage <= 0 || voltageMv <= 0 || Math.Abs(displayVoltage - voltageMv) <= 5)
                    {
                        return storedIndex;
                    }
                }

                storedIndex = FindAfterburnerRawIndexByVoltage(displayBuffer, voltageMv);
                if (storedIndex >= 0)
                {
                    return storedIndex;
                }

                return VoltageToAfterburnerRawIndex(voltageMv);
            }

            /// <summary>
            /// Builds one entry per raw index, each with a zero offset. The voltage is derived from
            /// AfterburnerVfRawMinVoltageMv and AfterburnerVfVoltageStepMv, and the frequency stays
            /// 0 because only the offset is written.
            /// </summary>
            private static List<AfterburnerVfWritePoint> BuildAfterburnerVfResetPlan()
            {
                var result = new List<AfterburnerVfWritePoint>();
                for (int rawIndex = 0; rawIndex < AfterburnerVfCurvePointCount; rawIndex++)
                {
                    int targetVoltageMv = (int)Math.Round(AfterburnerVfRawMinVoltageMv + rawIndex * AfterburnerVfVoltageStepMv);

                    result.Add(new AfterburnerVfWritePoint
                    {
                        rawIndex = rawIndex,
                        voltageMv = targetVoltageMv,
                        frequencyMhz = 0,
                        offsetKHz = 0
                    });
                }
                return result;
            }
        }
    }
}
