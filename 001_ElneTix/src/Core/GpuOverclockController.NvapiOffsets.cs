/*
 * Applies NVIDIA clock-frequency offsets and reads GPU telemetry through NVAPI entry points that
 * GetNvapiDelegate resolves by numeric id from the client's query interface. Offsets are written
 * in one of two ways: a per-domain delta call that sends core (domain 0) and memory (domain 4)
 * separately, or an edit of the full P-State 2.0 table. Both ways end by reading the table back
 * and checking each requested offset. Shared helpers scan the P-state table, clamp MHz requests to
 * the reported kHz limits and convert values back to MHz. The telemetry readers pass pinned byte
 * buffers to the driver, fill only GpuTelemetry fields that are still null or blank, and return
 * false when a step fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElneTix.Core
{
    public sealed partial class GpuOverclockController
    {
        private sealed partial class NvapiClient : IDisposable
        {
            /// <summary>
            /// Sends the requested core and memory offsets one domain at a time through a delta
            /// entry resolved by id, then reads the whole P-state table back and checks every
            /// editable entry. A null offset skips that domain. The first domain that fails ends
            /// the call, so a core write that already succeeded stays applied if the memory write
            /// then fails. On success the per-domain messages are appended to the summary, joined
            /// by a full-width semicolon.
            /// </summary>
            private static NvapiApplyResult TryApplyGpumonFrequencyDeltas(NvapiClient client, IntPtr gpu, NvapiPstates20Info currentInfo, int? coreOffset, int? memoryOffset)
            {
                // A null delegate means the driver did not expose this entry, so the result is
                // marked unavailable, which lets the caller tell it apart from a failed write.
                NvapiGpuSetPstates20Delegate setFrequencyDelta = GetNvapiDelegate<NvapiGpuSetPstates20Delegate>(client._queryInterface, 0x0F4DAE6Bu);
                if (setFrequencyDelta == null)
                {
                    return new NvapiApplyResult { available = false, success = false, message = "当前 NVIDIA 驱动未开放 GPUMON frequency delta 私有写入入口。" };
                }

                var messages = new List<string>();
                if (coreOffset.HasValue)
                {
                    // Domain 0 is the entry used for the core clock; its limits come from
                    // currentInfo, the table read before any write.
                    NvapiApplyResult core = TryApplyGpumonFrequencyDelta(client, gpu, setFrequencyDelta, currentInfo, 0u, coreOffset.Value, "核心频率偏移");
                    if (!core.success)
                    {
                        return core;
                    }
                    messages.Add(core.message);
                }
                if (memoryOffset.HasValue)
                {
                    // Domain 4 is the entry used for the memory clock.
                    NvapiApplyResult memory = TryApplyGpumonFrequencyDelta(client, gpu, setFrequencyDelta, currentInfo, 4u, memoryOffset.Value, "显存频率偏移");
                    if (!memory.success)
                    {
                        return memory;
                    }
                    messages.Add(memory.message);
                }

                // A fresh read of the table is used instead of currentInfo, so the check sees what
                // the driver reports after the writes.
                NvapiPstates20Info verifyInfo = CreatePstatesInfo(2);
                int verifyStatus = client._getPstates20(gpu, ref verifyInfo);
                if (verifyStatus != 0)
                {
                    return new NvapiApplyResult { available = true, success = false, message = "GPUMON frequency delta 写入返回成功，但回读确认失败：" + NvapiStatusMessage(verifyStatus) };
                }

                string verifyMessage;
                // With both offsets null, nothing is written and this check passes with an empty
                // message, so the call reports success.
                if (!VerifyRequestedOffsets(verifyInfo, coreOffset, memoryOffset, out verifyMessage))
                {
                    return new NvapiApplyResult { available = true, success = false, message = "GPUMON frequency delta 写入后回读仍未匹配目标：" + verifyMessage };
                }
                return new NvapiApplyResult { available = true, success = true, message = "GPUMON frequency delta 频率偏移：已应用并回读确认。" + (messages.Count > 0 ? " " + string.Join("；", messages) : string.Empty) };
            }

            /// <summary>
            /// Writes one domain's offset as a one-entry table: a single P-state with id 0 and a
            /// single clock that carries only domainId and the delta in kHz. The clamp limits come
            /// from the first editable entry for that domain in currentInfo; if there is none,
            /// nothing is sent. The success message reports the clamped value converted back to
            /// MHz, which differs from the request when the request fell outside the limits.
            /// </summary>
            private static NvapiApplyResult TryApplyGpumonFrequencyDelta(NvapiClient client, IntPtr gpu, NvapiGpuSetPstates20Delegate setFrequencyDelta, NvapiPstates20Info currentInfo, uint domainId, int offsetMhz, string label)
            {
                NvapiPstates20ParamDelta delta;
                if (!TryGetEditableOffsetDelta(currentInfo, domainId, out delta))
                {
                    return new NvapiApplyResult { available = true, success = false, message = "NVAPI 没有开放" + label + "写入项。" };
                }

                // Example: with limits of -200000..1000000 kHz, a 150 MHz request becomes 150000
                // kHz, while a 2000 MHz request is cut to 1000000 kHz and reported as 1000 MHz.
                int offsetKHz = ClampOffsetKHz(offsetMhz, delta);
                NvapiPstates20Info info = CreatePstatesInfo(3);
                // The counts limit the record to pstates[0].clocks[0]; all other entries stay as
                // CreatePstatesInfo produced them.
                info.numPstates = 1u;
                info.numClocks = 1u;
                info.pstates[0].pstateId = 0u;
                info.pstates[0].clocks[0].domainId = domainId;
                info.pstates[0].clocks[0].freqDeltaKHz.value = offsetKHz;
                int setStatus = setFrequencyDelta(gpu, ref info);
                if (setStatus != 0)
                {
                    return new NvapiApplyResult { available = true, success = false, message = label + "：GPUMON frequency delta 写入失败：" + NvapiStatusMessage(setStatus) };
                }
                return new NvapiApplyResult { available = true, success = true, message = label + "已发送 " + KHzToMHz(offsetKHz).ToString(CultureInfo.InvariantCulture) + " MHz" };
            }

            /// <summary>
            /// Edits the table it was given, setting every editable core and memory entry, and
            /// writes the whole table back through the client's set entry. It then reads the table
            /// again and verifies it. A failed write, a failed read and a mismatch each produce
            /// their own failure message, with available still true.
            /// </summary>
            private static NvapiApplyResult TryApplyFullPstates20Offsets(NvapiClient client, IntPtr gpu, NvapiPstates20Info info, int? coreOffset, int? memoryOffset)
            {
                string message;
                // A false return or a non-empty message covers both a missing writable domain and
                // nothing to change. In both cases no write is issued.
                if (!SetRequestedOffsets(ref info, coreOffset, memoryOffset, out message) || !string.IsNullOrEmpty(message))
                {
                    return new NvapiApplyResult { available = true, success = false, message = message };
                }

                // Reached only when at least one entry changed and every requested domain had a
                // writable entry.
                int setStatus = client._setPstates20(gpu, ref info);
                if (setStatus != 0)
                {
                    return new NvapiApplyResult { available = true, success = false, message = "NVAPI P-State 2.0 写入失败：" + NvapiStatusMessage(setStatus) };
                }

                NvapiPstates20Info verifyInfo = CreatePstatesInfo(2);
                int verifyStatus = client._getPstates20(gpu, ref verifyInfo);
                if (verifyStatus != 0)
                {
                    return new NvapiApplyResult { available = true, success = false, message = "NVAPI P-State 2.0 写入返回成功，但回读确认失败：" + NvapiStatusMessage(verifyStatus) };
                }

                string verifyMessage;
                // Uses the same per-entry rules as the delta path, so both paths report mismatches
                // in the same format.
                if (!VerifyRequestedOffsets(verifyInfo, coreOffset, memoryOffset, out verifyMessage))
                {
                    return new NvapiApplyResult { available = true, success = false, message = "NVAPI P-State 2.0 写入后回读仍未匹配目标：" + verifyMessage };
                }
                return new NvapiApplyResult { available = true, success = true, message = "NVAPI P-State 2.0 频率偏移：已应用并回读确认。" };
            }

            /// <summary>
            /// Fills capability from the first editable core entry (domain 0) and the first
            /// editable memory entry (domain 4), found in P-state order. Once a domain's supported
            /// flag is set, later entries for that domain are ignored, and a capability the caller
            /// already marked supported keeps its values. Current offsets are converted to MHz.
            /// Limits outside a plausible range are replaced by the GpuMon fallback constants.
            /// </summary>
            private static void UpdateCapabilityFromPstates(NvapiPstates20Info info, NvapiOffsetCapability capability)
            {
                // A count of zero means scan the full table, and larger counts are capped at 16
                // P-states and 8 clocks. Example: numPstates 0 gives 16, 3 gives 3 and 20 gives
                // 16. The other table scanners below use the same bounds.
                int pstateCount = (int)Math.Max(0u, Math.Min(16u, info.numPstates == 0u ? 16u : info.numPstates));
                int clockCount = (int)Math.Max(0u, Math.Min(8u, info.numClocks == 0u ? 8u : info.numClocks));
                for (int p = 0; p < pstateCount; p++)
                {
                    NvapiPstate20 pstate = info.pstates[p];
                    // P-states with no clocks array are skipped rather than indexed.
                    if (pstate.clocks == null)
                    {
                        continue;
                    }
                    for (int c = 0; c < clockCount; c++)
                    {
                        NvapiPstate20ClockEntry clock = pstate.clocks[c];
                        if (clock.bIsEditable == 0u)
                        {
                            continue;
                        }
                        if (clock.domainId == 0u && !capability.coreSupported)
                        {
                            capability.coreSupported = true;
                            capability.coreOffset = KHzToMHz(clock.freqDeltaKHz.value);
                            // Example: a reported minimum of -500000 kHz becomes -500 MHz and is
                            // kept; a minimum of 0 kHz becomes 0 MHz and is replaced by the
                            // fallback.
                            capability.coreMin = NormalizeMin(KHzToMHz(clock.freqDeltaKHz.valueMin), GpuMonCoreClockOffsetMinMhz);
                            capability.coreMax = NormalizeMax(KHzToMHz(clock.freqDeltaKHz.valueMax), GpuMonCoreClockOffsetMaxMhz);
                        }
                        else if (clock.domainId == 4u && !capability.memorySupported)
                        {
                            capability.memorySupported = true;
                            capability.memoryOffset = KHzToMHz(clock.freqDeltaKHz.value);
                            capability.memoryMin = NormalizeMin(KHzToMHz(clock.freqDeltaKHz.valueMin), GpuMonMemoryClockOffsetMinMhz);
                            capability.memoryMax = NormalizeMax(KHzToMHz(clock.freqDeltaKHz.valueMax), GpuMonMemoryClockOffsetMaxMhz);
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the delta record (value and limits) of the first editable entry with the
            /// given domain, scanning P-states in order and the clocks within each. If there is no
            /// such entry, it returns false with an empty record. ClampOffsetKHz would treat that
            /// record's zero limits as the ±5000000 kHz defaults.
            /// </summary>
            private static bool TryGetEditableOffsetDelta(NvapiPstates20Info info, uint domainId, out NvapiPstates20ParamDelta delta)
            {
                int pstateCount = (int)Math.Max(0u, Math.Min(16u, info.numPstates == 0u ? 16u : info.numPstates));
                int clockCount = (int)Math.Max(0u, Math.Min(8u, info.numClocks == 0u ? 8u : info.numClocks));
                for (int p = 0; p < pstateCount; p++)
                {
                    if (info.pstates[p].clocks == null)
                    {
                        continue;
                    }
                    for (int c = 0; c < clockCount; c++)
                    {
                        NvapiPstate20ClockEntry clock = info.pstates[p].clocks[c];
                        if (clock.bIsEditable != 0u && clock.domainId == domainId)
                        {
                            delta = clock.freqDeltaKHz;
                            return true;
                        }
                    }
                }
                delta = new NvapiPstates20ParamDelta();
                return false;
            }

            /// <summary>
            /// Writes the clamped offset into every editable entry of each requested domain across
            /// all scanned P-states, clamping each against that entry's own limits. A domain whose
            /// offset is null counts as found from the start. The return value says whether any
            /// entry changed. The message is empty only when every requested domain had a writable
            /// entry and at least one entry changed; otherwise it names the missing domain or says
            /// there was nothing to write.
            /// </summary>
            private static bool SetRequestedOffsets(ref NvapiPstates20Info info, int? coreOffset, int? memoryOffset, out string message)
            {
                bool changed = false;
                bool coreFound = !coreOffset.HasValue;
                bool memoryFound = !memoryOffset.HasValue;
                int pstateCount = (int)Math.Max(0u, Math.Min(16u, info.numPstates == 0u ? 16u : info.numPstates));
                int clockCount = (int)Math.Max(0u, Math.Min(8u, info.numClocks == 0u ? 8u : info.numClocks));
                for (int p = 0; p < pstateCount; p++)
                {
                    if (info.pstates[p].clocks == null)
                    {
                        continue;
                    }
                    for (int c = 0; c < clockCount; c++)
                    {
                        NvapiPstate20ClockEntry clock = info.pstates[p].clocks[c];
                        if (clock.bIsEditable == 0u)
                        {
                            continue;
                        }
                        if (clock.domainId == 0u && coreOffset.HasValue)
                        {
                            // The clamp uses the limits this entry reported before the write.
                            info.pstates[p].clocks[c].freqDeltaKHz.value = ClampOffsetKHz(coreOffset.Value, clock.freqDeltaKHz);
                            coreFound = true;
                            changed = true;
                        }
                        else if (clock.domainId == 4u && memoryOffset.HasValue)
                        {
                            info.pstates[p].clocks[c].freqDeltaKHz.value = ClampOffsetKHz(memoryOffset.Value, clock.freqDeltaKHz);
                            memoryFound = true;
                            changed = true;
                        }
                    }
                }
                // Messages are chosen in this order: both missing, then core, then memory.
                // Example: if core is requested and writable but memory has no editable domain-4
                // entry, the result is changed true with the memory message, and the caller treats
                // that as a failure.
                if (!coreFound && !memoryFound)
                {
                    message = "NVAPI 没有开放核心和显存频率偏移写入项。";
                }
                else if (!coreFound)
                {
                    message = "NVAPI 没有开放核心频率偏移写入项。";
                }
                else if (!memoryFound)
                {
                    message = "NVAPI 没有开放显存频率偏移写入项。";
                }
                else
                {
                    // Reached only when every requested domain was found, so changed is false here
                    // only when neither offset was requested.
                    message = changed ? string.Empty : "没有需要写入的 NVAPI 频率偏移项。";
                }
                return changed;
            }

            /// <summary>
            /// Recomputes each expected value by clamping the request against the read-back entry's
            /// own limits. It then compares expected and actual after rounding both to MHz, so
            /// differences of less than a MHz in kHz pass. Each mismatching editable entry is
            /// listed with its P-state id, and a requested domain with no editable entry adds its
            /// own failure. Returns true with an empty message when there are no failures,
            /// including when neither offset was requested.
            /// </summary>
            private static bool VerifyRequestedOffsets(NvapiPstates20Info info, int? coreOffset, int? memoryOffset, out string message)
            {
                var failures = new List<string>();
                bool coreFound = !coreOffset.HasValue;
                bool memoryFound = !memoryOffset.HasValue;
                int pstateCount = (int)Math.Max(0u, Math.Min(16u, info.numPstates == 0u ? 16u : info.numPstates));
                int clockCount = (int)Math.Max(0u, Math.Min(8u, info.numClocks == 0u ? 8u : info.numClocks));
                for (int p = 0; p < pstateCount; p++)
                {
                    if (info.pstates[p].clocks == null)
                    {
                        continue;
                    }
                    for (int c = 0; c < clockCount; c++)
                    {
                        NvapiPstate20ClockEntry clock = info.pstates[p].clocks[c];
                        if (clock.bIsEditable == 0u)
                        {
                            continue;
                        }
                        if (clock.domainId == 0u && coreOffset.HasValue)
                        {
                            coreFound = true;
                            int expected = KHzToMHz(ClampOffsetKHz(coreOffset.Value, clock.freqDeltaKHz));
                            int actual = KHzToMHz(clock.freqDeltaKHz.value);
                            // Example: a 150 MHz request read back as 149600 kHz rounds to 150 and
                            // matches; 148000 kHz reads as 148 and is reported against a target of
                            // 150.
                            if (actual != expected)
                            {
                                failures.Add(string.Format("核心 P{0} 当前 {1} MHz，目标 {2} MHz", info.pstates[p].pstateId, actual, expected));
                            }
                        }
                        else if (clock.domainId == 4u && memoryOffset.HasValue)
                        {
                            memoryFound = true;
                            int expected = KHzToMHz(ClampOffsetKHz(memoryOffset.Value, clock.freqDeltaKHz));
                            int actual = KHzToMHz(clock.freqDeltaKHz.value);
                            if (actual != expected)
                            {
                                failures.Add(string.Format("显存 P{0} 当前 {1} MHz，目标 {2} MHz", info.pstates[p].pstateId, actual, expected));
                            }
                        }
                    }
                }
                if (!coreFound)
                {
                    failures.Add("回读未找到核心频率偏移项");
                }
                if (!memoryFound)
                {
                    failures.Add("回读未找到显存频率偏移项");
                }
                // Failures are joined with a full-width semicolon.
                message = failures.Count > 0 ? string.Join("；", failures) : string.Empty;
                return failures.Count == 0;
            }

            /// <summary>
            /// Converts a MHz request to kHz and clamps it to the entry's limits; a zero limit is
            /// replaced by -5000000 or 5000000 kHz. Example: with valueMin -200000 and valueMax 0,
            /// a 100 MHz request becomes 100000 kHz within -200000..5000000, and a -300 MHz request
            /// becomes -200000.
            /// </summary>
            private static int ClampOffsetKHz(int offsetMhz, NvapiPstates20ParamDelta delta)
            {
                int valueKHz = offsetMhz * 1000;
                int min = delta.valueMin != 0 ? delta.valueMin : -5000000;
                int max = delta.valueMax != 0 ? delta.valueMax : 5000000;
                return Math.Max(min, Math.Min(max, valueKHz));
            }

            /// <summary>
            /// Rounds to the nearest MHz using Math.Round's default midpoint rule, which rounds
            /// halves to the even number: 1500 kHz gives 2, 2500 kHz gives 2 and -1500 kHz gives
            /// -2.
            /// </summary>
            private static int KHzToMHz(int value)
            {
                return (int)Math.Round(value / 1000.0);
            }

            /// <summary>
            /// Keeps a minimum only when it lies strictly between -10000 and 0 MHz; zero, positive
            /// values and values of -10000 or less return the fallback. Example: -1000 is kept, 0
            /// returns the fallback.
            /// </summary>
            private static int NormalizeMin(int value, int fallback)
            {
                return value < 0 && value > -10000 ? value : fallback;
            }

            /// <summary>
            /// Mirror of NormalizeMin that keeps a maximum only when it lies strictly between 0 and
            /// 10000 MHz.
            /// </summary>
            private static int NormalizeMax(int value, int fallback)
            {
                return value > 0 && value < 10000 ? value : fallback;
            }

            /// <summary>
            /// Puts the structure size in the low bits and ORs in the version shifted left by
            /// NvapiMaxPstates bits. unchecked stops the int-to-uint cast from throwing when the
            /// result is negative in a checked context.
            /// </summary>
            private static uint MakeNvapiVersion(int size, int version)
            {
                return unchecked((uint)((int)size | (version << NvapiMaxPstates)));
            }

            /// <summary>
            /// Reads thermal channels in two steps: an info query, then a status query seeded with
            /// a word copied from the info reply. Values extracted from the status buffer set the
            /// core temperature from the first value and the memory temperature from the highest of
            /// the rest, each only if that field is not already set. A missing entry point, a
            /// non-zero status, an empty result or an exception returns false.
            /// </summary>
            private bool ApplyGpuMonThermal(IntPtr gpu, GpuTelemetry telemetry)
            {
                try
                {
                    NvapiPrivateGpuBufferDelegate queryInfo = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateThermalChannelInfoId);
                    NvapiPrivateGpuBufferDelegate queryStatus = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateThermalChannelStatusId);
                    if (queryInfo == null || queryStatus == null)
                    {
                        return false;
                    }

                    byte[] info = new byte[0x00000AB0];
                    // The header word's low 16 bits equal the buffer length (0x0AB0 here). The
                    // thermal, target-temperature, clock, slowdown, utilization and perf-cap
                    // buffers all follow this pattern.
                    WriteUInt32(info, 0, 0x00020AB0);
                    if (InvokePinned(info, ptr => queryInfo(gpu, ptr)) != 0)
                    {
                        return false;
                    }

                    byte[] status = new byte[0x000000A8];
                    WriteUInt32(status, 0, 0x000200A8);
                    // The info reply's word at offset 4 is copied to the same offset in the status
                    // request, so the status query must follow a successful info query.
                    WriteUInt32(status, 4, ReadUInt32(info, 4));
                    if (InvokePinned(status, ptr => queryStatus(gpu, ptr)) != 0)
                    {
                        return false;
                    }

                    List<double> temperatures = ExtractGpuMonTemperatures(status);
                    if (temperatures.Count == 0)
                    {
                        return false;
                    }

                    // Example: extracted values of 65, 70 and 82 give temperature 65 and
                    // memoryTemperature 82; a single value sets only temperature.
                    telemetry.temperature = telemetry.temperature ?? temperatures[0];
                    if (temperatures.Count > 1)
                    {
                        telemetry.memoryTemperature = telemetry.memoryTemperature ?? temperatures.Skip(1).Max();
                    }
                    return true;
                }
                catch
                {
                    // Any exception is turned into false, the same result as an unavailable entry.
                    return false;
                }
            }
            /// <summary>
            /// Reads the watt policy table and fills capability with its limits and current value
            /// in watts. available needs only the query entry, while writable also needs the get
            /// and set entries. A table that reads correctly still returns true when writable is
            /// false. Every exit sets message and capability.message to the same text.
            /// </summary>
            private bool TryReadTgpWattCapability(IntPtr gpu, out NvapiTgpWattCapability capability, out string message)
            {
                capability = new NvapiTgpWattCapability { available = false, writable = false, message = "尚未检测到 GPUMON GPU TGP(W) watt policy。" };
                message = capability.message;

                NvapiPrivateGpuBufferDelegate queryPolicy = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, 0x67F31384u);
                NvapiPrivateGpuBufferDelegate getWatt = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateTgpWattControlInfoId);
                NvapiPrivateGpuBufferDelegate setWatt = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateTgpWattControlSetId);
                capability.available = queryPolicy != null;
                capability.writable = queryPolicy != null && getWatt != null && setWatt != null;
                if (queryPolicy == null)
                {
                    message = "GPU TGP(W)：当前驱动未开放 GPUMON watt policy 私有读取入口。";
                    capability.message = message;
                    return false;
                }

                byte[] buffer = new byte[GpuMonTgpWattPolicyBufferSize];
                WriteUInt32(buffer, 0, 0x000F4BF4);
                int queryStatus = InvokePinned(buffer, ptr => queryPolicy(gpu, ptr));
                if (queryStatus != 0)
                {
                    message = "GPU TGP(W)：读取 GPUMON watt policy 失败：" + NvapiStatusMessage(queryStatus);
                    capability.message = message;
                    return false;
                }

                // An index byte of 255 is replaced by policy 2 before it is used.
                int policyIndex = ReadByte(buffer, GpuMonTgpWattPolicyIndexOffset);
                if (policyIndex == 255)
                {
                    policyIndex = 2;
                }
                // Each policy takes one stride in the table, so its min, current and max are at
                // their base offsets plus index times stride. All three ranges are checked against
                // the buffer before any read.
                int minOffset = GpuMonTgpWattPolicyMinOffset + (policyIndex * GpuMonTgpWattPolicyStride);
                int currentOffset = GpuMonTgpWattPolicyCurrentOffset + (policyIndex * GpuMonTgpWattPolicyStride);
                int maxOffset = GpuMonTgpWattPolicyMaxOffset + (policyIndex * GpuMonTgpWattPolicyStride);
                if (!IsRangeAvailable(buffer, minOffset, 4) || !IsRangeAvailable(buffer, currentOffset, 4) || !IsRangeAvailable(buffer, maxOffset, 4))
                {
                    message = "GPU TGP(W)：GPUMON watt policy index 超出已知表范围。";
                    capability.message = message;
                    return false;
                }

                int minmW = ReadInt32(buffer, minOffset);
                int currentmW = ReadInt32(buffer, currentOffset);
                int maxmW = ReadInt32(buffer, maxOffset);
                // Rejects values that cannot form a usable range: min must be positive, max must
                // be above min and current must be positive.
                if (policyIndex < 0 || minmW <= 0 || maxmW <= minmW || currentmW <= 0)
                {
                    message = string.Format("GPU TGP(W)：GPUMON watt policy 数据无效，policy={0} min={1} current={2} max={3} mW。", policyIndex, minmW, currentmW, maxmW);
                    capability.message = message;
                    return false;
                }

                capability.policyIndex = policyIndex;
                // Milliwatts become watts rounded to one decimal, so 115500 mW gives 115.5 W; the
                // current value is also stored as the reset value.
                capability.min = Math.Round(minmW / 1000.0, 1);
                capability.max = Math.Round(maxmW / 1000.0, 1);
                capability.current = Math.Round(currentmW / 1000.0, 1);
                capability.resetValue = capability.current;
                capability.message = capability.writable
                    ? string.Format("已检测到 GPUMON GPU TGP(W) watt policy；policy {0}，default/rated TGP {1:0.#} W。", policyIndex, capability.resetValue)
                    : string.Format("已读取 GPUMON GPU TGP(W) watt policy，但写入入口不完整；policy {0}，default/rated TGP {1:0.#} W。", policyIndex, capability.resetValue);
                message = capability.message;
                return true;
            }
            /// <summary>
            /// Reads the target temperature in two steps. The info reply must have bit 0 of byte 4
            /// set and a non-zero count in byte 5, which is capped at 4. For each entry, the first
            /// four bytes are copied from the info layout into the status layout before the status
            /// query. The extracted target fills targetTemperature only when that field is still
            /// null.
            /// </summary>
            private bool ApplyGpuMonTargetTemperature(IntPtr gpu, GpuTelemetry telemetry)
            {
                try
                {
                    NvapiPrivateGpuBufferDelegate queryInfo = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateTargetTempInfoId);
                    NvapiPrivateGpuBufferDelegate queryStatus = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateTargetTempStatusId);
                    if (queryInfo == null || queryStatus == null)
                    {
                        return false;
                    }

                    byte[] info = new byte[0x00000578];
                    WriteUInt32(info, 0, 0x00030578);
                    if (InvokePinned(info, ptr => queryInfo(gpu, ptr)) != 0)
                    {
                        return false;
                    }
                    if ((ReadByte(info, 4) & 0x01) == 0)
                    {
                        return false;
                    }
                    int count = Math.Min(ReadByte(info, 5), 4);
                    if (count <= 0)
                    {
                        return false;
                    }

                    byte[] status = new byte[0x00000548];
                    WriteUInt32(status, 0, 0x00030548);
                    status[4] = (byte)count;
                    // Entries sit at different strides in the two buffers, both starting at offset
                    // 8: 0x15C bytes in info and 0x150 in status. Example: for i = 1 the source is
                    // 356 and the destination is 344. A copy is skipped if either range falls
                    // outside its buffer.
                    for (int i = 0; i < count; i++)
                    {
                        int src = 8 + (i * 0x15C);
                        int dst = 8 + (i * 0x00000150);
                        if (IsRangeAvailable(info, src, 4) && IsRangeAvailable(status, dst, 4))
                        {
                            Buffer.BlockCopy(info, src, status, dst, 4);
                        }
                    }
                    if (InvokePinned(status, ptr => queryStatus(gpu, ptr)) != 0)
                    {
                        return false;
                    }

                    double? target = ExtractGpuMonTargetTemperature(status, count);
                    if (!target.HasValue)
                    {
                        return false;
                    }
                    telemetry.targetTemperature = telemetry.targetTemperature ?? target;
                    // At this point the field is always set, either kept from before or taken from
                    // target, so this returns true.
                    return telemetry.targetTemperature.HasValue;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Reads core and memory clocks from one buffer query, and each fills its field only if
            /// that field is empty. The call succeeds when at least one clock was extracted, even
            /// if both fields were already set.
            /// </summary>
            private bool ApplyGpuMonClocks(IntPtr gpu, GpuTelemetry telemetry)
            {
                try
                {
                    NvapiPrivateGpuBufferDelegate query = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateAllClocksId);
                    if (query == null)
                    {
                        return false;
                    }
                    byte[] buffer = new byte[0x00000484];
                    WriteUInt32(buffer, 0, 0x00020484);
                    if (InvokePinned(buffer, ptr => query(gpu, ptr)) != 0)
                    {
                        return false;
                    }
                    GpuMonClockPair clocks = ExtractGpuMonClocks(buffer);
                    telemetry.coreClock = telemetry.coreClock ?? clocks.core;
                    telemetry.memoryClock = telemetry.memoryClock ?? clocks.memory;
                    return clocks.core.HasValue || clocks.memory.HasValue;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Computes the slowdown as a percentage from a numerator at offset 8 and a denominator
            /// at offset 12, rounded to one decimal. Example: 45 over 50 gives 90.0. A negative
            /// numerator, a denominator of zero or less, or a result above 1000 returns false.
            /// </summary>
            private bool ApplyGpuMonSlowdown(IntPtr gpu, GpuTelemetry telemetry)
            {
                try
                {
                    NvapiPrivateGpuBufferDelegate query = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateGpcSlowdownId);
                    if (query == null)
                    {
                        return false;
                    }
                    byte[] buffer = new byte[0x00000030];
                    WriteUInt32(buffer, 0, 0x00010030);
                    if (InvokePinned(buffer, ptr => query(gpu, ptr)) != 0)
                    {
                        return false;
                    }

                    int numerator = ReadInt32(buffer, 8);
                    int denominator = ReadInt32(buffer, 12);
                    if (numerator < 0 || denominator <= 0)
                    {
                        return false;
                    }

                    double percent = Math.Round(numerator * 100.0 / denominator, 1);
                    if (percent < 0.0 || percent > 1000.0)
                    {
                        return false;
                    }
                    telemetry.gpcSlowdown = telemetry.gpcSlowdown ?? percent;
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Reads GPU, memory and video usage through ReadGpuMonPercent at offsets 12, 28 and
            /// 44, which are 16 bytes apart. Each value fills its field only if that field is
            /// empty, and the call succeeds if any of the three was read.
            /// </summary>
            private bool ApplyGpuMonUtilization(IntPtr gpu, GpuTelemetry telemetry)
            {
                try
                {
                    NvapiPrivateGpuBufferDelegate query = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateDynamicPstatesId);
                    if (query == null)
                    {
                        return false;
                    }
                    byte[] buffer = new byte[0x00000088];
                    WriteUInt32(buffer, 0, 0x00010088);
                    if (InvokePinned(buffer, ptr => query(gpu, ptr)) != 0)
                    {
                        return false;
                    }
                    double? gpuUsage = ReadGpuMonPercent(buffer, 12);
                    double? memoryUsage = ReadGpuMonPercent(buffer, 28);
                    double? videoUsage = ReadGpuMonPercent(buffer, 44);
                    telemetry.usage = telemetry.usage ?? gpuUsage;
                    telemetry.memoryUsage = telemetry.memoryUsage ?? memoryUsage;
                    telemetry.videoUsage = telemetry.videoUsage ?? videoUsage;
                    return gpuUsage.HasValue || memoryUsage.HasValue || videoUsage.HasValue;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// The buffer is NvapiMaxPstates bytes long and gets no header word. The first Int32 of
            /// the reply is taken as the P-state index and accepted only from 0 to 15. Example: a
            /// value of 8 sets pStateIndex to 8 and pState to "P8", unless those fields were
            /// already set.
            /// </summary>
            private bool ApplyGpuMonPState(IntPtr gpu, GpuTelemetry telemetry)
            {
                try
                {
                    NvapiPrivateGpuBufferDelegate query = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateCurrentPstateId);
                    if (query == null)
                    {
                        return false;
                    }
                    byte[] buffer = new byte[NvapiMaxPstates];
                    if (InvokePinned(buffer, ptr => query(gpu, ptr)) != 0)
                    {
                        return false;
                    }
                    int pstate = ReadInt32(buffer, 0);
                    if (pstate < 0 || pstate > 15)
                    {
                        return false;
                    }
                    telemetry.pStateIndex = telemetry.pStateIndex ?? pstate;
                    telemetry.pState = string.IsNullOrWhiteSpace(telemetry.pState) ? "P" + pstate.ToString(CultureInfo.InvariantCulture) : telemetry.pState;
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Reads the state through TryReadDNotifierState and copies the level and label into
            /// telemetry, keeping any values already there.
            /// </summary>
            private bool ApplyGpuMonDNotifier(IntPtr gpu, GpuTelemetry telemetry)
            {
                try
                {
                    int level;
                    string label;
                    int routeMask;
                    string routeLabel;
                    if (!TryReadDNotifierState(gpu, out level, out routeMask, out label, out routeLabel))
                    {
                        return false;
                    }

                    telemetry.dNotifierLevel = telemetry.dNotifierLevel ?? level;
                    telemetry.dNotifierLabel = string.IsNullOrWhiteSpace(telemetry.dNotifierLabel) ? label : telemetry.dNotifierLabel;
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Reads the perf-cap policy in two steps: the info reply's word at offset 8 goes into
            /// the status request at offset 4. The flags word from the status reply is then turned
            /// into labels by BuildGpuMonPerfCapFlags.
            /// </summary>
            private bool ApplyGpuMonPerfCapReason(IntPtr gpu, GpuTelemetry telemetry)
            {
                try
                {
                    NvapiPrivateGpuBufferDelegate queryInfo = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivatePerfPolicyInfoId);
                    NvapiPrivateGpuBufferDelegate queryStatus = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivatePerfPolicyStatusId);
                    if (queryInfo == null || queryStatus == null)
                    {
                        return false;
                    }

                    byte[] info = new byte[0x0000004C];
                    WriteUInt32(info, 0, 0x0001004C);
                    if (InvokePinned(info, ptr => queryInfo(gpu, ptr)) != 0)
                    {
                        return false;
                    }

                    byte[] status = new byte[0x00000550];
                    WriteUInt32(status, 0, 0x00010550);
                    WriteUInt32(status, 4, ReadUInt32(info, 8));
                    if (InvokePinned(status, ptr => queryStatus(gpu, ptr)) != 0)
                    {
                        return false;
                    }

                    uint flags = ReadUInt32(status, NvapiMaxPstates);
                    List<string> labels = BuildGpuMonPerfCapFlags(flags);
                    // Existing flags are kept unless they are null or empty. The text form is the
                    // labels joined by single spaces and is set only when that field is blank. The
                    // call returns true even when no labels come back.
                    telemetry.perfCapReasonFlags = telemetry.perfCapReasonFlags == null || telemetry.perfCapReasonFlags.Count == 0 ? labels : telemetry.perfCapReasonFlags;
                    telemetry.perfCapReason = string.IsNullOrWhiteSpace(telemetry.perfCapReason) ? string.Join(" ", labels) : telemetry.perfCapReason;
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Runs two power-monitor reads with different parameter sets and succeeds if either
            /// one does. The |= operator evaluates both calls, so the second read still runs after
            /// the first succeeds.
            /// </summary>
            private bool ApplyGpuMonPowerMonitor(IntPtr gpu, GpuTelemetry telemetry)
            {
                bool ok = false;
                ok |= ApplyGpuMonPowerMonitorCore(gpu, telemetry, 0x0005C428, 0x0000C428, 252, 0x00052370, 9072);
                ok |= ApplyGpuMonPowerMonitorCore(gpu, telemetry, 0x000418A8, 0x000018A8, 56, 0x000124D8, 9432);
                return ok;
            }
        }
    }
}
