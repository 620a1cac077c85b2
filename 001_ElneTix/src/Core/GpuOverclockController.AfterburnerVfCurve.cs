/*
 * Reads, writes and resets a GPU voltage/frequency curve through private NVAPI entry points, and
 * applies or clears a runtime lock on a single selected point. Each public entry creates its own
 * short-lived client, resolves the GPU by index and reads a snapshot made of an "adjusted" table
 * and an "offset" table. It merges the two into a display buffer from which both the rendered
 * curve and the write plan take their base frequencies. Apply and reset patch a copy of the offset
 * buffer, write it, read it back and verify it before the runtime lock step runs. Each failure
 * returns a result or unsupported curve carrying a message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.Json;

namespace ElneTix.Core
{
    public sealed partial class GpuOverclockController
    {
        #region NVAPI cold path

        private sealed partial class NvapiClient : IDisposable
        {
            /// <summary>
            /// Applies a curve from JSON in fixed order: read snapshot, get the clock range, build
            /// the plan, patch a copy of the offset buffer, write it, read it back, verify, then
            /// the optional lock. A failure at any step returns at once, so the lock is never sent
            /// unless the read-back matched.
            /// </summary>
            public static NvapiApplyResult TryApplyAfterburnerVfCurve(int index, JsonElement curve, SmiCapabilities smi, GpuTelemetry telemetry)
            {
                try
                {
                    string initializeMessage;
                    // Enumeration is turned off, so the GPU is only looked up by the given index;
                    // disposing the client at the end of the using block releases it on every
                    // return path.
                    using (var client = TryCreate(out initializeMessage, allowGpuEnumeration: false))
                    {
                        if (client == null)
                            return new NvapiApplyResult { available = false, success = false, message = initializeMessage };

                        IntPtr gpu;
                        string gpuMessage;
                        if (!client.TryGetGpu(index, out gpu, out gpuMessage))
                            return new NvapiApplyResult { available = true, success = false, message = gpuMessage };

                        // Both entries must resolve before anything is read; available is true
                        // when only one of them resolves, so callers can tell a partly exposed
                        // driver from one with neither entry.
                        var readDelegate = GetNvapiDelegate<NvapiPrivateVfCurveReadDelegate>(client._queryInterface, NvapiPrivateVfCurveReadId);
                        var writeDelegate = GetNvapiDelegate<NvapiPrivateVfCurveWriteDelegate>(client._queryInterface, NvapiPrivateVfCurveWriteId);
                        if (readDelegate == null || writeDelegate == null)
                            return new NvapiApplyResult { available = readDelegate != null || writeDelegate != null, success = false, message = "当前驱动未同时开放 Afterburner VF 曲线读/写入口。" };

                        AfterburnerVfCurveSnapshot snapshot;
                        string readMessage;
                        // This snapshot supplies the offset buffer that is later patched, so every
                        // record not in the plan is written back with the value the driver just
                        // reported.
                        if (!client.TryReadAfterburnerVfCurveSnapshot(gpu, out snapshot, out readMessage))
                            return new NvapiApplyResult { available = true, success = false, message = "Afterburner VF 曲线读取失败：" + readMessage };

                        int minClockMhz, maxClockMhz;
                        // Without a baseline clock range the base frequency per point cannot be
                        // derived, so writing is refused rather than computing offsets against a
                        // guess.
                        if (!client.TryGetGraphicsClockRange(gpu, smi, telemetry, out minClockMhz, out maxClockMhz))
                            return new NvapiApplyResult { available = true, success = false, message = "Afterburner VF 曲线：无法读取 P-State 基线频率，已拒绝写入。" };

                        // The display buffer carries the same base frequencies the UI was drawn
                        // from, so a target in MHz turns into the same offset it showed; the
                        // target buffer is a separate clone so the display values never reach the
                        // driver.
                        byte[] displayBuffer = BuildAfterburnerVfDisplayBuffer(snapshot);
                        byte[] targetBuffer = (byte[])snapshot.offsetBuffer.Clone();
                        // An empty plan means no point passed the selection rules or every
                        // candidate was rejected, and nothing is written.
                        var writePlan = BuildAfterburnerVfWritePlan(curve, displayBuffer, minClockMhz, maxClockMhz, telemetry);
                        if (writePlan.Count == 0)
                            return new NvapiApplyResult { available = true, success = false, message = "Afterburner VF 曲线：没有可写入的有效电压点。" };

                        foreach (var point in writePlan)
                        {
                            // Records sit 0x24 bytes apart from AfterburnerVfCurveRecordOffset and
                            // the offset in kHz is the first int of each; raw index 10 lands at
                            // AfterburnerVfCurveRecordOffset + 360.
                            int offset = AfterburnerVfCurveRecordOffset + point.rawIndex * 0x24;
                            WriteInt32(targetBuffer, offset, point.offsetKHz);
                        }

                        // InvokePinned keeps the managed array fixed in memory while the driver
                        // reads it through the pointer; the two trailing arguments are passed as
                        // zero pointers.
                        int writeStatus = InvokePinned(targetBuffer, ptr =>
                            writeDelegate(gpu, ptr, IntPtr.Zero, IntPtr.Zero));
                        if (writeStatus != 0)
                            return new NvapiApplyResult { available = true, success = false, message = "Afterburner VF 曲线写入失败：" + NvapiStatusMessage(writeStatus) };

                        AfterburnerVfCurveSnapshot verifySnapshot;
                        string verifyReadMessage;
                        // A second snapshot is read because a zero status alone does not prove the
                        // driver kept the values; the new offset buffer is compared with the plan.
                        if (!client.TryReadAfterburnerVfCurveSnapshot(gpu, out verifySnapshot, out verifyReadMessage))
                            return new NvapiApplyResult { available = true, success = false, message = "Afterburner VF 曲线写入后回读失败：" + verifyReadMessage };

                        string verifyMessage;
                        if (!VerifyAfterburnerVfCurveWrite(verifySnapshot.offsetBuffer, writePlan, out verifyMessage))
                            return new NvapiApplyResult { available = true, success = false, message = "Afterburner VF 曲线写入后回读仍未匹配目标：" + verifyMessage };

                        // The lock is attempted only after the table write is confirmed;
                        // available=false from it means no lock was requested and the plain
                        // success result below is used.
                        var lockResult = client.TryApplyAfterburnerSelectedVfRuntimeLock(gpu, curve, writePlan);
                        if (lockResult.available)
                        {
                            if (!lockResult.success)
                                return lockResult;

                            // The lock result is reused and only its message is rewritten, so its
                            // target voltage and frequency fields pass through unchanged; if no
                            // voltage is set, a placeholder label stands in.
                            string targetText = lockResult.targetVoltageMv.HasValue ? lockResult.targetVoltageMv.Value.ToString(CultureInfo.InvariantCulture) + "mV" : "选中点";
                            if (lockResult.targetFrequencyMhz.HasValue)
                                targetText += " @ " + lockResult.targetFrequencyMhz.Value.ToString(CultureInfo.InvariantCulture) + "MHz";
                            lockResult.message = "Afterburner VF 曲线：已写入 " + writePlan.Count.ToString(CultureInfo.InvariantCulture) +
                                " 个电压点并回读确认；Afterburner 同款锁点已应用到 " + targetText + "。";
                            return lockResult;
                        }

                        // Target voltage and frequency are reported only when exactly one point
                        // was written, since several points have no single target.
                        return new NvapiApplyResult
                        {
                            available = true,
                            success = true,
                            message = "Afterburner VF 曲线：已写入 " + writePlan.Count.ToString(CultureInfo.InvariantCulture) +
                                " 个电压点并回读确认。",
                            targetVoltageMv = writePlan.Count == 1 ? (int?)writePlan[0].voltageMv : null,
                            targetFrequencyMhz = writePlan.Count == 1 ? (int?)writePlan[0].frequencyMhz : null
                        };
                    }
                }
                catch (Exception ex)
                {
                    // Any exception reports available=false, the same flag used when the client
                    // could not be created.
                    return new NvapiApplyResult { available = false, success = false, message = "Afterburner VF 曲线写入异常：" + ex.Message };
                }
            }

            /// <summary>
            /// Sends a runtime lock for the single planned point when the curve JSON asks for it;
            /// available=false with success=true signals "not requested" to the caller.
            /// </summary>
            private NvapiApplyResult TryApplyAfterburnerSelectedVfRuntimeLock(
                IntPtr gpu,
                JsonElement curve,
                List<AfterburnerVfWritePoint> writePlan)
            {
                JsonElement lockSelectedElement;
                // Only a JSON true counts; a missing property, false, a string "true" or a number
                // all leave the lock off.
                bool lockSelected = curve.TryGetProperty("lockSelected", out lockSelectedElement) &&
                                    lockSelectedElement.ValueKind == JsonValueKind.True;
                if (!lockSelected)
                    return new NvapiApplyResult { available = false, success = true, message = string.Empty };

                // In lock mode the plan holds only the selected point, so any count other than one
                // means the selection did not resolve to a writable point.
                if (writePlan == null || writePlan.Count != 1)
                    return new NvapiApplyResult { available = true, success = false, message = "Afterburner 同款锁点未写入：当前选中点没有形成唯一锁定目标。" };

                var selectedPoint = writePlan[0];
                if (selectedPoint.voltageMv <= 0)
                    return new NvapiApplyResult { available = true, success = false, message = "Afterburner 同款锁点未写入：目标电压无效。" };

                var pstateLimitDelegate = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateGpuPstateLimitId);
                if (pstateLimitDelegate == null)
                    return new NvapiApplyResult { available = true, success = false, message = "Afterburner 同款锁点未写入：当前驱动未开放 pstateLimit 私有写入入口。" };

                // The lock buffer takes microvolts: 950 mV becomes 950000; a voltage of zero or
                // less was rejected above.
                int targetVoltageUv = selectedPoint.voltageMv * 1000;
                byte[] lockPointBuffer = BuildAfterburnerRuntimeLockPointBuffer(targetVoltageUv);
                // The status is the raw driver return; any non-zero value is reported through
                // NvapiStatusMessage and nothing else is retried.
                int lockStatus = InvokePinned(lockPointBuffer, ptr => pstateLimitDelegate(gpu, ptr));
                if (lockStatus != 0)
                    return new NvapiApplyResult { available = true, success = false, message = "Afterburner 同款锁点未写入：" + NvapiStatusMessage(lockStatus) };

                return new NvapiApplyResult
                {
                    available = true,
                    success = true,
                    message = "Afterburner 同款锁点：已写入运行时锁定，目标 " +
                        selectedPoint.voltageMv.ToString(CultureInfo.InvariantCulture) + "mV @ " +
                        selectedPoint.frequencyMhz.ToString(CultureInfo.InvariantCulture) + "MHz。",
                    targetVoltageMv = selectedPoint.voltageMv,
                    targetFrequencyMhz = selectedPoint.frequencyMhz
                };
            }

            /// <summary>
            /// Zeroes the offsets of the points listed by BuildAfterburnerVfResetPlan, using the
            /// same read, write, read-back and verify sequence as apply, then clears the runtime
            /// lock.
            /// </summary>
            public static NvapiApplyResult TryResetAfterburnerVfCurve(int index)
            {
                try
                {
                    string initializeMessage;
                    using (var client = TryCreate(out initializeMessage, allowGpuEnumeration: false))
                    {
                        if (client == null)
                            return new NvapiApplyResult { available = false, success = false, message = initializeMessage };

                        IntPtr gpu;
                        string gpuMessage;
                        if (!client.TryGetGpu(index, out gpu, out gpuMessage))
                            return new NvapiApplyResult { available = true, success = false, message = gpuMessage };

                        var readDelegate = GetNvapiDelegate<NvapiPrivateVfCurveReadDelegate>(client._queryInterface, NvapiPrivateVfCurveReadId);
                        var writeDelegate = GetNvapiDelegate<NvapiPrivateVfCurveWriteDelegate>(client._queryInterface, NvapiPrivateVfCurveWriteId);
                        if (readDelegate == null || writeDelegate == null)
                            return new NvapiApplyResult { available = readDelegate != null || writeDelegate != null, success = false, message = "Afterburner VF 曲线归零：当前驱动未同时开放读/写入口。" };

                        AfterburnerVfCurveSnapshot snapshot;
                        string readMessage;
                        if (!client.TryReadAfterburnerVfCurveSnapshot(gpu, out snapshot, out readMessage))
                            return new NvapiApplyResult { available = true, success = false, message = "Afterburner VF 曲线归零读取失败：" + readMessage };

                        // The snapshot is cloned so records outside the reset plan are written
                        // back as read; the clock range is not needed because the target offset is
                        // fixed at zero.
                        byte[] targetBuffer = (byte[])snapshot.offsetBuffer.Clone();
                        var resetPoints = BuildAfterburnerVfResetPlan();

                        foreach (var point in resetPoints)
                        {
                            // Same record stride as apply: the first int of each 0x24-byte record
                            // is set to 0 kHz.
                            int offset = AfterburnerVfCurveRecordOffset + point.rawIndex * 0x24;
                            WriteInt32(targetBuffer, offset, 0);
                        }

                        int writeStatus = InvokePinned(targetBuffer, ptr =>
                            writeDelegate(gpu, ptr, IntPtr.Zero, IntPtr.Zero));
                        if (writeStatus != 0)
                            return new NvapiApplyResult { available = true, success = false, message = "Afterburner VF 曲线归零写入失败：" + NvapiStatusMessage(writeStatus) };

                        AfterburnerVfCurveSnapshot verifySnapshot;
                        string verifyReadMessage;
                        if (!client.TryReadAfterburnerVfCurveSnapshot(gpu, out verifySnapshot, out verifyReadMessage))
                            return new NvapiApplyResult { available = true, success = false, message = "Afterburner VF 曲线归零后回读失败：" + verifyReadMessage };

                        string verifyMessage;
                        // VerifyAfterburnerVfCurveWrite takes the reset plan here, so the
                        // read-back is checked against the listed points.
                        if (!VerifyAfterburnerVfCurveWrite(verifySnapshot.offsetBuffer, resetPoints, out verifyMessage))
                            return new NvapiApplyResult { available = true, success = false, message = "Afterburner VF 曲线归零后回读仍未匹配目标：" + verifyMessage };

                        string runtimeMessage;
                        // Runs only after the zeroed table is confirmed; on failure the reply says
                        // the offsets were zeroed but the lock was not cleared.
                        if (!client.ApplyAfterburnerRuntimeLockReset(gpu, out runtimeMessage))
                            return new NvapiApplyResult { available = true, success = false, message = "Afterburner VF 曲线：已将全部电压点 offset 归零并回读确认，但运行时锁定清除失败。" };

                        return new NvapiApplyResult
                        {
                            available = true,
                            success = true,
                            message = "Afterburner VF 曲线：已将全部电压点 offset 归零并回读确认；" + runtimeMessage
                        };
                    }
                }
                catch (Exception ex)
                {
                    return new NvapiApplyResult { available = false, success = false, message = "Afterburner VF 曲线归零异常：" + ex.Message };
                }
            }

            /// <summary>
            /// Clears the runtime lock by sending two clear buffers through the pstateLimit entry,
            /// one with selector 6 and one with selector 0.
            /// </summary>
            private bool ApplyAfterburnerRuntimeLockReset(IntPtr gpu, out string message)
            {
                var pstateLimitDelegate = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateGpuPstateLimitId);
                if (pstateLimitDelegate == null)
                {
                    message = "运行时锁定清除：当前驱动未开放 pstateLimit 私有写入入口。";
                    return false;
                }

                // Selector 6 matches the value the point lock buffer writes at the same 0x0C
                // field, so the first call undoes the kind of lock
                // TryApplyAfterburnerSelectedVfRuntimeLock sets.
                byte[] pointResetBuffer = BuildAfterburnerRuntimeLockClearBuffer(6);
                byte[] frequencyResetBuffer = BuildAfterburnerRuntimeLockClearBuffer(0);
                // Both calls are always made, even if the first fails, and both statuses are put
                // in the message so a partial clear can be seen.
                int pointStatus = InvokePinned(pointResetBuffer, ptr => pstateLimitDelegate(gpu, ptr));
                int frequencyStatus = InvokePinned(frequencyResetBuffer, ptr => pstateLimitDelegate(gpu, ptr));
                if (pointStatus != 0 || frequencyStatus != 0)
                {
                    message = "运行时锁定清除失败：point=" + NvapiStatusMessage(pointStatus) +
                        "；frequency=" + NvapiStatusMessage(frequencyStatus);
                    return false;
                }

                message = "运行时锁定已清除。";
                return true;
            }

            /// <summary>
            /// Builds the fixed-size 0x310-byte lock request; only the header and the target
            /// voltage in microvolts at 0x1C differ from the clear buffer.
            /// </summary>
            private static byte[] BuildAfterburnerRuntimeLockPointBuffer(int targetVoltageUv)
            {
                byte[] data = new byte[0x310];
                WriteUInt32(data, 0x00, 0x0002030C);
                WriteInt32(data, 0x08, 0x00000001);
                WriteInt32(data, 0x0C, 0x00000006);
                WriteInt32(data, GpuMonTgpWattPolicyIndexOffset, 0x00000003);
                WriteInt32(data, 0x1C, targetVoltageUv);
                WriteInt32(data, AfterburnerVfCurveContextSize, 0);
                return data;
            }

            /// <summary>
            /// Same layout as the lock buffer, but with the caller's selector at 0x0C, zero at the
            /// GpuMonTgpWattPolicyIndexOffset field and zero voltage.
            /// </summary>
            private static byte[] BuildAfterburnerRuntimeLockClearBuffer(int selector)
            {
                byte[] data = new byte[0x310];
                WriteUInt32(data, 0x00, 0x0002030C);
                WriteInt32(data, 0x08, 0x00000001);
                WriteInt32(data, 0x0C, selector);
                WriteInt32(data, GpuMonTgpWattPolicyIndexOffset, 0x00000000);
                WriteInt32(data, 0x1C, 0);
                WriteInt32(data, AfterburnerVfCurveContextSize, 0);
                return data;
            }

            /// <summary>
            /// Reads the curve for display; it never writes, and whether the write entry resolves
            /// only sets the writability flags on the result.
            /// </summary>
            public static GpuVfCurve TryReadAfterburnerVfCurve(
                int index,
                SmiCapabilities smi,
                GpuTelemetry telemetry)
            {
                try
                {
                    string initializeMessage;
                    using (var client = TryCreate(out initializeMessage, allowGpuEnumeration: false))
                    {
                        if (client == null)
                            return UnsupportedVfCurve("Afterburner VF 曲线读取不可用：" + initializeMessage);

                        IntPtr gpu;
                        string gpuMessage;
                        if (!client.TryGetGpu(index, out gpu, out gpuMessage))
                            return UnsupportedVfCurve("Afterburner VF 曲线读取不可用：" + gpuMessage);

                        // The range entry is not needed here; TryReadAfterburnerVfCurveSnapshot
                        // falls back to the full index range without it.
                        if (!client.HasAfterburnerVfCurveReadChain())
                            return UnsupportedVfCurve("当前 NVIDIA 驱动未开放 Afterburner VF 曲线读取入口。");

                        var writeDelegate = GetNvapiDelegate<NvapiPrivateVfCurveWriteDelegate>(client._queryInterface, NvapiPrivateVfCurveWriteId);
                        // Write access is a separate entry, so a driver that exposes only reads
                        // still gets a drawable curve that is marked read-only.
                        bool allowChanges = writeDelegate != null;

                        AfterburnerVfCurveSnapshot snapshot;
                        string readMessage;
                        if (!client.TryReadAfterburnerVfCurveSnapshot(gpu, out snapshot, out readMessage))
                            return UnsupportedVfCurve("Afterburner VF 曲线读取失败：" + readMessage);

                        int minClockMhz;
                        int maxClockMhz;
                        if (!client.TryGetGraphicsClockRange(gpu, smi, telemetry, out minClockMhz, out maxClockMhz))
                            return UnsupportedVfCurve("已读取 Afterburner VF offset 表，但没有拿到可用于绘制的 P-State 基线频率。");

                        byte[] displayBuffer = BuildAfterburnerVfDisplayBuffer(snapshot);
                        // Uses the same display buffer and clock range as
                        // BuildAfterburnerVfWritePlan, so the offsets a user edits match the base
                        // frequencies shown.
                        GpuVfCurve curve = BuildAfterburnerVfCurve(displayBuffer, minClockMhz, maxClockMhz, smi, telemetry);
                        if (curve.points.Count == 0)
                            return UnsupportedVfCurve("Afterburner VF 曲线读取成功，但可视电压区间没有有效点。");

                        // BuildAfterburnerVfCurve always returns both flags false; they are set
                        // here from the actual write entry check.
                        curve.perPointWritable = allowChanges;
                        curve.lockWritable = allowChanges;
                        return curve;
                    }
                }
                catch (Exception ex)
                {
                    return UnsupportedVfCurve("Afterburner VF 曲线读取异常：" + ex.Message);
                }
            }

            /// <summary>
            /// Checks only the three entries a snapshot needs; the range entry is optional and is
            /// not checked.
            /// </summary>
            private bool HasAfterburnerVfCurveReadChain()
            {
                return GetNvapiDelegate<NvapiPrivateVfCurveReadDelegate>(_queryInterface, NvapiPrivateVfCurveInfoId) != null &&
                    GetNvapiDelegate<NvapiPrivateVfCurveReadDelegate>(_queryInterface, NvapiPrivateVfCurveAdjustedReadId) != null &&
                    GetNvapiDelegate<NvapiPrivateVfCurveReadDelegate>(_queryInterface, NvapiPrivateVfCurveReadId) != null;
            }

            /// <summary>
            /// Builds a snapshot from up to four driver calls: optional range, then info, adjusted
            /// and offset tables, in that order because the table buffers copy their header from
            /// the info reply.
            /// </summary>
            private bool TryReadAfterburnerVfCurveSnapshot(
                IntPtr gpu,
                out AfterburnerVfCurveSnapshot snapshot,
                out string message)
            {
                snapshot = null;
                // The range entry may be absent; info, adjusted and read are mandatory and checked
                // below.
                var rangeDelegate = GetNvapiDelegate<NvapiPrivateVfCurveReadDelegate>(_queryInterface, NvapiPrivateVfCurveRangeId);
                var infoDelegate = GetNvapiDelegate<NvapiPrivateVfCurveReadDelegate>(_queryInterface, NvapiPrivateVfCurveInfoId);
                var adjustedDelegate = GetNvapiDelegate<NvapiPrivateVfCurveReadDelegate>(_queryInterface, NvapiPrivateVfCurveAdjustedReadId);
                var readDelegate = GetNvapiDelegate<NvapiPrivateVfCurveReadDelegate>(_queryInterface, NvapiPrivateVfCurveReadId);
                if (infoDelegate == null || adjustedDelegate == null || readDelegate == null)
                {
                    message = "缺少 VF context / adjusted / offset 私有入口。";
                    return false;
                }

                // Defaults cover raw indexes 0 through 126; they are kept if the range entry is
                // missing or returns non-zero.
                byte[] rangeRequestBuffer = CreateAfterburnerVfRequestBuffer(AfterburnerVfCurveRangeBufferSize);
                int minRawIndex = 0;
                int maxRawIndex = 126;
                if (rangeDelegate != null)
                {
                    int rangeStatus = InvokePinned(rangeRequestBuffer, ptr =>
                        rangeDelegate(gpu, ptr, IntPtr.Zero, IntPtr.Zero));
                    if (rangeStatus == 0)
                        ReadAfterburnerVfCorePointRange(rangeRequestBuffer, out minRawIndex, out maxRawIndex);
                }

                // The info reply is kept and reused as the source of the context bytes for both
                // table requests.
                byte[] infoRequestBuffer = CreateAfterburnerVfRequestBuffer(AfterburnerVfCurveInfoBufferSize);
                int infoStatus = InvokePinned(infoRequestBuffer, ptr =>
                    infoDelegate(gpu, ptr, IntPtr.Zero, IntPtr.Zero));
                if (infoStatus != 0)
                {
                    message = "context 读取失败：" + NvapiStatusMessage(infoStatus);
                    return false;
                }

                // Adjusted holds the driver's effective frequency and voltage per point; a failure
                // here aborts before the offset table is read.
                byte[] adjustedBuffer = CreateAfterburnerVfCurveBuffer(infoRequestBuffer, AfterburnerVfCurveAdjustedBufferSize);
                int adjustedStatus = InvokePinned(adjustedBuffer, ptr =>
                    adjustedDelegate(gpu, ptr, IntPtr.Zero, IntPtr.Zero));
                if (adjustedStatus != 0)
                {
                    message = "adjusted VF 表读取失败：" + NvapiStatusMessage(adjustedStatus);
                    return false;
                }

                // Offset holds the per-point offsets in kHz that apply and reset later patch and
                // write back.
                byte[] offsetBuffer = CreateAfterburnerVfCurveBuffer(infoRequestBuffer, AfterburnerVfCurveBufferSize);
                int offsetStatus = InvokePinned(offsetBuffer, ptr =>
                    readDelegate(gpu, ptr, IntPtr.Zero, IntPtr.Zero));
                if (offsetStatus != 0)
                {
                    message = "offset VF 表读取失败：" + NvapiStatusMessage(offsetStatus);
                    return false;
                }

                // Range bounds are clamped into 0..126, so a driver reply such as 130 becomes 126
                // and -3 becomes 0.
                snapshot = new AfterburnerVfCurveSnapshot
                {
                    adjustedBuffer = adjustedBuffer,
                    offsetBuffer = offsetBuffer,
                    minRawIndex = Math.Max(0, Math.Min(126, minRawIndex)),
                    maxRawIndex = Math.Max(0, Math.Min(126, maxRawIndex))
                };
                // A reversed range, such as min 80 and max 20, is replaced by the full 0..126
                // range rather than giving an empty one.
                if (snapshot.maxRawIndex < snapshot.minRawIndex)
                {
                    snapshot.minRawIndex = 0;
                    snapshot.maxRawIndex = 126;
                }
                message = "ok";
                return true;
            }

            /// <summary>
            /// Every request starts with its own total size as a uint32 at offset 0; the rest is
            /// zero-filled.
            /// </summary>
            private static byte[] CreateAfterburnerVfRequestBuffer(int size)
            {
                byte[] data = new byte[size];
                WriteUInt32(data, 0, unchecked((uint)size));
                return data;
            }

            /// <summary>
            /// Copies 0x20 bytes that follow the size header in the info reply into the new
            /// request, but only when IsRangeAvailable accepts both buffers; otherwise the request
            /// keeps just its size header.
            /// </summary>
            private static byte[] CreateAfterburnerVfCurveBuffer(byte[] infoBuffer, int size)
            {
                byte[] data = CreateAfterburnerVfRequestBuffer(size);
                if (IsRangeAvailable(infoBuffer, 4, 0x20) && IsRangeAvailable(data, 4, 0x20))
                    Buffer.BlockCopy(infoBuffer, 4, data, 4, 0x20);
                return data;
            }

            /// <summary>
            /// Failure result with no points and no write access; the voltage span matches a fixed
            /// default and the frequency span is zero.
            /// </summary>
            private static GpuVfCurve UnsupportedVfCurve(string message)
            {
                return new GpuVfCurve
                {
                    supported = false,
                    perPointWritable = false,
                    lockWritable = false,
                    minVoltageMv = 700,
                    maxVoltageMv = 1250,
                    minFrequencyMhz = 0,
                    maxFrequencyMhz = 0,
                    selectedIndex = -1,
                    points = new List<GpuVfCurvePoint>(),
                    message = message
                };
            }

            /// <summary>
            /// Starts from a clone of the offset buffer and fills in each record's base, adjusted
            /// frequency and voltage from the adjusted table, for raw indexes from minRawIndex
            /// through maxRawIndex.
            /// </summary>
            private static byte[] BuildAfterburnerVfDisplayBuffer(AfterburnerVfCurveSnapshot snapshot)
            {
                byte[] buffer = (byte[])snapshot.offsetBuffer.Clone();
                for (int rawIndex = snapshot.minRawIndex; rawIndex <= snapshot.maxRawIndex; rawIndex++)
                {
                    // Adjusted records are 28 bytes apart starting at 0x24, unlike the 0x24-byte
                    // stride of offset records; frequency sits at +0x08 and voltage at +0x0C.
                    int adjOffset = 0x24 + rawIndex * 28;
                    int baseOffset = AfterburnerVfCurveRecordOffset + rawIndex * 0x24;
                    int adjustedFrequencyKHz = ReadInt32(snapshot.adjustedBuffer, adjOffset + 0x08);
                    int adjustedVoltage = ReadInt32(snapshot.adjustedBuffer, adjOffset + 0x0C);
                    int rawOffsetKHz = ReadInt32(snapshot.offsetBuffer, baseOffset);
                    // Points the driver reports with no frequency or voltage keep the cloned
                    // offset-buffer contents, so later voltage filters can drop them.
                    if (adjustedFrequencyKHz <= 0 || adjustedVoltage <= 0)
                        continue;

                    // The logical display base is adjustedKHz - rawOffsetKHz.
                    int displayBaseKHz = Math.Max(0, adjustedFrequencyKHz - rawOffsetKHz);
                    WriteInt32(buffer, baseOffset + 0x04, displayBaseKHz);
                    WriteInt32(buffer, baseOffset + 0x08, adjustedFrequencyKHz);
                    WriteInt32(buffer, baseOffset + 0x0C, adjustedVoltage);
                }

                return buffer;
            }

            /// <summary>
            /// Turns the display buffer into UI points, keeping only voltages inside the visible
            /// window and padding the frequency axis around the points.
            /// </summary>
            private static GpuVfCurve BuildAfterburnerVfCurve(
                byte[] buffer,
                int minClockMhz,
                int maxClockMhz,
                SmiCapabilities smi,
                GpuTelemetry telemetry)
            {
                int visibleMinMhz;
                int visibleMaxMhz;
                // The visible range is derived from the clock range and telemetry and is passed
                // into the base frequency read for each point.
                GetAfterburnerVfDisplayRange(minClockMhz, maxClockMhz, telemetry, out visibleMinMhz, out visibleMaxMhz);

                var points = new List<GpuVfCurvePoint>();
                // Scans all AfterburnerVfCurvePointCount records, not only the snapshot range, so
                // the voltage filter is what decides which points appear.
                for (int index = 0; index < AfterburnerVfCurvePointCount; index++)
                {
                    int voltageMv = ReadAfterburnerVfVoltageMv(buffer, index);
                    if (voltageMv < AfterburnerVfVisibleMinVoltageMv || voltageMv > AfterburnerVfVisibleMaxVoltageMv)
                        continue;

                    int recordOffset = AfterburnerVfCurveRecordOffset + index * 0x24;
                    // Stored offsets are kHz and rounded to MHz: 150000 becomes 150, and 149600
                    // also becomes 150.
                    int offsetMhz = (int)Math.Round(ReadInt32(buffer, recordOffset) / 1000.0);
                    int baseFrequencyMhz = ReadAfterburnerVfBaseFrequencyMhz(buffer, index, visibleMinMhz, visibleMaxMhz);
                    // Displayed frequency is base plus offset, floored at 0; base 1750 with offset
                    // 150 shows 1900 MHz.
                    int displayFrequencyMhz = Math.Max(0, baseFrequencyMhz + offsetMhz);
                    points.Add(new GpuVfCurvePoint
                    {
                        index = index,
                        voltageMv = voltageMv,
                        frequencyMhz = displayFrequencyMhz,
                        offsetMhz = offsetMhz,
                        locked = false
                    });
                }

                // Axis bounds follow the points when any exist, otherwise the visible range;
                // 600..2100 MHz of points gives an axis of 450..2350 MHz.
                int visibleMin = points.Count > 0 ? points.Min(p => p.frequencyMhz) : visibleMinMhz;
                int visibleMax = points.Count > 0 ? points.Max(p => p.frequencyMhz) : visibleMaxMhz;
                // Always false here; TryReadAfterburnerVfCurve overrides both writability flags
                // after the write entry check.
                bool allowChanges = false;
                int firstOffset = points.Count > 0 ? points[0].offsetMhz : 0;
                int lastOffset = points.Count > 0 ? points[points.Count - 1].offsetMhz : 0;
                return new GpuVfCurve
                {
                    supported = points.Count > 0,
                    perPointWritable = allowChanges,
                    lockWritable = false,
                    minVoltageMv = AfterburnerVfVisibleMinVoltageMv,
                    maxVoltageMv = AfterburnerVfVisibleMaxVoltageMv,
                    minFrequencyMhz = Math.Max(0, visibleMin - 150),
                    maxFrequencyMhz = visibleMax + 250,
                    selectedIndex = -1,
                    points = points,
                    message = "已从 Afterburner 同款 NVAPI VF 表读取 " +
                        points.Count.ToString(CultureInfo.InvariantCulture) +
                        " 个可视电压点；频率来自 adjusted VF 表，offset 来自驱动真实回读。" +
                        " 首尾 offset=" + firstOffset.ToString(CultureInfo.InvariantCulture) + "/" +
                        lastOffset.ToString(CultureInfo.InvariantCulture) + " MHz。"
                };
            }

            /// <summary>
            /// Turns the edited JSON points into raw-index writes with offsets in kHz, skipping
            /// unchanged, unresolvable and duplicate points.
            /// </summary>
            private static List<AfterburnerVfWritePoint> BuildAfterburnerVfWritePlan(
                JsonElement curve,
                byte[] displayBuffer,
                int minClockMhz,
                int maxClockMhz,
                GpuTelemetry telemetry)
            {
                var result = new List<AfterburnerVfWritePoint>();
                JsonElement pointsElement;
                // A missing or non-array points property gives an empty plan, which the caller
                // treats as nothing to write.
                if (!curve.TryGetProperty("points", out pointsElement) || pointsElement.ValueKind != JsonValueKind.Array)
                    return result;

                int visibleMinMhz;
                int visibleMaxMhz;
                GetAfterburnerVfDisplayRange(minClockMhz, maxClockMhz, telemetry, out visibleMinMhz, out visibleMaxMhz);
                bool lockSelected;
                JsonElement lockElement;
                // In lock mode only the point whose array position equals selectedIndex is
                // considered; with selectedIndex absent it stays -1 and no point matches.
                lockSelected = curve.TryGetProperty("lockSelected", out lockElement) && lockElement.ValueKind == JsonValueKind.True;
                int selectedIndex = ReadInt(curve, "selectedIndex", -1);
                var seenRawIndexes = new HashSet<int>();
                int jsIndex = -1;
                // jsIndex counts array positions, not the point's own index property, so
                // selectedIndex refers to position in the JSON array.
                foreach (var point in pointsElement.EnumerateArray())
                {
                    jsIndex++;
                    // The selected point must also carry locked=true itself; the curve-level flag
                    // alone is not enough.
                    if (lockSelected)
                    {
                        if (jsIndex != selectedIndex)
                            continue;
                        JsonElement pointLockElement;
                        if (!point.TryGetProperty("locked", out pointLockElement) || pointLockElement.ValueKind != JsonValueKind.True)
                            continue;
                    }
                    else
                    {
                        JsonElement changedElement;
                        // An explicit changed property wins: only JSON true passes. Without it, a
                        // point passes only if offsetMhz is non-zero, so both +20 and -20 are
                        // written.
                        if (point.TryGetProperty("changed", out changedElement))
                        {
                            if (changedElement.ValueKind != JsonValueKind.True)
                                continue;
                        }
                        else if (Math.Abs(ReadInt(point, "offsetMhz", 0)) <= 0)
                        {
                            continue;
                        }
                    }

                    int voltageMv = ReadInt(point, "voltageMv", 0);
                    int targetFrequencyMhz = ReadInt(point, "frequencyMhz", 0);
                    // Resolution prefers the point's own index, then a voltage match in the
                    // display buffer, then a computed index.
                    int rawIndex = ResolveAfterburnerRawIndexForPoint(point, displayBuffer, voltageMv);
                    // HashSet.Add returns false for a repeat, so when two points resolve to the
                    // same raw index only the first in array order is written.
                    if (rawIndex < 0 || targetFrequencyMhz <= 0 || !seenRawIndexes.Add(rawIndex))
                        continue;

                    int baseFrequencyMhz = ReadAfterburnerVfBaseFrequencyMhz(displayBuffer, rawIndex, visibleMinMhz, visibleMaxMhz);
                    // Offset is target minus the base read with the same visible range as the
                    // display; 1900 target on a 1750 base gives 150000 kHz, clamped to between
                    // -2000000 and 3000000 kHz.
                    int offsetKHz = Math.Max(-2000000, Math.Min(3000000, (targetFrequencyMhz - baseFrequencyMhz) * 1000));
                    result.Add(new AfterburnerVfWritePoint
                    {
                        rawIndex = rawIndex,
                        voltageMv = voltageMv,
                        frequencyMhz = targetFrequencyMhz,
                        offsetKHz = offsetKHz
                    });
                }

                return result;
            }

            /// <summary>
            /// Maps a UI point back to a raw record index, trusting the cached index when its
            /// voltage still agrees.
            /// </summary>
            private static int ResolveAfterburnerRawIndexForPoint(JsonElement point, byte[] displayBuffer, int voltageMv)
            {
                int cachedRawIndex = ReadInt(point, "index", -1);
                // Out-of-range cached indexes skip straight to the voltage search.
                if (cachedRawIndex >= 0 && cachedRawIndex < AfterburnerVfCurvePointCount)
                {
                    int cachedVoltageMv = ReadAfterburnerVfVoltageMv(displayBuffer, cachedRawIndex);
                    // Tolerance is 5 mV: cached 850 mV with point 853 mV keeps the cached index,
                    // 870 mV does not; if either voltage is zero or less the cached index is
                    // accepted unchecked.
                    if (cachedVoltageMv <= 0 || voltageMv <= 0 || Math.Abs(cachedVoltageMv - voltageMv) <= 5)
                        return cachedRawIndex;
                }

                // A negative result means no record matched the voltage, and the last fallback is
                // used.
                int resolvedRawIndex = FindAfterburnerRawIndexByVoltage(displayBuffer, voltageMv);
                if (resolvedRawIndex >= 0)
                    return resolvedRawIndex;

                // The value from VoltageToAfterburnerRawIndex is returned as is; a negative value
                // makes the caller skip the point.
                return VoltageToAfterburnerRawIndex(voltageMv);
            }

        }

        #endregion
    }
}
